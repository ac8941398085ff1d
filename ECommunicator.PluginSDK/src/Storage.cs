/*
 * Holds settings as string pairs and history entries in memory, both guarded by m_lock. Save
 * serialises both into one buffer and writes it AES-encrypted under an MD5 hash of the password.
 * Read does the reverse and runs once, when a profile is opened. CreateNew writes an empty
 * profile, and TryToOpen tests a password on a throwaway instance without throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SToolkit;

namespace ECommunicator.PluginSDK
{
	/// <summary>
	/// The profile: settings and message history in one file, encrypted with the profile's
	/// password. The whole file is written again after each change.
	/// </summary>
	public class Storage
	{
		private const string C_MAGIC = "ECDB";
		/// <summary>
		/// Passed with Key to both Crypt AES calls, so Save and Read must use the same value.
		/// </summary>
		private const string C_CHAIN = "ECommunicator.Storage.Chain.0001";

		private readonly string m_file;
		private readonly string m_pass;
		private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();
		private readonly List<HistoryEntry> m_history = new List<HistoryEntry>();
		private readonly object m_lock = new object();

		private class HistoryEntry
		{
			public bool Sent;
			public string Uin;
			public string Text;
			public string Protocol;
			public DateTime Time;
		}

		/// <summary>
		/// Opens an existing profile; throws UnauthorizedAccessException on a wrong password.
		/// </summary>
		public Storage(string pFile, string pPass)
		{
			m_file = pFile;
			m_pass = pPass ?? string.Empty;
			if (!Read())
				throw new UnauthorizedAccessException("wrong password");
		}

		/// <summary>
		/// Skips Read, for CreateNew (nothing to read yet) and TryToOpen (which calls Read itself);
		/// pNew only selects this overload.
		/// </summary>
		private Storage(string pFile, string pPass, bool pNew)
		{
			m_file = pFile;
			m_pass = pPass ?? string.Empty;
		}

		public static void CreateNew(string pFile, string pPass)
		{
			// The folder must exist before Save writes the file.
			Directory.CreateDirectory(Path.GetDirectoryName(pFile));
			new Storage(pFile, pPass, true).Save();
		}

		public static bool TryToOpen(string pFile, string pPass)
		{
			return File.Exists(pFile) && new Storage(pFile, pPass, false).Read();
		}

		#region Settings
		public string GetString(string pKey)
		{
			string value;
			lock (m_lock)
				return m_values.TryGetValue(pKey, out value) ? value : null;
		}

		public int GetInt(string pKey)
		{
			int value;
			// A missing key or a value that is not a number gives 0, since TryParse leaves value
			// at 0 when it fails.
			int.TryParse(GetString(pKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
			return value;
		}

		public bool GetBool(string pKey)
		{
			bool value;
			bool.TryParse(GetString(pKey), out value);
			return value;
		}

		public void SetValue(string pKey, object pValue)
		{
			lock (m_lock)
			{
				// Stored with the invariant culture, for example true as "True" and 42 as "42",
				// which GetBool and GetInt read back. Save runs inside the lock, so two writers
				// never interleave.
				m_values[pKey] = Convert.ToString(pValue, CultureInfo.InvariantCulture);
				Save();
			}
		}
		#endregion

		#region History
		public void AddHistory(bool pSent, string pUin, string pText, string pProtocol, DateTime pUtc)
		{
			lock (m_lock)
			{
				m_history.Add(new HistoryEntry { Sent = pSent, Uin = pUin, Text = pText, Protocol = pProtocol, Time = pUtc });
				Save();
			}
		}

		/// <summary>
		/// The messages with one contact on the day of pDay: [sent, uin, text, invariant UTC date].
		/// </summary>
		public List<object[]> GetHistory(string pUin, string pProtocol, DateTime pDay)
		{
			List<object[]> rows = new List<object[]>();
			lock (m_lock)
				foreach (HistoryEntry e in m_history)
					if (e.Time.Date == pDay.Date && string.Equals(e.Uin, pUin, StringComparison.InvariantCultureIgnoreCase)
						&& string.Equals(e.Protocol, pProtocol, StringComparison.InvariantCultureIgnoreCase))
						rows.Add(new object[] { e.Sent, e.Uin, e.Text, e.Time.ToString(CultureInfo.InvariantCulture) });
			return rows;
		}

		/// <summary>
		/// The messages that hold pText: [uin, protocol, invariant UTC date].
		/// </summary>
		public List<object[]> SearchHistory(string pText)
		{
			List<object[]> rows = new List<object[]>();
			lock (m_lock)
				foreach (HistoryEntry e in m_history)
					if (e.Text != null && e.Text.IndexOf(pText, StringComparison.InvariantCultureIgnoreCase) >= 0)
						rows.Add(new object[] { e.Uin, e.Protocol, e.Time.ToString(CultureInfo.InvariantCulture) });
			return rows;
		}
		#endregion

		#region File
		private string Key
		{
			// Recomputed from the password on every Save and Read.
			get { return Crypt.HashMD5(m_pass); }
		}

		private void Save()
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			w.Write(C_MAGIC.ToCharArray());
			// Placeholder for the length, filled in once the buffer is complete.
			w.Write(0);
			w.Write(m_values.Count);
			foreach (KeyValuePair<string, string> kv in m_values)
			{
				w.Write(kv.Key);
				w.Write(kv.Value ?? string.Empty);
			}
			w.Write(m_history.Count);
			foreach (HistoryEntry e in m_history)
			{
				w.Write(e.Sent);
				w.Write(e.Uin ?? string.Empty);
				w.Write(e.Text ?? string.Empty);
				w.Write(e.Protocol ?? string.Empty);
				w.Write(e.Time.Ticks);
			}
			w.Flush();
			// For an empty profile the buffer is 16 bytes: 4 of magic, 4 of length, 4 for the
			// value count and 4 for the history count. So 16 is written at offset 4.
			byte[] data = ms.ToArray();
			// The length goes after the magic: decryption gives back the zero padding too.
			BitConverter.GetBytes(data.Length).CopyTo(data, 4);
			File.WriteAllBytes(m_file, Crypt.EncryptAES(data, Key, C_CHAIN));
		}

		/// <summary>
		/// False when the file does not open with this password.
		/// </summary>
		private bool Read()
		{
			byte[] data = Crypt.DecryptAES(File.ReadAllBytes(m_file), Key, C_CHAIN);
			// Fewer than 8 bytes, or first bytes other than the magic, mean this password did not
			// give back the plaintext.
			if (data.Length < 8 || System.Text.Encoding.ASCII.GetString(data, 0, 4) != C_MAGIC)
				return false;
			// The stored length limits the reader, so the padding after the last entry is never
			// parsed.
			BinaryReader r = new BinaryReader(new MemoryStream(data, 0, BitConverter.ToInt32(data, 4)));
			r.ReadBytes(8);
			for (int i = r.ReadInt32(); i > 0; i--)
				m_values[r.ReadString()] = r.ReadString();
			for (int i = r.ReadInt32(); i > 0; i--)
				m_history.Add(new HistoryEntry { Sent = r.ReadBoolean(), Uin = r.ReadString(), Text = r.ReadString(), Protocol = r.ReadString(), Time = new DateTime(r.ReadInt64(), DateTimeKind.Utc) });
			return true;
		}
		#endregion
	}
}
