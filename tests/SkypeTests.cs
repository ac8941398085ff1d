/*
 * Runs the Skype plugin inside the program against a SkypeServer that is started once per test
 * process, with every other user modelled as its own SkypeClass client. Which user a client or the
 * plugin becomes is set by writing skype.user and skype.fullname to the registry, so LogInAs must
 * come right before each new client and each plugin connect. Peer logs a client in and sends
 * friend requests. Start builds a profile holding the plugin and contacts and routes message boxes
 * into m_messages. Connect then logs the plugin's own user in. xUnit makes a new instance for each
 * test and calls Dispose afterwards, which shuts peers down, disconnects and removes profiles.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ECommunicator.Forms;
using ECommunicator.PluginSDK;
using SKYPE4COMLib;
using SkypePlugin;
using StandIns;
using Xunit;

namespace ECommunicator.Tests
{
	/// <summary>
	/// The Skype plugin in the program, its client (the SKYPE4COMLib stand-in) logged in to the
	/// stand-in Skype network; the other users are clients of their own in the test.
	/// </summary>
	public class SkypeTests : IDisposable
	{
		/// <summary>
		/// Static, so the server starts only once even though each test builds a new instance.
		/// </summary>
		static bool s_started;
		static int s_count;
		readonly List<string> m_messages = new List<string>();
		readonly List<SkypeClass> m_peers = new List<SkypeClass>();
		MainForm m_form;
		Protocol m_protocol;

		public SkypeTests()
		{
			if (!s_started)
				new SkypeServer().Start();
			s_started = true;
		}

		public void Dispose()
		{
			// Peers are shut down first, then the plugin is disconnected if it is still online,
			// and then the form and profiles go.
			foreach (SkypeClass peer in m_peers)
				peer.Client.Shutdown();
			if (m_protocol != null && m_protocol.IsConnected())
				m_protocol.Disconnect();
			if (m_form != null)
				TestProgram.Close(m_form);
			TestProgram.RemoveProfiles();
		}

		static string NewHandle(string pName)
		{
			// The handle joins the name, a counter that rises with each call and the clock ticks
			// modulo 100000. For example, "bob", 3 and 41234 give "bob341234". Handles thus differ
			// across tests sharing one server and across runs.
			return pName + (++s_count) + DateTime.Now.Ticks % 100000;
		}

		static void LogInAs(string pHandle, string pFullName)
		{
			using (var key = Tools.UserAppDataRegistry)
			{
				key.SetValue("skype.user", pHandle);
				key.SetValue("skype.fullname", pFullName);
			}
		}

		/// <summary>
		/// Another user's Skype client, logged in, with these friends.
		/// </summary>
		SkypeClass Peer(string pHandle, string pFullName, params string[] pFriends)
		{
			// The identity must be in the registry before the client is created and started, so
			// this call comes first.
			LogInAs(pHandle, pFullName);
			SkypeClass peer = new SkypeClass();
			m_peers.Add(peer);
			peer.Client.Start(true, true);
			peer.Attach(7, true);
			Assert.Equal(TConnectionStatus.conOnline, peer.ConnectionStatus);
			foreach (string friend in pFriends)
				peer.get_User(friend).BuddyStatus = TBuddyStatus.budPendingAuthorization;
			Assert.True(TestProgram.WaitFor(() => peer.Friends.Count == pFriends.Length));
			return peer;
		}

		/// <summary>
		/// The program with the Skype plugin and these contacts, not yet connected.
		/// </summary>
		Protocol Start(params string[] pContacts)
		{
			string profile = TestProgram.NewProfile("pw", typeof(Protocol).Assembly);
			m_form = TestProgram.Start(profile, "pw");
			// Message boxes are captured in a list instead of being shown. Tests then assert on
			// the texts or on the list being empty.
			MyMessageBox.Show = delegate(string pText, string pCaption) { m_messages.Add(pText); };
			foreach (string uin in pContacts)
				m_form.PluginHost.AddContact(new Contact { Name = uin, UIN = uin, Protocol = "Skype" });
			// The protocol is kept in m_protocol so Dispose can disconnect it.
			return m_protocol = (Protocol)m_form.PluginHost.GetProtocol("Skype");
		}

		Protocol Connect(string pHandle, params string[] pContacts)
		{
			Protocol p = Start(pContacts);
			// The plugin's user is logged in only after Start, so the profile's own setup does not
			// see it.
			LogInAs(pHandle, "");
			p.Connect();
			Assert.True(TestProgram.WaitFor(p.IsConnected));
			return p;
		}

		Contact Contact(string pUin)
		{
			return m_form.GetContact(pUin, "Skype");
		}

		[Fact]
		public void ConnectInTheSetupPanelAttachesAndShowsTheFriendsWithStatusAndMood()
		{
			string alice = NewHandle("alice"), bob = NewHandle("bob"), carol = NewHandle("carol");
			SkypeClass b = Peer(bob, "");
			b.ChangeUserStatus(TUserStatus.cusAway);
			b.CurrentUserProfile.MoodText = "on the roof";
			Peer(carol, "").CurrentUserProfile.MoodText = "singing";
			// Alice logs in once to send Bob a friend request and then leaves, freeing her handle
			// for the plugin. Carol gets no request from her.
			Peer(alice, "", bob).Client.Shutdown();
			// Carol is not yet a friend in Skype: connecting asks for her.
			Protocol p = Start(bob, carol);

			LogInAs(alice, "");
			Controls.MainGUI gui = TestProgram.Field<Controls.MainGUI>(m_form, "m_gui");
			// The setup panel's type is looked up by name in the plugin assembly and shown in the
			// main panel.
			gui.ChangeGUI(typeof(SkypePlugin.Protocol).Assembly.GetType("ECPlugin.SetupControl"), null);
			Button connect = TestProgram.Field<Button>(gui.m_activeGui, "btnConnect");
			connect.PerformClick();
			// Skype's away status and mood text must come through as the contact's Status and
			// Desc, for both the friend and Carol.
			Assert.True(TestProgram.WaitFor(() => p.State() == ConnectState.Connected && Contact(bob).Status == Status.Away && Contact(bob).Desc == "on the roof"
				&& Contact(carol).Status == Status.Online && Contact(carol).Desc == "singing"));
			Assert.Equal(Status.Online, p.GetMyStatus());

			b.ChangeUserStatus(TUserStatus.cusOnline);
			Assert.True(TestProgram.WaitFor(() => Contact(bob).Status == Status.Online));

			// The panel follows the attachment: it detaches and attaches again.
			Assert.True(TestProgram.WaitFor(() => connect.Text == "Disconnect" && connect.Enabled));
			connect.PerformClick();
			Assert.True(TestProgram.WaitFor(() => p.State() == ConnectState.Disconnected && connect.Text == "Connect"));
			connect.PerformClick();
			Assert.True(TestProgram.WaitFor(() => p.State() == ConnectState.Connected && connect.Text == "Disconnect"));
			connect.PerformClick();
			Assert.True(TestProgram.WaitFor(() => p.State() == ConnectState.Disconnected));
			TestProgram.Pump();
			// The whole connect and disconnect cycle must raise no message box.
			Assert.Empty(m_messages);
		}

		[Fact]
		public void ImportBringsTheFriendsKeptBySkypeIntoTheList()
		{
			string alice = NewHandle("alice"), bob = NewHandle("bob");
			Peer(bob, "Bob Builder");
			// Bob is a friend only on the Skype side; the profile starts with no contacts.
			Peer(alice, "", bob).Client.Shutdown();
			Protocol p = Connect(alice);

			p.Import();
			Assert.True(TestProgram.WaitFor(() => Contact(bob) != null && Contact(bob).Status == Status.Online));
			// The imported contact takes Bob's full name as its Name, and a "Contacts imported"
			// box is shown.
			Assert.Equal("Bob Builder", Contact(bob).Name);
			Assert.Contains("Contacts imported", m_messages);
		}

		[Fact]
		public void OwnStatusAndMoodReachTheFriends()
		{
			string alice = NewHandle("alice"), bob = NewHandle("bob");
			// Alice logs in first so that Bob's client can send her a friend request. Her client
			// then leaves so the plugin can use her handle.
			Peer(alice, "").Client.Shutdown();
			SkypeClass b = Peer(bob, "", alice);
			Protocol p = Connect(alice);

			p.SetStatus(Status.Away);
			p.SetDescription("coding");
			Assert.True(TestProgram.WaitFor(() => b.get_UserOnlineStatus(alice) == TOnlineStatus.olsAway && b.get_User(alice).MoodText == "coding"));
			Assert.Equal(Status.Away, p.GetMyStatus());
			Assert.Equal("coding", p.GetMyDescription());

			// Invisible must show as offline to Bob while the plugin itself stays connected.
			p.SetStatus(Status.Invisible);
			Assert.True(TestProgram.WaitFor(() => b.get_UserOnlineStatus(alice) == TOnlineStatus.olsOffline));
			Assert.True(p.IsConnected());
		}

		[Fact]
		public void MessagesGoBothWays()
		{
			string alice = NewHandle("alice"), bob = NewHandle("bob");
			SkypeClass b = Peer(bob, "");
			ChatMessage got = null;
			// Bob's handler keeps the last message reported through any status event.
			b.MessageStatus += delegate(ChatMessage pMessage, TChatMessageStatus pStatus) { got = pMessage; };
			Protocol p = Connect(alice, bob);

			p.SendMessage(bob, "hello bob");
			Assert.True(TestProgram.WaitFor(() => got != null));
			Assert.Equal(alice, got.FromHandle);
			Assert.Equal("hello bob", got.Body);
			Assert.Equal(TChatType.chtDialog, got.Chat.Type);

			b.SendMessage(alice, "hi alice");
			// Column 2 of a history row holds the text. The incoming message is stored in history,
			// and the single chat window then talks to Bob.
			Assert.True(TestProgram.WaitFor(() => m_form.Storage.GetHistory(bob, "Skype", DateTime.UtcNow).Exists(r => (string)r[2] == "hi alice")));
			Assert.Equal(bob, TestProgram.Field<frmTabChat>(m_form, "m_chat").m_talker.UIN);
		}

		[Fact]
		public void GroupChatOpensAConferenceWindowWithMessagesBothWays()
		{
			string alice = NewHandle("alice"), bob = NewHandle("bob"), carol = NewHandle("carol");
			SkypeClass b = Peer(bob, ""), c = Peer(carol, "");
			Peer(alice, "", bob, carol).Client.Shutdown();
			Chat chat = null;
			List<string> got = new List<string>();
			// The chat is taken from Bob's members-changed event, which fires once the plugin
			// creates the conference.
			b.ChatMembersChanged += delegate(Chat pChat, UserCollection pMembers) { chat = pChat; };
			c.MessageStatus += delegate(ChatMessage pMessage, TChatMessageStatus pStatus) { got.Add(pMessage.FromHandle + ": " + pMessage.Body); };
			Protocol p = Connect(alice, bob, carol);

			int id = ((IPluginProtocol)p).StartMultiChat(new List<Contact> { Contact(bob), Contact(carol) });
			var windows = TestProgram.Field<Dictionary<int, frmTabChat>>(m_form, "m_multiChats");
			frmTabChat window = windows[id];
			// The window must list three talkers, the plugin's own user plus both contacts, in the
			// order checked below.
			Assert.True(TestProgram.WaitFor(() => chat != null && window.m_talkers.Count == 3));
			Assert.Single(windows);
			Assert.Equal("Skype", window.OwnerProtocol);
			Assert.Equal(new[] { alice, bob, carol }, window.m_talkers.ConvertAll(t => t.UIN));

			chat.SendMessage("hi all");
			Assert.True(TestProgram.WaitFor(() => TestProgram.Field<Controls.ChatBox>(window, "chatBox1").WB.DocumentSource.Contains("hi all")));
			// m_multiTag identifies the conference when sending through the plugin.
			p.SendMultiMessage("hello both", window.m_talkers, window.m_multiTag);
			Assert.True(TestProgram.WaitFor(() => got.Count == 2));
			// Carol's client sees Bob's message and then Alice's, each prefixed with its sender's
			// handle.
			Assert.Equal(new[] { bob + ": hi all", alice + ": hello both" }, got);
		}

		[Fact]
		public void ImportAndAConferenceBeforeTheFirstAttachDoNothing()
		{
			string bob = NewHandle("bob"), carol = NewHandle("carol");
			// The plugin has never connected here.
			Protocol p = Start(bob, carol);

			p.Import();
			int id = ((IPluginProtocol)p).StartMultiChat(new List<Contact> { Contact(bob), Contact(carol) });
			// The id returned has no window to open, and neither import nor the conference shows
			// any message box.
			Assert.False(m_form.PluginHost.MultiChatBox.OpenWindow(id));
			TestProgram.Pump();
			Assert.Empty(m_messages);
		}

		[Fact]
		public void SearchFindsUsersByNameAndByHandle()
		{
			string alice = NewHandle("alice"), bob = NewHandle("bob");
			Peer(bob, "Bob Builder " + bob);
			Protocol p = Connect(alice);
			ISearchControl search = p.GetSearchControl();
			search.Reset();
			List<object[]> rows = null;

			// The nickname search uses lowercase "builder" plus the handle and must still match
			// Bob's full name. It returns one row of handle, full name and an empty third field.
			TestProgram.Field<TextBox>(search, "tbNick").Text = "builder " + bob;
			search.Search(delegate(List<object[]> pRows, object[] pParams) { rows = pRows; });
			Assert.True(TestProgram.WaitFor(() => rows != null));
			Assert.Equal(new object[] { bob, "Bob Builder " + bob, "" }, Assert.Single(rows));

			rows = null;
			search.SearchByUin(delegate(List<object[]> pRows, object[] pParams) { rows = pRows; }, bob);
			Assert.True(TestProgram.WaitFor(() => rows != null));
			Assert.Equal(bob, Assert.Single(rows)[0]);
		}

		[Fact]
		public void SkypeCallPlacesACallAndSkypeDropEndsIt()
		{
			string alice = NewHandle("alice"), bob = NewHandle("bob");
			SkypeClass b = Peer(bob, "Bob Builder");
			Call call = null;
			TCallStatus state = TCallStatus.clsFailed;
			b.CallStatus += delegate(Call pCall, TCallStatus pStatus) { call = pCall; state = pStatus; };
			Protocol p = Connect(alice, bob);

			// The message text "skype.call" makes the plugin place a call to the contact instead
			// of sending text. "skype.drop" ends that call.
			p.SendMessage(bob, "skype.call");
			Assert.True(TestProgram.WaitFor(() => state == TCallStatus.clsRinging));
			Assert.Equal(TCallType.cltIncomingP2P, call.Type);
			Assert.Equal(alice, call.PartnerHandle);
			// Bob's side must see an incoming peer-to-peer call from Alice; answering it moves the
			// call into progress.
			call.Answer();
			Assert.True(TestProgram.WaitFor(() => state == TCallStatus.clsInProgress));

			p.SendMessage(bob, "skype.drop");
			Assert.True(TestProgram.WaitFor(() => state == TCallStatus.clsFinished));
		}

		[Fact]
		public void IncomingCallIsAnsweredWhenTheUserAccepts()
		{
			string alice = NewHandle("alice"), bob = NewHandle("bob");
			SkypeClass b = Peer(bob, "Bob Builder");
			TCallStatus state = TCallStatus.clsFailed;
			b.CallStatus += delegate(Call pCall, TCallStatus pStatus) { state = pStatus; };
			Protocol p = Connect(alice);
			string question = null;
			// The question box records its text and answers yes at once, so the call is accepted
			// without any user.
			MyMessageBox.QuestionBox = delegate(string pQuestion, VoidHandler pYes, VoidHandler pNo) { question = pQuestion; pYes(); };

			b.PlaceCall(alice, "", "", "");
			Assert.True(TestProgram.WaitFor(() => state == TCallStatus.clsInProgress));
			Assert.Equal("Incoming call from: Bob Builder. Accept?", question);
			Assert.Empty(m_messages);
		}

		[Fact]
		public void CallToAUserWhoIsOfflineSaysSoInTheChat()
		{
			string alice = NewHandle("alice"), bob = NewHandle("bob");
			Peer(bob, "").Client.Shutdown();
			Protocol p = Connect(alice, bob);

			// When Bob is offline, the failure arrives as the line "User is offline" in the chat
			// history.
			p.SendMessage(bob, "skype.call");
			Assert.True(TestProgram.WaitFor(() => m_form.Storage.GetHistory(bob, "Skype", DateTime.UtcNow).Exists(r => (string)r[2] == "User is offline")));
		}

		[Fact]
		public void ConnectWithoutTheNetworkAsksToLogInToSkype()
		{
			// The current skype.server value is saved and then replaced. The finally block
			// restores it, or deletes the value if none existed.
			string server;
			using (var key = Tools.UserAppDataRegistry)
			{
				server = (string)key.GetValue("skype.server");
				key.SetValue("skype.server", "127.0.0.1:1");
			}
			try
			{
				Protocol p = Start();
				p.Connect();
				Assert.True(TestProgram.WaitFor(() => m_messages.Count > 0));
				Assert.Equal(new[] { "To connect wiht Skype please login into skype network" }, m_messages);
				Assert.False(p.IsConnected());
			}
			finally
			{
				using (var key = Tools.UserAppDataRegistry)
					if (server != null)
						key.SetValue("skype.server", server);
					else
						key.DeleteValue("skype.server");
			}
		}
	}
}
