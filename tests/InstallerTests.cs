using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ECommunicator.Forms;
using ECommunicator.MainGUI;
using ECommunicator.PluginSDK;
using PluginInstaller;
using Xunit;

namespace ECommunicator.Tests
{
	/// <summary>
	/// The installer against the stand-in plugin list, which offers the build's plugins.
	/// </summary>
	public class InstallerTests
	{
		/// <summary>
		/// Runs once, before the first test of the class; both servers and the listening thread
		/// then stay up for the rest of the process.
		/// </summary>
		static InstallerTests()
		{
			string folder = Path.Combine(Path.GetTempPath(), "ectest_plugins");
			// The copies overwrite earlier ones, so a rerun against a changed build serves the new
			// assemblies.
			Directory.CreateDirectory(folder);
			foreach (Type t in new[] { typeof(Installer), typeof(ECommunicator.Plugins.LanChat) })
				File.Copy(t.Assembly.Location, Path.Combine(folder, Path.GetFileName(t.Assembly.Location)), true);
			new StandIns.PluginListServer(folder).Start();
			// The listener's prefix ends in a slash, as HttpListener requires, so every path under
			// C_LISTS reaches this loop.
			HttpListener lists = new HttpListener();
			lists.Prefixes.Add(C_LISTS);
			lists.Start();
			// A background thread, so the endless loop does not keep the process alive; it answers
			// one request at a time.
			new Thread(delegate()
			{
				while (true)
				{
					HttpListenerContext c = lists.GetContext();
					string list;
					// AbsolutePath drops host and query, so a request for C_LISTS + "list.xml"
					// looks up "/list.xml". Any other path, such as games.png or
					// PluginInstaller.dll, gets 404, which is how the listed icons and the newer
					// file are not found.
					if (s_lists.TryGetValue(c.Request.Url.AbsolutePath, out list))
						c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(list), 0, Encoding.UTF8.GetByteCount(list));
					else
						c.Response.StatusCode = 404;
					// Closing the response sends it; a client reading the body would otherwise
					// wait.
					c.Response.Close();
				}
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Lists written by hand, served at C_LISTS; anything else there is not found. The one
		/// plugin offered is a newer PluginInstaller whose file and icon are missing.
		/// </summary>
		const string C_LISTS = "http://127.0.0.1:18091/";
		static readonly Dictionary<string, string> s_lists = new Dictionary<string, string>
		{
			{ "/list.xml", "<?xml version=\"1.0\"?><plugins><categories><cat name=\"Plugins\" iconurl=\"" + StandIns.PluginListServer.C_PREFIX + "icon.png\"></cat>" +
				"<cat name=\"Games\" iconurl=\"" + C_LISTS + "games.png\" /></categories><item><name>PluginInstaller</name><description>newer</description><version>9.9.9.9</version>" +
				"<category>Plugins</category><url>" + C_LISTS + "PluginInstaller.dll</url><iconurl>" + C_LISTS + "installer.png</iconurl><author>ECommunicator</author><assembly>PluginInstaller</assembly></item></plugins>" },
			{ "/beta.xml", "<?xml version=\"1.0\"?><plugins><item><name>PluginInstaller</name><version>beta</version><assembly>PluginInstaller</assembly></item></plugins>" },
		};

		/// <summary>
		/// Points the installer at pUrl; returns where it pointed.
		/// </summary>
		static string UseList(string pUrl)
		{
			// Reads the downloader's private static field by name; the previous value is returned
			// so the caller can restore it.
			FieldInfo url = typeof(PluginDownloader).GetField("url", BindingFlags.NonPublic | BindingFlags.Static);
			string was = (string)url.GetValue(null);
			url.SetValue(null, pUrl);
			return was;
		}

		static string Folder(string pProfile)
		{
			// Drops the extension from the profile path, giving the folder beside it with the same
			// name, e.g. a profile at dir/p.db gives dir/p; installed plugins sit in its plugins
			// subfolder.
			return Path.Combine(Path.GetDirectoryName(pProfile), Path.GetFileNameWithoutExtension(pProfile));
		}

		[Fact]
		public void ListIsReadIntoCategoriesInstalledAndNewPlugins()
		{
			// The profile loads only the installer assembly, so the installed list can hold just
			// PluginInstaller.
			string profile = TestProgram.NewProfile("pw", typeof(Installer).Assembly);
			PluginDownloader.path = Folder(profile);
			// The result is an object array the test reads as categories, installed plugins and
			// plugins not yet installed, in that order.
			object[] lists = PluginDownloader.GetAllLists();
			var cats = (List<CategoryInfo>)lists[0];
			var local = (List<PluginInfo>)lists[1];
			var fresh = (List<PluginInfo>)lists[2];
			Assert.Equal("Plugins", Assert.Single(cats).name);
			Assert.NotNull(cats[0].icon);
			Assert.Equal("Plugins", Assert.Single(local).Category);
			Assert.Equal("PluginInstaller", local[0].AssemblyName);
			// The LAN chat plugin lives in the ECommunicatorPlugins assembly, so its listed
			// version must equal the version of the copy the server serves.
			PluginInfo lan = fresh.Find(p => p.AssemblyName == "ECommunicatorPlugins");
			Assert.Equal(typeof(ECommunicator.Plugins.LanChat).Assembly.GetName().Version, lan.Version);
			Assert.StartsWith(StandIns.PluginListServer.C_PREFIX + "files/", lan.Url[0]);
		}

		[Fact]
		public void InstallWritesThePluginAndRemoveRenamesIt()
		{
			string profile = TestProgram.NewProfile("pw", typeof(Installer).Assembly);
			MainForm mf = TestProgram.Start(profile, "pw");
			List<string> shown = new List<string>();
			// Recording the texts lets the test wait for the installer's asynchronous result;
			// QuestionBox answers yes at once so the removal goes ahead without a dialog.
			MyMessageBox.Show = delegate(string t, string c) { lock (shown) shown.Add(t); };
			MyMessageBox.QuestionBox = delegate(string q, VoidHandler yes, VoidHandler no) { yes(); };
			try
			{
				var menu = TestProgram.Field<Controls.MainGUI>(mf, "m_gui").m_mainGuiMenu;
				var items = TestProgram.Field<List<IconMenuElement>>(menu, "m_menuList");
				IconMenuElement installer = items.Find(i => i.SubmenuName == "Installer");
				// Clicking Installer fills its List; clicking Plugins then fills that entry's List
				// with the offered plugins.
				installer.Click(new Rectangle(0, 0, 200, 200));
				IconMenuElement plugins = installer.List.Find(i => i.SubmenuName == "Plugins");
				plugins.Click(Rectangle.Empty);
				IconMenuElement lan = plugins.List.Find(i => i.DisplayName == "ECommunicatorPlugins");
				// The menu entry's Object is an argument array whose second element is the install
				// handler, called below with the assembly name as sender.
				object[] args = (object[])lan.Object;

				((EventHandler)args[1])("ECommunicatorPlugins", EventArgs.Empty);
				string file = Path.Combine(Path.Combine(Folder(profile), "plugins"), "ECommunicatorPlugins.dll");
				// The download finishes off the test thread, so the success text is waited for
				// rather than checked at once.
				Assert.True(TestProgram.WaitFor(() => { lock (shown) return shown.Contains("Changes will take place on next start of communicator."); }));
				// Equal length with the served assembly shows the whole file was written.
				Assert.Equal(new FileInfo(typeof(ECommunicator.Plugins.LanChat).Assembly.Location).Length, new FileInfo(file).Length);

				IconMenuElement remove = installer.List.Find(i => i.SubmenuName == "Remove");
				remove.Click(Rectangle.Empty);
				remove.List.Find(i => i.DisplayName == "ECommunicatorPlugins").Click(Rectangle.Empty);
				Assert.False(File.Exists(file));
				// Removal renames rather than deletes: the dll is gone and exactly one
				// ECommunicatorPlugins file with the .dl_ extension is left in its folder.
				Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file), "ECommunicatorPlugins*.dl_"));
			}
			finally
			{
				// Closing in finally keeps a failed assertion from leaving the main window open
				// for later tests.
				TestProgram.Close(mf);
			}
		}

