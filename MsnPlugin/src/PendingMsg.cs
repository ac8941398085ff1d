using System.Collections.Generic;
using System.Windows.Forms;

namespace MsnPlugin
{
    class PendingMsg
    {
        public XihSolutions.DotMSN.Conversation conversation;
        public List<XihSolutions.DotMSN.TextMessage> texts;
        public string invitedUser;

        /// <summary>
        /// Starts the queue with the first message; later ones go in list texts until invitedUser joins
        /// the conversation.
        /// </summary>
        public PendingMsg(XihSolutions.DotMSN.Conversation _conversation, XihSolutions.DotMSN.TextMessage _text, string _invitedUser)
        {
            conversation = _conversation;
            texts = new List<XihSolutions.DotMSN.TextMessage>();
            texts.Add(_text);
            invitedUser = _invitedUser;
        }
    }
}
