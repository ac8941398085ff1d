using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using csammisrun.OscarLib;
using ECommunicator.Forms;
using ECommunicator.PluginSDK;
using StandIns;
using Xunit;

namespace ECommunicator.Tests
{
	/// <summary>
	/// The AIM plugin as the program loads it, against the AIM stand-in server, with a second
	/// client (an OscarLib session) for the other side.
	/// </summary>
	public class AimTests : IDisposable
	{
		/// <summary>
		/// Filled under a lock by the replaced message box delegates; QuestionBox texts land here
		/// too.
		/// </summary>
		readonly List<string> m_shown = new List<string>();
		/// <summary>
		/// Every session made by Peer, so Dispose can log each one off.
		/// </summary>
		readonly List<Session> m_peers = new List<Session>();
		readonly string m_me = Name();
		MainForm m_form;
		IPluginProtocol m_aim;

		/// <summary>
		/// "u" plus the first 8 hex digits of a new GUID, for example "u3f2a9c1b", so tests do not
		/// share accounts.
		/// </summary>
		static string Name()
		{
			return "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
		}

		/// <summary>
		/// The program with the AIM plugin and these contacts, logging in as m_me.
		/// </summary>
		void Connect(string pPassword, params string[] pContacts)
		{
			new AimServer().Start();
			m_form = TestProgram.Start(TestProgram.NewProfile("pw", typeof(AimPlugin.Plugin).Assembly), "pw");
			// Message boxes no longer block the test, and QuestionBox always answers yes by
			// calling pYes.
			MyMessageBox.Show = delegate(string pText, string pCaption) { lock (m_shown) m_shown.Add(pText); };
			MyMessageBox.QuestionBox = delegate(string pText, VoidHandler pYes, VoidHandler pNo) { lock (m_shown) m_shown.Add(pText); pYes(); };
			foreach (string c in pContacts)
				m_form.PluginHost.AddContact(new Contact { UIN = c, Name = "Mr " + c, Protocol = "AIM" });
			m_aim = m_form.PluginHost.GetProtocol("AIM");
			m_aim.SaveAccountAndPassword(m_me, pPassword);
			m_aim.Connect();
			// The WaitFor result is ignored here; callers check State afterwards, because a failed
			// login must end as Disconnected, not Connected.
			TestProgram.WaitFor(() => m_aim.State() != ConnectState.Connecting);
		}

		/// <summary>
		/// The second client, logged in with these buddies.
		/// </summary>
		Session Peer(string pName, params string[] pBuddies)
		{
			new AimServer().Start();
			Session s = new Session(pName, "pw");
			bool done = false;
			s.LoginCompleted += delegate { done = true; };
			// Buddies are added only after LoginCompleted, and ActivateBuddyList comes after them.
			s.Logon("127.0.0.1", 15190);
			Assert.True(TestProgram.WaitFor(() => done));
			foreach (string b in pBuddies)
				s.AddBuddy(b, 0, b, "", "", "", "", false, "");
			s.ActivateBuddyList();
			m_peers.Add(s);
			return s;
		}

		public void Dispose()
		{
			foreach (Session s in m_peers)
				s.Logoff();
			// m_form stays null in tests that never start the program; m_aim is set right after
			// m_form wherever m_form is set.
			if (m_form != null)
			{
				m_aim.Disconnect();
				TestProgram.Close(m_form);
			}
			TestProgram.RemoveProfiles();
		}

		[Fact]
		public void BuddyPresenceAndMessagesBothWays()
		{
			string bob = Name();
			// Bob lists m_me as a buddy before the plugin logs in, so both sides see each other's
			// presence.
			Session peer = Peer(bob, m_me);
			List<string> got = new List<string>();
			peer.Messages.MessageReceived += delegate(object s, MessageReceivedEventArgs e) { got.Add(e.Message.ScreenName + ":" + e.Message.Message); };
			Connect("pw", bob);
			Assert.Equal(ConnectState.Connected, m_aim.State());
			Contact c = m_form.GetContact(bob, "AIM");
			Assert.True(TestProgram.WaitFor(() => c.Status == Status.Online));

			peer.Statuses.SetAwayMessage("at lunch");
			peer.SendStatusReport();
			Assert.True(TestProgram.WaitFor(() => c.Status == Status.Away && c.Desc == "at lunch"));

			m_aim.SendMessage(bob, "hi bob");
			Assert.True(TestProgram.WaitFor(() => got.Contains(m_me + ":hi bob")));
			peer.Messages.SendMessage(m_me, "<b>hello</b> there");
			// The bold tags are stripped, so the history holds "hello there" exactly once.
			Assert.True(TestProgram.WaitFor(() => m_form.Storage.SearchHistory("hello there").Count == 1));
			// The incoming message opens the chat window on bob.
			Assert.Equal(bob, TestProgram.Field<frmTabChat>(m_form, "m_chat").m_talker.UIN);

			peer.Logoff();
			Assert.True(TestProgram.WaitFor(() => c.Status == Status.Offline));
			Assert.Empty(m_shown);
		}

