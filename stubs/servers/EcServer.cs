// A stand-in for the EC chat server, written for this project: the server list and avatars over
// HTTP, and the EC protocol over TCP as ECPlugin.ElveNexChatPlugin speaks it (1040-byte packets,
// encrypted after login). Accounts are created on first login and kept in memory.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using ElveNex.SDK;
using SToolkit;

namespace StandIns
{
	public class EcServer : IStandIn
	{
		public const int C_PORT = 18700, C_WEB_PORT = 18701;
		private const int C_SIZE = 1040, C_SECURE = 1056;

		private class Account
		{
			public int Uin;
			public string Login, Hash, Nick, Email, Desc = string.Empty;
			public int Status;
			public Client Client;
			/// <summary>
			/// The exported contact list: name, UIN, group.
			/// </summary>
			public List<string[]> List = new List<string[]>();
			public List<byte[]> Offline = new List<byte[]>();

			/// <summary>
			/// What others see: invisible reads as offline.
			/// </summary>
			public int Seen
			{
				get { return Client == null || Status == 3 ? 0 : Status; }
			}
		}

		private class Client
		{
			public Socket Socket;
			public string Key;
			public Account Me;
			public readonly HashSet<int> Watched = new HashSet<int>();
			public MemoryStream Export;
		}

		private static readonly object s_lock = new object();
		private static readonly Dictionary<string, Account> s_accounts = new Dictionary<string, Account>(StringComparer.InvariantCultureIgnoreCase);
		private static readonly Dictionary<int, Account> s_byUin = new Dictionary<int, Account>();
		private static int s_nextUin = 1000;
		private static bool s_started;

		/// <summary>
		/// Starts once per process; the setting is written each time.
		/// </summary>
		public void Start()
		{
			lock (s_lock)
			{
				if (!s_started)
				{
					TcpListener tcp = new TcpListener(IPAddress.Loopback, C_PORT);
					tcp.Start();
					HttpListener web = new HttpListener();
					web.Prefixes.Add("http://127.0.0.1:" + C_WEB_PORT + "/");
					web.Start();
					Run(delegate { while (true) { Socket s = tcp.AcceptSocket(); Run(delegate { Serve(s); }); } });
					Run(delegate { while (true) { HttpListenerContext c = web.GetContext(); Run(delegate { ServeWeb(c); }); } });
					s_started = true;
				}
			}
			Program.SetSetting("ec.server", "http://127.0.0.1:" + C_WEB_PORT);
		}

		private static void Run(ThreadStart pWhat)
		{
			new Thread(pWhat) { IsBackground = true }.Start();
		}

		#region HTTP
		/// <summary>
		/// servers.txt names the TCP server; image.php?u=UIN is the user's avatar, drawn from the
		/// nick.
		/// </summary>
		private static void ServeWeb(HttpListenerContext pContext)
		{
			try
			{
				Answer(pContext);
			}
			catch (Exception e)
			{
				Console.WriteLine("ec web: " + e.Message);
			}
		}

		private static void Answer(HttpListenerContext pContext)
		{
			byte[] body = null;
			string path = pContext.Request.Url.AbsolutePath;
			if (path == "/free/updates/servers.txt")
			{
				body = Encoding.ASCII.GetBytes("127.0.0.1 " + C_PORT + "\n");
				pContext.Response.ContentType = "text/plain";
			}
			else if (path == "/vbulletin/image.php")
			{
				Account a = Find(pContext.Request.QueryString["u"]);
				if (a != null)
				{
					body = Avatar(a);
					pContext.Response.ContentType = "image/png";
				}
			}
			if (body == null)
				pContext.Response.StatusCode = 404;
			else
				pContext.Response.OutputStream.Write(body, 0, body.Length);
			pContext.Response.Close();
		}

		private static Account Find(string pUin)
		{
			int uin;
			Account a;
			lock (s_lock)
				return int.TryParse(pUin, out uin) && s_byUin.TryGetValue(uin, out a) ? a : null;
		}

		private static byte[] Avatar(Account pAccount)
		{
			using (Bitmap b = new Bitmap(64, 64))
			using (Graphics g = Graphics.FromImage(b))
			using (Font f = new Font(FontFamily.GenericSansSerif, 28, FontStyle.Bold))
			using (MemoryStream ms = new MemoryStream())
			{
				g.Clear(Color.FromArgb(40 + pAccount.Uin * 40 % 160, 40 + pAccount.Uin * 70 % 160, 40 + pAccount.Uin * 110 % 160));
				g.DrawString(pAccount.Nick.Substring(0, 1).ToUpper(), f, Brushes.White, 12, 10);
				b.Save(ms, ImageFormat.Png);
				return ms.ToArray();
			}
		}
		#endregion

