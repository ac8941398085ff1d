/*
 * Identifies a chat contact by its UIN and protocol name, carries display data (name, group
 * colour, status, description), and compares contacts. GetID and Match both derive an MD5 hash
 * from the lowercased UIN and protocol. They share one static cache guarded by one lock, so each
 * distinct pair is hashed only once across all instances.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using SToolkit;

namespace ECommunicator.PluginSDK
{
	/// <summary>
	/// Describes one contact.
	/// </summary>
	[Serializable]
	public class Contact : ICloneable
	{
		public string Name;
		public string GroupColor;
		public string UIN;
		public string Protocol;
		[XmlIgnore]
		public Status Status;
		[XmlIgnore]
		public string Desc;

		/// <summary>
		/// Name for serialization
		/// </summary>
		public string pName
		{
			get { return Name; }
		}
		/// <summary>
		/// UIN for serialization
		/// </summary>
		public string pUIN
		{
			get { return UIN; }
		}
		/// <summary>
		/// Protocol for serialization
		/// </summary>
		public string pProtocol
		{
			get { return Protocol; }
		}
		/// <summary>
		/// Compare 2 contact for sort
		/// </summary>
		public static int CompareName(Contact l, Contact r)
		{
			// Compares lowercased names, so "anna" and "Anna" sort as equal.
			return l.Name.ToLower().CompareTo(r.Name.ToLower());
		}
		/// <summary>
		/// Contructor
		/// </summary>
		public Contact()
		{
			// New contacts start Offline rather than with an unset status.
			Status = Status.Offline;
		}
		/// <summary>
		/// True when the hash of the given pair equals this contact's GetID ignoring case, or when
		/// UIN and protocol both match directly ignoring case; &amp;&amp; binds tighter than ||.
		/// For example, UIN "123" with Protocol "GG" matches ("123","gg"), because both lowercase
		/// to the same key.
		/// </summary>
		public bool Match(string pUIN, string pProtocol)
		{
			if (UIN == null || pUIN == null)
			{
				return false;
			}
			string arg = Tools.GetString("{0}_{1}", pUIN.ToLower(), pProtocol.ToLower());
			string ret;
			lock(_lock)
			{
				if(!m_cache.ContainsKey(arg))
				{
					m_cache.Add(arg, Crypt.HashMD5(arg));
				}
				ret = m_cache[arg];
			}

			return string.Equals(this.GetID(), ret, StringComparison.InvariantCultureIgnoreCase)
				|| string.Equals(pUIN, UIN, StringComparison.InvariantCultureIgnoreCase) 
				&& string.Equals(pProtocol, Protocol, StringComparison.InvariantCultureIgnoreCase);
		}
		public bool Match(Contact pContact)
		{
			// A null contact or one with an empty UIN never matches.
			return pContact != null && string.IsNullOrEmpty(pContact.UIN) == false ?
				Match(pContact.UIN, pContact.Protocol) : false;
		}
		/// <summary>
		/// Maps each lowercased key to its MD5 hash; shared by every instance.
		/// </summary>
		private static readonly Dictionary<string, string> m_cache = new Dictionary<string, string>();
		private static readonly object _lock = new object();
		/// <summary>
		/// Reads and fills the cache inside the lock, so concurrent callers see one entry per key.
		/// </summary>
		public string GetID()
		{
			string arg = Tools.GetString("{0}_{1}", UIN.ToLower(), Protocol.ToLower());
			lock(_lock)
			{
				if(!m_cache.ContainsKey(arg))
				{
					m_cache.Add(arg, Crypt.HashMD5(arg));
				}
				return m_cache[arg];
			}
		}
		#region ICloneable Members

		public object Clone()
		{
			// Builds a new Contact with all six fields copied.
			return new Contact()
			{
				Name = this.Name,
				Status = this.Status,
				Protocol = this.Protocol,
				UIN = this.UIN,
				Desc = this.Desc,
				GroupColor = this.GroupColor,
			};
		}

		#endregion
	}
}
