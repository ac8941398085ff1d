/*
 * Shows menu entries as a scrolling grid of icons, 49 pixels per column and 64 per row, where
 * clicking a group replaces the grid with that group's entries. Opening a group pushes the shown
 * list onto m_levels, and LevelUp pops it back. The mouse wheel adds to m_scrollForce, and the
 * timer, running between Activate and Deactivate, spends that force in steps on m_scroll. OnPaint
 * and GetItemRect compute the same layout and must change together.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ECommunicator.PluginSDK;
using System.Collections.Generic;
using static ECommunicator.Controls.MainGUI;

namespace ECommunicator.MainGUI
{
	internal sealed class IconMenuControl : UserControl
	{
		/// <summary>
		/// The timer ticks every 10 ms. Both SPEED and SCROLL are multiples of 25, so m_scroll and
		/// m_scrollForce stay multiples of SCROLL and every move ends exactly at zero force.
		/// </summary>
		private const int SPEED = 50;
		private const int SCROLL = 25;
		private const int HorizMargin = 0;
		private const int IconMargin = 15;

		public ChangeActiveGUI onChangeGUI;
		private List<IconMenuElement> m_menuList;
		public Stack<List<IconMenuElement>> m_levels = new Stack<List<IconMenuElement>>();
		private List<IconMenuElement> m_activeList;
		private IconMenuElement m_activeItem;
		private Timer m_timer;
		private int m_scroll = 0;
		private int m_scrollForce = 0;

		public IconMenuControl()
		{
			SetStyle(ControlStyles.UserPaint |
				ControlStyles.ResizeRedraw |
				ControlStyles.AllPaintingInWmPaint |
				ControlStyles.OptimizedDoubleBuffer, true);
			UpdateStyles();

			Dock = DockStyle.Fill;

			m_menuList = new List<IconMenuElement>();

			m_activeList = m_menuList;

			m_timer = new Timer();
			m_timer.Interval = 10;
			m_timer.Tick += new EventHandler(m_timer_Tick);

			BackColor = Color.Transparent;
		}

		private void m_timer_Tick(object sender, EventArgs e)
		{
			if ((
				ParentForm != null) &&
				(ParentForm.WindowState != FormWindowState.Minimized))
			{
				if (m_scrollForce > 0)
				{
					m_scroll += SCROLL;
					m_scrollForce -= SCROLL;
					MyInvalidate();
				}
				else
				{
					if (m_scrollForce < 0)
					{
						m_scroll -= SCROLL;
						m_scrollForce += SCROLL;
						MyInvalidate();
					}
					else
					{
						// At rest, if the last item's top is above the view, the grid is moved
						// down by SPEED. Otherwise a positive m_scroll is pulled back to 0, e.g.
						// m_scroll 50 gives a force of -50, which takes two ticks.
						int top = GetItemRect(m_activeList.Count - 1).Top;
						if (top < 0)
						{
							m_scrollForce = SPEED;
						}
						else if (m_scroll > 0)
						{
							m_scrollForce = -m_scroll;
						}
					}
				}
			}
		}

		public void Activate()
		{
			m_timer.Start();
		}

		public void Deactivate()
		{
			m_timer.Stop();
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			// A downward wheel turn gives a negative delta and lowers m_scroll, which moves the
			// icons up.
			if (e.Delta < 0)
			{
				m_scrollForce -= SPEED;
			}
			else if (e.Delta > 0)
			{
				m_scrollForce += SPEED;
			}
		}

		public void Reset()
		{
			m_levels.Clear();
		}

		private void MyInvalidate()
		{
			if (IsHandleCreated)
			{
				BeginInvoke((VoidHandler)Invalidate);
			}
		}

		private IntHandler m_updateBackButton;

		public event IntHandler UpdateBackButton
		{
			add { m_updateBackButton += value; }
			remove { m_updateBackButton -= value; }
		}

		protected override void OnMouseClick(MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				for (int i = 0; i < m_activeList.Count; i++)
				{
					if (GetItemRect(i).Contains(e.X, e.Y))
					{
						if (m_activeList[i].Submenu)
						{
							if (m_activeList[i].Click != null)
							{
								m_activeList[i].Click(
									RectangleToScreen(Bounds)
									);
							}
							// The list being left is pushed and its count is reported to
							// UpdateBackButton subscribers before the group's own list is shown.
							m_levels.Push(m_activeList);
							m_updateBackButton(m_activeList.Count);
							m_activeList = m_activeList[i].List;
							MyInvalidate();
						}
						else
						{
							if (m_activeList[i].Click != null)
							{
								m_activeList[i].Click(
									RectangleToScreen(Bounds)
									);
							}

							// Click may have changed the shown list, so the index is checked again
							// before Gui is read. A non-null Gui is passed to onChangeGUI together
							// with Object.
							if (i < m_activeList.Count)
							{
								if (m_activeList[i].Gui != null)
								{
									onChangeGUI(m_activeList[i].Gui, m_activeList[i].Object);
								}
							}
						}
						if (IsHandleCreated)
						{
							BeginInvoke((VoidHandler)Invalidate);
						}
						m_scrollForce = m_scroll = 0;
						break;
					}
				}
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			m_activeItem = null;
			for (int i = 0; i < m_activeList.Count; i++)
			{
				if (GetItemRect(i).Contains(e.X, e.Y))
				{
					m_activeItem = m_activeList[i];
					break;
				}
			}
			BeginInvoke((VoidHandler)Invalidate);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			for (int n = 0; n < m_activeList.Count; n++)
			{
				int left = (n % IconPerLine) * 49;

				if (left > Width)
				{
					return;
				}

				int top = ((n / IconPerLine) * 64) + m_scroll;

				// Entries run in row order, so the first one below the bottom edge ends the loop.
				// Rows above the top are still drawn.
				if (top > Height)
				{
					return;
				}

				Bitmap bs, bm;

				if ((m_activeList[n].Bitmap == null) ||
					(m_activeList[n].Bitmap() == null))
				{
					bs = null;
					bm = null;
				}
				else
				{
					bs = m_activeList[n].Bitmap();
					// The bitmap is cloned so that Tools.CheckIcon and the Dispose at the end work
					// on a private copy, not on the bitmap the entry's delegate returned.
					bm = (Bitmap)bs.Clone();
				}

				Tools.CheckIcon(ref bm);

				if (m_activeList[n] != m_activeItem)
				{
					e.Graphics.DrawImageUnscaled(bm, left, top);
				}
				else
				{
					// The hovered entry is drawn half transparent, one pixel down and right, with
					// its name centred under it and kept inside the control. For example, left 49,
					// an icon 48 wide and text 60 wide give x = 49 + 24 - 30 = 43.
					Tools.DrawImageTransparent(e.Graphics,
					   bm, left + 1, top + 1, 0.5f);

					int halfText = (int)e.Graphics.MeasureString(m_activeItem.DisplayName, PluginSDK.Skin.SmallFont).Width / 2;

					int x = left + (bm.Width / 2) - halfText;

					if (x < 0)
					{
						x = 0;
					}
					if (x + 2 * halfText >= Width)
					{
						x = Width - 2 * halfText;
					}
					int height = top + bm.Height;

					Tools.DrawText(e.Graphics, m_activeItem.DisplayName, PluginSDK.Skin.SmallFont,
					   x,
					   height,
					   true,
					   2 * Width,
					   Classes.Global.Skin.HintColor,
					   Classes.Global.Skin);
				}

				bm.Dispose();
			}
		}

		private int IconPerLine
		{
			// Counts only whole 49-pixel columns, e.g. a Width of 200 gives 4 and leaves 4 pixels
			// unused; a control narrower than one column still has one.
			get { return Math.Max(1, Width / 49); }
		}

		private Rectangle GetItemRect(int pIndex)
		{
			int left = (pIndex % IconPerLine) * 49;
			int top = ((pIndex / IconPerLine) * 64);
			top += m_scroll;
			return new Rectangle(left, top, 49, 49);
		}

		private IconMenuElement GetGroup(List<IconMenuElement> pRoot, string pName)
		{
			// Depth-first search through nested groups by SubmenuName, ignoring case. The first
			// match in list order wins, and null means no group has that name.
			IconMenuElement result = null;
			foreach (IconMenuElement iconMenuElement in pRoot)
			{
				if (iconMenuElement.Submenu)
				{
					if (String.Equals(pName, iconMenuElement.SubmenuName, StringComparison.InvariantCultureIgnoreCase))
					{
						return iconMenuElement;
					}
					result = GetGroup(iconMenuElement.List, pName);
					if (result != null)
					{
						return result;
					}
				}
			}
			return result;
		}

		internal void AddGroup(string pParent, string pName, BitmapReturner pIcon, IconMenuHandler pClick)
		{
			IconMenuElement element = new IconMenuElement();
			element.SubmenuName = pName;
			element.DisplayName = Tools.GetLocalString(pName);
			element.Submenu = true;
			element.Bitmap = pIcon;
			element.List = new List<IconMenuElement>();
			element.Click = pClick;

			// A non-empty pParent must already exist as a group, otherwise GetGroup returns null
			// and the Add below throws. Groups are found by the raw name given here, while only
			// DisplayName is localised.
			if (String.IsNullOrEmpty(pParent))
			{
				m_menuList.Add(element);
			}
			else
			{
				IconMenuElement submenu = GetGroup(m_menuList, pParent);
				submenu.List.Add(element);
			}
		}

		internal void AddItem(BitmapReturner pIcon, IconMenuHandler 
			pClick, Type pGui, string pName, string pParent, object pObject)
		{
			IconMenuElement item = new IconMenuElement();
			item.Bitmap = pIcon;
			item.Click = pClick;
			item.Gui = pGui;
			item.DisplayName = Tools.GetLocalString(pName);
			item.Submenu = false;
			item.Object = pObject;

			if (String.IsNullOrEmpty(pParent))
			{
				m_menuList.Add(item);
			}
			else
			{
				IconMenuElement p = GetGroup(m_menuList, pParent);
				p.List.Add(item);
			}
			if (IsHandleCreated)
			{
				BeginInvoke((VoidHandler)Invalidate);
			}
		}

		internal void BackToMainMenu()
		{
			// m_levels is left unchanged here, and Reset is what clears it.
			m_scroll = m_scrollForce = 0;
			m_activeList = m_menuList;
			Invalidate();
		}

		internal int LevelCount
		{
			get { return m_levels.Count; }
		}

		internal bool LevelUp()
		{
			// Returns true while more levels remain below the restored list. The scroll position
			// is kept.
			if (m_levels.Count > 0)
			{
				m_activeList = m_levels.Pop();
				BeginInvoke((VoidHandler)Invalidate);
			}
			return (m_levels.Count > 0);
		}

		internal void DeleteItem(string pParent, string pName)
		{
			// An unknown pParent falls back to the top-level list. Only plain items whose
			// localised DisplayName equals pName, ignoring case, are removed, and groups are kept.
			List<IconMenuElement> root = m_menuList;
			if (!String.IsNullOrEmpty(pParent))
			{
				IconMenuElement element = GetGroup(m_menuList, pParent);
				if (element != null)
				{
					root = element.List;
				}
			}
			root.RemoveAll(delegate(IconMenuElement _match)
			   {
				   return (!_match.Submenu && String.Equals(_match.DisplayName, pName, StringComparison.InvariantCultureIgnoreCase));
			   });
		}
	}

	//-------------------------------------------------------------------------
	internal class IconMenuElement
	{
		public BitmapReturner Bitmap;
		public IconMenuHandler Click;
		public Type Gui;
		public bool Submenu;
		public string SubmenuName;
		public string DisplayName;
		public List<IconMenuElement> List;
		public object Object;
	}
}
