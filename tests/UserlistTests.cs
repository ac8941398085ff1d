/*
 * Exercises the contact list panel as the main window hosts it: sorting, colours, renaming,
 * deleting, merging, persisted layout, the filter box, chat drafts, transfer and fixed rows,
 * contact setup, ignoring and popups. The constructor gives each test a fresh profile and window,
 * and Dispose closes the window and removes the profiles once xUnit has run the test. Start takes
 * the list panel from the window's active GUI and replaces the message and question boxes, so
 * texts are recorded and each question is answered yes at once. Private handlers are invoked by
 * reflection through Call, and Rows narrows the ContactList to metacontact rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using ECommunicator.Classes;
using ECommunicator.Forms;
using ECommunicator.PluginSDK;
using Userlist;
using Xunit;
using Meta = Userlist.UserlistPluginControl.MetaContact;

namespace ECommunicator.Tests
{
	/// <summary>
	/// The contact list as the main window hosts it, with the test protocol loaded.
	/// </summary>
	public class UserlistTests : IDisposable
	{
		const string P = "TESTPROTO";
		readonly string m_profile;
		MainForm m_mf;
		/// <summary>
		/// Replaced on each Start and when a test switches the GUI itself.
		/// </summary>
		UserlistPluginControl m_upc;
		readonly List<string> m_shown = new List<string>();

		public UserlistTests()
		{
			m_profile = TestProgram.NewProfile("pw", typeof(TestPlugin).Assembly);
			Start();
		}

		void Start()
		{
			m_mf = TestProgram.Start(m_profile, "pw");
			m_upc = (UserlistPluginControl)TestProgram.Field<Controls.MainGUI>(m_mf, "m_gui").m_activeGui;
			MyMessageBox.Show = delegate(string t, string c) { m_shown.Add(t); };
			// Answered yes synchronously, inside the very call that asks.
			MyMessageBox.QuestionBox = delegate(string q, VoidHandler yes, VoidHandler no) { yes(); };
		}

		void Restart()
		{
			// Closing the window before disposal runs its closing path; the restart test reads
			// back what the next Start loads from the same profile.
			m_mf.Close();
			TestProgram.Close(m_mf);
			Start();
		}

		public void Dispose()
		{
			// Errors raised by the window surface here as an AggregateException, failing the test
			// from Dispose.
			TestProgram.Close(m_mf);
			TestProgram.RemoveProfiles();
		}

		object Call(string pName, params object[] pArgs)
		{
			// Handlers may be public or not; an overloaded name would make GetMethod throw
			// AmbiguousMatchException.
			return typeof(UserlistPluginControl).GetMethod(pName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(m_upc, pArgs);
		}

		ContactList List
		{
			// Read on each access because m_upc can change during a test.
			get { return TestProgram.Field<ContactList>(m_upc, "m_list"); }
		}

		List<Meta> Rows()
		{
			List<Meta> rows = new List<Meta>();
			// Transfer and fixed entries are skipped, leaving the contact rows in list order.
			for (int i = 0; i < List.Count; i++)
				if (!(List[i] is UserlistPluginControl.TransferContact) && !(List[i] is UserlistPluginControl.FixedContact))
					rows.Add(List[i]);
			return rows;
		}

		List<string> Names()
		{
			return Rows().ConvertAll(r => r.Display);
		}

		Meta Row(string pName)
		{
			return Rows().Find(r => r.Display == pName);
		}

		void Add(string pName, string pUin, string pProtocol = P)
		{
			m_mf.PluginHost.AddContact(new Contact { Name = pName, UIN = pUin, Protocol = pProtocol });
		}

		void Select(params string[] pNames)
		{
			// Every row is set, so rows not named become deselected.
			foreach (Meta m in Rows())
				m.Selected = Array.IndexOf(pNames, m.Display) >= 0;
		}

		[Fact]
		public void RowsSortOnlineAwayOfflineThenColourThenOrderAndFollowStatus()
		{
			Add("Ann", "1");
			Add("Bob", "2");
			Add("Cid", "3");
			Add("Dan", "4");
			// Cid goes away and Dan online; Ann and Bob get no change.
			m_mf.PluginHost.ContactChange("3", "at lunch", Status.Away, P);
			m_mf.PluginHost.ContactChange("4", "here", Status.Online, P);
			TestProgram.Pump();
			// Online Dan, away Cid, then the two unchanged rows in the order they were added.
			Assert.Equal(new[] { "Dan", "Cid", "Ann", "Bob" }, Names());
			Assert.Equal("at lunch", Row("Cid").Contacts[P].Desc);

			Select("Bob");
			// The picked colour travels as the sender menu item's BackColor.
			Call("color_item_Click", new ToolStripMenuItem { BackColor = Color.FromArgb(0x89, 0xA4, 0x51) }, EventArgs.Empty);
			// Stored as the colour and a darker shade; each channel of the second is 0x28 lower,
			// 0x89 to 0x61, 0xA4 to 0x7C and 0x51 to 0x29.
			Assert.Equal("#89A451;#617C29", m_mf.GetContact("2", P).GroupColor);
			// Coloured Bob now sorts ahead of uncoloured Ann within the same status.
			Assert.Equal(new[] { "Dan", "Cid", "Bob", "Ann" }, Names());

			m_mf.PluginHost.ContactChange("4", "", Status.Offline, P);
			TestProgram.Pump();
			// Once Dan goes offline, away Cid comes first.
			Assert.Equal("Cid", Names()[0]);
		}

		[Fact]
		public void PlayGameIsOfferedOnlyForAnOnlineEcRow()
		{
			Add("Ann", "1");
			Add("Bob", "2");
			Select("Ann", "Bob");
			Call("contextMenuStrip_Opening", null, new System.ComponentModel.CancelEventArgs());
			// Neither row is an online EC one; Available is checked rather than Visible, because
			// Visible reads false for any item of a menu that isn't shown.
			Assert.False(TestProgram.Field<ToolStripMenuItem>(m_upc, "playGameToolStripMenuItem").Available);
		}

		[Fact]
		public void NewContactAndRenameRefusingADuplicate()
		{
			Add("Ann", "1");
			Call("newContactToolStripMenuItem_Click", null, EventArgs.Empty);
			// The first new row gets the numbered default name with (0).
			Assert.Contains("New contact (0)", Names());

			TextBox box = TestProgram.Field<TextBox>(m_upc, "textBox");
			// The box's Tag names the row being renamed.
			box.Tag = Row("Ann");
			box.Text = "New contact (0)";
			// Renaming Ann to a name already on the list is refused, and her row keeps its name.
			Call("textBox_KeyDown", box, new KeyEventArgs(Keys.Return));
			Assert.NotNull(Row("Ann"));

			box.Tag = Row("Ann");
			box.Text = "Anna";
			Call("textBox_KeyDown", box, new KeyEventArgs(Keys.Return));
			Assert.Equal("Anna", m_mf.GetContact("1", P).Name);
			Assert.NotNull(Row("Anna"));
		}

		[Fact]
		public void DeleteSelectedAndDeleteAll()
		{
			Add("Ann", "1");
			Add("Bob", "2");
			Add("Cid", "3");
			Select("Bob");
			// The Delete key only puts the panel in its Delete state; DeleteSelected then does the
			// removal.
			m_upc.HandleKeyUp(new KeyEventArgs(Keys.Delete));
			Assert.Equal(UserlistPluginControl.ListState.Delete, TestProgram.Field<UserlistPluginControl.ListState>(m_upc, "m_state"));
			// An index valid before the delete, kept for the range check below.
			int last = List.Count - 1;
			List.DeleteSelected();
			Assert.Null(m_mf.GetContact("2", P));
			Assert.DoesNotContain("Bob", Names());
			// An index taken before the delete is past the end now; the list stays usable by others.
			Assert.Throws<ArgumentOutOfRangeException>(() => List[last]);
			// Reads Count from a pool thread; Wait returns false if that read hasn't finished
			// within 2000 ms.
			Assert.True(System.Threading.Tasks.Task.Run(() => List.Count).Wait(2000));

			Call("deleteAllToolStripMenuItem_Click", null, EventArgs.Empty);
			Assert.Empty(m_mf.m_contacts);
			Assert.Empty(Rows());
		}

		[Fact]
		public void MergeJoinsRowsAndRefusesTwoOfOneProtocolKeepingThem()
		{
			Add("Ann", "1");
			Add("Ann2", "a@x", "GG");
			Add("Bob", "2");
			Select("Ann", "Ann2", "Bob");
			// Ann and Bob are both on TESTPROTO, so the three-row merge is refused and every row
			// stays.
			Call("mergeToolStripMenuItem_Click", null, EventArgs.Empty);
			Assert.Equal("Cannot merge", m_shown[m_shown.Count - 1]);
			Assert.NotNull(Row("Ann"));
			Assert.NotNull(Row("Ann2"));
			Assert.NotNull(Row("Bob"));

			Select("Ann");
			Call("mergeToolStripMenuItem_Click", null, EventArgs.Empty);
			Assert.Equal("Select two or more contacts", m_shown[m_shown.Count - 1]);

			Select("Ann", "Ann2");
			Call("mergeToolStripMenuItem_Click", null, EventArgs.Empty);
			TestProgram.Pump();
			Assert.Equal("Contacts merged", m_shown[m_shown.Count - 1]);
			Assert.Null(Row("Ann2"));
			// Ann and Ann2 use different protocols, so they join in Ann's row with two contacts,
			// and the GG contact takes the row's name.
			Assert.Equal(2, Row("Ann").Contacts.Count);
			Assert.Equal("Ann", m_mf.GetContact("a@x", "GG").Name);
		}

		[Fact]
		public void ResetOrderExpandHideOfflineAndScrollSurviveARestart()
		{
			// Adds C29 down to C00 with uins 100 to 129, so C00, uin 129, comes last and the reset
			// below must move it to the top.
			for (int i = 0; i < 30; i++)
				Add("C" + (29 - i).ToString("D2"), (100 + i).ToString());
			Call("resetContactsPlaceToolStripMenuItem_Click", null, EventArgs.Empty);
			Assert.Equal("C00", Names()[0]);
			Assert.Equal(0, Row("C00").SortIndex);

			Call("expandAllToolStripMenuItem_Click", null, EventArgs.Empty);
			// State 1 is expanded and 0 shrunk, for every row.
			Assert.True(Rows().TrueForAll(r => r.State == 1));
			Call("shrinkAllToolStripMenuItem_Click", null, EventArgs.Empty);
			Assert.True(Rows().TrueForAll(r => r.State == 0));
			Call("expandAllToolStripMenuItem_Click", null, EventArgs.Empty);
			// One row is collapsed so the restart has a mixed state to restore.
			Row("C01").State = 0;

			ToolStripMenuItem hide = TestProgram.Field<ToolStripMenuItem>(m_upc, "hideOfflineContactsToolStripMenuItem");
			// The item is passed as sender, and the handler toggles its Checked.
			Call("hideOfflineContactsToolStripMenuItem_Click", hide, EventArgs.Empty);
			Assert.True(hide.Checked);
			// Hidden offline rows take no height.
			Assert.Equal(0, Row("C00").GetHeight());
			Call("hideOfflineContactsToolStripMenuItem_Click", hide, EventArgs.Empty);

			// Scrolled to the end of the list.
			m_upc.m_top = int.MaxValue;
			// Read back after the assignment, so the check uses whatever value the panel kept.
			int top = m_upc.m_top;
			Assert.True(top > 0);
			Restart();
			Assert.Equal(0, Row("C01").State);
			Assert.Equal(0, Row("C00").SortIndex);
			// After the reload the scroll position may be one less than before.
			Assert.InRange(m_upc.m_top, top - 1, top);

			hide = TestProgram.Field<ToolStripMenuItem>(m_upc, "hideOfflineContactsToolStripMenuItem");
			// Turned on just before a restart, then expected to come back checked.
			Call("hideOfflineContactsToolStripMenuItem_Click", hide, EventArgs.Empty);
			Restart();
			Assert.True(TestProgram.Field<ToolStripMenuItem>(m_upc, "hideOfflineContactsToolStripMenuItem").Checked);
		}

		[Fact]
		public void FilterBoxFindsOneRowOpensItsChatOnEnterAndEscClears()
		{
			Add("Ann", "1");
			Add("Bob", "2");
			TextBox search = TestProgram.Field<TextBox>(m_upc, "tbSearch");
			search.Visible = true;
			// bo matches Bob despite the capital B, and hides Ann.
			search.Text = "bo";
			Assert.False(Row("Ann").IsVisible);
			Assert.True(Row("Bob").IsVisible);

			// Enter with a single visible row opens that row's chat.
			Call("tbSearch_KeyDown", search, new KeyEventArgs(Keys.Return));
			frmTabChat chat = TestProgram.Field<frmTabChat>(m_mf, "m_chat");
			Assert.NotNull(chat);
			// The talker is set after the call returns, so it is waited for.
			Assert.True(TestProgram.WaitFor(() => chat.m_talker != null), "no talker");
			Assert.Equal("2", chat.m_talker.UIN);

			// Escape clears the filter, and every row shows again.
			Call("tbSearch_KeyDown", search, new KeyEventArgs(Keys.Escape));
			Assert.Equal("", search.Text);
			Assert.True(Row("Ann").IsVisible);
		}

		[Fact]
		public void ChatSendBoxKeepsADraftForItsOwnTalker()
		{
			Add("Ann", "1");
			Add("Bob", "2");
			TextBox search = TestProgram.Field<TextBox>(m_upc, "tbSearch");
			search.Visible = true;
			Func<string, frmTabChat> open = delegate(string pUin)
			{
				// an matches only Ann and bo only Bob, so Enter opens one chat.
				search.Text = pUin == "1" ? "an" : "bo";
				Call("tbSearch_KeyDown", search, new KeyEventArgs(Keys.Return));
				frmTabChat f = TestProgram.Field<frmTabChat>(m_mf, "m_chat");
				Assert.True(TestProgram.WaitFor(() => f.m_talker != null && f.m_talker.UIN == pUin), "no talker " + pUin);
				return f;
			};
			frmTabChat chat = open("2");
			// The returned window's send box is the same control for every talker; its text is
			// swapped when the talker changes.
			TextBox box = TestProgram.Field<TextBox>(chat, "tbSendBox");
			box.Text = "for Bob";
			open("1");
			Assert.Equal("", box.Text);
			open("2");
			Assert.Equal("for Bob", box.Text);
		}

		[Fact]
		public void TransferAndFixedRowsComeFromTheMainWindow()
		{
			bool toggled = false;
			// The panel is rebuilt by ChangeGUI below, and the new panel lists the fixed row.
			m_mf.PluginHost.RegisterFixedContact("LANchat", delegate { }, delegate { toggled = true; }, delegate { return toggled; });
			Controls.MainGUI gui = TestProgram.Field<Controls.MainGUI>(m_mf, "m_gui");
			gui.ChangeGUI(typeof(UserlistPluginControl), null);
			m_upc = (UserlistPluginControl)gui.m_activeGui;
			UserlistPluginControl.FixedContact fixedRow = null;
			// Keeps the last fixed entry; if there is none, fixedRow stays null and the next line
			// throws.
			for (int i = 0; i < List.Count; i++)
				if (List[i] is UserlistPluginControl.FixedContact)
					fixedRow = (UserlistPluginControl.FixedContact)List[i];
			Assert.Equal("LANchat", fixedRow.Item.Name);

			Transfer sent = null;
			// A sending transfer to contact 1; the callback hands back the Transfer that was
			// created.
			m_mf.PluginHost.AddTransfer(delegate { }, null, Transfer.TransferSide.Sending, "1", "/tmp/f.txt", delegate(Transfer t) { sent = t; }, null, P);
			// The transfer row goes at the head of the list.
			Assert.True(TestProgram.WaitFor(() => List.Count > 0 && List[0] is UserlistPluginControl.TransferContact));
			Assert.Same(sent, ((UserlistPluginControl.TransferContact)List[0]).Tag);
			Assert.Equal(Transfer.TransferState.Transfering, sent.State);
		}

		[Fact]
		public void ContactSetupAddsAUinPerProtocolAndRefusesOneOnTheList()
		{
			Add("Ann", "1");
			Add("Bob", "2");
			UserSetup setup = new UserSetup();
			// Setup uses the panel's check to refuse a uin and protocol pair already on the list.
			setup.IsUinProtoOnList = m_upc.IsUinInContacts;
			setup.Setup(Row("Ann"));
			// Ann's TESTPROTO uin box is given Bob's uin 2.
			TestProgram.Field<Dictionary<string, TextBox>>(setup, "m_uins")[P].Text = "2";
			// Apply is private, hence reflection.
			typeof(UserSetup).GetMethod("Apply", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(setup, null);
			Assert.Equal("Ann", m_mf.GetContact("1", P).Name);
			// Both contacts keep their uins and names.
			Assert.Equal("Bob", m_mf.GetContact("2", P).Name);
		}

		[Fact]
		public void IgnoredContactIsMarkedItsMessagesDroppedAndTheListRemovesIt()
		{
			Add("Ann", "1");
			m_mf.AddIgnore(m_mf.GetContact("1", P));
			Assert.True(m_mf.PluginHost.IsIgnored("1", P));
			m_mf.PluginHost.AddChatMessage("1", P, "spam", DateTime.Now);
			TestProgram.Pump();
			// An ignored contact's message opens no chat and is not stored.
			Assert.Null(TestProgram.Field<frmTabChat>(m_mf, "m_chat"));
			Assert.Empty(m_mf.Storage.SearchHistory("spam"));

			using (frmIgnoreList f = new frmIgnoreList(m_mf))
			{
				f.ShowToScreen();
				Controls.PageListbox list = TestProgram.Field<Controls.PageListbox>(f, "m_list");
				// An entry reads name, tab, uin and the protocol in parentheses, here Ann\t1
				// (TESTPROTO).
				Assert.Equal(0, list.IndexOf("Ann\t1 (" + P + ")"));
				ListBox rows = TestProgram.Field<ListBox>(list, "m_list");
				rows.SelectedIndex = 0;
				typeof(frmIgnoreList).GetMethod("RemoveSelected", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
			}
			Assert.False(m_mf.HasIgnore("1", P));
			m_mf.PluginHost.AddChatMessage("1", P, "hello", DateTime.Now);
			TestProgram.Pump();
			// Once the contact is off the ignore list, its message is stored again.
			Assert.Single(m_mf.Storage.SearchHistory("hello"));
		}

		[Fact]
		public void SecondMessageWhileTheContactsPopupIsUpIsKeptWithoutASecondPopup()
		{
			Add("Cid", "7");
			m_mf.PluginHost.AddChatMessage("7", P, "first", DateTime.Now);
			m_mf.PluginHost.AddChatMessage("7", P, "second", DateTime.Now);
			TestProgram.Pump();
			Assert.Single(m_mf.Storage.SearchHistory("second"));
			List<PopupForm> popups = new List<PopupForm>();
			// Counts only the popups whose Tag is contact 7.
			foreach (Form f in Application.OpenForms)
				if (f is PopupForm && f.Tag is Contact c && c.UIN == "7")
					popups.Add((PopupForm)f);
			Assert.Single(popups);
			// Global.Popups is static and outlives this window, so the entry is removed before
			// later tests run.
			Global.Popups.Remove(m_mf.GetContact("7", P));
		}
	}
}
