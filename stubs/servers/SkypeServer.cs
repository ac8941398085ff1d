// Stand-in for the Skype network, written for this project: the stand-in Skype clients
// (stubs/SKYPE4COMLib) log in here on 127.0.0.1:18900 (setting skype.server). It keeps the user
// directory in memory (an account is made at its first login: Skype name, full name, status,
// mood, friends), tells each user's friends of its status and mood, relays messages, group chats,
// calls and files between the clients, keeps what is sent to a user who is offline until the
// next login, and answers searches of the directory.
// One line a command, fields split by tabs and URI-escaped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIns
{
	public class SkypeServer : IStandIn
	{
		class Account
		{
			public string Handle, FullName = "", Status = "olsOffline", Mood = "";
			public readonly List<string> Friends = new List<string>();
			public readonly List<string> Queue = new List<string>();
			public StreamWriter Out;
		}

		const int PORT = 18900;
		readonly Dictionary<string, Account> m_users = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, List<string>> m_chats = new Dictionary<string, List<string>>();
		/// <summary>
		/// Call id: caller, callee.
		/// </summary>
		readonly Dictionary<string, Account[]> m_calls = new Dictionary<string, Account[]>();

		public void Start()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, PORT);
			listener.Start();
			Program.SetSetting("skype.server", "127.0.0.1:" + PORT);
			new Thread(delegate()
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(delegate() { Serve(client); }) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
		}

		void Serve(TcpClient pClient)
		{
			Account me = null;
			StreamWriter w = new StreamWriter(pClient.GetStream()) { AutoFlush = true };
			try
			{
				StreamReader r = new StreamReader(pClient.GetStream());
				string line;
				while ((line = r.ReadLine()) != null)
				{
					string[] f = Array.ConvertAll(line.Split('\t'), Uri.UnescapeDataString);
					lock (m_users)
					{
						if (f[0] == "login")
							me = Login(f[1], f[2], w);
						else if (me != null)
							Command(me, f);
					}
				}
			}
			catch (IOException)
			{
			}
			pClient.Close();
			lock (m_users)
				if (me != null && me.Out == w)
				{
					me.Out = null;
					me.Status = "olsOffline";
					Announce(me);
				}
		}

		Account Login(string pHandle, string pFullName, StreamWriter pOut)
		{
			Account a = Get(pHandle);
			if (a == null)
				m_users[pHandle] = a = new Account { Handle = pHandle };
			if (pFullName != "")
				a.FullName = pFullName;
			a.Out = pOut;
			a.Status = "olsOnline";
			foreach (string friend in a.Friends)
				Write(a, Line("friend", Record(m_users[friend])));
			Write(a, Line("ok", Record(a)));
			foreach (string queued in a.Queue)
				Write(a, queued);
			a.Queue.Clear();
			Announce(a);
			return a;
		}

		void Command(Account pMe, string[] f)
		{
			Account other;
			List<string> members;
			switch (f[0])
			{
				case "status":
					pMe.Status = f[1];
					Announce(pMe);
					break;
				case "mood":
					pMe.Mood = f[1];
					Announce(pMe);
					break;
				case "add":
					other = Get(f[1]);
					if (other != null && other != pMe)
					{
						if (!pMe.Friends.Contains(other.Handle))
							pMe.Friends.Add(other.Handle);
						Write(pMe, Line("friend", Record(other)));
					}
					break;
				case "msg":
					// A dialog is a chat of two, named after both.
					other = Get(f[1]);
					if (other == null)
						break;
					string name = string.CompareOrdinal(pMe.Handle, other.Handle) < 0 ? "#" + pMe.Handle + "/$" + other.Handle : "#" + other.Handle + "/$" + pMe.Handle;
					if (!m_chats.ContainsKey(name))
						m_chats[name] = new List<string> { pMe.Handle, other.Handle };
					Relay(pMe, name, f[2]);
					break;
				case "chatmsg":
					if (m_chats.TryGetValue(f[1], out members) && members.Contains(pMe.Handle))
						Relay(pMe, f[1], f[2]);
					break;
				case "newchat":
					members = new List<string>();
					foreach (string handle in f[2].Split(','))
						if ((other = Get(handle)) != null && !members.Contains(other.Handle))
							members.Add(other.Handle);
					m_chats[f[1]] = members;
					Announce(f[1]);
					break;
				case "leave":
					if (m_chats.TryGetValue(f[1], out members) && members.Remove(pMe.Handle))
						Announce(f[1]);
					break;
				case "call":
					other = Get(f[2]);
					if (other == null || other.Out == null || other == pMe)
						Write(pMe, Line("call", f[1], f[2], other == null ? "" : other.FullName, "out", "clsFailed", "cfrUserIsOffline"));
					else
						CallStatus(f[1], m_calls[f[1]] = new Account[] { pMe, other }, "clsRinging");
					break;
				case "answer":
				case "finish":
					Account[] call;
					if (m_calls.TryGetValue(f[1], out call) && Array.IndexOf(call, pMe) >= 0)
					{
						if (f[0] == "finish")
							m_calls.Remove(f[1]);
						CallStatus(f[1], call, f[0] == "answer" ? "clsInProgress" : "clsFinished");
					}
					break;
				case "search":
					List<string> found = new List<string> { f[1] };
					foreach (Account a in m_users.Values)
						if (a.Handle.IndexOf(f[2], StringComparison.OrdinalIgnoreCase) >= 0 || a.FullName.IndexOf(f[2], StringComparison.OrdinalIgnoreCase) >= 0)
							found.AddRange(Record(a));
					Write(pMe, Line("found", found.ToArray()));
					break;
				case "file":
					Deliver(f[1], Line("file", pMe.Handle, f[2], f[3]));
					break;
			}
		}

		Account Get(string pHandle)
		{
			Account a;
			return m_users.TryGetValue(pHandle, out a) ? a : null;
		}

		/// <summary>
		/// Tells the users who have pWho as a friend, and are online, of its status and mood.
		/// </summary>
		void Announce(Account pWho)
		{
			foreach (Account a in m_users.Values)
				if (a.Out != null && a.Friends.Contains(pWho.Handle))
					Write(a, Line("friend", Record(pWho)));
		}

		/// <summary>
		/// Tells a group chat's members who its members are.
		/// </summary>
		void Announce(string pChat)
		{
			List<string> members = m_chats[pChat];
			foreach (string handle in members)
				Deliver(handle, Line("chat", pChat, string.Join(",", members.ToArray())));
		}

		void Relay(Account pFrom, string pChat, string pText)
		{
			foreach (string handle in m_chats[pChat])
				if (handle != pFrom.Handle)
					Deliver(handle, Line("msg", pChat, pFrom.Handle, pText, DateTime.Now.Ticks.ToString()));
		}

		void CallStatus(string pId, Account[] pCall, string pStatus)
		{
			Write(pCall[0], Line("call", pId, pCall[1].Handle, pCall[1].FullName, "out", pStatus));
			Write(pCall[1], Line("call", pId, pCall[0].Handle, pCall[0].FullName, "in", pStatus));
		}

		/// <summary>
		/// Sends now, or at the user's next login.
		/// </summary>
		void Deliver(string pHandle, string pLine)
		{
			Account a = Get(pHandle);
			if (a != null && a.Out != null)
				Write(a, pLine);
			else if (a != null)
				a.Queue.Add(pLine);
		}

		static void Write(Account pTo, string pLine)
		{
			try
			{
				if (pTo.Out != null)
					pTo.Out.WriteLine(pLine);
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
		}

		static string[] Record(Account a)
		{
			return new string[] { a.Handle, a.FullName, a.Status, a.Mood };
		}

		static string Line(string pVerb, params string[] pFields)
		{
			string line = pVerb;
			foreach (string field in pFields)
				line += "\t" + Uri.EscapeDataString(field);
			return line;
		}
	}
}
