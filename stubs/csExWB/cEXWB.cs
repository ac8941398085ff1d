// Stand-in for csExWB (the COM wrapper around Internet Explorer's WebBrowser), written for this
// project. cEXWB keeps the loaded HTML as a small document model and paints its visible text:
// one line per block, words wrapped, inline colour/bold from style attributes and the page's
// simple style sheet rules (tag, #id and .class selectors), links underlined, emoticon images.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using IfacesEnumsStructsClasses;

namespace csExWB
{
	public delegate void DocumentCompleteEventHandler(object sender, DocumentCompleteEventArgs e);
	public delegate void HTMLEventHandler(object sender, HTMLEventArgs e);
	public delegate void ContextMenuEventHandler(object sender, ContextMenuEventArgs e);

	public class DocumentCompleteEventArgs : EventArgs
	{
	}

	public class HTMLEventArgs : EventArgs
	{
		public bool Cancel;
		public HTMLEventType m_EventType;
		public int m_EventDispId;
		public IHTMLEventObj m_pEvtObj;
	}

	public class ContextMenuEventArgs : EventArgs
	{
		public WB_CONTEXTMENU_TYPES contextmenutype;
		/// <summary>Screen point of the click.</summary>
		public Point pt;
		/// <summary>The element clicked (the anchor for CTXMENU_ANCHOR).</summary>
		public object dispctxmenuobj;
		/// <summary>
		/// This stub never shows a menu of its own and never reads displaydefault, while in csExWB
		/// leaving it true lets the browser's own context menu show.
		/// </summary>
		public bool displaydefault = true;
	}

	internal class HtmlEventObj : IHTMLEventObj
	{
		internal IHTMLElement m_srcElement;

		public IHTMLElement SrcElement
		{
			get { return m_srcElement; }
		}
	}

	public class cEXWB : UserControl, IWebBrowser2
	{
		/// <summary>DISPID of the onclick event.</summary>
		const int DISPID_ONCLICK = -600;
		const int PAD = 4;
		static readonly string[] m_blockTags = { "html", "body", "div", "p", "ul", "ol", "li", "h1", "h2", "h3", "h4", "h5", "h6", "table", "tr", "pre", "blockquote", "center", "form", "hr" };
		static readonly Dictionary<string, Image> m_images = new Dictionary<string, Image>();

		/// <summary>A word or image placed by the layout.</summary>
		class Box
		{
			internal Rectangle m_bounds;
			internal string m_text;
			internal Image m_image;
			internal HtmlNode m_element;
			internal Color m_color;
			internal Font m_font;
		}

		HtmlDocument m_document;
		bool m_navigated;
		int m_pendingComplete;
		readonly List<int> m_clickEvents = new List<int>();
		bool m_dirty = true;
		readonly List<Box> m_boxes = new List<Box>();
		readonly Dictionary<HtmlNode, int[]> m_ranges = new Dictionary<HtmlNode, int[]>();
		readonly Dictionary<string, HtmlStyle> m_rules = new Dictionary<string, HtmlStyle>();
		readonly Dictionary<FontStyle, Font> m_fonts = new Dictionary<FontStyle, Font>();
		int m_x, m_y, m_lineHeight, m_width;

		public event DocumentCompleteEventHandler DocumentComplete;
		public event HTMLEventHandler HTMLEvent;
		public event ContextMenuEventHandler WBContextMenu;

		public cEXWB()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
			BackColor = SystemColors.Window;
			ForeColor = SystemColors.WindowText;
			AutoScroll = true;
			SetDocument("");
		}

		// Browser host settings: kept, with no effect on this renderer.
		public string LocationUrl { get; set; }
		public bool OffLine { get; set; }
		public bool RegisterAsBrowser { get; set; }
		public bool RegisterAsDropTarget { get; set; }
		public bool RegisterForInternalDragDrop { get; set; }
		public bool SendSourceOnDocumentCompleteWBEx { get; set; }
		public bool Silent { get; set; }
		public TextSizeWB TextSize { get; set; }
		public int WBDOCDOWNLOADCTLFLAG { get; set; }
		public DOCHOSTUIDBLCLK WBDOCHOSTUIDBLCLK { get; set; }
		public int WBDOCHOSTUIFLAG { get; set; }

