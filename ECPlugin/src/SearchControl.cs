/*
 * Lets the user choose a search mode, sends the matching request to the plugin, and reports
 * results through the plugin's OnSearchDone event. Search stores the caller's callback, so it must
 * run before results arrive. The event handler then hands the results to that callback and updates
 * the status label. Both paths switch to the UI thread with BeginInvoke when called from another
 * thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ECommunicator.PluginSDK;

namespace ECPlugin
{
    public class SearchControl : UserControl, ISearchControl
    {
        private ElveNexChatPlugin m_plugin;
        private ResoultsDelegate m_end;

        private IContainer components;
        private RadioButton radioButton1;
        private RadioButton radioButton2;
        private TextBox textBox1;
        private TextBox textBox2;
        private RadioButton radioButton3;
        private RadioButton radioButton4;
        private Label label1;
        private RadioButton radioButton5;
        private TextBox textBox3;

        public SearchControl(ElveNexChatPlugin pPlugin)
        {
            InitializeComponent();
            m_plugin = pPlugin;
            m_plugin.OnSearchDone += new ResoultsDelegate(m_plugin_OnSearchDone);
        }

        /// <summary>
        /// Re-posts itself to the UI thread when needed, since it touches label1 and may be raised
        /// from elsewhere.
        /// </summary>
        void m_plugin_OnSearchDone(List<object[]> pTab, params object[] pParam)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new ResoultsDelegate(m_plugin_OnSearchDone), new object[] { pTab, pParam });
                return;
            }

            // Example: 10 results with pParam[0] "20" and pParam[1] "0" give k = 20 and n = 20,
            // shown as 20 of 20.
            int k = pTab.Count + int.Parse(pParam[0].ToString()) - 10;
            int n = int.Parse(pParam[1].ToString());
            if (n == 0)
                n = k;

            // The callback always receives the results, even when the label then reports the end
            // of the search.
            m_end(pTab, pParam);
            
            if (k <= 0 || pTab.Count == 0)
            {
                label1.Text = "End of search / No users found";
                return;
            }

            label1.Text = Tools.GetString("Display {0} of {1}", k, n);
        }

        #region ISearchControl Members

        public void Reset()
        {
            textBox1.Clear();
            textBox2.Clear();
            label1.Text = "";
            radioButton1.Checked = true;
            m_plugin.SearchReset();
        }

        public void Search(ResoultsDelegate pEndSearch)
        {
            m_end = pEndSearch;

            // Only the first checked button in this order is used; the online and offline buttons
            // are hidden in the layout.
            if (radioButton1.Checked)
                m_plugin.SearchByUin(textBox1.Text);
            else if (radioButton2.Checked)
                m_plugin.SearchByNick(textBox2.Text);
            else if (radioButton5.Checked)
                m_plugin.SearchByEmail(textBox3.Text);
            else if (radioButton3.Checked)
                m_plugin.SearchOnline();
            else if (radioButton4.Checked)
                m_plugin.SearchOffline();

            if (InvokeRequired)
            {
                BeginInvoke(new VoidHandler(SetLabel));
                return;
            }

            SetLabel();
        }

        private void SetLabel()
        {
            label1.Text = m_plugin.isConnected ? "Searching..." : "Not connected to EC network";
        }

        public UserControl GetControl()
        {
            return this;
        }

        #endregion

        /// <summary>
        /// Shared by all five radio buttons: it shows only the text box for the chosen mode and
        /// resets the plugin's search on every change.
        /// </summary>
        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {
            textBox1.Visible = radioButton1.Checked;
            textBox2.Visible = radioButton2.Checked;
            textBox3.Visible = radioButton5.Checked;
            m_plugin.SearchReset();
        }

        #region ISearchControl Members


        public void SearchByUin(ResoultsDelegate pEndSearch, string pUin)
        {
            // Setting Checked can raise the change handler, which resets the plugin's search
            // before the new query.
            radioButton1.Checked = true;
            textBox1.Text = pUin;
            Search(pEndSearch);
        }

        #endregion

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
            this.radioButton1 = new RadioButton();
            this.radioButton2 = new RadioButton();
            this.textBox1 = new TextBox();
            this.textBox2 = new TextBox();
            this.radioButton3 = new RadioButton();
            this.radioButton4 = new RadioButton();
            this.label1 = new Label();
            this.radioButton5 = new RadioButton();
            this.textBox3 = new TextBox();
            this.SuspendLayout();
            // 
            // radioButton1
            // 
            this.radioButton1.AutoSize = true;
            this.radioButton1.Location = new Point(3, 4);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.Size = new Size(44, 17);
            this.radioButton1.TabIndex = 3;
            this.radioButton1.TabStop = true;
            this.radioButton1.Text = "UIN";
            this.radioButton1.UseVisualStyleBackColor = true;
            this.radioButton1.CheckedChanged += new EventHandler(this.radioButton1_CheckedChanged);
            // 
            // radioButton2
            // 
            this.radioButton2.AutoSize = true;
            this.radioButton2.Location = new Point(3, 30);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.Size = new Size(73, 17);
            this.radioButton2.TabIndex = 4;
            this.radioButton2.TabStop = true;
            this.radioButton2.Text = "Nickname";
            this.radioButton2.UseVisualStyleBackColor = true;
            this.radioButton2.CheckedChanged += new EventHandler(this.radioButton1_CheckedChanged);
            // 
            // textBox1
            // 
            this.textBox1.Location = new Point(100, 3);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new Size(103, 20);
            this.textBox1.TabIndex = 5;
            // 
            // textBox2
            // 
            this.textBox2.Location = new Point(100, 29);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new Size(103, 20);
            this.textBox2.TabIndex = 6;
            // 
            // radioButton3
            // 
            this.radioButton3.AutoSize = true;
            this.radioButton3.Location = new Point(3, 79);
            this.radioButton3.Name = "radioButton3";
            this.radioButton3.Size = new Size(67, 17);
            this.radioButton3.TabIndex = 8;
            this.radioButton3.TabStop = true;
            this.radioButton3.Text = "All online";
            this.radioButton3.UseVisualStyleBackColor = true;
            this.radioButton3.Visible = false;
            this.radioButton3.CheckedChanged += new EventHandler(this.radioButton1_CheckedChanged);
            // 
            // radioButton4
            // 
            this.radioButton4.AutoSize = true;
            this.radioButton4.Location = new Point(3, 102);
            this.radioButton4.Name = "radioButton4";
            this.radioButton4.Size = new Size(67, 17);
            this.radioButton4.TabIndex = 9;
            this.radioButton4.TabStop = true;
            this.radioButton4.Text = "All offline";
            this.radioButton4.UseVisualStyleBackColor = true;
            this.radioButton4.Visible = false;
            this.radioButton4.CheckedChanged += new EventHandler(this.radioButton1_CheckedChanged);
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label1.AutoSize = true;
            this.label1.Location = new Point(3, 186);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0, 13);
            this.label1.TabIndex = 10;
            // 
            // radioButton5
            // 
            this.radioButton5.AutoSize = true;
            this.radioButton5.Location = new Point(3, 56);
            this.radioButton5.Name = "radioButton5";
            this.radioButton5.Size = new Size(50, 17);
            this.radioButton5.TabIndex = 11;
            this.radioButton5.TabStop = true;
            this.radioButton5.Text = "Email";
            this.radioButton5.UseVisualStyleBackColor = true;
            this.radioButton5.CheckedChanged += new EventHandler(this.radioButton1_CheckedChanged);
            // 
            // textBox3
            // 
            this.textBox3.Location = new Point(100, 55);
            this.textBox3.Name = "textBox3";
            this.textBox3.Size = new Size(103, 20);
            this.textBox3.TabIndex = 12;
            // 
            // SearchControl
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.Controls.Add(this.radioButton5);
            this.Controls.Add(this.textBox3);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.radioButton4);
            this.Controls.Add(this.radioButton3);
            this.Controls.Add(this.radioButton2);
            this.Controls.Add(this.radioButton1);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.textBox2);
            this.DoubleBuffered = true;
            this.Name = "SearchControl";
            this.Size = new Size(208, 202);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
