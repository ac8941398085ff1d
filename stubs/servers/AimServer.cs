// A stand-in for the AIM (OSCAR) service, written for this project. It speaks the line protocol
// of the OscarLib stand-in (stubs/OscarLib/Session.cs), not OSCAR. Accounts are made at their
// first login and kept in memory with their password, server-side buddy list and groups; the
// e-mail address of an account is <screen name>@aim.com. It relays messages, presence (available
// and away, each with a message), chat rooms and invitations, direct IM and files (through the
// server, as through the AIM proxy). Sets aim.server to 127.0.0.1:15190.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns
{
	public class AimServer : IStandIn
	{
		private const int C_PORT = 15190;
		private static AimServer s_running;

		private class Account
		{
			public string Name;
			public string Password;
			public string Email;
			public readonly List<string[]> Groups = new List<string[]>();
			public readonly List<string[]> Buddies = new List<string[]>();
		}

		private class Client
		{
			public StreamWriter Writer;
			public TcpClient Socket;
			public Account Account;
			public bool Active;
			public string Away = "0";
			public string Message = string.Empty;

			public void Send(params string[] pFields)
			{
				string[] f = new string[pFields.Length];
				for (int i = 0; i < f.Length; i++)
					f[i] = (pFields[i] ?? string.Empty).Replace("%", "%25").Replace(" ", "%20").Replace("\r", "%0D").Replace("\n", "%0A");
				try
				{
					Writer.WriteLine(string.Join(" ", f));
				}
				catch (Exception)
				{
				}
			}
		}

		private readonly object m_lock = new object();
		private readonly Dictionary<string, Account> m_accounts = new Dictionary<string, Account>();
		private readonly Dictionary<string, Client> m_online = new Dictionary<string, Client>();
		private readonly Dictionary<string, List<Client>> m_rooms = new Dictionary<string, List<Client>>();
		/// <summary>
		/// A transfer's or direct IM session's cookie: its two screen names and its cancel command.
		/// </summary>
		private readonly Dictionary<string, string[]> m_cookies = new Dictionary<string, string[]>();
		private int m_invitations;

		/// <summary>
		/// One server a process; a second start only sets the setting again.
		/// </summary>
		public void Start()
		{
			lock (typeof(AimServer))
			{
				if (s_running == null)
				{
					TcpListener listener = new TcpListener(IPAddress.Loopback, C_PORT);
					listener.Start();
					s_running = this;
					Thread t = new Thread(delegate()
					{
						while (true)
						{
							TcpClient c = listener.AcceptTcpClient();
							new Thread(delegate() { s_running.Serve(c); }) { IsBackground = true }.Start();
						}
					});
					t.IsBackground = true;
					t.Start();
				}
			}
			Program.SetSetting("aim.server", "127.0.0.1:" + C_PORT);
		}

		private static string Norm(string pScreenName)
		{
			return pScreenName.Replace(" ", string.Empty).ToLowerInvariant();
		}

		private void Serve(TcpClient pSocket)
		{
			NetworkStream stream = pSocket.GetStream();
			Client c = new Client { Socket = pSocket, Writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" } };
			try
			{
				StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					string[] f = line.Split(' ');
					for (int i = 0; i < f.Length; i++)
						f[i] = Uri.UnescapeDataString(f[i]);
					lock (m_lock)
						if (!Handle(c, f))
							break;
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("aim: " + e.Message);
			}
			pSocket.Close();
			lock (m_lock)
				Gone(c);
		}

		/// <summary>
		/// False ends the connection.
		/// </summary>
		private bool Handle(Client c, string[] f)
		{
			if (c.Account == null)
				return f[0] == "LOGIN" && Login(c, Norm(f[1]), f[2]);
			string me = c.Account.Name;
			Client to;
			switch (f[0])
			{
				case "ACTIVATE":
					c.Active = true;
					foreach (string[] b in c.Account.Buddies)
						if (m_online.TryGetValue(b[0], out to) && to.Active)
							c.Send("PRESENCE", b[0], to.Away, to.Message);
					Announce(c);
					break;
				case "ADDGROUP":
					if (!c.Account.Groups.Exists(g => g[0] == f[1]))
						c.Account.Groups.Add(new string[] { f[1], f[2] });
					c.Send("GROUP", f[1], f[2]);
					break;
				case "ADDBUDDY":
					string[] buddy = c.Account.Buddies.Find(b => b[0] == Norm(f[1]));
					if (buddy == null)
						c.Account.Buddies.Add(buddy = new string[] { Norm(f[1]), f[2], f[3] });
					c.Send("BUDDY", buddy[0], buddy[1], buddy[2]);
					break;
				case "INFO":
					if (m_online.TryGetValue(Norm(f[1]), out to) && to.Active)
						c.Send("USERINFO", to.Account.Name, to.Away, to.Message);
					else
						c.Send("OFFLINE", Norm(f[1]));
					break;
				case "STATUS":
					c.Away = f[1];
					c.Message = f[2];
					Announce(c);
					break;
				case "MSG":
					if (m_online.TryGetValue(Norm(f[1]), out to))
						to.Send("MSG", me, f[2]);
					break;
				case "SEARCH":
					List<string> found = new List<string> { "SEARCHRESULT", f[1] };
					foreach (Account a in m_accounts.Values)
						if (string.Equals(a.Email, f[1].Trim(), StringComparison.OrdinalIgnoreCase))
							found.Add(a.Name);
					c.Send(found.ToArray());
					break;
				case "INVITE":
					string room = f[1];
					if (!m_rooms.ContainsKey(room))
					{
						m_rooms[room] = new List<Client>();
						c.Send("INVITE", "i" + ++m_invitations, room, me, f[3]);
					}
					if (m_online.TryGetValue(Norm(f[2]), out to))
						to.Send("INVITE", "i" + ++m_invitations, room, me, f[3]);
					break;
				case "JOIN":
					List<Client> members;
					if (!m_rooms.TryGetValue(f[1], out members))
						m_rooms[f[1]] = members = new List<Client>();
					if (members.Contains(c))
						break;
					c.Send("JOINED", f[1]);
					foreach (Client m in members)
					{
						c.Send("ROOMUSER", f[1], m.Account.Name);
						m.Send("ROOMUSER", f[1], me);
					}
					members.Add(c);
					break;
				case "LEAVE":
					Leave(c, f[1]);
					break;
				case "ROOMMSG":
					if (m_rooms.TryGetValue(f[1], out members) && members.Contains(c))
						foreach (Client m in members)
							if (m != c)
								m.Send("ROOMMSG", f[1], me, f[2]);
					break;
				case "FILE":
				case "DIMREQ":
					m_cookies[f[1]] = new string[] { me, Norm(f[2]), f[0] == "FILE" ? "FCANCEL" : "DIMCLOSE" };
					string[] offer = (string[])f.Clone();
					offer[2] = me;
					if (m_online.TryGetValue(Norm(f[2]), out to))
						to.Send(offer);
					else
						c.Send(f[0] == "FILE" ? "FCANCEL" : "DIMCANCEL", f[1], "offline");
					break;
				default:
					// The rest of a transfer or direct IM session goes to the other end of the cookie.
					string[] pair;
					if (f.Length > 1 && m_cookies.TryGetValue(f[1], out pair) && (pair[0] == me || pair[1] == me)
						&& m_online.TryGetValue(pair[0] == me ? pair[1] : pair[0], out to))
					{
						to.Send(f);
						if (f[0] == "FCANCEL" || f[0] == "DIMCANCEL" || f[0] == "DIMCLOSE")
							m_cookies.Remove(f[1]);
					}
					break;
			}
			return true;
		}

		/// <summary>
		/// A new screen name makes an account; a known one needs its password. A second login of
		/// the same name ends the first.
		/// </summary>
		private bool Login(Client c, string pName, string pPassword)
		{
			Account a;
			if (!m_accounts.TryGetValue(pName, out a))
				m_accounts[pName] = a = new Account { Name = pName, Password = pPassword, Email = pName + "@aim.com" };
			else if (a.Password != pPassword)
			{
				c.Send("LOGINFAIL", "WrongPassword");
				return false;
			}
			Client old;
			if (m_online.TryGetValue(pName, out old))
			{
				m_online.Remove(pName);
				old.Socket.Close();
			}
			c.Account = a;
			m_online[pName] = c;
			c.Send("LOGINOK", pName);
			foreach (string[] g in a.Groups)
				c.Send("GROUP", g[0], g[1]);
			foreach (string[] b in a.Buddies)
				c.Send("BUDDY", b[0], b[1], b[2]);
			c.Send("LISTDONE");
			return true;
		}

		/// <summary>
		/// Tells the online users that list this one of its presence.
		/// </summary>
		private void Announce(Client c)
		{
			string me = c.Account.Name;
			foreach (Client w in m_online.Values)
				if (w != c && w.Active && w.Account.Buddies.Exists(b => b[0] == me))
				{
					if (m_online.ContainsKey(me) && m_online[me] == c)
						w.Send("PRESENCE", me, c.Away, c.Message);
					else
						w.Send("OFFLINE", me);
				}
		}

		private void Leave(Client c, string pRoom)
		{
			List<Client> members;
			if (!m_rooms.TryGetValue(pRoom, out members) || !members.Remove(c))
				return;
			foreach (Client m in members)
				m.Send("ROOMLEFT", pRoom, c.Account.Name);
			if (members.Count == 0)
				m_rooms.Remove(pRoom);
		}

		/// <summary>
		/// A closed connection leaves its rooms, ends its transfers and shows it offline.
		/// </summary>
		private void Gone(Client c)
		{
			if (c.Account == null)
				return;
			string me = c.Account.Name;
			foreach (string room in new List<string>(m_rooms.Keys))
				Leave(c, room);
			Client current;
			if (!m_online.TryGetValue(me, out current) || current != c)
				return;
			m_online.Remove(me);
			Client to;
			foreach (KeyValuePair<string, string[]> k in new List<KeyValuePair<string, string[]>>(m_cookies))
				if (k.Value[0] == me || k.Value[1] == me)
				{
					m_cookies.Remove(k.Key);
					if (m_online.TryGetValue(k.Value[0] == me ? k.Value[1] : k.Value[0], out to))
						to.Send(k.Value[2], k.Key, "offline");
				}
			Announce(c);
		}
	}
}
