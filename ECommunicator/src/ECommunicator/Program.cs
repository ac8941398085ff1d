/*
 * Starts the application. It exits early on an OS major version below 5 or when another instance
 * holds the named mutex. Otherwise it sets up crash reporting, the working directory, optional
 * file logging, the language and the skin. It then opens a profile and runs the main form. The
 * registry profile is used when its file exists and opens with the stored password. If not, a
 * profile dialog is shown, or a first-time dialog when there are no profiles. The static mutex and
 * mf are shared with other code, which closes the mutex before a restart. On exit the mutex is
 * closed and settings are saved.
 */
using System;
using System.Windows.Forms;

using ECommunicator.PluginSDK;
using ECommunicator.Classes;
using System.Threading;
using ElroTor.CrashLog;
using System.Reflection;

namespace ECommunicator
{
	static class Program
	{
		#region Program creation

		/// <summary>
		/// Serves as the mutex name and as the version sent with crash reports.
		/// </summary>
		public const string VERSION = "ECommunicator. Build 2008-05-27";

		public static Forms.MainForm mf = null;
		public static Mutex mutex = null;

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// MAIN CHECKS
			// 1. operating system version
			if (Environment.OSVersion.Version.Major < 5)
			{
				MessageBox.Show("Your operating system is not supported. Sorry.",
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			// 2. program is not running
			if (!SToolkit.Misc.CheckMutex(VERSION, out mutex))
			{
				MessageBox.Show("Program is already running!",
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// new crash handler
			CrashLog.Setup(AppDomain.CurrentDomain,
				"ECommunicator",
				"elrotor@mail.example", "report@mail.example", VERSION, (string)Tools.UserAppDataRegistry.GetValue("crashreports.server", "crashreports.example"));
			
			// correct dir path (for files openinig)
			System.IO.Directory.SetCurrentDirectory(Tools.GetExePath());
			Environment.CurrentDirectory = Tools.GetExePath();
			// "/debug" in any letter case turns on logging to a file listener.
			foreach (string arg in args)
			{
				if (string.Equals(arg, "/debug", StringComparison.InvariantCultureIgnoreCase))
				{
					Debug.LogEnabled = true;
					Debug.AddListener(new Classes.FileTraceListener());
				}
			}

			string language = (string)Tools.UserAppDataRegistry.GetValue("language");
			if (!string.IsNullOrEmpty(language))
				Classes.Language.Init(language);
			else
				Classes.Language.Init("english");
			// Routes Tools.GetLocalString through the language table loaded above.
			Tools.GetLocalString += Language.GetLocalString;

			if (!string.IsNullOrEmpty((string)Tools.UserAppDataRegistry.GetValue("skin")))
				Global.Skin = new Skin((string)Tools.UserAppDataRegistry.GetValue("skin"));
			// Covers both a missing skin key and a skin that failed to load; the failed one is
			// disposed before a Skin is built from a null stream.
			if (Global.Skin == null || !Global.Skin.Loaded)
			{
				if (Global.Skin != null)
					Global.Skin.Dispose();	// default file wasn't loaded
				Global.Skin = new Skin((System.IO.Stream)null);
			}
			
			Debug.WriteLine(Assembly.GetExecutingAssembly().GetName(false).Version, "Version");
			AppDomain.CurrentDomain.AssemblyLoad += new AssemblyLoadEventHandler(CurrentDomain_AssemblyLoad);
			Application.ApplicationExit += new EventHandler(Application_ApplicationExit);
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			string profile = (string)Tools.UserAppDataRegistry.GetValue("profile");
			string pass = (string)Tools.UserAppDataRegistry.GetValue("password");
			if (System.IO.File.Exists(profile) && Storage.TryToOpen(profile, pass))
				mf = new Forms.MainForm(profile, pass);
			else
			{
				using (Forms.frmProfiles fp = new Forms.frmProfiles())
				{
					// No profiles exist yet, so the first-time dialog creates one instead of the
					// chooser.
					if (fp.ProfilesCount == 0)
					{
						using (Forms.frmFirstTime ft = new Forms.frmFirstTime())
						{
							if (ft.ShowDialog() == System.Windows.Forms.DialogResult.OK)
								mf = new Forms.MainForm(ft.ProfileName, ft.ProfilePass);
						}
					}
					else if (fp.ShowDialog() == System.Windows.Forms.DialogResult.OK)
						mf = new Forms.MainForm(fp.ProfileName, fp.ProfilePass);
				}
			}
			// The main form may stay null if a dialog was cancelled; the app then ends without
			// running a message loop.
			if (mf != null && !mf.Disposing && !mf.IsDisposed && Global.Skin != null && Global.Skin.Loaded)
			{
				// Shows the wizard while the storage flag "main.first.run" is not set.
				if (!mf.Storage.GetBool("main.first.run"))
				{
					// wizard staff
					Forms.frmWizard wz = new Forms.frmWizard();
					wz.ShowDialog();
				}
				// Restores the window position saved in the profile storage.
				mf.Left = mf.Storage.GetInt("main.last.x");
				mf.Top = mf.Storage.GetInt("main.last.y");
				Application.Run(mf);
			}
		}

		static void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
		{
			Assembly loadedAssembly = args.LoadedAssembly;
			// Dynamic assemblies have no file location, so an empty string is logged for them.
			Debug.WriteLine(Tools.GetString("{0} ({1})", loadedAssembly.ToString(), loadedAssembly.IsDynamic ? "" : loadedAssembly.Location), "CurrentDomain_AssemblyLoad");
		}

		static void Application_ApplicationExit(object sender, EventArgs e)
		{
			// Errors from closing the mutex are swallowed so settings are still saved below.
			try
			{
				mutex.Close();
			}
			catch { }

			if (mf != null)
				mf.SaveSettings();
		}
		#endregion
	}
}
