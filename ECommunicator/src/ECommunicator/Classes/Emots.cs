/*
 * Maps emoticon codes to GIF files in the emots folder beside the executable and turns chat text
 * into HTML with those pictures inlined. The constructor builds one table from code to file path,
 * Parse scans text against it, and Show opens a reusable drop-down picker that passes the chosen
 * emoticon to the caller's handler.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using ECommunicator.Controls;
using ECommunicator.PluginSDK;
using ElroTor.CrashLog;
using System.Web;

namespace ECommunicator.Classes
{
	//-------------------------------------------------------------------------
	public sealed class Emots
	{
		//---------------------------------------------------------------------
		public Dictionary<string, string> m_emots;

		//---------------------------------------------------------------------
		public Emots()
		{
			m_emots = new Dictionary<string, string>();

			if (Directory.Exists(Path.Combine(Tools.GetExePath(), "emots")))
			{
				DirectoryInfo di = new DirectoryInfo(Path.Combine(Tools.GetExePath(), "emots"));
				FileInfo[] files = di.GetFiles("*.gif");
				foreach (FileInfo fi in files)
				{
					// The key is the lower-cased file name in angle brackets, e.g. 01.gif gives
					// <01>. The value is the full path.
					m_emots.Add("<" + Path.GetFileNameWithoutExtension(fi.FullName).ToLower() + ">", fi.FullName);
				}
			}

			Dictionary<string, string> compat = new Dictionary<string, string>
													{
														{":)", "<01>"},
														{":D", "<02>"},
														{":]", "<03>"},
														{":(", "<06>"},
														{":*", "<38>"},
														{":P", "<14>"},
														{";P", "<13>"},
														{":}", "<04>"},
														{":?", "<23>"},
														{";/", "<10>"},
														{";)", "<05>"},
														{";]", "<12>"},
														{":O", "<26>"},
														{";O", "<27>"},
													};
			// Renames some file codes to text shortcuts, e.g. the entry <01> becomes :) with the
			// same path. A shortcut whose numbered file is missing is never added, and the
			// numbered code no longer matches once it has been renamed.
			foreach (KeyValuePair<string, string> pair in compat)
			{
				if (m_emots.ContainsKey(pair.Value))
				{
					string oldv = m_emots[pair.Value];
					m_emots.Remove(pair.Value);
					m_emots.Add(pair.Key, oldv);
				}
			}
		}

		//---------------------------------------------------------------------
		public string Parse(string pSource)
		{
			// When the stored 'main.emots' flag is true, the text is only HTML-encoded and no
			// pictures are inserted.
			if (Forms.MainForm.m_guiHost.Storage.GetBool("main.emots"))
			{
				return HttpUtility.HtmlEncode(pSource);
			}
			StringBuilder html = new StringBuilder();
			for (int i = 0; i < pSource.Length; i++)
			{
				bool matched = false;

				// Tries every code at each position and takes the first match in the table's
				// enumeration order, ignoring case, so :d also matches :D. For 'a:)b', 'a' is
				// encoded, :) at index 1 becomes an img tag, i moves to 2, and the loop's ++ then
				// reaches 'b'.
				foreach (KeyValuePair<string, string> pair in m_emots)
				{
					if (i + pair.Key.Length <= pSource.Length)
					{
						string text = pSource.Substring(i, pair.Key.Length);
						if (String.Equals(text, pair.Key, StringComparison.InvariantCultureIgnoreCase))
						{
							matched = true;
							html.Append(String.Format("<img src=\"file://{0}\" />", pair.Value));
							i += pair.Key.Length - 1;
							break;
						}
					}
				}

				if (!matched)
				{
					html.Append(HttpUtility.HtmlEncode(pSource.Substring(i, 1)));
				}
			}
			return html.ToString();
		}

		//---------------------------------------------------------------------
		public void Show(Point pWhere, Control pOwner, StringHandler pClick)
		{
			// The drop-down is built on the first call and reused afterwards, so each later call
			// only swaps the handler that receives the choice.
			if (popup == null)
			{
				popup = new ToolStripDropDown();
				popup.Margin = Padding.Empty;
				popup.Padding = Padding.Empty;
				panel = new EmosPanel();
				host = new ToolStripControlHost(panel);
				host.Margin = Padding.Empty;
				host.Padding = Padding.Empty;
				popup.Items.Add(host);
				panel.Tag = popup;
			}
			panel.OnChoose = pClick;
			popup.Show(pOwner, pWhere);
		}

		//---------------------------------------------------------------------
		ToolStripDropDown popup;
		ToolStripControlHost host;
		EmosPanel panel;
	}
}
