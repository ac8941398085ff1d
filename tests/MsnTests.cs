using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Mail;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ECommunicator.Controls;
using ECommunicator.Forms;
using ECommunicator.PluginSDK;
using StandIns;
using XihSolutions.DotMSN;
using Xunit;
using Contact = ECommunicator.PluginSDK.Contact;

namespace ECommunicator.Tests
{
	/// <summary>
	/// The MSN plugin as the program loads it, against the stand-in server, with other accounts
	/// signed in through the DotMSN stand-in.
	/// </summary>
	public class MsnTests
	{
		/// <summary>
		/// Static initialisation starts the server once, before the first test, and it serves all
		/// tests.
		/// </summary>
		static readonly MsnServer s_server = StartServer();
		/// <summary>
		/// xUnit builds a new instance for each test, so each test starts with an empty list.
		/// </summary>
		readonly List<string> m_messages = new List<string>();

		static MsnServer StartServer()
		{
			MsnServer s = new MsnServer();
			s.Start();
			return s;
		}

		static string NewMail(string pName)
		{
			// Eight hex characters of a new GUID follow the name, so every call gives a new
			// account.
			return pName + Guid.NewGuid().ToString("N").Substring(0, 8) + "@msn.test";
		}

		/// <summary>
		/// Another MSN user, signed in and online; it answers invitations to talk.
		/// </summary>
		class Buddy
		{
			public readonly Messenger Msn = new Messenger();
			public readonly List<string> Heard = new List<string>();
			public readonly List<SBMessageHandler> Boards = new List<SBMessageHandler>();

			public Buddy(string pMail, string pPassword = "pw")
			{
				Msn.Credentials.Account = pMail;
				Msn.Credentials.Password = pPassword;
				// The buddy goes online as soon as it is signed in; the constructor waits for
				// that, so a returned buddy is already seen as online.
				Msn.Nameserver.SignedIn += delegate { Msn.Owner.Status = PresenceStatus.Online; };
				Msn.Nameserver.SBCreated += delegate(object sender, SBCreatedEventArgs e)
				{
					// Every switchboard is kept so a test can send on them later; each text
					// received is stored as "sender mail: text".
					Boards.Add(e.Switchboard);
					e.Switchboard.TextMessageReceived += delegate(object s, TextMessageEventArgs t) { Heard.Add(t.Sender.Mail + ": " + t.Message.Text); };
				};
				Msn.Connect();
				Assert.True(TestProgram.WaitFor(() => Msn.Owner.Status == PresenceStatus.Online));
			}

			public string Mail
			{
				get { return Msn.Owner.Mail; }
			}
		}

		/// <summary>
		/// Posts to the window's thread, as the program's own context does. Under Mono a
		/// WindowsFormsSynchronizationContext posts to the first thread that made a window in the
		/// process, which need not be this test's.
		/// </summary>
		class FormContext : SynchronizationContext
		{
			readonly Control m_form;

			public FormContext(Control pForm)
			{
				m_form = pForm;
			}

			/// <summary>
			/// Only Post is overridden; Send keeps the base behaviour of running the callback on
			/// the calling thread.
			/// </summary>
			public override void Post(SendOrPostCallback d, object state)
			{
				try
				{
					m_form.BeginInvoke(d, state);
				}
				catch (InvalidOperationException)
				{
					// The window is gone: the test is over.
				}
			}
		}

		MainForm Start()
		{
			MainForm mf = TestProgram.Start(TestProgram.NewProfile("pw", typeof(MsnPlugin.Plugin).Assembly), "pw");
			// Code on this thread that captures the current context from here on posts through the
			// form.
			SynchronizationContext.SetSynchronizationContext(new FormContext(mf));
			MyMessageBox.Show = delegate(string pText, string pCaption) { m_messages.Add(pText); };
			return mf;
		}

		/// <summary>
		/// Saves the account and clicks Connect on the plugin's setup panel.
		/// </summary>
		static IPluginProtocol SignIn(MainForm pForm, string pMail, string pPassword = "pw")
		{
			IPluginProtocol p = pForm.PluginHost.GetProtocol("Msn");
			p.SaveAccountAndPassword(pMail, pPassword);
			Controls.MainGUI gui = TestProgram.Field<Controls.MainGUI>(pForm, "m_gui");
			// Shows the plugin's setup panel by its type; the pump lets its controls be created
			// before the Connect button is looked up.
			gui.ChangeGUI(typeof(MsnPlugin.Plugin).Assembly.GetType("ECPlugin.SetupControl"), null);
			TestProgram.Pump();
			((Button)gui.m_activeGui.Controls["btnConnect"]).PerformClick();
			return p;
		}

