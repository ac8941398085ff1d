using ECommunicator.PluginSDK;
using System.Windows.Forms;

namespace ECommunicator.MainGUI.Plugins {
    class ClockPlugin : ECommunicator.PluginSDK.IPlugin {
        #region IPlugin Members

        System.Drawing.Bitmap _b;

        public void Load(PluginHost pHost) {
            pHost.RegisterItem(new BitmapReturner(logo), null, typeof(ECommunicator.MainGUI.Plugins.ClockPluginGui), "Clock ;)", null, null);
        }

        private System.Drawing.Bitmap logo() {
            if (_b == null) {
                _b = System.Drawing.Bitmap.FromHicon(System.Drawing.SystemIcons.Hand.Handle);
            }
            return _b;
        }

        public string QueryInfo() {
            return "Clock Plugin";
        }

        #endregion
    }
}
