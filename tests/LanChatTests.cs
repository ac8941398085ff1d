/*
 * Tests the conference chat window and the LAN chat plugin. LanPeer acts as another machine: it
 * joins the multicast group on port 47582 and sends and records 544-byte datagrams. Static helpers
 * reach private members of frmTabChat by reflection to type, click and read what the window shows.
 * ConferencePlugin is a fake protocol that records what the window hands it. Each test starts the
 * program with a profile that loads the plugin assembly it needs, and closes it in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ECommunicator.Classes;
using ECommunicator.Controls;
using ECommunicator.Forms;
using ECommunicator.PluginSDK;
using Xunit;

namespace ECommunicator.Tests
{
	public class LanChatTests
	{
		/// <summary>
		/// Another computer on the LAN: it sends through the loopback interface, so its datagrams
		/// come from 127.0.0.1, and it hears every datagram sent to the LAN chat group.
		/// </summary>
		class LanPeer : IDisposable
		{
			/// <summary>
			/// Sends go through the same socket that receives, so the peer also hears its own
			/// datagrams.
			/// </summary>
			readonly UdpClient m_udp = new UdpClient();
			readonly List<string[]> m_heard = new List<string[]>();

			public LanPeer()
			{
				// ReuseAddress has to be set before Bind, so that the peer and the LAN chat plugin
				// in the same process can both bind port 47582.
				m_udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				m_udp.Client.Bind(new IPEndPoint(IPAddress.Any, 47582));
				m_udp.JoinMulticastGroup(IPAddress.Parse("224.0.0.1"));
				// Outgoing multicast leaves through the loopback interface, so the program sees
				// datagrams from 127.0.0.1.
				m_udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
				// Receiving is asynchronous; Received rearms it after each datagram.
				m_udp.BeginReceive(Received, null);
			}

			void Received(IAsyncResult pResult)
			{
				try
				{
					IPEndPoint from = null;
					byte[] data = m_udp.EndReceive(pResult, ref from);
					lock (m_heard)
						m_heard.Add(new string[] { Encoding.Default.GetString(data, 0, 32).TrimEnd('\0'), Encoding.Default.GetString(data, 32, data.Length - 32).TrimEnd('\0'), data.Length.ToString() });
					// The receive is rearmed only after a datagram was recorded; once Dispose
					// closes the socket, EndReceive throws ObjectDisposedException and the loop
					// ends quietly.
					m_udp.BeginReceive(Received, null);
				}
				catch (ObjectDisposedException)
				{
				}
			}

			/// <summary>
			/// A datagram as LanChat.SendMessage builds it: the sender's name in 32 bytes, the text in 512.
			/// </summary>
			public void Send(string pName, string pText)
			{
				// 544 = 32 + 512. Unwritten bytes stay zero, which the receiving side trims; the
				// text must fit in 512 bytes or GetBytes throws.
				byte[] buf = new byte[544];
				Encoding.Default.GetBytes(pName, 0, pName.Length, buf, 0);
				Encoding.Default.GetBytes(pText, 0, pText.Length, buf, 32);
				m_udp.Send(buf, buf.Length, new IPEndPoint(IPAddress.Parse("224.0.0.1"), 47582));
			}

			public bool Heard(string pName, string pText)
			{
				lock (m_heard)
					return m_heard.Exists(h => h[0] == pName && h[1] == pText && h[2] == "544");
			}

			public void Dispose()
			{
				m_udp.Close();
			}
		}

		static frmTabChat Conference(MainForm pForm, string pProtocol)
		{
			// Returns the first window in the form's private m_multiChats whose OwnerProtocol
			// matches, or null when there is none.
			foreach (frmTabChat f in TestProgram.Field<Dictionary<int, frmTabChat>>(pForm, "m_multiChats").Values)
				if (f.OwnerProtocol == pProtocol)
					return f;
			return null;
		}

		static string Shown(frmTabChat pChat)
		{
			// Messages go into the element whose id is the window's m_multiTag; until one arrives
			// there is no such element and the text is empty.
			var div = TestProgram.Field<ChatBox>(pChat, "chatBox1").GetElementById(pChat.m_multiTag.ToString());
			return div == null ? string.Empty : div.outerText;
		}

		static void Type(frmTabChat pChat, string pText)
		{
			TestProgram.Field<TextBox>(pChat, "tbSendBox").Text = pText;
			// Calls the private key handler with Enter and a null sender, as if the user pressed
			// Enter in the send box.
			typeof(frmTabChat).GetMethod("tbSendBox_KeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pChat, new object[] { null, new KeyEventArgs(Keys.Enter) });
		}

		static void Click(frmTabChat pChat, string pButton)
		{
			// Invokes the named private handler with no arguments.
			typeof(frmTabChat).GetMethod(pButton, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pChat, null);
		}

		[Fact]
		public void ConferenceWindowShowsMembersAndMessagesAndSendsAndLeavesThroughItsProtocol()
		{
			// The profile loads this test assembly, so ConferencePlugin's protocol registers under
			// "CONF".
			string profile = TestProgram.NewProfile("pw", typeof(ConferencePlugin).Assembly);
			MainForm mf = TestProgram.Start(profile, "pw");
			try
			{
				ConferencePlugin.Protocol conf = (ConferencePlugin.Protocol)mf.PluginHost.GetProtocol("CONF");
				mf.PluginHost.AddContact(new Contact { UIN = "7", Name = "Carol", Protocol = "CONF" });
				MultiChatBox box = mf.PluginHost.MultiChatBox;
				// Creates a window owned by CONF with contact 7 as its one member; the returned id
				// addresses it in the calls below.
				int id = box.RequestWindow("conference", "CONF", new List<Contact> { new Contact { UIN = "7", Protocol = "CONF" } });
				frmTabChat chat = Conference(mf, "CONF");
				Assert.True(box.OpenWindow(id));
				// The members panel is shown, so its height follows the member count checked
				// below.
				Click(chat, "ShowHideUsersClick");
				frmUsers users = TestProgram.Field<frmUsers>(chat, "m_multiUsers");
				box.AddUser(id, "8");
				box.AddUser(id, "9");
				box.DelUser(id, "7");
				Assert.Equal(new[] { "8", "9" }, chat.m_talkers.ConvertAll(c => c.UIN));
				// The panel is 22 pixels per member: two members give 44.
				Assert.Equal(2 * 22, users.Height);

				// Contact 7 is added back first, so its message is shown under the name of the
				// contact registered above.
				box.AddUser(id, "7");
				box.AddMessage(id, "7", "hello everyone");
				Assert.True(TestProgram.WaitFor(() => Shown(chat).Contains("Carol") && Shown(chat).Contains("hello everyone")));

				// Typing is repeated until the protocol records a send, because the window may not
				// accept text the moment it opens.
				Assert.True(TestProgram.WaitFor(() => { Type(chat, "hi Carol"); return conf.m_sent != null; }));
				Assert.Equal("hi Carol", conf.m_sent);
				// Re-adding 7 put it last, so the message goes to 8, 9, 7 in that order, together
				// with the window id.
				Assert.Equal(new[] { "8", "9", "7" }, conf.m_to.ConvertAll(c => c.UIN));
				Assert.Equal(id, conf.m_window);

				// Leaving passes the window id to EndMultiChat and hides the window.
				Click(chat, "LeaveConferenceClick");
				Assert.Equal(id, conf.m_left);
				Assert.False(chat.Visible);
			}
			finally
			{
				TestProgram.Close(mf);
			}
		}

		[Fact]
		public void LanChatShowsOtherSendersSendsTypedTextAndTheFixedRowTogglesIt()
		{
			string profile = TestProgram.NewProfile("pw", typeof(ECommunicator.Plugins.LanChat).Assembly);
			MainForm mf = TestProgram.Start(profile, "pw");
			using (LanPeer peer = new LanPeer())
			{
				try
				{
					// The fixed row named LANchat reports whether the plugin is receiving; it
					// starts out on.
					MainForm.FixedItem row = MainForm.FixedItems.Find(i => i.Name == "LANchat");
					Assert.True(row.State());
					row.Click();
					frmTabChat chat = null;
					// The click opens a conference window owned by the LANCHAT protocol; chat is
					// captured inside the wait.
					Assert.True(TestProgram.WaitFor(() => (chat = Conference(mf, "LANCHAT")) != null && chat.Visible));

					peer.Send("Alice", "hello from the LAN");
					Assert.True(TestProgram.WaitFor(() => Shown(chat).Contains("Alice") && Shown(chat).Contains("hello from the LAN")));

					// Typing is repeated until the send box clears, which shows the text was
					// taken.
					Assert.True(TestProgram.WaitFor(() => { Type(chat, "hi Alice"); return TestProgram.Field<TextBox>(chat, "tbSendBox").Text == string.Empty; }));
					// The program's datagram carries the profile name as sender, in the same 32 +
					// 512 layout the peer checks.
					Assert.True(TestProgram.WaitFor(() => peer.Heard(Global.Skin.ProfileName, "hi Alice")));
					Assert.Contains("hi Alice", Shown(chat));

					row.Toggle();
					Assert.False(row.State());
					peer.Send("Alice", "while off");
					// The sentinel is sent after "while off"; once the peer hears its own
					// sentinel, the earlier datagram has been sent, and Pump then runs any display
					// the window still had queued.
					peer.Send("Alice", "sentinel");
					Assert.True(TestProgram.WaitFor(() => peer.Heard("Alice", "sentinel")));
					TestProgram.Pump();
					Assert.DoesNotContain("while off", Shown(chat));

					row.Toggle();
					peer.Send("Alice", "back on");
					Assert.True(TestProgram.WaitFor(() => Shown(chat).Contains("back on")));
					// After turning it back on, new messages are shown, but the one sent while off
					// is never shown late.
					Assert.DoesNotContain("while off", Shown(chat));
				}
				finally
				{
					TestProgram.Close(mf);
				}
			}
		}

		[Fact]
		public void AMessageHandlerThatFailsLeavesTheReceivingOn()
		{
			// The plugin is built directly, without a program window, with the arguments shown;
			// its event is the only consumer.
			ECommunicator.Plugins.LanChat lan = new ECommunicator.Plugins.LanChat(null, -1);
			List<string> heard = new List<string>();
			lan.OnNewMessage += delegate(string pFrom, string pText)
			{
				lock (heard)
					heard.Add(pText);
				// The handler throws on the first message; receiving the second proves the plugin
				// keeps listening after a handler fails.
				if (pText == "first")
					throw new InvalidOperationException("the handler fails");
			};
			using (LanPeer peer = new LanPeer())
			{
				peer.Send("Alice", "first");
				Assert.True(TestProgram.WaitFor(() => { lock (heard) return heard.Contains("first"); }));
				peer.Send("Alice", "second");
				Assert.True(TestProgram.WaitFor(() => { lock (heard) return heard.Contains("second"); }));
			}
		}
	}

	/// <summary>
	/// A protocol whose conferences the host's window shows: it records what the window hands it.
	/// </summary>
	public class ConferencePlugin : IPlugin
	{
		public void Load(PluginHost pHost)
		{
			// Load registers one Protocol object; tests fetch that same object through
			// GetProtocol("CONF") to read what it recorded.
			pHost.RegisterProtocol(new Protocol());
		}

		public string QueryInfo()
		{
			return "conference";
		}

		public class Protocol : IPluginProtocol
		{
			/// <summary>
			/// m_sent, m_to and m_window hold the last SendMultiMessage call, and m_left the id of
			/// the last EndMultiChat; they stay null or zero until those calls are made.
			/// </summary>
			public string m_sent;
			public List<Contact> m_to;
			public int m_window, m_left;
			/// <summary>
			/// GetName's value is the key the host files this protocol under and the Protocol that
			/// contacts name; the members below the multi-chat ones return fixed values or do
			/// nothing.
			/// </summary>
			public string GetName() { return "CONF"; }
			public void Init(PluginHost pHost) { }
			public bool IsConnected() { return true; }
			/// <summary>
			/// The list is copied, so later changes to the window's member list do not change what
			/// was recorded.
			/// </summary>
			public void SendMultiMessage(string pMessage, List<Contact> pUins, int pConferenceWindowId) { m_sent = pMessage; m_to = new List<Contact>(pUins); m_window = pConferenceWindowId; }
			public void EndMultiChat(int pId, List<Contact> pUins) { m_left = pId; }
			public string GetMyDescription() { return string.Empty; }
			public void Connect() { }
			public void Disconnect() { }
			public void SetStatus(Status pStatus) { }
			public void AddContact(Contact pContact) { }
			public void RemoveContact(Contact pContact) { }
			public Bitmap GetStatusIcon(Status pStatus, string pDesc) { return new Bitmap(16, 16); }
			public ConnectState State() { return ConnectState.Connected; }
			public void SendMessage(string pUin, string pMessage) { }
			public ISearchControl GetSearchControl() { return null; }
			public int StartMultiChat(List<Contact> pUins) { return 0; }
			public void SetDescription(string pDesc) { }
			public Status GetMyStatus() { return Status.Online; }
			public void SendPicture(Contact pContact, Bitmap pBitmap) { }
			public void SendFile(Contact pContact, string pFileName) { }
			public void SendGamePacket(string uin, PluginSDK.Games gameType, string s1, string s2) { }
			public bool ShowInWizard() { return false; }
			public bool CanRegisterNewAccount() { return false; }
			public WizardControl GetWizardControl() { return null; }
			public void SaveAccountAndPassword(string pAccount, string pPassword) { }
			public void LoadAccountAndPassword(out string pAccount, out string pPassword) { pAccount = pPassword = null; }
			public void ImportUserlist() { }
		}
	}
}
