using System.Drawing;
using System.Windows.Forms;

namespace PluginInstaller
{
    /// <summary>
    /// Shown over the icon menu while the plugin list loads; it closes only when the installer
    /// clears m_ignoreClose.
    /// </summary>
    public class WaitForm : Form
    {
        public bool m_ignoreClose = true;

        public WaitForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            Label l = new Label();
            l.Text = ECommunicator.PluginSDK.Tools.GetLocalString("please wait");
            l.TextAlign = ContentAlignment.MiddleCenter;
            l.Dock = DockStyle.Fill;
            Controls.Add(l);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            e.Cancel = m_ignoreClose;
            base.OnFormClosing(e);
        }
    }
}
