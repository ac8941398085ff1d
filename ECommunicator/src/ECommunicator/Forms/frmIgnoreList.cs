/*
 * Lists the ignored contacts from MainForm.GetIgnored and lets one be removed through
 * MainForm.RemoveIgnore. The close button hides the window instead of closing it. The list is
 * rebuilt whenever the window becomes visible and after each removal, so it matches the current
 * ignore list.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ECommunicator.Classes;
using ECommunicator.Controls;
using ECommunicator.PluginSDK;

namespace ECommunicator.Forms
{
	/// <summary>
	/// The ignored contacts, read again each time the window shows; "remove" takes the chosen one
	/// off the ignore list.
	/// </summary>
	public class frmIgnoreList : SkinForm
	{
		private readonly MainForm m_mainForm;
		private readonly PageListbox m_list = new PageListbox();

		public frmIgnoreList(MainForm pMainForm)
		{
			m_mainForm = pMainForm;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(460, 300);
			Text = Tools.GetLocalString("ignore list");
			AddButton(HideAll, string.Empty, @"common\close.png", true, false);

			int left = Global.Skin.Margin.Left + Global.Skin.AvaX;
			int top = Global.Skin.Margin.Top + 40;
			Button remove = new Button();
			remove.Text = "remove";
			remove.SetBounds(left, Height - Global.Skin.Margin.Bottom - 32, 90, 24);
			remove.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			remove.Click += delegate { RemoveSelected(); };
			// The list fills the space from the top margin down to 6 pixels above the remove
			// button.
			m_list.SetBounds(left, top, Width - 2 * left, remove.Top - top - 6);
			m_list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			Controls.Add(m_list);
			Controls.Add(remove);
		}

		private void Fill()
		{
			m_list.StartUpdate();
			m_list.ClearItems();
			foreach (Contact c in m_mainForm.GetIgnored())
				m_list.AddItem(Tools.GetString("{0}\t{1} ({2})", string.IsNullOrEmpty(c.Name) ? c.UIN : c.Name, c.UIN, c.Protocol), c);
			m_list.StopUpdate();
		}

		private void RemoveSelected()
		{
			// With nothing selected, SelectedTag gives no Contact and the click does nothing.
			Contact c = m_list.SelectedTag as Contact;
			if (c != null)
			{
				m_mainForm.RemoveIgnore(c.UIN, c.Protocol);
				Fill();
			}
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			// Hiding the window leaves the list as it is; only showing it reloads the list.
			if (Visible)
				Fill();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			DrawBackground(e.Graphics);
			DrawButtons(e.Graphics);
			DrawText(e.Graphics);
			base.OnPaint(e);
		}
	}
}
