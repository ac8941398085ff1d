// Stand-in for XihSolutions.DotMSN, written for this project: an MSN Messenger client that talks
// to the project's stand-in MSN server (stubs/servers/MsnServer.cs) over a plain line protocol
// (words separated by spaces, free text escaped as in a URI). The notification server signs in,
// keeps the lists and presence, hands out switchboards and relays file transfers; each
// conversation has its own switchboard connection.
//
// Events are raised on the thread that called Connect when it has a message loop (its
// SynchronizationContext), so a caller's code that sets up a conversation, a window or a transfer
// finishes before the answers to it arrive; otherwise they are raised on the reading threads, one
// at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ECommunicator.PluginSDK;
using XihSolutions.DotMSN.Core;
using XihSolutions.DotMSN.DataTransfer;

namespace XihSolutions.DotMSN
{
	/// <summary>
	/// One line-based TCP connection; each line read is handed to the messenger's dispatcher.
	/// </summary>
	internal class Connection
	{
		private readonly TcpClient m_client;
		private readonly StreamWriter m_writer;

		/// <summary>
		/// Throws SocketException when nothing listens at pAddress (host:port).
		/// </summary>
		public Connection(Messenger pMessenger, string pAddress, Action<string[]> pLine, Action pClosed)
		{
			string[] hostPort = pAddress.Split(':');
			m_client = new TcpClient(hostPort[0], int.Parse(hostPort[1]));
			m_writer = new StreamWriter(m_client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };
			new Thread(delegate()
			{
				try
				{
					StreamReader reader = new StreamReader(m_client.GetStream(), Encoding.UTF8);
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						string[] words = line.Split(' ');
						pMessenger.Dispatch(delegate { pLine(words); });
					}
				}
				catch (IOException) { }
				catch (ObjectDisposedException) { }
				pMessenger.Dispatch(pClosed);
			}) { IsBackground = true }.Start();
		}

		public void Send(params string[] pWords)
		{
			lock (m_writer)
			{
				try
				{
					m_writer.WriteLine(string.Join(" ", pWords));
				}
				catch (IOException) { }
				catch (ObjectDisposedException) { }
			}
		}

		public void Close()
		{
			m_client.Close();
		}

		public static string Escape(string pText)
		{
			return Uri.EscapeDataString(pText ?? string.Empty);
		}