		[Fact]
		public void ACategoryWithAnEndTagAndIconsThatAreNotFoundStillGiveTheList()
		{
			string profile = TestProgram.NewProfile("pw", typeof(Installer).Assembly);
			PluginDownloader.path = Folder(profile);
			string was = UseList(C_LISTS + "list.xml");
			try
			{
				object[] lists = PluginDownloader.GetAllLists();
				var cats = (List<CategoryInfo>)lists[0];
				Assert.Equal(new[] { "Plugins", "Games" }, cats.ConvertAll(c => c.name));
				Assert.NotNull(cats[0].icon);
				Assert.Null(cats[1].icon);
				// The installed PluginInstaller entry carries the description given in the list.
				Assert.Equal("newer", Assert.Single((List<PluginInfo>)lists[1]).Description);
				Assert.Equal(new Version(9, 9, 9, 9), Assert.Single((List<PluginInfo>)lists[2]).Version);
			}
			finally
			{
				UseList(was);
			}
		}

		[Fact]
		public void AFailedUpdateKeepsTheWorkingPluginAndAListThatCannotBeReadEndsTheWait()
		{
			string profile = TestProgram.NewProfile("pw", typeof(Installer).Assembly);
			MainForm mf = TestProgram.Start(profile, "pw");
			List<string> shown = new List<string>();
			MyMessageBox.Show = delegate(string t, string c) { lock (shown) shown.Add(t); };
			string was = UseList(C_LISTS + "list.xml");
			try
			{
				var items = TestProgram.Field<List<IconMenuElement>>(TestProgram.Field<Controls.MainGUI>(mf, "m_gui").m_mainGuiMenu, "m_menuList");
				IconMenuElement installer = items.Find(i => i.SubmenuName == "Installer");
				installer.Click(new Rectangle(0, 0, 200, 200));
				IconMenuElement plugins = installer.List.Find(i => i.SubmenuName == "Plugins");
				plugins.Click(Rectangle.Empty);
				object[] args = (object[])plugins.List.Find(i => i.DisplayName == "PluginInstaller").Object;
				string file = Path.Combine(Path.Combine(Folder(profile), "plugins"), "PluginInstaller.dll");
				// Length before the update, to show below that the failed download did not touch
				// the working file.
				long length = new FileInfo(file).Length;

				((EventHandler)args[1])("PluginInstaller", EventArgs.Empty);
				// The download of C_LISTS + "PluginInstaller.dll" gets 404, so some message
				// appears, but not the success text, and the file keeps its length.
				Assert.True(TestProgram.WaitFor(() => { lock (shown) return shown.Count > 0; }));
				Assert.DoesNotContain("Changes will take place on next start of communicator.", shown);
				Assert.Equal(length, new FileInfo(file).Length);

				// The wait form is closed by hand if the installer leaves it open.
				bool left = false;
				// A Windows Forms timer ticks on this thread's message loop, so it can only fire
				// while the click below is pumping messages, for instance under a modal wait form.
				System.Windows.Forms.Timer guard = new System.Windows.Forms.Timer { Interval = 10000 };
				guard.Tick += delegate
				{
					guard.Stop();
					foreach (Form f in Application.OpenForms)
						if (f is WaitForm)
						{
							((WaitForm)f).m_ignoreClose = false;
							left = true;
							f.Close();
							break;
						}
				};
				// The unreadable beta list should end the wait by itself; the guard fires only if
				// it does not, after 10 seconds.
				UseList(C_LISTS + "beta.xml");
				guard.Start();
				installer.Click(new Rectangle(0, 0, 200, 200));
				guard.Stop();
				// left stays false only when the installer closed its own wait form before the
				// guard fired.
				Assert.False(left);
			}
			finally
			{
				// The URL is restored before the window closes, so later tests see the default
				// list.
				UseList(was);
				TestProgram.Close(mf);
			}
		}
	}
}
