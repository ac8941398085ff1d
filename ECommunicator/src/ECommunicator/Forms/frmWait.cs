using System.Drawing;
using System.Windows.Forms;
using ECommunicator.Classes;
using ECommunicator.PluginSDK;

namespace ECommunicator.Forms
{
	/// <summary>
	/// A small "please wait" box, shown modal while work runs; the work ends it with ForceClose.
	/// </summary>
	public class frmWait : SkinForm
	{
		public frmWait()
		{
			m_canResize = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(220, 70 + Global.Skin.MarginTopBottom);
			Text = Tools.GetLocalString("please wait");
		}

		public void ForceClose()
		{
			m_skipClose = false;
			Close();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			DrawBackground(e.Graphics);
			DrawText(e.Graphics);
			Tools.DrawText(e.Graphics, Tools.GetLocalString("working..."), Skin.BigFont, Global.Skin.Margin.Left + Global.Skin.AvaX, Global.Skin.Margin.Top + 40, false, Width, Global.Skin.TextColor, Global.Skin);
			base.OnPaint(e);
		}
	}
}
