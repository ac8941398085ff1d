/*
 * Runs Skype user searches through the protocol's Skype object and turns the asynchronous results
 * into rows for the plugin host. Search and SearchByUin store the callback and mode in fields,
 * then start AsyncSearchUsers if the protocol is attached. The handler subscribed in the
 * constructor reads those fields when results arrive. In normal mode each user is filtered by the
 * form fields; in handle mode only the first exact handle match is kept. Each row holds handle,
 * full name and country.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SKYPE4COMLib;
using ECommunicator.PluginSDK;

namespace SkypePlugin
{
	public partial class SearchControl : UserControl, ISearchControl
	{
		/// <summary>
		/// Callback stored by the last Search or SearchByUin call; the results handler passes it
		/// the collected rows.
		/// </summary>
		ResoultsDelegate endSearch;
		public PluginHost Host;
		Protocol protocol;
		bool searchByUin;
		string pUin;

		public SearchControl(PluginHost pHost)
		{
			InitializeComponent();
			Host = pHost;
			protocol = (Protocol)Host.GetProtocol("Skype");
			protocol.skype.AsyncSearchUsersFinished += skype_AsyncSearchUsersFinished;
		}

		public void SearchByUin(ResoultsDelegate pEndSearch, string pUin)
		{
			endSearch = pEndSearch;
			this.pUin = pUin;
			searchByUin = true;
			if (protocol.Attached) protocol.skype.AsyncSearchUsers(pUin);
			else MyMessageBox.Show("Please connect first", "Skype");
		}

		private void skype_AsyncSearchUsersFinished(int Cookie, UserCollection pUsers)
		{
			List<object[]> results = new List<object[]>();
			foreach (User u in pUsers)
			{
				if (!searchByUin)
				{
					if (!string.IsNullOrEmpty(tbCountry.Text) && !u.Country.Equals(tbCountry.Text, StringComparison.OrdinalIgnoreCase))
						continue;
					if (!string.IsNullOrEmpty(tbProvince.Text) && !u.Province.Equals(tbProvince.Text, StringComparison.OrdinalIgnoreCase))
						continue;
					if (!string.IsNullOrEmpty(tbCity.Text) && !u.City.Equals(tbCity.Text, StringComparison.OrdinalIgnoreCase))
						continue;
					if (!string.IsNullOrEmpty(tbLang.Text) && !u.Language.Equals(tbLang.Text, StringComparison.OrdinalIgnoreCase))
						continue;
					// Index 2 is Unspecified, which skips the sex filter; index 0 requires a male
					// user and index 1 a female user.
					if (cSex.SelectedIndex != 2)
						switch (u.Sex)
						{
							case TUserSex.usexUnknown:
								if (cSex.SelectedIndex != 2) continue;
								break;
							case TUserSex.usexMale:
								if (cSex.SelectedIndex != 0) continue;
								break;
							case TUserSex.usexFemale:
								if (cSex.SelectedIndex != 1) continue;
								break;
						}
					if (cAge.SelectedIndex != 0)
					{
						// Age is the difference in calendar years only, so month and day are
						// ignored; index 7, the blank item, matches no case and keeps every user.
						int year = DateTime.Now.Year - u.Birthday.Year;
						switch (cAge.SelectedIndex)
						{
							case 1:
								if (year < 20 || year > 23) continue;
								break;
							case 2:
								if (year < 24 || year > 27) continue;
								break;
							case 3:
								if (year < 28 || year > 32) continue;
								break;
							case 4:
								if (year < 33 || year > 39) continue;
								break;
							case 5:
								if (year < 40 || year > 49) continue;
								break;
							case 6:
								if (year < 50) continue;
								break;
						}
					}
					if (chSkypeMe.Checked)
						if (u.OnlineStatus != TOnlineStatus.olsSkypeMe) continue;
					results.Add(new object[] { u.Handle, u.FullName, u.Country });
				}
				else
				{
					if (u.Handle == pUin)
					{
						results.Add(new object[] { u.Handle, u.FullName, u.Country });
						// Handle mode is cleared after the first exact match, so the next results
						// event is filtered as a normal search.
						searchByUin = false;
						break;
					}
				}
			}
			endSearch(results, null);
		}

		public void Reset()
		{
			tbNick.Text = "";
			cAge.SelectedIndex = 0;
			// Index 2 selects Unspecified, so a reset turns off the sex filter, as index 0 does
			// for age.
			cSex.SelectedIndex = 2;
			tbCity.Text = "";
			tbCountry.Text = "";
			tbProvince.Text = "";
			tbLang.Text = "";
		}
		public void Search(ResoultsDelegate pEndSearch)
		{
			endSearch = pEndSearch;
			searchByUin = false;
			if (protocol.Attached) protocol.skype.AsyncSearchUsers(tbNick.Text);
			else MyMessageBox.Show("Please connect first", "Skype");
		}
		public UserControl GetControl() { return this; }
	}
}
