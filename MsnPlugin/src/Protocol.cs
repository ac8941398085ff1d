/*
 * Connects the host application's plugin interface to an MSN account through the DotMSN Messenger.
 * Init must run first: it creates the shared lists and the Messenger and subscribes every server,
 * switchboard and transfer event handler. Calls from the host (connect, send, add contact, start a
 * conference, send a file) go out through the Messenger. Server callbacks flow back to the host as
 * contact status changes, chat lines, conference window updates and transfer state. The import,
 * connecting and synchronized flags, together with the four lists of conversations, conference
 * chats, queued messages and transfers, are the state these paths share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ECommunicator.PluginSDK;
using System.Drawing;
using XihSolutions.DotMSN;
using System.IO;
using PopupWindow;
using System.Windows.Forms;
using Contact = ECommunicator.PluginSDK.Contact;

namespace MsnPlugin
{
    /// <summary>
    /// Implements IPluginProtocol for the "Msn" protocol name; GetName's value is also the Protocol
    /// tag on every Contact it creates and the filter used when reading the host's contact list.
    /// </summary>
    public class Protocol : IPluginProtocol
    {
        /// <summary>
        /// Set only while ImportUserlist runs; while it is true, AddContact returns without doing
        /// anything.
        /// </summary>
        private bool import = false;      
        /// <summary>
        /// True from a Connect that reaches msn.Connect until sign-in, a connecting or
        /// authentication error, or Disconnect clears it; State reports Connecting from it while
        /// the Messenger is not yet connected.
        /// </summary>
        private bool connecting = false;

        /// <summary>
        /// Becomes true only when the server's contact list sync completes after sign-in; SetStatus
        /// sends presence only while it is true, and sign-off, Connect and Disconnect reset it.
        /// </summary>
        private bool synchronized = false;

        /// <summary>
        /// The host this plugin reports to and reads stored credentials and the contact list from;
        /// assigned in Init.
        /// </summary>
        private PluginHost host;
        public Messenger msn;

        /// <summary>
        /// Every switchboard conversation this class has wired with handlers; SendMessage searches
        /// it for an open one-to-one conversation, and AllContactsLeft removes entries.
        /// </summary>
        private List<Conversation> convList;
        /// <summary>
        /// Conference chats, each pairing a host conference window id with its conversation; looked
        /// up by window id or by switchboard.
        /// </summary>
        private List<ChatItem> chats;
        /// <summary>
        /// Messages waiting for an invited contact to join a new conversation, at most one entry
        /// per invited UIN; ContactJoined sends them and removes the entry.
        /// </summary>
        private List<PendingMsg> pMsg;
        /// <summary>
        /// Active file and picture transfers; the session event handlers find entries by session id
        /// to update the host's Transfer state.
        /// </summary>
        private List<TransferItem> transfers;

        public string GetName()
        {
            return "Msn";
        }

        public void Connect()
        {
            try
            {
                // Nothing happens when already connected or when either stored credential is null
                // or empty. State is reset before msn.Connect so that stale conversations, queued
                // messages and transfers from an earlier session are not reused.
                if (!msn.Connected && !String.IsNullOrEmpty(host.Storage.GetString("msn.account")) && !String.IsNullOrEmpty(host.Storage.GetString("msn.password")))
                {
                    synchronized = false;
                    convList.Clear();
                    pMsg.Clear();
                    transfers.Clear();
                    connecting = true;
                    msn.Credentials.Account = host.Storage.GetString("msn.account");
                    msn.Credentials.Password = host.Storage.GetString("msn.password");
                    msn.Connect();
                }

            }
            catch (DotMSNException e)
            {
                MyMessageBox.Show(e.Message, this.GetName());
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Both branches reset the flags and send the host the same null-contact Offline change
        /// that Nameserver_SignedIn sends with Online; only the connected branch also closes the
        /// Messenger connection.
        /// </summary>
        public void Disconnect()
        {
            if (IsConnected())
            {

                synchronized = false;
                connecting = false;
                msn.Disconnect();
                host.ContactChange(null, "", Status.Offline, this.GetName());
            }
            else
            {

                synchronized = false;
                connecting = false;
                host.ContactChange(null, "", Status.Offline, this.GetName());
            }



        }

        /// <summary>
        /// Must run before any other member: every list, the Messenger and all event subscriptions
        /// are created here, and the other methods dereference them without null checks.
        /// </summary>
        public void Init(PluginHost pHost)
        {
            chats = new List<ChatItem>();
            convList = new List<Conversation>();
            pMsg = new List<PendingMsg>();
            transfers = new List<TransferItem>();

            host = pHost;
            msn = new Messenger();

            // The client id and code are set on the credentials once; Connect later adds only the
            // account and password.
            msn.Credentials.ClientID = "YOUR_CLIENT_ID";
            msn.Credentials.ClientCode = "YOUR_CLIENT_CODE";

            msn.ConversationCreated += new ConversationCreatedEventHandler(msn_ConversationCreated);
            msn.TransferInvitationReceived += new XihSolutions.DotMSN.DataTransfer.MSNSLPInvitationReceivedEventHandler(msn_TransferInvitationReceived);


            msn.NameserverProcessor.ConnectingException += new XihSolutions.DotMSN.Core.ProcessorExceptionEventHandler(NameserverProcessor_ConnectingException);
            msn.NameserverProcessor.ConnectionClosed += new EventHandler(NameserverProcessor_ConnectionClosed);
            msn.NameserverProcessor.ConnectionEstablished += new EventHandler(NameserverProcessor_ConnectionEstablished);
            msn.NameserverProcessor.ConnectionException += new XihSolutions.DotMSN.Core.ProcessorExceptionEventHandler(NameserverProcessor_ConnectionException);

            msn.Nameserver.AuthenticationError += new XihSolutions.DotMSN.Core.HandlerExceptionEventHandler(Nameserver_AuthenticationError);
            msn.Nameserver.ContactAdded += new ListMutatedAddedEventHandler(Nameserver_ContactAdded);
            msn.Nameserver.ContactOffline += new ContactChangedEventHandler(Nameserver_ContactOffline);
            msn.Nameserver.ContactOnline += new ContactChangedEventHandler(Nameserver_ContactOnline);
            msn.Nameserver.ContactRemoved += new ListMutatedAddedEventHandler(Nameserver_ContactRemoved);
            msn.Nameserver.ContactStatusChanged += new ContactStatusChangedEventHandler(Nameserver_ContactStatusChanged);
            msn.Nameserver.ExceptionOccurred += new XihSolutions.DotMSN.Core.HandlerExceptionEventHandler(Nameserver_ExceptionOccurred);
            msn.Nameserver.NewMailReceived += new NewMailEventHandler(Nameserver_NewMailReceived);
            msn.Nameserver.ReverseAdded += new ContactChangedEventHandler(Nameserver_ReverseAdded);
            msn.Nameserver.ReverseRemoved += new ContactChangedEventHandler(Nameserver_ReverseRemoved);
            msn.Nameserver.ServerErrorReceived += new XihSolutions.DotMSN.Core.ErrorReceivedEventHandler(Nameserver_ServerErrorReceived);
            msn.Nameserver.SignedIn += new EventHandler(Nameserver_SignedIn);
            msn.Nameserver.SignedOff += new SignedOffEventHandler(Nameserver_SignedOff);
            msn.Nameserver.SynchronizationCompleted += new EventHandler(Nameserver_SynchronizationCompleted);


            msn.Nameserver.SBCreated += new SBCreatedEventHandler(Nameserver_SBCreated);

        }

        private void Current_StatusChanged(object sender, StatusChangeEventArgs e)
        {

        }

        #region Nameserver

        /// <summary>
        /// With a null Initiator the switchboard is wrapped, added to convList and given the same
        /// handlers that SendMessage and StartMultiChat attach, so its messages and joins reach the
        /// host. Otherwise the wrapper only gets a transfer invitation handler and is not tracked
        /// in convList.
        /// </summary>
        private void Nameserver_SBCreated(object sender, SBCreatedEventArgs e)
        {
            if (e.Initiator == null)
            {
                Conversation c = new Conversation(msn, e.Switchboard);
                convList.Add(c);
                c.Switchboard.ContactJoined += new ContactChangedEventHandler(Switchboard_ContactJoined);
                c.Switchboard.ContactLeft += new ContactChangedEventHandler(Switchboard_ContactLeft);
                c.Switchboard.AllContactsLeft += new SBChangedEventHandler(Switchboard_AllContactsLeft);
                c.Switchboard.TextMessageReceived += new TextMessageReceivedEventHandler(Switchboard_TextMessageReceived);
                c.Messenger.TransferInvitationReceived += new XihSolutions.DotMSN.DataTransfer.MSNSLPInvitationReceivedEventHandler(Messenger_TransferInvitationReceived);

            }
            else
            {
                Conversation c = new Conversation(msn, e.Switchboard);
                c.Messenger.TransferInvitationReceived += new XihSolutions.DotMSN.DataTransfer.MSNSLPInvitationReceivedEventHandler(Messenger_TransferInvitationReceived);
            }
        }

        /// <summary>
        /// Marks the session as synchronized and then pushes to the server every host contact of
        /// this protocol whose UIN is missing from the server's Allowed and Forward lists. Example:
        /// the host holds a@x and b@x and the server lists only a@x, so AddContact(b@x) runs.
        /// LContact collects the server's UINs without duplicates across the two lists.
        /// </summary>
        private void Nameserver_SynchronizationCompleted(object sender, EventArgs e)
        {
            synchronized = true;
            List<Contact> LEC = host.GetContactList().FindAll(c => c.Protocol == this.GetName());
            List<Contact> LDodac = new List<Contact>();
            List<Contact> LContact = new List<Contact>();

            foreach (XihSolutions.DotMSN.Contact msnC in msn.ContactList.Allowed)
            {
                Contact c = new Contact();
                c.UIN = msnC.Mail;
                c.Protocol = GetName();
                c.Name = msnC.Name;
                if (!LContact.Exists(cc => cc.UIN == c.UIN)) LContact.Add(c);
            }

            foreach (XihSolutions.DotMSN.Contact msnC in msn.ContactList.Forward)
            {
                Contact c = new Contact();
                c.UIN = msnC.Mail;
                c.Protocol = GetName();
                c.Name = msnC.Name;
                if (!LContact.Exists(cc => cc.UIN == c.UIN)) LContact.Add(c);
            }
            foreach (Contact item in LEC)
            {
                if (!LContact.Exists(c => c.UIN == item.UIN))
                {
                    LDodac.Add(item);
                }
            }

            // AddContact does nothing while import is true, so contacts queued here are not sent
            // during an import.
            foreach (Contact item in LDodac)
            {
                AddContact(item);
            }
            LContact.Clear();


        }
        /// <summary>
        /// Reports the whole protocol Offline to the host and stops SetStatus from sending presence
        /// until the next sync completes.
        /// </summary>
        private void Nameserver_SignedOff(object sender, SignedOffEventArgs e)
        {
            host.ContactChange(null, "", Status.Offline, this.GetName());
            synchronized = false;
        }

        /// <summary>
        /// Sign-in ends the connecting phase, reports Online and then asks for the contact list;
        /// the resulting SynchronizationCompleted event is what enables SetStatus.
        /// </summary>
        private void Nameserver_SignedIn(object sender, EventArgs e)
        {
            connecting = false;
            host.ContactChange(null, "", Status.Online, this.GetName());
            msn.Owner.Status = PresenceStatus.Online;

            msn.Nameserver.SynchronizeContactList();
        }

        private void Nameserver_ServerErrorReceived(object sender, MSNErrorEventArgs e)
        {
        }

        private void Nameserver_ReverseRemoved(object sender, ContactEventArgs e)
        {
        }

        /// <summary>
        /// When someone adds this account and is not blocked, the user is asked only if no host
        /// contact has a pUIN equal to that address. Accepting adds a host contact whose name falls
        /// back to the address when the server sends no name.
        /// </summary>
        private void Nameserver_ReverseAdded(object sender, ContactEventArgs e)
        {
            if (!e.Contact.OnBlockedList)
            {
                if (host.GetContactList().Find(c => c.pUIN == e.Contact.Mail) == null)
                    MyMessageBox.QuestionBox("You were added to the list by " + e.Contact.Mail + ". Do you want to add him to your list?", delegate()
                    {
                        host.AddContact(new Contact() { UIN = e.Contact.Mail, Name = e.Contact.Name == null ? e.Contact.Mail : e.Contact.Name, Protocol = this.GetName() });
                    }, null);
            }
        }

        /// <summary>
        /// The mail popup is built with the current skin colors and animated through
        /// host.BeginInvoke instead of being called directly from the event thread.
        /// </summary>
        private void Nameserver_NewMailReceived(object sender, NewMailEventArgs e)
        {
            PopupWindow.PopupForm pop = new PopupWindow.PopupForm(host.GetSkin().BackColor1, host.GetSkin().TextColor, e.From, e.FromEmail, e.Subject, "...", e.MessageUrl.AbsoluteUri);
            host.BeginInvoke(new PopupWindow.PopupForm.VoidDelegate(pop.Animate), null);
        }

        private void Nameserver_ExceptionOccurred(object sender, ExceptionEventArgs e)
        {
        }

        /// <summary>
        /// Maps the library presence to the host's smaller status set through GetEcStatus; an empty
        /// description is always sent.
        /// </summary>
        private void Nameserver_ContactStatusChanged(object sender, ContactStatusChangeEventArgs e)
        {
            Status s = GetEcStatus(e.Contact.Status);
            host.ContactChange(e.Contact.Mail, "", s, this.GetName());
        }

        /// <summary>
        /// The message depends on which list changed: removal from the reverse list means the other
        /// person dropped this account, and any other list means a removal made from this side.
        /// </summary>
        private void Nameserver_ContactRemoved(object sender, ListMutateEventArgs e)
        {
            if (e.AffectedList == MSNLists.ReverseList)
                MyMessageBox.Show("You were removed from " + e.Contact.Mail + " contact list", "Msn");
            else
                MyMessageBox.Show(e.Contact.Mail + " succesfully removed", "Msn");
        }

        private void Nameserver_ContactOnline(object sender, ContactEventArgs e)
        {
            host.ContactChange(e.Contact.Mail, "", GetEcStatus(e.Contact.Status), this.GetName());
        }

        private void Nameserver_ContactOffline(object sender, ContactEventArgs e)
        {
            host.ContactChange(e.Contact.Mail, "", GetEcStatus(e.Contact.Status), this.GetName());

        }

        /// <summary>
        /// A contact added to any server list is reported to the host with its current mapped
        /// status.
        /// </summary>
        private void Nameserver_ContactAdded(object sender, ListMutateEventArgs e)
        {
            host.ContactChange(e.Contact.Mail, "", GetEcStatus(e.Contact.Status), this.GetName());
        }

        /// <summary>
        /// Clears connecting before Disconnect so State reports Disconnected once the error has
        /// been shown.
        /// </summary>
        private void Nameserver_AuthenticationError(object sender, ExceptionEventArgs e)
        {
            connecting = false;
            MyMessageBox.Show(e.Exception.Message, "Msn");
            this.Disconnect();
        }

        #endregion

        #region NameserverProcessor

        /// <summary>
        /// Unlike a connecting failure, an exception on an established connection also runs
        /// Disconnect, which reports the protocol Offline.
        /// </summary>
        private void NameserverProcessor_ConnectionException(object sender, ExceptionEventArgs e)
        {
            MyMessageBox.Show("Connection excpetion", "Msn");
            this.Disconnect();
        }

        private void NameserverProcessor_ConnectionEstablished(object sender, EventArgs e)
        {
        }

        private void NameserverProcessor_ConnectionClosed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Only clears the connecting flag; no Offline change is sent to the host here.
        /// </summary>
        private void NameserverProcessor_ConnectingException(object sender, ExceptionEventArgs e)
        {
            connecting = false;
            MyMessageBox.Show(e.Exception.Message, "Msn");
        }
        #endregion

        #region Messenger

        private delegate DialogResult ShowFileDialogDelegate(FileDialog dialog);

        private DialogResult ShowFileDialog(FileDialog dialog)
        {
            return dialog.ShowDialog();
        }

        /// <summary>
        /// Incoming invitations without a filename are ignored. The host receives abort, accept and
        /// deny callbacks. Accept opens a FileStream, replacing any existing file at the path in
        /// the Transfer's Filename, then accepts the invitation and registers the item so the
        /// session handlers can find it. Deny refuses the invitation. Exceptions thrown while
        /// registering with the host are swallowed.
        /// </summary>
        private void msn_TransferInvitationReceived(object sender, XihSolutions.DotMSN.DataTransfer.MSNSLPInvitationEventArgs e)
        {
            if (e.Filename != null)
            {
                try
                {
                    host.AddTransfer(delegate { e.TransferSession.AbortTransfer(); }, null, Transfer.TransferSide.Receiving, msn.ContactList[e.TransferProperties.RemoteContact].Mail, e.Filename, delegate(Transfer t)
                     {
                         try
                         {
                             TransferItem ti = new TransferItem();
                             ti.session = e.TransferSession;
                             e.TransferSession.DataStream = new FileStream(t.Filename, FileMode.Create, FileAccess.Write);
                             e.Accept = true;
                             e.TransferSession.AutoCloseStream = true;
                             e.TransferSession.TransferAborted += new EventHandler(session_TransferAborted);
                             e.TransferSession.TransferFinished += new EventHandler(session_TransferFinished);
                             e.TransferSession.TransferStarted += new EventHandler(session_TransferStarted);
                             // Image detection is a case-sensitive suffix test: "photo.jpg" is
                             // treated as an image, "PHOTO.JPG" is not. For images,
                             // session_TransferFinished loads the received file and shows it to
                             // the user.
                             if (e.Filename.EndsWith("bmp") || e.Filename.EndsWith("jpeg") || e.Filename.EndsWith("jpg"))
                             {
                                 ti.isImage = true;


                             }
                             else
                                 ti.isImage = false;
                             ti.session = e.TransferSession;
                             ti.transfer = t;
                             transfers.Add(ti);
                         }
                         catch (IOException)
                         {
                             MyMessageBox.Show("File is in use", GetName());
                         }

                     }, delegate(Transfer t)
                     {
                         e.Accept = false;
                     }, GetName());
                }
                catch { }

            }
        }

        private void TransferSession_TransferStarted(object sender, EventArgs e)
        {

        }

        private void TransferSession_TransferFinished(object sender, EventArgs e)
        {

        }

        private void TransferSession_TransferAborted(object sender, EventArgs e)
        {

        }

        private void msn_ConversationCreated(object sender, ConversationCreatedEventArgs e)
        {

        }
        #endregion

        #region IPluginProtocol Members

        /// <summary>
        /// While import is false, every server contact whose Mail equals the UIN is put on the
        /// Forward and Allowed lists and reported to the host. Only when no server contact matched
        /// is a new contact requested, and any exception from that request is swallowed.
        /// </summary>
        public void AddContact(Contact pContact)
        {
            if (!import)
            {
                bool exist = false;
                foreach (XihSolutions.DotMSN.Contact c in msn.ContactList.All)
                {
                    if (c.Mail == pContact.UIN)
                    {
                        exist = true;
                        msn.Nameserver.AddContactToList(c, MSNLists.ForwardList);
                        msn.Nameserver.AddContactToList(c, MSNLists.AllowedList);
                        host.ContactChange(c.Mail, "", GetEcStatus(c.Status), this.GetName());
                    }


                }
                try
                {
                    if (!exist)
                    {
                        msn.Nameserver.AddNewContact(pContact.UIN);
                    }


                }
                catch { }


            }



        }

        public void RemoveContact(Contact pContact)
        {
        }
        #endregion

        /// <summary>
        /// A null or empty description selects the plain icon, any other text selects the _opis
        /// variant. Statuses other than Offline, Online and Away get the offline icon, so Invisible
        /// looks like Offline.
        /// </summary>
        public Bitmap GetStatusIcon(Status pStatus, string pDesc)
        {
            if (String.IsNullOrEmpty(pDesc))
            {
                switch (pStatus)
                {
                    case Status.Offline:
                        return Resource.MSN_offline;
                    case Status.Online:
                        return Resource.MSN_online;
                    case Status.Away:
                        return Resource.MSN_away;
                    default:
                        return Resource.MSN_offline;
                }
            }
            else
            {
                switch (pStatus)
                {
                    case Status.Offline:
                        return Resource.MSN_offline_opis;
                    case Status.Online:
                        return Resource.MSN_online_opis;
                    case Status.Away:
                        return Resource.MSN_away_opis;
                    default:
                        return Resource.MSN_offline_opis;
                }

            }
        }

        public bool IsConnected()
        {
            return msn.Connected;
        }

        /// <summary>
        /// Reuses a conversation only when its switchboard holds exactly this one contact. Example:
        /// with a two-person conference including b@x open, a message to b@x does not go there; a
        /// new conversation is created and the text waits in pMsg until b@x joins.
        /// </summary>
        public void SendMessage(string pUin, string pMessage)
        {

            Conversation conv;
            try
            {
                conv = convList.Find(cv => (cv.Switchboard.Contacts.Keys.Count == 1 && cv.Switchboard.Contacts.ContainsKey(pUin)));
                if (conv != null)
                {
                    conv.Switchboard.SendTextMessage(new TextMessage(pMessage));
                }
                else
                {
                    // A new conversation is opened only when no invitation to this contact is
                    // already pending; otherwise the text joins that invitation's queue.
                    if (!pMsg.Exists(pend => (pend.invitedUser == pUin)))
                    {
                        conv = msn.CreateConversation();
                        conv.Invite(pUin);
                        conv.Switchboard.ContactJoined += new ContactChangedEventHandler(Switchboard_ContactJoined);
                        conv.Switchboard.ContactLeft += new ContactChangedEventHandler(Switchboard_ContactLeft);
                        conv.Switchboard.AllContactsLeft += new SBChangedEventHandler(Switchboard_AllContactsLeft);
                        conv.Switchboard.TextMessageReceived += new TextMessageReceivedEventHandler(Switchboard_TextMessageReceived);
                        conv.Messenger.TransferInvitationReceived += new XihSolutions.DotMSN.DataTransfer.MSNSLPInvitationReceivedEventHandler(Messenger_TransferInvitationReceived);
                        convList.Add(conv);
                        pMsg.Add(new PendingMsg(conv, new TextMessage(pMessage), pUin));
                    }
                    else
                        pMsg.Find(pend => (pend.invitedUser == pUin)).texts.Add(new TextMessage(pMessage));
                }
            }
            catch { MyMessageBox.Show("There was error while sending message", this.GetName()); }
        }

        private void Messenger_TransferInvitationReceived(object sender, XihSolutions.DotMSN.DataTransfer.MSNSLPInvitationEventArgs e)
        {
        }

        /// <summary>
        /// Two or more contacts on the switchboard means a conference: the line is shown only if a
        /// ChatItem is tied to it, otherwise it is dropped. A single contact sends it to the host's
        /// ordinary chat with the current local time.
        /// </summary>
        private void Switchboard_TextMessageReceived(object sender, TextMessageEventArgs e)
        {
            SBMessageHandler sb = (SBMessageHandler)sender;
            if (sb.Contacts.Count >= 2)
            {
                ChatItem con = chats.Find(c => c.conversation.Switchboard == sb);
                if (con != null) host.MultiChatBox.AddMessage(con.pID, e.Sender.Mail, e.Message.Text);
            }
            else
                host.AddChatMessage(e.Sender.Mail, this.GetName(), e.Message.Text, DateTime.Now);
        }

        /// <summary>
        /// Tears down the conference state first, writing a last note from this account into its
        /// window, then closes the switchboard and drops it from convList. Later sends to that
        /// contact therefore open a new conversation.
        /// </summary>
        private void Switchboard_AllContactsLeft(object sender, EventArgs e)
        {
            SBMessageHandler sb = (SBMessageHandler)sender;
            ChatItem c = chats.Find(c2 => c2.conversation.Switchboard == sb);
            if (c != null)
            {
                chats.Remove(c);
                host.MultiChatBox.AddMessage(c.pID, this.msn.Credentials.Account, "There are no users left in this conversation");
            }
            sb.Close();
            convList.Remove(convList.Find(c2 => c2.Switchboard == sb));
        }

        /// <summary>
        /// Only conferences react; in a one-to-one conversation a departure changes nothing until
        /// AllContactsLeft fires.
        /// </summary>
        private void Switchboard_ContactLeft(object sender, ContactEventArgs e)
        {
            SBMessageHandler sb = (SBMessageHandler)sender;
            ChatItem c = chats.Find(c2 => c2.conversation.Switchboard == sb);
            if (c != null)
            {
                host.MultiChatBox.DelUser(c.pID, e.Contact.Mail);
            }
        }

        /// <summary>
        /// When a second contact joins, a one-to-one conversation becomes a conference: a window is
        /// requested, filled with every current participant and opened. For chats that already
        /// exist, the participants are re-added on each join. Then any queued messages for this
        /// switchboard are sent.
        /// </summary>
        private void Switchboard_ContactJoined(object sender, ContactEventArgs e)
        {
            SBMessageHandler sb = (SBMessageHandler)sender;

            if (sb.Contacts.Count >= 2)
            {

                ChatItem c = chats.Find(ci => ci.conversation.Switchboard == sb);
                if (c == null)
                {
                    c = new ChatItem();
                    c.pID = host.MultiChatBox.RequestWindow("MSN conference", GetName(), null);
                    c.conversation = convList.Find(conv => conv.Switchboard == sb);
                    chats.Add(c);
                    foreach (XihSolutions.DotMSN.Contact user in sb.Contacts.Values)
                    {
                        host.MultiChatBox.AddUser(c.pID, user.Mail);
                    }
                    host.MultiChatBox.OpenWindow(c.pID);
                }
                else
                {
                    foreach (XihSolutions.DotMSN.Contact user in sb.Contacts.Values)
                    {
                        host.MultiChatBox.AddUser(c.pID, user.Mail);
                    }
                }

            }

            // The pending entry is removed only after its texts have been sent, so it still exists
            // while SendMessage runs for each queued text; once the invited contact has joined,
            // SendMessage finds this conversation as a one-to-one match.
            PendingMsg pm = pMsg.Find(pm2 => pm2.conversation.Switchboard == sb);
            if (pm != null)
            {
                if (pm.texts.Count != 0)
                {
                    foreach (TextMessage t in pm.texts)
                    {
                        this.SendMessage(pm.invitedUser, t.Text);
                    }

                }
                pMsg.Remove(pm);

            }
        }

        public Bitmap GetStatusBitmap()
        {
            // Large protocol icon, in color while connected and in the _bw variant otherwise.
            return msn.Connected ? Resource.MSN_duzy : Resource.MSN_duzy_bw;
        }

        /// <summary>
        /// Copies the server's Forward list into the host with mapped statuses. import is set
        /// around the loop so that AddContact does nothing while the host receives these contacts.
        /// Nothing is imported while disconnected.
        /// </summary>
        internal void ImportUserlist()
        {

            if (msn.Connected == true)
            {
                import = true;
                foreach (XihSolutions.DotMSN.Contact msnContact in msn.ContactList.Forward)
                {
                    
                    
                    Contact c = new Contact();                
                    c.UIN = msnContact.Mail;
                    c.Name = msnContact.Name;
                    c.Protocol = GetName();
                    c.Status = GetEcStatus(msnContact.Status);
                    host.AddContact(c);
                }
                import = false;
                MyMessageBox.Show("Contacts imported","Msn");
            }
            else
                MyMessageBox.Show("Please connect first", "Msn");
        }
        /// <summary>
        /// Collapses library presence into three host states: Online stays Online; Busy, BRB, Idle,
        /// Lunch, Phone and Away become Away; Hidden, Offline, Unknown and any other value become
        /// Offline.
        /// </summary>
        private static Status GetEcStatus(XihSolutions.DotMSN.PresenceStatus status)
        {
            switch (status)
            {
                case PresenceStatus.Away:
                    return Status.Away;
                case PresenceStatus.Busy:
                    return Status.Away;
                case PresenceStatus.BRB:
                    return Status.Away;
                case PresenceStatus.Hidden:
                    return Status.Offline;
                case PresenceStatus.Idle:
                    return Status.Away;
                case PresenceStatus.Lunch:
                    return Status.Away;
                case PresenceStatus.Offline:
                    return Status.Offline;
                case PresenceStatus.Online:
                    return Status.Online;
                case PresenceStatus.Phone:
                    return Status.Away;
                case PresenceStatus.Unknown:
                    return Status.Offline;
                default:
                    return Status.Offline;
            }
        }

        /// <summary>
        /// Returns a new search control bound to the host on each call.
        /// </summary>
        public ISearchControl GetSearchControl()
        {
            return new SearchControl(host);
        }

        /// <summary>
        /// Sends the text to the whole switchboard of the chat tied to that window id; if no chat
        /// has that id, nothing is sent.
        /// </summary>
        public void SendMultiMessage(string pMessage, List<Contact> pUins, int pConferenceWindowId)
        {
            ChatItem c = chats.Find(c2 => c2.pID == pConferenceWindowId);
            if (c != null)
            {
                c.conversation.Switchboard.SendTextMessage(new TextMessage(pMessage));
                return;
            }

        }

        /// <summary>
        /// The conference is registered in convList and chats and its window opened before anyone
        /// joins. ContactJoined therefore finds this ChatItem and only adds users, instead of
        /// requesting a second window. Returns the host window id that later SendMultiMessage and
        /// EndMultiChat calls use.
        /// </summary>
        int IPluginProtocol.StartMultiChat(List<Contact> pUins)
        {
            Conversation conv;
            conv = msn.CreateConversation();
            foreach (Contact c in pUins)
            {
                conv.Invite(c.UIN);
            }
            ChatItem chat = new ChatItem();
            chat.pID = host.MultiChatBox.RequestWindow("MSN conversation", GetName(), null);
            conv.Switchboard.ContactJoined += new ContactChangedEventHandler(Switchboard_ContactJoined);
            conv.Switchboard.ContactLeft += new ContactChangedEventHandler(Switchboard_ContactLeft);
            conv.Switchboard.AllContactsLeft += new SBChangedEventHandler(Switchboard_AllContactsLeft);
            conv.Switchboard.TextMessageReceived += new TextMessageReceivedEventHandler(Switchboard_TextMessageReceived);
            conv.Messenger.TransferInvitationReceived += new XihSolutions.DotMSN.DataTransfer.MSNSLPInvitationReceivedEventHandler(Messenger_TransferInvitationReceived);
            convList.Add(conv);
            chat.conversation = conv;
            host.MultiChatBox.OpenWindow(chat.pID);
            chats.Add(chat);

            return chat.pID;
        }

        public void SetDescription(string pDesc)
        {
        }

        /// <summary>
        /// Invisible maps to Hidden, and any unlisted status stays Offline. Presence is sent only
        /// after sync while connected; otherwise the call is ignored, and its exceptions are
        /// swallowed.
        /// </summary>
        public void SetStatus(Status pStatus)
        {
            XihSolutions.DotMSN.PresenceStatus stat = PresenceStatus.Offline;
            switch (pStatus)
            {
                case Status.Offline:
                    stat = PresenceStatus.Offline;
                    break;
                case Status.Online:
                    stat = PresenceStatus.Online;
                    break;
                case Status.Away:
                    stat = PresenceStatus.Away;
                    break;
                case Status.Invisible:
                    stat = PresenceStatus.Hidden;
                    break;

            }
            try
            {
                if (synchronized && IsConnected())
                    msn.Nameserver.SetPresenceStatus(stat);
            }
            catch { }
        }

        /// <summary>
        /// Closes the switchboard of the chat with that window id; the ChatItem itself is not
        /// removed from chats here.
        /// </summary>
        public void EndMultiChat(int pId, List<Contact> pUins)
        {
            ChatItem chat = chats.Find(c => c.pID == pId);
            if (chat != null)
                chat.conversation.Switchboard.Close();
        }

        /// <summary>
        /// Reads the owner's presence through GetEcStatus, so an owner set to Busy reports Away.
        /// </summary>
        public Status GetMyStatus()
        {
            return GetEcStatus(msn.Owner.Status);
        }


        public string GetMyDescription()
        {
            return "";
        }

        /// <summary>
        /// Writes the bitmap to a temp file named from its hash code plus ".bmp", deleting any
        /// earlier file of that name first, then sends an invitation with a read stream on it. The
        /// accept callback starts the transfer and stores the file name so the finished and aborted
        /// handlers can delete it. Any exception along the way is swallowed.
        /// </summary>
        public void SendPicture(Contact pContact, Bitmap pBitmap)
        {
            try
            {
                XihSolutions.DotMSN.DataTransfer.MSNSLPHandler handler = msn.GetMSNSLPHandler(pContact.UIN);
                if (File.Exists(Path.GetTempPath() + System.Convert.ToString(pBitmap.GetHashCode()) + ".bmp")) File.Delete(Path.GetTempPath() + System.Convert.ToString(pBitmap.GetHashCode()) + ".bmp");
                pBitmap.Save(Path.GetTempPath() + System.Convert.ToString(pBitmap.GetHashCode()) + ".bmp");
                FileStream s = new FileStream(Path.GetTempPath() + System.Convert.ToString(pBitmap.GetHashCode()) + ".bmp", FileMode.Open, FileAccess.Read, FileShare.Read);
                XihSolutions.DotMSN.DataTransfer.P2PTransferSession session = handler.SendInvitation(msn.Owner.Mail, pContact.UIN, Path.GetTempPath() + System.Convert.ToString(pBitmap.GetHashCode()) + ".bmp", s);


                host.AddTransfer(delegate { session.AbortTransfer(); }, null, Transfer.TransferSide.Sending, pContact.UIN, string.Empty, delegate(Transfer t)
                {
                    TransferItem ti = new TransferItem();
                    ti.handler = handler;
                    ti.stream = s;
                    ti.session = session;
                    ti.session.AutoCloseStream = true;
                    ti.session.StartDataTransfer(true);
                    ti.session.TransferAborted += new EventHandler(session_TransferAborted);
                    ti.session.TransferFinished += new EventHandler(session_TransferFinished);
                    ti.session.TransferStarted += new EventHandler(session_TransferStarted);
                    ti.fileName = Path.GetTempPath() + System.Convert.ToString(pBitmap.GetHashCode()) + ".bmp";
                    ti.isImage = true;
                    ti.sending = true;
                    ti.transfer = t;
                    transfers.Add(ti);
                }, null, GetName());
            }
            catch { }
        }

        /// <summary>
        /// No exception handling here: a missing file or a failed invitation throws back to the
        /// caller. Only the file's name, not its full path, is offered to the remote contact.
        /// </summary>
        public void SendFile(Contact pContact, string pFileName)
        {
            XihSolutions.DotMSN.DataTransfer.MSNSLPHandler handler = msn.GetMSNSLPHandler(pContact.UIN);
            FileStream s = new FileStream(pFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            XihSolutions.DotMSN.DataTransfer.P2PTransferSession session = handler.SendInvitation(msn.Owner.Mail, pContact.UIN, Path.GetFileName(pFileName), s);

            host.AddTransfer(delegate { session.AbortTransfer(); }, null, Transfer.TransferSide.Sending, pContact.UIN, Path.GetFileName(pFileName), delegate(Transfer t)
            {
                TransferItem ti = new TransferItem();
                ti.handler = handler;
                ti.stream = s;
                ti.session = session;
                ti.session.AutoCloseStream = true;
                ti.session.TransferAborted += new EventHandler(session_TransferAborted);
                ti.session.TransferFinished += new EventHandler(session_TransferFinished);
                ti.session.TransferStarted += new EventHandler(session_TransferStarted);
                ti.session.StartDataTransfer(true);
                ti.fileName = pFileName;
                ti.isImage = false;
                ti.sending = true;
                ti.transfer = t;
                transfers.Add(ti);
            }, null, GetName());


        }



        /// <summary>
        /// The session id is the only link between a library session and its TransferItem; events
        /// from sessions not in transfers are ignored.
        /// </summary>
        private void session_TransferStarted(object sender, EventArgs e)
        {
            TransferItem itm = transfers.Find(ti => ti.session.SessionId == ((XihSolutions.DotMSN.DataTransfer.P2PTransferSession)sender).SessionId);
            if (itm != null)
            {
                itm.transfer.State = Transfer.TransferState.Transfering;
            }
        }

        /// <summary>
        /// Marks the host transfer Completed and closes both streams. A sent picture's temp file is
        /// then deleted. A received image is loaded from the path the host chose and shown as
        /// coming from the sender's UIN, and a failure there is swallowed.
        /// </summary>
        private void session_TransferFinished(object sender, EventArgs e)
        {
            TransferItem itm = transfers.Find(ti => ti.session.SessionId == ((XihSolutions.DotMSN.DataTransfer.P2PTransferSession)sender).SessionId);
            if (itm != null)
            {
                itm.transfer.State = Transfer.TransferState.Completed;


                itm.session.DataStream.Close();
                if (itm.stream != null) itm.stream.Close();

                if (itm.isImage)
                {
                    if (itm.sending)
                    {
                        try
                        {
                            File.Delete(itm.fileName);
                        }
                        catch { }
                    }
                    else
                    {
                        try
                        {
                            System.Drawing.Bitmap b = new System.Drawing.Bitmap(itm.transfer.Filename);
                            host.ShowBitmapFromContact(new Contact { UIN = itm.transfer.Uin }, b);
                        }
                        catch { }

                    }

                }
            }
        }

        /// <summary>
        /// Maps an abort to the host's Denied state, closes the streams and, for images, tries to
        /// delete fileName; any failure of that delete is swallowed.
        /// </summary>
        private void session_TransferAborted(object sender, EventArgs e)
        {
            TransferItem itm = transfers.Find(ti => ti.session.SessionId == ((XihSolutions.DotMSN.DataTransfer.P2PTransferSession)sender).SessionId);
            if (itm != null)
            {
                itm.transfer.State = Transfer.TransferState.Denied;

                itm.session.DataStream.Close();
                if (itm.stream != null) itm.stream.Close();
                if (itm.isImage)
                {
                    try
                    {
                        File.Delete(itm.fileName);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The live connection takes precedence over the flag: once the Messenger reports
        /// connected, the result is Connected even if connecting is still true.
        /// </summary>
        public ConnectState State()
        {
            if (IsConnected())
                return ConnectState.Connected;
            else if (connecting)
                return ConnectState.Connecting;
            else if (!IsConnected() && !connecting)
                return ConnectState.Disconnected;
            return ConnectState.Disconnected;

        }

        public void SendGamePacket(string uin, Games gameType, string s1, string s2)
        {
        }

        /// <summary>
        /// Account registration is not offered for this protocol, and RegisterNewAccount always
        /// returns false.
        /// </summary>
        public bool CanRegisterNewAccount()
        {
            return false;
        }

        public bool RegisterNewAccount(string pAccount, string pPassword)
        {
            return false;
        }

        /// <summary>
        /// Stores under the same two keys Connect reads, so a later Connect uses these values.
        /// </summary>
        public void SaveAccountAndPassword(string pAccount, string pPassword)
        {
            host.Storage.SetValue("msn.account", pAccount);
            host.Storage.SetValue("msn.password", pPassword);
        }

        /// <summary>
        /// Returns whatever the storage holds for those keys, which Connect treats as missing when
        /// null or empty.
        /// </summary>
        public void LoadAccountAndPassword(out string pAccount, out string pPassword)
        {
            pAccount = host.Storage.GetString("msn.account");
            pPassword = host.Storage.GetString("msn.password");
        }

        public bool ShowInWizard()
        {
            return true;
        }

        /// <summary>
        /// The explicit interface member forwards to the internal ImportUserlist.
        /// </summary>
        void IPluginProtocol.ImportUserlist()
        {
            ImportUserlist();
        }

        public WizardControl GetWizardControl()
        {
            return null;
        }
    }
}
