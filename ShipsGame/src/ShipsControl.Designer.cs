namespace ShipsGame
{
    partial class ShipsControl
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
            this.SuspendLayout();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.DoubleBuffered = true;
            this.Name = "ShipsControl";
            this.Size = new System.Drawing.Size(558, 330);
            this.Load += new System.EventHandler(this.ShipsControl_Load);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.ShipsControl_MouseMove);
            this.MouseClick += new System.Windows.Forms.MouseEventHandler(this.ShipsControl_MouseClick);
            this.ResumeLayout(false);
        }
    }
}