		#region Packets
		private static byte[] Packet(int pId, int pFrom, int pTo, string pBuf, string pBuf2, int pTime)
		{
			byte[] p = new byte[C_SIZE];
			Put(p, 0, pId);
			Put(p, 4, pFrom);
			Put(p, 8, pTo);
			PutString(p, 12, pBuf);
			PutString(p, 524, pBuf2);
			Put(p, 1036, pTime);
			return p;
		}

		private static void Put(byte[] pPacket, int pAt, int pValue)
		{
			BitConverter.GetBytes(pValue).CopyTo(pPacket, pAt);
		}

		private static void PutString(byte[] pPacket, int pAt, string pValue)
		{
			byte[] b = Encoding.UTF8.GetBytes(pValue ?? string.Empty);
			Array.Copy(b, 0, pPacket, pAt, Math.Min(b.Length, 511));
		}

		private static int Int(byte[] pPacket, int pAt)
		{
			return BitConverter.ToInt32(pPacket, pAt);
		}

		/// <summary>
		/// A 512-byte text field, up to its terminator; the client sends non-ASCII as &amp;#n;.
		/// </summary>
		private static string Text(byte[] pPacket, int pAt)
		{
			int end = Array.IndexOf(pPacket, (byte)0, pAt, 512);
			return WebUtility.HtmlDecode(Encoding.UTF8.GetString(pPacket, pAt, (end < 0 ? pAt + 512 : end) - pAt));
		}

		private static byte[] Read(Socket pSocket, int pSize)
		{
			byte[] b = new byte[pSize];
			for (int got = 0; got < pSize; )
			{
				int n = pSocket.Receive(b, got, pSize - got, SocketFlags.None);
				if (n <= 0)
					throw new SocketException();
				got += n;
			}
			return b;
		}

		/// <summary>
		/// Every packet after the login is encrypted with the MD5 of the password, key and chain.
		/// </summary>
		private static void Send(Client pClient, byte[] pPacket)
		{
			try
			{
				byte[] b = SToolkit.Crypt.EncryptAES(pPacket, pClient.Key, pClient.Key);
				lock (pClient)
					pClient.Socket.Send(b);
			}
			catch (Exception e)
			{
				Console.WriteLine("ec: " + e.Message);
			}
		}
		#endregion

