// A stand-in for the web services the program calls, written for this project: the ad banners
// (ads.example/banner.php), the avatars (community.example/vbulletin/image.php) and the contact
// list synchronisation (messenger.example/synch/get.php and set.php). Plain: the banners and
// avatars are drawn here, each account's uploaded list is kept in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace StandIns
{
	public class WebServer : IStandIn
	{
		public const int C_PORT = 18081;

		private static readonly object s_lock = new object();
		private static bool s_started;
		/// <summary>
		/// Account (as the program sends it) to its password and its uploaded list.
		/// </summary>
		private static readonly Dictionary<string, string[]> s_lists = new Dictionary<string, string[]>();

		/// <summary>
		/// Starts once per process; the settings are written each time.
		/// </summary>
		public void Start()
		{
			lock (s_lock)
			{
				if (!s_started)
				{
					HttpListener web = new HttpListener();
					web.Prefixes.Add("http://127.0.0.1:" + C_PORT + "/");
					web.Start();
					new Thread(delegate()
					{
						while (true)
						{
							HttpListenerContext c = web.GetContext();
							ThreadPool.QueueUserWorkItem(delegate { Serve(c); });
						}
					}) { IsBackground = true }.Start();
					s_started = true;
				}
			}
			string me = "http://127.0.0.1:" + C_PORT;
			Program.SetSetting("ads.server", me);
			Program.SetSetting("avatars.server", me);
			Program.SetSetting("synch.server", me);
		}

		private static void Serve(HttpListenerContext pContext)
		{
			HttpListenerResponse res = pContext.Response;
			try
			{
				NameValueCollection q = pContext.Request.QueryString;
				byte[] body;
				switch (pContext.Request.Url.AbsolutePath)
				{
					case "/banner.php":
						body = q["action"] == "img"
							? Picture(110, 25, "Ad " + q["id"], q["id"])
							: Encoding.UTF8.GetBytes("http://127.0.0.1:" + C_PORT + "/ad.html?id=" + q["id"]);
						break;
					case "/ad.html":
						Console.WriteLine("ad {0} opened", q["id"]);
						body = Encoding.UTF8.GetBytes("<html><body><h1>Ad " + HttpUtility.HtmlEncode(q["id"]) + "</h1></body></html>");
						res.ContentType = "text/html";
						break;
					case "/vbulletin/image.php":
						body = Picture(64, 64, q["u"] ?? string.Empty, q["u"]);
						break;
					case "/synch/get.php":
						body = Encoding.UTF8.GetBytes(GetList(q["a"], q["p"]));
						break;
					case "/synch/set.php":
						string form;
						using (StreamReader r = new StreamReader(pContext.Request.InputStream))
							form = r.ReadToEnd();
						NameValueCollection f = HttpUtility.ParseQueryString(form);
						body = Encoding.UTF8.GetBytes(SetList(f["a"], f["p"], f["d"]));
						break;
					default:
						res.StatusCode = 404;
						body = new byte[0];
						break;
				}
				res.ContentLength64 = body.Length;
				res.OutputStream.Write(body, 0, body.Length);
			}
			catch (Exception e)
			{
				Console.WriteLine("web: " + e.Message);
				res.StatusCode = 500;
			}
			finally
			{
				res.Close();
			}
		}

		/// <summary>
		/// The account's list, or nothing when the account is unknown or the password differs.
		/// </summary>
		private static string GetList(string pAccount, string pPassword)
		{
			string[] list;
			lock (s_lists)
				return pAccount != null && s_lists.TryGetValue(pAccount, out list) && list[0] == pPassword ? list[1] : string.Empty;
		}

		/// <summary>
		/// Keeps the list; an account is created by its first upload, and "no" refuses another
		/// password.
		/// </summary>
		private static string SetList(string pAccount, string pPassword, string pData)
		{
			if (string.IsNullOrEmpty(pAccount) || string.IsNullOrEmpty(pData))
				return "no";
			lock (s_lists)
			{
				string[] list;
				if (s_lists.TryGetValue(pAccount, out list) && list[0] != pPassword)
					return "no";
				s_lists[pAccount] = new string[] { pPassword, pData };
			}
			Console.WriteLine("synch: list of {0} kept ({1} bytes)", pAccount, pData.Length);
			return "ok";
		}

		/// <summary>
		/// A PNG with the text on a colour taken from the key.
		/// </summary>
		private static byte[] Picture(int pWidth, int pHeight, string pText, string pKey)
		{
			int hash = (pKey ?? string.Empty).GetHashCode();
			using (Bitmap b = new Bitmap(pWidth, pHeight))
			using (Graphics g = Graphics.FromImage(b))
			using (Font font = new Font(FontFamily.GenericSansSerif, Math.Min(pHeight / 2.5f, pWidth * 1.5f / Math.Max(1, pText.Length)), GraphicsUnit.Pixel))
			using (MemoryStream ms = new MemoryStream())
			{
				g.Clear(Color.FromArgb(255, 64 + (hash & 127), 64 + ((hash >> 8) & 127), 64 + ((hash >> 16) & 127)));
				StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
				g.DrawString(pText, font, Brushes.White, new RectangleF(0, 0, pWidth, pHeight), center);
				b.Save(ms, ImageFormat.Png);
				return ms.ToArray();
			}
		}
	}
}
