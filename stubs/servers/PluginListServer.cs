// Stand-in for the plugin list server (plugins.example), written for this project: it serves
// the list the installer reads, made from the plugin DLLs the build put in default/ beside this
// program, the DLLs themselves, and a plain visible square for the icons.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace StandIns
{
	public class PluginListServer : IStandIn
	{
		public const string C_PREFIX = "http://127.0.0.1:18090/";
		private readonly string m_folder;
		private HttpListener m_listener;

		public PluginListServer() : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "default"))
		{
		}

		/// <summary>
		/// Offers the plugins in pFolder.
		/// </summary>
		public PluginListServer(string pFolder)
		{
			m_folder = pFolder;
		}

		public void Start()
		{
			m_listener = new HttpListener();
			m_listener.Prefixes.Add(C_PREFIX);
			m_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
			Program.SetSetting("plugins.list", C_PREFIX + "plugins/samplexml.xml");
		}

		private void Serve()
		{
			while (m_listener.IsListening)
			{
				HttpListenerContext c = m_listener.GetContext();
				try
				{
					byte[] body = Answer(c.Request.Url.AbsolutePath);
					if (body == null)
						c.Response.StatusCode = 404;
					else
						c.Response.OutputStream.Write(body, 0, body.Length);
				}
				catch (Exception e)
				{
					Console.WriteLine("plugin list: " + e.Message);
					c.Response.StatusCode = 500;
				}
				c.Response.Close();
			}
		}

		private byte[] Answer(string pPath)
		{
			if (pPath == "/plugins/samplexml.xml")
				return Encoding.UTF8.GetBytes(List());
			if (pPath == "/icon.png")
			{
				using (Bitmap b = new Bitmap(49, 49))
				using (MemoryStream ms = new MemoryStream())
				{
					using (Graphics g = Graphics.FromImage(b))
						g.Clear(Color.FromArgb(201, 214, 234));
					b.Save(ms, ImageFormat.Png);
					return ms.ToArray();
				}
			}
			string file = Path.Combine(m_folder, Path.GetFileName(pPath));
			return pPath.StartsWith("/files/") && File.Exists(file) ? File.ReadAllBytes(file) : null;
		}

		/// <summary>
		/// One category, "Plugins", with an item for each plugin DLL.
		/// </summary>
		private string List()
		{
			StringBuilder sb = new StringBuilder("<?xml version=\"1.0\"?><plugins><categories><cat name=\"Plugins\" iconurl=\"" + C_PREFIX + "icon.png\" /></categories>");
			foreach (string file in Directory.GetFiles(m_folder, "*.dll"))
			{
				AssemblyName a = AssemblyName.GetAssemblyName(file);
				sb.AppendFormat("<item><name>{0}</name><description>{0} plugin</description><version>{1}</version><category>Plugins</category>" +
					"<url>{2}files/{3}</url><iconurl>{2}icon.png</iconurl><author>ECommunicator</author><assembly>{0}</assembly></item>",
					a.Name, a.Version, C_PREFIX, Path.GetFileName(file));
			}
			return sb.Append("</plugins>").ToString();
		}
	}
}
