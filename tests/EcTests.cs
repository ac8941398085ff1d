using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using ECommunicator.Forms;
using ECommunicator.PluginSDK;
using ECPlugin;
using StandIns;
using Xunit;

namespace ECommunicator.Tests
{
	/// <summary>
	/// Two EC clients through the stand-in server: the plugin as the program loads it, and a bare
	/// ElveNexChatPlugin on the other side.
	/// </summary>
	public class EcTests
	{
		/// <summary>
		/// Filled by the MyMessageBox.Show hooks set in Start and WrongPasswordIsRefused. It is a
		/// concurrent queue, so the hook can enqueue while WaitFor predicates and Assert.Contains
		/// read it, without a lock.
		/// </summary>
		private readonly ConcurrentQueue<string> m_boxes = new ConcurrentQueue<string>();

		/// <summary>
		/// A connected client whose events all have a handler; pSetup adds the test's own.
		/// </summary>
		private static ElveNexChatPlugin Client(string pAccount, string pPassword, Action<ElveNexChatPlugin> pSetup = null)
		{
			ElveNexChatPlugin c = new ElveNexChatPlugin { Account = pAccount, Password = pPassword };
			foreach (EventInfo e in typeof(ElveNexChatPlugin).GetEvents())
			{
				// For each event, builds a lambda from the delegate's own Invoke parameter types
				// with an empty body. For example, a handler taking (string, int) gets (a, b) => {
				// }. Every event then has a no-op subscriber before pSetup adds the test's real
				// handlers.
				ParameterExpression[] ps = Array.ConvertAll(e.EventHandlerType.GetMethod("Invoke").GetParameters(), p => Expression.Parameter(p.ParameterType));
				e.AddEventHandler(c, Expression.Lambda(e.EventHandlerType, Expression.Empty(), ps).Compile());
			}
			// The test's handlers are attached before Connect, so events raised while connecting
			// already reach them.
			if (pSetup != null)
				pSetup(c);
			c.Connect();
			// WaitFor returns false if the condition does not become true in time, which fails the
			// test here instead of returning a client that is still connecting.
			Assert.True(TestProgram.WaitFor(() => c.isConnected));
			return c;
		}

		private static string Name()
		{
			// "u" plus the first 8 hex digits of a new GUID, e.g. "u3f2a9c1b". This keeps accounts
			// created by different tests apart on the shared server.
			return "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
		}

		/// <summary>
		/// The program with the plugin, its account set and connected, the other client a contact.
		/// </summary>
		private MainForm Start(ElveNexChatPlugin pOther, out IPluginProtocol pEc)
		{
			new EcServer().Start();
			MainForm mf = TestProgram.Start(TestProgram.NewProfile("pw", typeof(Protocol).Assembly), "pw");
			// Boxes are collected instead of shown, so the import's "Import done" can be asserted
			// later.
			MyMessageBox.Show = (t, c) => m_boxes.Enqueue(t);
			pEc = mf.PluginHost.GetProtocol("EC");
			pEc.SaveAccountAndPassword(Name() + "@mail.example", "secret");
			// With no other client there is no contact to add.
			if (pOther != null)
				mf.PluginHost.AddContact(new Contact { UIN = pOther.getUID(), Name = "Bob", Protocol = "EC" });
			// Pumps the message loop so the added contact is in place before the plugin connects
			// and asks for presences.
			TestProgram.Pump();
			pEc.Connect();
			// Copied into a local because an out parameter cannot be captured by a lambda.
			IPluginProtocol ec = pEc;
			Assert.True(TestProgram.WaitFor(() => ec.IsConnected()));
			return mf;
		}

		private static void Stop(MainForm pForm, IPluginProtocol pEc, ElveNexChatPlugin pOther)
		{
			// The program's plugin disconnects first, then the other client, and only then is the
			// form closed.
			pEc.Disconnect();
			pOther.Disconnect();
			TestProgram.Close(pForm);
		}

