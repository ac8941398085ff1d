/*
 * Registers one plugin item titled "Clock ;)" whose panel is ClockPluginGui. Its logo is the
 * system Hand icon, built on the first request and then reused.
 */
using ECommunicator.PluginSDK;
using System.Windows.Forms;

namespace ECommunicator.MainGUI.Plugins {
    class ClockPlugin : ECommunicator.PluginSDK.IPlugin {
        #region IPlugin Members

        System.Drawing.Bitmap m_logo;

        public void Load(PluginHost pHost) {
            pHost.RegisterItem(new BitmapReturner(logo), null, typeof(ECommunicator.MainGUI.Plugins.ClockPluginGui), "Clock ;)", null, null);
        }

        private System.Drawing.Bitmap logo() {
            if (m_logo == null) {
                // Created lazily in the BitmapReturner callback, so no bitmap exists until the
                // host asks for it.
                m_logo = System.Drawing.Bitmap.FromHicon(System.Drawing.SystemIcons.Hand.Handle);
            }
            return m_logo;
        }

        public string QueryInfo() {
            return "Clock Plugin";
        }

        #endregion
    }
}
