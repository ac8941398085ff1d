/*
 * A picture editor for sharing an image with one contact: it holds a single bitmap, lets the user
 * paint strokes, stamp text, select and crop a region, pick a colour, zoom to fit, open, save,
 * copy, paste and send it. Toolbar buttons, keys and the context menu mostly switch m_tool or
 * replace m_bitmap, while the panel's mouse handlers turn panel points into image points through
 * the scroll offsets and draw on or select from the bitmap. Replacing the image follows
 * killBitmap, the new assignment, refreshSB to rebuild scroll ranges and PanelInvalidate to
 * repaint. panel_Paint then shows either a scrolled 1:1 view or a zoomed one.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ElroTor.CrashLog;

namespace ECommunicator.Forms
{
    public partial class frmImageEditor : SkinForm
    {
        /// <summary>
        /// Protocol and contact are used only by SendClick; nothing is sent while the protocol is
        /// null.
        /// </summary>
        private PluginSDK.IPluginProtocol m_proto;
        private PluginSDK.Contact m_contact;
        /// <summary>
        /// The image being edited, owned by this form: each replacement disposes the old one
        /// through killBitmap first, and the field is null between that call and the new
        /// assignment, and after closing.
        /// </summary>
        private System.Drawing.Bitmap m_bitmap;

        public frmImageEditor(PluginSDK.Contact pContact, PluginSDK.IPluginProtocol pProto)
            : base()
        {
            InitializeComponent();

            m_contact = pContact;
            m_proto = pProto;
            Text = PluginSDK.Tools.GetLocalString("Picture share with") + " " + pContact.Name;
            // funcs, tips and images are parallel arrays: index i gives the handler, hint and icon
            // file of one toolbar button, so they must keep the same order and length.
            PluginSDK.VoidHandler[] funcs = new ECommunicator.PluginSDK.VoidHandler[] {
                DrawClick, TextClick, CropClick, SelectClick, ZoomClick, NewClick, ClearClick, OpenClick, SendClick,
                SaveClick, maxClick,
            };
            string[] tips = new string[] { 
                "Brush", "Text", "Crop", "Change color", "Zoom in/out", "New image", "Clear all", "Open from file", "Send to user",
                "Save to file", "Fullscreen"
            };
            string[] images = new string[] {
                "pen.png", "text.png", "crop.png", "select.png", "zoom.png", "new.png",
                "clear.png", "open.png", "send.png", "save.png", "full.png"
            };

            for (int i = 0; i < tips.Length; i++)
                tips[i] = PluginSDK.Tools.GetLocalString(tips[i]);

            // The bound is fixed at 11, so adding a button means growing all three arrays and this
            // number together.
            for (int i = 0; i < 11; i++)
                AddButton(funcs[i], tips[i], System.IO.Path.Combine("imageform", images[i]), false, true);

            AddButton(CloseClick, String.Empty, "common\\close.png", true, false);

            // The designer's layout is replaced: the panel starts 40 pixels below the skin's top
            // margin, each scroll bar sits 3 pixels from the panel's right or bottom edge, and the
            // colour swatch fills the corner between them.
            panel.Location = new System.Drawing.Point(Classes.Global.Skin.Margin.Left, Classes.Global.Skin.Margin.Top + 40);
            panel.Width = this.Width - Classes.Global.Skin.MarginLeftRight - this.vScrollBar.Width - 3;

            // Height leaves room for the top band, the horizontal bar with its 3-pixel gap,
            // BottomSpace and a further 3 pixels.
            panel.Height = (this.Height) - Classes.Global.Skin.MarginTopBottom - 40 - this.hScrollBar.Height - 3 - BottomSpace - 3;
            
            vScrollBar.Location = new System.Drawing.Point(panel.Right + 3, panel.Top);
            vScrollBar.Height = panel.Height;
            hScrollBar.Location = new System.Drawing.Point(panel.Left, panel.Bottom + 3);
            hScrollBar.Width = panel.Width;
            colorPanel.Location = new System.Drawing.Point(panel.Right + 3, panel.Bottom + 3);

            // The starting image is 800×600 and filled black; m_bitmap is still null here, so
            // killBitmap does nothing, and refreshSB then sizes the scroll ranges to the new
            // image.
            killBitmap();
            m_bitmap = new System.Drawing.Bitmap(800, 600);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(m_bitmap))
                g.Clear(System.Drawing.Color.Black);
            refreshSB();
        }

        /// <summary>
        /// Moves the form to the screen origin and gives it the size of the primary screen's
        /// working area.
        /// </summary>
        private void maxClick()
        {
            this.Location = new System.Drawing.Point(0, 0);
            this.Size = new System.Drawing.Size(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width,
                System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height);
        }

        private void DrawClick()
        {
            m_tool = ToolType.Brush;
        }

        /// <summary>
        /// The Text tool is chosen only when a font is confirmed, so m_font is set whenever
        /// panel_MouseDown draws text; cancelling keeps the previous tool.
        /// </summary>
        private void TextClick()
        {
            using (System.Windows.Forms.FontDialog dlg = new FontDialog())
            {
                dlg.FontMustExist = true;
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    m_font = dlg.Font;
                    m_tool = ToolType.Text;
                }
            }
        }

        /// <summary>
        /// Enters selection mode with no selection; panel_MouseDown and panel_MouseMove build the
        /// rectangle and cropSelection applies it.
        /// </summary>
        private void CropClick()
        {
            m_tool = ToolType.Select;
            m_selected = System.Drawing.Rectangle.Empty;
        }

        /// <summary>
        /// Shares the swatch's colour dialog; colorPanel_Click does not read its arguments, so
        /// nulls are passed.
        /// </summary>
        private void SelectClick()
        {
            colorPanel_Click(null, null);
        }

        /// <summary>
        /// While zoomed, the scroll bars are hidden and the panel mouse handlers return without
        /// editing.
        /// </summary>
        private void ZoomClick()
        {
            m_zoom = !m_zoom;
            this.vScrollBar.Visible = this.hScrollBar.Visible = !m_zoom;
            PanelInvalidate();
        }

        /// <summary>
        /// The new image matches the panel's current size and, unlike the constructor's, is not
        /// cleared to a colour; the selection is dropped because it refers to the old image.
        /// </summary>
        private void NewClick()
        {
            m_selected = System.Drawing.Rectangle.Empty;
            killBitmap();
            m_bitmap = new System.Drawing.Bitmap(panel.Width, panel.Height);
            refreshSB();
            PanelInvalidate();
        }

        /// <summary>
        /// Floods the whole image with the current swatch colour; does nothing without an image.
        /// </summary>
        private void ClearClick()
        {
            if (m_bitmap != null)
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(m_bitmap))
                    g.Clear(colorPanel.BackColor);
        }

        private void OpenClick()
        {
            openFileDialog1.FileName = String.Empty;
            openFileDialog1.Title = PluginSDK.Tools.GetLocalString("Open picture");
            openFileDialog1.Filter = "Graphics files|*.png;*.jpg;*.bmp;*.gif";
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // Makes the next panel_MouseMove return at once, so a mouse move reaching the
                // panel right after the dialog closes draws no stroke.
                m_openHax = true;   // DIRTY HACKS FTW!!!
                SetupImage(openFileDialog1.FileName);
            }
        }

        /// <summary>
        /// Disposes and forgets the current image; calling it twice is harmless because the field
        /// is set to null.
        /// </summary>
        private void killBitmap()
        {
            if (m_bitmap != null)
            {
                m_bitmap.Dispose();
                m_bitmap = null;
            }
        }

        /// <summary>
        /// Rebuilds both scroll ranges from the image and panel sizes, keeping the old positions
        /// when they still fit. A WinForms scroll bar only reaches Maximum - LargeChange + 1, so
        /// this Maximum lets the value go one past the last full view, which hValue and vValue
        /// clamp back.
        /// </summary>
        private void refreshSB()
        {
            int vTmp = vScrollBar.Value;
            int hTmp = hScrollBar.Value;

            // Example: 800-pixel image, 705-pixel panel: Maximum = 800 - 705 + 64 = 159, highest
            // value 159 - 64 + 1 = 96.
            hScrollBar.Maximum = bwidth - panel.Width + hScrollBar.LargeChange;
            vScrollBar.Maximum = bheight - panel.Height + vScrollBar.LargeChange;

            // An image more than LargeChange smaller than the panel gives a negative Maximum
            // (400-pixel image, 705-pixel panel: 400 - 705 + 64 = -241), which adjustSBs brings
            // back to 0.
            adjustSBs();

            // Old positions are restored only inside [Minimum, Maximum); otherwise the bar keeps
            // the value it was left with.
            if (vTmp >= vScrollBar.Minimum && vTmp < vScrollBar.Maximum)
                vScrollBar.Value = vTmp;
            if (hTmp >= hScrollBar.Minimum && hTmp < hScrollBar.Maximum)
                hScrollBar.Value = hTmp;
        }

        /// <summary>
        /// Keeps both bars non-negative: a negative value resets Minimum and Value to 0, and
        /// outside zoom a negative Maximum becomes 0, leaving a bar with no travel.
        /// </summary>
        private void adjustSBs()
        {
            if (hScrollBar.Value < 0)
            {
                hScrollBar.Minimum = 0;
                hScrollBar.Value = 0;
            }
            if (vScrollBar.Value < 0)
            {
                vScrollBar.Minimum = 0;
                vScrollBar.Value = 0;
            }

            if (!m_zoom)
            {
                if (hScrollBar.Maximum < 0 || hScrollBar.Value < 0)
                    hScrollBar.Maximum = 0;
                if (vScrollBar.Maximum < 0 || vScrollBar.Value < 0)
                    vScrollBar.Maximum = 0;
            }
        }

        /// <summary>
        /// Repaints the drawing panel; does nothing before the window handle exists and posts the
        /// call to the UI thread when invoked from another thread.
        /// </summary>
        private void PanelInvalidate()
        {
            if (!this.IsHandleCreated) return;
            if (InvokeRequired)
                BeginInvoke(new PluginSDK.VoidHandler(panel.Invalidate));
            else
                panel.Invalidate();
        }

        /// <summary>
        /// The file-backed bitmap is copied into a new one and disposed at once, so m_bitmap does
        /// not depend on the file. If the file cannot be read, the constructor throws before
        /// killBitmap, the exception is swallowed and the current image stays.
        /// </summary>
        void SetupImage(string pPath)
        {
            try
            {
                System.Drawing.Bitmap temp = new System.Drawing.Bitmap(pPath);
                killBitmap();
                m_bitmap = new System.Drawing.Bitmap(temp);
                temp.Dispose();
                // A newly loaded image starts scrolled to its top-left corner.
                hScrollBar.Value = vScrollBar.Value = 0;
                refreshSB();

                PanelInvalidate();
            }
            catch { }
        }

        private void SendClick()
        {
            if (m_bitmap != null && m_proto != null)
                m_proto.SendPicture(m_contact, m_bitmap);
        }

        /// <summary>
        /// A failed save, including having no image, shows a localised message instead of throwing.
        /// </summary>
        private void SaveClick()
        {
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    m_bitmap.Save(saveFileDialog1.FileName);
                }
                catch { PluginSDK.MyMessageBox.Show(PluginSDK.Tools.GetLocalString("Can't save file"), String.Empty); }
            }
        }

        /// <summary>
        /// The image is disposed before CloseAll; FormClosing calls killBitmap again, which is
        /// harmless.
        /// </summary>
        private void CloseClick()
        {
            killBitmap();
            CloseAll();
        }

        /// <summary>
        /// After the base skin parts, a hint with the brush size is drawn 5 pixels right of
        /// m_buttons[10]'s rectangle, raised from the bottom by the height of the first button's
        /// bitmap.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            DrawBackground(e.Graphics);
            DrawButtons(e.Graphics);
            DrawText(e.Graphics);

            String text = PluginSDK.Tools.GetString("{1}: {0}\n{2}", m_brushSize, PluginSDK.Tools.GetLocalString("brush size"),
                PluginSDK.Tools.GetLocalString("Use mouse wheel to change"));
            PluginSDK.Tools.DrawText(e.Graphics, text, PluginSDK.Skin.BigFont, m_buttons[10].Button.GetRect(
                Width, Height, GetLeftAdd(), GetTopAdd(), GetRightAdd(), GetBottomAdd()).Right + 5,
                Height + GetBottomAdd() - m_buttons[0].Button.Bitmap.Height,
                true, Width, Classes.Global.Skin.HintColor,Classes.Global.Skin);

            base.OnPaint(e);
        }

        /// <summary>
        /// Pen width for makeBrush, changed by the mouse wheel and shown in the hint drawn by
        /// OnPaint.
        /// </summary>
        private int m_brushSize = 1;
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // A forward wheel turn (positive Delta) thins the brush and any other turn thickens
            // it, with 1 and 50 passed to Clamp as bounds; the whole form repaints because the
            // hint lives outside the panel.
            if (e.Delta > 0) m_brushSize = SToolkit.Misc.Clamp(m_brushSize - 1, 1, 50);
            else m_brushSize = SToolkit.Misc.Clamp(m_brushSize + 1, 1, 50);
            ThisInvalidate();
        }

        /// <summary>
        /// Form-level counterpart of PanelInvalidate, used to refresh the brush-size hint.
        /// </summary>
        private void ThisInvalidate()
        {
            if (!this.IsHandleCreated) return;
            if (InvokeRequired)
                BeginInvoke(new PluginSDK.VoidHandler(Invalidate));
            else
                Invalidate();
        }

        /// <summary>
        /// Brush is the first member, so m_tool means Brush until another tool is chosen.
        /// </summary>
        private enum ToolType
        {
            Brush,
            Text,
            Select,
        }

        /// <summary>
        /// Image width, or 1 without an image so scroll and coordinate maths keep a positive size;
        /// adjustCoords then maps every X to 0.
        /// </summary>
        private int bwidth
        {
            get
            {
                if (m_bitmap == null)
                    return 1;
                return m_bitmap.Width;
            }
        }

        /// <summary>
        /// Height counterpart of bwidth, also 1 without an image.
        /// </summary>
        private int bheight
        {
            get
            {
                if (m_bitmap == null)
                    return 1;
                return m_bitmap.Height;
            }
        }

        /// <summary>
        /// Clamps the scroll value to the view origin panel_Paint draws from, for use as an image
        /// offset.
        /// </summary>
        private int hValue
        {
            get
            {
                int result = hScrollBar.Value;
                if (result < 0)
                    result = 0;
                if (result > bwidth - panel.Width)
                    result = Math.Max(0, bwidth - panel.Width);
                return result;
            }
        }

        /// <summary>
        /// Vertical counterpart of hValue. Example: 600-pixel image, 435-pixel panel: the bar's
        /// Maximum is 229 and its highest value 166, which becomes 165, the last offset that keeps
        /// the panel filled.
        /// </summary>
        private int vValue
        {
            get
            {
                int result = vScrollBar.Value;
                if (result < 0)
                    result = 0;
                if (result > bheight - panel.Height)
                    result = Math.Max(0, bheight - panel.Height);
                return result;
            }
        }

        /// <summary>
        /// Paints black without an image; otherwise draws a 1:1 scrolled view with the selection
        /// outline or, when zoomed, the whole image squeezed into a square.
        /// </summary>
        private void panel_Paint(object sender, PaintEventArgs e)
        {
            if (m_bitmap == null)
            {
                e.Graphics.Clear(System.Drawing.Color.Black);
                return;
            }

            if (!m_zoom)
            {
                e.Graphics.Clear(System.Drawing.Color.Black);

                // Scroll values are turned into a view origin that keeps the panel showing only
                // image pixels. With an 800-pixel image, a 705-pixel panel and a scroll of 96, x
                // becomes 95.
                int x = hValue;
                int y = vValue;

                // keep the visible view inside the image bounds
                if (x + panel.Width > this.bwidth) x = this.bwidth - panel.Width;
                if (y + panel.Height > this.bheight) y = this.bheight - panel.Height;
                if (x < 0) x = 0;
                if (y < 0) y = 0;

                // The panel-sized region from (x, y), cut to the image size when the image is
                // smaller, is taken through CreateView and drawn at the panel's origin.
                using (EditableBitmap temp = new EditableBitmap(m_bitmap))
                {
                    int width = panel.Width;
                    int height = panel.Height;
                    if (width > this.bwidth) width = this.bwidth;
                    if (height > this.bheight) height = this.bheight;
                    System.Drawing.Rectangle rect = new System.Drawing.Rectangle(x, y, width, height);

                    using (EditableBitmap eb = temp.CreateView(rect))
                        e.Graphics.DrawImageUnscaled(eb.Bitmap, 0, 0);
                }

                // m_selected holds image coordinates, so the scroll offsets are subtracted to
                // place the outline on the panel, drawn in the swatch colour.
                if (!m_selected.IsEmpty)
                    using (Pen pen = new Pen(colorPanel.BackColor, 2.0f))
                    {
                        System.Drawing.Rectangle scroll = m_selected;
                        scroll.Offset(-hValue, -vValue);
                        e.Graphics.DrawRectangle(pen, scroll);
                    }

                // When the image is smaller than the panel, the strips to its right and below it
                // are filled with the skin's BackColor1.
                using (System.Drawing.SolidBrush brush = new SolidBrush(Classes.Global.Skin.BackColor1))
                {
                    e.Graphics.FillRectangle(brush, new System.Drawing.Rectangle(bwidth, 0, panel.Width - bwidth, panel.Height));
                    e.Graphics.FillRectangle(brush, new System.Drawing.Rectangle(0, bheight, panel.Width, panel.Height - bheight));
                }
            }
            else
            {
                e.Graphics.Clear(System.Drawing.Color.Black);

                // Both branches draw the image into a square whose side is the panel's shorter
                // edge, whatever the image's proportions. Example: 705×435 panel: scale = 435 /
                // 705 ≈ 0.617, so the image is drawn 705 × 0.617 ≈ 435 wide and 435 high.
                float scale;
                if (panel.Width < panel.Height)
                {
                    scale = ((float)panel.Width) / ((float)panel.Height);
                    e.Graphics.DrawImage(m_bitmap, 0.0f, 0.0f, panel.Width, panel.Height * scale);
                }
                else
                {
                    scale = ((float)panel.Height) / ((float)panel.Width);
                    e.Graphics.DrawImage(m_bitmap, 0.0f, 0.0f, panel.Width * scale, panel.Height);
                }
            }
        }

        /// <summary>
        /// Handles Scroll for both bars; the designer wires vScrollBar to this handler too.
        /// </summary>
        private void hScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            PanelInvalidate();
            adjustSBs();
        }

        private void frmImageEditor_KeyDown(object sender, KeyEventArgs e)
        {
            // Holding Space enters pan mode, marked by the NoMove2D cursor that panel_MouseMove
            // checks; the cursor test keeps key repeat from restarting it.
            if (e.KeyCode == Keys.Space && panel.Cursor != Cursors.NoMove2D)
            {
                panel.Cursor = Cursors.NoMove2D;
                m_moveStart = panel.PointToClient(Control.MousePosition);
            }
            else if ((e.KeyCode == Keys.C || e.KeyCode == Keys.Insert) && e.Control)
            {
                // Shortcuts go through PerformClick so the menu handlers do the work.
                copyToClipboardToolStripMenuItem.PerformClick();
            }
            else if ((e.KeyCode == Keys.V && e.Control) || (e.Shift && e.KeyCode == Keys.Insert))
            {
                pasteFromClipboardToolStripMenuItem.PerformClick();
            }
        }

        private void frmImageEditor_KeyUp(object sender, KeyEventArgs e)
        {
            // Releasing Space leaves pan mode and restores the Cross cursor; Enter crops only
            // while the Select tool is active.
            if (e.KeyCode == Keys.Space)
            {
                e.Handled = true;
                panel.Cursor = Cursors.Cross;
                adjustSBs();
                PanelInvalidate();
            }
            else if (e.KeyCode == Keys.Return)
            {
                if (m_tool == ToolType.Select)
                {
                    e.Handled = true;
                    cropSelection();
                }
            }
        }

        /// <summary>
        /// Replaces the image with the selected region, copied into a new bitmap because crop is
        /// disposed when its using block ends, then returns to the Brush tool and clears the
        /// selection. Does nothing without a selection.
        /// </summary>
        private void cropSelection()
        {
            if (m_selected != System.Drawing.Rectangle.Empty)
                using (EditableBitmap eb = new EditableBitmap(m_bitmap))
                    using (EditableBitmap crop = eb.CreateView(m_selected))
                    {
                        killBitmap();
                        m_bitmap = new System.Drawing.Bitmap(crop.Bitmap);
                        refreshSB();
                        m_tool = ToolType.Brush;
                        m_selected = System.Drawing.Rectangle.Empty;
                        PanelInvalidate();
                    }
        }

        /// <summary>
        /// Fit-to-view mode; while set, the panel mouse handlers return without editing.
        /// </summary>
        private bool m_zoom;
        /// <summary>
        /// Selection in image coordinates, normalised by makeSelect; Empty means no selection.
        /// </summary>
        private System.Drawing.Rectangle m_selected;
        /// <summary>
        /// m_oldPoint is the last point of a stroke and the fixed corner of a selection, set on
        /// mouse down.
        /// </summary>
        private System.Drawing.Point m_moveStart, m_oldPoint, m_newPoint;
        private ToolType m_tool;
        private System.Drawing.Font m_font;
        /// <summary>
        /// Set by OpenClick and cleared by the next panel_MouseMove, which then does nothing else.
        /// </summary>
        private bool m_openHax;

        /// <summary>
        /// Panning and drawing are not exclusive: a left-button move while Space is held scrolls
        /// first and then draws.
        /// </summary>
        private void panel_MouseMove(object sender, MouseEventArgs e)
        {
            if (m_openHax)
            {
                m_openHax = false;
                return;
            }

            if (m_zoom)
                return;

            if (panel.Cursor == Cursors.NoMove2D)
            {
                try
                {
                    // The cursor's position across the panel, as a whole percent, is mapped onto
                    // the bar's Maximum less LargeChange. Example: panel 705 wide, X = 352,
                    // Maximum 159: percent = 35200 / 705 = 49, 159 × 0.49 = 77.91 truncated to 77,
                    // minus 64 gives 13.
                    int percentX = (e.X * 100) / panel.Width;
                    int percentY = (e.Y * 100) / panel.Height;

                    hScrollBar.Value = SToolkit.Misc.Clamp((int)(hScrollBar.Maximum * (percentX / 100.0d)) - hScrollBar.LargeChange, 0, hScrollBar.Maximum);
                    vScrollBar.Value = SToolkit.Misc.Clamp((int)(vScrollBar.Maximum * (percentY / 100.0d)) - vScrollBar.LargeChange, 0, vScrollBar.Maximum);
                    adjustSBs();
                }
                catch { }
                // The panel repaints even when setting a scroll value threw.
                PanelInvalidate();
            }

            if (e.Button == MouseButtons.Left)
            {
                // Panel coordinates become image coordinates by adding the clamped scroll offsets,
                // then are kept inside the image.
                System.Drawing.Point coord = new System.Drawing.Point(hValue + e.X, vValue + e.Y);

                adjustCoords(ref coord);

                switch (m_tool)
                {
                    // The brush draws from the previous point and moves it forward, giving one
                    // continuous stroke; the selection keeps m_oldPoint as its fixed corner.
                    case ToolType.Brush: makeBrush(coord); m_oldPoint = coord; break;
                    case ToolType.Select: makeSelect(coord); m_newPoint = coord; break;
                }

                PanelInvalidate();
            }
        }

        /// <summary>
        /// Draws one segment of width m_brushSize in the swatch colour straight onto the image.
        /// </summary>
        private void makeBrush(System.Drawing.Point p)
        {
            using (Pen pen = new Pen(colorPanel.BackColor, m_brushSize))
                using (Graphics g = Graphics.FromImage(m_bitmap))
                    g.DrawLine(pen, m_oldPoint, p);
        }

        /// <summary>
        /// Builds m_selected from the fixed corner m_oldPoint and p so width and height are never
        /// negative, whichever way the drag goes. Example: corner (100, 80), p (40, 120): the X
        /// test fails and p.Y is larger, giving left 40, top 80, right 100, bottom 120, a 60×40
        /// rectangle.
        /// </summary>
        private void makeSelect(System.Drawing.Point p)
        {
            if (m_oldPoint.X < p.X)
            {
                if (p.Y > m_oldPoint.Y)
                {
                    m_selected = System.Drawing.Rectangle.FromLTRB(m_oldPoint.X, m_oldPoint.Y, p.X, p.Y);
                }
                else
                {
                    m_selected = System.Drawing.Rectangle.FromLTRB(m_oldPoint.X, p.Y, p.X, m_oldPoint.Y);
                }
            }
            else
            {
                if (p.Y > m_oldPoint.Y)
                {
                    m_selected = System.Drawing.Rectangle.FromLTRB(p.X, m_oldPoint.Y, m_oldPoint.X, p.Y);
                }
                else
                {
                    m_selected = System.Drawing.Rectangle.FromLTRB(p.X, p.Y, m_oldPoint.X, m_oldPoint.Y);
                }
            }
        }

        /// <summary>
        /// Clamps p into the image's pixel range 0 to size - 1. Example: 800-wide image: X 805
        /// becomes 799, X -3 becomes 0.
        /// </summary>
        private void adjustCoords(ref System.Drawing.Point p)
        {
            if (p.X < 0) p.X = 0;
            if (p.Y < 0) p.Y = 0;
            if (p.X >= bwidth) p.X = bwidth - 1;
            if (p.Y >= bheight) p.Y = bheight - 1;
        }

        /// <summary>
        /// Skipped until the window handle exists; afterwards the panel is anchored to all four
        /// sides, so the scroll ranges are rebuilt for its new size.
        /// </summary>
        private void frmImageEditor_Resize(object sender, EventArgs e)
        {
            if (!this.IsHandleCreated) return;
            
            refreshSB();
            PanelInvalidate();
        }

        private void frmImageEditor_FormClosing(object sender, FormClosingEventArgs e)
        {
            killBitmap();
        }

        /// <summary>
        /// Picks the drawing colour shown by the swatch. A colour equal to the skin's BackColor1,
        /// which panel_Paint also uses outside the image, passes through MakeTrans first.
        /// </summary>
        private void colorPanel_Click(object sender, EventArgs e)
        {
            using (System.Windows.Forms.ColorDialog dlg = new ColorDialog())
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    if (dlg.Color == Classes.Global.Skin.BackColor1)
                        colorPanel.BackColor = PluginSDK.Tools.MakeTrans(dlg.Color);
                    else
                        colorPanel.BackColor = dlg.Color;
                    colorPanel.Invalidate();
                }
        }

        /// <summary>
        /// m_oldPoint must be set here because makeBrush draws its first segment from it and
        /// makeSelect uses it as the fixed corner on the first move.
        /// </summary>
        private void panel_MouseDown(object sender, MouseEventArgs e)
        {
            if (m_zoom)
                return;

            System.Drawing.Point coord = new System.Drawing.Point(hValue + e.X, vValue + e.Y);
            adjustCoords(ref coord);

            if (e.Button == MouseButtons.Left)
                m_oldPoint = coord; // this needs to be here
            
            // Text is placed for any mouse button, with the clicked image point as the string's
            // top-left, in m_font and the swatch colour; the panel repaints even when the prompt
            // is cancelled.
            if (m_tool == ToolType.Text)
            {
                using (PluginSDK.InputForm dlg = new PluginSDK.InputForm(PluginSDK.Tools.GetLocalString("Enter text"), false))
                    if (dlg.ShowDialog() == DialogResult.OK)
                        using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(colorPanel.BackColor))
                            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(m_bitmap))
                                g.DrawString(dlg.EnteredText, m_font, brush, coord);
                PanelInvalidate();
            }
        }

        /// <summary>
        /// Replaces the image with a copy of pBitmap, so the caller keeps ownership of its bitmap;
        /// scrolling restarts at the top-left and any failure is swallowed.
        /// </summary>
        internal void SetupBitmap(System.Drawing.Bitmap pBitmap)
        {
            try
            {
                m_selected = System.Drawing.Rectangle.Empty;
                killBitmap();
                m_bitmap = new System.Drawing.Bitmap(pBitmap);
                hScrollBar.Value = vScrollBar.Value = 0;
                refreshSB();

                PanelInvalidate();
            }
            catch { }
        }

        /// <summary>
        /// Puts the whole image on the clipboard; failures, including having no image, are ignored.
        /// </summary>
        private void copyToClipboardToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Clipboard.SetImage(m_bitmap);
            }
            catch { }
        }

        /// <summary>
        /// The clipboard image itself becomes the new image, without a copy; anything that is not a
        /// Bitmap leaves the current image untouched. Unlike SetupBitmap, scroll positions are kept
        /// when refreshSB finds them still in range.
        /// </summary>
        private void pasteFromClipboardToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                var image = Clipboard.GetImage() as System.Drawing.Bitmap;
                if (image != null)
                {
                    m_selected = System.Drawing.Rectangle.Empty;
                    killBitmap();
                    m_bitmap = image;
                    refreshSB();
                    PanelInvalidate();
                }
            }
            catch { }
        }

        /// <summary>
        /// Crops whatever the active tool, unlike Enter in frmImageEditor_KeyUp.
        /// </summary>
        private void cropSelectionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            cropSelection();
        }
    }
}
