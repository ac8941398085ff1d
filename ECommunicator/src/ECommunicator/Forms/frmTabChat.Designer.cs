namespace ECommunicator.Forms
{
    partial class frmTabChat
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TextBox tbSendBox;

        private ECommunicator.Controls.AdPanel adPanel1;
        private ECommunicator.Controls.AdPanel adPanel2;
        private ECommunicator.Controls.ChatBox chatBox1;
        private ECommunicator.Controls.MenuPanel m_menu;
        private ECommunicator.Controls.UserAdd m_userAdd;
        private System.Windows.Forms.Timer timer1;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing )
        {
            if ( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tbSendBox = new System.Windows.Forms.TextBox();
            this.adPanel1 = new ECommunicator.Controls.AdPanel();
            this.adPanel2 = new ECommunicator.Controls.AdPanel();
            this.chatBox1 = new ECommunicator.Controls.ChatBox();
            this.m_menu = new ECommunicator.Controls.MenuPanel();
            this.timer1 = new System.Windows.Forms.Timer( this.components );
            this.SuspendLayout();
            // 
            // tbSendBox
            // 
            this.tbSendBox.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left )
                        | System.Windows.Forms.AnchorStyles.Right ) ) );
            
            this.tbSendBox.BackColor = System.Drawing.SystemColors.Control;
            this.tbSendBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tbSendBox.Font = new System.Drawing.Font( "Verdana", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( ( byte )( 238 ) ) );
            this.tbSendBox.Location = new System.Drawing.Point( 12, 230 );
            this.tbSendBox.Margin = new System.Windows.Forms.Padding( 0 );
            this.tbSendBox.Multiline = true;
            this.tbSendBox.Name = "tbSendBox";
            this.tbSendBox.Size = new System.Drawing.Size( 483, 53 );
            this.tbSendBox.TabIndex = 0;
            this.tbSendBox.KeyDown += new System.Windows.Forms.KeyEventHandler( this.tbSendBox_KeyDown );
            // 
            // adPanel1
            // 
            this.adPanel1.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left ) ) );
            
            this.adPanel1.BackColor = System.Drawing.Color.DimGray;
            
            
            this.adPanel1.Cursor = System.Windows.Forms.Cursors.Default;
            
            this.adPanel1.Location = new System.Drawing.Point( 12, 320 );
            this.adPanel1.Name = "adPanel1";
            this.adPanel1.Size = new System.Drawing.Size( 110, 25 );
            this.adPanel1.TabIndex = 8;
            // 
            // adPanel2
            // 
            this.adPanel2.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right ) ) );
            
            this.adPanel2.BackColor = System.Drawing.Color.DimGray;
            
            
            this.adPanel2.Cursor = System.Windows.Forms.Cursors.Default;
            
            this.adPanel2.Location = new System.Drawing.Point( 385, 320 );
            this.adPanel2.Name = "adPanel2";
            this.adPanel2.Size = new System.Drawing.Size( 110, 25 );
            this.adPanel2.TabIndex = 9;
            // 
            // chatBox1
            // 
            this.chatBox1.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left )
                        | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.chatBox1.Location = new System.Drawing.Point( 12, -87 );
            this.chatBox1.Name = "chatBox1";
            this.chatBox1.Size = new System.Drawing.Size( 483, 311 );
            this.chatBox1.TabIndex = 10;
            // 
            // m_menu
            // 
            this.m_menu.Location = new System.Drawing.Point( 12, 12 );
            this.m_menu.Name = "m_menu";
            this.m_menu.Size = new System.Drawing.Size( 376, 47 );
            this.m_menu.TabIndex = 11;
            this.m_menu.Text = "menuPanel1";
            this.m_menu.Visible = false;
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler( this.timer1_Tick );
            // 
            // frmTabChat
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb( ( ( int )( ( ( byte )( 156 ) ) ) ), ( ( int )( ( ( byte )( 156 ) ) ) ), ( ( int )( ( ( byte )( 156 ) ) ) ) );
            this.ClientSize = new System.Drawing.Size( 407, 333 );
            this.ControlBox = false;
            this.Controls.Add( this.m_menu );
            this.Controls.Add( this.chatBox1 );
            this.Controls.Add( this.adPanel2 );
            this.Controls.Add( this.adPanel1 );
            this.Controls.Add( this.tbSendBox );
            this.MaximizeBox = false;
            this.Name = "frmTabChat";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "frmTabChat";
            this.ResumeLayout( false );
            this.PerformLayout();

        } // InitializeComponent

        #endregion
    }
}
