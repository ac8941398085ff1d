/*
 * Adapts LanChat to the host's protocol interface so that LAN messages appear in a single
 * multi-chat window. Incoming messages flow from LanChat's event through m_lanChat_OnNewMessage
 * into that window. Text typed in the window arrives through SendMultiMessage and goes to the
 * whole multicast group. The window id in m_id is shared by RequestWindow, StartMultiChat and the
 * plugin's OpenChat; most other interface members return fixed answers or do nothing.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using ECommunicator.PluginSDK;
using SToolkit;

namespace ECommunicator.Plugins
{
    class LanChatProto : IPluginProtocol
    {
        private const string NAME = "LANCHAT";
        private PluginHost Host;

        private LanChat m_lanChat;

        /// <summary>
        /// When false, received messages are dropped instead of shown; the plugin's fixed contact
        /// flips this flag.
        /// </summary>
        public bool Enabled = true;
        /// <summary>
        /// -1 means no chat window has been obtained yet; a window is requested lazily the first
        /// time one is needed.
        /// </summary>
        public int m_id = -1;
        

        public LanChatProto(PluginHost pHost)
        {
            Host = pHost;            
            // m_id is still -1 at this point, so LanChat is given -1.
            m_lanChat = new LanChat(pHost, m_id);
        }

        #region IPluginProtocol Members

        public bool IsOk
        {
            get
            {
                return m_lanChat.IsOk;
            }
        }

        public string GetName()
        {
            return NAME;
        }        

        public void Connect()
        { }

        public void Disconnect()
        { }

        public void SetStatus(Status pStatus)
        { }


        #endregion

        public void Init(PluginHost pHost)
        {
            // Received messages reach the window only after this subscription; until then the
            // event has no handler, and LanChat raises nothing.
            m_lanChat.OnNewMessage += new StringStringHandler(m_lanChat_OnNewMessage);
        }

        public void RequestWindow()
        {
            if (m_id == -1)
            {
                m_id = Host.MultiChatBox.RequestWindow(NAME, NAME, null);
            }
        }

        void m_lanChat_OnNewMessage(string pSender, string pMessage)
        {
            if (Enabled)
            {
                // Makes sure a window exists, so the first incoming message opens one even if the
                // user never opened the chat.
                RequestWindow();
                Host.MultiChatBox.AddMessage(m_id, pSender, pMessage);
            }
        }

        #region IPluginProtocol Members

        public void AddContact(Contact pContact)
        { }

        public void RemoveContact(Contact pContact)
        { }

        public Bitmap GetStatusIcon(Status pStatus, string pDesc)
        {
            return Host.GetSkin().GetBitmap("icons\\lanchat.png");
        }

        /// <summary>
        /// There is no login, so the protocol always reports itself as connected and online, and
        /// Connect and Disconnect do nothing.
        /// </summary>
        public bool IsConnected()
        {
            return true;
        }

        public void SendMessage(string pUin, string pMessage)
        {}

        public ISearchControl GetSearchControl()
        {
            return null;
        }

        public void SendMultiMessage(string pMessage, List<Contact> pUins, int pConferenceWindowId)
        {
            // The contact list and the window id are ignored: every message goes to the whole
            // group.
            m_lanChat.SendMessage(pMessage);
        }

        public int StartMultiChat(List<Contact> pUins)
        {
            // Uses the same lazy request as RequestWindow, and returns the id so the host can
            // address the window.
            if (m_id == -1)
            {
                m_id = Host.MultiChatBox.RequestWindow(NAME, NAME, null);
            }
            return m_id;
        }

        public void EndMultiChat(int pId, List<Contact> pUins)
        { }

        public void SetDescription(string pDesc)
        { }

        public Status GetMyStatus()
        {
            return Status.Online;
        }

        public string GetMyDescription()
        {
            return string.Empty;
        }

        public void SendPicture(Contact pContact, Bitmap pBitmap)
        { }

        public void SendFile(Contact pContact, string pFileName)
        { }

        public ConnectState State()
        {
            return ConnectState.Connected;
        }

        public void SendGamePacket(string uin, PluginSDK.Games gameType, string s1, string s2)
        { }

        public bool CanRegisterNewAccount()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public bool RegisterNewAccount(string pAccount, string pPassword)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void SaveAccountAndPassword(string pAccount, string pPassword)
        { }

        public void LoadAccountAndPassword(out string pAccount, out string pPassword)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public bool ShowInWizard()
        {
            return true;
        }

        public void ImportUserlist()
        { }

        public WizardControl GetWizardControl()
        {
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion
    }
}
