/*
 * Lists the available skins, builds the chosen one and makes it the global skin. m_paths and the
 * list box are filled in step, with index 0 being the built-in skin whose path is empty, so the
 * selected index picks the path. Apply loads the skin and stops with a message if loading fails.
 * Otherwise it swaps Global.Skin, stores the path in the registry and refreshes every open form.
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
	/// The skin chooser: the built-in skin and the .xml skins under the program's skins folder.
	/// The chosen one is kept in the registry value "skin" (empty for the built-in one) and
	/// applied to every open window at once.
	/// </summary>
	public class frmSkinChoose : SkinForm
	{
		private readonly ListBox m_list = new ListBox();
		private readonly List<string> m_paths = new List<string>();
		private readonly Label m_info = new Label();

		public frmSkinChoose()
		{
			m_skipClose = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(320, 300);
			Text = Tools.GetLocalString("skin");
			AddButton(CloseAll, string.Empty, @"common\close.png", true, false);

			// The empty path marks the built-in entry; both Apply and the registry value use it.
			m_paths.Add(string.Empty);
			m_list.Items.Add(Tools.GetLocalString("built-in skin"));
			string folder = Path.Combine(Tools.GetExePath(), "skins");
			if (Directory.Exists(folder))
				foreach (string path in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories))
				{
					m_paths.Add(path);
					// The shown name is the path relative to the skins folder, without ".xml": the
					// +1 drops the separator, and the 5 accounts for that separator plus the
					// 4-character extension. For a 12-character folder C:\app\skins and the
					// 26-character path C:\app\skins\blue\main.xml, Substring(13, 9) gives
					// blue\main.
					m_list.Items.Add(path.Substring(folder.Length + 1, path.Length - folder.Length - 5));
				}

			int left = Global.Skin.Margin.Left + Global.Skin.AvaX;
			int top = Global.Skin.Margin.Top + 40;
			Button apply = new Button();
			apply.Text = "apply";
			apply.SetBounds(left, Height - Global.Skin.Margin.Bottom - 32, 90, 24);
			apply.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			apply.Click += delegate { Apply(); };
			m_info.SetBounds(apply.Right + 6, apply.Top + 4, Width - apply.Right - 6 - left, 18);
			m_info.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			m_list.SetBounds(left, top, Width - 2 * left, apply.Top - top - 6);
			m_list.IntegralHeight = false;
			m_list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			m_list.DoubleClick += delegate { Apply(); };
			Controls.AddRange(new Control[] { m_list, apply, m_info });

			string current;
			using (RegistryKey key = Tools.UserAppDataRegistry)
				current = key.GetValue("skin") as string ?? string.Empty;
			// A missing value reads as empty and selects the built-in entry. A stored path that is
			// no longer found gives -1, which Math.Max also turns into 0.
			m_list.SelectedIndex = Math.Max(0, m_paths.FindIndex(delegate(string p) { return string.Equals(p, current, StringComparison.InvariantCultureIgnoreCase); }));
		}

		private void Apply()
		{
			if (m_list.SelectedIndex < 0)
				return;
			string path = m_paths[m_list.SelectedIndex];
			// The (Stream)null cast selects the Stream constructor for the built-in entry; any
			// other entry is loaded from its file.
			Skin skin = path.Length == 0 ? new Skin((Stream)null) : new Skin(path);
			if (!skin.Loaded)
			{
				m_info.Text = Tools.GetLocalString("skin not loaded");
				return;
			}
			// The old skin is not disposed: the windows' buttons still hold its bitmaps.
			skin.ProfileName = Global.Skin.ProfileName;
			Global.Skin = skin;
			using (RegistryKey key = Tools.UserAppDataRegistry)
				key.SetValue("skin", path);
			m_info.Text = string.Empty;
			foreach (Form f in Global.Forms.ToArray())
			{
				// Disposed forms that are still in the list are skipped.
				if (f.IsDisposed)
					continue;
				// Tab chats also restyle their chat content. Every SkinForm then redraws its
				// frame, and Invalidate(true) repaints the child controls as well.
				if (f is frmTabChat)
					(f as frmTabChat).ApplySkin(skin);
				if (f is SkinForm)
					(f as SkinForm).UpdateWindowSkin();
				f.Invalidate(true);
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
