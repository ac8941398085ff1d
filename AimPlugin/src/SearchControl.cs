/*
 * Provides the AIM search panel: an e-mail box whose text is sent as a search when the AIM session
 * is logged in. Search and SearchByUin store the host's callback in endSearch and subscribe to the
 * current session's results event before sending the query. The results event handler turns the
 * addresses into rows and passes them to whichever callback was stored last. Dispose removes the
 * handler from the session again.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ECommunicator.PluginSDK;
using csammisrun.OscarLib;

namespace AimPlugin
{
    public class SearchControl : UserControl, ISearchControl
    {
        #region VisualComponents
        private System.ComponentModel.IContainer components = null;
        
        /// <summary>
        /// Besides the designer components, the results handler is removed from the session that
        /// protocol.aim holds at the time of disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
                protocol.aim.SearchByEmailResults -= new SearchByEmailResultsHandler(aim_SearchByEmailResults);
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lEmail = new System.Windows.Forms.Label();
            tbEmail = new System.Windows.Forms.TextBox();
            this.SuspendLayout();

            this.lEmail.AutoSize = true;
            this.lEmail.Location = new System.Drawing.Point(3, 6);
            this.lEmail.Name = "lEmail";
            this.lEmail.Size = new System.Drawing.Size(35, 13);
            this.lEmail.TabIndex = 0;
            this.lEmail.Text = "E-mail";
            // 
            // tbEmail
            // 
            this.tbEmail.Location = new System.Drawing.Point(44, 3);
            this.tbEmail.Name = "tbEmail";
            this.tbEmail.Size = new System.Drawing.Size(129, 20);
            this.tbEmail.TabIndex = 1;

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tbEmail);
            this.Controls.Add(this.lEmail);
            this.Name = "SearchControl";
            this.Size = new System.Drawing.Size(176, 150);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private Label lEmail;
        private TextBox tbEmail;
        #endregion VisualComponents

        /// <summary>
        /// Holds the callback shared between the two search methods and the results handler; each
        /// new search replaces it.
        /// </summary>
        ResoultsDelegate endSearch;
        PluginHost Host;
        Protocol protocol;
        public SearchControl(PluginHost pHost)
            : base()
        {
            InitializeComponent();

            Host = pHost;
            // The session is read through protocol.aim at each use rather than cached here, so a
            // session made by a later connect is the one used.
            protocol = (Protocol)Host.GetProtocol("AIM");
        }

        /// <summary>
        /// Connect replaces the session, so the handler is put on the current one at each search.
        /// </summary>
        void Listen()
        {
            // Removing first keeps at most one subscription. Delegates for the same target and
            // method compare equal, and removing one that is absent does nothing, so repeated
            // searches don't deliver results twice.
            protocol.aim.SearchByEmailResults -= new SearchByEmailResultsHandler(aim_SearchByEmailResults);
            protocol.aim.SearchByEmailResults += new SearchByEmailResultsHandler(aim_SearchByEmailResults);
        }

        void aim_SearchByEmailResults(Session sess, string email, string[] results)
        {
            // Results {"a@x", "b@y"} become two rows, each a one-element array.
            List<object[]> rows = new List<object[]>();
            foreach (string s in results)
            {
                rows.Add(new object[] { s });
            }
            // Results go to whichever delegate the latest Search or SearchByUin stored, each
            // address as a one-column row.
            endSearch(rows, null);
        }

        #region ISearchControl Members

        public void Reset()
        {
            // Only the query text is cleared; the stored callback stays.
            tbEmail.Text = "";
        }

        public void Search(ResoultsDelegate pEndSearch)
        {
            endSearch = pEndSearch;
            // When offline, no search is sent and pEndSearch is never called, so the caller gets
            // no results callback.
            if (protocol.aim.LoggedIn)
            {
                Listen();
                protocol.aim.SearchUsersByEmail(tbEmail.Text);
            }
            else
                MyMessageBox.Show("Please connect first", "Aim");
        }

        public UserControl GetControl()
        {
            return this;
        }

        /// <summary>
        /// The UIN is sent through the same e-mail search that Search uses.
        /// </summary>
        public void SearchByUin(ResoultsDelegate pEndSearch, string pUin)
        {
            endSearch = pEndSearch;
            if (protocol.aim.LoggedIn)
            {
                Listen();
                protocol.aim.SearchUsersByEmail(pUin);
            }
            else
                MyMessageBox.Show("Please connect first", "Aim");
        }

        #endregion
    }
}
