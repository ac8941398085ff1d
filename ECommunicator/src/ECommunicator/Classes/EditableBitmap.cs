using System;
using System.Drawing;

namespace ECommunicator
{
	/// <summary>
	/// A bitmap to draw on, and views of a part of it; in the root namespace, where the image
	/// editor finds it. The bitmap given to the constructor stays its owner's; a view is a copy
	/// of its part that the view owns and frees.
	/// </summary>
	public class EditableBitmap : IDisposable
	{
		private Bitmap m_bitmap;
		private readonly bool m_owned;

		public EditableBitmap(Bitmap pBitmap)
		{
			m_bitmap = pBitmap;
		}

		private EditableBitmap(Bitmap pBitmap, bool pOwned)
		{
			m_bitmap = pBitmap;
			m_owned = pOwned;
		}

		public Bitmap Bitmap
		{
			get { return m_bitmap; }
		}

		/// <summary>
		/// The part of the bitmap inside pRect, cut to the bitmap's bounds.
		/// </summary>
		public EditableBitmap CreateView(Rectangle pRect)
		{
			pRect.Intersect(new Rectangle(Point.Empty, m_bitmap.Size));
			return new EditableBitmap(m_bitmap.Clone(pRect, m_bitmap.PixelFormat), true);
		}

		public void Dispose()
		{
			if (m_owned && m_bitmap != null)
				m_bitmap.Dispose();
			m_bitmap = null;
		}
	}
}
