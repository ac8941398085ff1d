// Stand-in for the Tlen server, written for this project: the XML stream the Tlen plugin's
// TlenProtocolHandler speaks (one element a line, free text URL-encoded), on 127.0.0.1:18443.
// Accounts are made on first login and kept in memory with their roster, who may see their
// presence, and what waits for their next login (messages, with the date they were sent,
// subscription requests, invitations, mail notices). It relays presence, messages, rooms, and
// searches a catalogue of its accounts. A normal (not chat) message is a letter: the addressee
// gets a new-mail notice.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace StandIns
{
	public class TlenServer : IStandIn
	{
		class Account
		{
			public string Jid, Password, Show = "unavailable", Status = "";
			/// <summary>
			/// The roster: contact id to { name, group }, both URL-encoded.
			/// </summary>
			public readonly Dictionary<string, string[]> Roster = new Dictionary<string, string[]>();
			/// <summary>
			/// Who may see this account's presence.
			/// </summary>
			public readonly List<string> Watchers = new List<string>();
			public readonly List<string> Waiting = new List<string>();
			public Connection Connection;
			/// <summary>
			/// Set when the connection has sent its first presence: from then on it is sent to
			/// directly.
			/// </summary>
			public bool Ready, Hidden;
		}

		class Connection
		{
			public readonly TcpClient Client;
			private readonly StreamWriter m_writer;

			public Connection(TcpClient pClient)
			{
				Client = pClient;
				m_writer = new StreamWriter(pClient.GetStream(), new UTF8Encoding(false));
			}

			public void Send(string pElement)
			{
				try
				{
					m_writer.Write(pElement + "\n");
					m_writer.Flush();
				}
				catch (Exception)
				{
					Client.Close();
				}
			}
		}

		public const int C_PORT = 18443;
		private static readonly object s_lock = new object();
		private static TcpListener s_listener;
		private static readonly Dictionary<string, Account> s_accounts = new Dictionary<string, Account>();
		private static readonly Dictionary<string, List<Account>> s_rooms = new Dictionary<string, List<Account>>();
		private static int s_lastRoom;

		/// <summary>
		/// Listens once a process; a second start only sets the setting again.
		/// </summary>
		public void Start()
		{
			lock (s_lock)
			{
				if (s_listener == null)
				{
					s_listener = new TcpListener(IPAddress.Loopback, C_PORT);
					s_listener.Start();
					Thread t = new Thread(Accept);
					t.IsBackground = true;
					t.Start();
				}
			}
			Program.SetSetting("tlen.server", "127.0.0.1:" + C_PORT);
		}

		private static void Accept()
		{
			while (true)
			{
				TcpClient c = s_listener.AcceptTcpClient();
				Thread t = new Thread(delegate() { Serve(c); });
				t.IsBackground = true;
				t.Start();
			}
		}

		private static void Serve(TcpClient pClient)
		{
			Connection me = new Connection(pClient);
			Account account = null;
			try
			{
				StreamReader reader = new StreamReader(pClient.GetStream(), Encoding.UTF8);
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(line);
					lock (s_lock)
					{
						if (account == null && (account = Login(doc.DocumentElement, me)) == null)
							break;
						if (account.Connection != me)
							break;
						Handle(account, doc.DocumentElement);
					}
				}
			}
			catch (Exception)
			{
			}
			lock (s_lock)
				if (account != null && account.Connection == me)
					Logout(account);
			pClient.Close();
		}

		/// <summary>
		/// The first login of an id makes its account; a later login with another password fails.
		/// A second connection of an account closes the first.
		/// </summary>
		private static Account Login(XmlElement pAuth, Connection pConnection)
		{
			XmlElement q = pAuth["query"];
			Account a = Get(D(q["username"].InnerText));
			string password = D(q["password"].InnerText);
			if (a.Password == null)
				a.Password = password;
			if (a.Password != password || password == "")
			{
				pConnection.Send("<iq type='error' id='auth'><error code='401'/></iq>");
				return null;
			}
			if (a.Connection != null)
				a.Connection.Client.Close();
			a.Connection = pConnection;
			a.Ready = false;
			pConnection.Send("<iq type='result' id='auth'/>");
			return a;
		}

		private static void Logout(Account pAccount)
		{
			pAccount.Connection = null;
			pAccount.Ready = false;
			Tell(pAccount);
			foreach (string room in new List<string>(s_rooms.Keys))
				Leave(pAccount, room);
		}

		private static void Handle(Account a, XmlElement e)
		{
			string to = e.GetAttribute("to");
			XmlElement q = e["query"];
			switch (e.Name)
			{
				case "iq":
					if (e.GetAttribute("id") == "GetRoster")
					{
						StringBuilder items = new StringBuilder();
						foreach (KeyValuePair<string, string[]> i in a.Roster)
							items.AppendFormat("<item jid='{0}' name='{1}' subscription='{2}'><group>{3}</group></item>", X(i.Key), i.Value[0], Subscription(a, i.Key), i.Value[1]);
						Send(a, "<iq type='result' id='GetRoster'><query xmlns='jabber:iq:roster'>" + items + "</query></iq>");
					}
					else if (q.NamespaceURI == "jabber:iq:roster")
						foreach (XmlElement i in q.GetElementsByTagName("item"))
							a.Roster[Jid(i.GetAttribute("jid"))] = new string[] { i.GetAttribute("name"), i["group"] == null ? "" : i["group"].InnerText };
					else if (q.NamespaceURI == "jabber:iq:search")
						Send(a, "<iq type='result' id='" + X(e.GetAttribute("id")) + "' from='tuba'>" + Search(q) + "</iq>");
					else if (q.NamespaceURI == "jabber:iq:register" && q["remove"] != null)
						a.Hidden = true;
					break;
				case "presence":
					Account b = to == "" ? null : Get(to);
					switch (e.GetAttribute("type"))
					{
						case "":
							a.Show = e["show"] == null ? "available" : e["show"].InnerText;
							a.Status = e["status"] == null ? "" : D(e["status"].InnerText);
							Tell(a);
							if (!a.Ready)
							{
								a.Ready = true;
								foreach (Account w in s_accounts.Values)
									if (w.Watchers.Contains(a.Jid) && w.Connection != null)
										Send(a, Presence(w));
								foreach (string waiting in a.Waiting)
									Send(a, waiting);
								a.Waiting.Clear();
							}
							break;
						case "subscribe":
							// One who may already see the presence is answered at once.
							if (b.Watchers.Contains(a.Jid))
							{
								Send(a, "<presence from='" + X(b.Jid) + "' type='subscribed'/>");
								Send(a, Presence(b));
							}
							else
								Deliver(b, "<presence from='" + X(a.Jid) + "' type='subscribe'/>");
							break;
						case "subscribed":
							if (!a.Watchers.Contains(b.Jid))
								a.Watchers.Add(b.Jid);
							Deliver(b, "<presence from='" + X(a.Jid) + "' type='subscribed'/>");
							if (b.Ready)
								Send(b, Presence(a));
							break;
						default:
							a.Watchers.Remove(b.Jid);
							Deliver(b, "<presence from='" + X(a.Jid) + "' type='unsubscribed'/>");
							break;
					}
					break;
				case "message":
					Account r = Get(to);
					string body = e["body"].InnerText;
					if (e.GetAttribute("type") == "normal")
					{
						string text = D(body);
						string subject = text.Split('\n')[0];
						Deliver(r, "<n f='" + T(a.Jid) + "' s='" + T(subject.Length > 40 ? subject.Substring(0, 40) : subject) + "' c='" + body + "' u=''/>");
					}
					else if (r.Ready)
						Send(r, "<message from='" + X(a.Jid) + "' type='chat'><body>" + body + "</body></message>");
					else
						r.Waiting.Add("<message from='" + X(a.Jid) + "' type='chat'><body>" + body + "</body><x xmlns='jabber:x:delay' stamp='" + DateTime.Now.ToString("yyyyMMdd'T'HH:mm:ss") + "'/></message>");
					break;
				case "p":
					List<Account> room;
					s_rooms.TryGetValue(to, out room);
					switch (e.GetAttribute("tp"))
					{
						case "c":
							string id = ++s_lastRoom + "@c";
							s_rooms[id] = new List<Account>() { a };
							Send(a, "<p tp='c' i='" + id + "'/>");
							break;
						case "i":
							if (room != null && room.Contains(a))
								Deliver(Get(e.GetAttribute("u")), "<p from='" + X(to) + "' tp='i' u='" + X(a.Jid) + "'/>");
							break;
						case "j":
							if (room != null && !room.Contains(a))
							{
								foreach (Account m in room)
									Send(m, "<p from='" + X(to) + "' u='" + X(a.Jid) + "' s='available'/>");
								room.Add(a);
							}
							break;
						case "l":
							Leave(a, to);
							break;
					}
					break;
				case "m":
					if (s_rooms.TryGetValue(to, out room) && room.Contains(a))
						foreach (Account m in room)
							Send(m, "<m from='" + X(to) + "' u='" + X(a.Jid) + "'><b>" + e["b"].InnerText + "</b></m>");
					break;
			}
		}

		private static void Leave(Account pAccount, string pRoom)
		{
			List<Account> room;
			if (!s_rooms.TryGetValue(pRoom, out room) || !room.Remove(pAccount))
				return;
			foreach (Account m in room)
				Send(m, "<p from='" + X(pRoom) + "' u='" + X(pAccount.Jid) + "' s='unavailable'/>");
			if (room.Count == 0)
				s_rooms.Remove(pRoom);
		}

		/// <summary>
		/// The catalogue: every account that has logged in and not left it, sorted by id; each
		/// field given in the query must be found in the entry's field of that name ("stanonline"
		/// asks for those online). 20 entries from the query's offset; end='1' when no more follow.
		/// </summary>
		private static string Search(XmlElement pQuery)
		{
			List<string> ids = new List<string>(s_accounts.Keys);
			ids.Sort(StringComparer.Ordinal);
			List<Dictionary<string, string>> found = new List<Dictionary<string, string>>();
			foreach (string id in ids)
			{
				Account a = s_accounts[id];
				if (a.Password == null || a.Hidden)
					continue;
				Dictionary<string, string> entry = new Dictionary<string, string>();
				entry["tlenid"] = id;
				entry["nick"] = id.Split('@')[0];
				entry["email"] = id;
				entry["stanonline"] = Shown(a);
				bool match = true;
				foreach (XmlElement f in pQuery.SelectNodes("*"))
				{
					string v;
					if (f.Name == "stanonline")
						match &= Shown(a) != "unavailable";
					else
						match &= entry.TryGetValue(f.Name, out v) && v.IndexOf(D(f.InnerText), StringComparison.OrdinalIgnoreCase) >= 0;
				}
				if (match)
					found.Add(entry);
			}
			int offset;
			int.TryParse(pQuery.GetAttribute("offset"), out offset);
			StringBuilder items = new StringBuilder();
			for (int i = offset; i < found.Count && i < offset + 20; i++)
			{
				items.Append("<item>");
				foreach (KeyValuePair<string, string> f in found[i])
					items.AppendFormat("<{0}>{1}</{0}>", f.Key, T(f.Value));
				items.Append("</item>");
			}
			return "<query xmlns='jabber:iq:search' end='" + (offset + 20 >= found.Count ? 1 : 0) + "'>" + items + "</query>";
		}

		private static string Subscription(Account pAccount, string pContact)
		{
			bool to = Get(pContact).Watchers.Contains(pAccount.Jid);
			bool from = pAccount.Watchers.Contains(pContact);
			return to && from ? "both" : to ? "to" : from ? "from" : "none";
		}

		/// <summary>
		/// What the others see: an invisible or disconnected account is unavailable.
		/// </summary>
		private static string Shown(Account pAccount)
		{
			return pAccount.Connection == null || pAccount.Show == "invisible" ? "unavailable" : pAccount.Show;
		}

		private static string Presence(Account pAccount)
		{
			return "<presence from='" + X(pAccount.Jid) + "'><show>" + X(Shown(pAccount)) + "</show><status>" + (pAccount.Show == "invisible" ? "" : T(pAccount.Status)) + "</status></presence>";
		}

		/// <summary>
		/// Sends the account's presence to those who may see it.
		/// </summary>
		private static void Tell(Account pAccount)
		{
			foreach (string w in pAccount.Watchers)
				if (Get(w).Ready)
					Send(Get(w), Presence(pAccount));
		}

		private static void Send(Account pAccount, string pElement)
		{
			if (pAccount.Connection != null)
				pAccount.Connection.Send(pElement);
		}

		/// <summary>
		/// Sends now, or keeps it for the account's next login.
		/// </summary>
		private static void Deliver(Account pAccount, string pElement)
		{
			if (pAccount.Ready)
				Send(pAccount, pElement);
			else
				pAccount.Waiting.Add(pElement);
		}

		private static string Jid(string pId)
		{
			return pId.Contains("@") ? pId : pId + "@tlen.pl";
		}

		/// <summary>
		/// The account of an id; one never logged in to has no password yet.
		/// </summary>
		private static Account Get(string pId)
		{
			Account a;
			if (!s_accounts.TryGetValue(Jid(pId), out a))
				s_accounts[Jid(pId)] = a = new Account() { Jid = Jid(pId) };
			return a;
		}

		private static string X(string pValue)
		{
			return SecurityElement.Escape(pValue);
		}

		private static string T(string pText)
		{
			return HttpUtility.UrlEncode(pText);
		}

		private static string D(string pText)
		{
			return HttpUtility.UrlDecode(pText);
		}
	}
}