		[Fact]
		public void WrongPasswordFails()
		{
			// m_me first logs in once with "pw" and logs off, so the later login with "wrong"
			// fails.
			Peer(m_me).Logoff();
			Connect("wrong");
			Assert.Equal(ConnectState.Disconnected, m_aim.State());
			// The expected text has a space before the newline.
			Assert.Contains("Login failed \nReason: Wrong password", m_shown);
		}

		[Fact]
		public void ImportBringsTheServerBuddyListIntoANewProfile()
		{
			string dave = Name();
			Session old = Peer(m_me);
			bool stored = false;
			// The test waits until the peer receives the stored item, so the list is on the server
			// before logoff.
			old.BuddyItemReceived += delegate { stored = true; };
			old.AddMasterGroup("General");
			old.AddBuddy(dave, 0, "Dave", "", "", "", "", false, "");
			Assert.True(TestProgram.WaitFor(() => stored));
			old.Logoff();

			Connect("pw");
			m_aim.ImportUserlist();
			Contact c = m_form.GetContact(dave, "AIM");
			Assert.Equal("Dave", c.Name);
			// The server group name arrives in GroupColor.
			Assert.Equal("General", c.GroupColor);
			Assert.Contains("Contacts imported", m_shown);
		}

		/// <summary>
		/// Sends a file of pSize bytes to a peer that accepts it, and cancels it at the first
		/// progress when pCancel holds.
		/// </summary>
		Transfer SendFile(int pSize, bool pCancel, out string pSent, out string pReceived)
		{
			string bob = Name();
			Session peer = Peer(bob);
			Connect("pw", bob);
			// Both paths go back to the caller; the received copy is the temp name plus ".got".
			string file = pSent = Path.GetTempFileName(), dest = pReceived = file + ".got";
			byte[] data = new byte[pSize];
			// A fixed seed makes the content repeatable.
			new Random(1).NextBytes(data);
			File.WriteAllBytes(file, data);
			peer.FileTransferRequestReceived += delegate(Session s, UserInfo u, string ip, string name, uint size, string msg, Cookie key)
			{
				Assert.Equal((uint)pSize, size);
				s.AcceptFileTransfer(key, dest);
			};
			peer.FileTransferProgress += delegate(Session s, Cookie key, uint done, uint total)
			{
				if (pCancel)
					s.CancelFileTransfer(key);
			};
			m_aim.SendFile(m_form.GetContact(bob, "AIM"), file);
			// The transfer just started is taken as the last entry of the static list.
			return MainForm.m_transfers[MainForm.m_transfers.Count - 1];
		}

		[Fact]
		public void FileGoesWithProgressToCompletion()
		{
			string sent, received;
			Transfer t = SendFile(100000, false, out sent, out received);
			Assert.True(TestProgram.WaitFor(() => t.State == Transfer.TransferState.Completed));
			Assert.Equal(100, t.Progress);
			Assert.Equal(File.ReadAllBytes(sent), File.ReadAllBytes(received));
		}

		[Fact]
		public void FileCancelledByTheReceiverIsDenied()
		{
			string sent, received;
			// One million bytes, so the transfer is still running at the first progress event,
			// when the peer cancels.
			Transfer t = SendFile(1000000, true, out sent, out received);
			Assert.True(TestProgram.WaitFor(() => t.State == Transfer.TransferState.Denied));
			Assert.True(t.Progress < 100);
			Assert.True(new FileInfo(received).Length < 1000000);
		}

