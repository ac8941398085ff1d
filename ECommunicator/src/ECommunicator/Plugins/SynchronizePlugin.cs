/*
 * Lets the user review the differences between the local and server contact lists, then applies
 * and uploads them. ControlLoad runs the fetch worker and blocks on a modal wait box until m_local
 * and m_server hold only the names unique to each side. OnPaint lists local-only names (sending
 * icon) and then server-only names (receiving icon) in 22-pixel rows. A left click on a row drops
 * that name from the sync. The Synchronize button runs DoUpdate on a new thread, which adds the
 * remaining server contacts to the host, removes the dropped local ones, and posts the whole
 * resulting list to the server.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using ECommunicator.PluginSDK;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Net;
using System.ComponentModel;
using System.Security.Principal;
using Microsoft.Win32;
using ECommunicator.Classes;
using System.Drawing.Drawing2D;
using ECommunicator.Forms;
using System.Threading;

namespace ECommunicator.Plugins {
    public sealed partial class SynchronizePlugin : PluginControl {
        private Button button1;
        
        /// <summary>
        /// Local-only names after the compare; contacts left here stay on the host and are included
        /// in the upload.
        /// </summary>
        Dictionary<string, List<Contact>> m_local;
        /// <summary>
        /// Server-only names; contacts still here when Synchronize is pressed are added to the
        /// host.
        /// </summary>
        Dictionary<string, List<Contact>> m_server;

        /// <summary>
        /// Contact groups the user dropped from the local side; DoUpdate removes them from the
        /// host.
        /// </summary>
        List<List<Contact>> m_localRemove;
        private BackgroundWorker backgroundWorker1;
        
        
        frmWait m_wait;
        bool m_failed;

        private void InitializeComponent() {
            this.button1 = new System.Windows.Forms.Button();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.button1.Location = new System.Drawing.Point(3, 403);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(736, 23);
            this.button1.TabIndex = 2;
            this.button1.Text = "Synchronize";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // SynchronizePlugin
            // 
            this.Controls.Add(this.button1);
            this.Name = "SynchronizePlugin";
            this.Size = new System.Drawing.Size(742, 429);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// InitializeComponent must run before RunWorkerAsync, because it creates the worker and
        /// wires its handlers. pObject is handed to the worker, which casts it to the local
        /// contacts grouped by name.
        /// </summary>
        public override void ControlLoad(PluginHost pHost, object pObject) {
            base.ControlLoad(pHost, pObject);
            InitializeComponent();
            m_wait = new frmWait();
            backgroundWorker1.RunWorkerAsync(pObject);
            // Blocks until RunWorkerCompleted calls ForceClose, so m_failed and both lists are
            // settled when this returns.
            m_wait.ShowDialog();
            // A failed fetch is told once the wait box is closed, and closes the panel once the
            // main window has added it.
            if (m_failed) {
                MyMessageBox.Show.Invoke("Error while getting contact list from server", string.Empty);
                Host.BeginInvoke(new VoidHandler(delegate { Dispose(true); }));
            }
        }

        private void button1_Click(object sender, EventArgs e) {
            frmWait pwait = new frmWait();
            // The wait box is modal on the UI thread while DoUpdate runs on its own thread;
            // DoUpdate closes the box through Invoke.
            new Thread(new ParameterizedThreadStart(DoUpdate)).Start(pwait);
            pwait.ShowDialog();
        }

        private void DoUpdate(object o) {
            // Invoke blocks until the host changes finish on the UI thread, so the contact list
            // serialized below already includes the additions and removals.
            base.Invoke(new VoidHandler(delegate {
                foreach (List<Contact> lc in m_server.Values) {
                    foreach (Contact c in lc) {
                        Host.AddContact(c);
                    }
                }
            
                foreach (List<Contact> lc in m_localRemove) {
                    foreach (Contact c in lc) {
                        Host.RemoveContact(c);
                    }
                }
            }));

            try {
                using (StringWriter sw = new StringWriter()) {
                    string a = SToolkit.Crypt.HashMD5(Host.Storage.GetString("ec.account").ToLower());
                    string p = SToolkit.Crypt.HashMD5(Host.Storage.GetString("ec.password").ToLower());
                    XmlSerializer xmlSer = new XmlSerializer(typeof(List<Contact>));
                    xmlSer.Serialize(sw, Host.GetContactList());
                    // Reverses the decoding in DoWork: XML, then UTF-8, compression and Base64;
                    // the result is URL-encoded into the form body.
                    byte[] dataPrim = SToolkit.Text.Compress(System.Text.Encoding.UTF8.GetBytes(sw.ToString()));
                    string data = Convert.ToBase64String(dataPrim);

                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create((string)Tools.UserAppDataRegistry.GetValue("synch.server", "http://messenger.example") + "/synch/set.php");
                    string postData = Tools.GetString("a={0}&p={1}&d={2}", 
                        SToolkit.Text.UrlEncode(a), 
                        SToolkit.Text.UrlEncode(p), 
                        SToolkit.Text.UrlEncode(data));
                    req.Timeout = 5000;
                    req.Method = "POST";
                    req.ContentLength = postData.Length;
                    req.Pipelined = true;
                    req.Proxy = null;
                    req.ContentType = "application/x-www-form-urlencoded";
                    req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    using (StreamWriter sr = new StreamWriter(req.GetRequestStream())) {
                        sr.Write(postData);
                        sr.Close();
                    }

                    WebResponse resp = req.GetResponse();
                    StreamReader reader = new StreamReader(resp.GetResponseStream());
                    string result = reader.ReadToEnd();
                    reader.Dispose();

                    // A reply of "no" in any case means the server refused the update; the wait
                    // box closes and the panel stays open.
                    if (string.Equals(result, "no", StringComparison.InvariantCultureIgnoreCase)) {
                        frmWait frm = (frmWait)o;
                        if (frm.Visible) {
                            base.Invoke(new VoidHandler(frm.ForceClose));                            
                        }
                        MyMessageBox.Show.Invoke("Cannot update contact list on server. Please check EC account/password and try again.", string.Empty);
                        return;
                    }
                }
            }
            catch {
                // On any exception the panel also stays open, so the user can press Synchronize
                // again.
                frmWait frm = (frmWait)o;
                if (frm.Visible) {
                    base.Invoke(new VoidHandler(frm.ForceClose));
                }
                MyMessageBox.Show.Invoke("Error while sending contact list to server. Please try again later.", string.Empty);
                return;
            }

            // On success the wait box closes, a message is shown and the panel disposes itself on
            // the UI thread.
            frmWait frm2 = (frmWait)o;
            if (frm2.Visible) {
                base.Invoke(new VoidHandler(frm2.ForceClose));
            }
            MyMessageBox.Show.Invoke(Tools.GetLocalString("Work completed"), string.Empty);
            base.Invoke(new VoidHandler(
                delegate {
                    Dispose(true);
                }));
        }

        /// <summary>
        /// One-based index of the first row drawn; the wheel moves it 4 rows at a time within 1 to
        /// the total row count.
        /// </summary>
        int m_top = 1;
        /// <summary>
        /// Name of the row under the mouse, set by OnMouseMove; empty when there is none.
        /// </summary>
        string m_activeKey = string.Empty;
        /// <summary>
        /// True when the active row belongs to m_local, false when it belongs to m_server.
        /// </summary>
        bool m_activeSend = false;
        

        /// <summary>
        /// pIndex and pTop are passed by ref across the two calls, so server rows continue the
        /// numbering and vertical position after the local rows. Rows before m_top are counted but
        /// not drawn. Example: with m_top = 5, rows 1 to 4 are skipped and row 5 is drawn at y = 0.
        /// Drawing stops at the first row that would overlap button1.
        /// </summary>
        private void DrawList(Dictionary<string, List<Contact>> pDict, ref int pIndex, ref int pTop, bool pSend, System.Drawing.Graphics pG) {
            Bitmap removeBmp = Global.Skin.GetBitmap("transfers\\remove.png");
            Bitmap sendingBmp = Global.Skin.GetBitmap(pSend ? "transfers\\sending.png" : "transfers\\receiving.png");
            // Half heights center each icon on the row's middle line at pTop + 11.
            int removeH = removeBmp.Height / 2;
            int sendingH = sendingBmp.Height / 2;
            foreach (KeyValuePair<string, List<Contact>> kvp in pDict) {
                pIndex++;
                if (pIndex >= m_top) {
                    if (pTop + 22 > button1.Top) {
                        break;
                    }
                    Rectangle rect = new Rectangle(0, pTop, this.Width, 22);
                    using (LinearGradientBrush lgb = new LinearGradientBrush(rect, Global.Skin.GBackColor1, Global.Skin.GBackColor2, LinearGradientMode.Vertical)) {
                        pG.FillRectangle(lgb, rect);
                    }
                    pG.DrawImageUnscaled(sendingBmp, Global.Skin.AvaX - 3, pTop + 11 - sendingH);

                    SizeF tS = pG.MeasureString(kvp.Key, Skin.BigFont);
                    // Text starts after the direction icon and is limited so that it stops before
                    // the remove icon.
                    Tools.DrawText(pG, kvp.Key, Skin.BigFont, sendingBmp.Width + Global.Skin.AvaX, pTop + 11 - tS.Height / 2f, false, this.Width - Global.Skin.AvaX - removeBmp.Width, Global.Skin.TextColor, Global.Skin);

                    pG.DrawImageUnscaled(removeBmp, this.Width - Global.Skin.AvaX - removeBmp.Width, pTop + 11 - removeH);
                    pTop += 22;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            int i = 0;
            int j = 0;
            e.Graphics.Clear(Global.Skin.BackColor1);
            // With both lists empty, a single message row is drawn instead of the lists.
            if (!NeedToSynch) {
                Tools.DrawRow(e.Graphics, 0, 0, Width, Global.Skin.AvaX, Tools.GetLocalString("Nothing to addremove"), Global.Skin);
                return;
            }

            DrawList(m_local, ref i, ref j, true, e.Graphics);
            DrawList(m_server, ref i, ref j, false, e.Graphics);
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            if (NeedToSynch == false) {
                return;
            }
            // A negative delta (wheel toward the user) scrolls down by four rows.
            if (e.Delta < 0) {
                m_top += 4;
            }
            else if (e.Delta > 0) {
                m_top -= 4;
            }
            // Example: 3 local and 2 server rows give a top index from 1 to 5.
            m_top = SToolkit.Misc.Clamp(m_top, 1, this.m_server.Count + this.m_local.Count);
            if (base.IsHandleCreated) {
                base.BeginInvoke(new VoidHandler(this.Invalidate));
            }
        }

        public bool NeedToSynch {
            get {
                return (m_server.Count > 0) || (m_local.Count > 0);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e) {
            if (NeedToSynch == false) {
                return;
            }
            if ((e.Button == MouseButtons.Left) && !string.IsNullOrEmpty(m_activeKey)) {
                if (m_activeSend) {
                    // The name's contacts are kept in m_localRemove, so DoUpdate removes them from
                    // the host even though the row disappears here.
                    m_localRemove.Add(m_local[m_activeKey]);
                    m_local.Remove(m_activeKey);
                }
                else {
                    // A dropped server-only name is discarded, so its contacts are never added to
                    // the host.
                    m_server.Remove(m_activeKey);
                }

                m_activeKey = string.Empty;
                this.Cursor = Cursors.Default;
                base.BeginInvoke(new VoidHandler(this.Invalidate));
            }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            if (NeedToSynch == false) {
                return;
            }

            m_activeKey = string.Empty;
            // Maps the pointer to a zero-based index over local rows followed by server rows.
            // Example: m_top = 3, e.Y = 30 and 3 local names give 3 + 1 - 1 = 3, which is the
            // first server name, the row drawn at y = 22 to 44. An index equal to the total
            // matches no row, and the key stays empty.
            int d = SToolkit.Misc.Clamp(m_top + e.Y / 22 - 1, 0, m_server.Count + m_local.Count);
            int i = 0;
            if (d < m_local.Count) {
                foreach (string w in m_local.Keys) {
                    if (i == d) {
                        m_activeKey = w;
                        m_activeSend = true;
                        break;
                    }
                    i++;
                }
            }
            else {
                i = 0;
                d -= m_local.Count;
                foreach (string w in m_server.Keys) {
                    if (i == d) {
                        m_activeKey = w;
                        m_activeSend = false;
                        break;
                    }
                    i++;
                }
            }
            if (!string.IsNullOrEmpty(m_activeKey)) {
                int mouseActive = e.Y / 22;
                Bitmap removeBmp = Global.Skin.GetBitmap("transfers\\remove.png");
                int removeH = removeBmp.Height / 2;
                // The remove icon's hit box on the pointed row, placed at the same position
                // DrawList uses; the hand cursor shows only inside it.
                Rectangle mouseRect = new Rectangle(this.Width - Global.Skin.AvaX - removeBmp.Width, 22 * mouseActive + 11 - removeH, removeBmp.Width, removeBmp.Height);
                if (mouseRect.Contains(e.X, e.Y)) {
                    this.Cursor = Cursors.Hand;
                    return;
                }
                this.Cursor = Cursors.Default;
            }
        }
    }
}