		#region Session
		private static void Serve(Socket pSocket)
		{
			Client c = new Client { Socket = pSocket };
			try
			{
				pSocket.Send(Packet(1, 0, 0, null, null, 0));
				byte[] login = Read(pSocket, C_SIZE);
				if (Int(login, 0) != 2)
					return;
				c.Key = Text(login, 12);
				if (!Login(c, Text(login, 524)))
					return;
				while (true)
				{
					byte[] p = SToolkit.Crypt.DecryptAES(Read(pSocket, C_SECURE), c.Key, c.Key);
					Array.Resize(ref p, C_SIZE);
					Handle(c, p);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("ec: " + e.Message);
			}
			finally
			{
				Logout(c);
				pSocket.Close();
			}
		}

		/// <summary>
		/// A new login name is a new account with the next UIN; a known one must bring its
		/// password. A second login replaces the first session.
		/// </summary>
		private static bool Login(Client pClient, string pLogin)
		{
			Account a = null;
			lock (s_lock)
			{
				if (pLogin.Length > 0 && !s_accounts.TryGetValue(pLogin, out a))
				{
					int at = pLogin.IndexOf('@');
					a = new Account { Uin = s_nextUin++, Login = pLogin, Hash = pClient.Key, Nick = at > 0 ? pLogin.Substring(0, at) : pLogin, Email = at > 0 ? pLogin : string.Empty };
					s_accounts[pLogin] = a;
					s_byUin[a.Uin] = a;
				}
				if (a == null || a.Hash != pClient.Key)
				{
					Send(pClient, Packet(987, 0, 0, "Wrong account or password", null, 0));
					return false;
				}
				if (a.Client != null)
					a.Client.Socket.Close();
				a.Client = pClient;
				pClient.Me = a;
				a.Status = 1;
				a.Desc = string.Empty;
				Send(pClient, Packet(12, a.Uin, 0, null, null, 0));
				foreach (byte[] p in a.Offline)
					Send(pClient, p);
				a.Offline.Clear();
			}
			Notify(a);
			return true;
		}

		private static void Logout(Client pClient)
		{
			Account a = pClient.Me;
			if (a == null)
				return;
			lock (s_lock)
			{
				if (a.Client != pClient)
					return;
				a.Client = null;
			}
			Notify(a);
		}

		/// <summary>
		/// Tells everyone who watches the account its status as they may see it.
		/// </summary>
		private static void Notify(Account pAccount)
		{
			lock (s_lock)
				foreach (Account a in s_byUin.Values)
					if (a.Client != null && a.Client.Watched.Contains(pAccount.Uin))
						Send(a.Client, Packet(3, pAccount.Uin, pAccount.Seen, pAccount.Desc, null, 0));
		}

		private static void Handle(Client pClient, byte[] p)
		{
			Account me = pClient.Me, to;
			int id = Int(p, 0), from = Int(p, 4);
			lock (s_lock)
				s_byUin.TryGetValue(Int(p, 8), out to);
			switch (id)
			{
				case 4:
					byte[] m = Packet(5, me.Uin, 0, Text(p, 12), null, Int(p, 1036));
					lock (s_lock)
						if (to != null && to.Client == null)
							to.Offline.Add(m);
						else if (to != null)
							Send(to.Client, m);
					break;
				case 6:
					Account w;
					lock (s_lock)
						if (pClient.Watched.Add(from) && s_byUin.TryGetValue(from, out w))
						Send(pClient, Packet(3, w.Uin, w.Seen, w.Desc, null, 0));
					break;
				case 14:
					lock (s_lock)
						pClient.Watched.Remove(from);
					break;
				case 11:
					me.Status = from;
					me.Desc = Text(p, 12);
					Notify(me);
					break;
				case 13:
				case 7:
					Search(pClient, id, from, Int(p, 8), Text(p, 12));
					break;
				case 15:
				case 16:
				case 17:
					Export(pClient, id, p);
					break;
				case 21:
					Import(pClient);
					break;
				case 22: case 23: case 24: case 25: case 26: case 28:
				case 30: case 31: case 32: case 33:
					// Relayed to the addressee: from is the sender, to carries the sender's from.
					Client target = to == null ? null : to.Client;
					if (target == null)
						break;
					byte[] r = (byte[])p.Clone();
					Put(r, 4, me.Uin);
					Put(r, 8, from);
					Send(target, r);
					break;
			}
		}

		/// <summary>
		/// 13 looks up a UIN (to 0, in from), a nick (1) or an e-mail (2); 7 pages through those
		/// online (from 0) or offline (1) from the offset in to. Ten rows a page, then the total.
		/// </summary>
		private static void Search(Client pClient, int pId, int pFrom, int pTo, string pText)
		{
			List<Account> found = new List<Account>();
			lock (s_lock)
				foreach (Account a in s_byUin.Values)
					if (pId == 7 ? (a.Seen != 0) == (pFrom == 0)
						: pTo == 0 ? a.Uin == pFrom
						: pTo == 1 ? pText.Length > 0 && a.Nick.IndexOf(pText, StringComparison.InvariantCultureIgnoreCase) >= 0
						: pText.Length > 0 && string.Equals(a.Email, pText, StringComparison.InvariantCultureIgnoreCase))
						found.Add(a);
			int offset = pId == 7 ? Math.Max(pTo, 0) : 0;
			for (int i = offset; i < found.Count && i < offset + 10; i++)
				Send(pClient, Packet(8, found[i].Uin, found[i].Seen, found[i].Nick, null, 0));
			Send(pClient, Packet(9, found.Count, 0, null, null, 0));
		}

		/// <summary>
		/// 15 and 16 carry a serialized string in pieces (lengths in from and to); 17 ends it. The
		/// string is base64 of the compressed "name;uin;group" lines.
		/// </summary>
		private static void Export(Client pClient, int pId, byte[] p)
		{
			if (pId == 15)
				pClient.Export = new MemoryStream();
			if (pClient.Export == null)
				return;
			if (pId != 17)
			{
				pClient.Export.Write(p, 12, Math.Min(Math.Max(Int(p, 4), 0), 512));
				pClient.Export.Write(p, 524, Math.Min(Math.Max(Int(p, 8), 0), 512));
				return;
			}
			pClient.Export.Position = 0;
			string data = (string)new BinaryFormatter().Deserialize(pClient.Export);
			pClient.Export = null;
			List<string[]> list = new List<string[]>();
			foreach (string line in Encoding.UTF8.GetString(SToolkit.Text.Decompress(Convert.FromBase64String(data))).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
				list.Add(Array.ConvertAll(line.Split(';'), SToolkit.Text.UrlDecode));
			lock (s_lock)
				pClient.Me.List = list;
		}

		/// <summary>
		/// The stored list as the client reads it: a serialized List of CUser in 18, 19... and 20.
		/// </summary>
		private static void Import(Client pClient)
		{
			List<CUser> users = new List<CUser>();
			lock (s_lock)
				foreach (string[] c in pClient.Me.List)
					if (c.Length > 1)
						users.Add(new CUser(c[1], c[0]));
			byte[] data;
			using (MemoryStream ms = new MemoryStream())
			{
				new BinaryFormatter().Serialize(ms, users);
				data = ms.ToArray();
			}
			for (int at = 0; at < data.Length; at += 1024)
			{
				int one = Math.Min(512, data.Length - at), two = Math.Max(0, Math.Min(512, data.Length - at - 512));
				byte[] p = Packet(at == 0 ? 18 : 19, one, two, null, null, 0);
				Array.Copy(data, at, p, 12, one);
				Array.Copy(data, at + one, p, 524, two);
				Send(pClient, p);
			}
			Send(pClient, Packet(20, 0, 0, null, null, 0));
		}
		#endregion
	}
}
