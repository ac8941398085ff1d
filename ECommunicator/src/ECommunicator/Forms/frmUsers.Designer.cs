using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ECommunicator.Forms
{
    public partial class frmUsers : Form
    {
        private IContainer components = null;
        private PluginSDK.ContactListHandler GetContactList;

        protected override void Dispose( bool disposing )
        {
            if ( disposing && ( components != null ) )
                components.Dispose();
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            //
            // frmUsers
            //
            AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size( 292, 266 );
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "frmUsers";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "frmUsers";
            ResumeLayout( false );

        }
    }
}
