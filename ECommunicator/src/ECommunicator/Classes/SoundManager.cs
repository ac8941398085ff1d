using System;
using System.Collections.Generic;
using System.Media;
using System.IO;
using ElroTor.CrashLog;

namespace ECommunicator.Classes
{
	/// <summary>
	/// Manages sounds that get played on various events in the application.
	/// Supports custom user sounds.
	/// </summary>
	public sealed class SoundManager
	{
		Dictionary<string, string> m_cache = new Dictionary<string, string>();
		
		public static readonly SoundManager Instance = new SoundManager();
		private SoundManager() { }

		public void Add(string Name, string Sound)
		{
			// Keys are stored lower-case, so names match regardless of case; an empty sound
			// removes the entry.
			string key = Name.ToLower();
			if (String.IsNullOrEmpty(Sound))
			{
				m_cache.Remove(key);
				return;
			}
			if (m_cache.ContainsKey(key))
				m_cache.Remove(key);
			m_cache.Add(key, Sound);
		}
		public void Set(Dictionary<string, string> what)
		{
			// Replaces the cache as given, without lower-casing keys, so the keys should already
			// be lower case.
			m_cache = what;
		}
		public Dictionary<string, string> Get()
		{
			// Returns a copy, so callers can edit it without touching the cache.
			return new Dictionary<string, string>(m_cache);
		}
		
		public bool IsSet(string Name)
		{
			return m_cache.ContainsKey(Name.ToLower());
		}

		/// <summary>
		/// Checks if a sound is in our cache, and if so, plays it.
		/// </summary>
		/// <param name="Name">The name of the sound.</param>
		public void CheckAndPlay(string Name)
		{
			string name = Name.ToLower();
			try
			{
				// Missing files are skipped, and any playback error is only logged.
				if (m_cache.ContainsKey(name) && File.Exists(m_cache[name]))
				{
					SoundPlayer player = new SoundPlayer(m_cache[name]);
					player.Play();
				}
			}
			catch (Exception e)
			{
				Debug.WriteLine(e.Message, "CheckAndPlay");
			}
		}

		public void Rename(string Old, string New)
		{
			string newName = New.ToLower();
			string oldName = Old.ToLower();
			if (m_cache.ContainsKey(oldName))
			{
				string s = m_cache[oldName];
				m_cache.Remove(oldName);
				// Any sound already assigned to the new name is overwritten.
				m_cache.Remove(newName);
				m_cache.Add(newName, s);
			}
		}
	}
}
