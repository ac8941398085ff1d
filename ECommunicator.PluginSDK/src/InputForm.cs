/*
 * Modal prompt with one text box: the caller shows it and, on OK, reads EnteredText. Enter and Esc
 * press OK and Cancel through AcceptButton and CancelButton.
 */
using System.Windows.Forms;

namespace ECommunicator.PluginSDK
{
	/// <summary>
	/// Asks for one line of text (or several with pMultiline).
	/// </summary>
	public class InputForm : Form
	{
		private readonly TextBox m_text = new TextBox();

		public InputForm(string pPrompt, bool pMultiline)
		{
			Text = pPrompt;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			// Client height is 70 or 130. The box gets that height minus 48 (22 or 82), and the
			// buttons sit 32 above the bottom.
			ClientSize = new System.Drawing.Size(300, pMultiline ? 130 : 70);
			m_text.Multiline = pMultiline;
			m_text.SetBounds(8, 8, 284, ClientSize.Height - 48);
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			ok.SetBounds(136, ClientSize.Height - 32, 75, 24);
			// Localised through Tools.GetLocalString when the host has set it.
			Button cancel = new Button { Text = Tools.GetLocalString == null ? "Cancel" : Tools.GetLocalString("cancel"), DialogResult = DialogResult.Cancel };
			cancel.SetBounds(217, ClientSize.Height - 32, 75, 24);
			Controls.AddRange(new Control[] { m_text, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}

		public string EnteredText
		{
			get { return m_text.Text; }
		}
	}
}
