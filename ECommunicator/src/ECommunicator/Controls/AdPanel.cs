/*
 * A panel that draws one image at its top-left corner, or the skin's first background colour when
 * it has no image, and opens its link in a new window on a left click. Set may be called from
 * another thread, because it moves the repaint onto the control's thread.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using ElroTor.CrashLog;
using ECommunicator.Classes;
using static ECommunicator.Controls.MainGUI;
using ECommunicator.PluginSDK;

namespace ECommunicator.Controls
{
	//-------------------------------------------------------------------------
	internal class AdPanel : Panel
	{
		//---------------------------------------------------------------------
		public AdPanel()
		{
			SetStyle(ControlStyles.UserPaint |
				ControlStyles.ResizeRedraw |
				ControlStyles.AllPaintingInWmPaint |
				ControlStyles.OptimizedDoubleBuffer, true);
			UpdateStyles();
		}

		//---------------------------------------------------------------------
		protected override void OnPaint(PaintEventArgs e)
		{
			// OnPaintBackground does nothing and all painting happens here. If drawing the image
			// throws, the panel falls back to the plain colour.
			try
			{
				if (m_image != null)
				{
					e.Graphics.DrawImageUnscaled(m_image, 0, 0);
				}
				else
				{
					if (Global.Skin != null)
					{
						e.Graphics.Clear(Global.Skin.BackColor1);
					}
				}
			}
			catch
			{
				e.Graphics.Clear(Global.Skin.BackColor1);
			}
		}

		//---------------------------------------------------------------------
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}

		//---------------------------------------------------------------------
		private Image m_image;
		private string m_url = string.Empty;

		//---------------------------------------------------------------------
		internal void Set(Image pImage, string pUrl)
		{
			m_image = pImage;
			m_url = pUrl;

			// The hand cursor needs both an image and a link.
			if (m_image != null && !string.IsNullOrEmpty(m_url))
			{
				Cursor = Cursors.Hand;
			}

			// Before the control is created there is nothing to repaint, and its first paint will
			// use the new image anyway.
			if (Created)
			{
				if (InvokeRequired)
				{
					BeginInvoke((VoidHandler)Invalidate);
				}
				else
				{
					Invalidate();
				}
			}
		}

		//---------------------------------------------------------------------
		protected override void OnMouseClick(MouseEventArgs e)
		{
			if (!String.IsNullOrEmpty(m_url))
			{
				if (e.Button == MouseButtons.Left)
				{
					SToolkit.Misc.OpenLinkNewWindow(this, m_url);
				}
			}
		}
	}
}
