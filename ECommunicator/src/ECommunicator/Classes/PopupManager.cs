/*
 * Creates, positions and removes PopupForm windows keyed either by contact or by numeric id, and
 * refuses a second popup for the same key. A new popup goes to the left of all current ones: their
 * widths are subtracted from the working area's right edge, the popup is shown topmost without
 * taking focus, and it is appended to m_popups. Removal closes the gap by moving every later-added
 * popup right by the removed popup's width, then closes and disposes it. PopupForm calls Remove or
 * Remove2 itself when clicked.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using ECommunicator.PluginSDK;

namespace ECommunicator.Classes
{
	/// <summary>
	/// Stacks popups right to left along the bottom of the primary screen's working area; contact
	/// popups are tracked in m_contacts, numeric-id popups in m_ids, and all forms in m_popups in on-screen
	/// order.
	/// </summary>
	public sealed class PopupManager
	{
		private List<Contact> m_contacts = new List<Contact>();
		private List<PopupForm> m_popups = new List<PopupForm>();
		private List<int> m_ids = new List<int>();

		public void Add(Contact pContact, string pMsg, ContactHandler pClick, System.Drawing.Bitmap pLogo)
		{
			// Duplicate check uses ContactByContact; a second popup for the same contact throws
			// instead of stacking.
			if (!m_contacts.Exists(new ContactByContact(pContact).Match))
			{
				PopupForm pop = new PopupForm(pClick, pMsg, this, pLogo);
				pop.Tag = pContact;
				System.Drawing.Bitmap b1 = new System.Drawing.Bitmap(1, 1);
				System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b1);
				// Width is the icon, a 4-pixel gap, the measured text and 32 for the logo and
				// margins. The throwaway 1x1 bitmap only supplies a Graphics object for
				// MeasureString.
				int width = Global.Skin.PopUpIcon.Width + 4 + (int)g.MeasureString(pMsg, Skin.BigFont).Width + 32;
				int height = Global.Skin.PopUpIcon.Height + 4;

				int pos = Screen.PrimaryScreen.WorkingArea.Right - width;
				foreach (PopupForm i in m_popups)
				{
					pos -= i.Width;
				}

				g.Dispose();
				b1.Dispose();

				pop.MinimumSize = pop.MaximumSize = pop.Size = pop.ClientSize = new System.Drawing.Size(width + 4, height + 4);
				pop.Location = new System.Drawing.Point(pos, Screen.PrimaryScreen.WorkingArea.Bottom - pop.Height);

				// Shown through Win32 calls rather than Form.Show, so the popup appears and
				// becomes topmost without activating and focus stays where it was.
				Win32.ShowWindow(pop.Handle, Win32.WindowShowStyle.ShowNormalNoActivate);
				Win32.SetWindowPos(pop.Handle, Win32.HWND_TOPMOST, pop.Location.X, pop.Location.Y, pop.Width, pop.Height, Win32.SWP_NOACTIVATE);

				m_contacts.Add(pContact);
				m_popups.Add(pop);
			}
			else
				throw new Exception("dwa razy ten sam popup?");
		}

		/// <summary>
		/// Whether the contact has a popup shown.
		/// </summary>
		internal bool Contains(Contact pContact)
		{
			return m_contacts.Exists(new ContactByContact(pContact).Match);
		}

		/// <summary>
		/// Whether the conference window of this id has a popup shown.
		/// </summary>
		internal bool Contains(int pId)
		{
			return m_ids.Contains(pId);
		}

		public void Remove(Contact pContact)
		{
			// Presence is tested by UIN and Protocol, while the form itself is found through
			// Contact.Match on each Contact Tag; the type check skips int-tagged popups.
			if (m_contacts.Exists(new ContactByUinPlugin(pContact.UIN, pContact.Protocol).Match))
			{
				PopupForm frm = null;
				int x = -1;
				for (int i = 0; i < m_popups.Count; i++)
				{
					if (m_popups[i].Tag.GetType() == typeof(Contact))
					{
						Contact con = m_popups[i].Tag as Contact;
						if (con.Match(pContact))
						{
							frm = m_popups[i];
							x = i;
							break;
						}
					}
				}

				int width = frm.ClientSize.Width;
				// Later entries sit further left, so each moves right by the removed width. For
				// example, with popups 150, 120 and 100 wide added in that order, removing the 120
				// one moves the 100 one right by 120.
				for (int i = x + 1; i < m_popups.Count; i++)
				{
					m_popups[i].Left += width;
				}

				// Drops every list entry with that UIN and Protocol, not just one.
				m_contacts.RemoveAll(new ContactByUinPlugin(pContact.UIN, pContact.Protocol).Match);
				m_popups.Remove(frm);
				frm.Close();
				frm.Dispose();
				frm = null;
			}
		}

		internal void Remove2(int pId)
		{
			// An unknown id is ignored here, whereas Add2 throws on a known one.
			if (m_ids.Contains(pId))
			{
				PopupForm frm = null;
				int x = -1;
				for (int i = 0; i < m_popups.Count; i++)
				{
					if (m_popups[i].Tag.GetType() == typeof(int))
					{
						int id = (int)m_popups[i].Tag;
						if (id == pId)
						{
							frm = m_popups[i];
							x = i;
							break;
						}
					}
				}

				int width = frm.ClientSize.Width;
				for (int i = x + 1; i < m_popups.Count; i++)
				{
					m_popups[i].Left += width;
				}

				m_ids.Remove(pId);
				m_popups.Remove(frm);
				frm.Close();
				frm.Dispose();
				frm = null;
			}
		}

		internal void Add2(int pId, string pMsg, IntHandler pClick, System.Drawing.Bitmap pLogo)
		{
			if (!m_ids.Contains(pId))
			{
				PopupForm pop = new PopupForm(pClick, pMsg, this, pLogo);
				pop.Tag = pId;
				System.Drawing.Bitmap b1 = new System.Drawing.Bitmap(1, 1);
				System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b1);
				int width = Global.Skin.PopUpIcon.Width + 4 + (int)g.MeasureString(pMsg, Skin.BigFont).Width + 32;
				int height = Global.Skin.PopUpIcon.Height + 4;

				// For example, a working area right edge of 1280, a new width of 150 and existing
				// popups 160 and 120 wide give pos = 1280 - 150 - 160 - 120 = 850, directly left
				// of them.
				int pos = Screen.PrimaryScreen.WorkingArea.Right - width;
				foreach (PopupForm i in m_popups)
				{
					pos -= i.Width;
				}

				g.Dispose();
				b1.Dispose();

				// The size equals the computed width and height with no extra margin.
				pop.MinimumSize = pop.MaximumSize = pop.ClientSize = pop.Size = new System.Drawing.Size(width, height);
				pop.Location = new System.Drawing.Point(pos, Screen.PrimaryScreen.WorkingArea.Bottom - pop.Size.Height);

				Win32.ShowWindow(pop.Handle, Win32.WindowShowStyle.ShowNormalNoActivate);
				Win32.SetWindowPos(pop.Handle, Win32.HWND_TOPMOST, pop.Location.X, pop.Location.Y, pop.Width, pop.Height, Win32.SWP_NOACTIVATE);

				m_ids.Add(pId);
				m_popups.Add(pop);
			}
			else
				throw new Exception("dwa razy ten sam multi popup?");
		}
	}
}