		public IWebBrowser2 WebbrowserObject
		{
			get { return this; }
		}

		object IWebBrowser2.Document
		{
			get { return m_document; }
		}

		public string DocumentSource
		{
			get { return m_document.Source(); }
		}

		public string GetSource(bool pTopLevel)
		{
			return m_document.Source();
		}

		/// <summary>
		/// Replaces the document with the given HTML; DocumentComplete follows asynchronously.
		/// </summary>
		public void LoadHtmlIntoBrowser(string pHtml)
		{
			SetDocument(pHtml);
			if (IsHandleCreated)
				BeginInvoke(new MethodInvoker(RaiseDocumentComplete));
			else
				m_pendingComplete++;
		}

		public void ActivateHTMLEvents(HTMLEventType pType, int[] pDispIds)
		{
			if (pType == HTMLEventType.HTMLEVENT_CLICK)
				m_clickEvents.AddRange(pDispIds);
		}

		void SetDocument(string pHtml)
		{
			m_document = new HtmlDocument(pHtml);
			m_document.m_changed = DocumentChanged;
			DocumentChanged();
		}

		void DocumentChanged()
		{
			m_dirty = true;
			Invalidate();
		}

		void RaiseDocumentComplete()
		{
			if (DocumentComplete != null)
				DocumentComplete(this, new DocumentCompleteEventArgs());
		}

