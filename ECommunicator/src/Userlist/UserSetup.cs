/*
 * Setup must be called with a contact before the panel is used, as the checkbox handler and Apply
 * both write to m_contact. Controls for each protocol are created once, kept across Setup calls,
 * hidden, and shown again only for protocols the host has now. Apply runs ApplyUin on every
 * visible box, which compares, checks IsUinProtoOnList, and swaps the host's contact.
 * AlwaysChanged is raised both for the checkbox and after any UIN change; OnHide asks the owner to
 * close the drop-down.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ECommunicator.PluginSDK;
using ECommunicator.Classes;
using ECommunicator.Forms;

namespace Userlist
{
	/// <summary>
	/// The contact's setup drop-down: "always on top", and the contact's UIN on each protocol.
	/// A UIN already on the list is refused; an emptied one takes the contact off that protocol.
	/// </summary>
	public class UserSetup : UserControl
	{
		public const int C_WIDTH = 175;

		public event VoidHandler AlwaysChanged;
		public event VoidHandler OnHide;
		/// <summary>
		/// A plain delegate field; when it is null no UIN is refused.
		/// </summary>
		public Bool_StringStringHandler IsUinProtoOnList;

		private UserlistPluginControl.MetaContact m_contact;
		private readonly Label m_title = new Label();
		private readonly CheckBox m_always = new CheckBox();
		private readonly Label m_info = new Label();
		private readonly Button m_ok = new Button();
		private readonly Dictionary<string, Label> m_protoLabels = new Dictionary<string, Label>();
		private readonly Dictionary<string, TextBox> m_uins = new Dictionary<string, TextBox>();
		/// <summary>
		/// Bottom of the ok button plus 4, set by each Setup call.
		/// </summary>
		private int m_h;

		public UserSetup()
		{
			Font = Skin.SmallFont;
			m_title.Font = Skin.BigFont;
			m_title.SetBounds(6, 4, C_WIDTH - 12, 18);
			m_always.Text = "always on top";
			m_always.SetBounds(6, 24, C_WIDTH - 12, 18);
			m_always.Click += delegate
			{
				// Written at once on click, not on "ok".
				m_contact.AlwaysOnTop = m_always.Checked;
				if (AlwaysChanged != null)
					AlwaysChanged();
			};
			m_ok.Text = "ok";
			m_ok.Click += delegate { Apply(); };
			Controls.AddRange(new Control[] { m_title, m_always, m_info, m_ok });
		}

		/// <summary>
		/// Content height, for the drop-down's region.
		/// </summary>
		public int H
		{
			get { return m_h; }
		}

		public void Setup(UserlistPluginControl.MetaContact pContact)
		{
			m_contact = pContact;
			m_title.Text = pContact.Display;
			m_always.Checked = pContact.AlwaysOnTop;
			m_info.Text = string.Empty;
			// Hiding everything first leaves rows of protocols the host no longer has hidden, and
			// Apply skips hidden boxes.
			foreach (Label l in m_protoLabels.Values)
				l.Visible = false;
			foreach (TextBox t in m_uins.Values)
				t.Visible = false;

			// Rows start below the title and checkbox and are 24 px apart.
			int y = 46;
			foreach (string proto in MainForm.m_guiHost.GetProtocols().Keys)
			{
				if (!m_uins.ContainsKey(proto))
				{
					Label l = new Label();
					l.Text = proto;
					TextBox t = new TextBox();
					t.KeyDown += uin_KeyDown;
					m_protoLabels.Add(proto, l);
					m_uins.Add(proto, t);
					Controls.Add(l);
					Controls.Add(t);
					SkinForm.PrzelecKontrolki(l);
					SkinForm.PrzelecKontrolki(t);
				}
				Contact c;
				// c stays null when the contact has no entry for this protocol, and the box then
				// shows empty.
				pContact.Contacts.TryGetValue(proto, out c);
				m_protoLabels[proto].SetBounds(6, y + 2, 50, 16);
				m_uins[proto].SetBounds(58, y, C_WIDTH - 64, 20);
				m_uins[proto].Text = c == null ? string.Empty : c.UIN;
				m_protoLabels[proto].Visible = m_uins[proto].Visible = true;
				y += 24;
			}
			m_info.SetBounds(6, y, C_WIDTH - 12, 16);
			m_ok.SetBounds(6, y + 18, 60, 22);
			// With two protocols y ends at 94, the button spans 112 to 134, and m_h is 138.
			m_h = m_ok.Bottom + 4;
			Size = new Size(C_WIDTH, m_h);
		}

		/// <summary>
		/// Applies every UIN; closes when none was refused.
		/// </summary>
		private void Apply()
		{
			bool refused = false;
			bool changed = false;
			foreach (KeyValuePair<string, TextBox> kv in m_uins)
			{
				if (!kv.Value.Visible)
					continue;
				// A refusal does not stop the loop, so every other box is still applied.
				int r = ApplyUin(kv.Key, kv.Value.Text.Trim());
				if (r < 0)
				{
					refused = true;
					kv.Value.SelectAll();
				}
				else if (r > 0)
					changed = true;
			}
			// AlwaysChanged also tells the owner that the contact's entries changed.
			if (changed && AlwaysChanged != null)
				AlwaysChanged();
			if (refused)
				m_info.Text = Tools.GetLocalString("already on the list");
			else if (OnHide != null)
				OnHide();
		}

		/// <summary>
		/// -1 refused, 0 unchanged, 1 changed.
		/// </summary>
		private int ApplyUin(string pProto, string pUin)
		{
			PluginHost host = MainForm.m_guiHost;
			Contact c;
			m_contact.Contacts.TryGetValue(pProto, out c);
			string old = c == null ? null : c.UIN;
			// Comparison ignores case and a missing entry counts as empty, so "ABC" against a
			// stored "abc" returns 0 and nothing changes.
			if (string.Equals(pUin, old ?? string.Empty, StringComparison.InvariantCultureIgnoreCase))
				return 0;
			// An empty UIN is never refused; it only removes.
			if (pUin.Length > 0 && IsUinProtoOnList != null && IsUinProtoOnList(pUin, pProto))
				return -1;
			// The old entry leaves the host before the new UIN is added; the same Contact object
			// is then reused.
			if (!string.IsNullOrEmpty(old))
				host.RemoveContact(c);
			if (pUin.Length == 0)
			{
				m_contact.Contacts.Remove(pProto);
				return 1;
			}
			if (c == null)
			{
				c = new Contact();
				c.Protocol = pProto;
			}
			c.Name = m_contact.Display;
			c.UIN = pUin;
			// The new UIN starts offline with no description.
			c.Status = Status.Offline;
			c.Desc = null;
			m_contact.Contacts[pProto] = c;
			host.AddContact(c);
			return 1;
		}

		private void uin_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				// Suppressing the key keeps the TextBox from handling Return and Escape itself.
				e.SuppressKeyPress = true;
				Apply();
			}
			else if (e.KeyCode == Keys.Escape && OnHide != null)
			{
				e.SuppressKeyPress = true;
				OnHide();
			}
		}

		/// <summary>
		/// Under Mono the drop-down's host disposes this from the finalizer thread at exit, where
		/// freeing the child controls' buffers throws; only the UI thread disposes it.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (IsHandleCreated && InvokeRequired)
				return;
			base.Dispose(disposing);
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			using (LinearGradientBrush lgb = new LinearGradientBrush(ClientRectangle, Global.Skin.BackColor1, Global.Skin.BackColor2, LinearGradientMode.Vertical))
				e.Graphics.FillRectangle(lgb, ClientRectangle);
		}
	}
}
