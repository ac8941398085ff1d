// Stand-in for the PopupWindow library, written for this project: a new-mail notice that rises
// from the bottom right corner of the screen, shows the sender, subject and content in the
// skin's colours, and closes itself after a while or on a click.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PopupWindow
{
	public class PopupForm : Form
	{
		public delegate void VoidDelegate();

		private readonly Timer m_timer = new Timer();
		private int m_shown;

		/// <summary>
		/// Only stores what it shows: the window itself is made by Animate, on the UI thread.
		/// </summary>
		public PopupForm(Color pBack, Color pText, string pFrom, string pFromEmail, string pSubject, string pContent, string pUrl)
		{
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			ShowInTaskbar = false;
			TopMost = true;
			BackColor = pBack;
			ForeColor = pText;
			Size = new Size(220, 100);
			Text = pSubject;
			Label l = new Label();
			l.Dock = DockStyle.Fill;
			l.Text = pFrom + (string.IsNullOrEmpty(pFromEmail) ? "" : " <" + pFromEmail + ">") + "\n" + pSubject + "\n\n" + pContent;
			l.Click += delegate { Close(); };
			Controls.Add(l);
			m_timer.Interval = 20;
			m_timer.Tick += delegate { Step(); };
		}

		/// <summary>
		/// Shows the notice and slides it up; it closes itself about ten seconds later.
		/// </summary>
		public void Animate()
		{
			Rectangle area = Screen.PrimaryScreen.WorkingArea;
			Location = new Point(area.Right - Width, area.Bottom);
			Show();
			m_timer.Start();
		}

		private void Step()
		{
			m_shown++;
			if (Top > Screen.PrimaryScreen.WorkingArea.Bottom - Height)
				Top -= 5;
			else if (m_shown * m_timer.Interval > 10000)
				Close();
		}

		protected override void Dispose(bool pDisposing)
		{
			if (pDisposing)
				m_timer.Dispose();
			base.Dispose(pDisposing);
		}
	}
}
