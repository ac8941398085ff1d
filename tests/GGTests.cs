using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ECommunicator.Controls;
using ECommunicator.Forms;
using ECommunicator.PluginSDK;
using GGPlugin;
using StandIns;
using Xunit;

namespace ECommunicator.Tests
{
	/// <summary>
	/// The GG plugin as the program loads it, against the stand-in GG server (reached through the
	/// HTTP proxy the appmsg request honours).
	/// </summary>
	public class GGTests : IDisposable
	{
		static bool s_serverStarted;
		/// <summary>
		/// Read when the instance is built and put back in Dispose, since constructor and Lookup
		/// replace the process-wide proxy.
		/// </summary>
		readonly IWebProxy m_oldProxy = WebRequest.DefaultWebProxy;
		readonly List<string> m_boxes = new List<string>();
		readonly List<GaduGadu> m_others = new List<GaduGadu>();
		readonly List<TcpListener> m_listeners = new List<TcpListener>();
		MainForm m_mf;

		public GGTests()
		{
			TestProgram.Init();
			if (!s_serverStarted)
			{
				string file = Path.GetTempFileName();
				// Two accounts: 2001 (pw1, nick ala) and 2002 (pw2, nick bob). The last field of
				// Ala's line is her server-side contact list, naming 2002 as Bob plus an x=y
				// entry. After import, exactly one contact is expected.
				File.WriteAllLines(file, new string[] { "2001;pw1;ala;Ala;Kowalska;Krakow;2002=Bob,x=y", "2002;pw2;bob;Bob;Nowak;Gdansk;" });
				new GgServer(file).Start();
				s_serverStarted = true;
			}
			// Set for every test, because Lookup in an earlier test may have pointed the proxy at
			// a listener that is now stopped.
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + GgServer.HttpPort);
		}

		public void Dispose()
		{
			foreach (GaduGadu gg in m_others)
			{
				// Reconnecting is switched off before disconnecting, so the client is not brought
				// back while the next test runs.
				gg.AutoReconnecting = false;
				gg.Disconnect();
			}
			foreach (TcpListener l in m_listeners)
				l.Stop();
			if (m_mf != null)
			{
				// The program's plugin is disconnected before its form is closed.
				m_mf.PluginHost.GetProtocol("GG").Disconnect();
				TestProgram.Close(m_mf);
			}
			WebRequest.DefaultWebProxy = m_oldProxy;
			// Profiles created by TestProgram.NewProfile are removed, so the next test starts with
			// a new one.
			TestProgram.RemoveProfiles();
		}

		/// <summary>
		/// The program with the GG plugin, its account set and connecting; message boxes are
		/// collected.
		/// </summary>
		IPluginProtocol Start(string pUin, string pPassword, params Contact[] pContacts)
		{
			m_mf = TestProgram.Start(TestProgram.NewProfile("pw", typeof(GGPlugin.Plugin).Assembly), "pw");
			// The lock is needed because boxes can be added from the plugin's threads while Box
			// reads the list under the same lock.
			MyMessageBox.Show = delegate(string pText, string pCaption) { lock (m_boxes) m_boxes.Add(pText); };
			foreach (Contact c in pContacts)
				m_mf.PluginHost.AddContact(c);
			IPluginProtocol gg = m_mf.PluginHost.GetProtocol("GG");
			gg.SaveAccountAndPassword(pUin, pPassword);
			// Connect only starts the login; callers wait on IsConnected or on a message box.
			gg.Connect();
			return gg;
		}

		bool Box(string pText)
		{
			lock (m_boxes)
				return m_boxes.Contains(pText);
		}

		/// <summary>
		/// A second GG client, the plugin's own, connected.
		/// </summary>
		GaduGadu Other(int pUin, string pPassword, List<string> pReceived)
		{
			// Client also registers the instance in m_others, so Dispose disconnects it even if
			// the test fails.
			GaduGadu gg = Client(pUin, pPassword, pReceived);
			gg.Connect();
			Assert.True(TestProgram.WaitFor(() => gg.isConnected));
			return gg;
		}

