/*
 * Searches stored chat history and shows the matching conversations. Pressing Enter in the text
 * box or clicking the search button starts a background worker, which runs the storage search off
 * the UI thread. Its progress callbacks first open a modal wait window. With the results they fill
 * the left list with one entry per contact, protocol and day, then close that window. Clicking an
 * entry reloads that day's messages from storage and renders them into the chat browser on the
 * right, but only after the browser's first document has loaded and the skin has been applied,
 * which m_ready records.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

using ECommunicator.Classes;
using ECommunicator.PluginSDK;

namespace ECommunicator.Forms
{
    public class frmHistorySearch : SkinForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox textBox1;
        private ECommunicator.Controls.ChatBox chatBox1;
        private ECommunicator.Controls.PageListbox pageListbox1;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;

        /// <summary>
        /// Strip holding the search label, text box and buttons. It starts 40 pixels plus the top
        /// shadow below the top margin, is 35 pixels tall and spans the width inside the side
        /// margins; the list and chat box are laid out beneath it.
        /// </summary>
        System.Drawing.Rectangle ButtonsRect
        {
            get
            {
                return new System.Drawing.Rectangle(
                    Global.Skin.Margin.Left,
                    Global.Skin.Margin.Top + 40 + Global.Skin.TopShadow.Height,
                    Width - Global.Skin.MarginLeftRight,
                    35);
            }
        }

        public frmHistorySearch()
        {
            InitializeComponent();

            // The handler unsubscribes itself, so only the first completed document applies the
            // skin.
            chatBox1.WB.DocumentComplete += WB_DocumentComplete;

            AddButton(HideAll, String.Empty, "common\\close.png", true, false);
            AddButton(searchClick, String.Empty, "icons\\search.png", true, false);

            // Moves the button at index 1 down by the strip's offset from the top margin so it
            // sits inside the strip.
            m_buttons[1].Button.TopAdd = ButtonsRect.Top - Global.Skin.Margin.Top;
            
            textBox1.Width = 260;

            pageListbox1.Location = new System.Drawing.Point(Global.Skin.Margin.Left + Global.Skin.AvaX, ButtonsRect.Bottom + 3);
            // Fills from 3 pixels under the strip down to the bottom margin.
            pageListbox1.Height = Height - Global.Skin.MarginTopBottom - ButtonsRect.Bottom;
            
            chatBox1.Location = new System.Drawing.Point(pageListbox1.Right + 3, pageListbox1.Top);
            // Takes the rest of the width after the list and a 3-pixel gap, leaving AvaX free on
            // the right as on the left.
            chatBox1.Width = Width - Global.Skin.MarginLeftRight - pageListbox1.Right - Global.Skin.AvaX - 3;
            chatBox1.Height = pageListbox1.Height;

            textBox1.Top = ButtonsRect.Top + 8;
            textBox1.Left += Global.Skin.Margin.Left;
            // Starts from the fixed 260 set above, so the final width is 260 minus the side
            // margins.
            textBox1.Width -= Global.Skin.MarginLeftRight;

            Text = ECommunicator.PluginSDK.Tools.GetLocalString.Invoke("historysearch");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.chatBox1 = new ECommunicator.Controls.ChatBox();
            this.pageListbox1 = new ECommunicator.Controls.PageListbox();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // textBox1
            // 
            this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBox1.Location = new System.Drawing.Point(233, 65);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(260, 20);
            this.textBox1.TabIndex = 0;
            this.textBox1.KeyUp += new System.Windows.Forms.KeyEventHandler(this.textBox1_KeyUp);
            // 
            // chatBox1
            // 
            this.chatBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.chatBox1.Location = new System.Drawing.Point(233, 91);
            this.chatBox1.Name = "chatBox1";
            this.chatBox1.Size = new System.Drawing.Size(301, 305);
            this.chatBox1.TabIndex = 2;
            // 
            // pageListbox1
            // 
            this.pageListbox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)));
            this.pageListbox1.Location = new System.Drawing.Point(12, 91);
            this.pageListbox1.Name = "pageListbox1";
            this.pageListbox1.Size = new System.Drawing.Size(215, 305);
            this.pageListbox1.TabIndex = 3;
            this.pageListbox1.OnListboxMouseClick += new System.Windows.Forms.MouseEventHandler(this.pageListbox1_OnListboxMouseClick);
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // frmHistorySearch
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(546, 408);
            this.Controls.Add(this.pageListbox1);
            this.Controls.Add(this.chatBox1);
            this.Controls.Add(this.textBox1);
            this.Name = "frmHistorySearch";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void searchClick()
        {
            // While a search is running the click does nothing; the text is read here on the UI
            // thread and handed to the worker as its argument.
            if (!backgroundWorker1.IsBusy)
                backgroundWorker1.RunWorkerAsync(textBox1.Text);
        }

        void WB_DocumentComplete(object sender, csExWB.DocumentCompleteEventArgs e)
        {
            chatBox1.WB.DocumentComplete -= WB_DocumentComplete;

            chatBox1.ApplySkin();

            m_ready = true;
        }

        // paint
        protected override void OnPaint(PaintEventArgs e)
        {
            DrawBackground(e.Graphics);

            System.Drawing.Rectangle r = ButtonsRect;
            using (System.Drawing.Drawing2D.LinearGradientBrush lgb = new System.Drawing.Drawing2D.LinearGradientBrush(
                   r, Global.Skin.GBackColor1, Global.Skin.GBackColor2, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            {
                e.Graphics.FillRectangle(lgb, r);
            }

            // The label is right-aligned to end at the text box's left edge by subtracting its
            // measured width.
            Tools.DrawText(e.Graphics, Tools.GetLocalString.Invoke("Type text to search"), Skin.BigFont,
                textBox1.Left - e.Graphics.MeasureString(Tools.GetLocalString.Invoke("Type text to search"), Skin.BigFont).Width,
                textBox1.Top,
                false, Width, Global.Skin.TextColor, Global.Skin);

            DrawButtons(e.Graphics);
            DrawText(e.Graphics);

            base.OnPaint(e);
        }

        private bool m_ready = false;

        private void pageListbox1_OnListboxMouseClick(object sender, MouseEventArgs e)
        {
            if (!m_ready) return;
            if (!String.IsNullOrEmpty(pageListbox1.SelectedItem))
            {
                // The tag is the search row stored by the progress handler: row[0] is the uin,
                // row[1] the protocol and row[2] a date parsed with the invariant culture, as when
                // the list entry was built.
                object[] row = pageListbox1.SelectedTag as object[];
                
                string uin = (string)row[0];
                string proto = (string)row[1];
                DateTime date = DateTime.Parse(row[2].ToString(),System.Globalization.CultureInfo.InvariantCulture);

                Contact from = Program.mf.GetContact(uin, proto);
                string fromname = from == null ? uin : from.Name;

                // Each returned row holds a sent flag, a uin, the message text and an
                // invariant-culture date string, read in that order below.
                List<object[]> history = Program.mf.Storage.GetHistory(uin, proto, date);

                // clear
                if (history.Count > 0)
                {
                    // The previous conversation is cleared before the day is shown; the else
                    // branch clears it too when nothing is found.
                    chatBox1.Body().innerHTML = "";
                    // Messages are gathered in one detached div and appended to the page in a
                    // single step.
                    IfacesEnumsStructsClasses.IHTMLElement container = chatBox1.CreateElement("div");

                    for (int i = 0; i < history.Count; i++)
                    {
                        IfacesEnumsStructsClasses.IHTMLElement element = null;
                        bool sent = Convert.ToBoolean(history[i][0]);
                        uin = Convert.ToString(history[i][1]);
                        string msg = Convert.ToString(history[i][2]);
                        // Stored times are converted to local time before display. uin and date
                        // are reused here, but fromname was fixed before the loop, so every
                        // received message carries the selected contact's name.
                        date = DateTime.Parse((string)history[i][3], System.Globalization.CultureInfo.InvariantCulture).ToLocalTime();

                        // Sent messages use the profile name and send styles; received ones use
                        // the contact name and receive styles.
                        if (sent)
                        {
                            element = Global.CreateChatElement(chatBox1.WB,
                                Global.Skin.ProfileName, msg, date.ToString("u"),
                                Global.Skin.SendNick,
                                Global.Skin.SendTime,
                                Global.Skin.SendMsg,
                                "send_chat");
                        }
                        else
                        {
                            element = Global.CreateChatElement(chatBox1.WB,
                                fromname, msg, date.ToString("u"),
                                Global.Skin.RecvNick,
                                Global.Skin.RecvTime,
                                Global.Skin.RecvMsg,
                                "recv_chat");
                        }

                        (container as IfacesEnumsStructsClasses.IHTMLDOMNode).appendChild(element as IfacesEnumsStructsClasses.IHTMLDOMNode);
                    }

                    chatBox1.AppendChild(container);
                    // Aligns the top of the new block with the top of the view.
                    container.scrollIntoView(true);
                }
                else
                {
                    chatBox1.Body().innerHTML = "";
                }
            }
        }

        private void textBox1_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Enter starts the same search as the button.
                e.Handled = true;
                searchClick();
            }
        }

        private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // The 0 report makes the UI thread open the wait window before the possibly slow
            // search runs.
            backgroundWorker1.ReportProgress(0); // show the frmWait
            List<object[]> results = Program.mf.Storage.SearchHistory((string)e.Argument);
            // The results reach the UI thread as the UserState of the 100 report.
            backgroundWorker1.ReportProgress(100, results);
        }

        frmWait m_frmWait = null;
        private void backgroundWorker1_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 0)
            {
                #region {SHOW FRMWAIT}
                m_frmWait = new frmWait();
                // ShowDialog blocks this handler but runs its own message loop, so the later 100
                // report is handled inside that loop and closes the window there.
                m_frmWait.ShowDialog();
                return;
                #endregion
            }

            #region {SHOW RESULTS}

            List<object []> results = e.UserState as List<object []>;

            pageListbox1.StartUpdate();
            pageListbox1.ClearItems();
            foreach (object[] o in results)
            {
                // Rows are kept only when the uin and protocol slots hold strings, and below only
                // when those strings are non-empty.
                if ((o[0] is string) && (o[1] is string))
                {
                    string uin = (string)o[0];
                    string proto = (string)o[1];
                    DateTime date = DateTime.Parse(o[2].ToString(), System.Globalization.CultureInfo.InvariantCulture);
                    if (!String.IsNullOrEmpty(uin) && !String.IsNullOrEmpty(proto))
                    {
                        Contact c = Program.mf.GetContact(uin, proto);
                        // Slots 0 to 3 take the contact name (or the uin when no contact is
                        // found), the protocol, the first ten characters of the "u" date form,
                        // which are its yyyy-MM-dd part, and the localized "at"; the format places
                        // them as name, protocol, at, date.
                        string s = Tools.GetString("{0} ({1}) {3} {2}", c == null ? uin : c.Name, proto, date.Date.ToString("u").Substring(0, 10), Tools.GetLocalString.Invoke("at"));
                        // Hits from the same contact, protocol and day produce the same label, so
                        // only the first is listed and its row becomes the tag.
                        if (pageListbox1.IndexOf(s) == -1) 
                        {
                            pageListbox1.AddItem(s, o);
                        }
                    }
                }
                // Lets the window keep painting while a long result list is added.
                System.Windows.Forms.Application.DoEvents();
            }
            pageListbox1.StopUpdate();

            try
            {
                // Any error from closing the wait window is ignored.
                m_frmWait.ForceClose();
            }
            catch { }
            #endregion
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // A search that failed never reports 100: its error closes the wait window here.
            if (e.Error != null)
            {
                try
                {
                    m_frmWait.ForceClose();
                }
                catch { }
                // A successful run has nothing left to do here, since the 100 report already
                // showed the results.
                MyMessageBox.Show.Invoke(e.Error.Message, string.Empty);
            }
        }
    }
}
