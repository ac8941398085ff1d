namespace ECommunicator.Forms
{
    partial class frmSearch
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lvResults = new ECommunicator.Controls.PageListbox();
            this.m_userAdd = new ECommunicator.Controls.UserAdd();
            this.SuspendLayout();
            // 
            // lvResults
            // 
            this.lvResults.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lvResults.Location = new System.Drawing.Point(400, 12);
            this.lvResults.Name = "lvResults";
            this.lvResults.Size = new System.Drawing.Size(331, 325);
            this.lvResults.TabIndex = 1;
            this.lvResults.Visible = false;
            this.lvResults.OnListboxMouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.lvResults_MouseDoubleClick);
            // 
            // m_userAdd
            // 
            this.m_userAdd.Location = new System.Drawing.Point(66, 93);
            this.m_userAdd.Name = "m_userAdd";
            this.m_userAdd.Size = new System.Drawing.Size(247, 140);
            this.m_userAdd.TabIndex = 2;
            this.m_userAdd.Visible = false;
            // 
            // frmSearch
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(743, 363);
            this.Controls.Add(this.m_userAdd);
            this.Controls.Add(this.lvResults);
            this.Name = "frmSearch";
            this.Text = "frmSearch";
            this.ResumeLayout(false);
        }

        private ECommunicator.Controls.PageListbox lvResults;
        private ECommunicator.Controls.UserAdd m_userAdd;
    }
}
