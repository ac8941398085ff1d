/*
 * Adapts a single GaduGadu connection object to the host's protocol interface, carrying calls from
 * the host down to it and its events back up to the host. Init must run before anything else: it
 * stores the host and subscribes the handlers to the connection's events. Connect reads the
 * account number and password from host storage under the GGConsts keys, so credentials saved
 * later apply on the next connect. Most outgoing calls first parse a string UIN into an unsigned
 * number. Connection changes report the user's own status to the host and raise the Connected or
 * Disconnected events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ECommunicator.PluginSDK;
using ElroTor.CrashLog;

namespace GGPlugin
{
    public class Protocol : IPluginProtocol
    {
        /// <summary>
        /// Assigned only in Init; Connect, the event handlers and the storage and window methods
        /// dereference it, so calling them before Init throws NullReferenceException.
        /// </summary>
        private PluginHost Host;

        public GaduGadu gg = new GaduGadu();
        Dictionary<int, List<Contact>> m_multi = new Dictionary<int, List<Contact>>();

        #region IPluginProtocol Members

        public string GetName()
        {
            return "GG";
        }

        public void Connect()
        {
            gg.GGUin = Host.Storage.GetInt(GGConsts.C_UIN);
            gg.GGPassword = Host.Storage.GetString(GGConsts.C_PASSWORD);
            // Set before connecting and cleared before disconnecting, so an explicit Disconnect
            // has already turned the flag off when the connection closes.
            gg.AutoReconnecting = true;
            gg.Connect();
        }

        public void Disconnect()
        {
            gg.AutoReconnecting = false;
            gg.Disconnect();
        }

        public void SetStatus(Status pStatus)
        {
            gg.SetStatus(pStatus);
        }

        public void Init(PluginHost pHost)
        {
            Host = pHost;
            gg.OnChatMessage += gg_OnChatMessage;
            gg.OnConnected += gg_OnConnected;
            gg.OnContactChange += gg_OnContactChange;
            gg.OnContactImported += gg_OnContactImported;
            gg.OnDisconnected += gg_OnDisconnected;
            gg.OnMultiMessage += gg_OnMultiMessage;
            gg.OnImportDone += gg_OnImportDone;

        }

        /// <summary>
        /// Keeps host contacts whose Protocol equals "GG" ignoring case, so "gg" also matches, and
        /// passes them to the connection as the list to be notified about; it also runs after every
        /// connect.
        /// </summary>
        void gg_OnImportDone()
        {
            List<Contact> contacts = new List<Contact>();
            contacts.AddRange(Host.GetContactList().FindAll(delegate(Contact _match)
            {
                return string.Equals(_match.Protocol, "GG", StringComparison.InvariantCultureIgnoreCase);
            }));

            Debug.WriteLine(contacts.Count, "gg users count");
            gg.SendUserlistToNotify(contacts);
        }

        void gg_OnMultiMessage(string pUin, string pMessage, List<Contact> pUins)
        {
            // Every incoming multi-message requests a window for its participants and posts into
            // whichever id the host returns.
            int id = Host.MultiChatBox.RequestWindow("GG", "GG", pUins);
            Host.MultiChatBox.AddMessage(id, pUin, pMessage);
        }

        void gg_OnDisconnected()
        {
            // Own status goes to Offline before Disconnected is raised, and the event is raised
            // with a null sender and null arguments.
            Host.MyStatusChange(null, Status.Offline, "GG");
            if (Disconnected != null) Disconnected(null, null);
        }

        void gg_OnContactImported(Contact pContact)
        {
            Host.AddContact(pContact);
        }

        void gg_OnContactChange(string pUIN, string pDesc, Status pStatus, string pProtocol)
        {
            Host.ContactChange(pUIN, pDesc, pStatus, pProtocol);
        }

        void gg_OnConnected()
        {
            Host.MyStatusChange(null, Status.Online, "GG");
            // The contact list is sent right after reaching Online, before subscribers see
            // Connected.
            gg_OnImportDone();
            if (Connected != null) Connected(null, null);
        }

        void gg_OnChatMessage(string pUin, string pProtocol, string pMessage, DateTime pTimestamp)
        {
            Host.AddChatMessage(pUin, pProtocol, pMessage, pTimestamp);
        }

        public void AddContact(Contact pContact)
        {
            UInt32 uin;
            // Non-numeric, negative or larger-than-UInt32.MaxValue UINs fail TryParse, and the
            // contact is then skipped without any error.
            if (UInt32.TryParse(pContact.UIN, out uin))
                gg.AddUser(uin);
        }

        public void RemoveContact(Contact pContact)
        {
            UInt32 uin;
            if (UInt32.TryParse(pContact.UIN, out uin))
                gg.DeleteUser(uin);
        }

        public Bitmap GetStatusIcon(Status pStatus, string pDesc)
        {
            return gg.getStatusIcon(pStatus, pDesc);
        }

        public void SendMessage(string pUin, string pMessage)
        {
            uint uin;
            // A UIN that does not parse, such as "abc", drops the message without any error.
            if (uint.TryParse(pUin, out uin))
                gg.SendMessage(uin, pMessage);
        }

        public bool IsConnected()
        {
            return gg.isConnected;
        }

        internal void Import()
        {
            gg.E_Import();
        }

        public ISearchControl GetSearchControl()
        {
            // Each call builds a new search control that shares the same connection object.
            return new SearchControl(gg);
        }

        public int StartMultiChat(List<Contact> pUins)
        {
            // The returned id names the host window for this group.
            return Host.MultiChatBox.RequestWindow("GG", "GG", pUins);
        }

        public void SendMultiMessage(string pMessage, List<Contact> pUins, int pId)
        {
            // Only the participant list reaches the connection; the window id plays no part in
            // sending.
            gg.SendMultiMessage(pMessage, pUins);
        }

        public void EndMultiChat(int pId, List<Contact> pUins)
        {
        }

        public void SetDescription(string pDesc)
        {
            gg.SetDescription(pDesc);
        }

        public Status GetMyStatus()
        {
            return gg.MyStatus;
        }

        public string GetMyDescription()
        {
            return gg.MyDescription;
        }

        public event EventHandler Connected;

        public event EventHandler Disconnected;

        public void SendPicture(Contact pContact, Bitmap pBitmap)
        {
            // Only a message box is shown; nothing is transferred.
            MyMessageBox.Show("Not supported", "GG");
        }

        public void SendFile(Contact pContact, string pFileName)
        {
            MyMessageBox.Show("Not supported", "GG");
        }

        public ConnectState State()
        {
            return gg.SocketState;
        }

        public void SendGamePacket(string uin, Games gameType, string s1, string s2)
        {
        }

        public bool CanRegisterNewAccount()
        {
            return false;
        }

        public bool RegisterNewAccount(string pAccount, string pPassword)
        {
            return false;
        }

        /// <summary>
        /// A non-numeric account is stored as 0, because TryParse leaves uin at 0 when it fails.
        /// Numbers above Int32.MaxValue also fail to parse, even though AddContact accepts UINs up
        /// to UInt32.MaxValue.
        /// </summary>
        public void SaveAccountAndPassword(string pAccount, string pPassword)
        {
            int uin = 0;
            Int32.TryParse(pAccount, out uin);
            Host.Storage.SetValue(GGConsts.C_UIN, uin);
            Host.Storage.SetValue(GGConsts.C_PASSWORD, pPassword);
        }

        public void LoadAccountAndPassword(out string pAccount, out string pPassword)
        {
            // The value round-trips as a number, so an account saved as "abc" is stored as 0 and
            // reads back as "0".
            pAccount = Host.Storage.GetInt(GGConsts.C_UIN).ToString();
            pPassword = Host.Storage.GetString(GGConsts.C_PASSWORD);
        }

        public bool ShowInWizard()
        {
            return true;
        }

        /// <summary>
        /// Spowoduje import listy kontaktow
        /// </summary>
        public void ImportUserlist()
        {
            // Makes the same call as the internal Import method, exposed through the interface.
            gg.E_Import();
        }

        public WizardControl GetWizardControl()
        {
            return null;
        }

        #endregion
    }
}
