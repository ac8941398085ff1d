/*
 * Panel that paints all in WM_PAINT through an off-screen buffer, so each repaint appears at once.
 */
using System.Windows.Forms;

namespace ECommunicator.PluginSDK.Controls
{
	/// <summary>
	/// A double-buffered panel.
	/// </summary>
	public class DoublePanel : Panel
	{
		public DoublePanel()
		{
			SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
		}
	}
}
