/*
 * Shows every emoticon from the global emoticon table as a clickable grid. The constructor lays
 * out the images twice with the same wrapping rule. The first pass only sizes the inner panel; the
 * second draws the images onto a cached bitmap and records each key's rectangle. Painting reuses
 * that bitmap and outlines the rectangle under the last mouse position, which mouse moves keep
 * current. A left click on a rectangle passes its key to OnChoose and closes the drop-down held in
 * Tag, so the host must set both before clicks arrive.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;


using ECommunicator.PluginSDK;


namespace ECommunicator.Controls
{
    public class EmosPanel : UserControl
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Hosts the grid; its size comes from the measured layout and replaces the designer size.
        /// </summary>
        private Panel2 panel1;

        /// <summary>
        /// Maps each key to its image's bounds in panel coordinates, filled in draw order; hit
        /// tests take the first match.
        /// </summary>
        Dictionary<string, Rectangle> emots;
        /// <summary>
        /// Composite of all emoticons, built once in the constructor and released in Dispose.
        /// </summary>
        Bitmap main;
        public StringHandler OnChoose;
        /// <summary>
        /// Last pointer position over the panel, in panel coordinates.
        /// </summary>
        Point mouse;

        public EmosPanel()
        {
            InitializeComponent();
            int maxEmotHeight = 0;
            // Row width in pixels: an image whose right edge would reach it starts a new row, with
            // 3 pixels between images and between rows. For 24-pixel-wide images px runs 0, 27, 54
            // and so on; at px 486 the edge 510 passes 500, so each row holds 18.
            int MAX = 500;

            // Calculate out total height
            int ax=0, ay=0, px = ax;
            foreach (var item in Classes.Global.Emots.m_emots)
            {
                using (Bitmap emot = new Bitmap(item.Value))
                {
                    // The tallest height seen so far is never reset per row and sets the step to
                    // the next row, so every row after a tall image is spaced by that image's
                    // height.
                    if (emot.Height > maxEmotHeight) maxEmotHeight = emot.Height;
                    if (px + emot.Width >= MAX)
                    {
                        ay += maxEmotHeight + 3;
                        px = 0;
                    }
                    px += emot.Width + 3;
                }
            }
            // Height covers the last row's offset plus one tallest-image height for that row.
            panel1.Size = new Size(MAX, ay + maxEmotHeight);

            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

            emots = new Dictionary<string, Rectangle>();
            main = new Bitmap(panel1.Width, panel1.Height);

            using (Graphics g = Graphics.FromImage(main))
            {
                g.Clear(Color.Transparent);
                // Reset so the drawing pass repeats the measuring pass exactly and every recorded
                // rectangle fits inside main.
                maxEmotHeight = ay = px = 0;
                foreach (KeyValuePair<string, string> item in Classes.Global.Emots.m_emots)
                {
                    using (Bitmap b = new Bitmap(item.Value))
                    {
                        if (b.Height > maxEmotHeight) maxEmotHeight = b.Height;
                        if (px + b.Width >= MAX)
                        {
                            ay += maxEmotHeight + 3;
                            px = 0;
                        }
                        g.DrawImageUnscaled(b, px, ay);
                        emots.Add(item.Key, new Rectangle(px, ay, b.Width, b.Height));
                        px += b.Width + 3;
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                // main is owned by this control, so it is released with it.
                main.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panel1 = new Panel2();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Location = new System.Drawing.Point(3, 3);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(473, 430);
            this.panel1.TabIndex = 0;
            this.panel1.Paint += new System.Windows.Forms.PaintEventHandler(this.panel1_Paint);
            this.panel1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.panel1_MouseMove);
            this.panel1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.panel1_MouseClick);
            // 
            // EmosPanel
            // 
            this.Controls.Add(this.panel1);
            this.Name = "EmosPanel";
            this.Size = new System.Drawing.Size(652, 532);
            this.ResumeLayout(false);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (LinearGradientBrush lgb = new LinearGradientBrush(
                   e.ClipRectangle, Classes.Global.Skin.GBackColor1, Classes.Global.Skin.GBackColor2, LinearGradientMode.Vertical))
            {
                e.Graphics.FillRectangle(lgb, e.ClipRectangle);
            }
        }

        private void panel1_Paint(object sender, PaintEventArgs e)
        {
            Rectangle r = new Rectangle(0, 0, panel1.Width, panel1.Height);
            using (LinearGradientBrush lgb = new LinearGradientBrush(
                   r, Classes.Global.Skin.GBackColor1, Classes.Global.Skin.GBackColor2, LinearGradientMode.Vertical))
            {
                e.Graphics.FillRectangle(lgb, r);
            }

            // Transparent gaps in main let the gradient just painted show through.
            e.Graphics.DrawImageUnscaled(main, 0, 0);
            foreach (KeyValuePair<string, Rectangle> item in emots)
            {
                if (item.Value.Contains(mouse))
                {
                    e.Graphics.DrawRectangle(Pens.Tomato, item.Value);
                    // Stops at the first hit so at most one outline is drawn.
                    return;
                }
            }
        }

        private void panel1_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {  
                foreach (KeyValuePair<string, Rectangle> item in emots)
                    if (item.Value.Contains(e.X, e.Y))
                    {
                        OnChoose(item.Key);
                        (Tag as ToolStripDropDown).Close();
                        return;
                    }
            }
        }

        private void panel1_MouseMove(object sender, MouseEventArgs e)
        {
            mouse = new Point(e.X, e.Y);
            // Repaints on every move so the outline follows the pointer.
            panel1.Invalidate();
        }
    }
}
