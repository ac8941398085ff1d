using System;
using System.Drawing;
using System.Windows.Forms;
using ECommunicator.PluginSDK;

namespace PluginInstaller
{
    /// <summary>
    /// A plugin of the list: its name, version, author and description, and the button that
    /// installs it through the installer's handler (the sender is the plugin's assembly name).
    /// </summary>
    public class DetailsControl : PluginControl
    {
        private readonly Label m_text = new Label();
        private readonly Button m_install = new Button();
        private PluginInfo m_info;
        private EventHandler m_handler;

        public DetailsControl()
        {
            m_text.Dock = DockStyle.Fill;
            m_install.Dock = DockStyle.Bottom;
            m_install.Text = Tools.GetLocalString("install");
            m_install.Click += delegate
            {
                m_install.Enabled = false;
                m_handler(m_info.AssemblyName, EventArgs.Empty);
            };
            Controls.Add(m_text);
            Controls.Add(m_install);
        }

        /// <summary>
        /// pObject is { PluginInfo, the install handler, the InstallerClass }.
        /// </summary>
        public override void ControlLoad(PluginHost pHost, object pObject)
        {
            base.ControlLoad(pHost, pObject);
            object[] args = (object[])pObject;
            m_info = (PluginInfo)args[0];
            m_handler = (EventHandler)args[1];
            m_text.ForeColor = pHost.GetSkin().TextColor;
            m_text.Text = Tools.GetString("{0} {1}\n{2}\n\n{3}", m_info.Name, m_info.Version, m_info.Author, m_info.Description);
        }
    }
}
