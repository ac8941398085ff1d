/*
 * A ListBox with double buffering switched on, so redrawing its items flickers less.
 */
using System.Windows.Forms;

namespace ECommunicator.Controls
{
	//-------------------------------------------------------------------------
	public class DblListBox : ListBox
	{
		//---------------------------------------------------------------------
		public DblListBox()
		{
			DoubleBuffered = true;
		}
	}
}
