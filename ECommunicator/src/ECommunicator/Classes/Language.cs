/*
 * Loads a key=value text file of interface strings into a shared table and looks strings up in it,
 * returning the text unchanged when no entry is found. Init must run before GetLocalString,
 * because the table is null until then.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using ECommunicator.PluginSDK;
using ElroTor.CrashLog;

namespace ECommunicator.Classes
{
	//-------------------------------------------------------------------------
	internal sealed class Language
	{
		private static Dictionary<string, string> m_language;

		//---------------------------------------------------------------------
		public static void Init(string pName)
		{
			// Each Init replaces the whole table. The file is Languages/<name>.txt beside the
			// executable, and a missing file throws.
			m_language = new Dictionary<string, string>();

			string fullpath = Path.Combine(Tools.GetExePath(), Tools.GetString(
				"Languages/{0}.txt", pName));

			using (StreamReader sr = new StreamReader(File.OpenRead(fullpath)))
			{
				while (!sr.EndOfStream)
				{
					string l = sr.ReadLine();

					if (!String.IsNullOrEmpty(l))
					{
						if (l[0] == ';')
						{
							continue;
						}

						if (l.IndexOf('=') == -1)
						{
							continue;
						}

						// Spaces are removed from keys and keys are lowercased, while the value
						// keeps everything after the first '='. So 'Send Message = a=b' stores
						// sendmessage with a=b, and a repeated key makes Add throw.
						string key = l.Substring(0, l.IndexOf('=')).Replace(" ", 
							"").Trim();

						string value = l.Substring(l.IndexOf('=') + 1).Trim();

						if (!String.IsNullOrEmpty(key) && !String.IsNullOrEmpty(value))
						{
							m_language.Add(key.ToLower(), value);
						}
					}
				}
			}
		}

		//---------------------------------------------------------------------
		public static string GetLocalString(string s)
		{
			// Normalised the same way as the keys, so 'Send Message' finds sendmessage.
			string search = s.Replace(" ", "").ToLower();

			if (m_language.ContainsKey(search))
			{
				return m_language[search];
			}

			if (!String.IsNullOrEmpty(s))
			{
				Debug.WriteLine(s, "unknown locale string");
			}
			return s;
		}
	}
}