		GaduGadu Client(int pUin, string pPassword, List<string> pReceived)
		{
			GaduGadu gg = new GaduGadu();
			gg.GGUin = pUin;
			gg.GGPassword = pPassword;
			// Empty handlers for the events the tests do not check.
			gg.OnConnected += delegate { };
			gg.OnDisconnected += delegate { };
			gg.OnContactChange += delegate { };
			// Each message is stored as "from:text", e.g. "2001:hello Bob". The lock is there
			// because the list is filled on the client's thread and read in WaitFor predicates.
			gg.OnChatMessage += delegate(string pFrom, string pProtocol, string pMessage, DateTime pTime) { lock (pReceived) pReceived.Add(pFrom + ":" + pMessage); };
			m_others.Add(gg);
			return gg;
		}

		/// <summary>
		/// A listener of the test's own on a free port; its connections go to pServe one by one.
		/// </summary>
		int Listen(Action<Socket> pServe)
		{
			// Port 0 makes the system pick a free port, read back from LocalEndpoint on return.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			m_listeners.Add(l);
			Thread t = new Thread(delegate()
			{
				try
				{
					// Connections are served one at a time on this thread. Stop in Dispose makes
					// AcceptSocket throw, and the empty catch ends the loop.
					while (true)
						pServe(l.AcceptSocket());
				}
				catch (Exception)
				{
				}
			});
			// Background, so a listener still blocked in AcceptSocket does not keep the test
			// process alive.
			t.IsBackground = true;
			t.Start();
			return ((IPEndPoint)l.LocalEndpoint).Port;
		}

		/// <summary>
		/// GG's server lookup answered by the test instead of the stand-in, each time with pReply's text.
		/// </summary>
		void Lookup(Func<string> pReply)
		{
			int port = Listen(delegate(Socket s)
			{
				using (NetworkStream ns = new NetworkStream(s, true))
				{
					StreamReader r = new StreamReader(ns, Encoding.ASCII);
					// Reads request lines until the empty line that ends the HTTP headers. Any
					// request body is ignored.
					while (!string.IsNullOrEmpty(r.ReadLine()))
					{
					}
					// pReply runs once per request, so tests can count lookups or block the
					// answer.
					string body = pReply();
					// Content-Length is body.Length, which equals the byte count because the reply
					// is ASCII.
					byte[] b = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
					ns.Write(b, 0, b.Length);
				}
			});
			// Every HTTP request now goes through this listener as its proxy, so the plugin's
			// lookup gets pReply's answer.
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
		}

