/*
 * A borderless, skinned base window built on the WinForms Form. It draws its frame from the images
 * in Global.Skin, cuts the window region to that frame, and answers the window's hit-test itself
 * so that the edges resize and the skin buttons receive the mouse. The constructor registers the
 * form in Global.Forms and wires its events. HandleCreated starts a 50 ms repaint timer, and Shown
 * sets up window snapping and builds the first region before it subscribes to Resize. Mouse
 * movement and the hit-test keep m_activeButton up to date, and OnPaint draws it as the hover
 * image. The static helpers walk child controls and restyle them with owner-drawn skin painting
 * and localized text.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ECommunicator.Classes;
using ECommunicator.Controls;
using ECommunicator.PluginSDK;
using ElroTor.CrashLog;
using SToolkit;
using Blue.Windows;

namespace ECommunicator.Forms
{
    /// <summary>
    /// Skin form.
    /// </summary>
    public class SkinForm : Form
    {
        /// <summary>
        /// Created in SkinForm_Shown and set to snap the window to the screen and to other windows
        /// while it is moved, but not while it is resized.
        /// </summary>
        private StickyWindow stick;
        /// <summary>
        /// List order matters. AddButton places each left-anchored button after the widths of all
        /// earlier entries. BottomLine and BottomSpace read element 0, so they need at least one
        /// button.
        /// </summary>
        public List<MyButton> m_buttons;
        /// <summary>
        /// When true, a close started by the user is cancelled and the form is only hidden. When
        /// false, the close goes ahead, and the form is still hidden first.
        /// </summary>
        public bool m_skipClose = true;

        /// <summary>
        /// When false, WndProc skips every corner and edge test, so points outside the skin buttons
        /// get only the final default result.
        /// </summary>
        public bool m_canResize = true;
        /// <summary>
        /// The skin button under the pointer, or null. MouseMove sets it, and MouseLeave and each
        /// 0x84 message clear it. While it is set, the timer keeps repainting, OnPaint draws it,
        /// and DrawButtons leaves it out.
        /// </summary>
        private MyButton m_activeButton;
        /// <summary>
        /// One timer per window handle: created in SkinForm_HandleCreated and stopped and disposed
        /// in SkinForm_HandleDestroyed.
        /// </summary>
        private Timer m_timer;
        /// <summary>
        /// Pairs one skin button's geometry and bitmap with its click handler and the caption that
        /// OnPaint shows under it while it is hovered.
        /// </summary>
        public class MyButton
        {
            public MainButtonSkin Button;
            public VoidHandler Click;
            public string Caption;
            public MyButton()
            {
            }
            
            /// <summary>
            /// Stores the three values as given; nothing is checked for null here.
            /// </summary>
            public MyButton(MainButtonSkin pBtn, VoidHandler pClick, string pCaption)
            {
                Button = pBtn;
                Click = pClick;
                Caption = pCaption;
            }
        }

        #region Skin Update
        /// <summary>
        /// Updates the window skins.
        /// </summary>
        public virtual void UpdateWindowSkin()
        {
            // Off the UI thread, the call re-enters itself through a synchronous Invoke and
            // returns, so the body below runs only on the UI thread.
            if (InvokeRequired)
            {
                Invoke(new VoidHandler(UpdateWindowSkin));
                return;
            }
            // One side's frame thickness, doubled below for left and right. Example: sizing border
            // 4 and border 1 give 5. With MarginLeftRight 20 and SkinWidth 30, the minimum is
            // 5*2+20+30 = 60 wide and 30*2 = 60 high.
            int cWidth = SystemInformation.SizingBorderWidth + SystemInformation.BorderSize.Width;
            MinimumSize = new Size(cWidth * 2 + Global.Skin.MarginLeftRight + Global.Skin.SkinWidth, Global.Skin.SkinWidth * 2);
            // The resize handler is called directly with null arguments so the region is rebuilt
            // from the new skin images even though the size did not change.
            SkinForm_Resize(null, null);
            Invalidate();
        }
        #endregion

        /// <summary>
        /// Every instance adds itself to Global.Forms before anything else runs.
        /// </summary>
        public SkinForm()
        {
            Global.Forms.Add(this);
            // ResizeRedraw repaints the whole form on each resize, so the stretched frame is
            // redrawn rather than only the newly exposed strip.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
            // The system frame is removed, and the skin frame drawn by DrawBackground takes its
            // place.
            FormBorderStyle = FormBorderStyle.None;           
            m_buttons = new List<MyButton>();
            // Uses the DesignMode property declared below, which tests the process name, so no
            // handlers are wired inside that process.
            if (!DesignMode)
            {
                // Hooks every child added later so that it, and its existing children, are
                // restyled by PrzelecKontrolki.
                ControlAdded += Control_ControlAdded;
                Shown += SkinForm_Shown;
                FormClosing += SkinForm_FormClosing;
                HandleCreated += SkinForm_HandleCreated;
                HandleDestroyed += SkinForm_HandleDestroyed;
                MouseClick += SkinForm_MouseClick;
                MouseMove += SkinForm_MouseMove;
                MouseLeave += SkinForm_MouseLeave;
            }
            Icon = MainForm.EcIcon;
        }

        /// <summary>
        /// Only clears the hover. The next timer tick sees no button and an opaq value other than
        /// 255, queues one last repaint that removes the hover image, and resets opaq.
        /// </summary>
        void SkinForm_MouseLeave(object sender, EventArgs e)
        {
            m_activeButton = null;
        }

        /// <summary>
        /// The first button whose rectangle holds the pointer wins. Rectangles come from the client
        /// size (the Size property below) and the four virtual offset methods, so an override of
        /// those methods moves hit areas and drawing together.
        /// </summary>
        void SkinForm_MouseMove(object sender, MouseEventArgs e)
        {
            m_activeButton = null;
            for (int i = 0; i < m_buttons.Count; i++)
            {
                if (m_buttons[i].Button.GetRect(Size.Width, Size.Height, GetLeftAdd(), GetTopAdd(), GetRightAdd(), GetBottomAdd()).Contains(e.X, e.Y))
                {
                    m_activeButton = m_buttons[i];
                    break;
                }
            }
        }

        /// <summary>
        /// Only the first matching button's handler runs. A button whose Click delegate is null
        /// throws when it is hit.
        /// </summary>
        void SkinForm_MouseClick(object sender, MouseEventArgs e)
        {
            for (int i = 0; i < m_buttons.Count; i++)
            {
                if (m_buttons[i].Button.GetRect(Size.Width, Size.Height, GetLeftAdd(), GetTopAdd(), GetRightAdd(), GetBottomAdd()).Contains(e.X, e.Y))
                {
                    m_buttons[i].Click();
                    break;
                }
            }
        }

        #region Handle Created and Destroyed
        /// <summary>
        /// Pairs with SkinForm_HandleCreated. If the handle is recreated, the old timer is released
        /// here and a new one is made there.
        /// </summary>
        void SkinForm_HandleDestroyed(object sender, EventArgs e)
        {
            m_timer.Stop();
            m_timer.Dispose();
        }

        /// <summary>
        /// Runs each time a window handle is created, so the Win32 calls are made again for every
        /// new handle.
        /// </summary>
        void SkinForm_HandleCreated(object sender, EventArgs e)
        {
            Win32.SetWindowTheme(Handle, "", "");
            Win32.DisableProcessWindowsGhosting();
            m_timer = new Timer();
            m_timer.Tick += m_timer_Tick;
            // At 50 ms the timer ticks about 20 times a second while the handle exists.
            m_timer.Interval = 50;
            m_timer.Start();
        }
        #endregion

        #region Form Closing
        /// <summary>
        /// Handles the FormClosing event of the SkinForm control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="FormClosingEventArgs"/> instance containing the event data.</param>
        void SkinForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only closes with the reason UserClosing are intercepted. Other reasons, such as
            // Windows shutdown, pass through untouched.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = m_skipClose;
                Hide();
            }
        } 
        #endregion

        #region Form Resize and Shown
        /// <summary>
        /// Handles the Resize event of the SkinForm control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        void SkinForm_Resize(object sender, EventArgs e)
        {
            // The old region is disposed and detached before a new one is built. If the size is
            // zero or no handle exists yet, the window is left with no region.
            if (Region != null)
            {
                Region.Dispose();
                Region = null;
            }
            if (Width != 0 && Height != 0 && IsHandleCreated)
            {
                // The bitmap is the client size (the Width and Height properties return client
                // values). It is filled with Fuchsia first, so every pixel the skin leaves
                // uncovered keeps the color that is passed to the path builder as the key.
                using (Bitmap bmp = new Bitmap(Width, Height))
                {
                    using (Graphics gg = Graphics.FromImage(bmp))
                    {
                        gg.Clear(Color.Fuchsia);
                        DrawBackground(gg);
                        using (GraphicsPath gp = Misc.CalculateControlGraphicsPath(bmp, Color.Fuchsia))
                        {
                            int cWidth = SystemInformation.SizingBorderWidth + SystemInformation.BorderSize.Width;
                            int cHeight = SystemInformation.SizingBorderWidth + SystemInformation.BorderSize.Height;
                            using (Region r = new Region(gp))
                            {
                                // The path is in client coordinates but the region applies to the
                                // whole window, so it is shifted by half the outer-minus-client
                                // difference. Example: outer width 220 and client width 200 give x
                                // = 10.
                                int x = (base.Size.Width - ClientSize.Width) / 2;
                                int y = (base.Size.Height - ClientSize.Height) / 2;
                                r.Translate(x, y);
                                // The window gets its own copy, because r is disposed right after.
                                Region = r.Clone();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shown is where the snapping helper is created and the first region is built.
        /// </summary>
        void SkinForm_Shown(object sender, EventArgs e)
        {
            stick = new StickyWindow(this);
            stick.StickOnMove = true;
            stick.StickOnResize = false;
            stick.StickToOther = true;
            stick.StickToScreen = true;

            // Same minimum-size formula as in UpdateWindowSkin, applied only when a skin is
            // loaded.
            if (Global.Skin != null)
            {
                int cWidth = SystemInformation.SizingBorderWidth + SystemInformation.BorderSize.Width;
                MinimumSize = new Size(cWidth * 2 + Global.Skin.MarginLeftRight + Global.Skin.SkinWidth, Global.Skin.SkinWidth * 2);
            }
            // Builds the first region now. Resize is subscribed only afterwards, so size changes
            // before the first show do not rebuild the region.
            SkinForm_Resize(null, null);
            Resize += SkinForm_Resize;
        }
        #endregion
        /// <summary>
        /// On a left press, the pointer is turned into screen coordinates and tested against
        /// 15-pixel corner squares first, then the bottom, top, left and right strips, so corners
        /// win where strips overlap. A match releases the mouse capture and sends message 0xA1 to
        /// this window with the chosen code.
        /// </summary>
        private void SkinForm_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                int i = 15;
                Point pt = PointToScreen(new Point(e.X, e.Y));
                Rectangle l = new Rectangle(Left, Top, i, i);
                Rectangle r = new Rectangle(Right - i, Top, i, i);
                Rectangle bl = new Rectangle(Left, Bottom - i, i, i);
                Rectangle br = new Rectangle(Right - i, Bottom - i, i, i);
                // -1 means no zone matched. Example: a point 5 px right of Left and 5 px below Top
                // lies in square l and gives 13.
                int w = -1;
                if (l.Contains(pt))
                {
                    w = 13;
                }
                else if (r.Contains(pt))
                {
                    w = 14;
                }
                else if (bl.Contains(pt))
                {
                    w = 16;
                }
                else if (br.Contains(pt))
                {
                    w = 17;
                }
                else if (pt.Y <= Bottom && pt.Y >= Bottom - i)
                {
                    w = 15;
                }
                else if (pt.Y <= Top + i && pt.Y >= Top)
                {
                    w = 12;
                }
                else if (pt.X >= Left && pt.X <= Left + i)
                {
                    w = 10;
                }
                else if (pt.X <= Right && pt.X >= Right - i)
                {
                    w = 11;
                }

                if (w != -1)
                {
                    Debug.WriteLine("0xA1");
                    Win32.ReleaseCapture();
                    Win32.SendMessage(Handle, 0xA1, new IntPtr(w), IntPtr.Zero);
                }
            }
        }

        #region Drawing
        /// <summary>
        /// Draws the background.
        /// </summary>
        /// <param name="g">The g.</param>
        public void DrawBackground(Graphics g)
        {
            // Fills the interior with BackColor1, then stretches the four edge images between the
            // corners, then draws the four corners unscaled last so they cover the ends of the
            // stretched edges. Example: client width 300 with corner images 20 wide gives a top
            // strip from x = 20 that is 260 wide.
            Skin s = Global.Skin;
            Rectangle rBackground = new Rectangle(s.Left.Width, s.Up.Height, Width - s.Left.Width - s.Right.Width, Height - s.Up.Height - s.Down.Height);
            using (SolidBrush b = new SolidBrush(ECommunicator.Classes.Global.Skin.BackColor1))
            {
                g.FillRectangle(b, rBackground);
            }
            Tools.Stretch(g, s.Up, s.UpLeft.Width, 0, Width - s.UpLeft.Width - s.UpRight.Width, s.Up.Height);
            Tools.Stretch(g, s.Down, s.DownLeft.Width, Height - s.Down.Height, Width - s.DownLeft.Width - s.DownRight.Width, s.Down.Height);
            Tools.Stretch(g, s.Left, 0, s.UpLeft.Height, s.Left.Width, Height - s.UpLeft.Height - s.DownLeft.Height);
            Tools.Stretch(g, s.Right, Width - s.Right.Width, s.UpRight.Height, s.Right.Width, Height - s.UpRight.Height - s.DownRight.Height);
            g.DrawImageUnscaled(s.UpLeft, 0, 0);
            g.DrawImageUnscaled(s.UpRight, Width - s.UpRight.Width, 0);
            g.DrawImageUnscaled(s.DownLeft, 0, Height - s.DownLeft.Height);
            g.DrawImageUnscaled(s.DownRight, Width - s.DownRight.Width, Height - s.DownRight.Height);
        }
        #endregion

        #region Properties & functions
        /// <summary>
        /// Gets a value indicating whether [design mode].
        /// </summary>
        /// <value><c>true</c> if [design mode]; otherwise, <c>false</c>.</value>
        public bool DesignMode
        {
            get
            {
                // True only when the upper-cased name of the current process equals the fixed
                // name; no other design-time check is made.
                return System.Diagnostics.Process.GetCurrentProcess().ProcessName.ToUpper() == "VCSEXPRESS";
            }
        }

        /// <summary>
        /// Gets the bottom line.
        /// </summary>
        /// <value>The bottom line.</value>
        public int BottomLine
        {
            get
            {
                // Uses the first button's bitmap height and throws when no button exists.
                // GetBottomAdd is negative, so the line moves up further. Example: Height 400,
                // bitmap 24 and Margin.Bottom 5 give 400-24-5-15 = 356.
                return Height - m_buttons[0].Button.Bitmap.Height + GetBottomAdd();
            }
        }

        /// <summary>
        /// Fires the specified method.
        /// </summary>
        /// <param name="pMethod">The method.</param>
        /// <param name="pArgs">The arguments.</param>
        public void Fire(Delegate pMethod, params object[] pArgs)
        {            
            // Off the UI thread, the call is queued with BeginInvoke and Fire returns without
            // waiting. On the UI thread, the method runs at once through DynamicInvoke, so callers
            // see different timing on each path.
            if (InvokeRequired)
            {
                // An explicit null for the params array selects the overload without arguments.
                if (pArgs != null)
                {
                    BeginInvoke(pMethod, pArgs);
                }
                else
                {
                    BeginInvoke(pMethod);
                }
            }
            else
            {
                pMethod.DynamicInvoke(pArgs);
            }
        }

        /// <summary>
        /// Left empty so the background is never erased. The base OnPaint draws only the hovered
        /// button, so the frame, buttons and caption appear only where DrawBackground, DrawButtons
        /// and DrawText are called.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        /// <summary>
        /// Forwards to the timer tick handler with null arguments.
        /// </summary>
        private void TimerTick(object o)
        {
            m_timer_Tick(null, null);
        }
        /// <summary>
        /// Counter held within 0..255 by OnPaint. It moves by opaqStep on each hovered paint, and
        /// the step flips sign at either bound, so a full sweep takes 255/5 = 51 paints.
        /// </summary>
        private int opaq = 255;
        private int opaqStep = -5;
        /// <summary>
        /// While a button is hovered, each tick queues a repaint. Once the hover clears with opaq
        /// not at 255, one more repaint is queued and opaq is reset, after which ticks do nothing.
        /// </summary>
        private void m_timer_Tick(object sender, EventArgs e)
        {
            if (m_activeButton != null || opaq != 255)
            {
                // BeginInvoke queues Invalidate on the UI thread instead of calling it inside the
                // tick.
                BeginInvoke(new VoidHandler(Invalidate));
                if (m_activeButton == null)
                {
                    opaq = 255;
                }
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // Starts from the base parameters, ORs one bit into ExStyle, clears one Style bit
                // and ORs three others. Every window handle this form creates gets these values.
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x20000;
                cp.Style &= ~0x00010000;
                cp.Style |= 0x00040000;
                cp.Style |= 0x00080000;
                cp.Style |= 0x00020000;
                return cp;
            }
        }

        /// <summary>
        /// Gets the width. Equal to this.ClientSize.Width
        /// </summary>
        /// <value>The width.</value>
        public new int Width
        {
            // Hides Control.Width only when accessed through a SkinForm reference. The getter
            // returns the client width, but the setter sets the outer width, so writing back a
            // value that was read sets the outer width to the old client width.
            get
            {
                return ClientSize.Width;
            }
            set
            {
                base.Width = value;
            }
        }

        /// <summary>
        /// Gets the height. Equal to this.ClientSize.Height
        /// </summary>
        /// <value>The height.</value>
        public new int Height
        {
            // Same split as Width: the getter returns the client height and the setter sets the
            // outer height.
            get
            {
                return ClientSize.Height;
            }
            set
            {
                base.Height = value;
            }
        }

        /// <summary>
        /// Gets the size. Equal to this.ClientSize
        /// </summary>
        /// <value>The size.</value>
        public new Size Size
        {
            // The getter returns ClientSize and the setter sets the outer size. Hit-testing and
            // button drawing in this class read this client value.
            get
            {
                return ClientSize;
            }
            set
            {
                base.Size = value;
            }
        }
        /// <summary>
        /// Gets the size. Equal to this.Size
        /// </summary>
        /// <value>The size.</value>
        public Size BaseSize
        {
            // The outer window size that the Size property above hides.
            get
            {
                return base.Size;
            }
        }

        /// <summary>
        /// Adds a button.
        /// </summary>
        /// <param name="pClick">The click function.</param>
        /// <param name="pCaption">The caption.</param>
        /// <param name="pBitmap">The bitmap.</param>
        /// <param name="pTop">if set to <c>true</c> [from top].</param>
        /// <param name="pLeft">if set to <c>true</c> [from left].</param>
        public void AddButton(VoidHandler pClick, string pCaption, string pBitmap, bool pTop, bool pLeft)
        {
            // The bitmap is looked up by name in the current skin. Left-anchored buttons start at
            // the summed widths of every button already in the list. Example: existing widths 24
            // and 32 put the new button at 56.
            MyButton btn = new MyButton();
            btn.Click = pClick;
            btn.Caption = pCaption;
            MainButtonSkin ms = new MainButtonSkin();
            ms.FromLeft = pLeft;
            ms.FromTop = pTop;
            ms.Bitmap = Global.Skin.GetBitmap(pBitmap);
            if (pLeft)
            {
                int x = 0;
                for (int i = 0; i < m_buttons.Count; i++)
                {
                    x += m_buttons[i].Button.Bitmap.Width;
                }
                ms.LeftAdd = x;
            }
            // For top-anchored buttons, LeftAdd is overwritten with AvaX, so when both flags are
            // set, the top placement replaces the summed offset.
            if (pTop)
            {
                ms.TopAdd = Global.Skin.NameY;
                ms.LeftAdd = Global.Skin.AvaX;
            }
            btn.Button = ms;
            m_buttons.Add(btn);
        }

        /// <summary>
        /// Clears the buttons.
        /// </summary>
        public void ClearButtons()
        {
            // After clearing, BottomLine and BottomSpace throw until a button is added again.
            m_buttons.Clear();
        }

        /// <summary>
        /// Gets the left add.
        /// </summary>
        /// <returns></returns>
        public virtual int GetLeftAdd()
        {
            // The four offset methods are passed to every GetRect and DrawButton call. Left and
            // top push inward from the left and top edges. Right and bottom are negative and, for
            // the bottom, include an extra 15 px. Overriding them shifts both hit areas and
            // drawing.
            return Global.Skin.Margin.Left + Global.Skin.AvaX;
        }

        /// <summary>
        /// Gets the top add.
        /// </summary>
        /// <returns></returns>
        public virtual int GetTopAdd()
        {
            return Global.Skin.Margin.Top;
        }

        /// <summary>
        /// Gets the right add.
        /// </summary>
        /// <returns></returns>
        public virtual int GetRightAdd()
        {
            return -Global.Skin.Margin.Right;
        }

        /// <summary>
        /// Gets the bottom add.
        /// </summary>
        /// <returns></returns>
        public virtual int GetBottomAdd()
        {
            return -Global.Skin.Margin.Bottom - 15;
        }

        /// <summary>
        /// Draws the buttons.
        /// </summary>
        /// <param name="pG">The graphics.</param>
        public void DrawButtons(Graphics pG)
        {
            // The hovered button is skipped here because OnPaint draws it separately.
            for (int i = 0; i < m_buttons.Count; i++)
            {
                if (m_buttons[i] != m_activeButton)
                {
                    Skin.DrawButton(pG, Size, m_buttons[i].Button, m_buttons[i].Caption, GetLeftAdd(), GetTopAdd(), GetRightAdd(), GetBottomAdd());
                }
            }
        }
        
        /// <summary>
        /// Draws the text.
        /// </summary>
        /// <param name="pG">The graphics.</param>
        public void DrawText(Graphics pG)
        {
            // The caption starts at the margin plus the Ava offsets and is passed the client
            // width.
            Tools.DrawText(pG, Text, Skin.CaptionFont, Global.Skin.Margin.Left + Global.Skin.AvaX, Global.Skin.Margin.Top + Global.Skin.AvaY, true, Width, Global.Skin.CaptionColor, Global.Skin);
        }
        
        /// <summary>
        /// Processes Windows messages.
        /// </summary>
        /// <param name="m">The Windows <see cref="T:System.Windows.Forms.Message" /> to process.</param>
        protected override void WndProc(ref Message m)
        {
            // The base handler runs first so its result is in place. For message 0x84, the code
            // below may replace m.Result with its own codes.
            base.WndProc(ref m);
            if (m.Msg == 0x84)
            {
                Point pt = Control.MousePosition;
                // pt stays in screen coordinates for the edge tests, and pt2 is in client
                // coordinates for the button rectangles.
                Point pt2 = PointToClient(pt);
                m_activeButton = null;
                for (int i = 0; i < m_buttons.Count; i++)
                {
                    // Over a skin button, the method returns and leaves the base result untouched,
                    // so the form keeps receiving the mouse events that MouseMove and MouseClick
                    // handle.
                    if (m_buttons[i].Button.GetRect(Size.Width, Size.Height, GetLeftAdd(), GetTopAdd(), GetRightAdd(), GetBottomAdd()).Contains(pt2))
                    {
                        return;
                    }
                }
                if (m_canResize)
                {
                    // Zone size is the system frame thickness plus 10. Example: 4 + 1 + 10 = 15
                    // px.
                    int i = SystemInformation.SizingBorderWidth + SystemInformation.BorderSize.Width + 10;
                    // Left, Top, Right and Bottom are used as screen positions to match pt. The
                    // corner squares are tested before the edge strips.
                    Rectangle l = new Rectangle(Left, Top, i, i);
                    Rectangle r = new Rectangle(Right - i, Top, i, i);
                    Rectangle bl = new Rectangle(Left, Bottom - i, i, i);
                    Rectangle br = new Rectangle(Right - i, Bottom - i, i, i);
                    if (l.Contains(pt))
                    {
                        m.Result = (IntPtr)13;
                        return;
                    }
                    if (r.Contains(pt))
                    {
                        m.Result = (IntPtr)14;
                        return;
                    }
                    if (bl.Contains(pt))
                    {
                        m.Result = (IntPtr)16;
                        return;
                    }
                    if (br.Contains(pt))
                    {
                        m.Result = (IntPtr)17;
                        return;
                    }
                    // Edge strips in order bottom, top, left, right. A point in two strips is
                    // already caught by the corner tests above.
                    if (pt.Y <= Bottom && pt.Y >= Bottom - i)
                    {
                        m.Result = (IntPtr)15;
                        return;
                    }
                    if (pt.Y <= Top + i && pt.Y >= Top)
                    {
                        m.Result = (IntPtr)12;
                        return;
                    }
                    if (pt.X >= Left && pt.X <= Left + i)
                    {
                        m.Result = (IntPtr)10;
                        return;
                    }
                    if (pt.X <= Right && pt.X >= Right - i)
                    {
                        m.Result = (IntPtr)11;
                        return;
                    }
                }
                // Any point that is not on a button or a resize zone gets result 2, including the
                // whole interior.
                m_activeButton = null;
                m.Result = (IntPtr)2;
            }
        }

        /// <summary>
        /// Hides all.
        /// </summary>
        public void HideAll()
        {
            Hide();
        }

        /// <summary>
        /// Bases the window proc.
        /// </summary>
        /// <param name="m">The m.</param>
        public void BaseWndProc(ref Message m)
        {
            // Sends a message through Form.WndProc directly, bypassing the hit-test override
            // above.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Closes all.
        /// </summary>
        public void CloseAll()
        {
            // Close goes through SkinForm_FormClosing. Dispose(true) then runs whether or not that
            // close was cancelled.
            Close();
            Dispose(true);
        }

        /// <summary>
        /// Shows to screen.
        /// </summary>
        public void ShowToScreen()
        {
            // Setting TopMost to true and then back to false raises the window above others
            // without leaving it top-most. A minimized window is then restored.
            Show();
            TopMost = true;
            TopMost = false;
		    if (WindowState == FormWindowState.Minimized)
            {
			    WindowState = FormWindowState.Normal;
            }
            if (this is frmTabChat)
            {
                (this as frmTabChat).CorrectTopMost();
            }
        }

        #endregion

        protected override void OnPaint(PaintEventArgs e)
        {
            // Draws only the hovered button, offset 1 px and at half opacity, with its caption
            // centered below it. Example: rr.X 41, bitmap width 24 and caption width 30 put the
            // text at 41+12-15 = 38. Base OnPaint is not called here.
            if (m_activeButton != null)
            {                
                Rectangle rr = m_activeButton.Button.GetRect(Size.Width, Size.Height, GetLeftAdd(), GetTopAdd(), GetRightAdd(), GetBottomAdd());
                rr.X += 1;
                rr.Y += 1;
                Tools.DrawImageTransparent(e.Graphics, m_activeButton.Button.Bitmap, rr.X, rr.Y, 0.5f);
                int c = (int)e.Graphics.MeasureString(m_activeButton.Caption, Skin.SmallFont).Width / 2;
                Tools.DrawText(e.Graphics, m_activeButton.Caption, Skin.SmallFont, rr.X + m_activeButton.Button.Bitmap.Width / 2 - c, rr.Bottom, true, Width, Global.Skin.HintColor, Global.Skin);
                // Advancing the counter here means it moves only on hovered repaints, which the
                // timer drives.
                opaq += opaqStep;
                opaq = Tools.Clamp(opaq, 0, 255);
                if (opaq == 0 || opaq == 255)
                {
                    opaqStep *= -1;
                }
            }
        }
        /// <summary>
        /// Space reserved above the content equals the skin's AvaSize.
        /// </summary>
        public int TopSpace
        {
            get
            {
                return Global.Skin.AvaSize;
            }
        }
        /// <summary>
        /// First button's height plus the same extra 15 px as in GetBottomAdd. This throws when
        /// there are no buttons.
        /// </summary>
        public int BottomSpace
        {
            get
            {
                return m_buttons[0].Button.Bitmap.Height + 15;
            }
        }
        
        #region Binding
        /// <summary>
        /// The handler is attached only to the added control itself, so controls later added to it
        /// are caught. Its existing descendants are restyled by the recursion but get no handler of
        /// their own.
        /// </summary>
        private void Control_ControlAdded(object sender, ControlEventArgs e)
        {
            e.Control.ControlAdded += Control_ControlAdded;
            PrzelecKontrolki(e.Control);
        }
       
        /// <summary>
        /// Przelecs the kontrolki.
        /// </summary>
        /// <param name="pControl">The p control.</param>
        public static void PrzelecKontrolki(Control pControl)
        {
            // The control is restyled first, then its children depth-first. For a PluginControl,
            // context menus in its MyContainer components are restyled too. Each pass subscribes
            // paint handlers again, so a control restyled twice paints twice.
            PrzelecKontrolke(pControl);
            for (int i = 0; i < pControl.Controls.Count; i++)
            {
                PrzelecKontrolki(pControl.Controls[i]);
            }
            if (pControl is PluginControl)
            {
                PluginControl pc = pControl as PluginControl;
                if (pc.MyContainer != null && pc.MyContainer.Components != null)
                {
                    foreach (System.ComponentModel.IComponent item in pc.MyContainer.Components)
                    {
                        if (item is ContextMenuStrip)
                        {
                            ZmienContextMenu(item as ContextMenuStrip);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Changes the context menu stip on skin look.
        /// </summary>
        /// <param name="cms">The CMS.</param>
        public static void ZmienContextMenu(ContextMenuStrip cms)
        {
            // Every menu passed here gets the shared renderer. Item text is localized for
            // top-level items and their direct drop-down items only; deeper submenus keep their
            // text.
            cms.Renderer = MenuRenderer.Instance;
            foreach (ToolStripItem item in cms.Items)
            {
                item.Text = Tools.GetLocalString(item.Text);
                if (item is ToolStripMenuItem)
                {
                    foreach (ToolStripItem subitem in (item as ToolStripMenuItem).DropDownItems)
                    {
                        subitem.Text = Tools.GetLocalString(subitem.Text);
                    }
                }
            }
        }

        /// <summary>
        /// Przelecs the kontrolke.
        /// </summary>
        /// <param name="c">The c.</param>
        public static void PrzelecKontrolke(Control c)
        {
            // Sprawdzam obecność menu kontekstowych:
            if (c.ContextMenuStrip != null)
            {
                ContextMenuStrip cms = c.ContextMenuStrip;
                ZmienContextMenu(cms);
            }

            // The first matching branch wins, so a control deriving from an earlier-listed type
            // gets that branch's styling.
            if (c is TextBox)
            {
                TextBox tb = c as TextBox;
                tb.BackColor = Tools.MakeTrans(Global.Skin.BackColor1);
                tb.BorderStyle = BorderStyle.FixedSingle;
                tb.ForeColor = Global.Skin.TextColor;
                tb.Font = Skin.SmallFont;
            }
            else if (c is Button)
            {
                Button btn = c as Button;
                // Button painting is taken over by btn_Paint. Tag becomes a hover flag through the
                // enter and leave handlers, and any later text change is localized again.
                btn.Paint += new PaintEventHandler(btn_Paint);
                btn.MouseEnter += new EventHandler(rbtn_MouseEnter);
                btn.MouseLeave += new EventHandler(rbtn_MouseLeave);
                btn.Text = Tools.GetLocalString(btn.Text);
                btn.TextChanged += btn_TextChanged;
            }
            else if (c is RadioButton)
            {
                RadioButton rb = c as RadioButton;
                rb.Font = Skin.BigFont;
                // Radio buttons share the hover-flag handlers and are painted by rbtn_Paint in
                // BigFont.
                rb.Paint += new PaintEventHandler(rbtn_Paint);
                rb.MouseEnter += new EventHandler(rbtn_MouseEnter);
                rb.MouseLeave += new EventHandler(rbtn_MouseLeave);
                rb.Text = Tools.GetLocalString(rb.Text);
            }
            else if (c is ListBox)
            {
                ListBox lb = c as ListBox;
                lb.BorderStyle = BorderStyle.None;
                lb.BackColor = Tools.MakeTrans(Global.Skin.BackColor1);
                // OwnerDrawVariable makes the list raise MeasureItem as well as DrawItem, so
                // lb_MeasureItem can set each row's height.
                lb.DrawMode = DrawMode.OwnerDrawVariable;
                lb.DrawItem += new DrawItemEventHandler(lb_DrawItem);
                lb.MeasureItem += new MeasureItemEventHandler(lb_MeasureItem);
                lb.ForeColor = Global.Skin.TextColor;
            }
            else if (c is ComboBox)
            {
                ComboBox lc = c as ComboBox;
                // The fore color is set to the back color, so visible text comes only from
                // cb_DrawItem. OwnerDrawFixed raises no MeasureItem.
                lc.DropDownStyle = ComboBoxStyle.DropDownList;
                lc.BackColor = lc.ForeColor = Tools.MakeTrans(Global.Skin.BackColor1);
                lc.DrawMode = DrawMode.OwnerDrawFixed;
                lc.DrawItem += new DrawItemEventHandler(cb_DrawItem);
            }
            else if (c is CheckBox)
            {
                CheckBox cb = c as CheckBox;
                cb.Font = Skin.BigFont;
                // Same hover-flag handlers as buttons. cb_Paint draws the box outline while Tag is
                // set.
                cb.Paint += new PaintEventHandler(cb_Paint);
                cb.MouseEnter += new EventHandler(rbtn_MouseEnter);
                cb.MouseLeave += new EventHandler(rbtn_MouseLeave);
                cb.Text = Tools.GetLocalString(cb.Text);
            }
            else if (c is PageListbox)
            {
                PageListbox plb = c as PageListbox;
                // Only the background is changed for this control type.
                plb.BackColor = Tools.MakeTrans(Global.Skin.BackColor1);
            }
            else if (c is Label)
            {
                Label l = c as Label;
                l.ForeColor = Global.Skin.TextColor;
                // A transparent background lets the skin background show behind the label text.
                l.BackColor = Color.Transparent;
                l.Text = Tools.GetLocalString(l.Text);
            }
            else if (c is GroupBox)
            {
                GroupBox g = c as GroupBox;
                g.Text = Tools.GetLocalString(g.Text);
                // gb_Paint replaces the group box's painting with its caption alone.
                g.Paint += new PaintEventHandler(gb_Paint);
            }
        }

        private static void gb_Paint(object sender, PaintEventArgs e)
        {
            // The whole group box is cleared to BackColor1, and only the caption is drawn, at x =
            // 10, y = 0, with no frame line.
            int textX = 10;
            GroupBox c = sender as GroupBox;
            e.Graphics.Clear(Global.Skin.BackColor1);

            e.Graphics.MeasureString(c.Text, Skin.SmallFont).ToSize();

            using (SolidBrush b = new SolidBrush(Global.Skin.TextColor))
            {
                e.Graphics.DrawString(c.Text, Skin.SmallFont, b, textX, 0);
            }
        }

        private static void cb_Paint(object sender, PaintEventArgs e)
        {
            // An 11x11 box is drawn at (1,3). While hovered (Tag set), a 13x13 black outline goes
            // at (0,2). When checked, two doubled lines form the tick. The text starts at x = 12.
            CheckBox cb = sender as CheckBox;
            e.Graphics.Clear(Tools.MakeTrans(Global.Skin.BackColor1));
            int r = 11;
            using (SolidBrush b = new SolidBrush(Global.Skin.BackColor2))
            {
                e.Graphics.FillRectangle(b, 1, 3, r, r);
            }
            if (cb.Tag != null)
            {
                using (Pen p = new Pen(Brushes.Black, 1))
                {
                    e.Graphics.DrawRectangle(p, 0, 2, r + 1, r + 1);
                }
            }
            if (cb.Checked)
            {
                e.Graphics.DrawLine(Pens.Black, 2, 9, 4, 11);
                e.Graphics.DrawLine(Pens.Black, 2, 10, 4, 12);
                e.Graphics.DrawLine(Pens.Black, 5, 11, 10, 4);
                e.Graphics.DrawLine(Pens.Black, 5, 12, 10, 5);
            }
            using (SolidBrush b = new SolidBrush(Global.Skin.TextColor))
            {
                e.Graphics.DrawString(cb.Text, Skin.BigFont, b, r + 1, 1);
            }
        }

        private void cb_MeasureItem(object sender, MeasureItemEventArgs e)
        {
            // The item is cast to string, so a non-string item throws InvalidCastException.
            if (e.Index != -1)
            {
                string str = (string)(sender as ComboBox).Items[e.Index];
                e.ItemHeight = (int)e.Graphics.MeasureString(str, Skin.BigFont).Height;
                e.ItemWidth = (int)e.Graphics.MeasureString(str, Skin.BigFont).Width;
            }
        }

        private static void cb_DrawItem(object sender, DrawItemEventArgs e)
        {
            // A focused item gets the vertical gradient, and others get the translucent
            // BackColor1. Text comes from ToString, so any item type works.
            if (e.Index != -1)
            {
                string str = (sender as ComboBox).Items[e.Index].ToString();
                if ((e.State & DrawItemState.Focus) == DrawItemState.Focus)
                {
                    using (LinearGradientBrush b = new LinearGradientBrush(e.Bounds, Global.Skin.GBackColor1, Global.Skin.GBackColor2, LinearGradientMode.Vertical))
                    {
                        e.Graphics.FillRectangle(b, e.Bounds);
                    }
                }
                else
                {
                    using (SolidBrush b = new SolidBrush(Tools.MakeTrans(Global.Skin.BackColor1)))
                    {
                        e.Graphics.FillRectangle(b, e.Bounds);
                    }
                }

                using (SolidBrush b = new SolidBrush(Global.Skin.TextColor))
                {
                    e.Graphics.DrawString(str, Skin.BigFont, b, e.Bounds);
                }
            }
        }


        /// <summary>
        /// Measured in BigFont. ListBox.ItemHeight is also set to the last measured height, and the
        /// string cast throws for non-string items.
        /// </summary>
        private static void lb_MeasureItem(object sender, MeasureItemEventArgs e)
        {
            if (e.Index != -1)
            {
                string str = (string)(sender as ListBox).Items[e.Index];
                e.ItemHeight = (int)e.Graphics.MeasureString(str, Skin.BigFont).Height;
                e.ItemWidth = (int)e.Graphics.MeasureString(str, Skin.BigFont).Width;
                ListBox lb = sender as ListBox;
                lb.ItemHeight = e.ItemHeight;
            }
        }

        /// <summary>
        /// Selected rows get the gradient. Text is split on tabs into columns 200 px apart, with
        /// empty parts dropped. Example: "Name\tStatus" draws Name at Left and Status at Left+200.
        /// An empty or tabs-only string yields no parts and draws only the row background.
        /// </summary>
        private static void lb_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index != -1)
            {
                string str = (string)(sender as ListBox).Items[e.Index];
                if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
                {
                    using (LinearGradientBrush b = new LinearGradientBrush(e.Bounds, Global.Skin.GBackColor1, Global.Skin.GBackColor2, LinearGradientMode.Vertical))
                    {
                        e.Graphics.FillRectangle(b, e.Bounds);
                    }
                }
                else
                {
                    using (SolidBrush b = new SolidBrush(Tools.MakeTrans(Global.Skin.BackColor1)))
                    {
                        e.Graphics.FillRectangle(b, e.Bounds);
                    }
                }

                string[] tab = str.Split("\t".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (tab.Length == 1)
                {
                    using (SolidBrush b = new SolidBrush(Global.Skin.TextColor))
                    {
                        e.Graphics.DrawString(tab[0], Skin.BigFont, b, e.Bounds.Left, e.Bounds.Top);
                    }
                }
                else
                {
                    int x = 0;
                    for (int i = 0; i < tab.Length; i++)
                    {
                        using (SolidBrush b = new SolidBrush(Global.Skin.TextColor))
                        {
                            e.Graphics.DrawString(tab[i], Skin.BigFont, b, e.Bounds.Left + x, e.Bounds.Top);
                        }
                        x += 200;
                    }
                }
            }
        }

        /// <summary>
        /// Tag holds the hover flag: null means not hovered. This replaces any Tag value the
        /// control held before.
        /// </summary>
        private static void rbtn_MouseLeave(object sender, EventArgs e)
        {
            (sender as Control).Tag = null;
        }

        /// <summary>
        /// Any non-null Tag counts as hovered for the paint handlers, so 0 is simply a marker.
        /// </summary>
        private static void rbtn_MouseEnter(object sender, EventArgs e)
        {
            (sender as Control).Tag = 0;
        }

        /// <summary>
        /// Circle geometry: with r = 11 and integer r/2 = 5, the circle sits at (0,3). The width-2
        /// ring is drawn before the fill, so only its outer part shows. The 5 px dot goes at (3,6),
        /// and the text at x = 17.
        /// </summary>
        private static void rbtn_Paint(object sender, PaintEventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            e.Graphics.Clear(Tools.MakeTrans(Global.Skin.BackColor1));

            int r = 11;
            if (rb.Tag != null || rb.Checked)
            {
                using (Pen p = new Pen(Brushes.Black, 2))
                {
                    e.Graphics.DrawEllipse(p, 0, 8 - r / 2, r, r);
                }
            }
            using (SolidBrush b = new SolidBrush(Global.Skin.BackColor2))
            {
                e.Graphics.FillEllipse(b, 0, 8 - r / 2, r, r);
            }

            if (rb.Checked)
            {
                e.Graphics.FillEllipse(Brushes.Black, 3, 11 - r / 2, r - 6, r - 6);
            }
            using (SolidBrush b = new SolidBrush(Global.Skin.TextColor))
            {
                e.Graphics.DrawString(rb.Text, Skin.BigFont, b, 5 + r + 1, 1);
            }
        }

        /// <summary>
        /// Localizes the text again whenever it changes.
        /// </summary>
        private static void btn_TextChanged(object sender, EventArgs e)
        {
            Button b = sender as Button;
            b.Text = Tools.GetLocalString(b.Text);
        }

        /// <summary>
        /// The button is cleared, then a rounded path from Global.RoundRect is filled with the
        /// vertical gradient. A black outline is added while hovered. The text is centered, and
        /// disabled buttons draw it in gray. Example: a 75x23 button with text 40x13 puts the text
        /// at (17.5, 4.5), since the halves of the button size use integer division.
        /// </summary>
        private static void btn_Paint(object sender, PaintEventArgs e)
        {
            Button b = sender as Button;
            Rectangle r = new Rectangle(0, 0, b.Width, b.Height);
            e.Graphics.Clear(Global.Skin.BackColor1);
            using (GraphicsPath gp = Global.RoundRect(0, 0, b.Width, b.Height, 5, 1))
            {
                using (LinearGradientBrush b2 = new LinearGradientBrush(r, Global.Skin.GBackColor1, Global.Skin.GBackColor2, LinearGradientMode.Vertical))
                {
                    e.Graphics.FillPath(b2, gp);
                }
                if (b.Tag != null)
                {
                    e.Graphics.DrawPath(Pens.Black, gp);
                }
                SizeF textSize = e.Graphics.MeasureString(b.Text, Skin.SmallFont);
                if (b.Enabled)
                {
                    using (SolidBrush b3 = new SolidBrush(Global.Skin.TextColor))
                    {
                        e.Graphics.DrawString(b.Text, Skin.SmallFont, b3, r.Width / 2 - textSize.Width / 2f, r.Height / 2 - textSize.Height / 2f);
                    }
                }
                else
                {
                    e.Graphics.DrawString(b.Text, Skin.SmallFont, Brushes.Gray, r.Width / 2 - textSize.Width / 2f, r.Height / 2 - textSize.Height / 2f);
                }
            }
        }
        #endregion
    }
}
