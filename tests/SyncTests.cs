/*
 * Drives contact synchronisation, avatar and banner downloads and the crash report through a
 * running main window, with web and crash-report servers started in the test process. Start opens
 * a profile's window with an EC account and contacts and records each message box text in m_shown.
 * OpenSync reaches the synchronize panel through the main menu, and Synchronize clicks its button
 * and waits for the panel to close. The panel's private m_local and m_server dictionaries, read by
 * reflection, show which contacts are only local and which are only on the server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ECommunicator.Classes;
using ECommunicator.Forms;
using ECommunicator.PluginSDK;
using ECommunicator.Plugins;
using ElroTor.CrashLog;
using StandIns;
using Xunit;

namespace ECommunicator.Tests
{
	/// <summary>
	/// Contact synchronisation, banners, avatars and the crash report, against the stand-ins.
	/// </summary>
	public class SyncTests
	{
		/// <summary>
		/// Shared by every Start within one test, so a later assertion also sees boxes from earlier
		/// phases of the same test.
		/// </summary>
		readonly List<string> m_shown = new List<string>();

		/// <summary>
		/// The program on a profile with the test protocol, the given EC account and contacts.
		/// </summary>
		MainForm Start(string pProfile, string pAccount, string pPassword, params string[] pNames)
		{
			// Started before the window is built; a test that calls Start several times starts it
			// each time.
			new WebServer().Start();
			MainForm mf = TestProgram.Start(pProfile, "pw");
			// Set after TestProgram.Start, so it replaces whatever handler the window installed,
			// and each box's text is recorded instead of shown.
			MyMessageBox.Show = delegate(string t, string c) { m_shown.Add(t); };
			// A null account leaves the storage without EC credentials, which is how the
			// no-account test reaches the server error.
			if (pAccount != null)
			{
				mf.Storage.SetValue("ec.account", pAccount);
				mf.Storage.SetValue("ec.password", pPassword);
			}
			foreach (string name in pNames)
				mf.PluginHost.AddContact(new Contact { UIN = name.ToLower(), Name = name, Protocol = "TESTPROTO" });
			TestProgram.Pump();
			return mf;
		}

		/// <summary>
		/// Clicks the main menu's synchronize item; the panel opens once the server's list came.
		/// </summary>
		static SynchronizePlugin OpenSync(MainForm pForm)
		{
			// m_gui is private to MainForm, so it is read by reflection; BackToMenu puts the icon
			// menu in place before its item is looked up.
			Controls.MainGUI gui = TestProgram.Field<Controls.MainGUI>(pForm, "m_gui");
			gui.BackToMenu();
			var items = TestProgram.Field<List<MainGUI.IconMenuElement>>(gui.m_mainGuiMenu, "m_menuList");
			// Find returns null when no item carries this display name, so a renamed item fails
			// here with a NullReferenceException.
			items.Find(i => i.DisplayName == "Synchronize").Click(Rectangle.Empty);
			TestProgram.Pump();
			// The panel becomes active only after the server's list arrived during the pump above;
			// IsType checks its type and returns it cast.
			return Assert.IsType<SynchronizePlugin>(gui.m_activeGui);
		}

		/// <summary>
		/// Sorted so comparisons don't depend on the order in which the panel filled the
		/// dictionary.
		/// </summary>
		static string[] Keys(SynchronizePlugin pSync, string pField)
		{
			return TestProgram.Field<Dictionary<string, List<Contact>>>(pSync, pField).Keys.OrderBy(k => k).ToArray();
		}

		static string[] Names(MainForm pForm)
		{
			return pForm.PluginHost.GetContactList().ConvertAll(c => c.Name).OrderBy(n => n).ToArray();
		}

		/// <summary>
		/// A successful run disposes the panel. WaitFor's result is ignored, so a panel that stays
		/// open only costs the 5 s timeout and the caller's asserts decide.
		/// </summary>
		static void Synchronize(SynchronizePlugin pSync)
		{
			TestProgram.Field<Button>(pSync, "button1").PerformClick();
			TestProgram.WaitFor(() => pSync.IsDisposed);
		}

		/// <summary>
		/// The mouse handlers are protected, hence reflection; a wrong name makes GetMethod return
		/// null and Invoke throw.
		/// </summary>
		static void Call(Control pControl, string pMethod, MouseEventArgs pArgs)
		{
			pControl.GetType().GetMethod(pMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pControl, new object[] { pArgs });
		}

		[Fact]
		public void UploadThenAFreshProfileGetsTheSameContactsAndTheDifferencesShow()
		{
			// A fresh random account keeps lists stored by earlier runs out of this test.
			string account = "u" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@mail.example";
			// Kept so the third phase can reopen the same profile.
			string first = TestProgram.NewProfile("pw", typeof(TestPlugin).Assembly);
			MainForm mf = Start(first, account, "Secret", "Ann", "Bob");
			SynchronizePlugin sync = OpenSync(mf);
			Assert.Equal(new[] { "Ann", "Bob" }, Keys(sync, "m_local"));
			// The new account has nothing on the server yet.
			Assert.Empty(Keys(sync, "m_server"));
			Synchronize(sync);
			Assert.Contains("Work completed", m_shown);
			Assert.True(sync.IsDisposed);
			TestProgram.Close(mf);

			// A fresh profile: the server's contacts are offered beside a local one; the user
			// drops Bob with the row's button, then synchronizes.
			mf = Start(TestProgram.NewProfile("pw", typeof(TestPlugin).Assembly), account, "Secret", "Cid");
			sync = OpenSync(mf);
			Assert.Equal(new[] { "Ann", "Bob" }, Keys(sync, "m_server"));
			Assert.Equal(new[] { "Cid" }, Keys(sync, "m_local"));
			// x lies 20 pixels in from the right edge and y = 2 * 22 + 11 = 55; the test relies on
			// that point falling on Bob's row and its remove button, so these numbers follow the
			// panel's row layout.
			MouseEventArgs onBob = new MouseEventArgs(MouseButtons.Left, 1, sync.Width - 20, 2 * 22 + 11, 0);
			// The move comes before the click, as a pointer's would, with the same args for both.
			Call(sync, "OnMouseMove", onBob);
			Call(sync, "OnMouseClick", onBob);
			Assert.Equal(new[] { "Ann" }, Keys(sync, "m_server"));
			Synchronize(sync);
			// Ann came from the server and Cid stayed local; Bob, dropped from the offer, was not
			// added.
			Assert.Equal(new[] { "Ann", "Cid" }, Names(mf));
			TestProgram.Close(mf);

			// The first profile now sees Cid on the server and Bob only on its side.
			mf = Start(first, account, "Secret");
			sync = OpenSync(mf);
			// The second profile's upload left Ann and Cid on the server. Ann is on both sides, so
			// she appears in neither dictionary, while Bob still sits in the first profile.
			Assert.Equal(new[] { "Cid" }, Keys(sync, "m_server"));
			Assert.Equal(new[] { "Bob" }, Keys(sync, "m_local"));
			TestProgram.Close(mf);
		}

		[Fact]
		public void AnotherPasswordGetsNothingAndItsUploadIsRefused()
		{
			string account = "u" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@mail.example";
			MainForm mf = Start(TestProgram.NewProfile("pw", typeof(TestPlugin).Assembly), account, "Secret", "Ann");
			Synchronize(OpenSync(mf));
			TestProgram.Close(mf);

			mf = Start(TestProgram.NewProfile("pw", typeof(TestPlugin).Assembly), account, "wrong", "Eve");
			SynchronizePlugin sync = OpenSync(mf);
			// The wrong password gets no list, yet the panel still opens.
			Assert.Empty(Keys(sync, "m_server"));
			Synchronize(sync);
			Assert.Contains("Cannot update contact list on server. Please check EC account/password and try again.", m_shown);
			// A refused upload keeps the panel open, so Synchronize's wait ran out instead of
			// seeing it disposed.
			Assert.False(sync.IsDisposed);
			TestProgram.Close(mf);

			mf = Start(TestProgram.NewProfile("pw", typeof(TestPlugin).Assembly), account, "Secret");
			// The refused upload changed nothing: the right password still gets only Ann, not Eve.
			Assert.Equal(new[] { "Ann" }, Keys(OpenSync(mf), "m_server"));
			TestProgram.Close(mf);
		}

		[Fact]
		public void WithoutAnAccountTheErrorShowsAndTheMenuComesBack()
		{
			MainForm mf = Start(TestProgram.NewProfile("pw", typeof(TestPlugin).Assembly), null, null, "Ann");
			try
			{
				Controls.MainGUI gui = TestProgram.Field<Controls.MainGUI>(mf, "m_gui");
				gui.BackToMenu();
				// Clicked directly rather than through OpenSync, because OpenSync asserts that the
				// panel opened.
				TestProgram.Field<List<MainGUI.IconMenuElement>>(gui.m_mainGuiMenu, "m_menuList").Find(i => i.DisplayName == "Synchronize").Click(Rectangle.Empty);
				Assert.True(TestProgram.WaitFor(() => gui.m_activeGui == null && gui.Controls.Contains(gui.m_mainGuiMenu)));
				Assert.Contains("Error while getting contact list from server", m_shown);
			}
			finally
			{
				TestProgram.Close(mf);
			}
		}

		[Fact]
		public void AvatarAndBannersComeFromTheirServers()
		{
			MainForm mf = Start(TestProgram.NewProfile("pw", typeof(TestPlugin).Assembly), "x@mail.example", "Secret", "Ann");
			try
			{
				// The first request answers the default avatar at once; the wait below sees the
				// downloaded image take its place.
				Assert.Same(Global.Skin.DefaultAvatar, mf.PluginHost.GetAvatar("ann", false));
				Assert.True(TestProgram.WaitFor(() => mf.PluginHost.GetAvatar("ann", false) != Global.Skin.DefaultAvatar));
				// The contact list draws it unscaled in the place of the default avatar.
				Assert.Equal(Global.Skin.DefaultAvatar.Size, mf.PluginHost.GetAvatar("ann", false).Size);

				// A server that answers no avatar: the user queued behind the first is asked too.
				List<string> asked = new List<string>();
				// Port 0 lets the system pick a free port, which is read back from LocalEndpoint
				// below.
				TcpListener mute = new TcpListener(IPAddress.Loopback, 0);
				mute.Start();
				new Thread(delegate()
				{
					try
					{
						// Records the first line of each HTTP request and closes without an
						// answer. The loop ends when Stop makes AcceptTcpClient throw, and the
						// empty catch swallows that.
						while (true)
							using (TcpClient c = mute.AcceptTcpClient())
								lock (asked)
									asked.Add(new StreamReader(c.GetStream()).ReadLine());
					}
					catch (Exception)
					{
					}
				}) { IsBackground = true }.Start();
				using (var key = Tools.UserAppDataRegistry)
					key.SetValue("avatars.server", "http://127.0.0.1:" + ((IPEndPoint)mute.LocalEndpoint).Port);
				// cid is asked first and never answered; dan, queued behind it, must still be
				// requested, which the wait checks by its u=dan query.
				mf.PluginHost.GetAvatar("cid", false);
				mf.PluginHost.GetAvatar("dan", false);
				Assert.True(TestProgram.WaitFor(() => { lock (asked) return asked.Exists(l => l.Contains("u=dan")); }, 10000));
				mute.Stop();
				new WebServer().Start();

				mf.PluginHost.OpenChatWindow("ann", "TESTPROTO");
				TestProgram.Pump();
				frmTabChat chat = TestProgram.Field<frmTabChat>(mf, "m_chat");
				foreach (string panel in new[] { "adPanel1", "adPanel2" })
				{
					Controls.AdPanel ad = TestProgram.Field<Controls.AdPanel>(chat, panel);
					// Each banner panel must load an image within 15 s and keep a link to the
					// local server's ad page.
					Assert.True(TestProgram.WaitFor(() => TestProgram.Field<Image>(ad, "m_image") != null, 15000), panel);
					Assert.StartsWith("http://127.0.0.1:" + WebServer.C_PORT + "/ad.html?id=", TestProgram.Field<string>(ad, "m_url"));
				}
			}
			finally
			{
				TestProgram.Close(mf);
			}
		}

		[Fact]
		public void CrashDialogSendsTheReportWithTheErrorToItsServer()
		{
			new CrashReportServer().Start();
			// A unique message lets the final assertion pick this report out of any others the
			// server holds.
			string error = "crash " + Guid.NewGuid().ToString("N");
			Exception ex;
			// Thrown and caught so ex carries a stack trace from a real throw.
			try { throw new InvalidOperationException(error); }
			catch (Exception e) { ex = e; }
			using (CrashForm f = new CrashForm())
			{
				// The report server's address comes from the registry, with crashreports.example
				// when the value is unset.
				f.Make("ECommunicator", "elrotor@mail.example", "report@mail.example", ex, ECommunicator.Program.VERSION, (string)Tools.UserAppDataRegistry.GetValue("crashreports.server", "crashreports.example"));
				f.Show();
				TestProgram.Field<Button>(f, "m_send").PerformClick();
				// Checked straight after the click, with no pump in between.
				Assert.Equal("Sent", TestProgram.Field<Button>(f, "m_send").Text);
			}
			// Reports is filled on the server's thread, so it is read under its lock; the report
			// must contain both the message and the exception's type name.
			Assert.True(TestProgram.WaitFor(() => { lock (CrashReportServer.Reports) return CrashReportServer.Reports.Exists(r => r.Contains(error) && r.Contains("InvalidOperationException")); }));
		}
	}
}
