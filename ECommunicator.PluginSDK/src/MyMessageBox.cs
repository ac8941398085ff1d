using System.Windows.Forms;

namespace ECommunicator.PluginSDK
{
	/// <summary>
	/// Message and question boxes for plugins. The program replaces both with ones that reach its
	/// UI thread, since plugins call them from socket threads too.
	/// </summary>
	public static class MyMessageBox
	{
		public static StringStringHandler Show = delegate(string pText, string pCaption)
		{
			MessageBox.Show(pText, pCaption);
		};

		public static QuestionHandler QuestionBox = delegate(string pQuestion, VoidHandler pYes, VoidHandler pNo)
		{
			if (MessageBox.Show(pQuestion, "?", MessageBoxButtons.YesNo) == DialogResult.Yes)
			{
				if (pYes != null)
					pYes();
			}
			else if (pNo != null)
				pNo();
		};
	}
}
