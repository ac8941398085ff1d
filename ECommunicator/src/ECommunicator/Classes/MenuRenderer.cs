/*
 * A single shared ToolStrip renderer that paints menus in the current skin's colours. It draws a
 * filled background with a black border, caption-coloured text on hover, bold text for checked
 * items, colour swatches, a translucent hover highlight, and a separator line inset 15 pixels from
 * each side.
 */
using System.Windows.Forms;
using System.Drawing;

namespace ECommunicator.Classes
{
	internal class MenuRenderer : ToolStripRenderer
	{
		public static readonly MenuRenderer Instance = new MenuRenderer();

		private MenuRenderer()
			:base()
		{
		}

		protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
		{
			SolidBrush b = new SolidBrush(Global.Skin.BackColor1);
			e.Graphics.FillRectangle(b, e.AffectedBounds);
			// Width and Height are reduced by one because DrawRectangle draws its right and bottom
			// edges one pixel past the given size.
			e.Graphics.DrawRectangle(Pens.Black,
				e.AffectedBounds.X,
				e.AffectedBounds.Y,
				e.AffectedBounds.Width - 1,
				e.AffectedBounds.Height - 1);
			b.Dispose();
		}
		protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
		{
			if (e.Item.Selected)
			{
				e.TextColor = Global.Skin.CaptionColor;
			}
			else
			{
				e.TextColor = Global.Skin.TextColor;
			}

			Font bold = null;
			if (e.Item is ToolStripMenuItem && ((ToolStripMenuItem)e.Item).Checked)
			{
				// The bold font must outlive the base call, which draws with it, and is disposed
				// right after that call.
				e.TextFont = bold = new Font(e.TextFont, FontStyle.Bold);
			}
			base.OnRenderItemText(e);
			if (bold != null)
				bold.Dispose();
		}
		protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
		{
			// An item whose Tag holds a Color gets a 12 by 12 swatch under a 19 by 19 mask image.
			// The hover fill below is still painted on top of it.
			if (e.Item.Tag != null && (e.Item.Tag.GetType() == typeof(Color)))
			{
				Color  c = (Color)e.Item.Tag;
				using (SolidBrush b = new SolidBrush(c))
				{
					e.Graphics.FillRectangle(b, 4, 4, 12, 12);
				}
				e.Graphics.DrawImage(
					Global.Skin.GetBitmap("common\\color_mask.png"),
					0,
					0,
					19,
					19);
			}

			if (e.Item.Selected && e.Item.Enabled)
			{
				using (SolidBrush b = new SolidBrush(Color.FromArgb(100, Global.Skin.BackColor2)))
				{
					e.Graphics.FillRectangle(b,
						Rectangle.FromLTRB(0, 0,
						e.Item.Width - 1,
						e.Item.Height - 1));
				}
			}
			else
			{
				base.OnRenderMenuItemBackground(e);
			}
		}
		protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
		{
			using (Pen p = new Pen(Color.Black))
			{
				e.Graphics.DrawLine(p,
					15,
					e.Item.Height / 2,
					e.Item.Width - 15,
					e.Item.Height / 2);
			}
		}
	}
}
