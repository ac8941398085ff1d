using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using ECommunicator.PluginSDK.Skins;

namespace ECommunicator.PluginSDK
{
	/// <summary>
	/// A skin: an XML file of colours, sizes, styles and bitmap names (relative to the file's
	/// folder), or the built-in one. Each public field is read from the element of its name.
	/// A bitmap that is missing or cannot be read is a blank placeholder of the size its element gives.
	/// </summary>
	public class Skin : IDisposable
	{
		public static readonly Font BigFont = new Font(FontFamily.GenericSansSerif, 9f, FontStyle.Bold);
		public static readonly Font SmallFont = new Font(FontFamily.GenericSansSerif, 7.5f);
		public static readonly Font CaptionFont = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Bold);

		public bool Loaded;
		public string ProfileName;

		public Color BackColor1, BackColor2, GBackColor1, GBackColor2, TextColor, CaptionColor, HintColor;
		public int AvaX, AvaY, AvaSize, NameX, NameY, MarginLeftRight, MarginTopBottom, SkinWidth, Corner;
		public Padding Margin;
		public Bitmap Arrow, TopShadow, BottomShadow, PopUpIcon, DefaultAvatar;
		public Bitmap Up, Down, Left, Right, UpLeft, UpRight, DownLeft, DownRight;
		public string BodyStyle, SendStyle, RecvStyle, LinkStyle;
		public string SendNick, SendTime, SendMsg, RecvNick, RecvTime, RecvMsg;
		public ChatFormSkin ChatForm;

		private readonly string m_folder;
		private readonly Dictionary<string, Bitmap> m_bitmaps = new Dictionary<string, Bitmap>();

		public Skin(string pPath)
		{
			if (string.IsNullOrEmpty(pPath) || !File.Exists(pPath))
				return;
			m_folder = Path.GetDirectoryName(Path.GetFullPath(pPath));
			try
			{
				using (Stream s = File.OpenRead(pPath))
					Load(s);
			}
			catch (Exception)
			{
				// A file that cannot be read leaves Loaded false.
			}
		}

		/// <summary>
		/// A null stream gives the built-in skin.
		/// </summary>
		public Skin(Stream pStream)
		{
			if (pStream == null)
			{
				using (Stream s = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Resources.skin_xml)))
					Load(s);
			}
			else
				Load(pStream);
		}

		private void Load(Stream pStream)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(pStream);
			foreach (FieldInfo f in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				XmlElement e = doc.DocumentElement[f.Name];
				if (e == null)
				{
					if (f.FieldType == typeof(Bitmap))
						f.SetValue(this, GetBitmap(f.Name));
					continue;
				}
				string v = e.InnerText.Trim();
				if (f.FieldType == typeof(Color))
					f.SetValue(this, ColorTranslator.FromHtml(v));
				else if (f.FieldType == typeof(int))
					f.SetValue(this, int.Parse(v, CultureInfo.InvariantCulture));
				else if (f.FieldType == typeof(string))
					f.SetValue(this, e.InnerText);
				else if (f.FieldType == typeof(Padding))
				{
					string[] p = v.Split(',');
					f.SetValue(this, new Padding(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3])));
				}
				else if (f.FieldType == typeof(Bitmap))
					f.SetValue(this, GetBitmap(v, Number(e, "width"), Number(e, "height")));
				else if (f.FieldType == typeof(ChatFormSkin))
					ChatForm = new ChatFormSkin { TextBoxLeft = Number(e, "TextBoxLeft"), TextBoxRight = Number(e, "TextBoxRight"), PanelMaskBottom = Number(e, "PanelMaskBottom") };
			}
			Loaded = true;
		}

		private static int Number(XmlElement pElement, string pAttribute)
		{
			int value;
			return int.TryParse(pElement.GetAttribute(pAttribute), out value) ? value : 16;
		}

		/// <summary>
		/// A bitmap of the skin by its relative path; either separator may be used.
		/// </summary>
		public Bitmap GetBitmap(string pPath)
		{
			return GetBitmap(pPath, 16, 16);
		}

		private Bitmap GetBitmap(string pPath, int pWidth, int pHeight)
		{
			string rel = pPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
			lock (m_bitmaps)
			{
				Bitmap b;
				if (!m_bitmaps.TryGetValue(rel, out b))
				{
					string file = m_folder == null ? null : Path.Combine(m_folder, rel);
					if (file != null && File.Exists(file))
						try { b = new Bitmap(file); }
						catch (ArgumentException) { }
					if (b == null)
					{
						b = new Bitmap(pWidth, pHeight);
						using (Graphics g = Graphics.FromImage(b))
							g.Clear(BackColor2);
					}
					m_bitmaps[rel] = b;
				}
				return b;
			}
		}

		/// <summary>
		/// Draws a window button (its bitmap) where its skin places it.
		/// </summary>
		public static void DrawButton(Graphics pG, Size pSize, MainButtonSkin pButton, string pCaption, int pLeft, int pTop, int pRight, int pBottom)
		{
			pG.DrawImage(pButton.Bitmap, pButton.GetRect(pSize.Width, pSize.Height, pLeft, pTop, pRight, pBottom));
		}

		/// <summary>
		/// Draws the avatar at the right of the header and the name at the left.
		/// </summary>
		public void DrawMainAvatar(Graphics pG, Size pSize, Bitmap pAvatar, string pName, Color pColor)
		{
			if (pAvatar != null)
				pG.DrawImage(pAvatar, pSize.Width - Margin.Right - AvaX - AvaSize, Margin.Top + AvaY, AvaSize, AvaSize);
			Tools.DrawText(pG, pName ?? string.Empty, BigFont, Margin.Left + NameX, Margin.Top + NameY, true, pSize.Width - Margin.Right - AvaSize - 2 * AvaX, pColor, this);
		}

		public void Dispose()
		{
			lock (m_bitmaps)
			{
				foreach (Bitmap b in m_bitmaps.Values)
					b.Dispose();
				m_bitmaps.Clear();
			}
		}
	}

	/// <summary>
	/// A window button: its bitmap and where it sits, from the left or the right, the top or the
	/// bottom, within the margins the window gives.
	/// </summary>
	public class MainButtonSkin
	{
		public Bitmap Bitmap;
		public bool FromLeft;
		public bool FromTop;
		public int LeftAdd;
		public int TopAdd;

		public Rectangle GetRect(int pWidth, int pHeight, int pLeftAdd, int pTopAdd, int pRightAdd, int pBottomAdd)
		{
			int x = FromLeft ? pLeftAdd + LeftAdd : pWidth + pRightAdd - LeftAdd - Bitmap.Width;
			int y = FromTop ? pTopAdd + TopAdd : pHeight + pBottomAdd - TopAdd - Bitmap.Height;
			return new Rectangle(x, y, Bitmap.Width, Bitmap.Height);
		}
	}
}
