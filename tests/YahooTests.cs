/*
 * Integration tests that run the program with the Yahoo plugin loaded against one shared
 * YahooServer. Most tests first set up the other side with raw YahooProtocolHandler clients, then
 * call Start and SignIn, and poll for the result with TestProgram.WaitFor. Start redirects message
 * boxes into m_boxes, which Shown searches, and answers every question yes on the form's thread.
 * Names get a random suffix, so tests that share the server never see each other's accounts or
 * buddy lists. Dispose closes the program only if Start ran, and it always removes the profiles.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ECommunicator.Controls;
using ECommunicator.Forms;
using ECommunicator.PluginSDK;
using StandIns;
using Xunit;
using YahooPlugin;

namespace ECommunicator.Tests
{
	/// <summary>
	/// The Yahoo plugin as the program loads it, against the stand-in server, with a second client
	/// of the same handler on the other side.
	/// </summary>
	public class YahooTests : IDisposable
	{
		/// <summary>
		/// The server is started on the first access to Value and is shared by every test in the
		/// class, because the field is static.
		/// </summary>
		static readonly Lazy<YahooServer> Server = new Lazy<YahooServer>(delegate
		{
			YahooServer s = new YahooServer();
			s.Start();
			return s;
		});
		/// <summary>
		/// Boxes can be shown from any thread, so both Add and Shown lock the list.
		/// </summary>
		readonly List<string> m_boxes = new List<string>();
		/// <summary>
		/// Each test instance gets fresh names, so buddies and offline messages on the shared
		/// server carry over from no earlier test.
		/// </summary>
		readonly string m_alice = Name("alice"), m_bob = Name("bob");
		MainForm m_form;
		IPluginProtocol m_yahoo;

		static string Name(string pWho)
		{
			// Six hex characters of a new GUID are appended, for example "alice" becomes
			// "alice3f9a1c", which is 11 characters.
			return pWho + Guid.NewGuid().ToString("N").Substring(0, 6);
		}

		/// <summary>
		/// The program with the Yahoo plugin and its account set; boxes are noted and questions
		/// answered yes.
		/// </summary>
		void Start(string pPass)
		{
			// The profile is created with password "pw" and the plugin assembly, and the program
			// is started with that same password.
			string profile = TestProgram.NewProfile("pw", typeof(Plugin).Assembly);
			m_form = TestProgram.Start(profile, "pw");
			// The hooks are installed once the form exists. Only the box text is kept, and the
			// caption is dropped.
			MyMessageBox.Show = delegate(string pText, string pCaption) { lock (m_boxes) m_boxes.Add(pText); };
			// The yes answer is queued onto the form's thread with BeginInvoke instead of running
			// inline. The no handler is never called.
			MyMessageBox.QuestionBox = delegate(string pQuestion, VoidHandler pYes, VoidHandler pNo) { m_form.BeginInvoke(pYes); };
			m_yahoo = m_form.PluginHost.GetProtocol("Yahoo");
			// The stored account is always alice's, and only the password varies, which lets the
			// wrong-password test begin with a bad one.
			m_yahoo.SaveAccountAndPassword(m_alice, pPass);
		}

		void SignIn()
		{
			m_yahoo.Connect();
			// Connect returns before the session is up, so the test polls IsConnected and fails if
			// the wait times out.
			Assert.True(TestProgram.WaitFor(() => m_yahoo.IsConnected()));
		}

		bool Shown(string pText)
		{
			// The result is WaitFor's result: false if no box with exactly this text appeared in
			// time.
			return TestProgram.WaitFor(delegate { lock (m_boxes) return m_boxes.Contains(pText); });
		}

		static YahooProtocolHandler Client(string pUser, string pPass)
		{
			// Reading Value makes sure the server is running before any handler connects. The
			// string itself is thrown away.
			Server.Value.ToString();
			YahooProtocolHandler h = new YahooProtocolHandler();
			bool connected = false;
			h.Connected += delegate { connected = true; };
			h.BeginConnection(pUser, pPass);
			Assert.True(TestProgram.WaitFor(() => connected));
			return h;
		}

		Contact Buddy()
		{
			// A fresh lookup by UIN and protocol on each call, so polling loops always see the
			// current status. It can be null before an import, which is why tests assert NotNull.
			return m_form.GetContact(m_bob, "Yahoo");
		}

		public void Dispose()
		{
			// m_form stays null in tests that only use raw handlers, and then only the profiles
			// are removed.
			if (m_form != null)
			{
				m_yahoo.Disconnect();
				TestProgram.Close(m_form);
			}
			TestProgram.RemoveProfiles();
		}

		[Fact]
		public void SignInImportsTheBuddyListWithTheBuddiesStatus()
		{
			YahooProtocolHandler bob = Client(m_bob, "b");
			// Bob sets his custom status first, so the status is already on the server when the
			// program signs in as alice.
			bob.SendChangeStatus(Enums.Status.Custom, "at lunch");
			YahooProtocolHandler alice = Client(m_alice, "a");
			bool added = false;
			alice.UserAddResult += delegate(Enums.Result pResult, string pWho) { added = pResult == Enums.Result.Ok; };
			// Alice's raw client adds bob to her server list, so he is there to import even though
			// the program's contact list does not yet have him.
			alice.SendAddBuddy(m_bob, "Friends", "", "", "");
			Assert.True(TestProgram.WaitFor(() => added));

			Start("a");
			SignIn();
			Assert.Equal(Status.Online, m_yahoo.GetMyStatus());
			m_yahoo.ImportUserlist();
			Assert.True(Shown("Contacts imported"));
			Assert.NotNull(Buddy());
			Assert.True(TestProgram.WaitFor(() => Buddy().Status == Status.Online && Buddy().Desc == "at lunch"));
		}

		[Fact]
		public void MessagesGoBothWaysAndAnOfflineOneWaitsForSignIn()
		{
			YahooProtocolHandler bob = Client(m_bob, "b");
			List<string> got = new List<string>();
			bob.MessageRecieved += delegate(string pWho, string pMessage, string pTime) { lock (got) got.Add(pWho + ": " + pMessage); };
			bool away = false;
			bob.ContactLoggedOff += delegate { away = true; };
			bool added = false;
			bob.UserAddResult += delegate { added = true; };
			// Alice's raw client only has to exist on the server as the target of bob's add. Its
			// handler is not kept.
			Client(m_alice, "a");
			// Bob adds alice so that he gets ContactLoggedOff when the program disconnects, which
			// proves she is offline before he sends.
			bob.SendAddBuddy(m_alice, "", "", "", "");
			Assert.True(TestProgram.WaitFor(() => added));
			Start("a");
			SignIn();
			m_yahoo.Disconnect();
			Assert.True(TestProgram.WaitFor(() => away));
			// This message is sent while alice is offline, so the server has to hold it until she
			// signs in again.
			bob.SendMessage(m_alice, "while you were out");

			SignIn();
			// A history count of 1 right after sign-in shows that the held message was delivered.
			// Column 2 of each history row is the message text.
			Assert.True(TestProgram.WaitFor(() => m_form.Storage.GetHistory(m_bob, "Yahoo", DateTime.UtcNow).Count == 1));
			bob.SendMessage(m_alice, "hello alice");
			Assert.True(TestProgram.WaitFor(() => m_form.Storage.GetHistory(m_bob, "Yahoo", DateTime.UtcNow).Count == 2));
			List<object[]> history = m_form.Storage.GetHistory(m_bob, "Yahoo", DateTime.UtcNow);
			Assert.Equal("while you were out", history[0][2]);
			Assert.Equal("hello alice", history[1][2]);
			// The incoming message must also have opened a chat tab for bob in the form's private
			// m_chat window.
			Assert.Contains(TestProgram.Field<frmTabChat>(m_form, "m_chat").m_talkers, c => c.UIN == m_bob);

			m_yahoo.SendMessage(m_bob, "hello bob");
			Assert.True(TestProgram.WaitFor(delegate { lock (got) return got.Contains(m_alice + ": hello bob"); }));
		}

		[Fact]
		public void AddedBuddyIsAskedForAuthorizationAndItsPresenceShown()
		{
			YahooProtocolHandler bob = Client(m_bob, "b");
			// Bob accepts every authorization request at once.
			bob.AuthorizationRequest += delegate(string pWho, string pMessage, ContactInfo pInfo) { bob.SendAuth(pWho, true, ""); };
			Start("a");
			SignIn();

			m_form.PluginHost.AddContact(new Contact { UIN = m_bob, Name = m_bob, Protocol = "Yahoo" });
			Assert.True(Shown(m_bob + " accepted your authorization request"));
			Assert.True(TestProgram.WaitFor(() => Buddy().Status == Status.Online));
			// BRB is expected to show as Away in the program's contact list.
			bob.SendChangeStatus(Enums.Status.BRB, "");
			Assert.True(TestProgram.WaitFor(() => Buddy().Status == Status.Away));
			bob.SendLogoff();
			Assert.True(TestProgram.WaitFor(() => Buddy().Status == Status.Offline));

			string nobody = Name("nobody");
			m_form.PluginHost.AddContact(new Contact { UIN = nobody, Name = nobody, Protocol = "Yahoo" });
			Assert.True(Shown("There is no such person on Yahoo"));
		}

		[Fact]
		public void ContactAddedBeforeSignInIsAddedOnTheServerAtSignIn()
		{
			YahooProtocolHandler bob = Client(m_bob, "b");
			string asker = null;
			bob.AuthorizationRequest += delegate(string pWho, string pMessage, ContactInfo pInfo) { asker = pWho; };
			Start("a");
			// A contact added before sign-in stays Offline. At sign-in the plugin sends the add
			// request, which reaches bob as an authorization request from alice.
			m_form.PluginHost.AddContact(new Contact { UIN = m_bob, Name = m_bob, Protocol = "Yahoo" });
			Assert.Equal(Status.Offline, Buddy().Status);

			SignIn();
			Assert.True(TestProgram.WaitFor(() => asker == m_alice));
			Assert.True(TestProgram.WaitFor(() => Buddy().Status == Status.Online));
		}

		/// <summary>
		/// An offline message as long as the sender's packet can carry: the server's packet, with
		/// the time added, is longer than one read of the socket (65536 bytes) and comes in two.
		/// </summary>
		[Fact]
		public void PacketLongerThanOneReadArrivesWhole()
		{
			YahooProtocolHandler bob = Client(m_bob, "b");
			bool added = false, away = false;
			bob.UserAddResult += delegate { added = true; };
			bob.ContactLoggedOff += delegate { away = true; };
			YahooProtocolHandler alice = Client(m_alice, "a");
			bob.SendAddBuddy(m_alice, "", "", "", "");
			Assert.True(TestProgram.WaitFor(() => added));
			// Alice logs off so that bob's long message is stored as an offline message.
			alice.SendLogoff();
			Assert.True(TestProgram.WaitFor(() => away));
			// With alice's 11-character name and bob's 9-character name, the text is 65487 − 20 =
			// 65467 characters.
			string text = new string('x', 65487 - m_alice.Length - m_bob.Length);
			bob.SendMessage(m_alice, text);

			string got = null;
			// A new handler signs alice in. Instead of waiting for Connected, the test waits for
			// the offline message and checks that it is byte-for-byte equal.
			alice = new YahooProtocolHandler();
			alice.MessageRecieved += delegate(string pWho, string pMessage, string pTime) { got = pMessage; };
			alice.BeginConnection(m_alice, "a");
			Assert.True(TestProgram.WaitFor(() => got != null));
			Assert.Equal(text, got);
		}

		/// <summary>
		/// Contacts added one after another: a contact of the host added at sign-in, then a buddy
		/// who asked for authorization and was added back; the import brings the buddy in.
		/// </summary>
		[Fact]
		public void BuddyAddedBackAfterAnotherAddIsImported()
		{
			string carol = Name("carol");
			// Carol's account is created on the server, then logged off, so the program can add
			// her.
			Client(carol, "c").SendLogoff();
			Start("a");
			m_form.PluginHost.AddContact(new Contact { UIN = carol, Name = carol, Protocol = "Yahoo" });
			SignIn();
			YahooProtocolHandler bob = Client(m_bob, "b");
			bob.AuthorizationRequest += delegate(string pWho, string pMessage, ContactInfo pInfo) { bob.SendAuth(pWho, true, ""); };
			// Bob's add reaches the program, whose question is answered yes. The program then asks
			// bob, and bob's handler accepts.
			bob.SendAddBuddy(m_alice, "", "", "", "");
			Assert.True(Shown(m_bob + " accepted your authorization request"));

			m_yahoo.ImportUserlist();
			Assert.True(Shown("Contacts imported"));
			Assert.NotNull(Buddy());
		}

		class Subscriber : Control
		{
			/// <summary>
			/// The number of UserAddResult calls this window has received.
			/// </summary>
			public int Calls;

			public void Count(Enums.Result pResult, string pWho)
			{
				Calls++;
			}
		}

		/// <summary>
		/// Two windows on one event of the handler: each is called once, on its own thread.
		/// </summary>
		[Fact]
		public void EachWindowOnAnEventIsCalledOnce()
		{
			using (Subscriber first = new Subscriber())
			using (Subscriber second = new Subscriber())
			{
				// Reading Handle forces each control to create its window handle before the
				// handler raises events to it.
				first.Handle.ToString();
				second.Handle.ToString();
				YahooProtocolHandler bob = Client(m_bob, "b");
				bob.UserAddResult += first.Count;
				bob.UserAddResult += second.Count;
				// Adding an unknown name is just a way to get a UserAddResult on the handler.
				bob.SendAddBuddy(Name("nobody"), "", "", "", "");
				Assert.True(TestProgram.WaitFor(() => second.Calls > 0));
				// Pumping pending messages lets any duplicate call arrive before the counts are
				// checked.
				TestProgram.Pump();
				Assert.Equal(1, first.Calls);
				Assert.Equal(1, second.Calls);
			}
		}

		/// <summary>
		/// Contact details where an empty field comes right before another one.
		/// </summary>
		[Fact]
		public void ContactDetailsKeepTheFieldAfterAnEmptyOne()
		{
			// fn is self-closing and e0 is empty, and each is followed directly by a field that
			// must still be read.
			ContactInfo info = new ContactInfo("<contact><yi>ann</yi><fn/><ln>Smith</ln><e0></e0><hp>123</hp></contact>");
			Assert.Equal("ann", info.YahooId);
			Assert.Equal("", info.FirstName);
			Assert.Equal("Smith", info.LastName);
			Assert.Equal("123", info.HomePhone);
		}

		[Fact]
		public void ConferenceCarriesMessagesBothWays()
		{
			YahooProtocolHandler bob = Client(m_bob, "b");
			string room = null;
			List<string> got = new List<string>();
			bob.ConferenceInvitation += delegate(string[] pUsers, string pRoom, string pInviter, string pMessage)
			{
				room = pRoom;
				// Bob joins every room he is invited to and records its name for sending.
				bob.SendJoinConference(pRoom, pInviter);
			};
			bob.ConferenceMessageRecieved += delegate(string pRoom, string pWho, string pMessage) { lock (got) got.Add(pWho + ": " + pMessage); };
			Start("a");
			SignIn();

			int id = m_yahoo.StartMultiChat(new List<Contact> { new Contact { UIN = m_bob, Name = m_bob, Protocol = "Yahoo" } });
			// The multi-chat window is taken by the id StartMultiChat returned, from the form's
			// private dictionary.
			frmTabChat window = TestProgram.Field<Dictionary<int, frmTabChat>>(m_form, "m_multiChats")[id];
			Assert.True(TestProgram.WaitFor(() => window.m_talkers.Exists(c => c.UIN == m_bob)));
			bob.SendConferenceMessage(new string[] { m_alice }, room, "hi all");
			// The message counts as shown once it appears in the chat box's browser document.
			Assert.True(TestProgram.WaitFor(() => TestProgram.Field<ChatBox>(window, "chatBox1").WB.DocumentSource.Contains("hi all")));

			m_yahoo.SendMultiMessage("hi bob", window.m_talkers, id);
			Assert.True(TestProgram.WaitFor(delegate { lock (got) return got.Contains(m_alice + ": hi bob"); }));
		}

		/// <summary>
		/// The password the wizard stored is wrong: the setup panel shows it, the refusal leaves
		/// the panel on Connect, and the password corrected there signs in.
		/// </summary>
		[Fact]
		public void WrongPasswordFailsAndIsCorrectedInTheSetupPanel()
		{
			// Alice's account is created on the server with the password "right".
			Client(m_alice, "right").SendLogoff();
			Start("wrong");
			Controls.MainGUI gui = TestProgram.Field<Controls.MainGUI>(m_form, "m_gui");
			// The setup panel type is loaded by name from the plugin assembly.
			gui.ChangeGUI(typeof(Plugin).Assembly.GetType("ECPlugin.SetupControl"), null);
			TextBox password = TestProgram.Field<TextBox>(gui.m_activeGui, "tbPassword");
			Button connect = TestProgram.Field<Button>(gui.m_activeGui, "btnConnect");
			Assert.Equal("wrong", password.Text);
			connect.PerformClick();
			Assert.True(Shown("Login error. Reason: Bad password"));
			Assert.Equal(ConnectState.Disconnected, m_yahoo.State());
			// After the refusal, the button must go back to an enabled Connect.
			Assert.True(TestProgram.WaitFor(() => connect.Text == "Connect" && connect.Enabled));

			password.Text = "right";
			// Save stores the corrected password before Connect is clicked again.
			TestProgram.Field<Button>(gui.m_activeGui, "btnSave").PerformClick();
			connect.PerformClick();
			Assert.True(TestProgram.WaitFor(() => m_yahoo.IsConnected() && connect.Text == "Disconnect"));
		}
	}
}
