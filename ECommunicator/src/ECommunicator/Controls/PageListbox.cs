using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ECommunicator.Controls
{
	/// <summary>
	/// A list of tab-separated rows, each with an optional tag, shown a page at a time. The rows
	/// sit in an inner ListBox, which SkinForm draws in 200 px columns; the page bar at the
	/// bottom shows only when there is more than one page.
	/// </summary>
	public class PageListbox : UserControl
	{
		public const int C_PAGE_SIZE = 100;

		private readonly ListBox m_list = new ListBox();
		private readonly Panel m_pager = new Panel();
		private readonly Button m_prev = new Button();
		private readonly Button m_next = new Button();
		private readonly Label m_pageLabel = new Label();
		private readonly List<string> m_items = new List<string>();
		private readonly List<object> m_tags = new List<object>();
		private int m_page;
		private bool m_updating;

		public event MouseEventHandler OnListboxMouseClick;
		public event MouseEventHandler OnListboxMouseDoubleClick;

		public PageListbox()
		{
			m_list.Dock = DockStyle.Fill;
			m_list.IntegralHeight = false;
			m_list.MouseClick += delegate(object sender, MouseEventArgs e)
			{
				if (OnListboxMouseClick != null)
					OnListboxMouseClick(this, e);
			};
			m_list.MouseDoubleClick += delegate(object sender, MouseEventArgs e)
			{
				if (OnListboxMouseDoubleClick != null)
					OnListboxMouseDoubleClick(this, e);
			};

			m_prev.Text = "<";
			m_prev.SetBounds(0, 2, 30, 20);
			m_prev.Click += delegate { ShowPage(m_page - 1); };
			m_next.Text = ">";
			m_next.SetBounds(34, 2, 30, 20);
			m_next.Click += delegate { ShowPage(m_page + 1); };
			m_pageLabel.SetBounds(70, 5, 100, 16);
			m_pager.Dock = DockStyle.Bottom;
			m_pager.Height = 24;
			m_pager.Visible = false;
			m_pager.Controls.AddRange(new Control[] { m_prev, m_next, m_pageLabel });

			Controls.Add(m_list);
			Controls.Add(m_pager);
		}

		private int PageCount
		{
			get { return Math.Max(1, (m_items.Count + C_PAGE_SIZE - 1) / C_PAGE_SIZE); }
		}

		/// <summary>
		/// Fills the inner list with page pPage, clamped to the pages there are.
		/// </summary>
		private void ShowPage(int pPage)
		{
			m_page = Math.Max(0, Math.Min(pPage, PageCount - 1));
			m_list.BeginUpdate();
			m_list.Items.Clear();
			for (int i = m_page * C_PAGE_SIZE; i < m_items.Count && i < (m_page + 1) * C_PAGE_SIZE; i++)
				m_list.Items.Add(m_items[i]);
			m_list.EndUpdate();
			m_pager.Visible = PageCount > 1;
			m_prev.Enabled = m_page > 0;
			m_next.Enabled = m_page < PageCount - 1;
			m_pageLabel.Text = (m_page + 1) + " / " + PageCount;
		}

		public void AddItem(string pItem)
		{
			AddItem(pItem, null);
		}

		public void AddItem(string pItem, object pTag)
		{
			m_items.Add(pItem);
			m_tags.Add(pTag);
			if (m_updating)
				return;
			if (m_items.Count - 1 < (m_page + 1) * C_PAGE_SIZE)
				m_list.Items.Add(pItem);
			else
				ShowPage(m_page);
		}

		public void ClearItems()
		{
			m_items.Clear();
			m_tags.Clear();
			if (!m_updating)
				ShowPage(0);
		}

		/// <summary>
		/// The index of the row among all pages, or -1.
		/// </summary>
		public int IndexOf(string pItem)
		{
			return m_items.IndexOf(pItem);
		}

		public string SelectedItem
		{
			get { return m_list.SelectedItem as string; }
		}

		public object SelectedTag
		{
			get { return m_list.SelectedIndex < 0 ? null : m_tags[m_page * C_PAGE_SIZE + m_list.SelectedIndex]; }
		}

		/// <summary>
		/// Rows added from here to StopUpdate are shown at once when it is called.
		/// </summary>
		public void StartUpdate()
		{
			m_updating = true;
		}

		public void StopUpdate()
		{
			m_updating = false;
			ShowPage(m_page);
		}
	}
}
