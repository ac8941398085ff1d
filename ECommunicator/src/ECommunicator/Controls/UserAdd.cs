using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ECommunicator.Classes;
using ECommunicator.Forms;
using ECommunicator.PluginSDK;

namespace ECommunicator.Controls
{
	/// <summary>
	/// Adds a contact (a UIN on a protocol) to the main window's list under the name typed here.
	/// Setup fills it in; it starts hidden and hides itself when done.
	/// </summary>
	public class UserAdd : UserControl
	{
		private readonly Label m_title = new Label();
		private readonly Label m_uinLabel = new Label();
		private readonly Label m_nameLabel = new Label();
		private readonly TextBox m_name = new TextBox();
		private readonly Label m_info = new Label();
		private readonly Button m_add = new Button();
		private readonly Button m_cancel = new Button();
		private string m_uin;
		private string m_proto;
		private MainForm m_mainForm;

		public UserAdd()
		{
			Visible = false;
			m_title.SetBounds(8, 8, 230, 18);
			m_uinLabel.SetBounds(8, 30, 230, 18);
			m_nameLabel.SetBounds(8, 56, 230, 16);
			m_name.SetBounds(8, 74, 200, 20);
			m_name.KeyDown += m_name_KeyDown;
			m_info.SetBounds(8, 98, 230, 16);
			m_add.SetBounds(8, 118, 80, 22);
			m_add.Click += delegate { AddContact(); };
			m_cancel.SetBounds(94, 118, 80, 22);
			m_cancel.Click += delegate { Visible = false; };
			Controls.AddRange(new Control[] { m_title, m_uinLabel, m_nameLabel, m_name, m_info, m_add, m_cancel });
		}

		public void Setup(string pUin, string pProto, MainForm pMainForm, string pName)
		{
			m_uin = pUin.Trim();
			m_proto = pProto;
			m_mainForm = pMainForm;
			m_title.Text = Tools.GetLocalString("add contact");
			m_uinLabel.Text = Tools.GetString("{0} ({1})", m_uin, m_proto);
			m_nameLabel.Text = Tools.GetLocalString("name");
			m_add.Text = Tools.GetLocalString("add");
			m_cancel.Text = Tools.GetLocalString("cancel");
			m_name.Text = string.IsNullOrEmpty(pName) || pName.Trim().Length == 0 ? m_uin : pName.Trim();
			m_info.Text = string.Empty;
		}

		private void AddContact()
		{
			if (m_mainForm.HasContact(m_uin, m_proto))
			{
				m_info.Text = Tools.GetLocalString("already on the list");
				return;
			}
			string name = m_name.Text.Trim();
			Contact c = new Contact();
			c.Name = name.Length > 0 ? name : m_uin;
			c.UIN = m_uin;
			c.Protocol = m_proto;
			m_mainForm.PluginHost.AddContact(c);
			Visible = false;
		}

		private void m_name_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				e.SuppressKeyPress = true;
				AddContact();
			}
			else if (e.KeyCode == Keys.Escape)
			{
				e.SuppressKeyPress = true;
				Visible = false;
			}
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			using (LinearGradientBrush lgb = new LinearGradientBrush(ClientRectangle, Global.Skin.BackColor1, Global.Skin.BackColor2, LinearGradientMode.Vertical))
				e.Graphics.FillRectangle(lgb, ClientRectangle);
		}
	}
}
