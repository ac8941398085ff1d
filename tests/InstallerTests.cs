using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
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
		static InstallerTests()
		{
			string folder = Path.Combine(Path.GetTempPath(), "ectest_plugins");
			Directory.CreateDirectory(folder);
			foreach (Type t in new[] { typeof(Installer), typeof(ECommunicator.Plugins.LanChat) })
				File.Copy(t.Assembly.Location, Path.Combine(folder, Path.GetFileName(t.Assembly.Location)), true);
			new StandIns.PluginListServer(folder).Start();
		}

		static string Folder(string pProfile)
		{
			return Path.Combine(Path.GetDirectoryName(pProfile), Path.GetFileNameWithoutExtension(pProfile));
		}

		[Fact]
		public void ListIsReadIntoCategoriesInstalledAndNewPlugins()
		{
			string profile = TestProgram.NewProfile("pw", typeof(Installer).Assembly);
			PluginDownloader.path = Folder(profile);
			object[] lists = PluginDownloader.GetAllLists();
			var cats = (List<CategoryInfo>)lists[0];
			var local = (List<PluginInfo>)lists[1];
			var fresh = (List<PluginInfo>)lists[2];
			Assert.Equal("Plugins", Assert.Single(cats).name);
			Assert.NotNull(cats[0].icon);
			Assert.Equal("Plugins", Assert.Single(local).Category);
			Assert.Equal("PluginInstaller", local[0].AssemblyName);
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
			MyMessageBox.Show = delegate(string t, string c) { lock (shown) shown.Add(t); };
			MyMessageBox.QuestionBox = delegate(string q, VoidHandler yes, VoidHandler no) { yes(); };
			try
			{
				var menu = TestProgram.Field<Controls.MainGUI>(mf, "m_gui").m_mainGuiMenu;
				var items = TestProgram.Field<List<IconMenuElement>>(menu, "m_menuList");
				IconMenuElement installer = items.Find(i => i.SubmenuName == "Installer");
				installer.Click(new Rectangle(0, 0, 200, 200));
				IconMenuElement plugins = installer.List.Find(i => i.SubmenuName == "Plugins");
				plugins.Click(Rectangle.Empty);
				IconMenuElement lan = plugins.List.Find(i => i.DisplayName == "ECommunicatorPlugins");
				object[] args = (object[])lan.Object;

				((EventHandler)args[1])("ECommunicatorPlugins", EventArgs.Empty);
				string file = Path.Combine(Path.Combine(Folder(profile), "plugins"), "ECommunicatorPlugins.dll");
				Assert.True(TestProgram.WaitFor(() => { lock (shown) return shown.Contains("Changes will take place on next start of communicator."); }));
				Assert.Equal(new FileInfo(typeof(ECommunicator.Plugins.LanChat).Assembly.Location).Length, new FileInfo(file).Length);

				IconMenuElement remove = installer.List.Find(i => i.SubmenuName == "Remove");
				remove.Click(Rectangle.Empty);
				remove.List.Find(i => i.DisplayName == "ECommunicatorPlugins").Click(Rectangle.Empty);
				Assert.False(File.Exists(file));
				Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file), "ECommunicatorPlugins*.dl_"));
			}
			finally
			{
				TestProgram.Close(mf);
			}
		}
	}
}
