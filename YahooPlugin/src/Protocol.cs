/*
 * Adapts a Yahoo messaging connection to the host's IPluginProtocol interface. Host calls become
 * requests on a YahooProtocolHandler, and that handler's events become host updates and message
 * boxes. Init must run first: it stores the host, then creates and subscribes the handler that
 * nearly every other method uses. Connect clears the local lists and starts a login with the
 * stored account and password, and the Connected, Disconnected and LoginError handlers then move
 * the flags that State and IsConnected report. Retrieved buddies go into contactList, and presence
 * for buddies the host lacks goes into stateList, until Import pushes both to the host; conference
 * rooms are tied to host chat windows through the chats list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using ECommunicator.PluginSDK;

namespace YahooPlugin
{
    public class Protocol : IPluginProtocol
    {
        /// <summary>
        /// Created and subscribed in Init; a call that reaches this field or Host before Init has
        /// run throws a NullReferenceException.
        /// </summary>
        public YahooProtocolHandler yahoo; 
        /// <summary>
        /// Set only by yahoo_Connected and cleared by Disconnect, yahoo_Disconnected and
        /// yph_LoginError; Connect does nothing while it is true.
        /// </summary>
        private bool connected = false;
        /// <summary>
        /// True only while Import runs its loop; AddContact sends no add-buddy request while it is
        /// set.
        /// </summary>
        public bool import = false; 
        /// <summary>
        /// Buddies known on the Yahoo side: filled from the retrieved server list and from adds
        /// reported Ok, cleared by Connect, and read by yahoo_Connected and Import.
        /// </summary>
        private List<Contact> contactList = new List<Contact>();
        /// <summary>
        /// One Entry per presence update for a buddy the host does not yet list; Import replays
        /// only the newest entry per contact.
        /// </summary>
        private List<Entry> stateList = new List<Entry>();
        /// <summary>
        /// Pairs a conference room name with the host chat window handle; entries are removed only
        /// by EndMultiChat or by the clearing in Connect.
        /// </summary>
        private List<ChatItem> chats = new List<ChatItem>();
        PluginHost Host;
        /// <summary>
        /// Returned by GetMyStatus; currentDesc beside it is returned by GetMyDescription and
        /// resent with every SetStatus call.
        /// </summary>
        Status currentStatus = Status.Offline;
        string currentDesc = "";
        /// <summary>
        /// Set by Connect and by the hash-failure retry, and cleared by yahoo_Connected, Disconnect
        /// and yph_LoginError; State reports Connecting only while this is true and connected is
        /// false.
        /// </summary>
        bool connecting = false;

        public ISearchControl GetSearchControl()
        {
            // A new search control is built on every call, sharing the stored host.
            return new SearchControl(Host);
        }

        public string GetName()
        {
            // This name is also the Protocol value of the contacts this plugin creates and the
            // value used to filter the host's contact list, so changing it separates existing host
            // contacts from this plugin.
            return "Yahoo";
        }

        public void Connect()
        {
            // When already connected, or when either stored credential is null or empty, the
            // method returns without showing any message.
            if (!connected && !string.IsNullOrEmpty(Host.Storage.GetString("yahoo.account")) && !string.IsNullOrEmpty(Host.Storage.GetString("yahoo.password")))
            {
                // Resetting the status and clearing all three lists makes a new session start
                // without contacts, pending states or conference mappings from the previous one.
                currentStatus = Status.Offline;
                contactList.Clear();
                stateList.Clear();
                chats.Clear();
                this.connecting = true;
                // The outcome arrives later through the Connected or LoginError events subscribed
                // in Init.
                yahoo.BeginConnection(Host.Storage.GetString("yahoo.account"), Host.Storage.GetString("yahoo.password"));            
            }
        }

        public void Disconnect()
        {
            // The logoff is sent whatever the current flags are; the account's own offline state
            // is then reported to the host by passing a null contact.
            yahoo.SendLogoff();
            connected = false;
            connecting = false;
            Host.ContactChange(null,"",Status.Offline, GetName());
            currentStatus = Status.Offline;
        }

        public void Init(PluginHost pHost)
        {
            // Host must be stored before any handler runs, since nearly all of them read
            // Host.Storage or report to the host.
            Host = pHost;
            // Each subscription below routes one handler event to a method of this class; the
            // delegate types only fix the argument shape, so events carrying a single string share
            // BuzzDelegate.
            yahoo = new YahooProtocolHandler();
            yahoo.Connected += new YahooProtocolHandler.SuccesFailureDelegate(yahoo_Connected);
            yahoo.Disconnected += new YahooProtocolHandler.SuccesFailureDelegate(yahoo_Disconnected);
            yahoo.AuthorizationRequest += new YahooProtocolHandler.AuthorizationRequestDelegate(yahoo_AuthorizationRequest);
            yahoo.AuthorizationResult += new YahooProtocolHandler.ResultDelegate(yahoo_AuthorizationResult);
            yahoo.BuddyUpdateRetrieved += new YahooProtocolHandler.StatusChangedDelegate(yahoo_BuddyUpdateRetrieved);
            yahoo.ContactLoggedOff +=new YahooProtocolHandler.BuzzDelegate(yahoo_ContactLoggedOff);
            yahoo.ContactListRetrieved+=new YahooProtocolHandler.ContactListDelegate(yph_ContactListRetrieved);
            yahoo.IgnoreListRetrieved+=new YahooProtocolHandler.IgnoreAndBuddyListDelegate(yahoo_IgnoreListRetrieved);
            yahoo.PersonalInfoRetrieved+=new YahooProtocolHandler.PersonalInfoDelegate(yahoo_PersonalInfoRetrieved);
            yahoo.SendingFailed+= new YahooProtocolHandler.SuccesFailureDelegate(yahoo_SendingFailed);
            yahoo.UserAddResult+=new YahooProtocolHandler.ResultDelegate(yahoo_UserAddResult);
            yahoo.UserDelResult+= new YahooProtocolHandler.ResultDelegate(yahoo_UserDelResult);
            yahoo.UserIgnoreResult+=new YahooProtocolHandler.ResultDelegate(yahoo_UserIgnoreResult);
            yahoo.UserUnignoreResult+= new YahooProtocolHandler.ResultDelegate(yahoo_UserUnignoreResult);
            yahoo.MessageRecieved += new YahooProtocolHandler.MessageDelegate(yph_MessageRecieved);
            yahoo.ConferenceInvitation+=new YahooProtocolHandler.ConferenceInvitationDelegate(yahoo_ConferenceInvitation);
            yahoo.ConferenceInvitationDeclined += new YahooProtocolHandler.ConferenceDeclineDelegate(yahoo_ConferenceInvitationDeclined);
            yahoo.ConferenceLogoff +=new YahooProtocolHandler.ConferenceLogonLogoffDelegate(yahoo_ConferenceLogoff);
            yahoo.ConferenceLogon += new YahooProtocolHandler.ConferenceLogonLogoffDelegate(yahoo_ConferenceLogon);
            yahoo.ConferenceMessageRecieved+=new YahooProtocolHandler.ConferenceDeclineDelegate(yahoo_ConferenceMessageRecieved);
            yahoo.LoginError+=new YahooProtocolHandler.LoginErrorDelegate(yph_LoginError);
            yahoo.TypingNotification+=new YahooProtocolHandler.TypingNotificationDelegate(yph_TypingNotification);
            yahoo.StatusChanged += new YahooProtocolHandler.StatusChangedDelegate(yahoo_StatusChanged);
            yahoo.Buzz +=new YahooProtocolHandler.BuzzDelegate(yahoo_Buzz);
            yahoo.ContactInforRequest += new YahooProtocolHandler.BuzzDelegate(yahoo_ContactInforRequest);
            yahoo.ContactInfoRecieved+=new YahooProtocolHandler.ContactInfoDelegate(yahoo_ContactInfoRecieved);
            yahoo.NewMail += new YahooProtocolHandler.MessageDelegate(yahoo_NewMail);
            yahoo.UnreadMail +=new YahooProtocolHandler.BuzzDelegate(yahoo_UnreadMail);
            yahoo.FileTranferProposition+=new YahooProtocolHandler.ConferenceLogonLogoffDelegate(yahoo_FileTranferProposition);
        }

        void yahoo_FileTranferProposition(string who, string key)
        {
            // Every file transfer proposal is answered with the first response at once, without
            // asking the user; nothing further about the transfer is handled here.
            yahoo.SendFirstFileTransferResponse(who,key);
        }

        void yahoo_UnreadMail(string howMany)
        {
            // howMany is inserted as received, not parsed as a number.
            MyMessageBox.Show.Invoke("You have " + howMany + " unread messages in your mailbox", "Yahoo");
        }

        void yahoo_NewMail(string who, string mail, string subject)
        {
            MyMessageBox.Show.Invoke("New mail from: " + who + "( " + mail + " ). Subject: " + subject, "Yahoo");
        }

        void yahoo_ContactInfoRecieved(ContactInfo contactInfo, string who)
        {
            // Each field is concatenated as given; a null field prints as an empty value, because
            // string concatenation treats null as empty.
            MyMessageBox.Show.Invoke(who + " has sent his/her contact details to you\n" +
                "Name: " + contactInfo.FirstName + "\n" +
                "Middle name: " + contactInfo.MiddleName + "\n" +
                "Last name: " + contactInfo.LastName + "\n" +
                "E-mail: " + contactInfo.Email + "\n" +
                "Job title: " + contactInfo.JobTitle + "\n" +
                "Home phone: " + contactInfo.HomePhone + "\n" +
                "Work phone: " + contactInfo.WorkPhone + "\n" +
                "Mobile phone: " + contactInfo.MobilePhone, "Yahoo");
        }

        void yahoo_ContactListRetrieved(List<List<DataField>>[] users, string[] groupNames)
        {            
        }

        void yahoo_ContactInforRequest(string who)
        {
            // Answering yes sends the details built from storage to the requester; the second
            // delegate is null, so answering no sends nothing.
            MyMessageBox.QuestionBox.Invoke(who + " is requesting your yahoo contact details. Do you wan't to send them to this user?", 
                delegate() { yahoo.SendMyInfo(ConstructContactInfo(), who); }, null);
        }

        private ContactInfo ConstructContactInfo()
        {
            // Every value is read from storage at call time, so edits to the stored details apply
            // to the next request.
            return new ContactInfo
            {
                YahooId = Host.Storage.GetString("yahoo.account"),
                Email = Host.Storage.GetString("yahoo.cemail"),
                FirstName = Host.Storage.GetString("yahoo.cname"),
                MiddleName = Host.Storage.GetString("yahoo.cmname"),
                LastName = Host.Storage.GetString("yahoo.clname"),
                HomePhone = Host.Storage.GetString("yahoo.chphone"),
                MobilePhone = Host.Storage.GetString("yahoo.cmphone"),
                WorkPhone = Host.Storage.GetString("yahoo.cwphobe"),
                JobTitle = Host.Storage.GetString("yahoo.cjob")
            };
        }

        void yahoo_ConferenceMessageRecieved(string room, string who, string message)
        {
            // Messages for a room missing from chats are dropped, and lines whose sender equals
            // yahoo.user are skipped, so only other members' lines are added to the window.
            ChatItem item=chats.Find(delegate(ChatItem ci) { return ci.room == room; });
            if (item != null)
            {
                if (who != yahoo.user)
                    Host.MultiChatBox.AddMessage(item.handle, who, message);
            }
        }

        void yahoo_ConferenceLogon(string room, string who)
        {
            ChatItem item=chats.Find(delegate(ChatItem ci) { return ci.room == room; });
            if (item != null)
            {
                // A join for a room without a recorded window is ignored.
                Host.MultiChatBox.AddUser(item.handle, who);
            }
        }

        void yahoo_ConferenceLogoff(string room, string who)
        {
            ChatItem item = chats.Find(delegate(ChatItem ci) { return ci.room == room; });
            if (item != null)
            {
                // A leave for a room without a recorded window is ignored.
                Host.MultiChatBox.DelUser(item.handle, who);
            }
        }

        void yahoo_ConferenceInvitationDeclined(string room, string who, string message)
        {
            // Shown whether or not a window exists for the room.
            MyMessageBox.Show.Invoke(who + " rejected conference invitation with following message:\n"+message, "Yahoo");
        }

        void yahoo_ConferenceInvitation(string[] users, string room, string inviter, string message)
        {
            MyMessageBox.QuestionBox.Invoke(inviter + " invites you to a conference with the following message:\n"+message+"\nDo you wan't to join?",
                delegate() 
                {
                    // The join is sent first; the new window then gets the inviter and every
                    // listed user, is opened, and is recorded in chats last, so the room lookups
                    // in the conference handlers find it only after this delegate finishes.
                    yahoo.SendJoinConference(room, inviter);
                    ChatItem ci = new ChatItem();
                    ci.room = room;
                    // This handle is the value that SendMultiMessage and EndMultiChat later match
                    // against.
                    ci.handle = Host.MultiChatBox.RequestWindow("Yahoo conference", GetName(), null);
                    Host.MultiChatBox.AddUser(ci.handle, inviter);
                    foreach (string u in users)
                    {
                        Host.MultiChatBox.AddUser(ci.handle, u);
                    }
                    Host.MultiChatBox.OpenWindow(ci.handle);
                    chats.Add(ci);
                }

                ,delegate()
                {
                    // Declining sends the reject to every listed user with the stored decline
                    // text; no window or chats entry is created.
                    yahoo.SendRejectConferenceInvitation(room, users, Host.Storage.GetString("yahoo.confr"));
                }
                );


        }

        void yahoo_UserUnignoreResult(Enums.Result result, string who)
        {
        }

        void yahoo_UserIgnoreResult(Enums.Result result, string who)
        {
        }

        void yahoo_UserDelResult(Enums.Result result, string who)
        {

            // Only NoSuchBuddy produces a message; Ok and any other result pass silently, and
            // contactList is not changed by a removal.
            switch (result)
            {
                case Enums.Result.Ok:
                    {
                        break;
                    }
                case Enums.Result.NoSuchBuddy:
                    {
                        MyMessageBox.Show.Invoke("There is no such person on Your buddy list", "Yahoo");
                        break;
                    }
            }
        }

        void yahoo_UserAddResult(Enums.Result result, string who)
        {
            // Results other than NoSuchBuddy, AlreadyPresent and Ok are ignored.
            if (result == Enums.Result.NoSuchBuddy)
            {
                MyMessageBox.Show.Invoke("There is no such person on Yahoo", "Yahoo");
            }
            else
            {
                if (result == Enums.Result.AlreadyPresent)
                {
                    MyMessageBox.Show.Invoke("This contact is already on your list", "Yahoo");
                }
                else
                {
                    if (result == Enums.Result.Ok)
                    {
                        // The host's contact named by who, or one made from who as the buddy list
                        // makes them when the add did not come from the host.
                        Contact added = Host.GetContactList.Invoke().Find(delegate(Contact c) { return c.UIN == who && c.Protocol == GetName(); });
                        contactList.Add(added ?? new Contact { Name = who, UIN = who, Protocol = GetName() });
                    }
                }
            }
        }

        void yahoo_SendingFailed(string who)
        {
        }

        void yahoo_PersonalInfoRetrieved(string[] data)
        {
        }

        void yahoo_IgnoreListRetrieved(List<DataField> list)
        {
        }

        void yahoo_AuthorizationResult(Enums.Result result, string who)
        {
            // Results other than Rejected and Accepted show nothing.
            switch (result)
            {
                case Enums.Result.Rejected:
                    {
                        MyMessageBox.Show.Invoke(who + " rejected your authorization request", "Yahoo");
                        break;
                    }
                case Enums.Result.Accepted:
                    {
                        MyMessageBox.Show.Invoke(who + " accepted your authorization request", "Yahoo");
                        break;
                    }
            }
        }

        void yahoo_Connected(string who)
        {
            // The account's own Online state is reported with a null contact, matching the null
            // contact used by Disconnect and yahoo_Disconnected.
            connecting = false;
            connected = true;
            Host.ContactChange(null, "",Status.Online,GetName());
            currentStatus = Status.Online;
            // Host contacts of this protocol whose UIN is missing from contactList are sent
            // add-buddy requests. Example: the host holds A and B and contactList holds A, so only
            // B is passed to AddContact.
            List<Contact> toAdd = Host.GetContactList.Invoke().FindAll(delegate(Contact c) { return c.Protocol == GetName(); });
            List<Contact> added=new List<Contact>();
            foreach (Contact item in toAdd)
            {
                if (!contactList.Exists(delegate(Contact c) { return c.UIN == item.UIN; })) 
                {
                    added.Add(item);
                }
            }
            // The requests go out only after the comparison is finished; AddContact does not touch
            // contactList, which grows only when yahoo_UserAddResult reports Ok.
            foreach (Contact item in added)
            {
                AddContact(item);
            }
        }

        void yahoo_Buzz(string who)
        {
            // The buzz is posted as an ordinary chat message from the sender, timestamped with the
            // local time.
            Host.AddChatMessage.Invoke(who, GetName(), who+"Alert!", DateTime.Now);
        }

        void yahoo_BuddyUpdateRetrieved(string who, Enums.Status status, string message)
        {
            // Notify leaves the preset Online, and any status not listed becomes Away. Example:
            // BRB gives Away, Custom gives Online, Offline gives Offline.
            Status st = Status.Online;
            switch (status)
            {
                case Enums.Status.Available:
                    {
                        st = Status.Online;
                        break;
                    }
                case Enums.Status.BRB:
                    {
                        st = Status.Away;
                        break;
                    }
                case Enums.Status.Notify:
                    {                    
                        break;
                    }
                case Enums.Status.Custom:
                    {
                        st = Status.Online;
                        break;
                    }
                case Enums.Status.Offline:
                    {
                        st = Status.Offline;
                        break;
                    }
                default:
                    {
                        st = Status.Away;
                        break;
                    }
            }
            // Updates for buddies missing from the host are kept in stateList for Import. Entries
            // are never removed, so one buddy can build up several entries, and Import uses only
            // the last, newest match.
            if (Host.GetContactList.Invoke().Find(delegate(Contact c) { return c.UIN == who && c.Protocol ==GetName();})==null)
            {
                stateList.Add(new Entry(who,message,st));
            }
            else
                Host.ContactChange(who, message, st, GetName());
        }

        void yahoo_StatusChanged(string who, Enums.Status status, string message)
        {
            // Same mapping and routing as yahoo_BuddyUpdateRetrieved: a buddy the host lists gets
            // ContactChange now, any other buddy gets a stateList entry for Import.
            Status st = Status.Online;
            switch (status)
            {
                case Enums.Status.Available:
                    {
                        st = Status.Online;
                        break;
                    }
                case Enums.Status.BRB:
                    {
                        st = Status.Away;
                        break;
                    }
                case Enums.Status.Notify:
                    {
                        break;
                    }
                case Enums.Status.Custom:
                    {
                        st = Status.Online;
                        break;
                    }
                case Enums.Status.Offline:
                    {
                        st = Status.Offline;
                        break;
                    }
                default:
                    {
                        st = Status.Away;
                        break;
                    }
            }
            if (Host.GetContactList.Invoke().Find(delegate(Contact c) { return c.UIN == who && c.Protocol == GetName(); }) == null)
            {
                stateList.Add(new Entry(who, message, st));
            }
            else
                Host.ContactChange(who, message, st, GetName());
        }

        void yahoo_AuthorizationRequest(string who, string message, ContactInfo info)
        {
            // An empty message yields just a period after "requested authorization"; info must not
            // be null, since its first and last names are read to build the question.
            MyMessageBox.QuestionBox.Invoke(who + " requested authorization " + (message=="" ? "." : "with following message:\n " + message + ".\n")
                + "Contact details: Name " + info.FirstName 
                + ", surname: " + info.LastName 
                +". \nWould you like to authorize this user?", 
                delegate() 
                {
                    
                    // Accepting authorizes with an empty message, then offers to add the user only
                    // when the host has no contact of this protocol with that UIN; rejecting sends
                    // the stored refusal text instead.
                    yahoo.SendAuth(who, true, "");
                    if (!Host.GetContactList.Invoke().Exists(delegate(Contact c) { return c.UIN == who && c.Protocol == GetName(); }))
                       MyMessageBox.QuestionBox.Invoke("Add this contact to your list?\n", 
                                                delegate() {
                                                    // Passes the same three stored values that
                                                    // AddContact sends with its requests.
                                                    yahoo.SendAddBuddy(who, "", Host.Storage.GetString("yahoo.auth"), Host.Storage.GetString("yahoo.name"), Host.Storage.GetString("yahoo.surname"));
                                                }, 
                                                null
                                             );                
                }, 
                delegate() { yahoo.SendAuth(who, false, Host.Storage.GetString("yahoo.nauth")); });
        }

        void yahoo_ContactLoggedOff(string who)
        {
            // Only marks the contact offline on the host; contactList and stateList keep their
            // entries.
            Host.ContactChange(who, "", Status.Offline, GetName());
        }

        void yahoo_Disconnected(string who)
        {
            // Unlike Disconnect, this sends nothing to the server and leaves connecting unchanged.
            connected = false;
            Host.ContactChange(null, "",Status.Offline, GetName());
            currentStatus = Status.Offline;
        }

        void yph_TypingNotification(string who, bool typing)
        {
        }

        void yph_LoginError(Enums.YahooLoginErrorStatus errorStatus)
        {
            // reason stays empty for cases that set no text, and noerr suppresses the message box
            // only on the hash-failure retry path.
            string reason="";
            bool noerr=false;
            connecting = false;
            switch (errorStatus)
            {
                case Enums.YahooLoginErrorStatus.LoginOk:
                    {
                        break;
                    }
                case Enums.YahooLoginErrorStatus.BadUsername:
                    {
                        reason = "Bad username";
                        break;
                    }
                case Enums.YahooLoginErrorStatus.BadPassword:
                    {
                        reason = "Bad password";
                        break;
                    }
                case Enums.YahooLoginErrorStatus.AccountLocked:
                    {
                        reason = "Your account is locked";
                        break;
                    }
                case Enums.YahooLoginErrorStatus.SocketError:
                    {
                        reason = "Socket error";
                        break;
                    }
                case Enums.YahooLoginErrorStatus.DuplicateLogin:
                    {
                        reason = "You've tried to do duplicate login";
                        break;
                    }
                case Enums.YahooLoginErrorStatus.ConnectionError:
                    {
                        reason = "Connection error";
                        break;
                    }
                case Enums.YahooLoginErrorStatus.SomethingFuckedUp:
                    {
                        break;
                    }
                case Enums.YahooLoginErrorStatus.HashFunctionFailed:
                    {
                        // The handler is cleaned and Connect is called at once; Connect proceeds
                        // only when not connected and both credentials are stored, and connecting
                        // is set true afterwards either way.
                        yahoo.Clean();
                        this.Connect();
                        noerr = true;
                        connecting = true;
                        break;
                    }
            }
            // LoginOk and SomethingFuckedUp leave reason empty, so they show "Login error. Reason: "
            // with no reason after it.
            if(!noerr)
            MyMessageBox.Show.Invoke("Login error. Reason: "+reason, "Yahoo");
            // Runs for every login error, including the retry path, after Connect has already
            // returned.
            connected = false;
        }

        void yph_ContactListRetrieved(List<List<DataField>>[] users, string[] groupNames)
        {


            // groupNames is indexed in step with users, so it needs at least users.Length entries
            // or an IndexOutOfRangeException is thrown; each inner list holds one buddy's fields.
            for (int i = 0; i < users.Length; i++)
            {
                for(int j=0;j<users[i].Count;j++)
                {
                    Contact contact = new Contact();
                    contact.GroupColor = groupNames[i];
                    contact.Protocol = GetName();
                    // Name and UIN both come from the field keyed "7"; when several such fields
                    // occur the last one wins, and when none does both stay unassigned but the
                    // contact is still added.
                    foreach (DataField df in users[i][j])
                    {
                        if (df.Field == "7")
                            contact.Name = contact.UIN = df.Data;
                    }
                    // Entries are appended without a duplicate check, so a buddy repeated in the
                    // list, or a second retrieval in the same session, is added again.
                    contactList.Add(contact);
                 }
            }
        }

        void yph_MessageRecieved(string who, string message, string timestamp)
        {
            // The server timestamp is ignored in favour of the local time, and markup is stripped
            // with allowHarmlessTags false.
            Host.AddChatMessage.Invoke(who, GetName(), StripHtml(message, false), DateTime.Now);
        }

        public void AddContact(Contact pContact)
        {
            // While import is set no request is sent, so AddContact calls made while Import runs
            // send nothing to the server.
            if (!import)
            {
                yahoo.SendAddBuddy(pContact.UIN, "", Host.Storage.GetString("yahoo.auth"), Host.Storage.GetString("yahoo.name"), Host.Storage.GetString("yahoo.surname"));
            }
        }

        public void RemoveContact(Contact pContact)
        {
        }

        public Bitmap GetStatusIcon(Status pStatus, string pDesc)
        {
            // Online picks a second icon when a description is present; Invisible and any other
            // status fall back to the offline icon.
            switch (pStatus)
            {
                case Status.Offline:
                    {
                        return Resource.YAHOO_offline;
                    }
                case Status.Online:
                    {
                        if (string.IsNullOrEmpty(pDesc))
                            return Resource.YAHOO_online;
                        else return Resource.YAHOO_online_opis;
                    }
                case Status.Away:
                    {
                        return Resource.YAHOO_away;
                    }
                default:
                    {
                        return Resource.YAHOO_offline;
                    }
            }
        }

        public bool IsConnected()
        {
            // Reflects only the Connected, Disconnected and LoginError events and Disconnect, not
            // a live check of the connection.
            return connected;
        }

        public void SendMessage(string pUin, string pMessage)
        {
            // Sent whether or not connected; no check is made here.
            yahoo.SendMessage(pUin, pMessage);
        }

        public Bitmap GetStatusBitmap()
        {
            // One bitmap is returned while connected, the other otherwise.
            return connected ? Resource.Yahoo_duzy : Resource.Yahoo_duzy_bw;
        }

        internal void Import()
        {
            // Does nothing, and shows no message, when not connected.
            if (connected)
            {
                import = true;
                Entry entry;
                foreach (Contact c in contactList)
                {
                    Host.AddContact(c);
                    // FindLast picks the newest stored state for the contact; contacts without any
                    // stored update get no ContactChange here.
                    entry = stateList.FindLast(delegate(Entry e) { return e.who == c.UIN; });
                    if (entry != null)
                    {
                        Host.ContactChange(entry.who, entry.message, entry.status, GetName());
                    }
                }
                import = false;
                MyMessageBox.Show.Invoke("Contacts imported", "Yahoo");
            }
        }

        public static string StripHtml(string html, bool allowHarmlessTags)
        {
            // Null and empty input both return an empty string.
            if (html == null || html == string.Empty)
                return string.Empty;

            // "&amp" is replaced by a space whether or not a ';' follows. For example, "a&amp;b"
            // becomes "a ;b".
            html = html.Replace("&amp", " ").Replace("<br>", "\n");

            // The pattern used when allowHarmlessTags is false is case-sensitive and removes
            // opening ALT, font and FADE tags followed by whitespace, closing FADE and ALT tags,
            // and ESC [ ... m sequences. Example: "<FADE #ff0000>hi</FADE>" becomes "hi".
            if (allowHarmlessTags)
                return System.Text.RegularExpressions.Regex.Replace(html, "", string.Empty);
            else
                return System.Text.RegularExpressions.Regex.Replace(html, "(<(ALT|font|FADE)\\s[^>]*>)|(\x1b\\[[^m]+m)|(</FADE>)|(</ALT>)", string.Empty);
        }

        public void SendMultiMessage(string pMessage, List<Contact> pUins, int pConferenceWindowId)
        {
            // An unknown window handle sends nothing; the recipients come from pUins, not from the
            // members stored on the ChatItem.
            ChatItem item=chats.Find(delegate(ChatItem c) { return c.handle == pConferenceWindowId; });
            List<string> uins=new List<string>();
            foreach (Contact c in pUins)
            {
                uins.Add(c.UIN);
            }
            if (item != null)
            {
                yahoo.SendConferenceMessage(uins.ToArray(), item.room, pMessage);
            }
        }

        int IPluginProtocol.StartMultiChat(List<Contact> pUins)
        {
            List<string> uins = new List<string>();
            foreach (Contact c in pUins)
            {
                uins.Add(c.UIN);
            }
            ChatItem item=new ChatItem();
            // The room name is whatever SendConferenceInvitation returns for the stored invitation
            // text; the window is requested but not opened here, and its handle is what
            // SendMultiMessage and EndMultiChat later match.
            item.room=yahoo.SendConferenceInvitation(uins.ToArray(), Host.Storage.GetString("yahoo.conf"));
            item.handle = Host.MultiChatBox.RequestWindow("Yahoo conference", GetName(), null);
            item.InvitedChatMembers = pUins;
            chats.Add(item);
            return item.handle;
        }

        public void SetDescription(string pDesc)
        {
            // The description goes out with Custom status while currentStatus stays as it was; the
            // next SetStatus call resends this description with the mapped status.
            yahoo.SendChangeStatus(Enums.Status.Custom, pDesc);
            currentDesc = pDesc;
        }

        private Enums.Status GetYahooStatus(Status st)
        {
            // Reverse of the incoming mapping: Away goes out as BRB, Invisible as Invisible, and
            // any status not listed as Available.
            switch(st)
            {
                case Status.Offline:
                    {
                        return Enums.Status.Offline;
                    }
                case Status.Online:
                    {
                        return Enums.Status.Available;
                    }
                case Status.Away:
                    {
                        return Enums.Status.BRB;
                    }
                case Status.Invisible:
                    {
                        return Enums.Status.Invisible;
                    }
                default:
                    {
                        return Enums.Status.Available;
                    }
            }
        }

        public void SetStatus(Status pStatus)
        {
            // The local status is stored before the request is sent, so GetMyStatus reports the
            // new value regardless of what the send does.
            currentStatus = pStatus;
            yahoo.SendChangeStatus(GetYahooStatus(pStatus), currentDesc);
        }

        public void EndMultiChat(int pId, List<Contact> pUins)
        {
            // Logoff goes only to a known room, after which the chats entry is removed so later
            // events for that room are ignored.
            ChatItem item = chats.Find(delegate(ChatItem c) { return c.handle == pId; });            
            List<string> uins = new List<string>();
            foreach (Contact c in pUins)
            {
                uins.Add(c.UIN);
            }
            if (item != null)
            {
                yahoo.SendConferenceLogoff(item.room, uins.ToArray());
                chats.Remove(item);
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

        public void SendPicture(Contact pContact, Bitmap pBitmap)
        {
        }

        public void SendFile(Contact pContact, string pFileName)
        {
        }

        public ConnectState State()
        {
            // connected takes precedence over connecting; every other combination reports
            // Disconnected.
            if (this.IsConnected())
            {
                return ConnectState.Connected;
            }
            else if (connecting)
            {
                return ConnectState.Connecting;
            }
            else if (!IsConnected() && !connecting)
            {
                return ConnectState.Disconnected;
            }
            else
            {
                return ConnectState.Disconnected;
            }
        }

        public void SendGamePacket(string uin, Games gameType, string s1, string s2)
        {
        }
        public bool CanRegisterNewAccount()
        {
            // Account registration is not offered; RegisterNewAccount likewise returns false.
            return false;
        }

        public bool RegisterNewAccount(string pAccount, string pPassword)
        {
            return false;
        }

        public void SaveAccountAndPassword(string pAccount, string pPassword)
        {
            // Writes the same keys that Connect and LoadAccountAndPassword read.
            Host.Storage.SetValue("yahoo.account", pAccount);
            Host.Storage.SetValue("yahoo.password", pPassword);
        }

        public void LoadAccountAndPassword(out string pAccount, out string pPassword)
        {
            pAccount=Host.Storage.GetString("yahoo.account");
            pPassword=Host.Storage.GetString("yahoo.password");
        }

        public bool ShowInWizard()
        {
            // Shown in the wizard, while GetWizardControl supplies no control of its own by
            // returning null.
            return true;
        }

        public void ImportUserlist()
        {
            // Runs Import, so nothing is imported unless connected.
            Import();
        }

        public WizardControl GetWizardControl()
        {
            return null;
        }
    }
}