		[Fact]
		public void LoginPresenceMessagesSearchAndImport()
		{
			new EcServer().Start();
			ConcurrentQueue<string> got = new ConcurrentQueue<string>();
			string bobName = Name();
			ElveNexChatPlugin bob = Client(bobName, "pw2", c => c.OnChatMessage += (u, p, m, t) => got.Enqueue(u + ":" + m));
			IPluginProtocol ec;
			MainForm mf = Start(bob, out ec);
			// me is the program's own UID, read through the plugin's ec client; uin is Bob's.
			string me = ((Protocol)ec).ec.getUID(), uin = bob.getUID();
			try
			{
				Assert.True(TestProgram.WaitFor(() => mf.GetContact(uin, "EC").Status == Status.Online));
				bob.SetStatus(PresenceStatuses.away);
				Assert.True(TestProgram.WaitFor(() => mf.GetContact(uin, "EC").Status == Status.Away));

				ec.SendMessage(uin, "hi bob");
				Assert.True(TestProgram.WaitFor(() => got.Contains(me + ":hi bob")));
				// Bob's client takes the recipient as a number, so the program's UID string is
				// parsed; a non-numeric UID would throw here.
				bob.SendMessage(int.Parse(me), "hi alice");
				// The incoming message must be stored exactly once; column 0 of its history row is
				// the sender's UIN.
				Assert.True(TestProgram.WaitFor(() => mf.Storage.SearchHistory("hi alice").Count == 1));
				Assert.Equal(uin, mf.Storage.SearchHistory("hi alice")[0][0]);

				mf.SearchByUin(uin, "EC");
				frmSearch search = TestProgram.Field<frmSearch>(mf, "m_search");
				Controls.PageListbox results = TestProgram.Field<Controls.PageListbox>(search, "lvResults");
				// A search result row is UIN, nickname and status text, each followed by a tab.
				// Away is expected because Bob set it at the start of the test.
				Assert.True(TestProgram.WaitFor(() => results.IndexOf(uin + "\t" + bobName + "\t" + Protocol.StatusText(PresenceStatuses.away) + "\t") >= 0));
				search.Dispose();

				((Protocol)ec).ExportUserlist();
				mf.PluginHost.RemoveContact(mf.GetContact(uin, "EC"));
				TestProgram.Pump();
				Assert.Null(mf.GetContact(uin, "EC"));
				ec.ImportUserlist();
				Assert.True(TestProgram.WaitFor(() => mf.GetContact(uin, "EC") != null));
				Assert.Equal("Bob", mf.GetContact(uin, "EC").Name);
				Assert.Contains("Import done", m_boxes);
				// The re-imported contact must pick up Bob's current presence again, not start as
				// offline.
				Assert.True(TestProgram.WaitFor(() => mf.GetContact(uin, "EC").Status == Status.Away));

				bob.Disconnect();
				Assert.True(TestProgram.WaitFor(() => mf.GetContact(uin, "EC").Status == Status.Offline));
			}
			finally
			{
				Stop(mf, ec, bob);
			}
		}

		[Fact]
		public void PictureAndFilesReachTheOtherClient()
		{
			new EcServer().Start();
			// Directory where Bob's client stores the files it accepts.
			string dir = Path.Combine(Path.GetTempPath(), Name());
			Directory.CreateDirectory(dir);
			Bitmap picture = null;
			bool received = false;
			// Declared before Client so the handlers can call back into Bob's own client; they
			// only use it once images or files arrive.
			ElveNexChatPlugin bob = null;
			bob = Client(Name(), "pw2", c =>
			{
				// Every picture offer is accepted with true.
				c.OnRecvImageStart += (u, t) => bob.ReceiveImage(u, t, true);
				c.OnRecvImageEnd += (t, b, u) => picture = b;
				c.OnFileRecvEnd += id => received = true;
				// An offer is answered on another thread, as the program answers it from its window.
				c.OnFileRecvStart += (u, id, name, size) => ThreadPool.QueueUserWorkItem(s => bob.ReceiveFile(u, id, name == "yes.txt", Path.Combine(dir, name), size));
			});
			IPluginProtocol ec;
			MainForm mf = Start(bob, out ec);
			try
			{
				Contact contact = mf.GetContact(bob.getUID(), "EC");
				// Offers whose size is no number, and a picture begun twice, are passed over.
				int me = int.Parse(((Protocol)ec).ec.getUID());
				// Each packet is serialized with SToolkit.Converts.ObjectToByte and written
				// straight to Bob's socket, addressed to the program's UID. The picture and file
				// sent afterwards must still arrive.
				foreach (Packet p in new[] { new Packet { id = 22, to = me, buf = "big", time = 1 }, new Packet { id = 22, to = me, buf = "5", time = 2 },
					new Packet { id = 22, to = me, buf = "5", time = 2 }, new Packet { id = 31, to = me, buf = "a.txt", buf2 = "big", time = 3 } })
					bob.socketSend(SToolkit.Converts.ObjectToByte(p));
				frmImageEditor editor = new frmImageEditor(contact, ec);
				Bitmap drawn = new Bitmap(40, 30);
				using (Graphics g = Graphics.FromImage(drawn))
					g.Clear(Color.Red);
				editor.SetupBitmap(drawn);
				// SendClick is private, so the editor's send handler is invoked by reflection.
				typeof(frmImageEditor).GetMethod("SendClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, null);
				Assert.True(TestProgram.WaitFor(() => picture != null));
				Assert.Equal(new Size(40, 30), picture.Size);
				// The centre pixel's red channel checks that the drawn content arrived, not just
				// the 40 by 30 size.
				Assert.True(picture.GetPixel(20, 15).R > 200);
				// The picture counts as the first entry in the static MainForm.m_transfers. The
				// file transfers below are therefore checked at indexes 1 and 2.
				Assert.True(TestProgram.WaitFor(() => MainForm.m_transfers.Count == 1 && MainForm.m_transfers[0].State == Transfer.TransferState.Completed));
				editor.Dispose();

				string yes = Path.Combine(Path.GetTempPath(), Name(), "yes.txt"), no = Path.Combine(Path.GetDirectoryName(yes), "no.txt");
				Directory.CreateDirectory(Path.GetDirectoryName(yes));
				// Each byte is i * 7 truncated to a byte, e.g. i = 40 gives 280, stored as 24. A
				// reordered or dropped chunk then shows up in the comparison below.
				byte[] data = new byte[300000];
				for (int i = 0; i < data.Length; i++)
					data[i] = (byte)(i * 7);
				File.WriteAllBytes(yes, data);
				File.WriteAllText(no, "no");
				// The file is open in another program while it is sent.
				using (new FileStream(yes, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
				{
					// Sent while the FileStream above still holds the file open for read and
					// write.
					ec.SendFile(contact, yes);
					Assert.True(TestProgram.WaitFor(() => MainForm.m_transfers.Count == 2 && MainForm.m_transfers[1].State == Transfer.TransferState.Completed));
				}
				Assert.Equal(100, MainForm.m_transfers[1].Progress);
				Assert.True(TestProgram.WaitFor(() => received));
				// The received copy must equal the 300000 bytes exactly.
				Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "yes.txt")));

				// Bob's offer handler accepts only the name "yes.txt", so this transfer ends
				// Denied and nothing is written to his directory.
				ec.SendFile(contact, no);
				Assert.True(TestProgram.WaitFor(() => MainForm.m_transfers.Count == 3 && MainForm.m_transfers[2].State == Transfer.TransferState.Denied));
				Assert.False(File.Exists(Path.Combine(dir, "no.txt")));
			}
			finally
			{
				Stop(mf, ec, bob);
			}
		}

