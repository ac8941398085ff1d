/*
 * Collects a new profile's name and password, checks them in order and, once all checks pass,
 * creates the profile through Global.CreateNewProfile and closes with DialogResult.OK. The
 * constructor lays out three labelled rows with AddRow, which moves a shared y down by 26 pixels
 * each time, then places the status label and the create button below them. ProfileName and
 * ProfilePass stay null until Create succeeds, so callers should read them only after an OK
 * result.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using ECommunicator.Classes;
using ECommunicator.PluginSDK;

namespace ECommunicator.Forms
{
	/// <summary>
	/// Creates a new profile: its name and its password, typed twice. ProfileName is the new
	/// profile's .db path, as MainForm takes it.
	/// </summary>
	public class frmFirstTime : SkinForm
	{
		private readonly TextBox m_name = new TextBox();
		private readonly TextBox m_pass = new TextBox();
		private readonly TextBox m_pass2 = new TextBox();
		private readonly Label m_info = new Label();
		private string m_profileName;
		private string m_profilePass;

		public frmFirstTime()
		{
			m_skipClose = false;
			m_canResize = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = Tools.GetLocalString("new profile");
			// The close button only sets DialogResult.Cancel, which ends a modal ShowDialog and
			// leaves ProfileName null.
			AddButton(delegate { DialogResult = DialogResult.Cancel; }, string.Empty, @"common\close.png", true, false);

			int x = Global.Skin.Margin.Left + Global.Skin.AvaX;
			int y = Global.Skin.Margin.Top + 40;
			// The two password boxes mask their input; the name box does not.
			m_pass.UseSystemPasswordChar = m_pass2.UseSystemPasswordChar = true;
			AddRow("profile name", m_name, x, ref y);
			AddRow("password", m_pass, x, ref y);
			AddRow("repeat password", m_pass2, x, ref y);
			// The 260-pixel width matches a row: a 120-pixel label plus a 140-pixel box.
			m_info.SetBounds(x, y, 260, 16);
			Button create = new Button();
			create.Text = "create";
			create.SetBounds(x, y + 20, 90, 24);
			create.Click += delegate { Create(); };
			Controls.Add(m_info);
			Controls.Add(create);
			// Pressing Enter anywhere in the form runs Create.
			AcceptButton = create;
			ClientSize = new Size(x + 260 + Global.Skin.Margin.Right + Global.Skin.AvaX, create.Bottom + Global.Skin.Margin.Bottom + 8);
		}

		private void AddRow(string pCaption, TextBox pBox, int pX, ref int pY)
		{
			Label l = new Label();
			l.Text = pCaption;
			l.SetBounds(pX, pY, 120, 18);
			pBox.SetBounds(pX + 120, pY, 140, 20);
			Controls.Add(l);
			Controls.Add(pBox);
			pY += 26;
		}

		public string ProfileName
		{
			get { return m_profileName; }
		}

		public string ProfilePass
		{
			get { return m_profilePass; }
		}

		private void Create()
		{
			string name = m_name.Text.Trim();
			// The name is trimmed but the password is not. The name becomes a file name, so
			// characters that Path.GetInvalidFileNameChars rejects are refused just like an empty
			// name. The checks run in this order, and only the first one that fails is reported.
			if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
				m_info.Text = Tools.GetLocalString("type a profile name");
			else if (m_pass.Text.Length == 0)
				m_info.Text = Tools.GetLocalString("type a password");
			else if (m_pass.Text != m_pass2.Text)
				m_info.Text = Tools.GetLocalString("passwords differ");
			else if (File.Exists(Path.Combine(Tools.GetStoragePath(), name + ".db")))
				m_info.Text = Tools.GetLocalString("profile exists");
			else
			{
				// The profile is created only after every check passes; ProfileName takes the path
				// that CreateNewProfile returns.
				m_profileName = Global.CreateNewProfile(name, m_pass.Text);
				m_profilePass = m_pass.Text;
				// The password is written to the registry value "password" under the user's app
				// data key.
				using (RegistryKey key = Tools.UserAppDataRegistry)
					key.SetValue("password", m_profilePass);
				DialogResult = DialogResult.OK;
			}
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
