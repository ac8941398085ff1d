/*
 * Connects the host messenger's plugin interface to a running Skype desktop client through the
 * Skype COM automation library. Init creates one client object and subscribes the event handlers.
 * Connect then asks to attach and starts the client if it is not running, and the
 * attachment-status handler finishes the job: it marks the plugin attached, reports it online,
 * caches the friend list, reconciles the host's Skype contacts and pushes their statuses. Incoming
 * chat messages, chat membership changes and call events are routed either to the host's
 * one-to-one chat or to its conference windows, tracked in chats, while placed and answered calls
 * are tracked in calls. State and IsConnected derive the connection state from the Attached and
 * connecting flags and the client's own connection status.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using SKYPE4COMLib;
using ECommunicator.PluginSDK;

namespace SkypePlugin
{
    class Protocol : IPluginProtocol
    {
        /// <summary>
        /// Set only by Init, so every method that reports to the host needs Init to have run first.
        /// </summary>
        private PluginHost host;

        /// <summary>
        /// After Init, cSkype and skype refer to the same object, seen through its class type and
        /// its interface type.
        /// </summary>
        public SkypeClass cSkype;
        public Skype skype;

        /// <summary>
        /// Null until the first apiAttachSuccess event fills it from cSkype.Friends.
        /// </summary>
        private UserCollection friends;

        /// <summary>
        /// Cleared at the start of every attachment-status event and by Disconnect, and set true
        /// only in the apiAttachSuccess branch; IsConnected also requires the client to be online.
        /// </summary>
        public bool Attached = false;
        public bool IsOnline = false;
        /// <summary>
        /// Tells the two apiAttachNotAvailable branches apart: true means a working connection was
        /// lost, false means the first attempt failed.
        /// </summary>
        public bool WasAttached = false;
        /// <summary>
        /// While true, a successful attach switches the client into silent mode.
        /// </summary>
        public bool PendingSilentModeStartup = true;
        private bool import = false;
        /// <summary>
        /// Set by Disconnect so that the apiAttachNotAvailable event following the client shutdown
        /// does not show the login prompt.
        /// </summary>
        private bool shutdown = false;
        /// <summary>
        /// True from Connect until attach succeeds, Attach throws or the client reports it is not
        /// available; State reports Connecting from it.
        /// </summary>
        private bool connecting = false;

        /// <summary>
        /// One entry per Skype chat, looked up by chat name for incoming events and by conference
        /// window id (pID) for calls from the host.
        /// </summary>
        List<ChatInfo> chats = new List<ChatInfo>();
        /// <summary>
        /// Calls placed through SendMessage or answered from the ringing prompt; SendMessage's drop
        /// command searches here by partner handle.
        /// </summary>
        List<Call> calls = new List<Call>();

        /// <summary>
        /// Full-colour icon while IsConnected holds, black-and-white otherwise.
        /// </summary>
        public Bitmap GetStatusBitmap() {
            return IsConnected() ? Resource.skype_duzy : Resource.skype_duzy_bw;  
        }

        /// <summary>
        /// A new search control is built on each call, sharing the plugin's host.
        /// </summary>
        public ISearchControl GetSearchControl() { return new SearchControl(host); }

        public string GetName()
        {
            // This string is also the protocol key compared against Contact.Protocol, so the
            // literal "Skype" used elsewhere matches it.
            return "Skype";
        }

        public void Connect()
        {
            // Window ids and call objects from an earlier session are dropped so they cannot be
            // matched against new events.
            chats.Clear();
            calls.Clear();
            connecting = true;
            if (!Attached)
            {
                try
                {
                    // Protocol 7 with Wait=false returns at once; the result arrives later through
                    // the AttachmentStatus event.
                    cSkype.Attach(7, false);
                }
                catch (Exception)
                {
                    // Without this, State would keep reporting Connecting after a failed attach
                    // request.
                    connecting = false;
                }
                try
                {
                    // Runs even when Attach threw; Client.Start(true, true) launches Skype
                    // minimized and without the splash screen.
                    if (!skype.Client.IsRunning)
                    {
                        skype.Client.Start(true, true);
                    }
                }
                catch (Exception)
                {
                    // Any failure while querying or starting the client is reported as Skype not
                    // being installed.
                    MyMessageBox.Show("Do you have skype installed? Skype plugin requires original skype application to work",GetName());
                }
            }
        }

        /// <summary>
        /// One client object serves as both cSkype and skype, and every handler of this class is
        /// attached to it.
        /// </summary>
        public void Init(PluginHost pHost)
        {
            host = pHost;
            cSkype = new SkypeClass();
            skype = cSkype;
            cSkype._ISkypeEvents_Event_AttachmentStatus += cSkype__ISkypeEvents_Event_AttachmentStatus;
            cSkype._ISkypeEvents_Event_ConnectionStatus += cSkype__ISkypeEvents_Event_ConnectionStatus;
            cSkype.UserMood += cSkype_UserMood;
            cSkype.MessageStatus += cSkype_MessageStatus;
            cSkype.ChatMembersChanged += cSkype_ChatMembersChanged;
            cSkype.ChatMemberRoleChanged += cSkype_ChatMemberRoleChanged;
            cSkype.ApplicationConnecting += cSkype_ApplicationConnecting;
            cSkype.FileTransferStatusChanged += cSkype_FileTransferStatusChanged;
            cSkype.AutoAway += cSkype_AutoAway;
            cSkype.UserStatus += cSkype_UserStatus;
            skype.OnlineStatus += skype_OnlineStatus;
            skype.CallStatus += skype_CallStatus;
            skype.AsyncSearchUsersFinished += skype_AsyncSearchUsersFinished;
            skype.MessageStatus += skype_MessageStatus;
            skype.MessageHistory += skype_MessageHistory;
            skype.ApplicationReceiving += skype_ApplicationReceiving;
            skype.UserStatus += skype_UserStatus;
        }

        void cSkype_ApplicationConnecting(SKYPE4COMLib.Application pApp, UserCollection pUsers)
        {
        }


        public void StartChat()
        {
        }

        public void Disconnect()
        {
            // Set before the client is shut down so the attachment-status event it triggers is
            // seen as a deliberate disconnect.
            shutdown = true;
            Attached = WasAttached = false;
            connecting = false;

            // Closes the Skype application itself, not only the attachment.
            cSkype.Client.Shutdown();
            // A null handle is the form used for the plugin's own status, as in the attach-success
            // branch.
            host.ContactChange(null, "", Status.Offline, GetName());
        }

        void cSkype_UserMood(User pUser, string MoodText)
        {
            // The mood text is re-reported together with the user's current online status, mapped
            // through GetEcStatus.
            host.ContactChange(pUser.Handle, MoodText, GetEcStatus(pUser.OnlineStatus), "Skype");
        }

        void cSkype_FileTransferStatusChanged(IFileTransfer pTransfer, TFileTransferStatus Status)
        {
        }

        /// <summary>
        /// Keeps the chats list and conference windows in line with Skype's membership events; an
        /// unsubscribed chat is dropped, and List.Remove returns false if the chat was never
        /// tracked.
        /// </summary>
        void cSkype_ChatMembersChanged(Chat pChat, UserCollection pMembers)
        {
            if (pChat.MyStatus != TChatMyStatus.cmsUnsubscribed)
            {
                ChatInfo ci = chats.Find(c => c.chat.Name == pChat.Name);
                if (ci != null)
                {
                    // A dialog that gains members becomes a multichat: the old entry is replaced
                    // by one with a fresh, opened conference window holding every current member.
                    // For example, a dialog with A becoming a group with A and B gets a new window
                    // listing both.
                    if (ci.oldType == TChatType.chtDialog && pChat.Type == TChatType.chtMultiChat)
                    {
                        chats.Remove(ci);
                        ChatInfo cNew = new ChatInfo();
                        cNew.chat = pChat;
                        cNew.oldType = pChat.Type;
                        cNew.pID = host.MultiChatBox.RequestWindow("Skype conference", GetName(),null);
                        chats.Add(cNew);
                        host.MultiChatBox.OpenWindow(cNew.pID);
                        foreach (User u in pChat.Members)
                            host.MultiChatBox.AddUser(cNew.pID, u.Handle);
                    }
                    else if (ci.oldType == TChatType.chtMultiChat && pChat.Type == TChatType.chtMultiChat)
                    {
                        // For a chat that was already a multichat, the window's user list is
                        // rebuilt: DelUser is called with a null handle, then every current member
                        // is added again.
                        host.MultiChatBox.DelUser(ci.pID, null);
                        foreach (User u in ci.chat.Members)
                            host.MultiChatBox.AddUser(ci.pID, u.Handle);
                    }
                    else
                    {
                    }
                }
                else
                {
                    if (!chats.Exists(c => c.chat.Name == pChat.Name))
                    {
                        ChatInfo cNew = new ChatInfo();
                        cNew.chat = pChat;
                        cNew.oldType = pChat.Type;
                        // Dialogs are recorded without a window; their messages go to the host's
                        // one-to-one chat instead.
                        if (pChat.Type == TChatType.chtMultiChat)
                        {
                            cNew.pID = host.MultiChatBox.RequestWindow("Skype conference", GetName(), null);
                            host.MultiChatBox.OpenWindow(cNew.pID);
                            foreach (User u in pChat.Members)
                                host.MultiChatBox.AddUser(cNew.pID, u.Handle);
                        }
                        chats.Add(cNew);
                    }
                }
            }
            else
                chats.Remove(chats.Find(c => c.chat.Name == pChat.Name));
        }

        /// <summary>
        /// Registers subscribed chats not yet tracked, and removes a member from an existing
        /// conference window when the chat's status is unsubscribed.
        /// </summary>
        void cSkype_ChatMemberRoleChanged(IChatMember pMember, TChatMemberRole Role)
        {
            if (pMember.Chat.MyStatus == TChatMyStatus.cmsSubscribed)
            {
                if (!chats.Exists(ci => ci.chat.Name==pMember.Chat.Name))
                {
                    // Only the chat is recorded; no conference window is requested here.
                    ChatInfo c = new ChatInfo();
                    c.chat = pMember.Chat;
                    c.oldType = pMember.Chat.Type;
                    chats.Add(c);
                }
            }
            else if (pMember.Chat.Status == TChatStatus.chsUnsubscribed)
            {
                ChatInfo ci = chats.Find(cii => cii.chat.Name == pMember.Chat.Name);
                if (ci != null)
                {
                    // Only multichats with a window id have a user list to remove the member from.
                    if (ci.chat.Type == TChatType.chtMultiChat && ci.pID != null )
                        host.MultiChatBox.DelUser(ci.pID, pMember.Handle);
                }
            }
            else if (pMember.Chat.Status == TChatStatus.chsMultiSubscribed)
            {
            }
        }

        void cSkype_AutoAway(bool Automatic)
        {
        }

        void skype_AsyncSearchUsersFinished(int Cookie, UserCollection pUsers)
        {
            foreach (User u in pUsers) { }
        }

        void cSkype_UserStatus(TUserStatus Status)
        {
        }

        void cSkype_MessageStatus(ChatMessage pMessage, TChatMessageStatus Status)
        {
            // Only received messages are handled; sent and read status changes are ignored.
            if (Status == TChatMessageStatus.cmsReceived)
            {
                    // A chat first seen through a message is registered before routing, so the
                    // Find below can locate its window.
                    if (!chats.Exists(c => c.chat.Name == pMessage.ChatName))
                    {
                        ChatInfo cNew = new ChatInfo();
                        cNew.chat = pMessage.Chat;
                        cNew.oldType = pMessage.Chat.Type;
                        // A group chat first seen through a message gets its conference window here.
                        if (cNew.oldType == TChatType.chtMultiChat)
                        {
                            cNew.pID = host.MultiChatBox.RequestWindow("Skype conference", GetName(), null);
                            foreach (User u in pMessage.Chat.Members)
                                host.MultiChatBox.AddUser(cNew.pID, u.Handle);
                        }
                        chats.Add(cNew);
                    }
                    // Routing follows the chat's current type: multichat messages go to the
                    // conference window, dialog messages to the host chat with the sender and
                    // timestamp, and other chat types are dropped.
                    if (pMessage.Chat.Type == TChatType.chtMultiChat)
                    {
                        ChatInfo ci = chats.Find(c => c.chat.Name == pMessage.Chat.Name);
                        if (ci != null)
                            host.MultiChatBox.AddMessage(ci.pID, pMessage.FromHandle, pMessage.Body);
                    }
                    else if (pMessage.Chat.Type == TChatType.chtDialog)
                    {
                        host.AddChatMessage(pMessage.FromHandle, "Skype", pMessage.Body, pMessage.Timestamp);
                    }
                    else
                    {
                    }
            }
        }

        void skype_OnlineStatus(User pUser, TOnlineStatus Status)
        {
            // A deleted-friend status shows a confirmation box instead of updating the contact.
            if (pUser.BuddyStatus == TBuddyStatus.budDeletedFriend)
                MyMessageBox.Show("Succesfully deleted from the list: " + pUser.Handle, "Skype");
            else
                host.ContactChange(pUser.Handle, pUser.MoodText, GetEcStatus(Status), "Skype");
        }

        void skype_MessageHistory(string Username)
        {
        }

        void skype_ApplicationReceiving(SKYPE4COMLib.Application pApp, ApplicationStreamCollection pStreams)
        {
        }

        void cSkype__ISkypeEvents_Event_ConnectionStatus(TConnectionStatus Status)
        {
        }

        /// <summary>
        /// Drives the connection lifecycle. The Available branch re-attaches and waits; Success
        /// performs the attach-time setup; NotAvailable either reports a lost connection or prompts
        /// for login.
        /// </summary>
        void cSkype__ISkypeEvents_Event_AttachmentStatus(TAttachmentStatus Status)
        {
            // Reset on every event, so only the success branch leaves the plugin marked attached.
            Attached = false;
            if (Status == TAttachmentStatus.apiAttachAvailable)
            {
                try
                {
                    // Wait=true blocks until the client answers; exceptions are swallowed and a
                    // later status event continues the flow.
                    cSkype.Attach(7, true);
                }
                catch (Exception)
                { }
            }
            else if (Status == TAttachmentStatus.apiAttachSuccess)
            {
                // Pending window messages are pumped before attaching again without waiting;
                // exceptions are ignored and the branch proceeds as attached.
                try
                { System.Windows.Forms.Application.DoEvents(); skype.Attach(7, false); }
                catch (Exception) { }
                Attached = true;
                WasAttached = true;
                connecting = false;
                host.ContactChange(null, "", ECommunicator.PluginSDK.Status.Online, GetName());

                // The friend list is cached in friends, and Import and StartMultiChat read it later, so
                // they depend on an attach having succeeded first.
                friends = cSkype.Friends;
                List<Contact> friendContacts = new List<Contact>();
                foreach (User u in friends)
                {
                    Contact cc = new Contact();
                    cc.UIN = u.Handle;
                    cc.Name = u.DisplayName;
                    cc.Protocol = GetName();
                    friendContacts.Add(cc);
                }
                // Reconciliation: every host contact under this protocol that is not in the Skype
                // friend list goes to AddContact, which requests authorization. If the host holds
                // A, B and C and the friends are A and B, only C is sent.
                List<Contact> ecList = host.GetContactList().FindAll(con => con.Protocol == GetName());
                List<Contact> toAdd = new List<Contact>();
                foreach (Contact item in ecList)
                {
                    if (!friendContacts.Exists(con => { return con.UIN == item.UIN; }))
                    {
                        toAdd.Add(item);
                    }
                }
                foreach( Contact c2 in toAdd)
                {
                    AddContact(c2);
                }

                // Each Skype contact in the host list then gets a fresh status, queried from the
                // client by handle.
                foreach (Contact con in host.GetContactList().FindAll(con => con.Protocol == "Skype"))
                {
                    host.ContactChange(con.UIN, "", GetEcStatus(cSkype.get_UserOnlineStatus(con.UIN)), "Skype");
                }

                if (PendingSilentModeStartup)
                {
                    try
                    {
                        // Reading or setting SilentMode can throw; a failure only leaves silent
                        // mode off.
                        if (!skype.SilentMode) skype.SilentMode = true;
                    }
                    catch (Exception) { }
                }

            }
            else if (Status == TAttachmentStatus.apiAttachNotAvailable && WasAttached)
            {
                MyMessageBox.Show("Skype client closed or user logged off, connection aborted", GetName());
                Attached = false;
                host.ContactChange(null, "", ECommunicator.PluginSDK.Status.Offline, GetName());
            }
            else if (Status == TAttachmentStatus.apiAttachNotAvailable)
            {
                // A first attempt that never attached ends here; the prompt is suppressed after a
                // deliberate Disconnect.
                connecting = false;
                if (!shutdown)
                {
                    MyMessageBox.Show("To connect wiht Skype please login into skype network", GetName());
                    shutdown = false;
                }
            }
            else
            {
            }
        }

        void skype_MessageStatus(ChatMessage pMessage, TChatMessageStatus Status)
        {

        }

        void skype_CallStatus(Call pCall, TCallStatus Status)
        {
            // Ringing incoming calls that are not already in calls trigger an accept prompt;
            // tracking the accepted call keeps later ringing events for it from prompting again.
            if (Status == TCallStatus.clsRinging)
            {
                if (pCall.Type == TCallType.cltIncomingPSTN || pCall.Type == TCallType.cltIncomingP2P)
                {
                    if (!calls.Exists(c => c.Id == pCall.Id))
                    {
                        MyMessageBox.QuestionBox("Incoming call from: " + pCall.PartnerDisplayName + ". Accept?", delegate()
                        {
                            try
                            {
                                // On acceptance a note is added to the caller's chat, the call is
                                // answered and then tracked; any failure shows an error and leaves
                                // the call untracked.
                                host.AddChatMessage(pCall.PartnerHandle, GetName(), "Call from " + pCall.PartnerDisplayName, DateTime.Now);
                                pCall.Answer();
                                calls.Add(pCall);
                            }
                            catch
                            {
                                MyMessageBox.Show("There was an error in answering call", GetName());
                            }
                        }, null);
                    }

                }
            }
            else if (Status == TCallStatus.clsFailed)
            {
                // For failed calls the client is asked for the reason by call id, and a matching
                // note goes to the partner's chat; unlisted reasons get a generic message.
                switch (cSkype.get_CallFailureReason(pCall.Id.ToString()))
                {
                    case TCallFailureReason.cfrBlockedByRecipient:
                        host.AddChatMessage(pCall.PartnerHandle, GetName(), "You were blocked by recipient", DateTime.Now);
                        break;
                    case TCallFailureReason.cfrNotAuthorizedByRecipient:
                        host.AddChatMessage(pCall.PartnerHandle, GetName(), "You are not authorized by recipient", DateTime.Now);
                        break;
                    case TCallFailureReason.cfrRecipientNotFriend:
                        host.AddChatMessage(pCall.PartnerHandle, GetName(), "Recipient is not your friend", DateTime.Now);
                        break;
                    case TCallFailureReason.cfrUserIsOffline:
                        host.AddChatMessage(pCall.PartnerHandle, GetName(), "User is offline", DateTime.Now);
                        break;
                    default:
                        host.AddChatMessage(pCall.PartnerHandle, GetName(), "There was an error", DateTime.Now);
                        break;
                }
            }
        }

        void skype_UserStatus(TUserStatus Status)
        {
            switch (Status)
            {
                case TUserStatus.cusAway:
                    break;
                case TUserStatus.cusDoNotDisturb:
                    break;
                case TUserStatus.cusInvisible:
                    break;
                case TUserStatus.cusLoggedOut:
                    break;
                case TUserStatus.cusNotAvailable:
                    break;
                case TUserStatus.cusOffline:
                    break;
                case TUserStatus.cusOnline:
                    break;
                case TUserStatus.cusSkypeMe:
                    break;
                case TUserStatus.cusUnknown:
                    break;
            }
        }

        /// <summary>
        /// Setting BuddyStatus to pending authorization is how a handle is added to Skype's list;
        /// the host then receives the user's current mood and status. Any exception, such as an
        /// invalid handle, shows an error box.
        /// </summary>
        public void AddContact(Contact pContact)
        {
            try
            {
                User u = skype.get_User(pContact.UIN);
                u.BuddyStatus = TBuddyStatus.budPendingAuthorization;
                host.ContactChange(u.Handle, u.MoodText, GetEcStatus(cSkype.get_UserOnlineStatus(u.Handle)),
                   "Skype");
            }
            catch
            {
                MyMessageBox.Show("There was error in adding new contact", GetName());
            }
            
        }
        public void RemoveContact(Contact pContact)
        {
        }

        /// <summary>
        /// Only Offline, Online and Away have icons; every other status uses the offline icon, and
        /// pDesc does not affect the choice.
        /// </summary>
        public Bitmap GetStatusIcon(Status pStatus,string pDesc)
        {
            switch (pStatus)
            {
                case Status.Offline:
                    return Resource.SKYPE_offline;
                case Status.Online:
                    return Resource.SKYPE_online;
                case Status.Away:
                    return Resource.SKYPE_away;
                default :
                    return Resource.SKYPE_offline;
            }
        }

        public bool IsConnected()
        {
            // Both conditions are needed: the plugin may be attached while the client itself is
            // not logged in.
            if (Attached && cSkype.ConnectionStatus == TConnectionStatus.conOnline)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Two command strings are taken out of the text stream: "skype.call" and "skype.drop".
        /// Every other string is sent as a chat message to pUin.
        /// </summary>
        public void SendMessage(string pUin, string pMessage)
        {
            try
            {
                // Silent mode is reasserted before every send so Skype's own windows stay hidden.
                if (!skype.SilentMode) skype.SilentMode = true;
            }
            catch (Exception) { }
            if (pMessage == "skype.call")
            {
                // With no active call a new one is placed to pUin; otherwise no call is placed and
                // any active calls not yet tracked are added. For example, one untracked active
                // call means calls grows by one and nothing is dialled.
                if (cSkype.ActiveCalls.Count == 0)
                    calls.Add(cSkype.PlaceCall(pUin, "", "", ""));
                else
                    foreach (Call c in cSkype.ActiveCalls)
                        if (!calls.Exists(cc => { return cc.Id == c.Id; }))
                        {
                            calls.Add(c);
                        }
            }
            else if (pMessage == "skype.drop")
            {
                // Only the first tracked call with that partner is finished; when none matches,
                // Remove(null) returns false and nothing changes.
                Call found = calls.Find(c => c.PartnerHandle == pUin);
                if (found != null)
                    found.Finish();
                calls.Remove(found);
            }
            else 
            cSkype.SendMessage(pUin, pMessage);
        }
        
        /// <summary>
        /// Copies every cached friend into the host's contact list, then confirms with a message
        /// box even if there were no friends. Before the first attach it returns without any
        /// message.
        /// </summary>
        public void Import()
        {
            if (friends == null)
                return;
            foreach (User u in friends)
            {
                Contact cContact = new Contact();
                cContact.Protocol = "Skype";
                cContact.UIN = u.Handle;
                // An empty full name falls back to the handle, so every contact gets a display
                // name.
                cContact.Name = u.FullName == "" ? u.Handle : u.FullName;
                cContact.Status = GetEcStatus(u.OnlineStatus);
                host.AddContact(cContact);
                // The status is pushed only for contacts the host actually holds after AddContact.
                if (host.GetContactList().Exists(cc => cc.UIN == cContact.UIN && cc.Protocol == "Skype"))
                    host.ContactChange(cContact.UIN, "", cContact.Status, "Skype");
            }
            MyMessageBox.Show("Contacts imported", "Skype");
        }

        /// <summary>
        /// Collapses Skype's statuses into three: DoNotDisturb, NotAvailable and SkypeOut count as
        /// Away, SkypeMe as Online, and Unknown or any other value as Offline.
        /// </summary>
        static Status GetEcStatus(TOnlineStatus status)
        {
            switch (status)
            {
                case TOnlineStatus.olsAway:
                    return Status.Away;
                case TOnlineStatus.olsDoNotDisturb:
                    return Status.Away;
                case TOnlineStatus.olsNotAvailable:
                    return Status.Away;
                case TOnlineStatus.olsSkypeOut:
                    return Status.Away;
                case TOnlineStatus.olsOffline:
                    return Status.Offline;
                case TOnlineStatus.olsOnline:
                    return Status.Online;
                case TOnlineStatus.olsSkypeMe:
                    return Status.Online;
                case TOnlineStatus.olsUnknown:
                    return Status.Offline;
                default:
                    return Status.Offline;
            }
        }

        public void SendMultiMessage(string pMessage, System.Collections.Generic.List<Contact> pUins)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Calls through IPluginProtocol reach the explicit int-returning StartMultiChat below, not
        /// this public overload.
        /// </summary>
        public bool StartMultiChat(System.Collections.Generic.List<Contact> pUins)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void EndMultiChat(System.Collections.Generic.List<Contact> pUins)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void SendMultiMessage(string pMessage, List<Contact> pUins, int pConferenceWindowId)
        {
            try
            {
                if (!skype.SilentMode) skype.SilentMode = true;
            }
            catch (Exception) { }
            // The conference window id is the key; an unknown id sends nothing and raises nothing.
            ChatInfo cf = chats.Find(c => c.pID == pConferenceWindowId);
            if (cf != null)
                cf.chat.SendMessage(pMessage);
        }

        /// <summary>
        /// The chat is built from the cached friends whose handles match the given UINs, and
        /// tied to a new conference window, whose id is returned; before the first attach there
        /// is no chat and no window (-1).
        /// </summary>
        int IPluginProtocol.StartMultiChat(List<Contact> pUins)
        {
            if (friends == null)
                return -1;
            // Only handles present in the cached friend list are added, so contacts that are not
            // friends are skipped; if none match, the chat is created from an empty collection.
            UserCollection uc = new UserCollectionClass();

            foreach (User u in friends)
            {
                foreach (Contact cc in pUins)
                    if (u.Handle == cc.UIN)
                    {
                        uc.Add(u);
                    }
            }
            Chat ch = skype.CreateChatMultiple(uc);
            ChatInfo ci = new ChatInfo();
            ci.chat = ch;
            ci.oldType = ch.Type;
            ci.pID = host.MultiChatBox.RequestWindow("Skype conference", GetName(), null);
            chats.Add(ci);
            return ci.pID;
        }
        
        /// <summary>
        /// Any exception from the client is swallowed, so a failed update is silent.
        /// </summary>
        public void SetDescription(string pDesc)
        {
            try
            {
            cSkype.CurrentUserProfile.MoodText = pDesc;
               }
            catch {   }
        }

        /// <summary>
        /// Maps the host's Offline, Online, Away and Invisible onto the matching Skype user status
        /// and applies it.
        /// </summary>
        public void SetStatus(Status pStatus)
        {
            TUserStatus stat;
            switch (pStatus)
            {
                case Status.Offline:
                    stat = TUserStatus.cusOffline;
                    break;
                case Status.Online:
                    stat = TUserStatus.cusOnline;
                    break;
                case Status.Away:
                    stat = TUserStatus.cusAway;
                    break;
                case Status.Invisible:
                    // Any status not listed sets the client to Offline.
                    stat = TUserStatus.cusInvisible;
                    break;
                default:
                    stat = TUserStatus.cusOffline;
                    break;
            }
            cSkype.ChangeUserStatus(stat);
        }

        /// <summary>
        /// Leaves the Skype chat and forgets its entry; an unknown window id does nothing.
        /// </summary>
        public void EndMultiChat(int pId, List<Contact> pUins)
        {
            ChatInfo c = chats.Find(ci => ci.pID == pId);
            if (c != null)
            {
                c.chat.Leave();
                chats.Remove(c);
            }
        }

        public Status GetMyStatus()
        {
            // When not connected, Offline is returned without querying the client.
            if (IsConnected())
                return GetEcStatus(skype.CurrentUser.OnlineStatus);
            else return Status.Offline;
        }

        public string GetMyDescription()
        {
            // When not connected, an empty description is returned without querying the client.
            if (IsConnected())
                return cSkype.CurrentUserProfile.MoodText;
            else return "";
        }

        /// <summary>
        /// Silent mode is turned off so the client's transfer dialog can appear. The bitmap is
        /// saved as ecbitmap.bmp in My Pictures, replacing any earlier one, and the dialog opens on
        /// that folder, leaving the file choice to the user.
        /// </summary>
        public void SendPicture(Contact pContact, Bitmap pBitmap)
        {
            if (skype.SilentMode)
                skype.SilentMode = false;
            string picturePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ecbitmap.bmp");
            if(File.Exists(picturePath))
                File.Delete(picturePath);
            pBitmap.Save(picturePath);
            skype.Client.OpenFileTransferDialog(pContact.UIN, Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
           
        }

        /// <summary>
        /// Opens Skype's transfer dialog on the file's folder, with no file preselected, and only
        /// while connected; errors show a box and nothing else happens.
        /// </summary>
        public void SendFile(Contact pContact, string pFileName)
        {
            try
            {
                if (skype.SilentMode)
                    skype.SilentMode = false;
                if(IsConnected())
                    skype.Client.OpenFileTransferDialog(pContact.UIN, Path.GetDirectoryName(pFileName));
            }
            catch 
            {
                MyMessageBox.Show("There was an error while trying to start file transfer", GetName());
                return; 
            }
        }

        /// <summary>
        /// Priority order: Connected when IsConnected holds, else Connecting while the connecting
        /// flag is set, else Disconnected.
        /// </summary>
        public ConnectState State(){
            if (IsConnected())
                return ConnectState.Connected;
            else if (connecting)
                return ConnectState.Connecting;
            else if (!IsConnected())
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
            throw new NotSupportedException();
        }

        public bool RegisterNewAccount(string pAccount, string pPassword)
        {
            throw new NotSupportedException();
        }

        public void SaveAccountAndPassword(string pAccount, string pPassword)
        {
            throw new NotSupportedException();
        }

        public void LoadAccountAndPassword(out string pAccount, out string pPassword)
        {
            throw new NotSupportedException();
        }

        public bool ShowInWizard()
        {
            return false;
        }

        public void ImportUserlist()
        {
            // Same path as Import, including the early return before the first attach.
            Import();
        }

        public WizardControl GetWizardControl()
        {
            throw new NotSupportedException();
        }
    }
}
