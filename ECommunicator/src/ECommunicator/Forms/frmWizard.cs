/*
 * Builds one row per protocol whose ShowInWizard is true and whose LoadAccountAndPassword does not
 * throw, with the account and password boxes pre-filled from the saved values. The constructor
 * lays every control out by hand in fixed columns and sizes the window to fit. m_rows links the
 * constructor to Finish, which writes each row back through its protocol and sets FIRST_RUN before
 * ending the dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ECommunicator.Classes;
using ECommunicator.PluginSDK;

namespace ECommunicator.Forms
{
	/// <summary>
	/// The first-run wizard: an account and a password for each protocol that shows in it.
	/// "Finish" saves them and marks the first run done; closing it asks again next start.
	/// </summary>
	public class frmWizard : SkinForm
	{
		/// <summary>
		/// Index 0 is the account box and index 1 the password box; only protocols that got a row
		/// are saved by Finish.
		/// </summary>
		private readonly Dictionary<IPluginProtocol, TextBox[]> m_rows = new Dictionary<IPluginProtocol, TextBox[]>();

		public frmWizard()
		{
			// frmWait.ForceClose clears this same flag before Close, so clearing it here lets a
			// set DialogResult end this dialog.
			m_skipClose = false;
			m_canResize = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = Tools.GetLocalString("wizard");
			// Cancel leaves FIRST_RUN unset and saves nothing.
			AddButton(delegate { DialogResult = DialogResult.Cancel; }, string.Empty, @"common\close.png", true, false);

			// The columns are protocol at x (96 wide), account at x + 100 and password at x + 236
			// (130 wide each), so the right edge is x + 366.
			int x = Global.Skin.Margin.Left + Global.Skin.AvaX;
			int y = Global.Skin.Margin.Top + 40;
			AddLabel("protocol", x, y, 96);
			AddLabel("account", x + 100, y, 130);
			AddLabel("password", x + 236, y, 130);
			y += 22;
			foreach (IPluginProtocol proto in MainForm.m_guiHost.GetProtocols().Values)
			{
				if (!proto.ShowInWizard())
					continue;
				string account, password;
				try
				{
					proto.LoadAccountAndPassword(out account, out password);
				}
				catch (Exception)
				{
					// A protocol that keeps no account (LAN chat) has nothing to ask.
					continue;
				}
				TextBox a = new TextBox();
				a.Text = account;
				a.SetBounds(x + 100, y, 130, 20);
				TextBox p = new TextBox();
				p.Text = password;
				p.UseSystemPasswordChar = true;
				p.SetBounds(x + 236, y, 130, 20);
				AddLabel(proto.GetName(), x, y + 2, 96);
				Controls.Add(a);
				Controls.Add(p);
				m_rows.Add(proto, new TextBox[] { a, p });
				y += 26;
			}
			Button finish = new Button();
			finish.Text = "finish";
			finish.SetBounds(x, y + 6, 90, 24);
			finish.Click += delegate { Finish(); };
			Controls.Add(finish);
			AcceptButton = finish;
			// The height follows finish.Bottom, so it grows 26 px for each row added.
			ClientSize = new Size(x + 366 + Global.Skin.Margin.Right + Global.Skin.AvaX, finish.Bottom + Global.Skin.Margin.Bottom + 8);
		}

		private void AddLabel(string pText, int pX, int pY, int pWidth)
		{
			Label l = new Label();
			l.Text = pText;
			l.SetBounds(pX, pY, pWidth, 18);
			Controls.Add(l);
		}

		private void Finish()
		{
			foreach (KeyValuePair<IPluginProtocol, TextBox[]> row in m_rows)
				row.Key.SaveAccountAndPassword(row.Value[0].Text.Trim(), row.Value[1].Text);
			Program.mf.Storage.SetValue(Consts.FIRST_RUN, true);
			DialogResult = DialogResult.OK;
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
