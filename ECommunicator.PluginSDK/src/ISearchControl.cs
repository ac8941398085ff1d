using System.Collections.Generic;
using System.Windows.Forms;

namespace ECommunicator.PluginSDK
{
	/// <summary>
	/// Invoked if the search is done.
	/// </summary>
	/// <param name="pTab">Table of results. First encounted column is UIN.</param>
	public delegate void ResoultsDelegate(List<object[]> pTab, params object[] pParam);
	/// <summary>
	/// This interface makes avaible to search.
	/// It must be lokkin ok in any case.
	/// </summary>
	public interface ISearchControl
	{
		/// <summary>
		/// Reset all values of control. This will invoked everytime.
		/// </summary>
		void Reset();
		/// <summary>
		/// Called when the search button is clicked.
		/// </summary>
		/// <param name="pEndSearch">Callback if results are done. Be carefull. OP needs it!
		/// Table of values show in resultsform.
		/// First encounted column must be UIN.</param>
		void Search(ResoultsDelegate pEndSearch);
		/// <summary>
		/// Searches a uin.
		/// </summary>
		/// <param name="pEndSearch">Callback</param>
		/// <param name="pUin">THe UIN.</param>
		void SearchByUin(ResoultsDelegate pEndSearch, string pUin);
		/// <summary>
		/// The control that must the UserControl.
		/// </summary>
		UserControl GetControl();
	}
}
