// Stand-in for csExWB (the COM wrapper around Internet Explorer's WebBrowser), written for this
// project: a small HTML document model (parser, elements, inline styles, serializer) that the
// cEXWB stand-in renders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using IfacesEnumsStructsClasses;

namespace csExWB
{
	/// <summary>
	/// A loaded document. Every change to one of its nodes calls m_changed.
	/// </summary>
	internal class HtmlDocument : IHTMLDocument2, IHTMLDocument3
	{
		internal readonly HtmlNode m_root;
		internal HtmlNode m_body;
		internal Action m_changed;
		/// <summary>The element to show on the next layout, and whether its top (else its bottom) is aligned.</summary>
		internal HtmlNode m_scrollTarget;
		internal bool m_scrollTop;

		internal HtmlDocument(string pHtml)
		{
			m_root = new HtmlNode(this, "#document");
			m_root.Parse(pHtml);
			m_body = m_root.Find(n => n.m_tag == "body");
			if (m_body == null)
			{
				HtmlNode html = m_root.Find(n => n.m_tag == "html");
				if (html == null)
					html = (HtmlNode)m_root.appendChild(new HtmlNode(this, "html"));
				m_body = (HtmlNode)html.appendChild(new HtmlNode(this, "body"));
			}
		}

		internal void Changed()
		{
			if (m_changed != null)
				m_changed();
		}

		public IHTMLElement body
		{
			get { return m_body; }
		}

		public IHTMLElement createElement(string eTag)
		{
			return new HtmlNode(this, eTag.ToLowerInvariant());
		}

		public IHTMLElement getElementById(string v)
		{
			return m_root.Find(n => n.GetAttribute("id") == v);
		}

		internal string Source()
		{
			StringBuilder sb = new StringBuilder();
			foreach (HtmlNode child in m_root.m_children)
				child.Write(sb);
			return sb.ToString();
		}
	}

	/// <summary>
	/// An element, or a text node when m_tag is "#text".
	/// </summary>
	internal class HtmlNode : IHTMLElement, IHTMLDOMNode, IHTMLAnchorElement
	{
		static readonly string[] m_voidTags = { "br", "img", "hr", "meta", "link", "input", "base", "col", "area", "wbr", "param" };

		internal readonly HtmlDocument m_document;
		internal readonly string m_tag;
		internal string m_text;
		internal HtmlNode m_parent;
		internal readonly List<HtmlNode> m_children = new List<HtmlNode>();
		readonly List<KeyValuePair<string, string>> m_attributes = new List<KeyValuePair<string, string>>();
		readonly HtmlStyle m_style;

		internal HtmlNode(HtmlDocument pDocument, string pTag)
		{
			m_document = pDocument;
			m_tag = pTag;
			m_style = new HtmlStyle(pDocument);
		}

		internal bool IsText
		{
			get { return m_tag == "#text"; }
		}

		internal bool IsRaw
		{
			get { return m_tag == "style" || m_tag == "script"; }
		}

		internal HtmlStyle Style
		{
			get { return m_style; }
		}

		internal string GetAttribute(string pName)
		{
			foreach (KeyValuePair<string, string> pair in m_attributes)
				if (pair.Key == pName)
					return pair.Value;
			return null;
		}

		internal HtmlNode Find(Predicate<HtmlNode> pMatch)
		{
			foreach (HtmlNode child in m_children)
			{
				if (child.IsText)
					continue;
				if (pMatch(child))
					return child;
				HtmlNode found = child.Find(pMatch);
				if (found != null)
					return found;
			}
			return null;
		}

		void Add(HtmlNode pChild)
		{
			if (pChild.m_parent != null)
				pChild.m_parent.m_children.Remove(pChild);
			pChild.m_parent = this;
			m_children.Add(pChild);
		}

		void AddText(string pText)
		{
			if (pText.Length == 0)
				return;
			HtmlNode text = new HtmlNode(m_document, "#text");
			text.m_text = pText;
			Add(text);
		}