		static bool Synchronized(IPluginProtocol pProtocol)
		{
			// Polls the protocol's private synchronized field until it is true or WaitFor gives
			// up.
			return TestProgram.WaitFor(() => TestProgram.Field<bool>(pProtocol, "synchronized"));
		}

		[Fact]
		public void SignsInImportsTheListSeesPresenceAndChatsBothWays()
		{
			MainForm mf = Start();
			string me = NewMail("me");
			Buddy bob = new Buddy(NewMail("bob"));
			// A session under our own address adds bob and disconnects, so the server holds a
			// contact list for the plugin to import.
			Buddy earlier = new Buddy(me);
			earlier.Msn.Nameserver.AddNewContact(bob.Mail);
			TestProgram.WaitFor(() => new List<XihSolutions.DotMSN.Contact>(earlier.Msn.ContactList.Forward).Count == 1);
			earlier.Msn.Disconnect();

			IPluginProtocol p = SignIn(mf, me);
			try
			{
				Assert.True(Synchronized(p));
				Assert.Equal(ConnectState.Connected, p.State());
				Assert.Equal(Status.Online, p.GetMyStatus());
				Controls.MainGUI gui = TestProgram.Field<Controls.MainGUI>(mf, "m_gui");
				((Button)gui.m_activeGui.Controls["btnImport"]).PerformClick();
				Assert.True(TestProgram.WaitFor(() => mf.GetContact(bob.Mail, "Msn") != null));
				Assert.Contains("Contacts imported", m_messages);
				Assert.Equal(Status.Online, mf.GetContact(bob.Mail, "Msn").Status);

				// Someone who adds us is asked about; yes puts them on the list.
				string asked = null;
				// Answers yes at once and keeps the question, so the test can check it named the
				// new contact.
				MyMessageBox.QuestionBox = delegate(string pQuestion, VoidHandler pYes, VoidHandler pNo) { asked = pQuestion; pYes(); };
				Buddy carol = new Buddy(NewMail("carol"));
				carol.Msn.Nameserver.AddNewContact(me);
				Assert.True(TestProgram.WaitFor(() => mf.GetContact(carol.Mail, "Msn") != null));
				Assert.Contains(carol.Mail, asked);

				// With no conversation yet, a second message waits with the first for the answer
				// to the invitation.
				p.SendMessage(carol.Mail, "hello carol");
				p.SendMessage(carol.Mail, "are you there");
				// Both messages arrive in the order sent, even though no conversation existed when
				// the first was sent.
				Assert.True(TestProgram.WaitFor(() => carol.Heard.Count == 2));
				Assert.Equal(new[] { me + ": hello carol", me + ": are you there" }, carol.Heard);
				carol.Msn.Disconnect();

				bob.Msn.Owner.Status = PresenceStatus.Busy;
				// Busy on the MSN side shows as Away in the program.
				Assert.True(TestProgram.WaitFor(() => mf.GetContact(bob.Mail, "Msn").Status == Status.Away));

				Conversation talk = bob.Msn.CreateConversation();
				talk.Switchboard.ContactJoined += delegate { talk.Switchboard.SendTextMessage(new TextMessage("hello from bob")); };
				talk.Invite(me);
				// Bob opens the conversation and sends once we join; the message reaching history
				// shows it was received, and the chat window's talker is bob.
				Assert.True(TestProgram.WaitFor(() => mf.Storage.SearchHistory("hello from bob").Count == 1));
				frmTabChat chat = TestProgram.Field<frmTabChat>(mf, "m_chat");
				Assert.Equal(bob.Mail, chat.m_talker.UIN);

				p.SendMessage(bob.Mail, "hello bob");
				p.SendMessage(bob.Mail, "and again");
				// With bob's conversation now open, both replies still arrive in order.
				Assert.True(TestProgram.WaitFor(() => bob.Heard.Count == 2));
				Assert.Equal(new[] { me + ": hello bob", me + ": and again" }, bob.Heard);

				bob.Msn.Disconnect();
				Assert.True(TestProgram.WaitFor(() => mf.GetContact(bob.Mail, "Msn").Status == Status.Offline));
			}
			finally
			{
				p.Disconnect();
				TestProgram.Close(mf);
			}
		}

