// Stand-in for the MSN Messenger service, written for this project. It speaks the line protocol
// of the DotMSN stand-in (stubs/DotMSN): words separated by spaces, free text escaped as in a URI.
// - 127.0.0.1:11863, the notification server: sign-in (an account is created at its first
//   sign-in; a wrong password is refused), the lists (forward, allowed, reverse), presence,
//   switchboard requests and invitations, file transfers relayed between two signed-in accounts,
//   new-mail notices.
// - 127.0.0.1:11864, the switchboard: the conversations, where invited contacts join, talk and
//   leave (two or more contacts make a conference).
// - 127.0.0.1:11865, a small SMTP server: a mail sent to an account becomes a new-mail notice.
// It points the program's setting msn.server at the notification server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns
{
	public class MsnServer : IStandIn
	{
		private const int C_NS_PORT = 11863, C_SB_PORT = 11864, C_MAIL_PORT = 11865;
		private const int C_FORWARD = 1, C_ALLOWED = 2, C_REVERSE = 8;

		private class Account
		{
			public string Mail;
			/// <summary>
			/// Null until the first sign-in, for a mail someone added before it signed in.
			/// </summary>
			public string Password;
			public string Status = "Offline";
			/// <summary>
			/// The lists this account keeps: other mail -> list bits.
			/// </summary>
			public readonly Dictionary<string, int> Lists = new Dictionary<string, int>();
			public Client Client;
			public int Mails;
		}

		private class Client
		{
			public TcpClient Tcp;
			public StreamWriter Writer;
			public Account Account;
			public bool Presence;

			public void Send(params string[] pWords)
			{
				lock (Writer)
				{
					try
					{
						Writer.WriteLine(string.Join(" ", pWords));
					}
					catch (IOException) { }
					catch (ObjectDisposedException) { }
				}
			}
		}

		/// <summary>
		/// A switchboard session: who is in it, and who was invited with which cookie.
		/// </summary>
		private class Session
		{
			public int Id;
			public readonly List<Client> Members = new List<Client>();
			public readonly Dictionary<string, string> Cookies = new Dictionary<string, string>();
		}

		private readonly object m_lock = new object();
		private readonly Dictionary<string, Account> m_accounts = new Dictionary<string, Account>();
		private readonly Dictionary<string, Session> m_cookies = new Dictionary<string, Session>();
		private int m_next;

		public void Start()
		{
			Listen(C_NS_PORT, Notification);
			Listen(C_SB_PORT, Switchboard);
			Listen(C_MAIL_PORT, Mail);
			Program.SetSetting("msn.server", "127.0.0.1:" + C_NS_PORT);
		}

		private static void Listen(int pPort, Action<Client, StreamReader> pServe)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, pPort);
			listener.Start();
			new Thread(delegate()
			{
				while (true)
				{
					TcpClient tcp = listener.AcceptTcpClient();
					new Thread(delegate()
					{
						Client c = new Client { Tcp = tcp, Writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" } };
						try
						{
							pServe(c, new StreamReader(tcp.GetStream(), Encoding.UTF8));
						}
						catch (IOException) { }
						catch (ObjectDisposedException) { }
						tcp.Close();
					}) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
		}

		private Account Get(string pMail)
		{
			Account a;
			if (!m_accounts.TryGetValue(pMail.ToLowerInvariant(), out a))
				m_accounts[pMail.ToLowerInvariant()] = a = new Account { Mail = pMail.ToLowerInvariant() };
			return a;
		}

		private static bool Visible(string pStatus)
		{
			return pStatus != "Offline" && pStatus != "Hidden";
		}

		#region Notification server
		private void Notification(Client c, StreamReader r)
		{
			string line;
			try
			{
				while ((line = r.ReadLine()) != null)
				{
					string[] w = line.Split(' ');
					lock (m_lock)
					{
						if (c.Account == null && w[0] != "USR")
							continue;
						switch (w[0])
						{
							case "USR": // USR mail password
								Account a = Get(Uri.UnescapeDataString(w[1]));
								string password = Uri.UnescapeDataString(w[2]);
								if (a.Password != null && a.Password != password)
								{
									c.Send("911");
									return;
								}
								a.Password = password;
								if (a.Client != null)
								{
									a.Client.Send("OUT", "OTH");
									a.Client.Tcp.Close();
								}
								a.Client = c;
								c.Account = a;
								c.Send("USR", "OK", a.Mail, Uri.EscapeDataString(a.Mail));
								break;
							case "SYN":
								foreach (KeyValuePair<string, int> kv in c.Account.Lists)
									c.Send("LST", kv.Key, Uri.EscapeDataString(kv.Key), kv.Value.ToString());
								c.Send("SYN", "END");
								break;
							case "CHG": // CHG status
								SetStatus(c.Account, w[1]);
								c.Send("CHG", w[1]);
								if (!c.Presence)
								{
									c.Presence = true;
									foreach (KeyValuePair<string, int> kv in c.Account.Lists)
										if ((kv.Value & C_FORWARD) != 0 && Get(kv.Key).Client != null && Visible(Get(kv.Key).Status))
											c.Send("ILN", Get(kv.Key).Status, kv.Key, Uri.EscapeDataString(kv.Key));
								}
								break;
							case "ADC": // ADC list mail
								AddToList(c.Account, int.Parse(w[1]), Get(w[2]));
								break;
							case "XFR": // XFR SB: a new switchboard, with us as its first member
								c.Send("XFR", "SB", "127.0.0.1:" + C_SB_PORT, NewCookie(new Session { Id = ++m_next }, c.Account.Mail));
								break;
							case "FIL": // FIL what id to ...: relayed to the other side, named by the sender
								Account to = Get(w[3]);
								if (to.Client == null)
								{
									c.Send("FIL", "ABT", w[2], w[3]);
									break;
								}
								w[3] = c.Account.Mail;
								to.Client.Send(w);
								break;
						}
					}
				}
			}
			finally
			{
				lock (m_lock)
				{
					if (c.Account != null && c.Account.Client == c)
					{
						SetStatus(c.Account, "Offline");
						c.Account.Client = null;
					}
				}
			}
		}

		/// <summary>
		/// Tells those who keep pAccount on their forward list and are signed in.
		/// </summary>
		private void SetStatus(Account pAccount, string pStatus)
		{
			string old = pAccount.Status;
			pAccount.Status = pStatus;
			foreach (Account a in m_accounts.Values)
			{
				int lists;
				if (a.Client == null || !a.Lists.TryGetValue(pAccount.Mail, out lists) || (lists & C_FORWARD) == 0)
					continue;
				if (Visible(pStatus))
					a.Client.Send("NLN", pStatus, pAccount.Mail, Uri.EscapeDataString(pAccount.Mail));
				else if (Visible(old))
					a.Client.Send("FLN", pAccount.Mail);
			}
		}

		/// <summary>
		/// Adding to the forward list puts the owner on the other's reverse list; both are told.
		/// </summary>
		private void AddToList(Account pOwner, int pList, Account pOther)
		{
			int lists;
			pOwner.Lists.TryGetValue(pOther.Mail, out lists);
			pOwner.Lists[pOther.Mail] = lists | pList;
			pOwner.Client.Send("ADC", pList.ToString(), pOther.Mail, Uri.EscapeDataString(pOther.Mail));
			if (pList != C_FORWARD || (lists & C_FORWARD) != 0)
				return;
			pOther.Lists.TryGetValue(pOwner.Mail, out lists);
			pOther.Lists[pOwner.Mail] = lists | C_REVERSE;
			if (pOther.Client == null)
				return;
			pOther.Client.Send("ADC", C_REVERSE.ToString(), pOwner.Mail, Uri.EscapeDataString(pOwner.Mail));
			if (Visible(pOther.Status))
				pOwner.Client.Send("NLN", pOther.Status, pOther.Mail, Uri.EscapeDataString(pOther.Mail));
		}

		private string NewCookie(Session pSession, string pMail)
		{
			string cookie = Guid.NewGuid().ToString("N");
			pSession.Cookies[cookie] = pMail;
			m_cookies[cookie] = pSession;
			return cookie;
		}
		#endregion

		#region Switchboard
		private void Switchboard(Client c, StreamReader r)
		{
			Session s = null;
			string line;
			try
			{
				while ((line = r.ReadLine()) != null)
				{
					string[] w = line.Split(' ');
					lock (m_lock)
					{
						if (s == null)
						{
							// USR mail cookie (the one who asked) or ANS mail cookie session (one invited)
							string mail;
							if ((w[0] != "USR" && w[0] != "ANS") || !m_cookies.TryGetValue(w[2], out s) || !s.Cookies.TryGetValue(w[2], out mail) || mail != w[1].ToLowerInvariant())
								return;
							m_cookies.Remove(w[2]);
							c.Account = Get(mail);
							foreach (Client m in s.Members)
							{
								c.Send("IRO", m.Account.Mail, Uri.EscapeDataString(m.Account.Mail));
								m.Send("JOI", mail, Uri.EscapeDataString(mail));
							}
							s.Members.Add(c);
							c.Send(w[0], "OK");
							continue;
						}
						switch (w[0])
						{
							case "CAL": // CAL mail
								Account to = Get(w[1]);
								if (to.Client == null || !Visible(to.Status))
								{
									c.Send("217", to.Mail);
									break;
								}
								to.Client.Send("RNG", s.Id.ToString(), "127.0.0.1:" + C_SB_PORT, NewCookie(s, to.Mail), c.Account.Mail, Uri.EscapeDataString(c.Account.Mail));
								c.Send("CAL", "RINGING", s.Id.ToString());
								break;
							case "MSG": // MSG text
								foreach (Client m in s.Members)
									if (m != c)
										m.Send("MSG", c.Account.Mail, w[1]);
								break;
							case "OUT":
								return;
						}
					}
				}
			}
			finally
			{
				lock (m_lock)
				{
					if (s != null && s.Members.Remove(c))
						foreach (Client m in s.Members)
							m.Send("BYE", c.Account.Mail);
				}
			}
		}
		#endregion

		#region Mail
		/// <summary>
		/// SMTP: each recipient's inbox gets the mail, and a signed-in recipient a new-mail notice.
		/// </summary>
		private void Mail(Client c, StreamReader r)
		{
			List<string> to = new List<string>();
			string from = null, subject = string.Empty, line;
			c.Send("220 msn.example stand-in mail");
			while ((line = r.ReadLine()) != null)
			{
				string verb = line.Length < 4 ? line.ToUpperInvariant() : line.Substring(0, 4).ToUpperInvariant();
				if (verb == "QUIT")
				{
					c.Send("221 bye");
					return;
				}
				if (verb == "RCPT")
					to.Add(line.Substring(line.IndexOf(':') + 1).Trim().Trim('<', '>').ToLowerInvariant());
				if (verb != "DATA")
				{
					c.Send("250 ok");
					continue;
				}
				c.Send("354 end with a dot");
				bool body = false;
				while ((line = r.ReadLine()) != null && line != ".")
				{
					body |= line.Length == 0;
					if (!body && line.StartsWith("From:", StringComparison.OrdinalIgnoreCase))
						from = line.Substring(5).Trim();
					else if (!body && line.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase))
						subject = line.Substring(8).Trim();
				}
				MailAddress sender = new MailAddress(from ?? "unknown@msn.example");
				lock (m_lock)
				{
					foreach (string mail in to)
					{
						Account a = Get(mail);
						a.Mails++;
						if (a.Client != null)
							a.Client.Send("NOT", Uri.EscapeDataString(sender.DisplayName == string.Empty ? sender.Address : sender.DisplayName), sender.Address,
								Uri.EscapeDataString(subject), Uri.EscapeDataString("http://mail.msn.example/inbox/" + a.Mail + "/" + a.Mails));
					}
				}
				to.Clear();
				from = null;
				subject = string.Empty;
				c.Send("250 delivered");
			}
		}
		#endregion
	}
}
