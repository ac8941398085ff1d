/*
 * Connects the messenger host to AIM through an OscarLib Session and translates between the host's
 * plugin calls and the session's events. Init must run first so that a Session exists. Connect
 * then replaces that session with a fresh one, clears every cached list and wires all event
 * handlers before logging on. Server-side buddies and groups arrive as events and are cached;
 * status handlers filter against that cache, and LoginCompleted compares it with the host's
 * contacts to upload any that are missing. Conferences are tied to host windows by handle and room
 * name, and file transfers are tied to host transfer entries by cookie.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using csammisrun.OscarLib;
using ECommunicator.PluginSDK;
using System.Drawing;
using System.Text;
using System.IO;
using AimPlugin.Properties;

namespace AimPlugin
{
    /// <summary>
    /// Every call into the host passes the protocol name "AIM", either from GetName or as the same
    /// literal, so the host can tell this plugin's contacts and windows from those of other
    /// protocols.
    /// </summary>
    public class Protocol : IPluginProtocol
    {
        /// <summary>
        /// True only while Import pushes server buddies into the host. AddContact reads it to tell
        /// those calls apart from contacts the user adds.
        /// </summary>
        private bool importing = false;
        private delegate DialogResult ShowFileDialogDelegate(FileDialog dialog);
        private delegate DialogResult ShowFolderDialogDelegate(FolderBrowserDialog dialog);
        /// <summary>
        /// Server groups, kept at most one per name because GroupItemReceived replaces by name.
        /// ContactListFinished checks them for the default groups, and Import maps buddies to group
        /// names through them.
        /// </summary>
        private List<SSIGroup> glist = new List<SSIGroup>();
        /// <summary>
        /// Server buddies, at most one per screen name. Status and info events for screen names not
        /// in this list are ignored.
        /// </summary>
        private List<SSIBuddy> blist = new List<SSIBuddy>();
        /// <summary>
        /// The status last requested through SetStatus or reached by logging in or out.
        /// SetDescription uses it to choose between an available message and an away message.
        /// </summary>
        private Status currentStatus = Status.Offline;
        /// <summary>
        /// Kept so that SetStatus can reapply the same text when the status changes.
        /// </summary>
        private string currentDesc = "";
        /// <summary>
        /// Open conferences, each pairing a host multi-chat window handle with its chat room.
        /// Lookups go by handle from the host side and by room FullName from the room events.
        /// </summary>
        private List<ChatItem> chats = new List<ChatItem>();
        /// <summary>
        /// Transfers in progress, found by cookie in the progress, completion and cancel handlers.
        /// An entry is added when a transfer is accepted or started and removed when it completes
        /// or is cancelled.
        /// </summary>
        private List<CookiePath> transfers = new List<CookiePath>();

        /// <summary>
        /// Set just before Logon and cleared by LoginCompleted, LoginFailed and Disconnect. Only
        /// State reads it.
        /// </summary>
        private bool connecting = false;

        /// <summary>
        /// Created in Init so that IsConnected and Connect can read LoggedIn before any logon.
        /// Connect replaces it with a new Session on each attempt.
        /// </summary>
        public Session aim;
        private PluginHost host;
        private SSIManager ssi;
        /// <summary>
        /// Returns the large colour icon AIM_duzy while logged in and AIM_duzy_bw otherwise.
        /// </summary>
        public Bitmap GetStatusBitmap()
        {
            if (IsConnected())
            {
                return Resource.AIM_duzy;
            }
            else
            {
                return Resource.AIM_duzy_bw;
            }
        }

        public ISearchControl GetSearchControl()
        {
            return new SearchControl(host);
        }

        /// <summary>
        /// This name is the protocol key given to the host everywhere, and AddContact and
        /// LoginCompleted filter host contacts by it.
        /// </summary>
        public string GetName()
        {
            return "AIM";
        }

        /// <summary>
        /// Starts a logon. It does nothing when already logged in, and does nothing when either the
        /// stored account or the stored password is empty.
        /// </summary>
        public void Connect()
        {
            {
                // Reads LoggedIn from the current session, so Init must have run or this throws on
                // a null session.
                if (!aim.LoggedIn)
                {
                    if (!String.IsNullOrEmpty(host.Storage.GetString("aim.account")) && !String.IsNullOrEmpty(host.Storage.GetString("aim.password")))
                    {
                        // Drops state from any earlier session. The server resends buddies and
                        // groups after logon, and LoginCompleted relies on blist holding only what
                        // the new session reported.
                        transfers.Clear();
                        blist.Clear();
                        glist.Clear();
                        chats.Clear();
                        currentStatus = Status.Offline;
                        // A new Session and SSIManager are built for each attempt from the stored
                        // credentials, so the handlers below attach only to this session.
                        aim = new Session(host.Storage.GetString("aim.account"), host.Storage.GetString("aim.password"));
                        ssi = new SSIManager(aim);
                        // Announces file sending, buddy icons and UTF-8 support to the server.
                        aim.ClientCapabilities = Capabilities.SendFile | Capabilities.HasIcon | Capabilities.UTF8;
                        aim.LoginCompleted += new LoginCompletedHandler(aim_LoginCompleted);
                        aim.ErrorMessage += new ErrorMessageHandler(aim_ErrorMessage);
                        aim.WarningMessage += new WarningMessageHandler(aim_WarningMessage);
                        aim.StatusUpdate += new InformationMessageHandler(aim_StatusUpdate);
                        aim.LoginFailed += new LoginFailedHandler(aim_LoginFailed);
                        aim.Statuses.UserStatusReceived += new UserStatusReceivedHandler(Statuses_UserStatusReceived);
                        aim.Statuses.UserInfoReceived += new UserInfoReceivedHandler(Statuses_UserInfoReceived);
                        aim.MasterGroupItemReceived += new MasterGroupItemReceivedHandler(aim_MasterGroupItemReceived);
                        aim.GroupItemReceived += new GroupItemReceivedHandler(aim_GroupItemReceived);
                        aim.BuddyItemReceived += new BuddyItemReceivedHandler(aim_BuddyItemReceived);
                        
                        aim.ContactListFinished += new ContactListFinishedHandler(aim_ContactListFinished);
                        aim.ChatInvitationReceived += new ChatInvitationReceivedHandler(aim_ChatInvitationReceived);
                        aim.ChatRooms.ChatRoomJoined += new ChatRoomJoinedHandler(ChatRooms_ChatRoomJoined);
                        aim.DirectIMRequestReceived += new DirectIMRequestReceivedHandler(aim_DirectIMRequestReceived);
                        aim.DirectIMSessionCancelled += new FileTransferCancelledHandler(aim_DirectIMSessionCancelled);
                        aim.DirectIMReceived += new DirectIMReceivedHandler(aim_DirectIMReceived);
                        aim.DirectIMSessionClosed += new DirectIMSessionChangedHandler(aim_DirectIMSessionClosed);
                        aim.DirectIMSessionReady += new DirectIMSessionChangedHandler(aim_DirectIMSessionReady);
                        aim.Messages.TypingNotification += new TypingNotificationEventHandler(Messages_TypingNotification);
                        aim.Messages.MessageReceived += new MessageReceivedHandler(Messages_MessageReceived);
                        aim.BuddyItemRemoved += new BuddyItemRemovedHandler(aim_BuddyItemRemoved);
                        aim.MessageOfTheDayReceived += new MessageOfTheDayReceivedHandler(aim_MessageOfTheDayReceived);
                        aim.PopupMessage += new PopupMessageHandler(aim_PopupMessage);
                        aim.Statuses.UserOffline += new UserOfflineHandler(Statuses_UserOffline);
                        aim.FileTransferRequestReceived += new FileTransferRequestReceivedHandler(aim_FileTransferRequestReceived);
                        aim.FileTransferCancelled += new FileTransferCancelledHandler(aim_FileTransferCancelled);
                        aim.FileTransferCompleted += new FileTransferCompletedHandler(aim_FileTransferCompleted);
                        aim.FileTransferProgress += new FileTransferProgressHandler(aim_FileTransferProgress);

                        // Lets State report Connecting until one of the login outcome handlers
                        // clears the flag.
                        connecting = true;
                        // The server setting is read as "host:port". For the default, the split
                        // gives "login.oscar.aol.com" and "5190", and the port is parsed with
                        // int.Parse.
                        string[] server = ((string)Tools.UserAppDataRegistry.GetValue("aim.server", "login.oscar.aol.com:5190")).Split(':');
                        aim.Logon(server[0], int.Parse(server[1]));
                    }
                }
            }
        }

        /// <summary>
        /// Updates the host's transfer entry with a whole percentage. For example, 512 of 2048
        /// bytes gives 0.25 × 100, so 25. Cookies not in the list are ignored.
        /// </summary>
        void aim_FileTransferProgress(Session sess, Cookie cookie, uint BytesTransfered, uint BytesTotal)
        {
            CookiePath cp = transfers.Find(x => x.cookie.Equals(cookie));
            if (cp != null)
            {
                cp.transfer.Progress = (int)((float)BytesTransfered / BytesTotal * 100);
            }
        }

        /// <summary>
        /// Marks the transfer completed and forgets it. Temporary image files that SendPicture
        /// wrote are deleted here, while ordinary files are left in place.
        /// </summary>
        void aim_FileTransferCompleted(Session sess, Cookie cookie)
        {
            CookiePath cp = transfers.Find(x => x.cookie.Equals(cookie));
            if (cp != null)
            {
                cp.transfer.State = Transfer.TransferState.Completed;
                if (cp.isImage)
                {
                    System.IO.File.Delete(cp.path);
                }
                transfers.Remove(cp);
            }
        }

        /// <summary>
        /// A cancellation from either side shows as Denied in the host. The entry is removed, so
        /// later events with the same cookie are ignored.
        /// </summary>
        void aim_FileTransferCancelled(Session sess, UserInfo other, Cookie cookie, string reason)
        {
            CookiePath cp = transfers.Find(x => x.cookie.Equals(cookie));
            if (cp != null)
            {
                cp.transfer.State = Transfer.TransferState.Denied;
                transfers.Remove(cp);
            }
        }

        DialogResult ShowFolderDialog(FolderBrowserDialog dialog)
        {
            return dialog.ShowDialog();
        }

        /// <summary>
        /// Hands an incoming file offer to the host. The first handler cancels by cookie. The
        /// second registers the transfer under the filename the host chose and then accepts it into
        /// that file. The third declines.
        /// </summary>
        void aim_FileTransferRequestReceived(Session sess, UserInfo sender, string IP, string filename, uint filesize, string message, Cookie key)
        {
            host.AddTransfer(new ObjectHandler(o =>
            {
                aim.CancelFileTransfer(key);
            }),
            null, Transfer.TransferSide.Receiving, sender.ScreenName, filename, 
            new TransferHandler(t =>
            {
                // The entry is added to transfers before AcceptFileTransfer, so the progress,
                // completion and cancel handlers, which look transfers up by cookie, can find it.
                CookiePath cp = new CookiePath();
                cp.cookie = key;
                cp.path = t.Filename;
                cp.transfer = t;
                transfers.Add(cp);
                cp.session = sess;
                cp.session.AcceptFileTransfer(key, t.Filename);
            }),
            new TransferHandler(t =>
            {
                sess.CancelFileTransfer(key);
            }), GetName());
        }

        /// <summary>
        /// Reports the contact as offline, keeping any available message and using "" when the
        /// message is null.
        /// </summary>
        void Statuses_UserOffline(object sender, UserInfo userinfo)
        {
            host.ContactChange(userinfo.ScreenName, userinfo.AvailableMessage ?? "", Status.Offline, GetName());
        }

        void aim_PopupMessage(Session sess, int width, int height, int delay, string url, string message)
        {
        }

        void aim_MessageOfTheDayReceived(Session sess, ushort motdtype, string message)
        {
            if (message != "")
            {
            }
        }

        void aim_BuddyItemRemoved(Session sess, SSIBuddy buddy)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        void aim_MasterGroupItemReceived(Session sess, int numgroups)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        void Messages_TypingNotification(object sender, TypingNotificationEventArgs e)
        {
            switch (e.Notification)
            {
                case TypingNotification.None:
                    break;
                case TypingNotification.TextTyped:
                    break;
                case TypingNotification.TypingFinished:
                    break;
            }
        }

        /// <summary>
        /// Each attachment is decoded as a bitmap and shown in the sender's window through a
        /// throwaway Contact holding only UIN and protocol. When attachments are present, the
        /// message text is not added to the chat.
        /// </summary>
        void aim_DirectIMReceived(Session sess, DirectIM message)
        {
            if (message.Attachments.Count != 0)
            {
                foreach (Attachment att in message.Attachments)
                {
                    Bitmap img = new Bitmap(att.Data);
                    Contact c = new Contact();
                    c.UIN = message.ScreenName;
                    c.Protocol = GetName();
                    host.ShowBitmapFromContact(c, img);
                }
            }
            else
            {
                // Plain direct messages go into the normal chat with their HTML removed.
                host.AddChatMessage(message.ScreenName, GetName(), StripHtml(message.Message, false), DateTime.Now);
            }
        }

        void aim_DirectIMSessionCancelled(Session sess, UserInfo other, Cookie cookie, string reason)
        {
        }

        void aim_DirectIMSessionReady(Session sess, UserInfo other, Cookie cookie)
        {
        }

        void aim_DirectIMSessionClosed(Session sess, UserInfo other, Cookie cookie)
        {
        }

        /// <summary>
        /// Asks the user about a direct IM request, naming the sender by the host's contact name
        /// when one with that UIN exists and by screen name otherwise. Yes accepts the session and
        /// no cancels it by cookie.
        /// </summary>
        void aim_DirectIMRequestReceived(Session sess, UserInfo sender, string message, Cookie key)
        {
            Contact c = host.GetContactList().Find(x => x.UIN == sender.ScreenName);
            string name = "";
            if (c != null)
                name = c.Name;
            else
                name = sender.ScreenName;
            MyMessageBox.QuestionBox(name + " invites you to the direct IM session ( sending pictures etc. )\nDo you want to join?", () =>
                {
                    aim.AcceptDirectIMSession(key);
                }, () =>
                {
                    aim.CancelDirectIMSession(key);
                });
        }

        /// <summary>
        /// Opens one host conference window per room FullName, so a repeated join event for the
        /// same room adds nothing. The room's message and membership events are then routed to that
        /// window.
        /// </summary>
        void ChatRooms_ChatRoomJoined(object sender, ChatRoom newroom)
        {
            if (!chats.Exists(c => c.chatRoom.FullName == newroom.FullName))
            {
                ChatItem ci = new ChatItem();
                ci.handle = host.MultiChatBox.RequestWindow("AIM conference", GetName(), null);
                ci.chatRoom = newroom;
                chats.Add(ci);
                host.MultiChatBox.OpenWindow(ci.handle);
                newroom.MessageReceived += new MessageReceivedHandler(newroom_MessageReceived);
                newroom.UserJoined += new ChatRoomChangedHandler(newroom_UserJoined);
                newroom.UserLeft += new ChatRoomChangedHandler(newroom_UserLeft);

            }
        }

        void newroom_UserLeft(object sender, ChatRoomChangedEventArgs e)
        {
            // The room is matched by the sender's FullName. Events from rooms with no open window,
            // such as one closed through EndMultiChat, are dropped.
            ChatItem ci = chats.Find(c => c.chatRoom != null && c.chatRoom.FullName == ((ChatRoom)sender).FullName);
            if (ci != null)
            {
                host.MultiChatBox.DelUser(ci.handle,e.User.ScreenName);
            }
        }

        void newroom_UserJoined(object sender, ChatRoomChangedEventArgs e)
        {
            ChatItem ci = chats.Find(c => c.chatRoom != null && c.chatRoom.FullName == ((ChatRoom)sender).FullName);
            if (ci != null)
            {
                host.MultiChatBox.AddUser(ci.handle, e.User.ScreenName);
            }
        }

        void newroom_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            ChatItem ci = chats.Find(c => c.chatRoom != null && c.chatRoom.FullName == ((ChatRoom)sender).FullName);
            if (ci != null)
            {
                host.MultiChatBox.AddMessage(ci.handle, e.Message.ScreenName, StripHtml(e.Message.Message, false));
            }
        }

        /// <summary>
        /// Invitations whose sender is the own screen name are joined without asking. Any other
        /// invitation shows the message and joins or declines by cookie.
        /// </summary>
        void aim_ChatInvitationReceived(Session sess, UserInfo sender, string roomname, string message, Encoding encoding, string language, Cookie key)
        {
            if (sender.ScreenName == aim.ScreenName)
                aim.ChatRooms.JoinChatRoom(key);
            else
            {
                MyMessageBox.QuestionBox(sender.ScreenName + " invites you to a conference with the following message:\n" + message + "\nDo you wan't to join?", () =>
                {
                    aim.ChatRooms.JoinChatRoom(key);
                }, () =>
                {
                    aim.ChatRooms.DeclineChatInvitation(key);
                });
            }
        }

        /// <summary>
        /// Runs once the server list has arrived. It activates the buddy list and ensures a group
        /// exists for AddContact to use; any exception in this step is swallowed.
        /// </summary>
        void aim_ContactListFinished(Session sess, DateTime lastModificationDate)
        {
            aim.ActivateBuddyList();
            //fakeie: jak nie ma zadnej grupy, tworzona jest nowa
            try
            {
                // With no master group, one named "General" is created, and glist is refreshed
                // from the session.
                if (aim.SSI.MasterGroup == null)
                {
                    aim.AddMasterGroup("General");
                    glist = aim.SSI.GetSSIGroupList();
                }
                else
                {
                    // With a master group present, nothing changes if a "General" or "EC 2.0"
                    // group is already cached. Otherwise "EC 2.0" is added and glist refreshed.
                    // AddContact searches in the same order.
                    if (glist.Exists(g => g.Name == "General")) ;
                    else if (glist.Exists(g => g.Name == "EC 2.0")) ;
                    else
                    {
                        aim.AddGroup("EC 2.0");
                        glist = aim.SSI.GetSSIGroupList();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces any cached group of the same name with the new one. Remove with a null argument
        /// just returns false.
        /// </summary>
        void aim_GroupItemReceived(Session sess, SSIGroup group)
        {
            try { glist.Remove(glist.Find(g => g.Name == group.Name)); }
            catch { }
            glist.Add(group);
        }

        /// <summary>
        /// Only the user class is consulted: Free_ICQ maps to Away and every other class to Online.
        /// Users not in blist are skipped.
        /// </summary>
        void Statuses_UserInfoReceived(object sender, UserInfoResponse info)
        {
            if (blist.Exists(b => b.Name == info.Info.ScreenName))
            {
                if (info.Info.Class == UserClass.Free_ICQ)
                {
                    host.ContactChange(info.Info.ScreenName, info.Info.AvailableMessage ?? "", Status.Away, "AIM");
                }
                else if (info.Info.Class == UserClass.AOL_Internet)
                    host.ContactChange(info.Info.ScreenName, info.Info.AvailableMessage ?? "", Status.Online, "AIM");
                else
                    host.ContactChange(info.Info.ScreenName, info.Info.AvailableMessage ?? "", Status.Online, "AIM");
            }
        }

        /// <summary>
        /// Uses the same class-to-status mapping as the info handler, for status pushes about known
        /// buddies.
        /// </summary>
        void Statuses_UserStatusReceived(object sender, UserInfo userinfo)
        {
            if (blist.Exists(b => b.Name == userinfo.ScreenName))
            {
                if (userinfo.Class == UserClass.Free_ICQ)
                {
                    host.ContactChange(userinfo.ScreenName, userinfo.AvailableMessage ?? "", Status.Away, "AIM");
                }
                else if (userinfo.Class == UserClass.AOL_Internet)
                    host.ContactChange(userinfo.ScreenName, userinfo.AvailableMessage ?? "", Status.Online, "AIM");
                else
                    host.ContactChange(userinfo.ScreenName, userinfo.AvailableMessage ?? "", Status.Online, "AIM");
            }
        }

        /// <summary>
        /// Clears the connecting flag, so State returns Disconnected, and shows the reason text.
        /// </summary>
        void aim_LoginFailed(Session sess, LoginErrorCode errorcode)
        {
            connecting = false;
            string error = GetErrorcodeString(errorcode);
            MyMessageBox.Show("Login failed \nReason: " + error, "Aim");
        }

        /// <summary>
        /// Maps each named login error to a message. Unknown gives an empty string, and any code
        /// not listed gives its enum name.
        /// </summary>
        static string GetErrorcodeString(LoginErrorCode errorcode)
        {
            string error = "";
            switch (errorcode)
            {
                case LoginErrorCode.AccountDeleted:
                    error = "Your account appears to be deleted";
                    break;
                case LoginErrorCode.AccountExpired:
                    error = "Your account appears to be expired";
                    break;
                case LoginErrorCode.AccountInvalid:
                    error = "Invalid account";
                    break;
                case LoginErrorCode.AccountSuspended:
                    error = "Account suspended";
                    break;
                case LoginErrorCode.AccountUnder13:
                    error = "Account suspended becouse of age";
                    break;
                case LoginErrorCode.BadAuthorizationInfo:
                    error = "Bad authorization info";
                    break;
                case LoginErrorCode.IncorrectScreenname:
                    error = "Incorrect screenname password";
                    break;
                case LoginErrorCode.InvalidScreenname:
                    error = "Invalid screenname password";
                    break;
                case LoginErrorCode.LimitExceeded:
                    error = "Rate limit exceeded. Too many login attempts";
                    break;
                case LoginErrorCode.ServiceOffline:
                    error = "Service offline";
                    break;
                case LoginErrorCode.ServiceUnavailable:
                    error = "Service unavailable";
                    break;
                case LoginErrorCode.TooManyUsersSameIP:
                    error = "To many users from same IP address";
                    break;
                case LoginErrorCode.Unknown:
                    break;
                case LoginErrorCode.WarnLevelTooHigh:
                    error = "Warning level to high";
                    break;
                case LoginErrorCode.WrongPassword:
                    error = "Wrong password";
                    break;
                default:
                    error = errorcode.ToString();
                    break;
            }

            return error;
        }

        void aim_WarningMessage(Session sess, ServerErrorCode errorcode)
        {
        }

        /// <summary>
        /// Of all server errors, only MessageTooLarge is acted on, and it ends the whole session.
        /// </summary>
        void aim_ErrorMessage(Session sess, ServerErrorCode errorcode)
        {
            if (errorcode == ServerErrorCode.MessageTooLarge)
                Disconnect();
        }

        /// <summary>
        /// Marks this protocol online in the host, then uploads any host contacts of this protocol
        /// that the server list lacks.
        /// </summary>
        void aim_LoginCompleted(Session sess)
        {
            connecting = false;
            currentStatus = Status.Online;
            // A null contact with Online, and likewise in Disconnect with Offline, reports the
            // plugin's own status rather than a buddy's.
            host.ContactChange(null, "", Status.Online, GetName());
            List<Contact> contacts = host.GetContactList().FindAll(c => c.Protocol == GetName());
            List<Contact> missing = new List<Contact>();
            foreach (Contact item in contacts)
            {
                // Compared by UIN against the buddy names received so far. For example, if the
                // host has A and B and the server sent only A, B goes to AddContact.
                if (!blist.Exists(c => c.Name == item.UIN))
                {
                    missing.Add(item);
                }
            }
            foreach (Contact item in missing)
            {
                AddContact(item);
            }
        }

        void Messages_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            // Incoming instant messages go into the sender's chat with HTML tags removed and the
            // local receive time.
            host.AddChatMessage(e.Message.ScreenName, GetName(), StripHtml(e.Message.Message, false), DateTime.Now);
        }

        /// <summary>
        /// Strips all html tags from a string.
        /// </summary>
        public static string StripHtml(string html, bool allowHarmlessTags)
        {
            // Null and empty input both give an empty string.
            if ((html == null) || (html == string.Empty)) return string.Empty;

            // Only the exact text "&amp" and the lowercase "<br>" are handled. For example,
            // "a&amp;b<br>c" becomes "a ;b\nc". "<BR>" is removed by the tag pattern below, with
            // no newline put in its place.
            html = html.Replace("&amp", " ").Replace("<br>", "\n");

            if (allowHarmlessTags)
                return Regex.Replace(html, "", string.Empty);

            // Removes everything from each '<' to the next '>'. For example, "<b>hi</b>" becomes
            // "hi". A '<' with no later '>' is left as it is.
            return Regex.Replace(html, @"<[^>]*>", string.Empty);
        }

        /// <summary>
        /// Keeps the host and creates an unconnected session from the stored credentials, so later
        /// calls have a session to query.
        /// </summary>
        public void Init(PluginHost pHost)
        {
            host = pHost;
            aim = new Session(host.Storage.GetString("aim.account"), host.Storage.GetString("aim.password"));
        }


        /// <summary>
        /// Adds each server buddy once by screen name.
        /// </summary>
        void aim_BuddyItemReceived(Session sess, SSIBuddy buddy)
        {
            if (!blist.Exists(b => b.Name == buddy.Name))
                blist.Add(buddy);
        }

        void aim_StatusUpdate(Session sess, string message)
        {
            MessageBox.Show(message);
        }

        void aim_MessageReceived(Session sess, UserInfo userinfo, string message, Encoding encoding, MessageFlags flags)
        {
            host.AddChatMessage(userinfo.ScreenName, GetName(), Encoding.Default.GetString(Encoding.Convert(encoding, Encoding.Default, encoding.GetBytes(message))), DateTime.Now);
        }

        /// <summary>
        /// Uploads a contact to the server list, then asks for its info so its status arrives
        /// through UserInfoReceived.
        /// </summary>
        public void AddContact(Contact pContact)
        {
            // While offline the contact waits for LoginCompleted, which adds the missing ones.
            if (!aim.LoggedIn)
                return;
            // If host.AddContact calls back here during Import, the flag makes that call only
            // request user info instead of adding the buddy to the server again.
            if (!importing)
            {
                try
                {
                    // Group choice: "General" first, then "EC 2.0", then the master group. Any
                    // failure, including a missing group, ends in the "Adding contact failed" box.
                    SSIGroup g = aim.SSI.GetGroupByName("General")??aim.SSI.GetGroupByName("EC 2.0");
                    if (g == null)
                        g = aim.SSI.MasterGroup;
                    aim.AddBuddy(pContact.UIN, g.ID, pContact.Name, "", "", "", "", false, "");
                    aim.RequestBasicUserInfo(pContact.UIN, BasicUserInfoRequest.SendIfOffline);
                }
                catch
                {
                    MyMessageBox.Show("Adding contact failed", "Aim");
                }
            }
            else
                aim.RequestBasicUserInfo(pContact.UIN, BasicUserInfoRequest.SendIfOffline);

        }

        public void RemoveContact(Contact pContact)
        {
        }

        /// <summary>
        /// The icon variant with a description is used only when the description is non-empty.
        /// Invisible and any other status fall back to the offline icon.
        /// </summary>
        public Bitmap GetStatusIcon(Status pStatus, string pDesc)
        {
            switch (pStatus)
            {
                case Status.Offline:
                    return Resource.AIM_offline;
                case Status.Online:
                    if (String.IsNullOrEmpty(pDesc))
                        return Resource.AIM_online;
                    else
                        return Resource.AIM_online_opis;
                case Status.Away:
                    if (String.IsNullOrEmpty(pDesc))
                        return Resource.AIM_away;
                    else
                        return Resource.AIM_away_opis;
                default:
                    return Resource.AIM_offline;
            }
        }


        /// <summary>
        /// Logs off, tells the host this protocol is offline and resets the status. It runs on user
        /// request, on SetStatus(Offline) and on a MessageTooLarge error.
        /// </summary>
        public void Disconnect()
        {
            connecting = false;
            aim.Logoff();
            host.ContactChange(null, "", Status.Offline, GetName());
            currentStatus = Status.Offline;
        }


        public bool IsConnected()
        {
            return aim.LoggedIn;
        }

        DialogResult ShowFileDialog(FileDialog dialog)
        {
            return dialog.ShowDialog();
        }

        /// <summary>
        /// The exact text "send file" opens a file picker instead of being sent. The dialog is
        /// shown through host.Invoke, and each chosen file is offered to the contact.
        /// </summary>
        public void SendMessage(string pUin, string pMessage)
        {
            if (pMessage == "send file")
            {
                OpenFileDialog dialog = new OpenFileDialog();
                if (
                    (DialogResult)host.Invoke(new ShowFileDialogDelegate(ShowFileDialog), new object[] { dialog })
                        == DialogResult.OK)
                {
                    foreach (string item in dialog.FileNames)
                    {
                        aim.SendFile(pUin, item);
                    }
                }
            }
            else
                aim.Messages.SendMessage(pUin, pMessage);
        }

        /// <summary>
        /// Copies every cached server buddy into the host while the importing flag is set. The host
        /// contact's GroupColor gets the name of the buddy's group, and its Name gets the display
        /// name or, when that is empty, the screen name.
        /// </summary>
        internal void Import()
        {
            if (aim.LoggedIn)
            {
                importing = true;

                Contact cnt;
                foreach (SSIBuddy buddy in blist)
                {
                    cnt = new Contact();
                    cnt.GroupColor = glist.Find(g => g.ID == buddy.GroupID).Name;
                    cnt.UIN = buddy.Name;
                    cnt.Name = buddy.DisplayName == "" ? buddy.Name : buddy.DisplayName;
                    cnt.Protocol = GetName();
                    host.AddContact(cnt);
                }
                importing = false;
                MyMessageBox.Show("Contacts imported", "Aim");
            }
            else
                MyMessageBox.Show("Connect first", "Aim");
        }

        /// <summary>
        /// Sends into the conference window's room. Handles with no tracked room are ignored, and
        /// the contact list is not used.
        /// </summary>
        public void SendMultiMessage(string pMessage, List<Contact> pUins, int pConferenceWindowId)
        {
            ChatItem ci = chats.Find(c => c.handle == pConferenceWindowId);
            if (ci != null)
            {
                ci.chatRoom.SendMessage(pMessage);
            }
        }

        /// <summary>
        /// Invites each contact to a new room named from a fixed prefix plus whole seconds since
        /// 1970 in local time. For example, 1000000000 seconds adds "1000000000". The room is
        /// tracked only once a join event arrives, and the method returns 0.
        /// </summary>
        int IPluginProtocol.StartMultiChat(List<Contact> pUins)
        {
            TimeSpan sinceEpoch = DateTime.Now - new DateTime(1970, 1, 1);
            string chatname = "!aol://2719:10-4-chat" + Convert.ToString((ulong)sinceEpoch.TotalSeconds);

            ChatRoom room = new ChatRoom(chatname);
           
            foreach (Contact c in pUins)
            {
                aim.Messages.InviteToChatRoom(room, c.UIN, "Join my chat room");
            }
            return 0;
        }

        /// <summary>
        /// Online sets an available message and Away sets an away message. In other states the text
        /// is only stored and a status report is still sent. The stored text is reused by
        /// SetStatus.
        /// </summary>
        public void SetDescription(string pDesc)
        {
            if (currentStatus == Status.Online)
                aim.SetAvailableMessage(pDesc);
            else if (currentStatus == Status.Away)
                aim.Statuses.SetAwayMessage(pDesc);
            aim.SendStatusReport();
            currentDesc = pDesc;
        }

        /// <summary>
        /// The status is stored before it is applied. Offline disconnects and returns without a
        /// status report. Invisible is sent the same way as Away, with the away message.
        /// </summary>
        public void SetStatus(Status pStatus)
        {
            currentStatus = pStatus;
            switch (pStatus)
            {
                case Status.Offline:
                    Disconnect();
                    return;
                case Status.Online:
                    aim.SetAvailableMessage(currentDesc);
                    break;
                case Status.Away:
                    aim.Statuses.SetAwayMessage(currentDesc);
                    break;
                case Status.Invisible:
                    aim.Statuses.SetAwayMessage(currentDesc);
                    break;
            }
            aim.SendStatusReport();

        }

        /// <summary>
        /// Leaves the room and drops its entry, so later room events for it no longer reach the
        /// window.
        /// </summary>
        public void EndMultiChat(int pId, List<Contact> pUins)
        {
            ChatItem ci = chats.Find(c => c.handle == pId);
            if (ci != null)
            {
                ci.chatRoom.LeaveRoom();
                chats.Remove(ci);
            }
        }

        public Status GetMyStatus()
        {
            return currentStatus;
        }

        public string GetMyDescription()
        {
            return currentDesc;
        }

        /// <summary>
        /// The bitmap is written to the temp folder under its hash code with a .bmp name and sent
        /// by proxy. The entry is flagged as an image, so the completion handler deletes the temp
        /// file.
        /// </summary>
        public void SendPicture(Contact pContact, Bitmap pBitmap)
        {
            string path = System.IO.Path.GetTempPath() + Convert.ToString(pBitmap.GetHashCode()) + ".bmp";
            pBitmap.Save(path);
            Cookie c = aim.SendFileProxied(pContact.UIN,path);
            host.AddTransfer(new ObjectHandler(o =>
            {
                aim.CancelFileTransfer(c);
            }),
            null, Transfer.TransferSide.Sending, pContact.UIN, string.Empty,
            new TransferHandler(t =>
                {
                    CookiePath cp = new CookiePath();
                    cp.path = path;
                    cp.cookie = c;
                    cp.isImage = true;
                    cp.transfer = t;
                    transfers.Add(cp);
                }), null, GetName());
        }

        /// <summary>
        /// Sends by proxy and registers the transfer by cookie once the host creates the entry, so
        /// progress and completion updates reach it.
        /// </summary>
        public void SendFile(Contact pContact, string pFileName)
        {
            Cookie c = aim.SendFileProxied(pContact.UIN, pFileName);
            host.AddTransfer(new ObjectHandler(o =>
            {
                aim.CancelFileTransfer(c);
            }),
            null, Transfer.TransferSide.Sending, pContact.UIN, pFileName, new TransferHandler(t =>
            {
                CookiePath cp = new CookiePath();
                cp.cookie = c;
                cp.path = pFileName;
                cp.transfer = t;
                transfers.Add(cp);
            }), null, GetName());
        }

        /// <summary>
        /// A logged-in session wins over the connecting flag. Anything else reports Disconnected.
        /// </summary>
        public ConnectState State()
        {
            if (IsConnected())
                return ConnectState.Connected;
            else if (connecting)
                return ConnectState.Connecting;
            else if (!IsConnected() && !connecting)
                return ConnectState.Disconnected;
            else
                return ConnectState.Disconnected;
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
        /// Stores the credentials under the keys that Init and Connect read.
        /// </summary>
        public void SaveAccountAndPassword(string pAccount, string pPassword)
        {
            host.Storage.SetValue("aim.account", pAccount);
            host.Storage.SetValue("aim.password", pPassword);
        }

        public void LoadAccountAndPassword(out string pAccount, out string pPassword)
        {
            pAccount = host.Storage.GetString("aim.account");
            pPassword = host.Storage.GetString("aim.password");
        }

        public bool ShowInWizard()
        {
            return true;
        }

        /// <summary>
        /// Runs the same import as Import, including the "Connect first" message when offline.
        /// </summary>
        public void ImportUserlist()
        {
            Import();
        }

        public WizardControl GetWizardControl()
        {
            return null;
        }
    }
}
