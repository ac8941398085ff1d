// A stand-in for the GG (Gadu-Gadu) server, written for this project. It answers the HTTP
// appmsg request (as an HTTP proxy: the program is started with http_proxy pointing here) with
// its own TCP address, and on that address speaks the GG 6.0 protocol the plugin uses: login
// with a seed and password hash, status and description pushed to the clients whose notify
// lists hold the UIN, messages (conference tails too) relayed between connected UINs, the
// stored contact list, the public directory search and pings.
// The accounts come from gg-accounts.txt beside the program, one a line:
//   uin;password;nickname;first name;last name;city;contacts
// where contacts is a comma-separated list of uin=name (the list an import gives).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns
{
	public class GgServer : IStandIn
	{
		public const int Port = 18074;
		public const int HttpPort = 18080;
		static readonly Encoding m_enc = Encoding.GetEncoding(1250);

		class Account
		{
			public uint Uin;
			public string Password;
			public Dictionary<string, string> Directory = new Dictionary<string, string>();
			public string List = string.Empty;
			public uint Status = 1;
			public string Desc = string.Empty;
			public Session Session;
		}

		class Session
		{
			public Socket Socket;
			public Account Account;
			public List<uint> Notify = new List<uint>();
		}

		readonly Dictionary<uint, Account> m_accounts = new Dictionary<uint, Account>();
		readonly string m_file;

		public GgServer() : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gg-accounts.txt"))
		{
		}

		public GgServer(string pAccountsFile)
		{
			m_file = pAccountsFile;
		}

		public void Start()
		{
			if (File.Exists(m_file))
				foreach (string line in File.ReadAllLines(m_file))
				{
					string[] f = line.Split(';');
					if (f.Length < 7 || line.StartsWith("#"))
						continue;
					Account a = new Account { Uin = uint.Parse(f[0]), Password = f[1] };
					string[] keys = { "FmNumber", "", "nickname", "firstname", "lastname", "city" };
					for (int i = 0; i < keys.Length; i++)
						if (i != 1 && f[i].Length > 0)
							a.Directory[keys[i]] = f[i];
					foreach (string c in f[6].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
					{
						string[] uinName = c.Split('=');
						a.List += string.Format("{0};{0};{0};{0};0;;{1};;0;;0;;0;0\r\n", uinName[1].Trim(), uinName[0].Trim());
					}
					m_accounts[a.Uin] = a;
				}
			Listen(Port, Serve);
			Listen(HttpPort, ServeAppmsg);
		}

		static void Listen(int pPort, Action<Socket> pServe)
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, pPort);
			l.Start();
			Thread t = new Thread(delegate()
			{
				while (true)
				{
					Socket s = l.AcceptSocket();
					Thread c = new Thread(delegate() { pServe(s); });
					c.IsBackground = true;
					c.Start();
				}
			});
			t.IsBackground = true;
			t.Start();
		}

		/// <summary>
		/// The proxy-form request for appmsg4.asp: the answer names this server's TCP address.
		/// </summary>
		static void ServeAppmsg(Socket pSocket)
		{
			using (NetworkStream ns = new NetworkStream(pSocket, true))
			{
				StreamReader r = new StreamReader(ns, Encoding.ASCII);
				string request = r.ReadLine() ?? string.Empty;
				while (!string.IsNullOrEmpty(r.ReadLine()))
				{
				}
				bool known = request.StartsWith("GET http://appmsg.gadu-gadu.pl/appsvc/appmsg4.asp?");
				string body = known ? "0 0 127.0.0.1:" + Port + " 127.0.0.1" : "not found";
				byte[] b = Encoding.ASCII.GetBytes(string.Format("HTTP/1.0 {0}\r\nContent-Type: text/plain\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n{2}",
					known ? "200 OK" : "404 Not Found", body.Length, body));
				ns.Write(b, 0, b.Length);
			}
		}

		static byte[] Packet(uint pType, params byte[][] pParts)
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			w.Write(pType);
			w.Write(0u);
			foreach (byte[] p in pParts)
				w.Write(p);
			w.Seek(4, SeekOrigin.Begin);
			w.Write((uint)(ms.Length - 8));
			return ms.ToArray();
		}

		static void Send(Session pTo, uint pType, params byte[][] pParts)
		{
			byte[] packet = Packet(pType, pParts);
			try
			{
				lock (pTo)
					pTo.Socket.Send(packet);
			}
			catch (Exception)
			{
			}
		}

		static byte[] U32(uint pValue)
		{
			return BitConverter.GetBytes(pValue);
		}

		/// <summary>
		/// The status others see: invisible shows as not available.
		/// </summary>
		static uint Seen(Account pAccount)
		{
			return pAccount.Status == 20 ? 1 : pAccount.Status == 22 ? 21u : pAccount.Status;
		}

		static bool HasDesc(uint pStatus)
		{
			return pStatus == 4 || pStatus == 5 || pStatus == 21 || pStatus == 22;
		}

		/// <summary>
		/// uin, status, remote ip and port, version, image size, one unknown byte.
		/// </summary>
		static byte[] Entry(Account pAccount)
		{
			byte[] e = new byte[14];
			U32(pAccount.Uin).CopyTo(e, 0);
			e[4] = (byte)Seen(pAccount);
			e[11] = 36;
			return e;
		}

		/// <summary>
		/// The account's status and description to every session that watches it.
		/// </summary>
		void PushStatus(Account pAccount)
		{
			byte[] desc = m_enc.GetBytes(HasDesc(Seen(pAccount)) ? pAccount.Desc : string.Empty);
			foreach (Account a in m_accounts.Values)
				if (a.Session != null && a.Session.Notify.Contains(pAccount.Uin))
					Send(a.Session, 0x0F, Entry(pAccount), desc);
		}

		/// <summary>
		/// The visible ones among the UINs, as one notify reply.
		/// </summary>
		void ReplyNotify(Session pTo, IEnumerable<uint> pUins)
		{
			MemoryStream ms = new MemoryStream();
			foreach (uint uin in pUins)
			{
				Account a;
				if (!m_accounts.TryGetValue(uin, out a) || Seen(a) == 1)
					continue;
				ms.Write(Entry(a), 0, 14);
				if (HasDesc(Seen(a)))
				{
					byte[] d = m_enc.GetBytes(a.Desc);
					ms.WriteByte((byte)d.Length);
					ms.Write(d, 0, d.Length);
				}
			}
			if (ms.Length > 0)
				Send(pTo, 0x11, ms.ToArray());
		}

		static uint Hash(string pPassword, uint pSeed)
		{
			uint x = 0, y = pSeed, z;
			foreach (byte c in m_enc.GetBytes(pPassword))
			{
				x = (x & 0xffffff00) | c;
				y ^= x;
				y += x;
				x <<= 8;
				y ^= x;
				x <<= 8;
				y -= x;
				x <<= 8;
				y ^= x;
				z = y & 0x1f;
				y = (y << (int)z) | (y >> (int)(32 - z));
			}
			return y;
		}

		static bool Read(Socket pSocket, byte[] pBuffer, int pCount)
		{
			for (int got = 0, n; got < pCount; got += n)
				if ((n = pSocket.Receive(pBuffer, got, pCount - got, SocketFlags.None)) <= 0)
					return false;
			return true;
		}

		void Serve(Socket pSocket)
		{
			Session s = new Session { Socket = pSocket };
			uint seed = (uint)new Random().Next();
			Send(s, 0x01, U32(seed));
			byte[] head = new byte[8];
			try
			{
				while (Read(pSocket, head, 8))
				{
					byte[] b = new byte[BitConverter.ToUInt32(head, 4)];
					if (!Read(pSocket, b, b.Length))
						break;
					lock (m_accounts)
						if (!Handle(s, BitConverter.ToUInt32(head, 0), b, seed))
							break;
				}
			}
			catch (Exception)
			{
			}
			lock (m_accounts)
				if (s.Account != null && s.Account.Session == s)
				{
					s.Account.Session = null;
					s.Account.Status = s.Account.Desc.Length > 0 ? 21u : 1;
					PushStatus(s.Account);
				}
			pSocket.Close();
		}

		/// <summary>
		/// One packet from the client; false ends the session.
		/// </summary>
		bool Handle(Session s, uint pType, byte[] b, uint pSeed)
		{
			if (s.Account == null && pType != 0x15)
				return false;
			switch (pType)
			{
				case 0x15:
					{
						Account a;
						if (b.Length < 12 || !m_accounts.TryGetValue(BitConverter.ToUInt32(b, 0), out a) || Hash(a.Password, pSeed) != BitConverter.ToUInt32(b, 4))
						{
							Send(s, 0x09);
							return false;
						}
						if (a.Session != null)
						{
							Send(a.Session, 0x0B);
							a.Session.Socket.Close();
						}
						a.Session = s;
						s.Account = a;
						a.Status = BitConverter.ToUInt32(b, 8) & 0xff;
						a.Desc = string.Empty;
						Send(s, 0x03);
						PushStatus(a);
					}
					break;
				case 0x0F:
				case 0x10:
					{
						List<uint> added = new List<uint>();
						for (int i = 0; i + 5 <= b.Length; i += 5)
							added.Add(BitConverter.ToUInt32(b, i));
						s.Notify.AddRange(added);
						ReplyNotify(s, added);
					}
					break;
				case 0x0D:
					s.Notify.Add(BitConverter.ToUInt32(b, 0));
					ReplyNotify(s, new uint[] { BitConverter.ToUInt32(b, 0) });
					break;
				case 0x0E:
					s.Notify.Remove(BitConverter.ToUInt32(b, 0));
					break;
				case 0x02:
					{
						string desc = m_enc.GetString(b, 4, b.Length - 4);
						s.Account.Status = BitConverter.ToUInt32(b, 0) & 0xff;
						s.Account.Desc = desc.Split('\0')[0];
						PushStatus(s.Account);
					}
					break;
				case 0x0B:
					Relay(s, b);
					break;
				case 0x16:
					if (b[0] == 2)
						Send(s, 0x10, new byte[] { 6 }, m_enc.GetBytes(s.Account.List));
					break;
				case 0x14:
					Search(s, b);
					break;
				case 0x08:
					Send(s, 0x07);
					break;
			}
			return true;
		}

		/// <summary>
		/// A message as 0x0A to its addressee and, for a conference, to each UIN of its tail,
		/// whose copy lists the other participants.
		/// </summary>
		void Relay(Session s, byte[] b)
		{
			int zero = Array.IndexOf(b, (byte)0, 12);
			if (zero < 0)
				return;
			List<uint> to = new List<uint>();
			to.Add(BitConverter.ToUInt32(b, 0));
			if (zero + 6 <= b.Length && b[zero + 1] == 1)
				for (int i = 0; i < BitConverter.ToInt32(b, zero + 2) && zero + 10 + i * 4 <= b.Length; i++)
					to.Add(BitConverter.ToUInt32(b, zero + 6 + i * 4));
			byte[] text = new byte[zero + 1 - 12];
			Array.Copy(b, 12, text, 0, text.Length);
			uint time = (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
			foreach (uint uin in to)
			{
				Account a;
				if (!m_accounts.TryGetValue(uin, out a) || a.Session == null)
					continue;
				MemoryStream tail = new MemoryStream();
				if (to.Count > 1)
				{
					tail.WriteByte(1);
					tail.Write(U32((uint)to.Count - 1), 0, 4);
					foreach (uint other in to)
						if (other != uin)
							tail.Write(U32(other), 0, 4);
				}
				Send(a.Session, 0x0A, U32(s.Account.Uin), new byte[4], U32(time), new byte[] { b[8], b[9], b[10], b[11] }, text, tail.ToArray());
			}
		}

		/// <summary>
		/// The directory search: every account whose entries hold each key's value (the number whole, names in part,
		/// case aside).
		/// </summary>
		void Search(Session s, byte[] b)
		{
			string[] q = m_enc.GetString(b, 5, b.Length - 5).Split('\0');
			StringBuilder reply = new StringBuilder();
			foreach (Account a in m_accounts.Values)
			{
				bool match = true;
				for (int i = 0; i + 1 < q.Length; i += 2)
				{
					string v;
					if (q[i] == "ActiveOnly")
						match &= q[i + 1] != "1" || (Seen(a) != 1 && Seen(a) != 21);
					else if (q[i].Length > 0)
						match &= a.Directory.TryGetValue(q[i], out v) && (q[i] == "FmNumber" ? v == q[i + 1] : v.IndexOf(q[i + 1], StringComparison.OrdinalIgnoreCase) >= 0);
				}
				if (!match)
					continue;
				if (reply.Length > 0)
					reply.Append('\0');
				foreach (KeyValuePair<string, string> kv in a.Directory)
					reply.AppendFormat("{0}\0{1}\0", kv.Key, kv.Value);
				reply.AppendFormat("FmStatus\0{0}\0", Seen(a));
			}
			Send(s, 0x0E, new byte[] { 5 }, new byte[] { b[1], b[2], b[3], b[4] }, m_enc.GetBytes(reply.ToString()));
		}
	}
}
