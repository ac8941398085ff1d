/*
 * A panel with optimized double buffering and a transparent background, used as a main-window
 * button that takes a skin and size.
 */
using System.Drawing;
using System.Windows.Forms;
using ECommunicator.PluginSDK;
using System.Drawing.Imaging;

namespace ECommunicator.Controls
{
    class MainButton : Panel
    {
        #region Constructor
        public MainButton()
            : base()
        {
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.BackColor = Color.Transparent;
        }
        #endregion

        public void ApplySkin(MainButtonSkin pSkin, Size pSize)
        {
        }
    }
}
