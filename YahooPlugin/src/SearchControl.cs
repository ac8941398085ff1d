using System.Collections.Generic;
using System.Windows.Forms;
using ECommunicator.PluginSDK;

namespace YahooPlugin
{
    /// <summary>
    /// The Yahoo handler has no search packets, so the search panel only says so.
    /// </summary>
    public class SearchControl : UserControl, ISearchControl
    {
        public SearchControl(PluginHost _h)
        {
        }

        public void Reset()
        {
        }

        public void Search(ResoultsDelegate pEndSearch)
        {
            var res = new List<object[]>();
            res.Add(new object[] { "No search on yahoo available" });
            pEndSearch(res, null);
        }

        public void SearchByUin(ResoultsDelegate pEndSearch, string pUin)
        {
            Search(pEndSearch);
        }

        public UserControl GetControl()
        {
            return this;
        }
    }
}
