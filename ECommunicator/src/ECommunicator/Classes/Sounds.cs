/*
 * Plays the message sound: PlayMessageFirst takes a WAV path from the storage key
 * setup.msg.custom, and playMessage loads that file into a byte array, or the embedded message.wav
 * when the path is null or empty, then playData passes the bytes to Winmm PlaySound.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using ECommunicator.PluginSDK;

namespace ECommunicator.Classes
{
	internal sealed class Sounds
	{
		[DllImport("Winmm.dll")]
		public static extern bool PlaySound(byte[] data, IntPtr hMod, uint dwFlags);

		internal static void PlayMessageFirst(Storage s)
		{
			string file = s.GetString("setup.msg.custom");
			playMessage(file);
		}

		internal static void PlayMessageAlways(Storage s)
		{
			PlayMessageFirst(s);
		}

		private static void playMessage(string fileName)
		{
			string assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;

			Stream stream = null;
			if (string.IsNullOrEmpty(fileName))
			{
				// The resource name is the executing assembly's name plus .Sounds.message.wav; a
				// missing resource gives null, and nothing plays.
				stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(assemblyName + ".Sounds.message.wav");
			}
			else
			{
				stream = File.OpenRead(fileName);
			}
			if (stream == null)
				return;
			byte[] data = new byte[stream.Length];
			stream.Read(data, 0, data.Length);
			stream.Close(); stream.Dispose();
			// Playback runs synchronously on its own thread, so the caller is not held up while
			// the sound plays.
			new Thread(new ParameterizedThreadStart(playData)).Start(data);
		}
		private static void playData(object o)
		{
			byte[] data = (byte[])o;
			// 4 is SND_MEMORY, played synchronously on this thread: data is treated as a complete
			// WAV file in memory, and stays pinned until the sound has ended.
			PlaySound(data, IntPtr.Zero, 4);
			Thread.Sleep(3000);
		}
	}
}
