/*
 * Shows one person's message history across several contact entries. The constructor places a day
 * list on the left and a browser-based ChatBox on the right. FillDays then scans every stored
 * history row and lists the distinct dates that belong to any of the contacts, newest first,
 * tagging each item with its DateTime. Clicks on a day are ignored until the browser reports its
 * first DocumentComplete. After that, the click handler gathers that day's rows for every contact,
 * merges them by time and renders them as one HTML block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using IfacesEnumsStructsClasses;
using ECommunicator.Classes;
using ECommunicator.Controls;
using ECommunicator.PluginSDK;

namespace ECommunicator.Forms
{
	/// <summary>
	/// The history of some contacts (one person on several protocols): the days with messages,
	/// newest first; clicking a day shows that day's messages with all of them, in order. Days
	/// are those of the stored UTC times, as in frmHistorySearch.
	/// </summary>
	public class frmHistory : SkinForm
	{
		private readonly MainForm m_mainForm;
		private readonly List<Contact> m_contacts;
		private readonly PageListbox m_days = new PageListbox();
		private readonly ChatBox m_chat = new ChatBox();
		private bool m_ready;

		public frmHistory(MainForm pMainForm, List<Contact> pContacts)
		{
			m_mainForm = pMainForm;
			m_contacts = pContacts;
			m_skipClose = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(546, 408);
			// The title uses the first contact's name, so pContacts must hold at least one
			// contact.
			Text = Tools.GetString("{0}: {1}", Tools.GetLocalString("history"), pContacts[0].Name);
			AddButton(CloseAll, string.Empty, @"common\close.png", true, false);

			int left = Global.Skin.Margin.Left + Global.Skin.AvaX;
			int top = Global.Skin.Margin.Top + 40;
			m_days.SetBounds(left, top, 120, Height - top - Global.Skin.Margin.Bottom - 8);
			m_days.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
			m_days.OnListboxMouseClick += m_days_OnListboxMouseClick;
			m_chat.SetBounds(m_days.Right + 3, top, Width - m_days.Right - 3 - left, m_days.Height);
			m_chat.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			m_chat.WB.DocumentComplete += WB_DocumentComplete;
			Controls.Add(m_days);
			Controls.Add(m_chat);
			FillDays();
		}

		private void FillDays()
		{
			List<DateTime> days = new List<DateTime>();
			// An empty search text is passed so that history rows come back for all contacts. In
			// each row, row[0] and row[1] identify the contact and row[2] is the time string; only
			// rows that match one of m_contacts count.
			foreach (object[] row in m_mainForm.Storage.SearchHistory(string.Empty))
			{
				if (m_contacts.Exists(new ContactByUinPlugin(row[0] as string, row[1] as string).Match))
				{
					DateTime day = DateTime.Parse((string)row[2], CultureInfo.InvariantCulture).Date;
					// Contains keeps each date once, however many messages fall on it.
					if (!days.Contains(day))
						days.Add(day);
				}
			}
			// An ascending sort followed by Reverse leaves the newest date at the top of the list.
			days.Sort();
			days.Reverse();
			m_days.StartUpdate();
			m_days.ClearItems();
			foreach (DateTime day in days)
				m_days.AddItem(day.ToString("yyyy-MM-dd"), day);
			m_days.StopUpdate();
		}

		void WB_DocumentComplete(object sender, csExWB.DocumentCompleteEventArgs e)
		{
			// Unsubscribing at once means the skin is applied only on the first load; later
			// document loads do not apply it again.
			m_chat.WB.DocumentComplete -= WB_DocumentComplete;
			m_chat.ApplySkin();
			// Until this point, clicks on a day do nothing, because the chat body does not exist
			// yet.
			m_ready = true;
		}

		private void m_days_OnListboxMouseClick(object sender, MouseEventArgs e)
		{
			if (!m_ready || m_days.SelectedTag == null)
				return;
			DateTime day = (DateTime)m_days.SelectedTag;
			// [sent, name, text, UTC time] of every contact's messages that day.
			List<object[]> rows = new List<object[]>();
			// Contacts without a UIN are skipped, because history is looked up by UIN and
			// protocol.
			foreach (Contact c in m_contacts)
				if (!string.IsNullOrEmpty(c.UIN))
					foreach (object[] h in m_mainForm.Storage.GetHistory(c.UIN, c.Protocol, day))
						rows.Add(new object[] { Convert.ToBoolean(h[0]), string.IsNullOrEmpty(c.Name) ? c.UIN : c.Name, Convert.ToString(h[2]), DateTime.Parse((string)h[3], CultureInfo.InvariantCulture) });
			// Sorting by the parsed time interleaves the messages from the different protocols
			// into one timeline.
			rows.Sort(delegate(object[] a, object[] b) { return ((DateTime)a[3]).CompareTo((DateTime)b[3]); });

			// The previous day's messages are cleared first, so a day with no rows leaves the view
			// empty.
			m_chat.Body().innerHTML = "";
			if (rows.Count == 0)
				return;
			IHTMLElement container = m_chat.CreateElement("div");
			foreach (object[] r in rows)
			{
				string time = ((DateTime)r[3]).ToLocalTime().ToString("u");
				IHTMLElement element;
				// Sent messages carry the profile name from the skin and use the send styles.
				// Received messages carry the contact's name, or its UIN when the name is empty,
				// and use the receive styles.
				if ((bool)r[0])
					element = Global.CreateChatElement(m_chat.WB, Global.Skin.ProfileName, (string)r[2], time,
						Global.Skin.SendNick, Global.Skin.SendTime, Global.Skin.SendMsg, "send_chat");
				else
					element = Global.CreateChatElement(m_chat.WB, (string)r[1], (string)r[2], time,
						Global.Skin.RecvNick, Global.Skin.RecvTime, Global.Skin.RecvMsg, "recv_chat");
				(container as IHTMLDOMNode).appendChild(element as IHTMLDOMNode);
			}
			// All message elements are built inside one div and appended together, then the top of
			// the div is scrolled into view.
			m_chat.AppendChild(container);
			container.scrollIntoView(true);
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
