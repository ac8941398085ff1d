using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ECommunicator.Classes;
using ECommunicator.Forms;
using ECommunicator.PluginSDK;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: ECommunicator.Tests.RemoveProfiles]

namespace ECommunicator.Tests
{
	/// <summary>
	/// Starts the program in the test process the way Program.Main does: language, built-in
	/// skin, a new profile, the main window.
	/// </summary>
	static class TestProgram
	{
		static TestProgram()
		{
			Language.Init("english");
			Tools.GetLocalString = Language.GetLocalString;
			Global.Skin = new Skin((Stream)null);
			Application.ThreadException += delegate(object sender, System.Threading.ThreadExceptionEventArgs e) { Errors.Add(e.Exception); };
			// Program.Main's own handler of loaded assemblies.
			AppDomain.CurrentDomain.AssemblyLoad += (AssemblyLoadEventHandler)Delegate.CreateDelegate(typeof(AssemblyLoadEventHandler),
				typeof(Program).GetMethod("CurrentDomain_AssemblyLoad", BindingFlags.NonPublic | BindingFlags.Static));
		}

		/// <summary>
		/// The profiles are machine-wide: the ones the tests made go when each test ends, and again
		/// when a test class that closes its window in Dispose (after the test's end) has closed it.
		/// </summary>
		public static void RemoveProfiles()
		{
			foreach (string p in s_profiles)
			{
				try
				{
					File.Delete(p);
					Directory.Delete(Path.Combine(Path.GetDirectoryName(p), Path.GetFileNameWithoutExtension(p)), true);
				}
				catch (IOException)
				{
				}
			}
		}

		private static readonly List<string> s_profiles = new List<string>();

		/// <summary>
		/// Errors the windows raised while the tests pumped their messages.
		/// </summary>
		public static readonly List<Exception> Errors = new List<Exception>();

		/// <summary>
		/// Runs the start-up above.
		/// </summary>
		public static void Init()
		{
		}

		/// <summary>
		/// A new profile, with the given plugin assemblies in its plugins folder.
		/// </summary>
		public static string NewProfile(string pPass, params Assembly[] pPlugins)
		{
			string profile = Global.CreateNewProfile("test" + Guid.NewGuid().ToString("N").Substring(0, 8), pPass);
			s_profiles.Add(profile);
			string plugins = Path.Combine(Path.Combine(Path.GetDirectoryName(profile), Path.GetFileNameWithoutExtension(profile)), "plugins");
			foreach (Assembly a in pPlugins)
				File.Copy(a.Location, Path.Combine(plugins, Path.GetFileName(a.Location)), true);
			return profile;
		}

		public static MainForm Start(string pProfile, string pPass)
		{
			MainForm.FixedItems.Clear();
			MainForm.m_transfers.Clear();
			MainForm mf = new MainForm(pProfile, pPass);
			// Work posted back by background workers comes to this thread's windows.
			System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			Program.mf = mf;
			mf.Show();
			Pump();
			return mf;
		}

		/// <summary>
		/// Lets the window's queued work run.
		/// </summary>
		public static void Pump()
		{
			for (int i = 0; i < 20; i++)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
		}

		/// <summary>
		/// Runs the window's queued work until pDone holds or the time is up.
		/// </summary>
		public static bool WaitFor(Func<bool> pDone, int pMilliseconds = 5000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(pMilliseconds);
			while (!pDone())
			{
				if (DateTime.Now > end)
					return false;
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
			return true;
		}

		public static T Field<T>(object pObject, string pName)
		{
			return (T)pObject.GetType().GetField(pName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(pObject);
		}

		/// <summary>
		/// Closes the window; an error a window raised meanwhile fails the test.
		/// </summary>
		public static void Close(MainForm pForm)
		{
			pForm.Dispose();
			Program.mf = null;
			Exception[] errors = Errors.ToArray();
			Errors.Clear();
			if (errors.Length > 0)
				throw new AggregateException(errors);
		}
	}

	/// <summary>
	/// Runs TestProgram.RemoveProfiles after each test.
	/// </summary>
	public class RemoveProfilesAttribute : Xunit.Sdk.BeforeAfterTestAttribute
	{
		public override void After(MethodInfo pMethod)
		{
			TestProgram.RemoveProfiles();
		}
	}
}
