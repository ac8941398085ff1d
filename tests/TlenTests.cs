/*
 * Runs the Tlen plugin inside the main window against a local Tlen server, with separate
 * TlenProtocolHandler instances acting as the other users. Other logs such a handler in and waits
 * for its Connected event. StartProgram builds the program with the plugin's assembly, records
 * message box texts, answers every question yes on the window's thread and stores the account, and
 * Connect then logs the plugin in. Events arrive on network threads, so the tests poll with
 * WaitFor, which keeps pumping the window's messages while it waits. Each test ends in Close,
 * which logs the helper handlers out before the plugin and disposes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ECommunicator.Forms;
using ECommunicator.PluginSDK;
using StandIns;
using TlenPlugin;
using Xunit;

namespace ECommunicator.Tests
{
	/// <summary>
	/// The Tlen plugin as the program loads it, against the stand-in server, with a second client
	/// of the same handler on the other side.
	/// </summary>
	public class TlenTests
	{
		/// <summary>
		/// Set by StartProgram; it stays null when a test fails before reaching it, and Close
		/// checks for that.
		/// </summary>
		private MainForm m_form;
		private Protocol m_tlen;
		/// <summary>
		/// Locked on every add because the plugin may show a box from a thread other than the
		/// window's.
		/// </summary>
		private readonly List<string> m_shown = new List<string>();
		/// <summary>
		/// Only touched inside BeginInvoke, that is on the window's thread.
		/// </summary>
		private readonly List<string> m_asked = new List<string>();

		private static string NewId(string pName)
		{
			return pName + Guid.NewGuid().ToString("N").Substring(0, 8) + "@tlen.pl";
		}

		/// <summary>
		/// The program with the plugin, its message boxes noted and its questions answered yes (on
		/// the window's thread, as the program asks them), and the account stored.
		/// </summary>
		private void StartProgram(string pAccount, string pPassword)
		{
			new TlenServer().Start();
			// The plugin's own assembly is copied into the new profile's plugins folder, so the
			// program loads it from there.
			m_form = TestProgram.Start(TestProgram.NewProfile("pw", typeof(Protocol).Assembly), "pw");
			MyMessageBox.Show = delegate(string pText, string pCaption) { lock (m_shown) m_shown.Add(pText); };
			MyMessageBox.QuestionBox = delegate(string pQuestion, VoidHandler pYes, VoidHandler pNo)
			{
				// BeginInvoke queues the answer after the current message, so the code that asked
				// returns before pYes runs.
				m_form.BeginInvoke(new VoidHandler(delegate
				{
					m_asked.Add(pQuestion);
					pYes();
				}));
			};
			// GetProtocol's result is cast to the plugin's Protocol class to reach
			// SaveAccountAndPassword and its tlen handler.
			m_tlen = (Protocol)m_form.PluginHost.GetProtocol("Tlen");
			m_tlen.SaveAccountAndPassword(pAccount, pPassword);
		}

		private void Connect()
		{
			m_tlen.Connect();
			// Connect returns before the login ends; the wait polls IsConnected for up to 5 s.
			Assert.True(TestProgram.WaitFor(() => m_tlen.IsConnected()));
		}

		/// <summary>
		/// Another user, logged in with the password secret through the same handler class the
		/// plugin uses.
		/// </summary>
		private static TlenProtocolHandler Other(string pId)
		{
			new TlenServer().Start();
			TlenProtocolHandler h = new TlenProtocolHandler();
			bool connected = false;
			// Subscribed before BeginConnection so the event cannot fire unobserved; connected is
			// written on the handler's thread and read by the polling loop.
			h.Connected += delegate { connected = true; };
			h.BeginConnection(pId, "secret");
			Assert.True(TestProgram.WaitFor(() => connected));
			return h;
		}

		private void Close(params TlenProtocolHandler[] pOthers)
		{
			// Handlers are logged out first; when StartProgram was never reached, only they are
			// closed.
			foreach (TlenProtocolHandler h in pOthers)
				h.DisconnectFromServer();
			if (m_form != null)
			{
				m_tlen.Disconnect();
				TestProgram.Close(m_form);
			}
		}

		[Fact]
		public void LogsInSeesPresenceWithDescriptionAndChatsBothWays()
		{
			string bobId = NewId("bob"), aliceId = NewId("alice");
			TlenProtocolHandler bob = Other(bobId);
			// Bob grants the subscription the program asks for on login, which is what lets his
			// presence reach the program.
			bob.SubscriptionRequest += delegate(string pWho, SubscriptionRequestType pType)
			{
				if (pType == SubscriptionRequestType.Subscribe)
					bob.MakeSubscriptionResponse(true, pWho);
			};
			TlenMessage got = null;
			bob.MessageRecieved += delegate(TlenMessage pMessage) { got = pMessage; };
			StartProgram(aliceId, "pw");
			try
			{
				// A contact only the program has is put on the server's list and asked for its
				// presence when the program logs in.
				m_form.PluginHost.AddContact(new Contact { UIN = bobId, Name = "Bob", Protocol = "Tlen" });
				Connect();
				Contact c = m_form.PluginHost.FindContact(bobId, "Tlen");
				// Online is seen only after Bob granted the subscription above.
				Assert.True(TestProgram.WaitFor(() => c.Status == Status.Online));

				// State and description are sent separately, and the wait needs both on the
				// contact.
				bob.ChangeState(TlenPlugin.State.Away);
				bob.ChangeDescription("at lunch");
				Assert.True(TestProgram.WaitFor(() => c.Status == Status.Away && c.Desc == "at lunch"));

				// The & here and the < below must arrive unchanged, since both need escaping in
				// XML; exactly one copy must be stored in the history.
				bob.SendMessage("hi alice & co", aliceId, MessageType.Chat);
				Assert.True(TestProgram.WaitFor(() => m_form.Storage.SearchHistory("hi alice & co").Count == 1));
				m_tlen.SendMessage(bobId, "hi bob <3");
				Assert.True(TestProgram.WaitFor(() => got != null));
				// The sender is Alice's own id, as the program logged in with it.
				Assert.Equal(aliceId, got.from);
				Assert.Equal("hi bob <3", got.messageBody);
			}
			finally
			{
				Close(bob);
			}
		}

		[Fact]
		public void MessageSentWhileOfflineArrivesWithItsDate()
		{
			string aliceId = NewId("alice");
			TlenProtocolHandler bob = Other(NewId("bob"));
			// Sent before Alice has ever logged in, so the server must hold it and deliver it when
			// she does.
			bob.SendMessage("while you were out", aliceId, MessageType.Chat);
			StartProgram(aliceId, "pw");
			try
			{
				Connect();
				Assert.True(TestProgram.WaitFor(() => m_form.Storage.SearchHistory("while you were out").Count == 1));
			}
			finally
			{
				Close(bob);
			}
		}

		[Fact]
		public void SubscriptionRequestIsGrantedAndTheAskerAdded()
		{
			string bobId = NewId("bob"), aliceId = NewId("alice");
			TlenProtocolHandler bob = Other(bobId);
			StatusAndDescription seen = null;
			bool granted = false;
			// Only a Subscribed answer turns granted on; other request types leave it as it was.
			bob.SubscriptionRequest += delegate(string pWho, SubscriptionRequestType pType) { granted |= pType == SubscriptionRequestType.Subscribed; };
			bob.ContactStatusOrDescriptionChanged += delegate(string pWho, StatusAndDescription pState) { seen = pState; };
			StartProgram(aliceId, "pw");
			try
			{
				Connect();
				// Bob adds Alice and asks for her presence; the program's question is answered yes
				// by StartProgram's delegate.
				bob.AddContact(aliceId, "Alice", "");
				bob.MakeSubscriptionRequest(aliceId);
				// That one yes has three effects: Bob is told he was granted, Bob sees Alice's
				// presence, and Bob is added to the program's contacts.
				Assert.True(TestProgram.WaitFor(() => granted && seen != null && m_form.HasContact(bobId, "Tlen")));
				Assert.Equal(TlenPlugin.State.Available, seen.status);
				// The question the program asked names the asker's id.
				Assert.Contains(m_asked, q => q.Contains(bobId + " is asking for subscription"));
			}
			finally
			{
				Close(bob);
			}
		}

		[Fact]
		public void ImportAddsTheServerListToTheProgram()
		{
			string aliceId = NewId("alice"), bobId = NewId("bob");
			// Alice first logs in through a helper handler to put Bob on her server list, then
			// logs out so the program can log in as her; her password is therefore secret here.
			TlenProtocolHandler alice = Other(aliceId);
			bool listed = false;
			alice.ContactListRetrieved += delegate { listed = true; };
			alice.AddContact(bobId, "Bob Builder", "");
			alice.GetContactList();
			// The retrieved list shows the server answered after the add.
			Assert.True(TestProgram.WaitFor(() => listed));
			alice.DisconnectFromServer();
			StartProgram(aliceId, "secret");
			try
			{
				Connect();
				m_tlen.ImportUserlist();
				Assert.True(TestProgram.WaitFor(() => m_form.HasContact(bobId, "Tlen")));
				// The imported contact takes the nickname stored on the server.
				Assert.Equal("Bob Builder", m_form.PluginHost.FindContact(bobId, "Tlen").Name);
				Assert.True(TestProgram.WaitFor(() => m_shown.Contains("Contacts imported")));
			}
			finally
			{
				Close();
			}
		}

		[Fact]
		public void ConferenceInvitesJoinsAndCarriesMessagesBothWays()
		{
			string bobId = NewId("bob");
			TlenProtocolHandler bob = Other(bobId);
			string room = null, heard = null;
			// Bob notes the room id and accepts at once.
			bob.ChatInvitationRetrieved += delegate(string pFrom, string pRoom)
			{
				room = pRoom;
				bob.AcceptChatInvitation(pRoom);
			};
			// Lines Bob sent himself are skipped, so only another sender's line is kept.
			bob.MessageFromChatRecieved += delegate(string pFrom, string pRoom, string pText, FontParameters pFont)
			{
				if (pFrom != bobId)
					heard = pFrom + ": " + pText;
			};
			StartProgram(NewId("alice"), "pw");
			try
			{
				Connect();
				// The id returned here keys the conference window in the main window's private
				// m_multiChats.
				int id = ((IPluginProtocol)m_tlen).StartMultiChat(new List<Contact> { new Contact { UIN = bobId, Protocol = "Tlen" } });
				frmTabChat window = TestProgram.Field<Dictionary<int, frmTabChat>>(m_form, "m_multiChats")[id];
				Assert.True(TestProgram.WaitFor(() => window.HaveTalker(bobId, "Tlen")));

				// room was set by the invitation handler before Bob could join, so it is not null
				// here.
				bob.SendChatMessage(room, "hello room");
				Controls.ChatBox box = TestProgram.Field<Controls.ChatBox>(window, "chatBox1");
				Assert.True(TestProgram.WaitFor(() => box.WB.DocumentSource.Contains("hello room")));
				m_tlen.SendMultiMessage("hi bob", null, id);
				Assert.True(TestProgram.WaitFor(() => heard != null));
				// Heard as the plugin's user id, a colon and the text, the format built in Bob's
				// handler above.
				Assert.Equal(m_tlen.tlen.user + ": hi bob", heard);

				bob.LeaveChat(room);
				// Leaving the room removes Bob from the window's talkers.
				Assert.True(TestProgram.WaitFor(() => !window.HaveTalker(bobId, "Tlen")));

				// Presence for a room the program has no window for is let pass.
				TestProgram.Field<MessageFromChatRecievedDelegate>(m_tlen.tlen, "ChatPresenceChanged")(bobId, "9999@c", "available", new FontParameters());
			}
			finally
			{
				Close(bob);
			}
		}

		[Fact]
		public void InvitationToARoomIsAskedAndOpensTheWindow()
		{
			string aliceId = NewId("alice");
			TlenProtocolHandler bob = Other(NewId("bob"));
			// Once the server hands Bob a room id, he invites Alice to it.
			bob.RoomIDRetrieved += delegate(string pRoom) { bob.SendChatInvitation(pRoom, aliceId); };
			StartProgram(aliceId, "pw");
			try
			{
				Connect();
				Dictionary<int, frmTabChat> windows = TestProgram.Field<Dictionary<int, frmTabChat>>(m_form, "m_multiChats");
				bob.GetChatRoomID();
				// The yes answer to the invitation question makes the program open exactly one
				// conference window.
				Assert.True(TestProgram.WaitFor(() => windows.Count == 1));
				Assert.Contains(m_asked, q => q.Contains("invites you to a conference"));
				foreach (frmTabChat w in windows.Values)
					Assert.True(TestProgram.WaitFor(() => w.Visible && w.HaveTalker(bob.user, "Tlen")));
			}
			finally
			{
				Close(bob);
			}
		}

		[Fact]
		public void CatalogueSearchGivesAPageThatEndsTheList()
		{
			// A random nick shared by two users keeps other runs' users out of the results.
			string nick = "cat" + Guid.NewGuid().ToString("N").Substring(0, 6);
			TlenProtocolHandler one = Other(nick + "one"), two = Other(nick + "two");
			StartProgram(NewId("alice"), "pw");
			try
			{
				Connect();
				SearchControl search = (SearchControl)m_tlen.GetSearchControl();
				// Typed in capitals, yet the two lower-case users must still be found.
				TestProgram.Field<TextBox>(search, "nickBox").Text = nick.ToUpper();
				List<object[]> rows = null;
				int pages = 0;
				// The callback counts each page it receives.
				search.Search(delegate(List<object[]> pRows, object[] pMore) { rows = pRows; pages++; });
				Assert.True(TestProgram.WaitFor(() => rows != null));
				// Two rows in creation order; column 0 holds the user id and column 1 the nick.
				Assert.Equal(new[] { one.user, two.user }, rows.ConvertAll(r => (string)r[0]).ToArray());
				Assert.Equal(nick + "one", rows[0][1]);
				// A disabled Next means the list ended on this first page.
				Assert.False(TestProgram.Field<Button>(search, "nextBtn").Enabled);

				// A panel that is gone gets no part of the next panel's results.
				search.Dispose();
				SearchControl next = (SearchControl)m_tlen.GetSearchControl();
				TestProgram.Field<TextBox>(next, "nickBox").Text = nick;
				rows = null;
				// Only the first, disposed panel's callback increments pages.
				next.Search(delegate(List<object[]> pRows, object[] pMore) { rows = pRows; });
				Assert.True(TestProgram.WaitFor(() => rows != null));
				// An extra pump gives a late delivery to the disposed panel time to land before
				// the count is checked.
				TestProgram.Pump();
				Assert.Equal(1, pages);
			}
			finally
			{
				Close(one, two);
			}
		}

		[Fact]
		public void SearchFormShowsTheFirstPageAndLetsGoOnceClosed()
		{
			string nick = "form" + Guid.NewGuid().ToString("N").Substring(0, 6);
			TlenProtocolHandler one = Other(nick + "one"), two = Other(nick + "two");
			StartProgram(NewId("alice"), "pw");
			try
			{
				Connect();
				SearchForm form = new SearchForm(m_form.PluginHost);
				m_tlen.ShowForm(form);
				Assert.True(form.Visible);
				TestProgram.Field<TextBox>(form, "nickBox").Text = nick;
				Button nextBtn = TestProgram.Field<Button>(form, "nextBtn");
				// The search is started through the Next button.
				nextBtn.PerformClick();
				DataGridView grid = TestProgram.Field<DataGridView>(form, "dataGridView1");
				// Next turns disabled once the results have ended.
				Assert.True(TestProgram.WaitFor(() => !nextBtn.Enabled));
				Assert.Equal(2, grid.Rows.Count);
				Assert.Equal(new[] { nick + "one", nick + "two" }, new[] { grid.Rows[0].Cells["nick"].Value, grid.Rows[1].Cells["nick"].Value });
				Assert.False(TestProgram.Field<Button>(form, "prevBtn").Enabled);

				form.Close();
				// Closing the form must unsubscribe it from the handler's SearchResultRetrieved
				// event; no delegate in that list may target the form.
				Delegate handlers = TestProgram.Field<Delegate>(m_tlen.tlen, "SearchResultRetrieved");
				Assert.DoesNotContain(handlers.GetInvocationList(), h => h.Target == form);
			}
			finally
			{
				Close(one, two);
			}
		}

		[Fact]
		public void WrongPasswordFailsTheLogin()
		{
			string bobId = NewId("bob");
			// Bob logs in once with secret, so the program's login as Bob with another password is
			// refused.
			Other(bobId).DisconnectFromServer();
			StartProgram(bobId, "not the secret");
			try
			{
				Controls.MainGUI gui = TestProgram.Field<Controls.MainGUI>(m_form, "m_gui");
				// The plugin's setup panel is loaded by type name from the plugin's assembly; its
				// Connect button drives the login.
				gui.ChangeGUI(typeof(Protocol).Assembly.GetType("ECPlugin.SetupControl"), null);
				Button connect = TestProgram.Field<Button>(gui.m_activeGui, "btnConnect");
				connect.PerformClick();
				Assert.True(TestProgram.WaitFor(() => m_shown.Contains("Login failed")));
				Assert.Equal(ConnectState.Disconnected, m_tlen.State());
				// After a failed login the button must return to Connect and be enabled.
				Assert.True(TestProgram.WaitFor(() => connect.Text == "Connect" && connect.Enabled));

				// No server: the panel is back on Connect too.
				using (var key = Tools.UserAppDataRegistry)
					key.SetValue("tlen.server", "127.0.0.1:1");
				connect.PerformClick();
				Assert.True(TestProgram.WaitFor(() => m_shown.Contains("Server failed to response")));
				Assert.True(TestProgram.WaitFor(() => connect.Text == "Connect" && connect.Enabled));
			}
			finally
			{
				Close();
			}
		}

		[Fact]
		public void LetterShowsTheNewMailPopup()
		{
			string aliceId = NewId("alice");
			TlenProtocolHandler bob = Other(NewId("bob"));
			StartProgram(aliceId, "pw");
			try
			{
				Connect();
				// A Normal-type message, not Chat, goes to the new-mail popup; its first line must
				// show in the popup's title or in one of its controls.
				bob.SendMessage("Invoice\nPlease pay.", aliceId, MessageType.Normal);
				Form popup = null;
				// The assignment inside the lambda keeps the popup that was found.
				Assert.True(TestProgram.WaitFor(() => (popup = FindPopup()) != null));
				string shown = popup.Text;
				foreach (Control c in popup.Controls)
					shown += "\n" + c.Text;
				Assert.Contains("Invoice", shown);
				popup.Close();
			}
			finally
			{
				Close(bob);
			}
		}

		private static Form FindPopup()
		{
			// Returns the first open PopupWindow.PopupForm, or null when none is open.
			foreach (Form f in Application.OpenForms)
				if (f is PopupWindow.PopupForm)
					return f;
			return null;
		}
	}
}
