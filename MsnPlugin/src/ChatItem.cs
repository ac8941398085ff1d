/*
 * Pairs a DotMSN conversation with the integer pID as one record.
 */
using System.Windows.Forms;

namespace MsnPlugin
{
    class ChatItem
    {
        public XihSolutions.DotMSN.Conversation conversation;
        public int pID;
    }
}