		[Fact]
		public void PicturesBothWays()
		{
			string bob = Name();
			Session peer = Peer(bob);
			Connect("pw", bob);
			using (Bitmap b = new Bitmap(30, 20))
			using (MemoryStream png = new MemoryStream())
			{
				using (Graphics g = Graphics.FromImage(b))
					g.Clear(Color.Red);
				b.Save(png, ImageFormat.Png);
				// The request raises a question box that is answered yes; the image data is sent
				// only after that box is recorded.
				peer.Send("DIMREQ", "dim1", m_me, "pictures");
				Assert.True(TestProgram.WaitFor(() => m_shown.Count == 1));
				peer.Send("DIM", "dim1", "", Convert.ToBase64String(png.ToArray()));
			}
			Assert.True(TestProgram.WaitFor(() => FindEditor() != null));
			Bitmap shown = TestProgram.Field<Bitmap>(FindEditor(), "m_bitmap");
			Assert.Equal(30, shown.Width);
			// The width of 30 and a red pixel at (5, 5) show the received PNG was decoded intact.
			Assert.Equal(Color.Red.ToArgb(), shown.GetPixel(5, 5).ToArgb());

			bool got = false;
			peer.FileTransferRequestReceived += delegate(Session s, UserInfo u, string ip, string name, uint size, string msg, Cookie key)
			{
				// Each offered file is accepted into a new temp file.
				s.AcceptFileTransfer(key, Path.GetTempFileName());
			};
			peer.FileTransferCompleted += delegate { got = true; };
			m_aim.SendPicture(m_form.GetContact(bob, "AIM"), shown);
			Assert.True(TestProgram.WaitFor(() => got));
			// Closes the editor so a later FindEditor call does not find it.
			FindEditor().Dispose();
		}

		/// <summary>
		/// Returns the first open image editor, or null when none is open.
		/// </summary>
		static frmImageEditor FindEditor()
		{
			foreach (Form f in Application.OpenForms)
				if (f is frmImageEditor)
					return (frmImageEditor)f;
			return null;
		}

		[Fact]
		public void ChatRoomWithInvitationAndMessagesBothWays()
		{
			string bob = Name();
			Session peer = Peer(bob);
			ChatRoom room = null;
			List<string> got = new List<string>();
			// The peer joins every room it is invited to.
			peer.ChatInvitationReceived += delegate(Session s, UserInfo u, string name, string msg, System.Text.Encoding e, string lang, Cookie key) { s.ChatRooms.JoinChatRoom(key); };
			peer.ChatRooms.ChatRoomJoined += delegate(object s, ChatRoom r)
			{
				r.MessageReceived += delegate(object o, MessageReceivedEventArgs e) { got.Add(e.Message.ScreenName + ":" + e.Message.Message); };
				room = r;
			};
			Connect("pw", bob);
			m_aim.StartMultiChat(new List<Contact> { m_form.GetContact(bob, "AIM") });
			frmTabChat window = null;
			// Waits for three things: the conference window, the peer's joined room and one
			// talker; window is assigned inside the lambda.
			Assert.True(TestProgram.WaitFor(() => (window = FindConference()) != null && room != null && window.m_talkers.Count == 1));
			Assert.Equal(bob, window.m_talkers[0].UIN);

			room.SendMessage("hello room");
			Assert.True(TestProgram.WaitFor(() => TestProgram.Field<Controls.ChatBox>(window, "chatBox1").Body().outerText.Contains("hello room")));
			m_aim.SendMultiMessage("hi all", window.m_talkers, window.m_multiTag);
			Assert.True(TestProgram.WaitFor(() => got.Contains(m_me + ":hi all")));
			room.LeaveRoom();
			// The peer leaving removes its talker from the window.
			Assert.True(TestProgram.WaitFor(() => window.m_talkers.Count == 0));
		}

		frmTabChat FindConference()
		{
			// Returns the first conference window owned by AIM, or null.
			foreach (frmTabChat f in TestProgram.Field<Dictionary<int, frmTabChat>>(m_form, "m_multiChats").Values)
				if (f.OwnerProtocol == "AIM")
					return f;
			return null;
		}

		[Fact]
		public void SearchByEmailFindsTheScreenNameAfterALaterLogin()
		{
			string bob = Name();
			Peer(bob);
			// Does not call Connect, because the search control is fetched before login; message
			// boxes are not redirected here.
			new AimServer().Start();
			m_form = TestProgram.Start(TestProgram.NewProfile("pw", typeof(AimPlugin.Plugin).Assembly), "pw");
			m_aim = m_form.PluginHost.GetProtocol("AIM");
			ISearchControl search = m_aim.GetSearchControl();
			m_aim.SaveAccountAndPassword(m_me, "pw");
			m_aim.Connect();
			Assert.True(TestProgram.WaitFor(() => m_aim.IsConnected()));

			List<object[]> rows = null;
			// The address is given in upper case, yet the result must be the lower-case screen
			// name bob.
			TestProgram.Field<TextBox>(search, "tbEmail").Text = bob.ToUpper() + "@aim.com";
			search.Search(delegate(List<object[]> pRows, object[] pParams) { rows = pRows; });
			Assert.True(TestProgram.WaitFor(() => rows != null));
			// Exactly one row, with the screen name in its first column.
			Assert.Equal(bob, (string)Assert.Single(rows)[0]);
		}
	}
}
