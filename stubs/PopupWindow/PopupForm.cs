// Stand-in for PopupWindow, written for this project: a notice (new mail) that slides up in the
// screen's lower right corner, stays a few seconds and goes; a click opens its link and closes it.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace PopupWindow
{
	public class PopupForm : Form
	{
		public delegate void VoidDelegate();

		private const int C_SHOWN_TICKS = 250;
		private readonly Timer m_timer = new Timer();
		private readonly string m_url;
		private int m_ticks;

		public PopupForm(Color pBack, Color pText, string pFrom, string pFromEmail, string pSubject, string pBody, string pUrl)
		{
			m_url = pUrl;
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			ShowInTaskbar = false;
			TopMost = true;
			// A frame in the text colour around the notice.
			BackColor = pText;
			Padding = new Padding(1);
			Size = new Size(260, 100);
			Label text = new Label();
			text.Dock = DockStyle.Fill;
			text.BackColor = pBack;
			text.Padding = new Padding(8);
			text.ForeColor = pText;
			text.Text = (string.IsNullOrEmpty(pFromEmail) ? pFrom : pFrom + " <" + pFromEmail + ">") + Environment.NewLine + pSubject + Environment.NewLine + pBody;
			text.Click += delegate { Open(); };
			Controls.Add(text);
			m_timer.Interval = 20;
			m_timer.Tick += delegate { Step(); };
		}

		protected override bool ShowWithoutActivation
		{
			get { return true; }
		}

		/// <summary>
		/// Shows the notice and slides it up; call it on the window thread.
		/// </summary>
		public void Animate()
		{
			Rectangle area = Screen.PrimaryScreen.WorkingArea;
			Location = new Point(area.Right - Width - 4, area.Bottom);
			Show();
			m_timer.Start();
		}

		private void Step()
		{
			int top = Screen.PrimaryScreen.WorkingArea.Bottom - Height - 4;
			if (Top > top)
				Top = Math.Max(top, Top - 5);
			else if (++m_ticks > C_SHOWN_TICKS)
				Close();
		}

		private void Open()
		{
			try
			{
				if (!string.IsNullOrEmpty(m_url))
					Process.Start(m_url);
			}
			catch (Exception)
			{
				// No browser here: the notice still goes.
			}
			Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				m_timer.Dispose();
			base.Dispose(disposing);
		}
	}
}
