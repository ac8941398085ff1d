// A stand-in for the crash report mail server (crashreports.example), written for this project: a
// plain SMTP receiver that keeps each report the crash dialog sends and prints it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace StandIns
{
	public class CrashReportServer : IStandIn
	{
		public const int C_PORT = 18025;

		/// <summary>
		/// The reports received: the headers, then the decoded text.
		/// </summary>
		public static readonly List<string> Reports = new List<string>();
		private static bool s_started;

		/// <summary>
		/// Starts once per process; the setting is written each time.
		/// </summary>
		public void Start()
		{
			lock (Reports)
			{
				if (!s_started)
				{
					TcpListener tcp = new TcpListener(IPAddress.Loopback, C_PORT);
					tcp.Start();
					new Thread(delegate()
					{
						while (true)
						{
							TcpClient c = tcp.AcceptTcpClient();
							ThreadPool.QueueUserWorkItem(delegate { Serve(c); });
						}
					}) { IsBackground = true }.Start();
					s_started = true;
				}
			}
			Program.SetSetting("crashreports.server", "127.0.0.1:" + C_PORT);
		}

		private static void Serve(TcpClient pClient)
		{
			try
			{
				using (pClient)
				using (NetworkStream s = pClient.GetStream())
				{
					StreamReader r = new StreamReader(s, Encoding.ASCII);
					StreamWriter w = new StreamWriter(s, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
					w.WriteLine("220 crashreports.example ESMTP");
					string line;
					while ((line = r.ReadLine()) != null)
					{
						string cmd = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
						if (cmd == "QUIT")
						{
							w.WriteLine("221 bye");
							return;
						}
						if (cmd == "DATA")
						{
							w.WriteLine("354 end with <CRLF>.<CRLF>");
							StringBuilder mail = new StringBuilder();
							while ((line = r.ReadLine()) != null && line != ".")
								mail.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
							string report = Decode(mail.ToString());
							lock (Reports)
								Reports.Add(report);
							Console.WriteLine("crash report received:\n" + report);
							w.WriteLine("250 kept");
						}
						else
							w.WriteLine(cmd == "EHLO" || cmd == "HELO" || cmd == "MAIL" || cmd == "RCPT" || cmd == "RSET" || cmd == "NOOP" ? "250 ok" : "502 not here");
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("crash reports: " + e.Message);
			}
		}

		/// <summary>
		/// The headers as sent, and the body, which the mail client sends in base64 when it is
		/// not plain ASCII.
		/// </summary>
		private static string Decode(string pMail)
		{
			int split = pMail.IndexOf("\r\n\r\n");
			if (split < 0 || !Regex.IsMatch(pMail.Substring(0, split), @"^Content-Transfer-Encoding:\s*base64", RegexOptions.Multiline | RegexOptions.IgnoreCase))
				return pMail;
			return pMail.Substring(0, split + 4) + Encoding.UTF8.GetString(Convert.FromBase64String(pMail.Substring(split + 4)));
		}
	}
}