		/// <summary>
		/// Parses an HTML fragment into children of this node: tags with attributes, void and
		/// self-closed tags, raw style/script text, comments and entities.
		/// </summary>
		internal void Parse(string pHtml)
		{
			HtmlNode current = this;
			int i = 0;
			while (i < pHtml.Length)
			{
				int lt = pHtml.IndexOf('<', i);
				if (lt < 0)
					lt = pHtml.Length;
				current.AddText(WebUtility.HtmlDecode(pHtml.Substring(i, lt - i)));
				if (lt + 1 >= pHtml.Length)
				{
					if (lt < pHtml.Length)
						current.AddText("<");
					break;
				}
				char next = pHtml[lt + 1];
				if (string.CompareOrdinal(pHtml, lt, "<!--", 0, 4) == 0)
				{
					int end = pHtml.IndexOf("-->", lt + 4, StringComparison.Ordinal);
					i = end < 0 ? pHtml.Length : end + 3;
				}
				else if (next == '!' || next == '?')
				{
					int end = pHtml.IndexOf('>', lt);
					i = end < 0 ? pHtml.Length : end + 1;
				}
				else if (next == '/')
				{
					int end = pHtml.IndexOf('>', lt);
					i = end < 0 ? pHtml.Length : end + 1;
					string name = pHtml.Substring(lt + 2, Math.Max(0, (end < 0 ? pHtml.Length : end) - lt - 2)).Trim().ToLowerInvariant();
					// Only an element that is still open is closed by an end tag, and no end tag
					// is ever implied, so a second p or li opens inside the first, where a
					// browser's parser would close the first one.
					for (HtmlNode n = current; n != this && n != null; n = n.m_parent)
						if (n.m_tag == name)
						{
							current = n.m_parent;
							break;
						}
				}
				else if (char.IsLetter(next))
					i = current.ParseTag(pHtml, lt + 1, ref current);
				else
				{
					current.AddText("<");
					i = lt + 1;
				}
			}
		}

		/// <summary>
		/// Reads a start tag at pStart (after the "&lt;"), adds its element here, and returns the
		/// index after it. pCurrent becomes the element when it takes children.
		/// </summary>
		int ParseTag(string pHtml, int pStart, ref HtmlNode pCurrent)
		{
			int i = pStart;
			while (i < pHtml.Length && (char.IsLetterOrDigit(pHtml[i]) || pHtml[i] == '-' || pHtml[i] == ':'))
				i++;
			HtmlNode element = new HtmlNode(m_document, pHtml.Substring(pStart, i - pStart).ToLowerInvariant());
			bool selfClosed = false;
			while (i < pHtml.Length && pHtml[i] != '>')
			{
				if (char.IsWhiteSpace(pHtml[i]) || pHtml[i] == '/')
				{
					selfClosed = pHtml[i] == '/';
					i++;
					continue;
				}
				int nameStart = i;
				while (i < pHtml.Length && "=>/ \t\r\n".IndexOf(pHtml[i]) < 0)
					i++;
				string name = pHtml.Substring(nameStart, i - nameStart).ToLowerInvariant();
				string value = "";
				if (i < pHtml.Length && pHtml[i] == '=')
				{
					i++;
					int valueEnd;
					if (i < pHtml.Length && (pHtml[i] == '"' || pHtml[i] == '\''))
					{
						valueEnd = pHtml.IndexOf(pHtml[i], i + 1);
						if (valueEnd < 0)
							valueEnd = pHtml.Length;
						value = pHtml.Substring(i + 1, valueEnd - i - 1);
						i = Math.Min(pHtml.Length, valueEnd + 1);
					}
					else
					{
						valueEnd = i;
						while (valueEnd < pHtml.Length && " \t\r\n>".IndexOf(pHtml[valueEnd]) < 0)
							valueEnd++;
						value = pHtml.Substring(i, valueEnd - i);
						i = valueEnd;
					}
				}
				element.setAttribute(name, WebUtility.HtmlDecode(value), 0);
			}
			i = Math.Min(pHtml.Length, i + 1);
			Add(element);
			if (element.IsRaw)
			{
				int end = pHtml.IndexOf("</" + element.m_tag, i, StringComparison.OrdinalIgnoreCase);
				if (end < 0)
					end = pHtml.Length;
				element.AddText(pHtml.Substring(i, end - i));
				int close = pHtml.IndexOf('>', end);
				return close < 0 ? pHtml.Length : close + 1;
			}
			// Every element that is not void and not self-closed stays the insertion point until
			// its own end tag, even where a browser would end it implicitly, for example at the
			// next p, li or tr.
			if (!selfClosed && Array.IndexOf(m_voidTags, element.m_tag) < 0)
				pCurrent = element;
			return i;
		}

		internal void Write(StringBuilder pOut)
		{
			if (IsText)
			{
				pOut.Append(m_parent != null && m_parent.IsRaw ? m_text : WebUtility.HtmlEncode(m_text));
				return;
			}
			pOut.Append('<').Append(m_tag);
			foreach (KeyValuePair<string, string> pair in m_attributes)
				pOut.Append(' ').Append(pair.Key).Append("=\"").Append(WebUtility.HtmlEncode(pair.Value)).Append('"');
			if (m_style.cssText.Length > 0)
				pOut.Append(" style=\"").Append(WebUtility.HtmlEncode(m_style.cssText)).Append('"');
			pOut.Append('>');
			if (Array.IndexOf(m_voidTags, m_tag) >= 0)
				return;
			foreach (HtmlNode child in m_children)
				child.Write(pOut);
			pOut.Append("</").Append(m_tag).Append('>');
		}

