/*
 * Bridges the host messenger's plugin interface to a Tlen protocol handler by turning host calls
 * into handler requests and handler events back into host updates. Init must run first: it stores
 * the host, creates the handler and subscribes to its events, so every later call depends on it.
 * Connecting asks the server for the contact list, which is merged one way (after connect) or
 * imported another (from the import wizard) depending on shared flags. Conference chats are
 * tracked as ChatItem records that link a host window handle to a server room id. Contact presence
 * is mapped onto host statuses and cached so an import can replay it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using ECommunicator.PluginSDK;
using System.Web;

namespace TlenPlugin
{
    class Protocol : IPluginProtocol
    {
        /// <summary>
        /// Set by ImportUserlist and cleared once an import finishes; while set, AddContact sends
        /// nothing to the server, and the import replays cached presence.
        /// </summary>
        public bool firstTime = false;
        public bool connected = false;
        private bool connecting = false;
        /// <summary>
        /// Set by ImportUserlist so the next contact list that is not the post-connect one is added
        /// to the host.
        /// </summary>
        public bool import = false;
        private List<Contact> contactList = new List<Contact>();
        /// <summary>
        /// Presence received this session as {contact id, description, host Status}, cleared on
        /// each Connect and replayed for contacts created by the first import.
        /// </summary>
        private List<object[]> presenceUpdates = new List<object[]>();
        /// <summary>
        /// Open conference chats; an entry whose roomId is still empty is waiting for the server to
        /// assign a room.
        /// </summary>
        private List<ChatItem> chats = new List<ChatItem>();
        public TlenProtocolHandler tlen;
        private PluginHost host;
        private UserInfoForm userInfoForm;
        private Status currentStatus = Status.Offline;
        /// <summary>
        /// True from a successful connect until the first contact list arrives, which selects the
        /// merge branch in tlen_ContactListRetrieved rather than the import branch.
        /// </summary>
        public bool listAfterConnect = false;
        private string currentDescription;

        #region IPluginProtocol Membrs

        public Bitmap GetStatusBitmap()
        {
            return connected ? Resource.TLEN_duzy : Resource.TLEN_duzy_bw;
        }

        public ISearchControl GetSearchControl()
        {
            return new SearchControl(host);
        }

        public string GetName()
        {
            return "Tlen";
        }

        /// <summary>
        /// Nothing happens unless both the account and the password are stored. connecting stays
        /// true until tlen_Connected, tlen_LoginFailed or tlen_ConnectingToServerFailedMiserably
        /// clears it.
        /// </summary>
        public void Connect()
        {
            if (!string.IsNullOrEmpty(host.Storage.GetString("tlen.account")) &&
                !string.IsNullOrEmpty(host.Storage.GetString("tlen.password")))
            {
                currentStatus = Status.Offline;
                // Presence cached from an earlier session is dropped so an import never replays
                // stale statuses.
                presenceUpdates.Clear();
                chats.Clear();
                connecting = true;
                tlen.BeginConnection(host.Storage.GetString("tlen.account"),
                    host.Storage.GetString("tlen.password"));
            }
        }

        /// <summary>
        /// The connected flag is not cleared here; only tlen_Disconnected sets it to false.
        /// </summary>
        public void Disconnect()
        {
            tlen.DisconnectFromServer();
            // A null id means the change applies to the user's own status, as in tlen_Connected
            // and tlen_Disconnected.
            host.ContactChange(null, "", Status.Offline, GetName());
            currentStatus = Status.Offline;
            connecting = false;
        }

        public void Init(PluginHost pHost)
        {
            host = pHost;
            tlen = new TlenProtocolHandler();
            tlen.MessageRecieved += new MessageRecievedDelegate(tlen_MessageRecieved);
            tlen.ContactListRetrieved += new ContactListRetrievedDelegate(tlen_ContactListRetrieved);
            tlen.Connected += new EventHandler(tlen_Connected);
            tlen.ContactStatusOrDescriptionChanged += new ContactStatusChangedDelegate(tlen_ContactStatusOrDescriptionChanged);
            tlen.SubscriptionChanged += new SubscriptionChangedDelegate(tlen_SubscriptionChanged);
            tlen.SubscriptionRequest += new SubscriptionRequestDelegate(tlen_SubscriptionRequest);
            tlen.Alert += new AlertDelegate(tlen_Alert);
            tlen.CardRetrieved += new MyCatalogInfoRetrievedDelegate(tlen_CardRetrieved);
            tlen.ChatInvitationRetrieved += new ChatInvitationDelegate(tlen_ChatInvitationRetrieved);
            tlen.ChatPresenceChanged += new MessageFromChatRecievedDelegate(tlen_ChatPresenceChanged);
            tlen.ContactInfoUpdated += new UpdateDelegate(tlen_ContactInfoUpdated);
            tlen.ContactRemoved += new AlertDelegate(tlen_ContactRemoved);
            tlen.Disconnected += new EventHandler(tlen_Disconnected);
            tlen.LoginFailed += new EventHandler(tlen_LoginFailed);
            tlen.MailNotification += new MailNotificationDelegate(tlen_MailNotification);
            tlen.MessageFromChatRecieved += new MessageFromChatRecievedDelegate(tlen_MessageFromChatRecieved);
            tlen.RoomIDRetrieved += new AlertDelegate(tlen_RoomIDRetrieved);
            tlen.SearchResultRetrieved += new SearchResultRetrievedDelegate(tlen_SearchResultRetrieved);
            tlen.TypingStatusChanged += new TypingStatusDelegate(tlen_TypingStatusChanged);
            tlen.AlreadyConnected += new EventHandler(tlen_AlreadyConnected);
            tlen.ConnectingToServerFailedMiserably += new EventHandler(tlen_ConnectingToServerFailedMiserably);
        }

        void tlen_ConnectingToServerFailedMiserably(object sender, EventArgs e)
        {
            connecting = false;
            MyMessageBox.Show("Server failed to response", "Tlen");
        }

        /// <summary>
        /// The contact list arrives later through tlen_ContactListRetrieved; while offline the
        /// request is dropped.
        /// </summary>
        public void Import()
        {
            if (connected)
                tlen.GetContactList();
            else
            {
            }
        }

        /// <summary>
        /// The contact is added on the server and a subscription is requested, unless an import is
        /// under way (firstTime), so contacts taken from the server list are not sent back to it.
        /// </summary>
        public void AddContact(Contact pContact)
        {
            if (!firstTime)
            {
                tlen.AddContact(pContact.UIN, pContact.Name, "");
                tlen.MakeSubscriptionRequest(pContact.UIN);
            }
        }

        public void RemoveContact(Contact pContact)
        {
        }

        /// <summary>
        /// A non-empty description selects the "_opis" icon variant; any status other than Offline,
        /// Online or Away uses the offline icons.
        /// </summary>
        public Bitmap GetStatusIcon(Status pStatus, string pDesc)
        {
            switch ( pStatus )
            {
                case Status.Offline: if ( string.IsNullOrEmpty(pDesc) )
                                        return Resource.TLEN_offline;
                                    else
                                        return Resource.TLEN_offline_opis;
                case Status.Online:  if ( string.IsNullOrEmpty(pDesc) )
                                        return Resource.TLEN_online;
                                    else
                                        return Resource.TLEN_online_opis;
                case Status.Away:    if ( string.IsNullOrEmpty(pDesc) )
                                        return Resource.TLEN_away;
                                   else
                                        return Resource.TLEN_away_opis;
                default: if( string.IsNullOrEmpty(pDesc))
                            return Resource.TLEN_offline;
                        else
                            return Resource.TLEN_offline_opis;
            }
        }

        public bool IsConnected()
        {
            return connected;
        }

        /// <summary>
        /// Each character goes through the URL encoder; a multi-character result such as "%u0105"
        /// for 'ą' is read as hex after its first two characters (0105 → 261) and written as
        /// "&amp;#261;", while a one-character result is copied as is.
        /// </summary>
        private string ToHtmlEntities(string s)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string newChar;

            foreach ( char ch in s)
            {
                newChar = HttpUtility.UrlEncodeUnicode(ch.ToString());

                if (newChar.Length > 1)
                    sb.AppendFormat("&#{0};", int.Parse(newChar.Substring(2),
                        System.Globalization.NumberStyles.HexNumber));
                else
                    sb.AppendFormat("{0}", newChar);
            }
            return sb.ToString();

        }

        public void SendMessage(string pUin, string pMessage)
        {
            tlen.SendMessage(pMessage, pUin, MessageType.Chat);
            
        }


        void tlen_AlreadyConnected(object sender, EventArgs e)
        {
            
        }

        void tlen_TypingStatusChanged(bool typing, string id)
        {
            
        }

        void tlen_SearchResultRetrieved(List<TlenCatalogEntry> catalogEntries)
        {
        }

        /// <summary>
        /// The server reply carries no link to a request, so the earliest-added chat still lacking
        /// a room id takes it, and its members are then invited to the room.
        /// </summary>
        void tlen_RoomIDRetrieved(string roomId)
        {
            ChatItem item = chats.Find( delegate(ChatItem ci) { return ci.roomId == ""; });
            if (item != null)
            {
                item.roomId = roomId;
                foreach (Contact con in item.chatMembers)
                {
                    tlen.SendChatInvitation(item.roomId, con.UIN);
                }
            }
        }

        /// <summary>
        /// Lines whose sender equals the logged-in user id are skipped, and so are lines for rooms
        /// with no open chat.
        /// </summary>
        void tlen_MessageFromChatRecieved(string fromWho, string roomID, string message, FontParameters parameters)
        {
            if (fromWho != tlen.user)
            {
                ChatItem chat = chats.Find(delegate(ChatItem ci) { return ci.roomId == roomID; });
                if (chat != null)
                {
                    host.MultiChatBox.AddMessage(chat.handle, fromWho, message );
                }
            }
        }
        /// <summary>
        /// The popup is built on the event's thread, but its animation is started on the host's UI
        /// thread through BeginInvoke.
        /// </summary>
        void tlen_MailNotification(string fromWho, string subject, string content, string url)
        {
            PopupWindow.PopupForm popup = new PopupWindow.PopupForm(host.GetSkin().BackColor1,
                host.GetSkin().TextColor, fromWho, "", subject, content, url);
            host.BeginInvoke(new PopupWindow.PopupForm.VoidDelegate(popup.Animate), null);
        }

        void tlen_LoginFailed(object sender, EventArgs e)
        {
            connecting = false;
            MyMessageBox.Show("Login failed", "Tlen");
        }

        /// <summary>
        /// The user's own status and every host contact of this protocol are shown offline; each
        /// contact keeps its description.
        /// </summary>
        void tlen_Disconnected(object sender, EventArgs e)
        {
            connected = false;
            
            host.ContactChange(null, "", Status.Offline, GetName());
            currentStatus = Status.Offline;
            foreach (Contact con in host.GetContactList().FindAll(delegate(Contact c) { return c.Protocol == GetName(); }))
            {
                host.ContactChange(con.UIN, con.Desc, Status.Offline, GetName() );
            }
        }

        void tlen_ContactRemoved(string who)
        {
            MyMessageBox.Show(who + " succesfully removed from your contact list", "Tlen");
        }

        void tlen_ContactInfoUpdated(string id, string name, SubscriptionType subscriptionType)
        {
        }

        void tlen_ChatPresenceChanged(string fromWho, string roomID, string message, FontParameters parameters)
        {
            // Presence for a room with no open chat (closed, or still waiting for its ID) is
            // ignored.
            ChatItem chat = chats.Find( delegate(ChatItem ci) { return ci.roomId == roomID; });
            if (chat == null)
                return;
            // List.Remove is handed null when the member is not in the list; that just returns
            // false, so the window is still told to drop the user.
            if (message == "unavailable")
            {
                chat.chatMembers.Remove(chat.chatMembers.Find(delegate(Contact c) { return c.UIN == fromWho; }));
                host.MultiChatBox.DelUser(chat.handle, fromWho);
            }
            else
            {
                host.MultiChatBox.AddUser(chat.handle, fromWho);
                // The window gets AddUser on every presence, while the member list only gets an
                // entry that is not there yet.
                if ( !chat.chatMembers.Exists( delegate(Contact c) { return c.UIN == fromWho; }) )
                    chat.chatMembers.Add(new Contact() { UIN = fromWho });
            }
        }

        void tlen_ChatInvitationRetrieved(string fromWho, string roomID)
        {
            // Nothing is accepted unless the user answers yes. An existing window for the room is
            // reopened rather than duplicated.
            MyMessageBox.QuestionBox(fromWho + " invites you to a conference. Do you wan't to join?", new VoidHandler(
                delegate()
                {
                    tlen.AcceptChatInvitation(roomID);
                    ChatItem chat = chats.Find(delegate(ChatItem c) { return c.roomId == roomID; });
                    if (chat == null)
                    {
                        ChatItem newChat = new ChatItem();
                        newChat.handle = host.MultiChatBox.RequestWindow("Tlen conference", GetName(), null);
                        newChat.roomId = roomID;
                        newChat.chatMembers = new List<Contact>();
                        newChat.chatMembers.Add(new Contact() { UIN = fromWho });
                        chats.Add(newChat);
                        host.MultiChatBox.OpenWindow(newChat.handle);
                        host.MultiChatBox.AddUser(newChat.handle, fromWho);
                    }
                    else
                        host.MultiChatBox.OpenWindow(chat.handle);
                }), null);
        }

        void tlen_CardRetrieved(TlenCatalogEntry myEntry)
        {
        }

        /// <summary>
        /// An alert is shown as an ordinary chat line from the sender.
        /// </summary>
        void tlen_Alert(string who)
        {
            host.AddChatMessage(who, GetName(), who + " is sending alert", DateTime.Now);
        }
        /// <summary>
        /// Only Subscribe requests are acted on. Granting answers the server first and then, if the
        /// sender isn't a Tlen contact in the host list yet, asks a second question before adding
        /// them; refusing only sends the negative answer.
        /// </summary>
        void tlen_SubscriptionRequest(string who, SubscriptionRequestType subscriptionRequestType)
        {
            if (subscriptionRequestType == SubscriptionRequestType.Subscribe)
            {
                VoidHandler yesAction = delegate()
                {
                    tlen.MakeSubscriptionResponse(true, who);
                    if (!host.GetContactList().Exists(delegate(Contact c) { return c.UIN == who && c.Protocol == "Tlen"; }))
                    {

                        MyMessageBox.QuestionBox(GetName() + ": Add " + who + " to your list?\n",
                            delegate() { Contact contact = new Contact(); 
                        contact.UIN = who; contact.Name = who; contact.Protocol = GetName();host.AddContact(contact);},
                            null);

                    }
                };
                VoidHandler noAction = delegate() { tlen.MakeSubscriptionResponse(false, who); };

                MyMessageBox.QuestionBox(GetName()+": "+who + " is asking for subscription.\nGrant?",
                    yesAction, noAction);

                return;
            }
            else if (subscriptionRequestType == SubscriptionRequestType.Unsubscribe)
            {
                return;
            }
            else if (subscriptionRequestType == SubscriptionRequestType.Subscribed)
            {
                return;
            }
        }

        void tlen_SubscriptionChanged(string id, SubscriptionType subscriptionType, bool askingForSubscription)
        {
        }

        /// <summary>
        /// Tlen states fold onto three host statuses: Available and LetsTalk become Online,
        /// DoNotDisturb, Away and BackLater become Away, Invisible and Unavailable become Offline,
        /// and any other state counts as Online.
        /// </summary>
        void tlen_ContactStatusOrDescriptionChanged(string who, StatusAndDescription statusAndDescription)
        {
            Status realStatus = Status.Online;
            switch (statusAndDescription.status)
            {
                case TlenPlugin.State.Available: realStatus = Status.Online;
                    break;
                case TlenPlugin.State.LetsTalk: realStatus = Status.Online;
                    break;
                case TlenPlugin.State.DoNotDisturb: realStatus = Status.Away;
                    break;
                case TlenPlugin.State.Away: realStatus = Status.Away;
                    break;
                case TlenPlugin.State.BackLater: realStatus = Status.Away;
                    break;
                case TlenPlugin.State.Invisible: realStatus = Status.Offline;
                    break;
                case TlenPlugin.State.Unavailable: realStatus = Status.Offline;
                    break;
                default: realStatus = Status.Online;
                    break;
            }

            host.ContactChange(who, statusAndDescription.description, realStatus, GetName());
            // Cached as well as applied, because a later import creates the contacts and needs
            // their last known presence.
            presenceUpdates.Add(new object[] { who, statusAndDescription.description, realStatus });
        }

        /// <summary>
        /// Marks the session online and, with listAfterConnect set, requests the contact list that
        /// triggers the merge in tlen_ContactListRetrieved.
        /// </summary>
        void tlen_Connected(object sender, EventArgs e)
        {
            connected = true;
            connecting = false;
            host.ContactChange(null, "", Status.Online, GetName());
            currentStatus = Status.Online;
            currentDescription = "";
            listAfterConnect = true;
            tlen.GetContactList();
        }

        /// <summary>
        /// Runs two ways. After a connect it rebuilds contactList from the server and sends the
        /// host's Tlen contacts that the server lacks through AddContact. Otherwise, during an
        /// import, it adds each server contact to the host. A list that arrives in neither case is
        /// ignored.
        /// </summary>
        void tlen_ContactListRetrieved(List<TlenContact> contacts)
        {
            if (listAfterConnect)
            {
                contactList.Clear();
                foreach (TlenContact cont in contacts)
                {
                    Contact contact = new Contact();
                    contact.UIN = cont.id;
                    contact.GroupColor = cont.group;
                    // A contact with no name on the server is named by its id.
                    contact.Name = cont.name ?? cont.id;
                    contact.Protocol = GetName();
                    // Server entries with an id already in the list are added only once.
                    if (!contactList.Exists(delegate(Contact c) { return c.UIN == contact.UIN; }))
                        contactList.Add(contact);
                }

                List<Contact> userForServerList = host.GetContactList().FindAll(
                    delegate(Contact c) { return c.Protocol == GetName(); }
                    );

                List<Contact> userForAdding = new List<Contact>();
                
                // Example: if the host holds Tlen contacts a, b and c and the server returns a and
                // c, only b is sent to AddContact.
                foreach (Contact item in userForServerList)
                    if (!contactList.Exists(delegate(Contact c) { return c.UIN == item.UIN; }))
                        userForAdding.Add(item);

                foreach (Contact con in userForAdding)
                   AddContact(con);

                listAfterConnect = false;
            }
            else
            {
                if (import)
                {
                    foreach (TlenContact cont in contacts)
                    {
                        Contact contact = new Contact();
                        contact.UIN = cont.id;
                        contact.GroupColor = cont.group;
                        contact.Name = cont.name ?? cont.id;
                        contact.Protocol = GetName();

                        host.AddContact(contact);
                        // The host did not have these contacts when their presence came in, so the
                        // cached updates whose id matches are applied now.
                        if (firstTime)
                        {
                            foreach (object[] item in presenceUpdates)
                            {
                                if (cont.id == (string)item[0])
                                    host.ContactChange((string)item[0], (string)item[1]
                                        , (Status)item[2], "Tlen");
                            }
                        }
                    }
                    // Cleared after the loop, so AddContact uploads again from here on.
                    firstTime = false;
                    MyMessageBox.Show("Contacts imported", "Tlen");
                    import = false;
                }
            }
        }

        /// <summary>
        /// Messages from one fixed sender id are not shown. The server timestamp has the form
        /// YYYYMMDDThh:mm:ss: T becomes a space, and slashes go in after the year and month, taking
        /// the year to be as many digits as the current year has, which gives YYYY/MM/DD hh:mm:ss
        /// before parsing. An empty date uses the local time.
        /// </summary>
        void tlen_MessageRecieved(TlenMessage message)
        {
            if ( message.from != "b73@tlen.pl")
            host.AddChatMessage( message.from, GetName(), message.messageBody,
                message.date == "" ? DateTime.Now : DateTime.Parse(message.date.Replace('T',' ').
                Insert(DateTime.Now.Year.ToString().Length, "/").Insert(DateTime.Now.Year.ToString().Length+3,"/")) );
        }

        #endregion

        internal void RemoveMyCatalogData()
        {
            if (connected)
            {
                tlen.RemoveMyCatalogData();
            }
        }

        internal void GetMyCatalogData()
        {
            if (connected)
            {
                tlen.GetMyCatalogData();
            }
        }

        internal void ShowForm(Form f)
        {
            f.Show();
        }

        /// <summary>
        /// The conference is found by its window handle; a handle with no tracked chat sends
        /// nothing.
        /// </summary>
        public void SendMultiMessage(string pMessage, List<Contact> pUins, int pConferenceWindowId)
        {
            ChatItem chat = chats.Find(delegate(ChatItem c) { return c.handle == pConferenceWindowId; });
            if (chat != null)
            {
                tlen.SendChatMessage(chat.roomId, pMessage);
            }
        }

        /// <summary>
        /// The window opens right away, but the room id comes later through tlen_RoomIDRetrieved,
        /// which also sends the invitations; messages sent before then go to an empty room id.
        /// </summary>
        int IPluginProtocol.StartMultiChat(List<Contact> pUins)
        {
            ChatItem chat = new ChatItem();
            chat.chatMembers = pUins;
            chat.handle = host.MultiChatBox.RequestWindow("Tlen conference", GetName(), null);
            
            chats.Add(chat);

            tlen.GetChatRoomID();

            return chat.handle;
        }

        /// <summary>
        /// A null or empty description is ignored, so the stored description cannot be cleared
        /// here.
        /// </summary>
        public void SetDescription(string pDesc)
        {
            if (!string.IsNullOrEmpty(pDesc))
            {
                tlen.ChangeDescription(pDesc);
                currentDescription = pDesc;
            }
        }

        /// <summary>
        /// Statuses other than the four listed are sent as Available, yet currentStatus stores the
        /// status as requested.
        /// </summary>
        public void SetStatus(Status pStatus)
        {
            State s = TlenPlugin.State.Available;
            switch (pStatus)
            {
                case Status.Offline: s = TlenPlugin.State.Unavailable;
                    break;
                case Status.Online: s = TlenPlugin.State.Available;
                    break;
                case Status.Away: s = TlenPlugin.State.Away;
                    break;
                case Status.Invisible: s = TlenPlugin.State.Invisible;
                    break;
            }

            tlen.ChangeState(s);

            currentStatus = pStatus;
        }

        /// <summary>
        /// The server room is left and the chat record dropped; later events for that room find no
        /// chat and are ignored.
        /// </summary>
        public void EndMultiChat(int pId, List<Contact> pUins)
        {
            ChatItem chat = chats.Find(delegate(ChatItem i) { return i.handle == pId; });
            if (chat != null)
            {
                tlen.LeaveChat(chat.roomId);
                chats.Remove(chat);
            }
        }

        public Status GetMyStatus()
        {
            return currentStatus;
        }

        public string GetMyDescription()
        {
            return currentDescription;
        }

        public void SendPicture(Contact pContact, Bitmap pBitmap)
        {
            MyMessageBox.Show("Not implemented", "Tlen");
        }

        public void SendFile(Contact pContact, string pFileName)
        {
            MyMessageBox.Show("Not implemented", "Tlen");
        }

        /// <summary>
        /// Connected takes priority over connecting; every other case reports Disconnected.
        /// </summary>
        public ConnectState State()
        {
            if (IsConnected())
                return ConnectState.Connected;
            else
                if (connecting)
                    return ConnectState.Connecting;
                else
                    if (!IsConnected() && !connecting)
                        return ConnectState.Disconnected;
                        else
                        return ConnectState.Disconnected;
        }

        public void SendGamePacket(string uin, Games gameType, string s1, string s2)
        {
            throw new NotSupportedException();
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
        /// Stored under the same keys Connect reads before it logs in.
        /// </summary>
        public void SaveAccountAndPassword(string pAccount, string pPassword)
        {
            host.Storage.SetValue("tlen.account", pAccount);
            host.Storage.SetValue("tlen.password", pPassword);
        }

        public void LoadAccountAndPassword(out string pAccount, out string pPassword)
        {
            pAccount = host.Storage.GetString("tlen.account");
            pPassword = host.Storage.GetString("tlen.password");
        }

        public bool ShowInWizard()
        {
            return true;
        }

        /// <summary>
        /// Requests the server list with the flags set so tlen_ContactListRetrieved takes its
        /// import branch; when offline, Import sends nothing and the flags stay set.
        /// </summary>
        public void ImportUserlist()
        {
            firstTime = true;
            import = true;
            listAfterConnect = false;
            Import();
        }

        public WizardControl GetWizardControl()
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Links a host conference window (handle) to a server room (roomId, empty until assigned) and
    /// the contacts taking part.
    /// </summary>
    public class ChatItem
    {
        public string roomId = "";
        public List<Contact> chatMembers;
        public int handle;
    }
}