		[Fact]
		public void GameInvitationReachesTheGameWindowsAndARefusalGoesBack()
		{
			new EcServer().Start();
			ConcurrentQueue<string> got = new ConcurrentQueue<string>();
			// Records the game and its first string joined, e.g. Go with "R" is queued as "GoR".
			ElveNexChatPlugin bob = Client(Name(), "pw2", c => c.OnGamePacket += (u, p, g, s1, s2) => got.Enqueue(g + s1));
			IPluginProtocol ec;
			MainForm mf = Start(bob, out ec);
			string asked = null;
			// Records the question and answers it with no at once.
			MyMessageBox.QuestionBox = (q, yes, no) => { asked = q; no(); };
			try
			{
				// Bob invites the program with the string "A".
				bob.SendGamePacket(((Protocol)ec).ec.getUID(), ECommunicator.PluginSDK.Games.Go, "A", "");
				Assert.True(TestProgram.WaitFor(() => asked != null));
				Assert.Equal("Play Go with " + bob.getUID() + "?", asked);
				// The refusal chosen in the question box must travel back to Bob's client.
				Assert.True(TestProgram.WaitFor(() => got.Contains("GoR")));
			}
			finally
			{
				Stop(mf, ec, bob);
			}
		}

		[Fact]
		public void WrongPasswordIsRefused()
		{
			new EcServer().Start();
			string name = Name();
			// Connecting once with the right password creates the account on the server before the
			// program tries a wrong one.
			Client(name, "right").Disconnect();
			IPluginProtocol ec;
			// Start is not used because it asserts a successful connection.
			MainForm mf = TestProgram.Start(TestProgram.NewProfile("pw", typeof(Protocol).Assembly), "pw");
			MyMessageBox.Show = (t, c) => m_boxes.Enqueue(t);
			ec = mf.PluginHost.GetProtocol("EC");
			try
			{
				ec.SaveAccountAndPassword(name, "wrong");
				ec.Connect();
				Assert.True(TestProgram.WaitFor(() => m_boxes.Contains("Wrong account or password")));
				// After the refusal the plugin must be left disconnected, not reconnecting.
				Assert.Equal(ConnectState.Disconnected, ec.State());
			}
			finally
			{
				// Disconnect is called even though the login failed, so no attempt outlives the
				// test.
				ec.Disconnect();
				TestProgram.Close(mf);
			}
		}
	}
}