		internal void WriteText(StringBuilder pOut)
		{
			// Only br gives a line break here, where IE's outerText also puts line breaks between
			// block elements such as div or p, so the words of two paragraphs run together.
			if (IsText)
				pOut.Append(m_text);
			else if (m_tag == "br")
				pOut.Append("\r\n");
			else if (!IsRaw)
				foreach (HtmlNode child in m_children)
					child.WriteText(pOut);
		}

		public string id
		{
			get { return GetAttribute("id") ?? ""; }
			set { setAttribute("id", value, 0); }
		}

		public string tagName
		{
			get { return m_tag.ToUpperInvariant(); }
		}

		public IHTMLStyle style
		{
			get { return m_style; }
		}

		public string innerText
		{
			set
			{
				m_children.Clear();
				AddText(value ?? "");
				m_document.Changed();
			}
		}

		public string innerHTML
		{
			set
			{
				m_children.Clear();
				Parse(value ?? "");
				m_document.Changed();
			}
		}

		public string outerText
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				WriteText(sb);
				return sb.ToString();
			}
		}

		public object children
		{
			get { return new HtmlCollection(m_children.FindAll(n => !n.IsText)); }
		}

		public string href
		{
			get { return GetAttribute("href") ?? ""; }
		}

		public void setAttribute(string strAttributeName, object AttributeValue, int lFlags)
		{
			// lFlags is ignored and the name is always lowercased, where in MSHTML a flag value of
			// 1 makes the attribute name case-sensitive.
			string name = strAttributeName.ToLowerInvariant();
			string value = Convert.ToString(AttributeValue);
			if (name == "style")
				m_style.cssText = value;
			else
			{
				m_attributes.RemoveAll(pair => pair.Key == name);
				m_attributes.Add(new KeyValuePair<string, string>(name, value));
			}
			m_document.Changed();
		}

		public void scrollIntoView(object varargStart)
		{
			// Unlike IE, which scrolls at once, this stub only records the target, and the scroll
			// happens at the next layout of the control.
			m_document.m_scrollTarget = this;
			m_document.m_scrollTop = !(varargStart is bool) || (bool)varargStart;
			m_document.Changed();
		}

		public IHTMLDOMNode appendChild(IHTMLDOMNode newChild)
		{
			HtmlNode child = (HtmlNode)newChild;
			Add(child);
			// The last element added to the shown document is scrolled into view, bottom aligned.
			HtmlNode n = this;
			while (n.m_parent != null)
				n = n.m_parent;
			if (n == m_document.m_root)
			{
				// The DOM's appendChild never scrolls, but this stub scrolls to each child
				// appended under the document root, so scripts that build a page piece by piece
				// end up showing its last piece.
				m_document.m_scrollTarget = child;
				m_document.m_scrollTop = false;
			}
			m_document.Changed();
			return child;
		}
	}

	/// <summary>
	/// The element children of a node, as they were when asked for.
	/// </summary>
	internal class HtmlCollection : IHTMLElementCollection
	{
		readonly HtmlNode[] m_items;

		internal HtmlCollection(List<HtmlNode> pItems)
		{
			// The array is copied once, unlike IE's live children collection, so later appends or
			// removals do not show up in it.
			m_items = pItems.ToArray();
		}

		public IEnumerator GetEnumerator()
		{
			return m_items.GetEnumerator();
		}
	}

	/// <summary>
	/// An inline style (or the declarations of a style sheet rule), kept as ordered name/value pairs.
	/// </summary>
	internal class HtmlStyle : IHTMLStyle
	{
		readonly HtmlDocument m_document;
		readonly List<KeyValuePair<string, string>> m_values = new List<KeyValuePair<string, string>>();

		internal HtmlStyle(HtmlDocument pDocument)
		{
			m_document = pDocument;
		}

		internal string Get(string pName)
		{
			foreach (KeyValuePair<string, string> pair in m_values)
				if (pair.Key == pName)
					return pair.Value;
			return null;
		}

		internal void Set(string pName, string pValue)
		{
			m_values.RemoveAll(pair => pair.Key == pName);
			if (!string.IsNullOrEmpty(pValue))
				m_values.Add(new KeyValuePair<string, string>(pName, pValue.Trim()));
			if (m_document != null)
				m_document.Changed();
		}

		public string cssText
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				foreach (KeyValuePair<string, string> pair in m_values)
					sb.Append(sb.Length > 0 ? " " : "").Append(pair.Key).Append(": ").Append(pair.Value).Append(';');
				return sb.ToString();
			}
			set
			{
				m_values.Clear();
				foreach (string declaration in (value ?? "").Split(';'))
				{
					int colon = declaration.IndexOf(':');
					if (colon > 0)
						Set(declaration.Substring(0, colon).Trim().ToLowerInvariant(), declaration.Substring(colon + 1));
				}
				if (m_document != null)
					m_document.Changed();
			}
		}

		public string display
		{
			get { return Get("display") ?? ""; }
			set { Set("display", value); }
		}

		public string clear
		{
			get { return Get("clear") ?? ""; }
			set { Set("clear", value); }
		}
	}
}
