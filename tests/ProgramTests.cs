/*
 * Drives the main program end to end through xUnit facts: each test either creates a fresh profile
 * and starts a MainForm, or only initialises the program, through TestProgram helpers. Tests reach
 * private fields and non-public handlers through reflection to set up controls and read results.
 * Every test that starts a MainForm closes it in a finally block, so a failed assertion still
 * closes the window. Passing the TestPlugin assembly to NewProfile is how the plugin tests get the
 * TESTPROTO protocol. The skin test saves Global.Skin and resets the registry value "skin" in its
 * finally block, because both outlive the test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ECommunicator.Classes;
using ECommunicator.Forms;
using ECommunicator.PluginSDK;
using Xunit;

namespace ECommunicator.Tests
{
	public class ProgramTests
	{
		[Fact]
		public void FirstRunShowsTheMainWindowWithIconMenuAndContactList()
		{
			string profile = TestProgram.NewProfile("pw");
			MainForm mf = TestProgram.Start(profile, "pw");
			try
			{
				// m_gui is private, so it is read by reflection. After the first start, the active
				// panel must be the user list and storage must hold FIRST_RUN as false.
				Controls.MainGUI gui = TestProgram.Field<Controls.MainGUI>(mf, "m_gui");
				Assert.IsType<Userlist.UserlistPluginControl>(gui.m_activeGui);
				Assert.False(mf.Storage.GetBool(Consts.FIRST_RUN));
				// A plugin replaced by another leaves the panel to the new one alone.
				gui.ChangeGUI(typeof(Userlist.UserlistPluginControl), null);
				Assert.False(gui.Controls.Contains(gui.m_mainGuiMenu));

				// BackToMenu returns the icon menu to the panel, and Pump lets queued window
				// messages run before the menu is narrowed and probed.
				gui.BackToMenu();
				TestProgram.Pump();
				// A menu narrower than one icon column still finds the icon under the pointer.
				gui.Width = 40;
				// OnMouseMove is non-public, so it is invoked by reflection with the pointer at
				// (10,10). No assertion follows: the check passes only if hit-testing at a
				// 40-pixel width throws nothing.
				typeof(MainGUI.IconMenuControl).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(gui.m_mainGuiMenu, new object[] { new MouseEventArgs(MouseButtons.None, 0, 10, 10, 0) });
				var items = TestProgram.Field<List<MainGUI.IconMenuElement>>(gui.m_mainGuiMenu, "m_menuList");
				// Submenu entries keep their caption in SubmenuName and plain entries keep it in
				// DisplayName, so both are collected into one list of names.
				List<string> names = items.ConvertAll(i => i.Submenu ? i.SubmenuName : i.DisplayName);
				Assert.Contains("setup", names);
				Assert.Contains("Change profile", names);
				Assert.Contains("History search", names);
				Assert.Contains("Userlist", names);
				Assert.Contains("Ignore list", names);
				// The setup submenu carries its own List, and its first entry must be the Skin
				// item.
				Assert.Equal("Skin", items.Find(i => i.Submenu && i.SubmenuName == "setup").List[0].DisplayName);
			}
			finally
			{
				TestProgram.Close(mf);
			}
		}

		[Fact]
		public void ProfileChooserOpensOnlyWithThePassword()
		{
			string profile = TestProgram.NewProfile("right");
			using (frmProfiles fp = new frmProfiles())
			{
				Assert.True(fp.ProfilesCount > 0);
				ListBox list = TestProgram.Field<ListBox>(fp, "m_list");
				// The list shows profile names without path or extension, so the created profile
				// is selected by its bare file name.
				list.SelectedIndex = list.Items.IndexOf(Path.GetFileNameWithoutExtension(profile));
				TextBox pass = TestProgram.Field<TextBox>(fp, "m_pass");
				MethodInfo open = typeof(frmProfiles).GetMethod("Open", BindingFlags.NonPublic | BindingFlags.Instance);

				// A wrong password must leave DialogResult short of OK and ProfileName null. The
				// same dialog then accepts the right password, so a failed attempt neither closes
				// it nor blocks a retry.
				pass.Text = "wrong";
				open.Invoke(fp, null);
				Assert.NotEqual(DialogResult.OK, fp.DialogResult);
				Assert.Null(fp.ProfileName);

				pass.Text = "right";
				open.Invoke(fp, null);
				Assert.Equal(DialogResult.OK, fp.DialogResult);
				// ProfileName comes back as the same string NewProfile returned.
				Assert.Equal(profile, fp.ProfileName);
			}
		}

		[Fact]
		public void FirstTimeDialogRefusesAnEmptyPassword()
		{
			TestProgram.Init();
			// A random eight-hex-digit suffix keeps the name from matching a profile left by
			// another run.
			string name = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
			using (frmFirstTime f = new frmFirstTime())
			{
				TestProgram.Field<TextBox>(f, "m_name").Text = name;
				// Create runs with the password box still empty. It must show the prompt in
				// m_info, keep the dialog open and write no .db file into the storage folder.
				typeof(frmFirstTime).GetMethod("Create", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
				Assert.Equal("type a password", TestProgram.Field<Label>(f, "m_info").Text);
				Assert.NotEqual(DialogResult.OK, f.DialogResult);
			}
			Assert.False(File.Exists(Path.Combine(Tools.GetStoragePath(), name + ".db")));
		}

		[Fact]
		public void PluginInTheProfileIsLoadedAndItsProtocolRegisteredAndInitialised()
		{
			string profile = TestProgram.NewProfile("pw", typeof(TestPlugin).Assembly);
			MainForm mf = TestProgram.Start(profile, "pw");
			try
			{
				IPluginProtocol p = mf.PluginHost.GetProtocol("TESTPROTO");
				Assert.NotNull(p);
				// The description reads "initialised" only after TestProtocol.Init has run. This
				// shows the host calls Init on a registered protocol, and does not stop at the
				// plugin's Load.
				Assert.Equal("initialised", p.GetMyDescription());
			}
			finally
			{
				TestProgram.Close(mf);
			}
		}

		[Fact]
		public void WindowPlaceAndContactsSurviveARestart()
		{
			string profile = TestProgram.NewProfile("pw");
			MainForm mf = TestProgram.Start(profile, "pw");
			mf.Left = 123;
			mf.Top = 77;
			mf.PluginHost.AddContact(new Contact { Name = "Bob", UIN = "42", Protocol = "GG" });
			TestProgram.Pump();
			// mf.Close() runs the form's own closing path before TestProgram.Close. The saved
			// LAST_X and LAST_Y are then read through a new Storage opened on the same file and
			// password.
			mf.Close();
			TestProgram.Close(mf);

			Storage s = new Storage(profile, "pw");
			Assert.Equal(123, s.GetInt(Consts.LAST_X));
			Assert.Equal(77, s.GetInt(Consts.LAST_Y));
			mf = TestProgram.Start(profile, "pw");
			try
			{
				// The contact was added under "GG" and is looked up as "gg", so the protocol match
				// must not depend on case.
				Assert.Equal("Bob", mf.GetContact("42", "gg").Name);
			}
			finally
			{
				TestProgram.Close(mf);
			}
		}

		[Fact]
		public void SkinChooserSwitchesTheSkinAndKeepsItForAFileWithABadNumberOrAnUnreadablePicture()
		{
			TestProgram.Init();
			string folder = Path.Combine(Tools.GetExePath(), "skins");
			Directory.CreateDirectory(folder);
			string file = Path.Combine(folder, "green.xml"), bad = Path.Combine(folder, "bad.xml");
			File.WriteAllText(file, "<skin><BackColor1>#00FF00</BackColor1><AvaSize>40</AvaSize></skin>");
			// "4O" ends with a letter, not a digit, so AvaSize cannot be read as a number.
			File.WriteAllText(bad, "<skin><AvaSize>4O</AvaSize></skin>");
			Directory.CreateDirectory(Path.Combine(folder, "icons"));
			// A file that keeps the icon's name but holds text makes the skin's picture
			// unreadable.
			File.WriteAllText(Path.Combine(folder, "icons", "skin.png"), "not a picture");
			Skin old = Global.Skin;
			try
			{
				using (frmSkinChoose f = new frmSkinChoose())
				{
					ListBox list = TestProgram.Field<ListBox>(f, "m_list");
					MethodInfo apply = typeof(frmSkinChoose).GetMethod("Apply", BindingFlags.NonPublic | BindingFlags.Instance);
					list.SelectedIndex = list.Items.IndexOf("green");
					// Green is applied first and bad second. The failed second load must show
					// "skin not loaded" and leave the green skin in force, which the asserts after
					// the dialog check.
					apply.Invoke(f, null);
					list.SelectedIndex = list.Items.IndexOf("bad");
					apply.Invoke(f, null);
					Assert.Equal("skin not loaded", TestProgram.Field<Label>(f, "m_info").Text);
				}
				Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), Global.Skin.BackColor1.ToArgb());
				// The icon menu's picture cannot be read: it is blank, as a missing one.
				Assert.NotNull(Global.Skin.GetBitmap(@"icons\skin.png"));
				// The registry value "skin" holds the full path of the last skin that loaded. It
				// stays green.xml because bad.xml failed.
				using (var key = Tools.UserAppDataRegistry)
					Assert.Equal(file, key.GetValue("skin"));
			}
			finally
			{
				// Global.Skin and the registry value outlive this test, so both are put back here.
				Global.Skin = old;
				using (var key = Tools.UserAppDataRegistry)
					key.SetValue("skin", string.Empty);
				File.Delete(file);
				File.Delete(bad);
				Directory.Delete(Path.Combine(folder, "icons"), true);
			}
		}

		[Fact]
		public void LanguageFileTranslatesCaptions()
		{
			TestProgram.Init();
			// Captions with different casing come back in the form the file gives. A key the file
			// lacks is returned unchanged.
			Assert.Equal("Change profile", Tools.GetLocalString("change profile"));
			Assert.Equal("History search", Tools.GetLocalString("History Search"));
			Assert.Equal("not in the file", Tools.GetLocalString("not in the file"));
		}

		[Fact]
		public void ImageEditorDrawsUnderThePointerAtTheEndOfALargeImage()
		{
			TestProgram.Init();
			using (frmImageEditor f = new frmImageEditor(new Contact { Name = "Ann", UIN = "1", Protocol = "GG" }, null))
			{
				f.Show();
				// The source bitmap is disposed right after SetupBitmap, yet m_bitmap is read
				// later. The editor therefore works on a bitmap of its own.
				using (Bitmap picture = new Bitmap(2000, 1500))
					f.SetupBitmap(picture);
				TestProgram.Pump();
				// Scrolled to the end of a received picture, then the window is enlarged.
				foreach (ScrollBar sb in new ScrollBar[] { TestProgram.Field<HScrollBar>(f, "hScrollBar"), TestProgram.Field<VScrollBar>(f, "vScrollBar") })
					sb.Value = sb.Maximum - sb.LargeChange + 1;
				// Growing the window after scrolling to the end shrinks the scroll range while the
				// position sits at its old maximum.
				f.Size = new Size(f.Width + 40, f.Height + 40);
				TestProgram.Pump();
				Panel panel = TestProgram.Field<Panel>(f, "panel");
				// at is the bitmap point under panel pixel (10,10) once the view rests at the
				// bottom-right corner. For a 400×300 panel that is (2000-400+10, 1500-300+10) =
				// (1610, 1210).
				Point at = new Point(2000 - panel.Width + 10, 1500 - panel.Height + 10);
				// A left press at (10,10) followed by a drag to (12,10) draws a short stroke. The
				// pixel one to the right of at lies on it and must be white.
				typeof(frmImageEditor).GetMethod("panel_MouseDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { panel, new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) });
				typeof(frmImageEditor).GetMethod("panel_MouseMove", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { panel, new MouseEventArgs(MouseButtons.Left, 0, 12, 10, 0) });
				Assert.Equal(Color.White.ToArgb(), TestProgram.Field<Bitmap>(f, "m_bitmap").GetPixel(at.X + 1, at.Y).ToArgb());
			}
		}

		[Fact]
		public void IncomingMessageShowsItsTextAsTypedAndPlaysTheCustomSoundAnotherProgramReads()
		{
			MainForm mf = TestProgram.Start(TestProgram.NewProfile("pw", typeof(TestPlugin).Assembly), "pw");
			// GetTempFileName creates an empty file to serve as the custom sound. It is held open
			// read-only with FileShare.Read while the message arrives, so playback must cope with
			// another reader holding the file.
			string sound = Path.GetTempFileName();
			try
			{
				mf.Storage.SetValue("setup.msg.custom", sound);
				using (new FileStream(sound, FileMode.Open, FileAccess.Read, FileShare.Read))
					mf.PluginHost.AddChatMessage("42", "TESTPROTO", "Tom & Jerry <b>x</b> \"q\"", DateTime.Now);
				Controls.ChatBox box = TestProgram.Field<Controls.ChatBox>(TestProgram.Field<frmTabChat>(mf, "m_chat"), "chatBox1");
				// The ampersand, the tag-like text and the quotes must appear literally in the
				// chat text, not be read as markup. On failure, the body text is shown.
				Assert.True(TestProgram.WaitFor(() => box.Body().outerText.Contains("Tom & Jerry <b>x</b> \"q\"")), box.Body().outerText);
				// The sender added as a contact: the same conversation, now under the contact's name, shows the next line.
				mf.PluginHost.AddContact(new Contact { UIN = "42", Protocol = "TESTPROTO", Name = "Tom" });
				mf.PluginHost.AddChatMessage("42", "TESTPROTO", "again", DateTime.Now);
				// After the contact is added, the conversation's element is found by the id "Tom".
				// It must hold the new line, stay visible (display "block") and still show the
				// earlier text.
				Assert.True(TestProgram.WaitFor(() => box.GetElementById("Tom") != null && box.GetElementById("Tom").outerText.Contains("again")));
				Assert.Equal("block", box.GetElementById("Tom").style.display);
				Assert.Contains("Tom & Jerry", box.GetElementById("Tom").outerText);
			}
			finally
			{
				TestProgram.Close(mf);
				File.Delete(sound);
			}
		}

		[Fact]
		public void ConferenceMemberListThatEmptiesStillPaints()
		{
			// The list shown, then its last member leaves: the empty list is painted.
			MainForm mf = TestProgram.Start(TestProgram.NewProfile("pw"), "pw");
			try
			{
				// RequestWindow returns the id under which the window is stored in m_multiChats.
				int id = mf.PluginHost.MultiChatBox.RequestWindow("room", "tlen", new List<Contact> { new Contact { UIN = "ann", Name = "Ann", Protocol = "tlen" } });
				frmTabChat f = TestProgram.Field<Dictionary<int, frmTabChat>>(mf, "m_multiChats")[id];
				f.Show();
				// ShowHideUsersClick opens the member list, so that the list is on screen before
				// its only member leaves.
				typeof(frmTabChat).GetMethod("ShowHideUsersClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
				TestProgram.Pump();
				mf.PluginHost.MultiChatBox.DelUser(id, "ann");
				TestProgram.Pump();
				// Refresh forces a repaint of the now empty list. The test passes as long as
				// painting and pumping throw nothing.
				TestProgram.Field<frmUsers>(f, "m_multiUsers").Refresh();
				TestProgram.Pump();
			}
			finally
			{
				TestProgram.Close(mf);
			}
		}
	}

	/// <summary>
	/// A plugin with a protocol, for the plugin loader test.
	/// </summary>
	public class TestPlugin : IPlugin
	{
		public void Load(PluginHost pHost)
		{
			// Load only registers the protocol. The host is expected to call TestProtocol.Init
			// itself.
			pHost.RegisterProtocol(new TestProtocol());
		}

		public string QueryInfo()
		{
			return "test";
		}

		class TestProtocol : IPluginProtocol
		{
			/// <summary>
			/// The description stays empty until Init runs, which lets the loader test tell whether
			/// Init was called.
			/// </summary>
			string m_desc = string.Empty;
			public string GetName() { return "TESTPROTO"; }
			public void Init(PluginHost pHost) { m_desc = "initialised"; }
			public string GetMyDescription() { return m_desc; }
			public void Connect() { }
			public void Disconnect() { }
			public void SetStatus(Status pStatus) { }
			public void AddContact(Contact pContact) { }
			public void RemoveContact(Contact pContact) { }
			/// <summary>
			/// Each call returns a new blank 16×16 bitmap. All the other members are inert.
			/// </summary>
			public Bitmap GetStatusIcon(Status pStatus, string pDesc) { return new Bitmap(16, 16); }
			public bool IsConnected() { return false; }
			public ConnectState State() { return ConnectState.Disconnected; }
			public void SendMessage(string pUin, string pMessage) { }
			public ISearchControl GetSearchControl() { return null; }
			public void SendMultiMessage(string pMessage, List<Contact> pUins, int pConferenceWindowId) { }
			public int StartMultiChat(List<Contact> pUins) { return 0; }
			public void EndMultiChat(int pId, List<Contact> pUins) { }
			public void SetDescription(string pDesc) { }
			public Status GetMyStatus() { return Status.Offline; }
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
