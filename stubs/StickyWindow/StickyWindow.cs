// Stand-in for Blue.Windows.StickyWindow, written for this project: when a form moves (or is
// resized) to within a few pixels of the screen's working area edge or of another sticky form's
// edge, it snaps to that edge.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Blue.Windows
{
	public class StickyWindow
	{
		/// <summary>Distance, in pixels, within which an edge snaps.</summary>
		const int SNAP = 10;
		static readonly List<StickyWindow> m_windows = new List<StickyWindow>();

		readonly Form m_form;
		bool m_snapping;

		public bool StickOnMove { get; set; }
		public bool StickOnResize { get; set; }
		public bool StickToOther { get; set; }
		public bool StickToScreen { get; set; }

		public StickyWindow(Form pForm)
		{
			m_form = pForm;
			StickOnMove = StickToOther = StickToScreen = true;
			m_windows.Add(this);
			m_form.LocationChanged += Form_LocationChanged;
			m_form.SizeChanged += Form_SizeChanged;
			m_form.Disposed += (sender, e) => m_windows.Remove(this);
		}

		/// <summary>
		/// The edges the form may snap to: the working area's and the other visible sticky forms'.
		/// </summary>
		List<Rectangle> Targets()
		{
			List<Rectangle> targets = new List<Rectangle>();
			if (StickToScreen)
				targets.Add(Screen.FromControl(m_form).WorkingArea);
			if (StickToOther)
				foreach (StickyWindow other in m_windows)
					if (other != this && other.m_form.Visible && other.m_form.WindowState == FormWindowState.Normal)
						targets.Add(other.m_form.Bounds);
			return targets;
		}

		/// <summary>
		/// The smallest shift (within SNAP) that puts pLow or pHigh on one of the given edges, or 0.
		/// </summary>
		static int Nearest(int pLow, int pHigh, IEnumerable<int> pEdges)
		{
			int best = SNAP + 1;
			foreach (int edge in pEdges)
				foreach (int side in new int[] { pLow, pHigh })
					if (Math.Abs(edge - side) < Math.Abs(best))
						best = edge - side;
			return Math.Abs(best) <= SNAP ? best : 0;
		}

		static bool Overlap(int pLow1, int pHigh1, int pLow2, int pHigh2)
		{
			return pLow1 <= pHigh2 + SNAP && pLow2 <= pHigh1 + SNAP;
		}

		/// <summary>Edges of the targets on one axis: all of them for the screen, the ones beside the form for other forms.</summary>
		List<int> Edges(Rectangle pBounds, bool pHorizontal)
		{
			List<int> edges = new List<int>();
			foreach (Rectangle target in Targets())
				if (pHorizontal ? Overlap(pBounds.Top, pBounds.Bottom, target.Top, target.Bottom) : Overlap(pBounds.Left, pBounds.Right, target.Left, target.Right))
				{
					edges.Add(pHorizontal ? target.Left : target.Top);
					edges.Add(pHorizontal ? target.Right : target.Bottom);
				}
			return edges;
		}

		void Form_LocationChanged(object sender, EventArgs e)
		{
			if (!StickOnMove || m_snapping || m_form.WindowState != FormWindowState.Normal)
				return;
			Rectangle bounds = m_form.Bounds;
			int dx = Nearest(bounds.Left, bounds.Right, Edges(bounds, true));
			int dy = Nearest(bounds.Top, bounds.Bottom, Edges(bounds, false));
			if (dx == 0 && dy == 0)
				return;
			m_snapping = true;
			m_form.Location = new Point(bounds.X + dx, bounds.Y + dy);
			m_snapping = false;
		}

		void Form_SizeChanged(object sender, EventArgs e)
		{
			if (!StickOnResize || m_snapping || m_form.WindowState != FormWindowState.Normal)
				return;
			Rectangle bounds = m_form.Bounds;
			int dx = Nearest(bounds.Right, bounds.Right, Edges(bounds, true));
			int dy = Nearest(bounds.Bottom, bounds.Bottom, Edges(bounds, false));
			if (dx == 0 && dy == 0)
				return;
			m_snapping = true;
			m_form.Size = new Size(bounds.Width + dx, bounds.Height + dy);
			m_snapping = false;
		}
	}
}
