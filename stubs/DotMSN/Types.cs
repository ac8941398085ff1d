// Stand-in for XihSolutions.DotMSN, written for this project: the data types, events and
// delegates of the library that the MSN plugin uses (see Messenger.cs for the connection).
using System;
using System.Collections.Generic;

namespace XihSolutions.DotMSN
{
	public enum PresenceStatus
	{
		Unknown, Online, Busy, Idle, BRB, Away, Phone, Lunch, Offline, Hidden
	}

	/// <summary>
	/// The server's lists, as bits of one number (the server's LST line carries them).
	/// </summary>
	[Flags]
	public enum MSNLists
	{
		None = 0, ForwardList = 1, AllowedList = 2, BlockedList = 4, ReverseList = 8
	}

	public class DotMSNException : Exception
	{
		public DotMSNException(string pMessage) : base(pMessage)
		{
		}
	}

	public class Credentials
	{
		public string Account;
		public string Password;
		public string ClientID;
		public string ClientCode;
	}

	public class Contact
	{
		public string Mail;
		public string Name;
		public PresenceStatus Status = PresenceStatus.Offline;
		internal MSNLists Lists;

		public bool OnBlockedList
		{
			get { return (Lists & MSNLists.BlockedList) != 0; }
		}
	}

	/// <summary>
	/// The signed-in user; setting Status sends it to the server, which confirms it.
	/// </summary>
	public class Owner : Contact
	{
		private readonly Messenger m_messenger;

		internal Owner(Messenger pMessenger)
		{
			m_messenger = pMessenger;
		}

		public new PresenceStatus Status
		{
			get { return base.Status; }
			set { m_messenger.Nameserver.SetPresenceStatus(value); }
		}

		internal void Confirm(PresenceStatus pStatus)
		{
			base.Status = pStatus;
		}
	}

	/// <summary>
	/// Every contact the server named, keyed by mail; the indexer adds an unknown one.
	/// </summary>
	public class ContactList
	{
		private readonly Dictionary<string, Contact> m_contacts = new Dictionary<string, Contact>(StringComparer.OrdinalIgnoreCase);

		public Contact this[string pMail]
		{
			get
			{
				lock (m_contacts)
				{
					Contact c;
					if (!m_contacts.TryGetValue(pMail, out c))
						m_contacts[pMail] = c = new Contact { Mail = pMail, Name = pMail };
					return c;
				}
			}
		}

		public IEnumerable<Contact> All
		{
			get { return On(MSNLists.None); }
		}

		public IEnumerable<Contact> Forward
		{
			get { return On(MSNLists.ForwardList); }
		}

		public IEnumerable<Contact> Allowed
		{
			get { return On(MSNLists.AllowedList); }
		}

		/// <summary>
		/// A copy, so the caller may change the lists while it walks it.
		/// </summary>
		private List<Contact> On(MSNLists pList)
		{
			lock (m_contacts)
				return new List<Contact>(m_contacts.Values).FindAll(c => (c.Lists & pList) == pList);
		}

		internal void Clear()
		{
			lock (m_contacts)
				m_contacts.Clear();
		}
	}

	public class TextMessage
	{
		public string Text;

		public TextMessage(string pText)
		{
			Text = pText;
		}
	}

	public class ExceptionEventArgs : EventArgs
	{
		public readonly Exception Exception;

		public ExceptionEventArgs(Exception pException)
		{
			Exception = pException;
		}
	}

	public class ContactEventArgs : EventArgs
	{
		public readonly Contact Contact;

		public ContactEventArgs(Contact pContact)
		{
			Contact = pContact;
		}
	}

	public class ContactStatusChangeEventArgs : ContactEventArgs
	{
		public ContactStatusChangeEventArgs(Contact pContact) : base(pContact)
		{
		}
	}

	public class StatusChangeEventArgs : EventArgs
	{
	}

	public class ListMutateEventArgs : EventArgs
	{
		public readonly Contact Contact;
		public readonly MSNLists AffectedList;

		public ListMutateEventArgs(Contact pContact, MSNLists pList)
		{
			Contact = pContact;
			AffectedList = pList;
		}
	}

	public class NewMailEventArgs : EventArgs
	{
		public string From;
		public string FromEmail;
		public string Subject;
		public Uri MessageUrl;
	}

	public class MSNErrorEventArgs : EventArgs
	{
	}

	public class SignedOffEventArgs : EventArgs
	{
	}

	public class SBCreatedEventArgs : EventArgs
	{
		public readonly SBMessageHandler Switchboard;
		/// <summary>
		/// The conversation that asked for the switchboard; null when a contact invited us.
		/// </summary>
		public readonly object Initiator;

		public SBCreatedEventArgs(SBMessageHandler pSwitchboard, object pInitiator)
		{
			Switchboard = pSwitchboard;
			Initiator = pInitiator;
		}
	}

	public class ConversationCreatedEventArgs : EventArgs
	{
	}

	public class TextMessageEventArgs : EventArgs
	{
		public readonly TextMessage Message;
		public readonly Contact Sender;

		public TextMessageEventArgs(TextMessage pMessage, Contact pSender)
		{
			Message = pMessage;
			Sender = pSender;
		}
	}

	public delegate void ConversationCreatedEventHandler(object sender, ConversationCreatedEventArgs e);
	public delegate void ContactChangedEventHandler(object sender, ContactEventArgs e);
	public delegate void ContactStatusChangedEventHandler(object sender, ContactStatusChangeEventArgs e);
	public delegate void ListMutatedAddedEventHandler(object sender, ListMutateEventArgs e);
	public delegate void NewMailEventHandler(object sender, NewMailEventArgs e);
	public delegate void SignedOffEventHandler(object sender, SignedOffEventArgs e);
	public delegate void SBCreatedEventHandler(object sender, SBCreatedEventArgs e);
	public delegate void SBChangedEventHandler(object sender, EventArgs e);
	public delegate void TextMessageReceivedEventHandler(object sender, TextMessageEventArgs e);
}

namespace XihSolutions.DotMSN.Core
{
	public delegate void ProcessorExceptionEventHandler(object sender, ExceptionEventArgs e);
	public delegate void HandlerExceptionEventHandler(object sender, ExceptionEventArgs e);
	public delegate void ErrorReceivedEventHandler(object sender, MSNErrorEventArgs e);
}
