/*
 * Hosts a protocol-driven user search: a strip of protocol icons sits near the top, and clicking
 * one swaps in that protocol's own search control with a results list beside it. Search results
 * arrive through AddSearchResoults, possibly from another thread, and are shown as tab-separated
 * lines; the add button or a double-click turns the selected line into a contact-add panel.
 * OnPaint, OnMouseMove and OnMouseClick each recompute the same icon geometry from ButtonsRect, so
 * changing the spacing or offsets in one place means changing all three. SetActiveSearch must run
 * before searching, since searchClick does nothing while no protocol is active.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using ECommunicator.PluginSDK;
using ECommunicator.Classes;

using ECommunicator.Controls;
using System.Drawing.Drawing2D;

namespace ECommunicator.Forms
{
    public partial class frmSearch : SkinForm
    {
        MainForm m_mainForm;
        /// <summary>
        /// Indexes into the protocol dictionary's value order; -1 means no icon is hovered or
        /// selected.
        /// </summary>
        int m_hoverItem;
        int m_activeItem;
        private ISearchControl m_activeSearch;
        private UserControl m_activeControl;
        string m_activeProto;
        /// <summary>
        /// One search control per protocol name, created on first use and reused afterwards, so a
        /// protocol's search state survives switching away and back.
        /// </summary>
        private Dictionary<string, ISearchControl> m_searchCache = new Dictionary<string, ISearchControl>();

        public frmSearch(MainForm pMainForm)
        {            
            InitializeComponent();
            this.Text = Tools.GetLocalString("search");
            this.StartPosition = FormStartPosition.CenterScreen;
            AddButton(new VoidHandler(this.searchClick), Tools.GetLocalString("search"), @"searchform\search.png", false, true);
            AddButton(new VoidHandler(this.addClick), Tools.GetLocalString("add"), @"searchform\add.png", false, true);
            AddButton(new VoidHandler(this.closeClick), string.Empty, @"common\close.png", true, false);
            this.m_mainForm = pMainForm;
            // Both start at -1 so no icon is drawn enlarged until the mouse or a selection sets
            // them.
            this.m_hoverItem = m_activeItem = -1;
            lvResults.BackColor = Tools.MakeTrans(Global.Skin.BackColor1);
        }

        private void addClick()
        {
            if (lvResults.SelectedItem != null)
            {
                string item = lvResults.SelectedItem.ToString();
                // Empty cells were written as a single space by AddSearchResoults, so
                // RemoveEmptyEntries only drops the trailing empty piece and columns keep their
                // positions. Example: row {"123", null, "Bob"} becomes "123\t \tBob\t", which
                // splits to ["123", " ", "Bob"].
                string[] parsedItem = item.Split("\t".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (parsedItem.Length > 0)
                {
                    // The add panel takes over the results list's exact area and anchoring,
                    // overlaying it.
                    m_userAdd.Anchor = lvResults.Anchor;
                    m_userAdd.Bounds = lvResults.Bounds;
                    m_userAdd.Setup(parsedItem[0], m_activeProto, m_mainForm, parsedItem.Length > 1 ? parsedItem[1] : string.Empty);
                    m_userAdd.Visible = true;
                }
            }
        }


        public void SearchByUin(string pUin, string pProto)
        {
            IPluginProtocol pl = m_mainForm.PluginHost.GetProtocol(pProto);
            SetActiveSearch(pl);

            // Results come back through the callback rather than a return value, so they may
            // arrive later and on another thread.
            m_activeSearch.SearchByUin(new ResoultsDelegate(this.AddSearchResoults), pUin);
        }

        private void searchClick()
        {
            lvResults.ClearItems();
            if (m_activeSearch != null)
                m_activeSearch.Search(new ResoultsDelegate(this.AddSearchResoults));
        }

        private void AddSearchResoults(List<object[]> pTab, params object[] pParams)
        {
            if (InvokeRequired)
            {
                // Re-posts the same call to the UI thread with the same arguments, then returns so
                // the list is only touched on that thread.
                this.BeginInvoke(new ResoultsDelegate(this.AddSearchResoults), new object[] { pTab, pParams });
                return;
            }
            // Each delivery replaces the whole list instead of appending to it.
            lvResults.ClearItems();
            foreach (object[] o in pTab)
            {
                StringBuilder sb = new StringBuilder();
                foreach (object ob in o)
                {
                    sb.AppendFormat("{0}\t", ob != null && !string.IsNullOrEmpty(ob.ToString()) ? ob.ToString() : " ");
                }

                lvResults.AddItem(sb.ToString());
            }

        }

        private void closeClick()
        {
            HideAll();
        }

        /// <summary>
        /// The horizontal strip, 22 pixels high, holding the protocol icons; it also defines the
        /// area handled in WndProc.
        /// </summary>
        private Rectangle ButtonsRect
        {
            get
            {
                return new Rectangle(Global.Skin.Margin.Left,
                    Global.Skin.Margin.Top + 40 + Global.Skin.TopShadow.Height,
                    this.Width - Global.Skin.MarginLeftRight, 22);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle r = ButtonsRect;

            DrawBackground(e.Graphics);
            m_buttons[0].Button.GetRect(this.Width, this.Height, GetLeftAdd(), GetTopAdd(), GetRightAdd(), GetBottomAdd());

            // Leaves one spare 21-pixel slot beyond the icons, e.g. 3 protocols give (3 + 1) * 21
            // = 84.
            int rowWidth = (m_mainForm.PluginHost.GetProtocols().Count + 1) * 21;

            Tools.DrawRow(e.Graphics, r.Left, Global.Skin.Margin.Top + 40, r.Width, rowWidth, m_activeProto, Global.Skin);
            int x = 0;
            foreach (IPluginProtocol pr in m_mainForm.PluginHost.GetProtocols().Values)
            {
                Bitmap prIcon = pr.GetStatusIcon(Status.Online, string.Empty);
                int realX = Global.Skin.AvaX + r.X + x * 21;
                // Places a 16-pixel icon 4 pixels below the strip's top.
                int realY = r.Y + 11 - 8 + 1;
                if (m_hoverItem == x || m_activeItem == x)
                {
                    // Hovered or active icons are drawn 20x20 and shifted 2 pixels up and left, so
                    // they grow evenly around the same center as the normal 16x16 icon.
                    Tools.Stretch(e.Graphics, prIcon, realX - 2, realY - 2, 20, 20);
                }
                else
                {
                    Tools.Stretch(e.Graphics, prIcon, realX, realY, 16, 16);
                }

                x++;
            }



            DrawText(e.Graphics);
            DrawButtons(e.Graphics);


            base.OnPaint(e);
        }


        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Rectangle r = ButtonsRect;
            // Cleared first so moving off every icon removes the highlight.
            m_hoverItem = -1;
            for (int x = 0; x < this.m_mainForm.PluginHost.GetProtocols().Values.Count; x++)
            {
                int realX = Global.Skin.AvaX + r.X + x * 21;
                int realY = r.Y + 11 - 8 + 1;
                Rectangle proIcon = new Rectangle(realX, realY, 16, 16);
                if (proIcon.Contains(e.X, e.Y))
                {
                    m_hoverItem = x;
                    break;
                }
            }
            // Repaints on every mouse move, even when the hovered icon did not change.
            this.BeginInvoke(new VoidHandler(this.Invalidate));
        }


        private void SetActiveSearch(IPluginProtocol pProtocol)
        {
            if (pProtocol != null)
            {
                int idx = 0;
                // Name comparison here ignores case, while the cache below is keyed by the exact
                // name string.
                foreach (IPluginProtocol pr in m_mainForm.PluginHost.GetProtocols().Values)
                {
                    if (string.Equals(pProtocol.GetName(), pr.GetName(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        m_activeItem = idx;
                        m_activeProto = pProtocol.GetName();
                        break;
                    }
                    idx++;
                }

                if (!m_searchCache.ContainsKey(pProtocol.GetName()))
                {
                    m_searchCache.Add(pProtocol.GetName(), pProtocol.GetSearchControl());
                }

                // The previous protocol's control is taken off the form before the new one is
                // added, so only one search control is shown at a time.
                if (m_activeSearch != null)
                    this.Controls.Remove(m_activeSearch.GetControl());


                m_activeSearch = m_searchCache[pProtocol.GetName()];

                m_activeControl = m_activeSearch.GetControl();
                Rectangle buttons = m_buttons[0].Button.GetRect(this.Width, this.Height, GetLeftAdd(), GetTopAdd(), GetRightAdd(), GetBottomAdd());
                buttons = new Rectangle(0,
                    45 + Global.Skin.TopShadow.Height + Global.Skin.BottomShadow.Height + 22, this.Width, buttons.Top - 5 - (62 + Global.Skin.BottomShadow.Height + Global.Skin.TopShadow.Height) - 10);


                m_activeControl.BackColor = Tools.MakeTrans(Global.Skin.BackColor1);
                // Puts the search control just below the icon strip, aligned with the first icon.
                m_activeControl.Location = new Point(ButtonsRect.Left + Global.Skin.AvaX, ButtonsRect.Bottom + 3 + Global.Skin.TopShadow.Height);

                m_activeControl.Height = this.Height - ButtonsRect.Bottom - this.BottomSpace - Global.Skin.MarginTopBottom
                    - 3 - Global.Skin.TopShadow.Height;

                m_activeControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
                m_activeControl.BorderStyle = BorderStyle.None;

                // Switching protocols always resets that protocol's search, even a cached one.
                m_activeSearch.Reset();


                this.lvResults.ClearItems();
                this.lvResults.Visible = true;

                // The results list shares the control's top edge and fills the width and height
                // left to its right.
                this.lvResults.Top = this.m_activeControl.Top;
                this.lvResults.Height = this.ClientSize.Height - lvResults.Top - Global.Skin.MarginTopBottom;
                this.lvResults.Left = this.m_activeControl.Right + 2;
                this.lvResults.Width = this.Width - this.m_activeControl.Right - Global.Skin.MarginLeftRight - 3;


                this.Controls.Add(m_activeControl);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button == MouseButtons.Left)
            {
                Rectangle r = ButtonsRect;

                int x = 0;
                foreach (IPluginProtocol pr in m_mainForm.PluginHost.GetProtocols().Values)
                {
                    int realX = Global.Skin.AvaX + r.X + x * 21;
                    int realY = r.Y + 11 - 8 + 1;
                    Rectangle proIcon = new Rectangle(realX, realY, 16, 16);
                    // Uses the same 16x16 boxes as OnMouseMove, so only the unenlarged icon area
                    // is clickable.
                    if (proIcon.Contains(e.X, e.Y))
                    {               
                        SetActiveSearch(pr);
                        break;
                    }
                    x++;
                }
                this.BeginInvoke(new VoidHandler(this.Invalidate));

            }
        }
        protected override void WndProc(ref Message m)
        {
            // For message 0x0084 with the cursor inside the icon strip, the message is passed to
            // BaseWndProc instead of base.WndProc.
            if (m.Msg == 0x0084)
            {
                Point p = this.PointToClient(MousePosition);
                Rectangle r = ButtonsRect;
                if (r.Contains(p))
                {
                    BaseWndProc(ref m);
                    return;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// A left double-click on a result behaves like the add button.
        /// </summary>
        private void lvResults_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                this.addClick();
            }
        }

        /// <summary>
        /// Clears the active search and the results while keeping the current protocol selected.
        /// </summary>
        internal void Reset()
        {
            if (m_activeSearch != null)
            {
                this.m_activeSearch.Reset();
            }

            this.lvResults.ClearItems();
        }
    }
}
