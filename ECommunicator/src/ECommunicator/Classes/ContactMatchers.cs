using System;
using ECommunicator.PluginSDK;

namespace ECommunicator.Classes
{
	/// <summary>
	/// Predicate for List.Find and the like: the same contact, or one with its UIN and protocol.
	/// </summary>
	public class ContactByContact
	{
		private readonly Contact m_contact;

		public ContactByContact(Contact pContact)
		{
			m_contact = pContact;
		}

		public bool Match(Contact pContact)
		{
			return ReferenceEquals(pContact, m_contact) || (pContact != null && pContact.Match(m_contact));
		}
	}

	/// <summary>
	/// Predicate: a contact with this name, case ignored.
	/// </summary>
	public class ContactByName
	{
		private readonly string m_name;

		public ContactByName(string pName)
		{
			m_name = pName;
		}

		public bool Match(Contact pContact)
		{
			return pContact != null && string.Equals(pContact.Name, m_name, StringComparison.InvariantCultureIgnoreCase);
		}
	}

	/// <summary>
	/// Predicate: a contact with this UIN on this protocol.
	/// </summary>
	public class ContactByUinPlugin
	{
		private readonly string m_uin;
		private readonly string m_protocol;

		public ContactByUinPlugin(string pUin, string pProtocol)
		{
			m_uin = pUin;
			m_protocol = pProtocol;
		}

		public bool Match(Contact pContact)
		{
			return pContact != null && m_protocol != null && pContact.Match(m_uin, m_protocol);
		}
	}
}
