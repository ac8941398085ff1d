// A stand-in for the Yahoo messenger server (scs.msg.yahoo.com:5050), written for this project.
// It speaks the YMSG frames that the Yahoo plugin (016 YahooProtocolHandler) sends and reads:
// accounts are made on their first login and kept in memory with their buddy lists, statuses and
// the messages, authorization requests and answers that wait for them; messages, presence,
// authorizations and conferences are relayed between connected clients. The login answers are
// checked the way the auth.dll stand-in (stubs/auth/auth.c) makes them, so a wrong password fails.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns
{
	public class YahooServer : IStandIn
	{
		const int Port = 15050;
		const int Logoff = 0x02, Message = 0x06, Ping = 0x12, ConfInvite = 0x18, ConfLogon = 0x19, ConfDecline = 0x1a,
			ConfLogoff = 0x1b, ConfMsg = 0x1d, Verify = 0x4c, AuthResp = 0x54, PersonalInfo = 0x55, Auth = 0x57,
			AddBuddy = 0x83, StatusChanged = 0xc6, Authorization = 0xd6, BuddyUpdate = 0xf0, List = 0xf1;

		class Client
		{
			public Socket Socket;
			public string User = "";
			public string Challenge = "";
			public byte[] Session = new byte[4];
		}

		class Account
		{
			public string Verifier;
			public string Status = "0";
			public string Desc = "";
			/// <summary>
			/// The buddy list: who, and the group it was added to.
			/// </summary>
			public List<KeyValuePair<string, string>> Buddies = new List<KeyValuePair<string, string>>();
			/// <summary>
			/// Frames kept for the next login: offline messages, authorization requests and answers.
			/// </summary>
			public List<byte[]> Pending = new List<byte[]>();
			public Client Online;
		}

		class Room
		{
			public List<string> Members = new List<string>();
			public List<string> Invited = new List<string>();
		}

		readonly Dictionary<string, Account> m_accounts = new Dictionary<string, Account>();
		readonly Dictionary<string, Room> m_rooms = new Dictionary<string, Room>();
		readonly Random m_random = new Random();
		TcpListener m_listener;

		public void Start()
		{
			m_listener = new TcpListener(IPAddress.Loopback, Port);
			m_listener.Start();
			Program.SetSetting("yahoo.server", "127.0.0.1:" + Port);
			Thread t = new Thread(delegate()
			{
				while (true)
				{
					Client c = new Client { Socket = m_listener.AcceptSocket() };
					m_random.NextBytes(c.Session);
					new Thread(delegate() { Serve(c); }) { IsBackground = true }.Start();
				}
			});
			t.IsBackground = true;
			t.Start();
		}

		/// <summary>
		/// The answers a client gives to pChallenge: field 96 and field 6 (see stubs/auth/auth.c).
		/// </summary>
		public static string Hash(params string[] pParts)
		{
			ulong h = 14695981039346656037UL;
			foreach (string part in pParts)
				foreach (byte b in Encoding.UTF8.GetBytes(part))
					h = (h ^ b) * 1099511628211UL;
			return h.ToString("x16");
		}

		void Serve(Client c)
		{
			try
			{
				byte[] header;
				while ((header = Read(c.Socket, 20)) != null)
				{
					byte[] body = Read(c.Socket, header[8] << 8 | header[9]);
					if (body == null)
						break;
					lock (m_accounts)
						Handle(c, header[10] << 8 | header[11], Fields(body));
				}
			}
			catch (Exception)
			{
			}
			lock (m_accounts)
				EndSession(c);
		}

		static byte[] Read(Socket pSocket, int pCount)
		{
			byte[] b = new byte[pCount];
			for (int got = 0, n; got < pCount; got += n)
				if ((n = pSocket.Receive(b, got, pCount - got, SocketFlags.None)) <= 0)
					return null;
			return b;
		}

		/// <summary>
		/// The payload's key/value pairs: each key and value ends with the bytes C0 80.
		/// </summary>
		static List<KeyValuePair<string, string>> Fields(byte[] pBody)
		{
			List<string> parts = new List<string>();
			for (int start = 0, i = 0; i + 1 < pBody.Length; i++)
				if (pBody[i] == 0xc0 && pBody[i + 1] == 0x80)
				{
					parts.Add(Encoding.UTF8.GetString(pBody, start, i - start));
					start = ++i + 1;
				}
			List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
			for (int i = 0; i + 1 < parts.Count; i += 2)
				fields.Add(new KeyValuePair<string, string>(parts[i], parts[i + 1]));
			return fields;
		}

		static string Get(List<KeyValuePair<string, string>> pFields, string pKey)
		{
			foreach (KeyValuePair<string, string> f in pFields)
				if (f.Key == pKey)
					return f.Value;
			return "";
		}

		static List<string> All(List<KeyValuePair<string, string>> pFields, string pKey)
		{
			List<string> all = new List<string>();
			foreach (KeyValuePair<string, string> f in pFields)
				if (f.Key == pKey)
					all.Add(f.Value);
			return all;
		}

		/// <summary>
		/// A frame: "YMSG", version 15, payload length, service, status, session, then the
		/// payload, pFields being keys and values in turn.
		/// </summary>
		static byte[] Frame(int pService, uint pStatus, IList<string> pFields)
		{
			MemoryStream body = new MemoryStream();
			foreach (string f in pFields)
			{
				byte[] b = Encoding.UTF8.GetBytes(f);
				body.Write(b, 0, b.Length);
				body.WriteByte(0xc0);
				body.WriteByte(0x80);
			}
			byte[] frame = new byte[20 + body.Length];
			Encoding.ASCII.GetBytes("YMSG").CopyTo(frame, 0);
			frame[5] = 15;
			frame[8] = (byte)(body.Length >> 8);
			frame[9] = (byte)body.Length;
			frame[10] = (byte)(pService >> 8);
			frame[11] = (byte)pService;
			for (int i = 0; i < 4; i++)
				frame[12 + i] = (byte)(pStatus >> (24 - 8 * i));
			body.ToArray().CopyTo(frame, 20);
			return frame;
		}

		static void Send(Client pClient, byte[] pFrame)
		{
			try
			{
				Array.Copy(pClient.Session, 0, pFrame, 16, 4);
				pClient.Socket.Send(pFrame);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Sends to the user now, or keeps the frame for the next login when pKeep is set.
		/// </summary>
		void SendTo(string pUser, byte[] pFrame, bool pKeep)
		{
			Account a;
			if (!m_accounts.TryGetValue(pUser, out a))
				return;
			if (a.Online != null)
				Send(a.Online, pFrame);
			else if (pKeep)
				a.Pending.Add(pFrame);
		}

		/// <summary>
		/// Invisible, offline (which the client writes cut to 16 bits) and codes no client can read
		/// show the user as logged off to the others.
		/// </summary>
		static bool Visible(Account pAccount)
		{
			uint code;
			return pAccount.Online != null && uint.TryParse(pAccount.Status, out code) && code != 12 && code != 0x5a5ecb56;
		}

		/// <summary>
		/// What the user's watchers (everyone with the user on the list) are told of the status.
		/// </summary>
		void TellWatchers(string pUser)
		{
			Account a = m_accounts[pUser];
			byte[] frame = Visible(a) ? Frame(StatusChanged, 1, new string[] { "7", pUser, "10", a.Status, "19", a.Desc })
				: Frame(Logoff, 0, new string[] { "7", pUser });
			foreach (KeyValuePair<string, Account> w in m_accounts)
				if (w.Value.Online != null && w.Value.Buddies.Exists(b => b.Key == pUser))
					Send(w.Value.Online, frame);
		}

		void Handle(Client c, int pService, List<KeyValuePair<string, string>> f)
		{
			Account me;
			m_accounts.TryGetValue(c.User, out me);
			if (pService == Verify)
				Send(c, Frame(Verify, 0, new string[0]));
			else if (pService == Auth)
			{
				c.User = Get(f, "1");
				c.Challenge = Guid.NewGuid().ToString("N");
				Send(c, Frame(Auth, 0, new string[] { "1", c.User, "94", c.Challenge, "13", "2" }));
			}
			else if (pService == AuthResp)
				Login(c, me, Get(f, "6"), Get(f, "96"));
			else if (me == null || me.Online != c)
				return;
			else if (pService == Logoff)
				c.Socket.Shutdown(SocketShutdown.Both);
			else if (pService == Ping)
				Send(c, Frame(Ping, 0, new string[0]));
			else if (pService == StatusChanged)
			{
				me.Status = Get(f, "10");
				me.Desc = Get(f, "19");
				TellWatchers(c.User);
			}
			else if (pService == Message)
			{
				string to = Get(f, "5");
				bool online = m_accounts.ContainsKey(to) && m_accounts[to].Online != null;
				SendTo(to, online ? Frame(Message, 1, new string[] { "4", c.User, "5", to, "14", Get(f, "14") })
					: Frame(Message, 5, new string[] { "4", c.User, "5", to, "14", Get(f, "14"), "15", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString() }), true);
			}
			else if (pService == AddBuddy)
				Add(c, me, Get(f, "7"), f);
			else if (pService == Authorization)
			{
				// An answer to a request: a refusal takes the user off the asker's list.
				string to = Get(f, "5");
				if (Get(f, "13") != "1" && m_accounts.ContainsKey(to))
					m_accounts[to].Buddies.RemoveAll(b => b.Key == c.User);
				SendTo(to, Frame(Authorization, 1, new string[] { "4", c.User, "5", to, "13", Get(f, "13"), "14", Get(f, "14") }), true);
			}
			else
				Conference(c, pService, Get(f, "57"), f);
		}

		void Login(Client c, Account pAccount, string pAnswer, string pVerifier)
		{
			string verifier = pAccount == null ? pVerifier : pAccount.Verifier;
			if (pVerifier != verifier || pAnswer != Hash("6:", c.Challenge, ":", verifier))
			{
				Send(c, Frame(AuthResp, 0, new string[] { "66", "13" }));
				c.Socket.Shutdown(SocketShutdown.Both);
				return;
			}
			if (pAccount == null)
				m_accounts[c.User] = pAccount = new Account { Verifier = verifier };
			if (pAccount.Online != null)
				pAccount.Online.Socket.Close();
			pAccount.Online = c;
			pAccount.Status = "0";
			pAccount.Desc = "";
			// The list goes before PersonalInfo, which tells the client it is signed in.
			List<string> list = new List<string>();
			List<string> online = new List<string>();
			foreach (Group group in Groups(pAccount))
			{
				list.Add("65");
				list.Add(group.Name);
				foreach (string who in group.Members)
				{
					list.Add("7");
					list.Add(who);
					Account b = m_accounts[who];
					if (Visible(b))
						online.AddRange(new string[] { "7", who, "10", b.Status, "19", b.Desc });
				}
			}
			Send(c, Frame(List, 0, list));
			Send(c, Frame(PersonalInfo, 0, new string[] { "0", c.User, "1", c.User }));
			if (online.Count > 0)
				Send(c, Frame(BuddyUpdate, 0, online));
			foreach (byte[] frame in pAccount.Pending)
				Send(c, frame);
			pAccount.Pending.Clear();
			TellWatchers(c.User);
		}

		class Group
		{
			public string Name;
			public List<string> Members = new List<string>();
		}

		static List<Group> Groups(Account pAccount)
		{
			List<Group> groups = new List<Group>();
			foreach (KeyValuePair<string, string> b in pAccount.Buddies)
			{
				Group g = groups.Find(x => x.Name == b.Value);
				if (g == null)
					groups.Add(g = new Group { Name = b.Value });
				g.Members.Add(b.Key);
			}
			return groups;
		}

		/// <summary>
		/// Adds a buddy: 66 is 0 (added), 1 (no such user) or 2 (already on the list). The new buddy
		/// is asked for authorization and its status is sent.
		/// </summary>
		void Add(Client c, Account me, string pWho, List<KeyValuePair<string, string>> f)
		{
			string result = !m_accounts.ContainsKey(pWho) ? "1" : me.Buddies.Exists(b => b.Key == pWho) ? "2" : "0";
			Send(c, Frame(AddBuddy, 0, new string[] { "1", c.User, "7", pWho, "65", Get(f, "65"), "66", result }));
			if (result != "0")
				return;
			me.Buddies.Add(new KeyValuePair<string, string>(pWho, Get(f, "65")));
			SendTo(pWho, Frame(Authorization, 3, new string[] { "4", c.User, "5", pWho, "14", Get(f, "14"), "216", Get(f, "216"), "254", Get(f, "254") }), true);
			Account b = m_accounts[pWho];
			if (Visible(b))
				Send(c, Frame(BuddyUpdate, 0, new string[] { "7", pWho, "10", b.Status, "19", b.Desc }));
		}

		/// <summary>
		/// Conferences: an invitation makes the room; members who joined get the joins, declines,
		/// leaves and messages (their own messages too).
		/// </summary>
		void Conference(Client c, int pService, string pRoom, List<KeyValuePair<string, string>> f)
		{
			Room r;
			if (pService == ConfInvite)
			{
				m_rooms[pRoom] = r = new Room();
				r.Members.Add(c.User);
				r.Invited.AddRange(All(f, "52"));
				foreach (string who in r.Invited)
				{
					List<string> fields = new List<string> { "1", who, "50", c.User, "57", pRoom, "58", Get(f, "58") };
					foreach (string other in r.Invited)
						if (other != who)
							fields.AddRange(new string[] { "52", other });
					SendTo(who, Frame(ConfInvite, 0, fields), false);
				}
				return;
			}
			if (!m_rooms.TryGetValue(pRoom, out r))
				return;
			byte[] frame = null;
			if (pService == ConfLogon && r.Invited.Remove(c.User))
			{
				frame = Frame(ConfLogon, 0, new string[] { "57", pRoom, "53", c.User });
				r.Members.Add(c.User);
			}
			else if (pService == ConfDecline && r.Invited.Remove(c.User))
				frame = Frame(ConfDecline, 0, new string[] { "57", pRoom, "54", c.User, "14", Get(f, "14") });
			else if (pService == ConfLogoff && r.Members.Remove(c.User))
				frame = Frame(ConfLogoff, 0, new string[] { "57", pRoom, "56", c.User });
			else if (pService == ConfMsg && r.Members.Contains(c.User))
				frame = Frame(ConfMsg, 0, new string[] { "57", pRoom, "3", c.User, "14", Get(f, "14") });
			if (frame == null)
				return;
			foreach (string who in r.Members)
				if (who != c.User || pService == ConfMsg)
					SendTo(who, frame, false);
			if (r.Members.Count == 0)
				m_rooms.Remove(pRoom);
		}

		/// <summary>
		/// The client left: its watchers see it logged off, its conferences see it leave.
		/// </summary>
		void EndSession(Client c)
		{
			c.Socket.Close();
			Account a;
			if (!m_accounts.TryGetValue(c.User, out a) || a.Online != c)
				return;
			a.Online = null;
			TellWatchers(c.User);
			foreach (KeyValuePair<string, Room> r in new List<KeyValuePair<string, Room>>(m_rooms))
				if (r.Value.Members.Contains(c.User))
					Conference(c, ConfLogoff, r.Key, new List<KeyValuePair<string, string>>());
		}
	}
}
