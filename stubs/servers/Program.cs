// The stand-in servers program, written for this project: small working servers on 127.0.0.1
// for the protocols and web services the program talks to. Each server is a class that
// implements IStandIn; on start it listens and points the program's setting for its address
// at itself.
using System;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace StandIns
{
	public interface IStandIn
	{
		void Start();
	}

	public static class Program
	{
		public static void Main(string[] args)
		{
			foreach (Type t in Assembly.GetExecutingAssembly().GetTypes())
			{
				if (typeof(IStandIn).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
				{
					((IStandIn)Activator.CreateInstance(t)).Start();
					Console.WriteLine("started " + t.Name);
				}
			}
			Console.WriteLine("ready");
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Sets a value under the program's own registry key (Tools.UserAppDataRegistry).
		/// </summary>
		public static void SetSetting(string pName, string pValue)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Torredor\ECommunicator"))
				key.SetValue(pName, pValue);
		}
	}
}