		[Fact]
		public void ConferenceOfThreeCarriesMessagesEveryWay()
		{
			MainForm mf = Start();
			string me = NewMail("me");
			Buddy bob = new Buddy(NewMail("bob")), carol = new Buddy(NewMail("carol"));
			IPluginProtocol p = SignIn(mf, me);
			try
			{
				Assert.True(Synchronized(p));
				// The returned id keys the form's m_multiChats; one window is made for both
				// buddies.
				int id = p.StartMultiChat(new List<Contact> { new Contact { UIN = bob.Mail, Protocol = "Msn" }, new Contact { UIN = carol.Mail, Protocol = "Msn" } });
				frmTabChat window = TestProgram.Field<Dictionary<int, frmTabChat>>(mf, "m_multiChats")[id];
				Assert.True(TestProgram.WaitFor(() => window.m_talkers.Exists(c => c.UIN == bob.Mail) && window.m_talkers.Exists(c => c.UIN == carol.Mail)));
				Assert.Equal(1, TestProgram.Field<Dictionary<int, frmTabChat>>(mf, "m_multiChats").Count);

				// No contact list is passed, only the window id.
				p.SendMultiMessage("hello both", null, id);
				Assert.True(TestProgram.WaitFor(() => bob.Heard.Count == 1 && carol.Heard.Count == 1));
				Assert.Equal(me + ": hello both", carol.Heard[0]);

				foreach (SBMessageHandler sb in bob.Boards)
					sb.SendTextMessage(new TextMessage("hi all"));
				Assert.True(TestProgram.WaitFor(() => carol.Heard.Count == 2));
				Assert.Equal(bob.Mail + ": hi all", carol.Heard[1]);
				ChatBox box = TestProgram.Field<ChatBox>(window, "chatBox1");
				Assert.True(TestProgram.WaitFor(() => box.Body().outerText.Contains("hi all")));

				carol.Msn.Disconnect();
				// A member who disconnects is dropped from the window's talkers.
				Assert.True(TestProgram.WaitFor(() => !window.m_talkers.Exists(c => c.UIN == carol.Mail)));
			}
			finally
			{
				p.Disconnect();
				TestProgram.Close(mf);
			}
		}

