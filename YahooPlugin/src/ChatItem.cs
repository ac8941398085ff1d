/*
 * Holds plain chat data: Entry pairs a sender, message and status, while ChatItem tracks a chat's
 * handle, room, invited contacts and present member names.
 */
using System.Collections.Generic;
using System.Windows.Forms;

using ECommunicator.PluginSDK;


namespace YahooPlugin
{
    class Entry
    {
        public string who;
        public string message;
        public ECommunicator.PluginSDK.Status status;
        public Entry(string w, string m, ECommunicator.PluginSDK.Status s)
        {
            who = w;
            message = m;
            status = s;
        }
    }

    class ChatItem
    {
        /// <summary>
        /// Unlike presentChatMembers, this has no initializer, so it stays null until assigned.
        /// </summary>
        public List<Contact> InvitedChatMembers;
        public int handle;
        public List<string> presentChatMembers = new List<string>();
        public string room = "";
    }
}
