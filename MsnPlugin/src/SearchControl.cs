using System.Collections.Generic;
using System.Windows.Forms;
using ECommunicator.PluginSDK;

namespace MsnPlugin
{
    public class SearchControl : UserControl, ISearchControl
    {
        private System.ComponentModel.IContainer components = null;

        #region Constructor
        /// <summary>
        /// The host argument is not kept or used.
        /// </summary>
        public SearchControl(PluginHost _h)
        {
            InitializeComponent();
        }
        #endregion

        #region Public Methods
        public void Reset()
        {
        }

        public void Search(ResoultsDelegate pEndSearch)
        {
            var res = new List<object[]>();
            res.Add(new object[] { "No search on msn available" });
            // The callback runs synchronously, before Search returns.
            pEndSearch(res, null);
        }

        /// <summary>
        /// pUin is ignored, so the result matches Search.
        /// </summary>
        public void SearchByUin(ResoultsDelegate pEndSearch, string pUin)
        {
            var res = new List<object[]>();
            res.Add(new object[] { "No search on msn available" });
            pEndSearch(res, null);
        }

        /// <summary>
        /// The control hands itself to the host for display.
        /// </summary>
        public UserControl GetControl()
        {
            return this;
        }
        #endregion

        #region Component Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
        }
        #endregion
    }
}
