/*
 * Lays out five labelled text boxes, an "Only available" check box and a status label. Search
 * trims the filled boxes into one query string, remembers the caller's callback and hands the
 * query to gg.MakeSearch. When gg raises OnSearchDone, the rows go to that callback and the label
 * shows how many came back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ECommunicator.PluginSDK;

namespace GGPlugin
{
    /// <summary>
    /// The GG public directory search: the filled fields become the key\0value\0 query, and the
    /// server's rows {FmNumber, name, info} go to the search window.
    /// </summary>
    public class SearchControl : UserControl, ISearchControl
    {
        GaduGadu gg;
        ResoultsDelegate m_end;
        Label label1 = new Label();
        CheckBox cbActive = new CheckBox();
        /// <summary>
        /// The directory keys and the boxes that fill them.
        /// </summary>
        Dictionary<string, TextBox> m_fields = new Dictionary<string, TextBox>();

        public SearchControl(GaduGadu pGG)
        {
            gg = pGG;
            gg.OnSearchDone += gg_OnSearchDone;
            // Rows are 26 px apart from y=3, so after five rows y is 133: the check box sits at
            // 133 and the status label at 159.
            int y = 3;
            foreach (string[] f in new string[][] { new string[] { "FmNumber", "GG number" }, new string[] { "nickname", "Nickname" },
                new string[] { "firstname", "First name" }, new string[] { "lastname", "Last name" }, new string[] { "city", "City" } })
            {
                Label l = new Label();
                l.Text = f[1];
                l.SetBounds(3, y + 3, 80, 18);
                TextBox tb = new TextBox();
                tb.SetBounds(85, y, 118, 20);
                Controls.Add(l);
                Controls.Add(tb);
                m_fields.Add(f[0], tb);
                y += 26;
            }
            cbActive.Text = "Only available";
            cbActive.SetBounds(3, y, 200, 20);
            label1.SetBounds(3, y + 26, 200, 18);
            Controls.Add(cbActive);
            Controls.Add(label1);
            Size = new Size(208, 202);
        }

        /// <summary>
        /// Comes on the reader thread; the search window reposts it to its own.
        /// </summary>
        void gg_OnSearchDone(List<object[]> pTab, params object[] pParam)
        {
            // m_end stays null until the first Search, so rows that arrive before then are only
            // counted.
            if (m_end != null)
                m_end(pTab, pParam);
            // BeginInvoke needs a window handle, so the count is not shown before the control has
            // one.
            if (IsHandleCreated)
                BeginInvoke(new VoidHandler(delegate { label1.Text = "Found: " + pTab.Count; }));
        }

        public void Reset()
        {
            foreach (TextBox tb in m_fields.Values)
                tb.Clear();
            cbActive.Checked = false;
            label1.Text = "";
        }

        public void Search(ResoultsDelegate pEndSearch)
        {
            // Each Search replaces the callback, so late rows from an earlier search reach the
            // newest callback.
            m_end = pEndSearch;
            StringBuilder query = new StringBuilder();
            // Example: nickname " Ala " with every other box blank gives "nickname\0Ala\0"; blank
            // boxes add nothing.
            foreach (KeyValuePair<string, TextBox> f in m_fields)
                if (f.Value.Text.Trim().Length > 0)
                    query.AppendFormat("{0}\0{1}\0", f.Key, f.Value.Text.Trim());
            if (cbActive.Checked)
                query.Append("ActiveOnly\01\0");
            gg.MakeSearch(query.ToString());
            // MakeSearch is called either way; only the label depends on isConnected.
            label1.Text = gg.isConnected ? "Searching..." : "Not connected to GG";
        }

        public void SearchByUin(ResoultsDelegate pEndSearch, string pUin)
        {
            // Reset clears the other boxes and the check box, so the number is the only query
            // term.
            Reset();
            m_fields["FmNumber"].Text = pUin;
            Search(pEndSearch);
        }

        public UserControl GetControl()
        {
            return this;
        }
    }
}