		public static string Unescape(string pText)
		{
			return Uri.UnescapeDataString(pText);
		}
	}

	public class NameserverProcessor
	{
		public event ProcessorExceptionEventHandler ConnectingException;
		public event ProcessorExceptionEventHandler ConnectionException;
		public event EventHandler ConnectionClosed;
		public event EventHandler ConnectionEstablished;

		internal void OnConnectingException(Exception pException)
		{
			ConnectingException?.Invoke(this, new ExceptionEventArgs(pException));
		}

		internal void OnConnection(bool pOpen)
		{
			(pOpen ? ConnectionEstablished : ConnectionClosed)?.Invoke(this, EventArgs.Empty);
		}
	}

	public class Messenger
	{
		public readonly Credentials Credentials = new Credentials();
		public readonly Owner Owner;
		public readonly ContactList ContactList = new ContactList();
		public readonly NameserverProcessor NameserverProcessor = new NameserverProcessor();
		public readonly Nameserver Nameserver;
		public event ConversationCreatedEventHandler ConversationCreated;
		public event MSNSLPInvitationReceivedEventHandler TransferInvitationReceived;

		private SynchronizationContext m_context;
		private Connection m_ns;
		internal bool m_signedIn;
		/// <summary>
		/// Conversations waiting for the switchboard they asked for, in the order asked.
		/// </summary>
		private readonly Queue<Conversation> m_requested = new Queue<Conversation>();
		private readonly List<SBMessageHandler> m_switchboards = new List<SBMessageHandler>();
		/// <summary>
		/// Transfers, keyed by the other side's mail and the session id.
		/// </summary>
		private readonly Dictionary<string, P2PTransferSession> m_transfers = new Dictionary<string, P2PTransferSession>();

		public Messenger()
		{
			Owner = new Owner(this);
			Nameserver = new Nameserver(this);
		}

		/// <summary>
		/// True while the connection to the notification server is open.
		/// </summary>
		public bool Connected
		{
			get { return m_ns != null; }
		}

		/// <summary>
		/// Connects to the notification server (the program's setting msn.server, by default the
		/// service's own address) and signs in with the credentials; SignedIn or
		/// AuthenticationError follows.
		/// </summary>
		public void Connect()
		{
			if (m_ns != null)
				return;
			m_context = SynchronizationContext.Current;
			ContactList.Clear();
			Connection ns = null;
			try
			{
				ns = new Connection(this, (string)Tools.UserAppDataRegistry.GetValue("msn.server", "messenger.hotmail.com:1863"), Nameserver.OnLine, delegate { Closed(ns); });
			}
			catch (SocketException e)
			{
				NameserverProcessor.OnConnectingException(e);
				return;
			}
			m_ns = ns;
			NameserverProcessor.OnConnection(true);
			Send("USR", Connection.Escape(Credentials.Account), Connection.Escape(Credentials.Password));
		}

		public void Disconnect()
		{
			Connection ns = m_ns;
			if (ns == null)
				return;
			m_ns = null;
			m_signedIn = false;
			ns.Send("OUT");
			ns.Close();
			lock (m_switchboards)
			{
				foreach (SBMessageHandler sb in m_switchboards)
					sb.Close();
				m_switchboards.Clear();
			}
		}

		/// <summary>
		/// The server closed the connection (signed in elsewhere, or gone).
		/// </summary>
		private void Closed(Connection pConnection)
		{
			if (pConnection != m_ns)
				return;
			bool signedIn = m_signedIn;
			Disconnect();
			NameserverProcessor.OnConnection(false);
			if (signedIn)
				Nameserver.OnSignedOff();
		}

		/// <summary>
		/// A conversation on a new switchboard, asked for at once; Invite may be called before it
		/// is open.
		/// </summary>
		public Conversation CreateConversation()
		{
			Conversation c = new Conversation(this, new SBMessageHandler(this));
			lock (m_requested)
				m_requested.Enqueue(c);
			Send("XFR", "SB");
			ConversationCreated?.Invoke(this, new ConversationCreatedEventArgs());
			return c;
		}

		public MSNSLPHandler GetMSNSLPHandler(string pRemoteContact)
		{
			return new MSNSLPHandler(this);
		}

		internal Conversation NextRequested()
		{
			lock (m_requested)
				return m_requested.Dequeue();
		}

		internal void Opened(SBMessageHandler pSwitchboard)
		{
			lock (m_switchboards)
				m_switchboards.Add(pSwitchboard);
		}

		internal void Send(params string[] pWords)
		{
			Connection ns = m_ns;
			if (ns != null)
				ns.Send(pWords);
		}

		internal void Dispatch(Action pWhat)
		{
			SynchronizationContext context = m_context;
			if (context != null)
				context.Post(delegate { pWhat(); }, null);
			else
				lock (this)
					pWhat();
		}

		#region Transfers
		internal void AddTransfer(P2PTransferSession pSession)
		{
			lock (m_transfers)
				m_transfers[pSession.Key] = pSession;
		}

		internal void RemoveTransfer(P2PTransferSession pSession)
		{
			lock (m_transfers)
				m_transfers.Remove(pSession.Key);
		}

		/// <summary>
		/// FIL what id remote [name size | data]: a transfer line relayed by the server.
		/// </summary>
		internal void OnTransfer(string[] pWords)
		{
			P2PTransferSession s;
			lock (m_transfers)
				m_transfers.TryGetValue(pWords[3].ToLowerInvariant() + " " + pWords[2], out s);
			switch (pWords[1])
			{
				case "INV":
					s = new P2PTransferSession(this, pWords[3], uint.Parse(pWords[2]), null);
					AddTransfer(s);
					TransferInvitationReceived?.Invoke(this, new MSNSLPInvitationEventArgs(Connection.Unescape(pWords[4]), s));
					break;
				case "ACC":
					s?.Accepted();
					break;
				case "DAT":
					s?.Received(pWords[4]);
					break;
				case "END":
					s?.Finish();
					break;
				case "DEC":
				case "ABT":
					s?.Aborted();
					break;
			}
		}
		#endregion
	}

	public class Nameserver
	{
		public event HandlerExceptionEventHandler AuthenticationError;
		public event HandlerExceptionEventHandler ExceptionOccurred;
		public event ListMutatedAddedEventHandler ContactAdded;
		public event ListMutatedAddedEventHandler ContactRemoved;
		public event ContactChangedEventHandler ContactOnline;
		public event ContactChangedEventHandler ContactOffline;
		public event ContactChangedEventHandler ReverseAdded;
		public event ContactChangedEventHandler ReverseRemoved;
		public event ContactStatusChangedEventHandler ContactStatusChanged;
		public event NewMailEventHandler NewMailReceived;
		public event ErrorReceivedEventHandler ServerErrorReceived;
		public event EventHandler SignedIn;
		public event SignedOffEventHandler SignedOff;
		public event EventHandler SynchronizationCompleted;
		public event SBCreatedEventHandler SBCreated;

		private readonly Messenger m_msn;

		internal Nameserver(Messenger pMessenger)
		{
			m_msn = pMessenger;
		}

		/// <summary>
		/// Asks for the lists; the contacts arrive, then SynchronizationCompleted.
		/// </summary>
		public void SynchronizeContactList()
		{
			m_msn.Send("SYN");
		}

		public void AddContactToList(Contact pContact, MSNLists pList)
		{
			m_msn.Send("ADC", ((int)pList).ToString(), pContact.Mail);
		}

		/// <summary>
		/// Puts a mail on the forward and allowed lists.
		/// </summary>
		public void AddNewContact(string pMail)
		{
			AddContactToList(m_msn.ContactList[pMail], MSNLists.ForwardList);
			AddContactToList(m_msn.ContactList[pMail], MSNLists.AllowedList);
		}

		public void SetPresenceStatus(PresenceStatus pStatus)
		{
			m_msn.Send("CHG", pStatus.ToString());
		}

		internal void OnSignedOff()
		{
			SignedOff?.Invoke(this, new SignedOffEventArgs());
		}

		internal void OnLine(string[] w)
		{
			ContactList list = m_msn.ContactList;
			Contact c;
			switch (w[0])
			{
				case "USR": // USR OK mail name
					m_msn.Owner.Mail = w[2];
					m_msn.Owner.Name = Connection.Unescape(w[3]);
					m_msn.m_signedIn = true;
					SignedIn?.Invoke(this, EventArgs.Empty);
					break;
				case "911":
					AuthenticationError?.Invoke(this, new ExceptionEventArgs(new DotMSNException("Authentication failed: wrong account or password")));
					break;
				case "CHG": // CHG status: the server took our status
					m_msn.Owner.Confirm(Parse(w[1]));
					break;
				case "LST": // LST mail name lists
					c = list[w[1]];
					c.Name = Connection.Unescape(w[2]);
					c.Lists = (MSNLists)int.Parse(w[3]);
					break;
				case "SYN": // SYN END: those who added us and whom we neither allowed nor blocked are pending
					foreach (Contact p in list.All)
						if ((p.Lists & (MSNLists.ReverseList | MSNLists.AllowedList | MSNLists.BlockedList)) == MSNLists.ReverseList)
							ReverseAdded?.Invoke(this, new ContactEventArgs(p));
					SynchronizationCompleted?.Invoke(this, EventArgs.Empty);
					break;
				case "ILN": // ILN status mail name: initial presence; NLN: a change
				case "NLN":
					c = list[w[2]];
					c.Name = Connection.Unescape(w[3]);
					PresenceStatus old = c.Status;
					c.Status = Parse(w[1]);
					if (old == PresenceStatus.Offline)
						ContactOnline?.Invoke(this, new ContactEventArgs(c));
					else
						ContactStatusChanged?.Invoke(this, new ContactStatusChangeEventArgs(c));
					break;
				case "FLN": // FLN mail
					c = list[w[1]];
					c.Status = PresenceStatus.Offline;
					ContactOffline?.Invoke(this, new ContactEventArgs(c));
					break;
				case "ADC": // ADC list mail name
					c = list[w[2]];
					c.Name = Connection.Unescape(w[3]);
					MSNLists added = (MSNLists)int.Parse(w[1]);
					c.Lists |= added;
					if (added == MSNLists.ReverseList)
						ReverseAdded?.Invoke(this, new ContactEventArgs(c));
					else
						ContactAdded?.Invoke(this, new ListMutateEventArgs(c, added));
					break;
				case "XFR": // XFR SB address cookie: the switchboard we asked for
					Conversation conv = m_msn.NextRequested();
					SBCreated?.Invoke(this, new SBCreatedEventArgs(conv.Switchboard, conv));
					conv.Switchboard.Open(w[2], "USR", m_msn.Owner.Mail, w[3]);
					break;
				case "RNG": // RNG session address cookie caller: a contact invites us
					SBMessageHandler sb = new SBMessageHandler(m_msn);
					SBCreated?.Invoke(this, new SBCreatedEventArgs(sb, null));
					sb.Open(w[2], "ANS", m_msn.Owner.Mail, w[3], w[1]);
					break;
				case "NOT": // NOT fromname frommail subject url: new mail in the inbox
					NewMailReceived?.Invoke(this, new NewMailEventArgs { From = Connection.Unescape(w[1]), FromEmail = w[2], Subject = Connection.Unescape(w[3]), MessageUrl = new Uri(Connection.Unescape(w[4])) });
					break;
				case "FIL":
					m_msn.OnTransfer(w);
					break;
			}
		}

		private static PresenceStatus Parse(string pStatus)
		{
			return (PresenceStatus)Enum.Parse(typeof(PresenceStatus), pStatus);
		}
	}
}
