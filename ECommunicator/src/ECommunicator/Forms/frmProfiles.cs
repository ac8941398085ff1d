/*
 * Lets the user pick an existing profile, which is a .db file in the storage folder, and open it
 * with its password, or create a new one. The constructor reads the files once into m_paths,
 * sorted case-insensitively, and fills the list box in the same order, so a list index is also an
 * index into m_paths. Open and CreateProfile both end in Accept. Accept sets ProfileName and
 * ProfilePass, writes them to the registry and closes the dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using ECommunicator.Classes;
using ECommunicator.PluginSDK;

namespace ECommunicator.Forms
{
	/// <summary>
	/// The profile chooser: the profiles are the .db files in the storage folder. The chosen one
	/// opens only with its password; "new profile" creates one through frmFirstTime. ProfileName
	/// is the .db path, as MainForm takes it; the choice is kept in the registry for the next
	/// start.
	/// </summary>
	public class frmProfiles : SkinForm
	{
		private readonly ListBox m_list = new ListBox();
		private readonly TextBox m_pass = new TextBox();
		private readonly Label m_info = new Label();
		private readonly List<string> m_paths = new List<string>();
		private string m_profileName;
		private string m_profilePass;

		public frmProfiles()
		{
			m_skipClose = false;
			m_canResize = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = Tools.GetLocalString("profiles");
			AddButton(delegate { DialogResult = DialogResult.Cancel; }, string.Empty, @"common\close.png", true, false);

			// A missing storage folder gives an empty list rather than an exception.
			if (Directory.Exists(Tools.GetStoragePath()))
				m_paths.AddRange(Directory.GetFiles(Tools.GetStoragePath(), "*.db"));
			m_paths.Sort(StringComparer.InvariantCultureIgnoreCase);

			int x = Global.Skin.Margin.Left + Global.Skin.AvaX;
			int y = Global.Skin.Margin.Top + 40;
			m_list.SetBounds(x, y, 260, 120);
			m_list.IntegralHeight = false;
			foreach (string path in m_paths)
				m_list.Items.Add(Path.GetFileNameWithoutExtension(path));
			// Double-clicking a profile moves the cursor to the password box instead of opening
			// the profile.
			m_list.DoubleClick += delegate { m_pass.Focus(); };
			Label l = new Label();
			l.Text = "password";
			l.SetBounds(x, m_list.Bottom + 8, 110, 18);
			m_pass.UseSystemPasswordChar = true;
			m_pass.SetBounds(x + 110, m_list.Bottom + 8, 150, 20);
			m_info.SetBounds(x, m_pass.Bottom + 4, 260, 16);
			Button ok = new Button();
			ok.Text = "ok";
			ok.SetBounds(x, m_info.Bottom + 4, 90, 24);
			ok.Click += delegate { Open(); };
			Button create = new Button();
			create.Text = "new profile";
			create.SetBounds(x + 96, ok.Top, 110, 24);
			create.Click += delegate { CreateProfile(); };
			Controls.AddRange(new Control[] { m_list, l, m_pass, m_info, ok, create });
			AcceptButton = ok;
			ClientSize = new Size(x + 260 + Global.Skin.Margin.Right + Global.Skin.AvaX, ok.Bottom + Global.Skin.Margin.Bottom + 8);

			// The last profile used is chosen first.
			string last;
			using (RegistryKey key = Tools.UserAppDataRegistry)
				last = key.GetValue("profile") as string;
			// FindIndex gives -1 when no path is stored or the stored path is no longer among the
			// files; Math.Max then selects the first profile. The Items.Count check avoids setting
			// index 0 on an empty list, which would throw.
			int i = m_paths.FindIndex(delegate(string p) { return string.Equals(p, last, StringComparison.InvariantCultureIgnoreCase); });
			if (m_list.Items.Count > 0)
				m_list.SelectedIndex = Math.Max(0, i);
			// Focus starts in the password box, so a returning user can type the password and
			// press Enter.
			ActiveControl = m_pass;
		}

		/// <summary>
		/// The number of .db files found when the form was built; creating a profile later does not
		/// change it.
		/// </summary>
		public int ProfilesCount
		{
			get { return m_paths.Count; }
		}

		public string ProfileName
		{
			get { return m_profileName; }
		}

		public string ProfilePass
		{
			get { return m_profilePass; }
		}

		private void Open()
		{
			if (m_list.SelectedIndex < 0)
				return;
			string path = m_paths[m_list.SelectedIndex];
			// A wrong password keeps the dialog open, shows a message and selects the typed text
			// so it can be retyped.
			if (!Storage.TryToOpen(path, m_pass.Text))
			{
				m_info.Text = Tools.GetLocalString("wrong password");
				m_pass.SelectAll();
				m_pass.Focus();
				return;
			}
			Accept(path, m_pass.Text);
		}

		private void CreateProfile()
		{
			// A newly created profile is accepted at once, without returning to the list. Its
			// properties are read before the using block disposes the dialog.
			using (frmFirstTime ft = new frmFirstTime())
				if (ft.ShowDialog(this) == DialogResult.OK)
					Accept(ft.ProfileName, ft.ProfilePass);
		}

		private void Accept(string pPath, string pPass)
		{
			m_profileName = pPath;
			m_profilePass = pPass;
			using (RegistryKey key = Tools.UserAppDataRegistry)
			{
				// The "profile" value is what the constructor reads to preselect the last profile
				// at the next start.
				key.SetValue("profile", pPath);
				key.SetValue("password", pPass);
			}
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
