/*
 * Borderless notification window, kept out of the taskbar, that paints an icon, a one-line message
 * and a 16x16 logo over a vertical gradient. PopupManager builds it with one of two constructors,
 * then sizes and places it, and stores either the Contact or the int id in Tag. A left click
 * passes that Tag to the matching handler and then asks the manager to remove the popup, which
 * closes and disposes it. Hovering flips the gradient direction.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using ECommunicator.PluginSDK;

namespace ECommunicator.Classes
{
	public sealed class PopupForm : Form
	{
		private ContactHandler OnClicked;
		private IntHandler OnIdClicked;
		private string Message;
		private PopupManager Manager;
		private System.Drawing.Bitmap Logo;
		/// <summary>
		/// Sets the gradient direction. False, the initial state and the state while hovered, runs
		/// GBackColor2 to GBackColor1; true, after the mouse leaves, runs the reverse.
		/// </summary>
		private bool Switch;

		public PopupForm()
		{
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			WindowState = FormWindowState.Normal;
			ShowInTaskbar = false;
			Text = null;
			Cursor = Cursors.Hand;

			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			UpdateStyles();

			// Clips the window to a rounded rectangle with 5-pixel corners, using the form's size
			// at this point.
			Region = System.Drawing.Region.FromHrgn(Win32.CreateRoundRectRgn(0, 0, Width, Height, 5, 5));
		}

		public PopupForm(ContactHandler pClick, string pMsg, PopupManager pManager, System.Drawing.Bitmap pLogo)
			: this()
		{
			OnClicked = pClick;
			Message = pMsg;
			Manager = pManager;
			// This scaled copy is owned by the form and disposed in Dispose; the caller keeps its
			// own bitmap.
			Logo = new System.Drawing.Bitmap(pLogo, 16, 16);
		}

		public PopupForm(IntHandler pClick, string pMsg, PopupManager pManager, System.Drawing.Bitmap pLogo) : this()
		{
			OnIdClicked = pClick;
			Message = pMsg;
			Manager = pManager;
			Logo = new System.Drawing.Bitmap(pLogo, 16, 16);
		}

		/// <summary>
		/// Left empty so the background is never erased separately; OnPaint fills the whole clip
		/// area, which avoids flicker.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && Logo != null)
				Logo.Dispose();
			base.Dispose(disposing);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			System.Drawing.Drawing2D.LinearGradientBrush front;
			if (Switch)
                front = new System.Drawing.Drawing2D.LinearGradientBrush(e.ClipRectangle, Global.Skin.GBackColor1, Global.Skin.GBackColor2, System.Drawing.Drawing2D.LinearGradientMode.Vertical);
			else
                front = new System.Drawing.Drawing2D.LinearGradientBrush(e.ClipRectangle, Global.Skin.GBackColor2, Global.Skin.GBackColor1, System.Drawing.Drawing2D.LinearGradientMode.Vertical);
			// Half the text height. Icon, text and logo all place their top at the client centre
			// minus this value; for example, client height 24 and text height 14 give 12 - 7 = 5.
			int height = (int)e.Graphics.MeasureString(Message, Skin.BigFont).Height / 2;
			e.Graphics.FillRectangle(front, e.ClipRectangle);
			e.Graphics.DrawImageUnscaled(Global.Skin.PopUpIcon, 4, ClientSize.Height / 2 - height);
			Tools.DrawText(e.Graphics, Message, Skin.BigFont, Global.Skin.PopUpIcon.Width + 8, ClientSize.Height / 2 - height, false, ClientSize.Width, Global.Skin.TextColor, Global.Skin);
			e.Graphics.DrawImageUnscaled(Logo, ClientSize.Width - 22, ClientSize.Height / 2 - height);
			front.Dispose();
			front = null;
		}

		protected override void OnMouseClick(MouseEventArgs e)
		{
			base.OnMouseClick(e);
			if (e.Button == MouseButtons.Left)
			{
				if (OnClicked != null)
				{
					// The handler runs before removal because Remove closes and disposes this
					// form. Tag must be a Contact here and an int in the branch below.
					OnClicked((Contact)Tag);
					Manager.Remove((Contact)Tag);
				}
				if (OnIdClicked != null)
				{
					OnIdClicked((int)Tag);
					Manager.Remove2((int)Tag);
				}
			}
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			base.OnMouseEnter(e);
			Switch = false;
			Invalidate();
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			Switch = true;
			Invalidate();
		}
	}
}
