/*
 * Shows an HTML page in an embedded browser control, built from a resource template filled with
 * the current skin's styles, and offers helpers to look up, create and append elements in that
 * page. Click events are switched on when the skin is applied, and the click handler opens clicked
 * anchors in a new window instead of letting the page navigate. A right-click on an anchor stores
 * the element in a shared field and shows a custom menu. That menu's copy item reads the field to
 * put the link's address on the clipboard.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Web;
using csExWB;
using IfacesEnumsStructsClasses;
using ECommunicator.Classes;
using ECommunicator.Properties;

namespace ECommunicator.Controls
{
    public class ChatBox : UserControl
    {
        internal void ApplySkin()
        {
			ElroTor.CrashLog.Debug.WriteLine("applyskin", "chatbox");
            // Placeholders are replaced literally, not through string.Format, so braces in the
            // skin's CSS need no escaping.
            StringBuilder html = new StringBuilder(Resources.main);
            // Each Replace changes every occurrence, so a placeholder may appear more than once in
            // the template.
            html.Replace("{0}", Global.Skin.BodyStyle);
            html.Replace("{1}", Global.Skin.SendStyle);
            html.Replace("{2}", Global.Skin.RecvStyle);
            html.Replace("{3}", Global.Skin.LinkStyle);
            ActivateEvents();
            WB.LoadHtmlIntoBrowser(html.ToString());
            this.contextMenuStrip1.Renderer = MenuRenderer.Instance;
			ElroTor.CrashLog.Debug.WriteLine("apply skin done", "chatbox");
        }

        public void ActivateEvents()
        {
            // The same -600 is checked in WB_HTMLEvent, so both places must change together.
            int[] evts = new int[] { -600 };
            WB.ActivateHTMLEvents(HTMLEventType.HTMLEVENT_CLICK, evts);
        }

        internal IHTMLElement GetElementById(string pId)
        {
            IHTMLDocument3 doc = WB.WebbrowserObject.Document as IHTMLDocument3;
            // Per the DOM, this returns null when no element has this id.
            return doc.getElementById(pId);
        }

        internal IHTMLElement Body()
        {
            return (WB.WebbrowserObject.Document as IHTMLDocument2).body;
        }

        internal IHTMLElement CreateElement(string pTagName)
        {
            return (WB.WebbrowserObject.Document as IHTMLDocument2).createElement(pTagName);
        }

        /// <summary>
        /// Adds the element as the last child of body, so it appears after everything already in
        /// the page.
        /// </summary>
        internal void AppendChild(IHTMLElement ne)
        {
            (((WB.WebbrowserObject.Document as IHTMLDocument2).body) as IHTMLDOMNode).appendChild((IHTMLDOMNode)ne);
        }

        void WB_HTMLEvent(object sender, HTMLEventArgs e)
        {
            // Every click is cancelled, not only anchor clicks, so the browser never navigates the
            // chat page itself. Anchors are opened in a new window below.
            e.Cancel = true;
            // Only clicks whose source element is the anchor itself are handled. A click on an
            // element nested inside a link opens nothing.
            if (e.m_EventType == HTMLEventType.HTMLEVENT_CLICK && e.m_EventDispId == -600 && e.m_pEvtObj != null && e.m_pEvtObj.SrcElement != null && !string.IsNullOrEmpty(e.m_pEvtObj.SrcElement.tagName) && e.m_pEvtObj.SrcElement.tagName == "A")
            {
                IHTMLAnchorElement anchor = (IHTMLAnchorElement)e.m_pEvtObj.SrcElement;
                if (anchor != null)
                {
                    string url = anchor.href;
					ElroTor.CrashLog.Debug.WriteLine(url, "link click");
                    SToolkit.Misc.OpenLinkNewWindow(this, url);
               }
            }
        }

        public ChatBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Anchor right-clicks swap the default menu for the copy menu at the click point, and
        /// other right-clicks that are not on selected text show no menu.
        /// </summary>
        private void WB_WBContextMenu(object sender, ContextMenuEventArgs e)
        {
			// Selected text returns before displaydefault is cleared, so the default menu stays
			// for copying text.
			if (e.contextmenutype == WB_CONTEXTMENU_TYPES.CTXMENU_TEXTSELECT)
			{
				what = null;
				return;
			}

            if (e.contextmenutype == WB_CONTEXTMENU_TYPES.CTXMENU_ANCHOR)
            {
                e.displaydefault = false;
                // Set before Show, so the copy item finds this anchor when it is clicked.
                what = e.dispctxmenuobj;
                contextMenuStrip1.Show(e.pt);
            }
            else
            {
                e.displaydefault = false;
				what = null;
            }
        }

		protected override void Dispose(bool disposing)
		{
			// The container owns the context menu, while the browser, as a child control, is
			// disposed by the base call.
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The click, context menu and copy handlers are wired here, so they are live from
		/// construction on.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.WB = new csExWB.cEXWB();
			this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.copyURLToClipboardToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();

			this.contextMenuStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// WB
			// 
			this.WB.Dock = System.Windows.Forms.DockStyle.Fill;
			this.WB.LocationUrl = "about:blank";
			this.WB.Location = new System.Drawing.Point(0, 0);
			this.WB.MinimumSize = new System.Drawing.Size(20, 20);
			this.WB.Name = "WB";
			this.WB.OffLine = false;
			this.WB.RegisterAsBrowser = false;
			this.WB.RegisterAsDropTarget = false;
			this.WB.RegisterForInternalDragDrop = false;
			this.WB.SendSourceOnDocumentCompleteWBEx = false;
			this.WB.Silent = false;
			this.WB.Size = new System.Drawing.Size(150, 150);
			this.WB.TabIndex = 6;
			this.WB.TextSize = IfacesEnumsStructsClasses.TextSizeWB.TextSize_Medium;
			this.WB.WBDOCDOWNLOADCTLFLAG = 112;
			this.WB.WBDOCHOSTUIDBLCLK = IfacesEnumsStructsClasses.DOCHOSTUIDBLCLK.DEFAULT;
			this.WB.WBDOCHOSTUIFLAG = 262276;
			this.WB.HTMLEvent += new csExWB.HTMLEventHandler(WB_HTMLEvent);
			this.WB.WBContextMenu += new csExWB.ContextMenuEventHandler(WB_WBContextMenu);
			// 
			// contextMenuStrip1
			// 
			this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.copyURLToClipboardToolStripMenuItem });
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			this.contextMenuStrip1.Size = new System.Drawing.Size(192, 48);
			// 
			// copyURLToClipboardToolStripMenuItem
			// 
			this.copyURLToClipboardToolStripMenuItem.Name = "copyURLToClipboardToolStripMenuItem";
			this.copyURLToClipboardToolStripMenuItem.Size = new System.Drawing.Size(191, 22);
			this.copyURLToClipboardToolStripMenuItem.Text = "Copy URL to clipboard";
			this.copyURLToClipboardToolStripMenuItem.Click += new System.EventHandler(this.copyURLToClipboardToolStripMenuItem_Click);
			// 
			// ChatBox
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.WB);
			this.Name = "ChatBox";

			this.contextMenuStrip1.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Holds the element from the last anchor right-click. Any other right-click sets it to
		/// null, so Copy does nothing.
		/// </summary>
		object what;

		public cEXWB WB;
		private IContainer components;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
		private System.Windows.Forms.ToolStripMenuItem copyURLToClipboardToolStripMenuItem;

        private void copyURLToClipboardToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (what != null)
            {
                try
                {
                    // A failing cast, a busy clipboard or an empty href rejected by SetText is
                    // swallowed, and the clipboard stays cleared if SetText fails.
                    IHTMLAnchorElement ele = (IHTMLAnchorElement)what;
                    Clipboard.Clear();
                    Clipboard.SetText(ele.href);
                }
                catch
                {
                }
            }
        }

    }
}
