// Stand-in for XihSolutions.DotMSN, written for this project: conversations and their
// switchboards (see Messenger.cs). A switchboard is one connection to the stand-in server's
// switchboard, where the contacts invited to it join, talk and leave.
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace XihSolutions.DotMSN
{
	public class Conversation
	{
		public readonly Messenger Messenger;
		public readonly SBMessageHandler Switchboard;

		public Conversation(Messenger pMessenger, SBMessageHandler pSwitchboard)
		{
			Messenger = pMessenger;
			Switchboard = pSwitchboard;
		}

		public void Invite(string pMail)
		{
			Switchboard.Send("CAL", pMail);
		}
	}

	public class SBMessageHandler
	{
		/// <summary>
		/// The contacts in the switchboard now, keyed by mail; the own account is not one.
		/// </summary>
		public readonly Dictionary<string, Contact> Contacts = new Dictionary<string, Contact>(StringComparer.OrdinalIgnoreCase);
		public event ContactChangedEventHandler ContactJoined;
		public event ContactChangedEventHandler ContactLeft;
		public event SBChangedEventHandler AllContactsLeft;
		public event TextMessageReceivedEventHandler TextMessageReceived;

		private readonly Messenger m_msn;
		private Connection m_connection;
		/// <summary>
		/// What was sent before the switchboard opened.
		/// </summary>
		private readonly List<string[]> m_waiting = new List<string[]>();
		private bool m_closed;

		internal SBMessageHandler(Messenger pMessenger)
		{
			m_msn = pMessenger;
		}

		public void SendTextMessage(TextMessage pMessage)
		{
			Send("MSG", Connection.Escape(pMessage.Text));
		}

		/// <summary>
		/// Leaves the switchboard.
		/// </summary>
		public void Close()
		{
			Send("OUT");
			lock (m_waiting)
			{
				m_closed = true;
				if (m_connection != null)
					m_connection.Close();
			}
		}

		internal void Send(params string[] pWords)
		{
			lock (m_waiting)
			{
				if (m_connection == null)
				{
					if (!m_closed)
						m_waiting.Add(pWords);
					return;
				}
			}
			m_connection.Send(pWords);
		}

		/// <summary>
		/// Connects to the switchboard at pAddress, greets it with pHello, then sends what waited.
		/// </summary>
		internal void Open(string pAddress, params string[] pHello)
		{
			lock (m_waiting)
			{
				if (m_closed)
					return;
				try
				{
					m_connection = new Connection(m_msn, pAddress, OnLine, delegate { });
				}
				catch (SocketException)
				{
					return;
				}
				m_connection.Send(pHello);
				foreach (string[] words in m_waiting)
					m_connection.Send(words);
				m_waiting.Clear();
			}
			m_msn.Opened(this);
		}

		private void OnLine(string[] w)
		{
			Contact c = w.Length > 1 ? m_msn.ContactList[w[1]] : null;
			switch (w[0])
			{
				case "IRO": // IRO mail name: one who was there before us
				case "JOI": // JOI mail name: one who came after
					c.Name = Connection.Unescape(w[2]);
					Contacts[c.Mail] = c;
					ContactJoined?.Invoke(this, new ContactEventArgs(c));
					break;
				case "BYE": // BYE mail
					Contacts.Remove(c.Mail);
					ContactLeft?.Invoke(this, new ContactEventArgs(c));
					if (Contacts.Count == 0)
						AllContactsLeft?.Invoke(this, EventArgs.Empty);
					break;
				case "MSG": // MSG mail text
					TextMessageReceived?.Invoke(this, new TextMessageEventArgs(new TextMessage(Connection.Unescape(w[2])), c));
					break;
			}
		}
	}
}