		[Fact]
		public void PresenceAndMessagesBothWaysThroughTheChatWindowAreKeptInHistory()
		{
			IPluginProtocol gg = Start("2001", "pw1", new Contact { Name = "Bob", UIN = "2002", Protocol = "GG" });
			Assert.True(TestProgram.WaitFor(gg.IsConnected));
			Assert.Equal(Status.Online, gg.GetMyStatus());

			List<string> received = new List<string>();
			GaduGadu bob = Other(2002, "pw2", received);
			// The description is set before the contact is checked, so status and description must
			// arrive together.
			bob.SetDescription("at home");
			Contact contact = m_mf.GetContact("2002", "GG");
			Assert.True(TestProgram.WaitFor(() => contact.Status == Status.Online && contact.Desc == "at home"));

			m_mf.PluginHost.OpenChatWindow("2002", "GG");
			frmTabChat chat = null;
			// The assignment inside the predicate keeps the chat window for the lines below. The
			// loop waits until the window exists and its m_queueEmpty flag is set.
			Assert.True(TestProgram.WaitFor(() => (chat = TestProgram.Field<frmTabChat>(m_mf, "m_chat")) != null && TestProgram.Field<bool>(chat, "m_queueEmpty")));
			TestProgram.Field<TextBox>(chat, "tbSendBox").Text = "hello Bob";
			// The private KeyDown handler is invoked with Enter, which sends the text typed into
			// tbSendBox.
			typeof(frmTabChat).GetMethod("tbSendBox_KeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(chat, new object[] { null, new KeyEventArgs(Keys.Enter) });
			Assert.True(TestProgram.WaitFor(() => { lock (received) return received.Contains("2001:hello Bob"); }));

			bob.SendMessage(2001, "hi Ala");
			// The incoming message must show in the chat window's browser document, with the
			// window visible.
			Assert.True(TestProgram.WaitFor(() => chat.Visible && TestProgram.Field<csExWB.cEXWB>(TestProgram.Field<ChatBox>(chat, "chatBox1"), "WB").DocumentSource.Contains("hi Ala")));
			Assert.Single(m_mf.Storage.SearchHistory("hello Bob"));
			// The history row whose column 2 is "hi Ala"; its column 0 must be false for a message
			// that came in.
			object[] row = m_mf.Storage.GetHistory("2002", "GG", DateTime.UtcNow).Find(r => (string)r[2] == "hi Ala");
			Assert.False((bool)row[0]);

			bob.AutoReconnecting = false;
			bob.Disconnect();
			Assert.True(TestProgram.WaitFor(() => contact.Status == Status.Offline));
		}

		[Fact]
		public void ImportAddsTheServersListToTheContacts()
		{
			IPluginProtocol gg = Start("2001", "pw1");
			Assert.True(TestProgram.WaitFor(gg.IsConnected));
			gg.ImportUserlist();
			Assert.True(TestProgram.WaitFor(() => Box("Import done")));
			// Pumps pending window messages so the imported contacts are in the list before it is
			// read.
			TestProgram.Pump();
			Assert.Equal("Bob", m_mf.GetContact("2002", "GG").Name);
			// Only 2002 becomes a contact; the x=y entry from the server file adds none.
			Assert.Single(m_mf.m_contacts);
		}

		[Fact]
		public void SearchWindowFindsAUinAndAddsItAsAContact()
		{
			IPluginProtocol gg = Start("2001", "pw1");
			Assert.True(TestProgram.WaitFor(gg.IsConnected));
			m_mf.SearchByUin("2002", "GG");
			frmSearch search = TestProgram.Field<frmSearch>(m_mf, "m_search");
			PageListbox results = TestProgram.Field<PageListbox>(search, "lvResults");
			// The list's own item store, read live by the WaitFor below. The row starts with the
			// UIN and the nick from the server file.
			List<string> rows = TestProgram.Field<List<string>>(results, "m_items");
			Assert.True(TestProgram.WaitFor(() => rows.Count == 1 && rows[0].StartsWith("2002\tbob\t")));

			TestProgram.Field<ListBox>(results, "m_list").SelectedIndex = 0;
			typeof(frmSearch).GetMethod("addClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(search, null);
			UserAdd add = TestProgram.Field<UserAdd>(search, "m_userAdd");
			Assert.True(add.Visible);
			// Invokes UserAdd's private AddContact. The new contact takes the nick "bob", not the
			// "Bob" that the import would give.
			typeof(UserAdd).GetMethod("AddContact", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(add, null);
			TestProgram.Pump();
			Assert.Equal("bob", m_mf.GetContact("2002", "GG").Name);
		}

		[Fact]
		public void ConferenceMessagesFromTheSameParticipantsShareOneWindow()
		{
			IPluginProtocol gg = Start("2001", "pw1");
			Assert.True(TestProgram.WaitFor(gg.IsConnected));
			GaduGadu bob = Other(2002, "pw2", new List<string>());
			// The program's conference windows, read live after each message.
			Dictionary<int, frmTabChat> windows = TestProgram.Field<Dictionary<int, frmTabChat>>(m_mf, "m_multiChats");
			Func<frmTabChat, string> text = w => TestProgram.Field<csExWB.cEXWB>(TestProgram.Field<ChatBox>(w, "chatBox1"), "WB").DocumentSource;
			// Bob sends to 2001 and 2003, so the room is Bob, Ala and 2003.
			List<Contact> room = new List<Contact> { new Contact { UIN = "2001" }, new Contact { UIN = "2003" } };
			bob.SendMultiMessage("first line", room);
			bob.SendMultiMessage("second line", room);
			// Both messages to the same participants must land in a single window, the second one
			// included.
			Assert.True(TestProgram.WaitFor(() => windows.Count == 1 && text(new List<frmTabChat>(windows.Values)[0]).Contains("second line")));

			// A different third participant, 2004, must open a second window.
			bob.SendMultiMessage("another room", new List<Contact> { new Contact { UIN = "2001" }, new Contact { UIN = "2004" } });
			Assert.True(TestProgram.WaitFor(() => windows.Count == 2));
		}

		[Fact]
		public void AStatusChosenBeforeConnectingIsTheOneContactsSee()
		{
			// Bob is connected and has 2001 on his list before the program logs in, so he is told
			// the status it arrives with.
			GaduGadu bob = Other(2002, "pw2", new List<string>());
			Status seen = Status.Offline;
			bob.OnContactChange += delegate(string pUin, string pDesc, Status pStatus, string pProtocol) { if (pUin == "2001") seen = pStatus; };
			bob.AddUser(2001);
			m_mf = TestProgram.Start(TestProgram.NewProfile("pw", typeof(GGPlugin.Plugin).Assembly), "pw");
			IPluginProtocol gg = m_mf.PluginHost.GetProtocol("GG");
			gg.SaveAccountAndPassword("2001", "pw1");
			// The status is chosen while the plugin is still disconnected.
			gg.SetStatus(Status.Away);
			gg.Connect();
			Assert.True(TestProgram.WaitFor(gg.IsConnected));
			Assert.Equal(Status.Away, gg.GetMyStatus());
			Assert.True(TestProgram.WaitFor(() => seen == Status.Away));
		}

		[Fact]
		public void ASearchOnABrokenConnectionDropsIt()
		{
			Socket server = null;
			int port = Listen(delegate(Socket s)
			{
				// The accepted socket is kept so the test can tear the connection down itself. The
				// handler sends a fixed packet, waits for the client's answer, then sends a second
				// fixed packet.
				server = s;
				s.Send(new byte[] { 1, 0, 0, 0, 4, 0, 0, 0, 0, 0, 0, 0 });
				s.Receive(new byte[100]);
				s.Send(new byte[] { 3, 0, 0, 0, 0, 0, 0, 0 });
			});
			// The lookup answer points the client at this listener's port.
			Lookup(() => "0 0 127.0.0.1:" + port + " 127.0.0.1");
			GaduGadu gg = Other(2001, "pw1", new List<string>());
			// A zero linger makes Close reset the connection instead of closing it gracefully.
			server.LingerState = new LingerOption(true, 0);
			server.Close();
			// The search is sent on the reset connection, and the client must report itself
			// disconnected right after.
			gg.MakeSearch("FmNumber\02002\0");
			Assert.False(gg.isConnected);
		}

		[Fact]
		public void ALookupReplyWithoutAPortIsRetried()
		{
			int lookups = 0;
			// The reply has an address but no port; the counter rises with each request.
			Lookup(() => { lookups++; return "0 0 127.0.0.1 127.0.0.1"; });
			GaduGadu gg = Client(2001, "pw1", new List<string>());
			gg.AutoReconnecting = true;
			gg.Connect();
			// A second lookup shows the client retried after the unusable reply.
			Assert.True(TestProgram.WaitFor(() => lookups >= 2));
			Assert.False(gg.isConnected);
		}

		[Fact]
		public void DisconnectDuringTheServerLookupStaysDisconnected()
		{
			int accepted = 0, lookups = 0;
			// Counts connections the client opens to the server address it was given.
			int port = Listen(delegate(Socket s) { accepted++; });
			ManualResetEvent answer = new ManualResetEvent(false);
			// The lookup blocks on answer, so the test can disconnect while it is still pending.
			Lookup(() => { lookups++; answer.WaitOne(); return "0 0 127.0.0.1:" + port + " 127.0.0.1"; });
			GaduGadu gg = Client(2001, "pw1", new List<string>());
			gg.Connect();
			Assert.True(TestProgram.WaitFor(() => lookups == 1));
			gg.Disconnect();
			answer.Set();
			// For one second no connection may be opened, even though the released lookup names a
			// valid port.
			Assert.False(TestProgram.WaitFor(() => accepted > 0, 1000));
		}

		[Fact]
		public void WrongPasswordIsRefusedWithThePluginsMessage()
		{
			// The server rejects pw1's account with this password, and the plugin's own message is
			// expected.
			IPluginProtocol gg = Start("2001", "wrong");
			Assert.True(TestProgram.WaitFor(() => Box("Can't login to GG server")));
			Assert.False(gg.IsConnected());
			Assert.Equal(ConnectState.Disconnected, gg.State());
		}
	}
}
