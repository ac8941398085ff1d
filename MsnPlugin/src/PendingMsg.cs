using System.Collections.Generic;
using System.Windows.Forms;

namespace MsnPlugin
{
    class PendingMsg
    {
        public XihSolutions.DotMSN.Conversation c;
        public List<XihSolutions.DotMSN.TextMessage> t;
        public string invitedUser;

        /// <summary>
        /// Starts the queue with the first message; later ones go in list t until invitedUser joins
        /// conversation c.
        /// </summary>
        public PendingMsg(XihSolutions.DotMSN.Conversation _c, XihSolutions.DotMSN.TextMessage _t, string s)
        {
            c = _c;
            t = new List<XihSolutions.DotMSN.TextMessage>();
            t.Add(_t);
            invitedUser = s;
        }
    }
}
