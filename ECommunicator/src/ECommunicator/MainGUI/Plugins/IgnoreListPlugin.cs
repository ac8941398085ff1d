/*
 * Adds an ignore-list icon to the plugin host; clicking it shows the main form's ignore-list
 * window, which the main form keeps in m_ignoreForm and which is built again whenever it is
 * missing or disposed.
 */
using System;
using ECommunicator.PluginSDK;
using ECommunicator.Forms;
using System.Windows.Forms;
using ECommunicator.Classes;

namespace ECommunicator.MainGUI.Plugins
{
    class IgnoreListPlugin : IPlugin
    {
        PluginHost m_host;
        MainForm m_form;

        /// <summary>
        /// Always throws: the plugin needs the main form, so it is set up through Load2 instead.
        /// </summary>
        public void Load(PluginHost pHost)
        {
            throw new Exception("can't load this plugin directly");
        }

        public void Load2(PluginHost pHost, MainForm pForm)
        {
            m_host = pHost;
            m_form = pForm;
            pHost.RegisterItem(new BitmapReturner(logo),
                new IconMenuHandler(onClick), null, "ignore list", null, null);
        }

        private void onClick(System.Drawing.Rectangle pBounds)
        {
            // A disposed form cannot be shown again, so a new one replaces it.
            if (m_form.m_ignoreForm == null || m_form.m_ignoreForm.IsDisposed)
                m_form.m_ignoreForm = new ECommunicator.Forms.frmIgnoreList(m_form);
            m_form.m_ignoreForm.ShowToScreen();
        }

        private System.Drawing.Bitmap logo()
        {
            return Global.Skin.GetBitmap("icons\\ignore.png");
        }

        #region IPlugin Members

        public string QueryInfo()
        {
            return "Manage ignore list";
        }

        #endregion
    }
}