		[Fact]
		public void SentFileIsAcceptedAndAnOfferedFileIsSaved()
		{
			MainForm mf = Start();
			string me = NewMail("me");
			Buddy bob = new Buddy(NewMail("bob"));
			IPluginProtocol p = SignIn(mf, me);
			string folder = Path.Combine(Path.GetTempPath(), "msn" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try
			{
				Assert.True(Synchronized(p));
				byte[] data = new byte[100000];
				// A fixed seed gives the same 100000 bytes on every run.
				new Random(7).NextBytes(data);
				File.WriteAllBytes(Path.Combine(folder, "photo.dat"), data);
				MemoryStream got = new MemoryStream();
				bool finished = false;
				bob.Msn.TransferInvitationReceived += delegate(object s, XihSolutions.DotMSN.DataTransfer.MSNSLPInvitationEventArgs e)
				{
					e.TransferSession.DataStream = got;
					e.TransferSession.TransferFinished += delegate { finished = true; };
					// Only the expected file name is accepted, so a wrong name leaves the transfer
					// unaccepted and the wait fails.
					e.Accept = e.Filename == "photo.dat";
				};
				p.SendFile(new Contact { UIN = bob.Mail, Protocol = "Msn" }, Path.Combine(folder, "photo.dat"));
				Assert.True(TestProgram.WaitFor(() => finished && MainForm.m_transfers[0].State == Transfer.TransferState.Completed));
				Assert.Equal(data, got.ToArray());

				// Bob offers a file; the user accepts it and picks where it goes.
				Transfer offer = null;
				string offered = null;
				// Replaces the program's transfer prompt: it accepts at once and saves to
				// saved.txt, recording side, sender and file name.
				mf.PluginHost.AddTransfer = delegate(ObjectHandler pCancel, object pTag, Transfer.TransferSide pSide, string pUin, string pFile, TransferHandler pAccept, TransferHandler pReject, string pProtocol)
				{
					offered = pSide + " " + pUin + " " + pFile;
					offer = new Transfer { Side = pSide, Uin = pUin, Filename = Path.Combine(folder, "saved.txt"), Protocol = pProtocol };
					pAccept(offer);
				};
				// Bob offers the first 5000 bytes as notes.txt.
				bob.Msn.GetMSNSLPHandler(me).SendInvitation(bob.Mail, me, "notes.txt", new MemoryStream(data, 0, 5000)).StartDataTransfer(true);
				Assert.True(TestProgram.WaitFor(() => offer != null && offer.State == Transfer.TransferState.Completed));
				// The side is shown through its enum name, giving "Receiving" followed by the
				// sender and file name.
				Assert.Equal("Receiving " + bob.Mail + " notes.txt", offered);
				Assert.Equal(5000, File.ReadAllBytes(Path.Combine(folder, "saved.txt")).Length);
			}
			finally
			{
				p.Disconnect();
				bob.Msn.Disconnect();
				TestProgram.Close(mf);
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void PictureFromTheImageEditorReachesTheOtherClient()
		{
			MainForm mf = Start();
			Buddy bob = new Buddy(NewMail("bob"));
			IPluginProtocol p = SignIn(mf, NewMail("me"));
			MemoryStream got = new MemoryStream();
			bool finished = false;
			bob.Msn.TransferInvitationReceived += delegate(object s, XihSolutions.DotMSN.DataTransfer.MSNSLPInvitationEventArgs e)
			{
				e.TransferSession.DataStream = got;
				e.TransferSession.TransferFinished += delegate { finished = true; };
				e.Accept = true;
			};
			try
			{
				Assert.True(Synchronized(p));
				frmImageEditor editor = new frmImageEditor(new Contact { UIN = bob.Mail, Protocol = "Msn" }, p);
				Bitmap drawn = new Bitmap(40, 30);
				using (Graphics g = Graphics.FromImage(drawn))
					g.Clear(Color.Red);
				editor.SetupBitmap(drawn);
				// Invokes the editor's private send handler as a click would.
				typeof(frmImageEditor).GetMethod("SendClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, null);
				Assert.True(TestProgram.WaitFor(() => finished));
				editor.Dispose();
				Bitmap picture = new Bitmap(new MemoryStream(got.ToArray()));
				Assert.Equal(new Size(40, 30), picture.Size);
				// The received bytes decode to a picture of the drawn size, red at its centre.
				Assert.Equal(Color.Red.ToArgb(), picture.GetPixel(20, 15).ToArgb());
			}
			finally
			{
				p.Disconnect();
				bob.Msn.Disconnect();
				TestProgram.Close(mf);
			}
		}

		[Fact]
		public void AWrongPasswordOrNoServerLeavesTheAccountDisconnected()
		{
			MainForm mf = Start();
			string me = NewMail("me");
			// Signing in once with "right" sets that password on the server before the plugin
			// tries "wrong".
			new Buddy(me, "right").Msn.Disconnect();
			IPluginProtocol p = SignIn(mf, me, "wrong");
			try
			{
				Assert.True(TestProgram.WaitFor(() => m_messages.Count == 1));
				Assert.Contains("wrong account or password", m_messages[0]);
				Assert.Equal(ConnectState.Disconnected, p.State());
				Button connect = (Button)TestProgram.Field<Controls.MainGUI>(mf, "m_gui").m_activeGui.Controls["btnConnect"];
				// After the failure the button returns to Connect and is enabled again.
				Assert.True(TestProgram.WaitFor(() => connect.Text == "Connect" && connect.Enabled));
				Assert.Equal(Status.Offline, p.GetMyStatus());

				using (var key = Tools.UserAppDataRegistry)
					key.SetValue("msn.server", "127.0.0.1:11869");
				p.SaveAccountAndPassword(me, "right");
				p.Connect();
				// Against the other port the failure is reported before Connect returns, so the
				// count is checked without waiting.
				Assert.Equal(2, m_messages.Count);
				Assert.Equal(ConnectState.Disconnected, p.State());

				using (var key = Tools.UserAppDataRegistry)
					key.SetValue("msn.server", "127.0.0.1:11863");
				p.Connect();
				Assert.True(Synchronized(p));
			}
			finally
			{
				p.Disconnect();
				TestProgram.Close(mf);
			}
		}

		[Fact]
		public void NewMailShowsAPopup()
		{
			MainForm mf = Start();
			string me = NewMail("me");
			IPluginProtocol p = SignIn(mf, me);
			try
			{
				Assert.True(Synchronized(p));
				new SmtpClient("127.0.0.1", 11865).Send("Alice <alice@msn.test>", me, "Lunch today?", "At noon.");
				Assert.True(TestProgram.WaitFor(() => Popup() != null && Popup().Visible));
				Assert.Contains("Alice <alice@msn.test>", Popup().Controls[0].Text);
				Assert.Contains("Lunch today?", Popup().Controls[0].Text);
			}
			finally
			{
				p.Disconnect();
				// The popup is closed before the program, so it is not left open for later tests.
				if (Popup() != null)
					Popup().Close();
				TestProgram.Close(mf);
			}
		}

		/// <summary>
		/// Returns the first open popup window, or null when none is open.
		/// </summary>
		static Form Popup()
		{
			foreach (Form f in Application.OpenForms)
				if (f is PopupWindow.PopupForm)
					return f;
			return null;
		}
	}
}
