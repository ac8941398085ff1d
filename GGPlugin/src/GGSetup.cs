/*
 * ControlLoad must run first: it takes the "GG" protocol from the host, fills the boxes with the
 * saved account, and subscribes to Connected and Disconnected, which ControlUnload removes again.
 * ShowState sets the button text and the import button from the protocol's state. Connect saves
 * the typed account and password before connecting. State events may arrive on another thread and
 * are moved to the UI thread before ShowState runs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ECommunicator.PluginSDK;
using ECommunicator.PluginSDK.Controls;

namespace GGPlugin
{
    /// <summary>
    /// The GG panel of the main window: the account (saved on connect), connect or disconnect,
    /// and import of the contact list kept on the server.
    /// </summary>
    public class GGSetup : PluginControl
    {
        TextBox tbUin = new TextBox();
        TextBox tbPassword = new TextBox();
        Button btnConnect = new Button();
        Button btnImport = new Button();
        /// <summary>
        /// Set in ControlLoad; every handler here uses it.
        /// </summary>
        Protocol proto;

        public GGSetup()
        {
            Label lUin = new Label();
            lUin.Text = "GG number";
            lUin.SetBounds(3, 6, 76, 18);
            tbUin.SetBounds(80, 3, 79, 20);
            Label lPassword = new Label();
            lPassword.Text = "Password";
            lPassword.SetBounds(3, 32, 76, 18);
            tbPassword.SetBounds(80, 29, 79, 20);
            tbPassword.UseSystemPasswordChar = true;
            btnConnect.SetBounds(3, 55, 156, 23);
            btnConnect.Click += btnConnect_Click;
            btnImport.SetBounds(3, 80, 156, 23);
            btnImport.Text = "Import";
            // Only enabled while connected, as ShowState sets.
            btnImport.Click += delegate { proto.Import(); };
            DoublePanel logo = new DoublePanel();
            logo.SetBounds(165, 3, 48, 48);
            logo.BackgroundImage = Resources.big_online;
            Controls.AddRange(new Control[] { lUin, tbUin, lPassword, tbPassword, btnConnect, btnImport, logo });
            Size = new Size(216, 373);
        }

        public override void ControlLoad(PluginHost pHost, object pObject)
        {
            base.ControlLoad(pHost, pObject);
            proto = (Protocol)pHost.GetProtocol("GG");
            string uin, password;
            proto.LoadAccountAndPassword(out uin, out password);
            // A stored "0" is shown as an empty box.
            tbUin.Text = uin == "0" ? "" : uin;
            tbPassword.Text = password;
            proto.Connected += proto_StateChanged;
            proto.Disconnected += proto_StateChanged;
            ShowState();
        }

        public override void ControlUnload()
        {
            proto.Connected -= proto_StateChanged;
            proto.Disconnected -= proto_StateChanged;
        }

        void proto_StateChanged(object sender, EventArgs e)
        {
            // Without a handle the event is dropped; ShowState still runs on load and after each
            // click.
            if (IsHandleCreated)
                BeginInvoke(new VoidHandler(ShowState));
        }

        void ShowState()
        {
            // Any state other than Disconnected shows "Disconnect", so a click then disconnects.
            btnConnect.Text = proto.State() == ConnectState.Disconnected ? "Connect" : "Disconnect";
            btnImport.Enabled = proto.IsConnected();
        }

        void btnConnect_Click(object sender, EventArgs e)
        {
            if (proto.State() == ConnectState.Disconnected)
            {
                // The account is saved only when connecting, with the number trimmed and the
                // password kept as typed.
                proto.SaveAccountAndPassword(tbUin.Text.Trim(), tbPassword.Text);
                proto.Connect();
            }
            else
                proto.Disconnect();
            // The button updates at once; later state events update it again.
            ShowState();
        }
    }
}
