using System;
using ECommunicator.PluginSDK;

namespace Userlist {
    sealed class UserlistPluginSetupControl : PluginControl {
        System.Windows.Forms.Button btnSave;
        System.Windows.Forms.Button btnCancel;
        System.Windows.Forms.CheckBox cbShowDesc;

        public override void ControlLoad(PluginHost pHost, object pObject) {
            InitializeComponent();
            base.ControlLoad(pHost, pObject);
        }

        public override void ControlUnload() {
            base.ControlUnload();
        }

        private void InitializeComponent() {
            this.btnSave = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.cbShowDesc = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // btnSave
            // 
            this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnSave.Location = new System.Drawing.Point(3, 216);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 23);
            this.btnSave.TabIndex = 0;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCancel.Location = new System.Drawing.Point(84, 216);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // cbShowDesc
            // 
            this.cbShowDesc.AutoSize = true;
            this.cbShowDesc.Location = new System.Drawing.Point(3, 3);
            this.cbShowDesc.Name = "cbShowDesc";
            this.cbShowDesc.Size = new System.Drawing.Size(146, 17);
            this.cbShowDesc.TabIndex = 2;
            this.cbShowDesc.Text = "Always show descriptions";
            this.cbShowDesc.UseVisualStyleBackColor = true;
            // 
            // UserlistPluginSetupControl
            // 
            this.Controls.Add(this.cbShowDesc);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSave);
            this.Name = "UserlistPluginSetupControl";
            this.Size = new System.Drawing.Size(280, 242);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void btnSave_Click(object sender, EventArgs e) {
            Dispose(true);
        }

        private void btnCancel_Click(object sender, EventArgs e) {
            Dispose(true);
        }
    }
}
