/*
 * Panel that draws the current date and time as white text bouncing inside its bounds. A WinForms
 * timer repaints the panel and moves the text by (m_sx, m_sy) on each tick. OnPaint measures the
 * string and flips the sign of a step whenever the text touches an edge.
 */
using System;
using ECommunicator.PluginSDK;
using System.Drawing;

namespace ECommunicator.MainGUI.Plugins {
    class ClockPluginGui : PluginControl {
        System.Windows.Forms.Timer m_timer;

        /// <summary>
        /// Top-left corner of the text in pixels, starting at 0,0.
        /// </summary>
        float m_x, m_y;
        float m_sx, m_sy;
        
        public override void ControlLoad(PluginSDK.PluginHost pHost, object pObject) {
            m_timer = new System.Windows.Forms.Timer();
            // Requests ticks as fast as the timer allows; the real rate is limited by the system
            // timer resolution.
            m_timer.Interval = 1;
            m_timer.Tick += new EventHandler(m_timer_Tick);
            m_timer.Start();
            this.Host = pHost;
            m_sx = m_sy = 0.5f;
        }

        void m_timer_Tick(object sender, EventArgs e) {
            Invalidate();
            m_x += m_sx;
            m_y += m_sy;
            
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
            string d = DateTime.Now.ToString();
            SizeF s = e.Graphics.MeasureString(d, SystemFonts.CaptionFont);
            int w = (int)s.Width;
            int h = (int)e.Graphics.MeasureString(d, SystemFonts.CaptionFont).Height;
            // Example: a panel 200 wide and text 80 wide; once m_x reaches 120, m_sx becomes -0.5
            // and the text moves left.
            if (m_x + w >= this.Width) {
                m_sx = -Math.Abs(m_sx);
            }
            if (m_y + h >= this.Height) {
                m_sy = -Math.Abs(m_sy);
            }
            if (m_x <= 0) {
                m_sx = Math.Abs(m_sx);
            }
            if (m_y <= 0) {
                m_sy = Math.Abs(m_sy);
            }
            e.Graphics.DrawString(d, 
                SystemFonts.CaptionFont,
                Brushes.White, m_x, m_y);
        }
    }
}