		/// <summary>
		/// The browser's first navigation (to the blank LocationUrl) completes once the control has
		/// a window, followed by any load asked for before that.
		/// </summary>
		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			if (!m_navigated)
			{
				m_navigated = true;
				m_pendingComplete++;
			}
			for (; m_pendingComplete > 0; m_pendingComplete--)
				BeginInvoke(new MethodInvoker(RaiseDocumentComplete));
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			m_dirty = true;
		}

		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			m_fonts.Clear();
			m_dirty = true;
		}

		#region Layout

		string Css(HtmlNode pElement, string pName)
		{
			// Only the inline style and rules keyed exactly by "#id", ".class" or the tag name are
			// looked up, so a selector such as "div p" or "a:hover" is stored but never applies,
			// where a browser would match it.
			string value = pElement.Style.Get(pName);
			HtmlStyle rule;
			if (value == null && m_rules.TryGetValue("#" + pElement.id, out rule))
				value = rule.Get(pName);
			foreach (string name in (pElement.GetAttribute("class") ?? "").Split(' '))
				if (value == null && name.Length > 0 && m_rules.TryGetValue("." + name, out rule))
					value = rule.Get(pName);
			if (value == null && m_rules.TryGetValue(pElement.m_tag, out rule))
				value = rule.Get(pName);
			return value == null ? null : value.Replace("!important", "").Trim().ToLowerInvariant();
		}

		static Color ParseColor(string pValue, Color pDefault)
		{
			try
			{
				// ColorTranslator.FromHtml handles "#rrggbb", "#rgb" and colour names, but it
				// throws on forms such as "rgb(0, 0, 255)" that browsers accept, and those values
				// then fall back to pDefault.
				return string.IsNullOrEmpty(pValue) ? pDefault : ColorTranslator.FromHtml(pValue);
			}
			catch
			{
				return pDefault;
			}
		}

		Font GetFont(FontStyle pStyle)
		{
			Font font;
			if (!m_fonts.TryGetValue(pStyle, out font))
				m_fonts[pStyle] = font = new Font(Font, pStyle);
			return font;
		}

		/// <summary>
		/// Reads the rules of the style elements under pNode; a rule is kept per selector as written.
		/// </summary>
		void ReadRules(HtmlNode pNode)
		{
			foreach (HtmlNode child in pNode.m_children)
			{
				if (child.m_tag != "style")
				{
					ReadRules(child);
					continue;
				}
				StringBuilder sheet = new StringBuilder();
				foreach (HtmlNode text in child.m_children)
					sheet.Append(text.m_text);
				string css = Regex.Replace(sheet.ToString(), @"/\*.*?\*/", "", RegexOptions.Singleline);
				foreach (Match rule in Regex.Matches(css, @"([^{}]+)\{([^}]*)\}"))
					foreach (string selector in rule.Groups[1].Value.Split(','))
					{
						string key = selector.Trim();
						HtmlStyle style;
						if (!m_rules.TryGetValue(key, out style))
							m_rules[key] = style = new HtmlStyle(null);
						style.cssText = style.cssText + ";" + rule.Groups[2].Value;
					}
			}
		}

		void NewLine()
		{
			m_y += m_lineHeight;
			m_x = PAD;
			m_lineHeight = Font.Height;
		}

		void Place(Box pBox, Size pSize)
		{
			if (m_x > PAD && m_x + pSize.Width > m_width)
				NewLine();
			pBox.m_bounds = new Rectangle(new Point(m_x, m_y), pSize);
			m_boxes.Add(pBox);
			m_x += pSize.Width;
			m_lineHeight = Math.Max(m_lineHeight, pSize.Height);
		}

		void Flow(HtmlNode pNode, Color pColor, FontStyle pFontStyle)
		{
			if (pNode.IsText)
			{
				Font font = GetFont(pFontStyle);
				string text = Regex.Replace(pNode.m_text, @"\s+", " ");
				if (m_x == PAD)
					text = text.TrimStart();
				int space = TextRenderer.MeasureText("a a", font).Width - TextRenderer.MeasureText("aa", font).Width;
				foreach (Match word in Regex.Matches(text, @"[^ ]+ ?| "))
				{
					string value = word.Value.TrimEnd();
					Size size = value.Length == 0 ? new Size(0, font.Height) : TextRenderer.MeasureText(value, font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
					size.Width += word.Value.Length - value.Length > 0 ? space : 0;
					Place(new Box { m_text = value, m_element = pNode.m_parent, m_color = pColor, m_font = font }, size);
				}
				return;
			}
			// Of all CSS, only display, float, color and font-weight change the layout, along with
			// background colour on the body, so font sizes, margins, borders and table cells are
			// not rendered as a browser would render them.
			if (pNode.IsRaw || pNode.m_tag == "head" || pNode.m_tag == "title" || Css(pNode, "display") == "none")
				return;
			string display = Css(pNode, "display");
			string floating = Css(pNode, "float");
			bool block = (display == "block" || (display == null && Array.IndexOf(m_blockTags, pNode.m_tag) >= 0))
				&& (floating == null || floating == "none");
			if (block && m_x > PAD)
				NewLine();
			int top = m_y;
			Color color = ParseColor(Css(pNode, "color"), pColor);
			string weight = Css(pNode, "font-weight");
			if (weight == "bold" || weight == "bolder" || weight == "600" || weight == "700" || weight == "800" || weight == "900")
				pFontStyle |= FontStyle.Bold;
			if (pNode.m_tag == "a" && pNode.GetAttribute("href") != null)
				pFontStyle |= FontStyle.Underline;
			if (pNode.m_tag == "br")
				NewLine();
			else if (pNode.m_tag == "img")
			{
				Image image = LoadImage(pNode.GetAttribute("src"));
				if (image != null)
					Place(new Box { m_image = image, m_element = pNode }, image.Size);
			}
			foreach (HtmlNode child in pNode.m_children.ToArray())
				Flow(child, color, pFontStyle);
			if (block && m_x > PAD)
				NewLine();
			m_ranges[pNode] = new int[] { top, m_y + (m_x > PAD ? m_lineHeight : 0) };
		}

		static Image LoadImage(string pSource)
		{
			if (string.IsNullOrEmpty(pSource))
				return null;
			Image image;
			if (!m_images.TryGetValue(pSource, out image))
			{
				string path = pSource.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? Uri.UnescapeDataString(pSource.Substring(7)) : pSource;
				try
				{
					image = File.Exists(path) ? Image.FromFile(path) : null;
				}
				catch
				{
					image = null;
				}
				m_images[pSource] = image;
			}
			return image;
		}

		void Relayout()
		{
			m_dirty = false;
			m_boxes.Clear();
			m_ranges.Clear();
			m_rules.Clear();
			ReadRules(m_document.m_root);
			m_x = PAD;
			m_y = PAD;
			m_lineHeight = Font.Height;
			m_width = Math.Max(PAD * 2 + 20, ClientSize.Width - SystemInformation.VerticalScrollBarWidth - PAD);
			Flow(m_document.m_root, ForeColor, FontStyle.Regular);
			if (m_x > PAD)
				NewLine();
			AutoScrollMinSize = new Size(0, m_y + PAD);
			int[] range;
			if (m_document.m_scrollTarget != null && m_ranges.TryGetValue(m_document.m_scrollTarget, out range))
				AutoScrollPosition = new Point(0, m_document.m_scrollTop ? range[0] : Math.Max(0, range[1] + PAD - ClientSize.Height));
			m_document.m_scrollTarget = null;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (m_dirty)
				Relayout();
			e.Graphics.Clear(ParseColor(Css(m_document.m_body, "background-color") ?? Css(m_document.m_body, "background"), BackColor));
			Point offset = AutoScrollPosition;
			foreach (Box box in m_boxes)
			{
				Rectangle bounds = box.m_bounds;
				bounds.Offset(offset);
				if (!bounds.IntersectsWith(e.ClipRectangle))
					continue;
				if (box.m_image != null)
					e.Graphics.DrawImage(box.m_image, bounds);
				else
				{
					TextRenderer.DrawText(e.Graphics, box.m_text, box.m_font, bounds.Location, box.m_color, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
					if (box.m_font.Underline)
						using (Pen pen = new Pen(box.m_color))
							e.Graphics.DrawLine(pen, bounds.Left, bounds.Bottom - 2, bounds.Right, bounds.Bottom - 2);
				}
			}
			base.OnPaint(e);
		}

		#endregion

		#region Mouse

		/// <summary>The element under a client point: the word's or image's element, else the body.</summary>
		HtmlNode HitTest(Point pPoint)
		{
			if (m_dirty)
				Relayout();
			pPoint.Offset(-AutoScrollPosition.X, -AutoScrollPosition.Y);
			// Only words and images have boxes, so a click on empty space inside a div or beside a
			// line reports the body, where IE would report the innermost element under the point.
			foreach (Box box in m_boxes)
				if (box.m_bounds.Contains(pPoint))
					return box.m_element;
			return m_document.m_body;
		}

		static HtmlNode FindAnchor(HtmlNode pElement)
		{
			while (pElement != null && pElement.m_tag != "a")
				pElement = pElement.m_parent;
			return pElement;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			Cursor = FindAnchor(HitTest(e.Location)) != null ? Cursors.Hand : Cursors.Default;
		}

		/// <summary>
		/// A left click raises HTMLEvent (when onclick was activated) with the clicked element as
		/// source; nothing is navigated. A right click raises WBContextMenu.
		/// </summary>
		protected override void OnMouseClick(MouseEventArgs e)
		{
			base.OnMouseClick(e);
			HtmlNode element = HitTest(e.Location);
			if (e.Button == MouseButtons.Left && m_clickEvents.Contains(DISPID_ONCLICK) && HTMLEvent != null)
			{
				HTMLEventArgs args = new HTMLEventArgs();
				args.m_EventType = HTMLEventType.HTMLEVENT_CLICK;
				args.m_EventDispId = DISPID_ONCLICK;
				args.m_pEvtObj = new HtmlEventObj { m_srcElement = element };
				HTMLEvent(this, args);
			}
			else if (e.Button == MouseButtons.Right && WBContextMenu != null)
			{
				ContextMenuEventArgs args = new ContextMenuEventArgs();
				HtmlNode anchor = FindAnchor(element);
				args.contextmenutype = anchor != null ? WB_CONTEXTMENU_TYPES.CTXMENU_ANCHOR : WB_CONTEXTMENU_TYPES.CTXMENU_DEFAULT;
				args.dispctxmenuobj = anchor ?? element;
				args.pt = PointToScreen(e.Location);
				WBContextMenu(this, args);
			}
		}

		#endregion
	}
}
