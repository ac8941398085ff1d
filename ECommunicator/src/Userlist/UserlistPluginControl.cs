/*
 * Draws an owner-painted contact list in which each row is a MetaContact that groups one contact
 * per protocol under a shared display name, plus rows for file transfers and for the main form's
 * fixed items. ControlLoad fills the ContactList from the plugin host and restores each row's
 * expand state, order and pin flag from compressed storage, and ControlUnload writes them back.
 * Painting, hit testing and the visibility checks all walk the list from the top and add up row
 * heights, so rows of height 0 take no space and m_top is a pixel offset into that stack. A long
 * press on a contact starts a drag ("rolling"): the picked rows leave the list, the others animate
 * around a drop point, and on release every row gets a new SortIndex. Wheel and Page keys feed an
 * inertial scroll that a background thread runs, and a second thread ends the settle animation.
 */
namespace Userlist
{
    using ECommunicator.Plugins;
    using ECommunicator.PluginSDK;
    using ECommunicator.Properties;
    using ElroTor.CrashLog;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using Timer = System.Windows.Forms.Timer;

    /// <summary>
    /// The UI thread, the scroller thread and the animation-settle thread all share m_list, m_top
    /// and the animation fields. Rows are always laid out from x 0 across the full control width.
    /// </summary>
    public sealed class UserlistPluginControl : PluginControl
    {
        /// <summary>
        /// Backing store for m_animState; assign through the property so that its side effects run.
        /// </summary>
        private AnimState _m_animState;
        private ToolStripSeparator toolStripMenuItem3;
        private ToolStripMenuItem playGameToolStripMenuItem;
        private ToolStripMenuItem checkersToolStripMenuItem;
        private ToolStripMenuItem shipsToolStripMenuItem;
        private ToolStripMenuItem goToolStripMenuItem;
        /// <summary>
        /// Hide-offline checkbox state saved when a drag starts and put back by ChangeSearchBox
        /// once the list is Idle again.
        /// </summary>
        private bool m_oldHideOffline;
        public ToolStripMenuItem hideOfflineContactsToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem copyDescriptionToClipboardToolStripMenuItem;
        public const string C_GROUPS = "userlist.groups";
        /// <summary>
        /// Storage key for the saved scroll offset in pixels.
        /// </summary>
        public const string C_LAST_TOP = "userlist.lasttop";
        /// <summary>
        /// Storage key for the per-row state blob that ControlUnload writes and ControlLoad reads.
        /// </summary>
        public const string C_STATES = "userlist.states";
        /// <summary>
        /// Ticks every 100 ms to keep the transfer rows in step with the main form's transfer list.
        /// </summary>
        private Timer m_timer;
        /// <summary>
        /// Backing store for m_top; the setter clamps every write.
        /// </summary>
        private int _m_top;
        private ContextMenuStrip contextMenuStrip;
        private IContainer components;
        private ToolStripMenuItem groupSelectedToolStripMenuItem;
        private ContactList m_list;
        private TextBox textBox;
        private ToolStripMenuItem expandAllToolStripMenuItem;
        private ToolStripMenuItem shrinkAllToolStripMenuItem;
        private ToolStripMenuItem mergeToolStripMenuItem;
        private MyTextBox tbSearch;
        private ToolStripSeparator toolStripMenuItem2;
        private ToolStripMenuItem conferenceToolStripMenuItem;
        private ToolStripMenuItem resetContactsPlaceToolStripMenuItem;
        private ToolStripMenuItem renameContactToolStripMenuItem;
        private ToolStripMenuItem newContactToolStripMenuItem;
        private ToolStripMenuItem deleteAllToolStripMenuItem;
        /// <summary>
        /// True scrolls down (m_top grows) and false scrolls up.
        /// </summary>
        private bool m_scrollDirection;
        /// <summary>
        /// Countdown used once the scroll speed is 10 or less: the speed drops by one each time
        /// this reaches 0, then it restarts at 10.
        /// </summary>
        private int m_slowTicks;
        /// <summary>
        /// When set, the next left click is swallowed instead of being handled as a row click. This
        /// keeps the release that ends a drag from leaving delete mode.
        /// </summary>
        private bool m_ignoreStateClick;
        /// <summary>
        /// Arms m_ignoreStateClick once, on the first left-button move back inside the control
        /// after a drag left it sideways.
        /// </summary>
        private bool m_ignoreFirst;
        /// <summary>
        /// Row under the cursor at mouse-down. The roll timer drags it or uses it to decide whether
        /// the selection may be dragged.
        /// </summary>
        private MetaContact m_itemAtCursor;
        /// <summary>
        /// Non-null only between a mouse-down on a real contact and the first of three things: the
        /// 500 ms tick, a cancelling move, or mouse-up.
        /// </summary>
        private Timer m_rollTimer;
        private Point m_rollStart;
        /// <summary>
        /// Set when a diagonal move cancels a pending drag. Until mouse-up, the cursor's screen Y
        /// then drives m_top directly.
        /// </summary>
        private bool m_manualScroll;
        /// <summary>
        /// Delete mode draws remove icons on selected rows and routes a click on one of them to
        /// DeleteSelected.
        /// </summary>
        private ListState m_state;

        /// <summary>
        /// The setter does real work for each state. Rolling hides the cursor and the search box,
        /// and shows all contacts. Finishing starts a thread that waits for the rows to settle and
        /// then sets Idle. Idle shows the search box again on the UI thread.
        /// </summary>
        private AnimState m_animState
        {
            get
            {
                return this._m_animState;
            }
            set
            {
                this._m_animState = value;
                // Only Finishing starts the settle thread, and only once a window handle exists.
                if (value == AnimState.Finishing && base.IsHandleCreated)
                {
                    Cursor.Show();
                    // Updates only the target ScreenY values. ActScreenY keeps the current
                    // positions so that OnPaint can slide rows toward the new layout. Since the
                    // state is no longer Rolling, the targets have no 10 px gap and no room for
                    // dragged rows.
                    this.CalculateItemsY(false, true);
                    ThreadStart start = delegate
                    {
                        // IsAlive is always true for the running thread, so the loop ends only
                        // through the break once every row has reached its target.
                        while (Thread.CurrentThread.IsAlive)
                        {
                            bool settled = true;
                            for (int i = 0; i < this.m_list.Count; i++)
                            {
                                if (this.m_list[i].ScreenY != this.m_list[i].ActScreenY)
                                {
                                    settled = false;
                                    break;
                                }
                            }
                            if (settled)
                            {
                                // Setting Idle from this worker thread runs the Idle branch below,
                                // which has to marshal to the UI thread.
                                this.m_animState = AnimState.Idle;
                                break;
                            }
                            Thread.Sleep(10);
                        }
                    };
                    new Thread(start).Start();
                }
                if (value == AnimState.Idle)
                {
                    if (base.IsHandleCreated)
                    {
                        // Invoke blocks the worker until the UI thread has shown the search box
                        // and restored the hide-offline setting.
                        base.Invoke(new BoolHandler(this.ChangeSearchBox), new object[] { true });
                    }
                }
                else if ((value == AnimState.Rolling) && base.IsHandleCreated)
                {
                    // m_animStep is the pixel step for each painted frame. It is reset to 3 here because
                    // Finishing raises it by one on every frame.
                    this.m_animStep = 3;
                    Cursor.Hide();
                    // The text is cleared while the box is still visible. tbSearch_TextChanged
                    // therefore runs, makes every real contact visible again and resets m_top, so
                    // rows hidden by a filter can take part in the drag.
                    this.tbSearch.Text = string.Empty;
                    this.tbSearch.Visible = false;
                    // Turning hide-offline off gives offline contacts a height during the drag.
                    // The saved value is restored on Idle.
                    this.m_oldHideOffline = this.hideOfflineContactsToolStripMenuItem.Checked;
                    if (this.hideOfflineContactsToolStripMenuItem.Checked)
                    {
                        this.hideOfflineContactsToolStripMenuItem.Checked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread through Invoke from the Idle branch of m_animState.
        /// </summary>
        private void ChangeSearchBox(bool pVisible)
        {
            this.tbSearch.Visible = pVisible;
            this.hideOfflineContactsToolStripMenuItem.Checked = this.m_oldHideOffline;
        }

        private IntPtr m_handle = IntPtr.Zero;
        /// <summary>
        /// Pixels that m_top moves per scroller tick; 0 or less means the list is not coasting.
        /// </summary>
        private int m_scrollSpeed = 1;
        /// <summary>
        /// m_animStep is the number of pixels a row moves toward its target in each paint while the list
        /// is animating.
        /// </summary>
        private int m_animStep = 3;
        /// <summary>
        /// Static and shared by every instance: while true, contact-change events neither resort
        /// nor repaint.
        /// </summary>
        public static bool StopUpdate;
        /// <summary>
        /// Rows taken out of m_list during a drag. They are drawn as a block at the drop point and
        /// added back on release or cancel.
        /// </summary>
        private List<MetaContact> m_rolledItems = new List<MetaContact>();
        /// <summary>
        /// Time of the last repaint requested by UpdateTransfers, used to limit those repaints to
        /// about one a second.
        /// </summary>
        private TimeSpan last_update = new TimeSpan(DateTime.Now.Ticks);

        /// <summary>
        /// InitializeComponent must run first because UpdateIcons and the image lines set
        /// properties on the menu items it creates.
        /// </summary>
        public UserlistPluginControl()
        {
            this.InitializeComponent();
            this.UpdateIcons();
            this.checkersToolStripMenuItem.Image = Resources.warcaby;
            this.shipsToolStripMenuItem.Image = Resources.ships;
            this.goToolStripMenuItem.Image = Resources.go;
            this.m_timer = new Timer();
            this.m_timer.Interval = 100;
            this.m_timer.Tick += new EventHandler(this.transfer_timer_Tick);
            this.m_timer.Start();
        }

        /// <summary>
        /// Registers debug console commands. The Conditional attribute drops every call to it
        /// unless DEBUG is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void DebugCmds()
        {
            ECommunicator.Forms.DebugConsole.AddCommand("check_sortindex", new String_StringHandler(this.CheckSortIndexCmd));
            ECommunicator.Forms.DebugConsole.AddCommand("ru", new String_StringHandler(this.RefreshCmd));
            ECommunicator.Forms.DebugConsole.AddCommand("sb", new String_StringHandler(UserlistPluginControl.SetBreakOutCmd));
            ECommunicator.Forms.DebugConsole.AddCommand("GetIndexAtCursor", new String_StringHandler(this.IndexAtCursorCmd));
            ECommunicator.Forms.DebugConsole.AddCommand("scroll1", new String_StringHandler(this.ScrollCmd));
            ECommunicator.Forms.DebugConsole.AddCommand("start_scroll", new String_StringHandler(this.StartScrollCmd));
            ECommunicator.Forms.DebugConsole.AddCommand("sort", new String_StringHandler(this.SortCmd));
        }

        /// <summary>
        /// Runs on the UI timer. When the number of transfer rows differs from the main form's
        /// transfer list, it rebuilds those rows. Each transfer's ChangeHandler is pointed at
        /// UpdateTransfers so that progress changes also trigger throttled repaints.
        /// </summary>
        private void transfer_timer_Tick(object sender, EventArgs e)
        {
            List<Transfer> transfers = ECommunicator.Forms.MainForm.m_transfers;
            if (base.IsHandleCreated)
            {
                int transferRows = 0;
                for (int i = 0; i < this.m_list.Count; i++)
                {
                    if (this.m_list[i] is TransferContact)
                    {
                        transferRows++;
                    }
                }
                // Example: with 2 transfer rows and 3 transfers, both rows are removed and 3 new
                // ones are inserted. Equal counts skip the rebuild even if the transfers
                // themselves changed.
                if (transfers.Count != transferRows)
                {
                    // Only leading rows are removed, so this relies on transfer rows sitting at
                    // the front of the list.
                    while ((this.m_list.Count > 0) && (this.m_list[0] is TransferContact))
                    {
                        this.m_list.RemoveAt(0);
                    }
                    for (int j = 0; j < transfers.Count; j++)
                    {
                        TransferContact contact = new TransferContact(this);
                        contact.Tag = transfers[j];
                        transfers[j].ChangeHandler = new VoidHandler(this.UpdateTransfers);
                        this.m_list.Insert(contact);
                    }
                    base.BeginInvoke(new VoidHandler(this.Invalidate));
                }
                // Called on every tick, but UpdateTransfers repaints at most about once a second.
                this.UpdateTransfers();
            }
        }

        /// <summary>
        /// Bottom of the list area: the search box top while it is shown, otherwise the full
        /// control height.
        /// </summary>
        public int NewHeight
        {
            get
            {
                if (!this.tbSearch.Visible)
                {
                    return base.Height;
                }
                return this.tbSearch.Top;
            }
        }

        /// <summary>
        /// Every write is clamped between 0 and the total row height minus NewHeight. Example: rows
        /// totalling 600 px with NewHeight 451 allow offsets from 0 to 149.
        /// </summary>
        public int m_top
        {
            get
            {
                return this._m_top;
            }
            set
            {
                this._m_top = SToolkit.Misc.Clamp(value, 0, this.GetHeightUpTo(this.m_list.Count) - this.NewHeight);
            }
        }

        /// <summary>
        /// A null contact makes an empty placeholder row. Otherwise the contact joins the first row
        /// whose display name or member name equals its name, ignoring case, and only when there is
        /// no match does it get a new row of its own.
        /// </summary>
        private void Host_OnContactAdd(Contact pContact)
        {
            // Finds the first free "New contact (n)" name, counting n from 0. Example: if (0) and
            // (1) already exist, the new row is named "New contact (2)".
            if (pContact == null)
            {
                StringBuilder builder = new StringBuilder();
                int number = 0;
                do
                {
                    builder.Remove(0, builder.Length);
                    builder.AppendFormat("New contact ({0})", number++);
                }
                while (this.IsContactByDisplay(builder.ToString()));
                MetaContact newMeta = new MetaContact(this);
                newMeta.Display = builder.ToString();
                newMeta.Contacts = new Dictionary<string, Contact>();
                // State 0 is the collapsed 22 px layout. It overrides the expanded state that the
                // constructor sets.
                newMeta.State = 0;
                // SortIndex equal to the current count places the placeholder after every existing
                // row.
                newMeta.SortIndex = this.m_list.Count;
                this.m_list.Add(newMeta);
                base.Invalidate();
            }
            else
            {
                // Name matching ignores case, so "anna" on one protocol joins a row named "Anna".
                for (int i = 0; i < this.m_list.Count; i++)
                {
                    MetaContact meta = this.m_list[i];
                    if (string.Equals(meta.Display, pContact.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        this.TryToAdd(meta, pContact);
                        base.Invalidate();
                        return;
                    }
                    foreach (Contact member in meta.Contacts.Values)
                    {
                        if (string.Equals(member.Name, pContact.Name, StringComparison.InvariantCultureIgnoreCase))
                        {
                            this.TryToAdd(meta, pContact);
                            base.Invalidate();
                            return;
                        }
                    }
                }
                // A new row from a real contact keeps the constructor's expanded state and a
                // SortIndex of 0.
                MetaContact newMeta = new MetaContact(this);
                newMeta.Display = pContact.Name;
                newMeta.Contacts = new Dictionary<string, Contact>();
                // Contacts are keyed by protocol, so a row holds at most one contact per protocol.
                newMeta.Contacts.Add(pContact.Protocol, pContact);
                this.m_list.Add(newMeta);
                base.Invalidate();
            }
        }

        /// <summary>
        /// The scroller thread is started here because its loop runs only while IsHandleCreated is
        /// true.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            this.m_handle = base.Handle;
            // A background thread does not keep the process alive when the main threads exit.
            new Thread(new ThreadStart(this.userlist_scroller)) { IsBackground = true, Name = "userlist scroller" }.Start();
        }

        /// <summary>
        /// Repaints only when the row whose "EC" contact has this UIN (ignoring case) is visible.
        /// Only the first matching row is checked.
        /// </summary>
        private void TryToRefresh(string pUIN)
        {
            for (int i = 0; i < this.m_list.Count; i++)
            {
                MetaContact contact = this.m_list[i];
                // The "EC" key must exist before it is indexed, or the dictionary lookup would
                // throw.
                if (contact.Contacts.ContainsKey("EC") && string.Equals(contact.Contacts["EC"].UIN, pUIN, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (this.IsContactVisible(i))
                    {
                        if (base.InvokeRequired)
                        {
                            base.BeginInvoke(new VoidHandler(this.Invalidate));
                        }
                        else
                        {
                            base.Invalidate();
                        }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// When the row already has a contact for this protocol, that contact is kept and only
        /// gains the new UIN if it had none. The new contact object is then dropped.
        /// </summary>
        private void TryToAdd(MetaContact pMeta, Contact pContact)
        {
            if (pMeta.Contacts.ContainsKey(pContact.Protocol))
            {
                Contact contact = pMeta.Contacts[pContact.Protocol];
                if (string.IsNullOrEmpty(contact.UIN))
                {
                    contact.UIN = pContact.UIN;
                }
            }
            else
            {
                pMeta.Contacts.Add(pContact.Protocol, pContact);
            }
        }

        /// <summary>
        /// Removes the protocol entry from the first row whose contact matches. The row itself
        /// stays, even when it ends up with no contacts, and nothing is repainted.
        /// </summary>
        private void Host_OnContactRemove(Contact pContact)
        {
            for (int i = 0; i < this.m_list.Count; i++)
            {
                MetaContact contact = this.m_list[i];
                // ContainsKey comes first so that the indexer never throws for a row without this
                // protocol.
                if (contact.Contacts.ContainsKey(pContact.Protocol) && contact.Contacts[pContact.Protocol].Match(pContact))
                {
                    contact.Contacts.Remove(pContact.Protocol);
                    return;
                }
            }
        }

        /// <summary>
        /// The order matters. m_list has to exist before host events are subscribed and before
        /// contacts are added. Saved states are applied before the sort so that restored SortIndex
        /// values decide the order, and the row positions are computed last.
        /// </summary>
        public override void ControlLoad(PluginHost pHost, object pObject)
        {
            base.ControlLoad(pHost, pObject);
            // Existing transfers report changes to UpdateTransfers, just like those added later by
            // the timer.
            ECommunicator.Forms.MainForm.m_transfers.ForEach(t => t.ChangeHandler = new VoidHandler(this.UpdateTransfers));
            // Sixteen hex RGB strings. Each one becomes a numbered color item under the
            // contacts-colors menu, after "Default" and a separator.
            string[] colors = new string[] { "89a451 ", "648e51", "aeae50", "967141", "b4884f", "72a9ac", "6489b5", "6365c0", "7479b5", "7f60a3", "9e5fa2", "9a506b", "aa4b4b", "9a9a9a", "4e545d", "383838" };
            ToolStripMenuItem item = new ToolStripMenuItem();
            item.Text = "Default";
            // color_item_Click reads BackColor, not Tag, so the skin's second back color is what
            // "Default" applies.
            item.BackColor = Host.GetSkin().BackColor2;
            item.Tag = item.BackColor;
            item.Click += new EventHandler(this.color_item_Click);
            this.groupSelectedToolStripMenuItem.DropDown.Items.Add(item);
            this.groupSelectedToolStripMenuItem.DropDown.Items.Add("-");
            // Numbering starts at 1 and the format puts the localized word first, so the third
            // item reads as that word followed by 3.
            int index = 1;
            foreach (string color in colors)
            {
                ToolStripMenuItem colorItem = new ToolStripMenuItem();
                colorItem.BackColor = ColorTranslator.FromHtml("#" + color);
                colorItem.Text = Tools.GetString("{1} {0}", new object[] { index++, Tools.GetLocalString("color") });
                colorItem.Tag = colorItem.BackColor;
                colorItem.Click += new EventHandler(this.color_item_Click);
                this.groupSelectedToolStripMenuItem.DropDown.Items.Add(colorItem);
            }
            // Hands the designer container to the base class and adds the context menu to it.
            base.MyContainer = this.components;
            base.MyContainer.Add(this.contextMenuStrip);
            this.m_list = new ContactList(pHost);
            Host.OnContactAdd += new ContactHandler(this.Host_OnContactAdd);
            Host.OnContactRemove += new ContactHandler(this.Host_OnContactRemove);
            Host.OnContactChange += new ContactChangeHandler(this.Host_OnContactChange);
            // Feeding existing contacts through the add handler applies the same name-based
            // grouping as live additions.
            foreach (Contact contact in Host.GetContactList())
            {
                this.Host_OnContactAdd(contact);
            }
            FixedContact fixedContact = null;
            // Fixed rows follow the contact rows and carry no Display, so the saved-state lookup
            // below skips them.
            foreach (ECommunicator.Forms.MainForm.FixedItem fixedItem in ECommunicator.Forms.MainForm.FixedItems)
            {
                fixedContact = new FixedContact();
                fixedContact.Item = fixedItem;
                this.m_list.Add(fixedContact);
            }
            // The saved top, in pixels, is accepted when it is at least 0. Any other value falls
            // back to 0. The m_top setter then clamps it against the pixel range.
            int lastTop = Host.Storage.GetInt(C_LAST_TOP);
            if (lastTop >= 0)
            {
                this.m_top = lastTop;
            }
            else
            {
                this.m_top = 0;
            }
            // Blob layout, matching what ControlUnload writes: Base64 of the compressed bytes of
            // an Int32 count, then per entry a string key (the row's Display), a byte State, an
            // Int32 SortIndex and a bool AlwaysOnTop.
            string states = Host.Storage.GetString(C_STATES);
            if (!string.IsNullOrEmpty(states))
            {
                // Base64 decoding and decompression happen before the try block, so only read
                // errors below are caught.
                byte[] compressed = Convert.FromBase64String(states);
                byte[] buffer = SToolkit.Text.Decompress(compressed);
                using (MemoryStream serializationStream = new MemoryStream(buffer))
                using (BinaryReader reader = new BinaryReader(serializationStream))
                {
                    Dictionary<string, object[]> dictionary = new Dictionary<string, object[]>();
                    // A truncated stream or a format error discards everything read so far, so the
                    // rows keep their current values and no partial state is applied.
                    try
                    {
                        int count = reader.ReadInt32();
                        for (int i = 0; i < count; i++)
                        {
                            string key = reader.ReadString();
                            object[] values = new object[] { reader.ReadByte(), reader.ReadInt32(), reader.ReadBoolean() };
                            dictionary[key] = values;
                        }
                    }
                    catch (EndOfStreamException)
                    {
                        dictionary.Clear();
                    }
                    catch (FormatException)
                    {
                        dictionary.Clear();
                    }
                    for (index = 0; index < this.m_list.Count; index++)
                    {
                        object[] values;
                        // Rows are matched by display name, and only real contacts are restored.
                        // Transfer and fixed rows are left alone.
                        if (this.IsRealContact(this.m_list[index]) && dictionary.TryGetValue(this.m_list[index].Display, out values))
                        {
                            // The modulo keeps State at 0 or 1. For example, a stored 3 becomes
                            // expanded.
                            this.m_list[index].State = (byte) (((byte) values[0]) % 2);
                            this.m_list[index].SortIndex = (int) values[1];
                            if (values.Length > 2)
                            {
                                this.m_list[index].AlwaysOnTop = (bool) values[2];
                            }
                        }
                    }
                }
            }
            // Sorting now uses the restored SortIndex values.
            this.m_list.SortContacts();
            this.tbSearch.Select();
            this.hideOfflineContactsToolStripMenuItem.Checked = Host.Storage.GetBool(Consts.C_HIDE_OFFLINE);
            // Sets both current and target positions to the plain stacked layout, so the first
            // paint does not animate.
            this.CalculateItemsY(true, true);
        }

        /// <summary>
        /// Real contacts are any rows that are neither transfer rows nor fixed rows. Only these can
        /// be dragged, filtered, saved or restored.
        /// </summary>
        private bool IsRealContact(MetaContact pItem)
        {
            return (!(pItem is TransferContact) && !(pItem is FixedContact));
        }

        /// <summary>
        /// All event arguments are ignored: any change resorts the whole list and repaints, unless
        /// StopUpdate is set.
        /// </summary>
        private void Host_OnContactChange(string pUIN, string pDesc, Status pStatus, string pProtocol)
        {
            if (!StopUpdate)
            {
                this.SortAndPaint();
            }
        }

        /// <summary>
        /// True when the row at pIndex has a height, its bottom edge is at or below the top of the
        /// view, and it fits fully above NewHeight. Example: with m_top 30 and 22 px rows, row 0
        /// spans -30 to -8 and is not visible, while row 1 spans -8 to 14 and is.
        /// </summary>
        private bool IsContactVisible(int pIndex)
        {
            if ((this.m_list[pIndex].GetHeight() == 0) || (pIndex < 0) || (pIndex >= this.m_list.Count))
            {
                return false;
            }
            int rowTop = 0;
            for (int i = 0; i < this.m_list.Count; i++)
            {
                if (this.m_list[i].GetHeight() != 0)
                {
                    // Positions follow the idle layout, not the animated ActScreenY values.
                    Rectangle rectangle = new Rectangle(0, rowTop - this.m_top, base.Width, this.m_list[i].GetHeight());
                    // The walk stops at the first row that sticks out below the list area, so a
                    // row cut off at the bottom counts as not visible.
                    if ((rectangle.Bottom > this.NewHeight) || (i > pIndex))
                    {
                        break;
                    }
                    if (i == pIndex)
                    {
                        if (rectangle.Bottom >= 0)
                        {
                            return true;
                        }
                        return false;
                    }
                    rowTop += rectangle.Height;
                }
            }
            return false;
        }

        /// <summary>
        /// Saves the scroll offset and the per-row state, then unsubscribes and clears the list.
        /// Nothing is saved when there is no host.
        /// </summary>
        public override void ControlUnload()
        {
            ECommunicator.Forms.MainForm.m_transfers.ForEach(t => t.ChangeHandler = null);
            if (Host != null)
            {
                // The raw m_top is saved; ControlLoad clamps it again on the next load.
                Host.Storage.SetValue(C_LAST_TOP, this.m_top);
                Dictionary<string, object[]> dictionary = new Dictionary<string, object[]>();
                if (this.m_list != null)
                {
                    this.m_list.SortContacts();
                }
                // Transfer rows are removed before saving so they never end up in the state blob.
                this.m_list.RemoveTransfer();
                for (int i = 0; i < this.m_list.Count; i++)
                {
                    // Rows with an empty name are not saved, and for rows sharing a name only the
                    // first in sorted order is stored.
                    if (!string.IsNullOrEmpty(this.m_list[i].Display))
                    {
                        object[] values = new object[] { this.m_list[i].State, this.m_list[i].SortIndex, this.m_list[i].AlwaysOnTop };
                        if (!dictionary.ContainsKey(this.m_list[i].Display))
                        {
                            dictionary.Add(this.m_list[i].Display, values);
                        }
                    }
                }
                using (MemoryStream serializationStream = new MemoryStream())
                using (BinaryWriter writer = new BinaryWriter(serializationStream))
                {
                    writer.Write(dictionary.Count);
                    foreach (KeyValuePair<string, object[]> pair in dictionary)
                    {
                        writer.Write(pair.Key);
                        // The casts match the boxed types exactly, since State is a byte,
                        // SortIndex an int and AlwaysOnTop a bool. Any other cast of a boxed value
                        // would throw.
                        writer.Write((byte) pair.Value[0]);
                        writer.Write((int) pair.Value[1]);
                        writer.Write((bool) pair.Value[2]);
                    }
                    // Flushing before ToArray makes sure every byte the writer buffered is in the
                    // stream.
                    writer.Flush();
                    byte[] compressed = SToolkit.Text.Compress(serializationStream.ToArray());
                    Host.Storage.SetValue(C_STATES, Convert.ToBase64String(compressed));
                }
                // Removing the same handlers that ControlLoad added stops host events from
                // reaching a cleared list.
                Host.OnContactAdd -= new ContactHandler(this.Host_OnContactAdd);
                Host.OnContactRemove -= new ContactHandler(this.Host_OnContactRemove);
                Host.OnContactChange -= new ContactChangeHandler(this.Host_OnContactChange);
                this.m_list.Clear();
            }
        }

        /// <summary>
        /// Runs on its own thread about every 17 ms. Each pass moves m_top by the current speed,
        /// lowers the speed and queues a repaint. Writes to m_top come from this thread while the
        /// UI thread reads it.
        /// </summary>
        private void userlist_scroller()
        {
            while (Thread.CurrentThread.IsAlive && base.IsHandleCreated)
            {
                // A speed of 0 or less leaves the list still but keeps the thread alive for the
                // next scroll.
                if (this.m_scrollSpeed > 0)
                {
                    this.m_top += this.m_scrollDirection ? this.m_scrollSpeed : -this.m_scrollSpeed;
                    // Reaching the top (m_top 0 after clamping) stops the coast.
                    if ((this.m_top == 0) || (this.m_top == (this.GetHeightUpTo(this.m_list.Count) + this.NewHeight)))
                    {
                        this.m_scrollSpeed = 0;
                    }
                    // Above 10 the speed drops by 1 per tick. At 10 or below it drops by 1 only
                    // every 10 ticks. Example: speed 15 moves 15, 14 through 11 on successive
                    // ticks, then holds 10 for several ticks.
                    if (this.m_scrollSpeed <= 10)
                    {
                        this.m_slowTicks--;
                        if (this.m_slowTicks <= 0)
                        {
                            this.m_scrollSpeed--;
                            this.m_slowTicks = 10;
                        }
                    }
                    else
                    {
                        this.m_scrollSpeed--;
                    }
                    if (base.IsHandleCreated)
                    {
                        try
                        {
                            // BeginInvoke moves the repaint to the UI thread, since Invalidate is
                            // requested from this worker.
                            base.BeginInvoke(new VoidHandler(this.Invalidate));
                        }
                        catch (Exception exception)
                        {
                            Debug.WriteLine(exception.Message, exception.GetType().ToString());
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                Thread.Sleep(17);
            }
        }

        /// <summary>
        /// Each call adds 2 to the speed and clamps it to 5..500. Reversing direction resets the
        /// speed to 5. Example: from rest, three Page Down presses give 5, 7 and 9 px per tick. An
        /// Up press after that gives 5 px upward.
        /// </summary>
        private void ScrollList(bool pUp)
        {
            // The lower bound of 5 makes the first press visible even when the speed was 0 or
            // negative.
            this.m_scrollSpeed = SToolkit.Misc.Clamp(this.m_scrollSpeed + 2, 5, 500);
            if (pUp)
            {
                if (this.m_scrollDirection)
                {
                    this.m_scrollSpeed = 5;
                }
                this.m_scrollDirection = false;
            }
            else
            {
                if (!this.m_scrollDirection)
                {
                    this.m_scrollSpeed = 5;
                }
                this.m_scrollDirection = true;
            }
        }

        /// <summary>
        /// The wheel is ignored while the rename box is open.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (!this.textBox.Visible)
            {
                // A positive delta (wheel turned away from the user) scrolls toward the top.
                this.ScrollList(e.Delta > 0);
                try
                {
                    base.Invalidate();
                }
                catch (Exception exception)
                {
                    Debug.WriteLine(exception.Message, exception.GetType().ToString());
                }
            }
        }

        /// <summary>
        /// Total height of the dragged rows. CalculateItemsY leaves a gap of this height at the
        /// drop point.
        /// </summary>
        private int RolledItemsHeight
        {
            get
            {
                int height = 0;
                for (int i = 0; i < this.m_rolledItems.Count; i++)
                {
                    height += this.m_rolledItems[i].GetHeight();
                }
                return height;
            }
        }

        /// <summary>
        /// Paints rows top to bottom through the given delegate. Rows of height 0 are skipped, and
        /// the walk stops after the first row whose bottom passes NewHeight.
        /// </summary>
        private void DrawRows(Graphics g, MyPaint paint)
        {
            // Drawing walks the list that GetCopy returns rather than indexing m_list directly.
            List<MetaContact> copy = this.m_list.GetCopy();
            int rowTop = 0;
            for (int i = 0; i < copy.Count; i++)
            {
                Rectangle rectangle;
                if (copy[i].GetHeight() != 0)
                {
                    // When idle, rows are stacked from their running height sum. While animating,
                    // each row is drawn at its current ActScreenY.
                    if (this.m_animState == AnimState.Idle)
                    {
                        rectangle = new Rectangle(0, rowTop - this.m_top, base.Width, copy[i].GetHeight());
                    }
                    else
                    {
                        rectangle = new Rectangle(0, copy[i].ActScreenY - this.m_top, base.Width, copy[i].GetHeight());
                    }
                    // Only rows that overlap the control are painted; rows above the view still
                    // advance rowTop.
                    if ((rectangle.Bottom >= 0) && (rectangle.Top < base.Height))
                    {
                        paint(g, rectangle, copy[i]);
                    }
                    // The row that crosses NewHeight is painted but ends the walk, so nothing is
                    // drawn beyond it.
                    if (rectangle.Bottom <= this.NewHeight)
                    {
                        rowTop += rectangle.Height;
                        continue;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Painting runs in three steps: a shadow pass, a row pass with the delete icons, and then,
        /// while animating, one animation step plus the dragged rows. In Idle it fills the strip
        /// behind the search box instead.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // Y coordinate at which the dragged block is drawn; it is computed during the
            // animation step below.
            int rolledTop = 0;
            int rolledHeight = this.RolledItemsHeight;
            // Shadows are drawn for all rows first, so the row bodies drawn in the second pass
            // cover any shadow that spills onto a neighbour.
            this.DrawRows(e.Graphics, delegate (Graphics g, Rectangle r, MetaContact item)
                {
                    item.DrawShadow(g, r.Left, r.Top, r.Width);
                });
            // Delete icons appear only in delete mode and, through DrawDelete, only on selected
            // rows.
            this.DrawRows(e.Graphics, delegate (Graphics g, Rectangle r, MetaContact item)
                {
                    item.Draw(g, r.Left, r.Top, r.Width);
                    if (this.m_state == ListState.Delete)
                    {
                        item.DrawDelete(g, r.Left, r.Top, r.Width);
                    }
                });
            // While animating, each row's ActScreenY moves by m_animStep toward ScreenY and never
            // overshoots. For example, with ActScreenY 100, ScreenY 92 and m_animStep 3, the frames go
            // 97, 94, 92.
            if (this.m_animState != AnimState.Idle)
            {
                int offset;
                // Targets are recomputed on each frame because the drop index can change as the
                // cursor moves.
                this.CalculateItemsY(false, true);
                for (offset = 0; offset < this.m_list.Count; offset++)
                {
                    if (this.m_list[offset].ActScreenY > this.m_list[offset].ScreenY)
                    {
                        this.m_list[offset].ActScreenY -= this.m_animStep;
                        if (this.m_list[offset].ActScreenY < this.m_list[offset].ScreenY)
                        {
                            this.m_list[offset].ActScreenY = this.m_list[offset].ScreenY;
                        }
                    }
                    else if (this.m_list[offset].ActScreenY < this.m_list[offset].ScreenY)
                    {
                        this.m_list[offset].ActScreenY += this.m_animStep;
                        if (this.m_list[offset].ActScreenY > this.m_list[offset].ScreenY)
                        {
                            this.m_list[offset].ActScreenY = this.m_list[offset].ScreenY;
                        }
                    }
                    // rolledTop ends up at the bottom edge of the row just before the drop point.
                    // The dragged rows are drawn below it.
                    if ((offset == (MetaContact.BreakOutIndex - 1)) && (MetaContact.BreakOutIndex >= 0))
                    {
                        rolledTop = (this.m_list[offset].ScreenY - this.m_top) + this.m_list[offset].GetHeight();
                    }
                }
                if (this.m_animState == AnimState.Finishing)
                {
                    this.m_animStep++;
                }
                Point point = base.PointToClient(Control.MousePosition);
                // When there is no drop point, the first check stays true if the cursor is below
                // the top edge. The dragged rows are then drawn flush with the bottom of the
                // visible area. Otherwise they are drawn 10 px below rolledTop.
                if ((rolledTop == 0) && (MetaContact.BreakOutIndex == -1) && (point.Y > 0))
                {
                    rolledTop = this.NewHeight - rolledHeight;
                }
                else
                {
                    rolledTop += 10;
                }
                // offset is reused here as the running Y within the dragged block, and drawing
                // stops once the block passes NewHeight.
                offset = 0;
                for (int i = 0; i < this.m_rolledItems.Count; i++)
                {
                    this.m_rolledItems[i].Draw(e.Graphics, 0, rolledTop + offset, base.Width);
                    offset += this.m_rolledItems[i].GetHeight();
                    if (offset > this.NewHeight)
                    {
                        break;
                    }
                }
                // Queuing another repaint from inside OnPaint keeps frames coming for as long as
                // the state is not Idle. This is what drives the animation.
                base.BeginInvoke(new VoidHandler(this.Invalidate));
            }
            // The fill starts 2 px above the search box and covers the area below the list, hiding
            // any row drawn into it.
            if (this.m_animState == AnimState.Idle)
            {
                using (SolidBrush brush = new SolidBrush(ECommunicator.Classes.Global.Skin.BackColor1))
                {
                    e.Graphics.FillRectangle(brush, 0, this.tbSearch.Top - 2, base.Width, (base.Height - this.NewHeight) + 2);
                }
            }
        }

        /// <summary>
        /// Hit-tests the idle layout and passes the click to the row under the point. With
        /// pSimulate set, the row only reports whether the point is on an active part, which
        /// OnMouseMove uses to choose the cursor.
        /// </summary>
        private bool HandleItemClick(int pMX, int pMY, bool pSimulate)
        {
            Rectangle rectangle;
            int rowTop = 0;
            // Stays true when no row is hit, which OnMouseMove treats as "not over anything
            // clickable".
            bool missedActivePart = true;
            for (int i = 0; i < this.m_list.Count; i++)
            {
                if (this.m_list[i].GetHeight() != 0)
                {
                    rectangle = new Rectangle(0, rowTop - this.m_top, base.Width, this.m_list[i].GetHeight());
                    // Rows are at x 0 and full width, so only the vertical position decides the
                    // hit.
                    if ((rectangle.Bottom >= 0) && rectangle.Contains(pMX, pMY))
                    {
                        // Click returns false for an active part (arrow, info, delete or transfer
                        // icon, or a Ctrl toggle) and true otherwise.
                        missedActivePart = this.m_list[i].Click(pMX, pMY, rectangle, pSimulate, this.m_state);
                        // A real click without Ctrl clears the whole selection after the row's
                        // click has run. Only Ctrl-clicks build up a multi-selection.
                        if (!IsCtrlPressed() && !pSimulate)
                        {
                            this.DeselectAll();
                        }
                        base.Invalidate();
                        break;
                    }
                    if (rectangle.Bottom > this.NewHeight)
                    {
                        break;
                    }
                    rowTop += rectangle.Height;
                }
            }
            return missedActivePart;
        }

        /// <summary>
        /// Transfer rows open their file, fixed rows run their item's click, and contact rows open
        /// a chat. For a contact row the first contact (in dictionary order) that is not offline
        /// and whose protocol is loaded wins; otherwise the first with a loaded protocol does.
        /// </summary>
        private void HandleRealDoubleClick(int pMX, int pMY)
        {
            Rectangle rectangle;
            int rowTop = 0;
            for (int i = 0; i < this.m_list.Count; i++)
            {
                if (this.m_list[i].GetHeight() != 0)
                {
                    rectangle = new Rectangle(0, rowTop - this.m_top, base.Width, this.m_list[i].GetHeight());
                    if (rectangle.Contains(pMX, pMY) && (rectangle.Bottom >= 0))
                    {
                        // Transfer and fixed rows are handled here, and the walk then goes on to
                        // the bottom check since no other row can contain the point.
                        if (this.m_list[i] is TransferContact)
                        {
                            (this.m_list[i] as TransferContact).DoubleClick();
                        }
                        else if (this.m_list[i] is FixedContact)
                        {
                            (this.m_list[i] as FixedContact).Item.Click();
                        }
                        else
                        {
                            // First pass: prefer a member that is not offline.
                            foreach (Contact contact in this.m_list[i].Contacts.Values)
                            {
                                if ((contact.Status != Status.Offline) && Host.GetProtocols().ContainsKey(contact.Protocol))
                                {
                                    Host.OpenChatWindow(contact.UIN, contact.Protocol);
                                    return;
                                }
                            }
                            // Second pass: any member whose protocol is loaded, even if offline.
                            // If none qualifies, nothing opens.
                            foreach (Contact contact in this.m_list[i].Contacts.Values)
                            {
                                if (Host.GetProtocols().ContainsKey(contact.Protocol))
                                {
                                    Host.OpenChatWindow(contact.UIN, contact.Protocol);
                                    return;
                                }
                            }
                        }
                    }
                    // Stops once a row reaches past the list area, the same as the painting walk.
                    if (rectangle.Bottom <= this.NewHeight)
                    {
                        rowTop += rectangle.Height;
                        continue;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Either modifier bit counts as Ctrl being held.
        /// </summary>
        public static bool IsCtrlPressed()
        {
            return (((Control.ModifierKeys & Keys.Control) == Keys.Control) || ((Control.ModifierKeys & Keys.ControlKey) == Keys.ControlKey));
        }

        /// <summary>
        /// A click is used up by the first thing that applies: closing the rename box, stopping a
        /// coasting scroll, the swallow that follows a drag out of the control, and only then a
        /// normal row click or the context menu.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Clicking anywhere only closes the rename box without committing; textBox_Leave does
            // not run here.
            if (this.textBox.Visible)
            {
                this.textBox.Visible = false;
                return;
            }
            // While the list is coasting, a click just stops it and does not select anything.
            if (this.m_scrollSpeed > 0)
            {
                this.m_scrollSpeed = 0;
                return;
            }
            // Clears the hand cursor that hovering may have left on.
            if (this.Cursor != Cursors.Default)
            {
                this.Cursor = Cursors.Default;
            }
            if ((e.Button == MouseButtons.Left) && (this.m_animState == AnimState.Idle))
            {
                // Swallows the release that ends a drag back from outside, so delete mode stays
                // on.
                if (this.m_ignoreStateClick)
                {
                    this.m_ignoreStateClick = false;
                    return;
                }
                this.HandleItemClick(e.X, e.Y, false);
                // Delete mode lasts for a single left click. If that click hit a delete icon, the
                // selected rows have already been deleted by then.
                if (this.m_state == ListState.Delete)
                {
                    this.m_state = ListState.Normal;
                }
            }
            else if ((e.Button == MouseButtons.Right) && (this.m_animState == AnimState.Idle))
            {
                // The menu opens at the screen cursor position, and contextMenuStrip_Opening
                // records that point for later menu handlers.
                this.contextMenuStrip.Show(Cursor.Position);
            }
        }

        /// <summary>
        /// A double-click while renaming only closes the box; otherwise a left double-click while
        /// Idle acts on the row under the cursor.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (this.textBox.Visible)
            {
                this.textBox.Visible = false;
            }
            else if ((e.Button == MouseButtons.Left) && (this.m_animState == AnimState.Idle))
            {
                this.HandleRealDoubleClick(e.X, e.Y);
            }
        }

        /// <summary>
        /// Returns null when no row is under the point.
        /// </summary>
        private MetaContact GetItemAtCursor(int pX, int pY)
        {
            int indexAtCursor = this.GetIndexAtCursor(pX, pY);
            if (indexAtCursor != -1)
            {
                return this.m_list[indexAtCursor];
            }
            return null;
        }

        /// <summary>
        /// Uses the same walk as HandleItemClick and returns -1 when the point is above the first
        /// row, between nothing, or below the last painted row. Positions come from the idle
        /// layout, not from ActScreenY.
        /// </summary>
        private int GetIndexAtCursor(int pX, int pY)
        {
            int rowTop = 0;
            for (int i = 0; i < this.m_list.Count; i++)
            {
                if (this.m_list[i].GetHeight() != 0)
                {
                    Rectangle rectangle = new Rectangle(0, rowTop - this.m_top, base.Width, this.m_list[i].GetHeight());
                    // The bottom test excludes rows scrolled fully above the view.
                    if (rectangle.Contains(pX, pY) && (rectangle.Bottom >= 0))
                    {
                        return i;
                    }
                    if (rectangle.Bottom > this.NewHeight)
                    {
                        break;
                    }
                    rowTop += rectangle.Height;
                }
            }
            return -1;
        }

        /// <summary>
        /// Clears Selected on every row, including transfer and fixed rows.
        /// </summary>
        private void DeselectAll()
        {
            for (int i = 0; i < this.m_list.Count; i++)
            {
                this.m_list[i].Selected = false;
            }
        }

        /// <summary>
        /// Fires once, 500 ms after a mouse-down on a real contact that neither moved diagonally
        /// nor was released. The timer is stopped and dropped first so that it cannot fire again.
        /// </summary>
        private void m_rollTimer_Tick(object sender, EventArgs e)
        {
            this.m_rollTimer.Stop();
            this.m_rollTimer = null;
            // A drag starts only when nothing is selected, in which case the pressed row is
            // dragged, or when the pressed row is itself selected, in which case all selected real
            // contacts are dragged. Pressing an unselected row while others are selected does
            // nothing.
            if ((this.m_list.SelectedCount() == 0) || this.m_itemAtCursor.Selected)
            {
                int i;
                // Captures the current stacked layout as both the current and the target positions
                // before any row leaves the list, so rows animate from where they were.
                this.CalculateItemsY(true, true);
                Point pt = base.PointToClient(Cursor.Position);
                // The drop index is taken from the cursor before removal, so it indexes the list
                // as it was when the press began.
                int indexAtCursor = this.GetIndexAtCursor(pt.X, pt.Y);
                this.m_rolledItems.Clear();
                // With no selection, the pressed row is dragged and marked selected so that it
                // draws with the selection overlay.
                if (this.m_list.SelectedCount() == 0)
                {
                    this.m_rolledItems.Add(this.m_itemAtCursor);
                    this.m_list.Remove(this.m_itemAtCursor);
                    this.m_itemAtCursor.Selected = true;
                }
                else
                {
                    // Only real contacts are collected; selected transfer or fixed rows stay in
                    // place.
                    for (i = 0; i < this.m_list.Count; i++)
                    {
                        if (this.IsRealContact(this.m_list[i]) && this.m_list[i].Selected)
                        {
                            this.m_rolledItems.Add(this.m_list[i]);
                        }
                    }
                    // Removal happens in a second loop so that the index walk above never sees the
                    // list shrink.
                    for (i = 0; i < this.m_rolledItems.Count; i++)
                    {
                        this.m_list.Remove(this.m_rolledItems[i]);
                        this.m_rolledItems[i].Selected = true;
                    }
                }
                // The static drop index is shared with CalculateItemsY and OnPaint.
                MetaContact.BreakOutIndex = indexAtCursor;
                this.m_animState = AnimState.Rolling;
                // Entering Rolling first makes the recomputed targets include the ±10 px shift and
                // the gap for the dragged rows.
                this.CalculateItemsY(true, true);
                base.BeginInvoke(new VoidHandler(this.Invalidate));
            }
        }

        /// <summary>
        /// Walks m_list, adding up heights, and writes each row's start. With act set it writes
        /// ActScreenY (current), and with screen set it writes ScreenY (target). Example during
        /// Rolling with 22 px rows, BreakOutIndex 2 and a 50 px dragged block: row 0 targets -10,
        /// row 1 targets 12, and row 2 targets 104. That leaves a 70 px opening between 34 and 104:
        /// the block plus 10 px on each side.
        /// </summary>
        private void CalculateItemsY(bool act, bool screen)
        {
            int screenY = 0;
            for (int i = 0; i < this.m_list.Count; i++)
            {
                if (act)
                {
                    this.m_list[i].ActScreenY = screenY;
                }
                if (screen)
                {
                    this.m_list[i].ScreenY = screenY;
                    // While rolling, rows before the drop index move up 10 px and the rest move
                    // down 10 px. With BreakOutIndex -1 every row moves down and no gap opens.
                    if (this.m_animState == AnimState.Rolling)
                    {
                        if (i < MetaContact.BreakOutIndex)
                        {
                            this.m_list[i].ScreenY -= 10;
                        }
                        else
                        {
                            this.m_list[i].ScreenY += 10;
                        }
                    }
                }
                screenY += this.m_list[i].GetHeight();
                // The gap is added after the row just above the drop index, so the rows from
                // BreakOutIndex on move down by the dragged height.
                if ((this.m_animState == AnimState.Rolling) && ((MetaContact.BreakOutIndex - 1) == i))
                {
                    screenY += this.RolledItemsHeight;
                }
            }
        }

        /// <summary>
        /// Arms the 500 ms drag timer. This happens only on a left press while Idle, in normal
        /// mode, with no rename box and no timer already pending.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // All conditions must hold together; in delete mode a press never starts a drag.
            if (!this.textBox.Visible && ((e.Button == MouseButtons.Left) && ((this.m_animState == AnimState.Idle) && ((this.m_rollTimer == null) && (this.m_state == ListState.Normal)))))
            {
                // Transfer and fixed rows cannot be dragged, so pressing them arms nothing.
                this.m_itemAtCursor = this.GetItemAtCursor(e.X, e.Y);
                if ((this.m_itemAtCursor != null) && this.IsRealContact(this.m_itemAtCursor))
                {
                    this.m_rollStart = new Point(e.X, e.Y);
                    this.m_rollTimer = new Timer();
                    this.m_rollTimer.Interval = 500;
                    this.m_rollTimer.Tick += new EventHandler(this.m_rollTimer_Tick);
                    this.m_rollTimer.Start();
                }
            }
        }

        /// <summary>
        /// Manual scroll ignores the row logic. Otherwise the handler arms the delete-mode swallow,
        /// cancels a pending drag on diagonal movement, updates the hover cursor, and during a drag
        /// either cancels it or moves the drop point.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (this.m_manualScroll)
            {
                // Range of valid offsets, the same span the m_top setter clamps to.
                int range = this.GetHeightUpTo(this.m_list.Count) - this.NewHeight;
                int y = Cursor.Position.Y;
                int height = Screen.PrimaryScreen.WorkingArea.Height;
                // The cursor's screen Y over the primary screen's working-area height maps onto
                // the scroll range. Example: range 300 and cursor at 540 on a 1080 px area give
                // m_top 150.
                float fraction = ((float) y) / height;
                this.m_top = (int) (range * fraction);
                base.Invalidate();
            }
            else
            {
                int rowIndex;
                // After a drag left the control sideways, the first left-button move back inside
                // arms the swallow for the coming release click.
                if ((((e.Button == MouseButtons.Left) && (this.m_state == ListState.Delete)) && (this.m_ignoreFirst && (e.X >= 0))) && (e.X < base.Width))
                {
                    this.m_ignoreStateClick = true;
                    this.m_ignoreFirst = false;
                }
                // Only a pending drag (timer running) can be cancelled by movement.
                if (((e.Button == MouseButtons.Left) && (this.m_animState == AnimState.Idle)) && (this.m_rollTimer != null))
                {
                    Point point = new Point(e.X, e.Y);
                    int dx = point.X - this.m_rollStart.X;
                    int dy = point.Y - this.m_rollStart.Y;
                    // Both axes must move more than 5 px, so a straight vertical move of 10 px
                    // keeps the drag pending.
                    if ((Math.Abs(dx) > 5) && (Math.Abs(dy) > 5))
                    {
                        this.m_rollTimer.Stop();
                        this.m_rollTimer = null;
                        Debug.WriteLine("roll canceled", "userlist");
                        // A cancelled drag turns into manual scrolling until mouse-up.
                        this.m_manualScroll = true;
                        return;
                    }
                }
                // Hover feedback only when no button is down, the list is Idle and Ctrl is not
                // held.
                if (((e.Button == MouseButtons.None) && (this.m_animState == AnimState.Idle)) && !IsCtrlPressed())
                {
                    int index;
                    if (((index = this.GetIndexAtCursor(e.X, e.Y)) != -1) && this.IsContactVisible(index))
                    {
                        this.m_list[index].SetHover();
                        // A simulated click reports whether the cursor is over an active part
                        // without changing anything, and that answer chooses the hand or the
                        // default cursor.
                        if (this.HandleItemClick(e.X, e.Y, true))
                        {
                            this.Cursor = Cursors.Default;
                        }
                        else
                        {
                            this.Cursor = Cursors.Hand;
                        }
                        base.Invalidate();
                    }
                }
                // While dragging with the left button, leaving the control sideways cancels the
                // drop. Otherwise the drop index follows the cursor.
                if ((e.Button == MouseButtons.Left) && (this.m_animState == AnimState.Rolling))
                {
                    // The cancel puts the dragged rows back selected, resorts them by their
                    // unchanged SortIndex, enters delete mode so that their remove icons show, and
                    // starts the settle animation.
                    if ((e.X < 0) || (e.X > base.Width))
                    {
                        this.m_ignoreFirst = true;
                        this.m_ignoreStateClick = false;
                        MetaContact.BreakOutIndex = -1;
                        for (rowIndex = 0; rowIndex < this.m_rolledItems.Count; rowIndex++)
                        {
                            this.m_rolledItems[rowIndex].Selected = true;
                        }
                        // Dragged rows rejoin the list unchanged; SortIndex was not touched, so
                        // the sort puts them back where they were.
                        this.m_list.AddRange(this.m_rolledItems);
                        this.m_rolledItems.Clear();
                        this.m_list.SortContacts();
                        // Delete mode shows remove icons on the still-selected rows.
                        this.m_state = ListState.Delete;
                        this.m_animState = AnimState.Finishing;
                        base.Invalidate();
                        return;
                    }
                    // -1 when the cursor is over no row, which CalculateItemsY and OnPaint treat
                    // as "no drop point".
                    rowIndex = this.GetIndexAtCursor(e.X, e.Y);
                    MetaContact.BreakOutIndex = rowIndex;
                    // Within 50 px of the top or bottom edge, the scroller starts at 5 px per tick
                    // toward that edge.
                    if (e.Y < 50)
                    {
                        this.m_scrollSpeed = 5;
                        this.m_scrollDirection = false;
                    }
                    else if (e.Y > (this.NewHeight - 50))
                    {
                        this.m_scrollSpeed = 5;
                        this.m_scrollDirection = true;
                    }
                    base.Invalidate();
                }
            }
        }

        /// <summary>
        /// Ends manual scroll and cancels a drag that never started. When a drag was active, it
        /// renumbers SortIndex for the drop, places the dragged rows at the gap, re-adds them,
        /// sorts, and starts the settle animation.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Any release ends manual scroll, whatever the state.
            this.m_manualScroll = false;
            // A release within 500 ms drops the pending timer, so a short click never starts a
            // drag.
            if (this.m_rollTimer != null)
            {
                this.m_rollTimer.Stop();
                this.m_rollTimer = null;
            }
            // Only an active drag commits a new order.
            if (this.m_animState == AnimState.Rolling)
            {
                if (this.m_itemAtCursor != null)
                {
                    // The drop index is read and then reset, so drawing code no longer sees a drop
                    // point.
                    int breakOutIndex = MetaContact.BreakOutIndex;
                    MetaContact.BreakOutIndex = -1;
                    int i = 0;
                    // Dropping on row b (unless b is the last row) inserts the block before b.
                    // Example: 5 rows, b 2 and 2 dragged give rows 0 and 1 indexes 0 and 1, the
                    // dragged rows 2 and 3, and the old rows 2..4 indexes 4..6.
                    if ((breakOutIndex != -1) && ((breakOutIndex + 1) != this.m_list.Count))
                    {
                        i = 0;
                        while (i < breakOutIndex)
                        {
                            this.m_list[i].SortIndex = i;
                            i++;
                        }
                        for (i = 0; i < this.m_rolledItems.Count; i++)
                        {
                            this.m_rolledItems[i].SortIndex = breakOutIndex + i;
                        }
                        for (i = breakOutIndex; i < this.m_list.Count; i++)
                        {
                            this.m_list[i].SortIndex = i + this.m_rolledItems.Count;
                        }
                    }
                    else if (e.Y < 0)
                    {
                        // Released above the control with no drop row: the dragged rows go to the
                        // front and the rest shift down by their count.
                        for (i = 0; i < this.m_rolledItems.Count; i++)
                        {
                            this.m_rolledItems[i].SortIndex = i;
                        }
                        for (i = 0; i < this.m_list.Count; i++)
                        {
                            this.m_list[i].SortIndex = this.m_rolledItems.Count + i;
                        }
                    }
                    else
                    {
                        // Any other release, including a drop on the last row, puts the dragged
                        // rows after all the others.
                        for (i = 0; i < this.m_list.Count; i++)
                        {
                            this.m_list[i].SortIndex = i;
                        }
                        for (i = 0; i < this.m_rolledItems.Count; i++)
                        {
                            this.m_rolledItems[i].SortIndex = this.m_list.Count + i;
                        }
                    }
                    // Start Y for the dragged rows is the height above the drop row;
                    // GetHeightUpTo(-1) is 0.
                    int heightUpTo = this.GetHeightUpTo(breakOutIndex);
                    // With no drop row and a release below the top edge, the rows start at the
                    // bottom of the list, matching where they are put.
                    if ((breakOutIndex == -1) && (e.Y > 0))
                    {
                        heightUpTo = this.GetHeightUpTo(this.m_list.Count);
                    }
                    for (i = 0; i < this.m_rolledItems.Count; i++)
                    {
                        // Setting both values makes the rows appear at the gap. The Finishing
                        // setter then recomputes only ScreenY, so they slide from there to their
                        // sorted place.
                        this.m_rolledItems[i].ScreenY = this.m_rolledItems[i].ActScreenY = heightUpTo;
                        heightUpTo += this.m_rolledItems[i].GetHeight();
                    }
                    // The rows go back into m_list before sorting so that their new SortIndex
                    // values take effect.
                    this.m_list.AddRange(this.m_rolledItems);
                    this.m_rolledItems.Clear();
                    this.m_list.SortContacts();
                    base.Invalidate();
                }
                // Finishing is set even when no pressed row was recorded, so the animation always
                // settles back to Idle.
                this.m_animState = AnimState.Finishing;
            }
        }

        /// <summary>
        /// Sum of the heights of rows 0 to pIndex-1. Values of 0 or below give 0, and values beyond
        /// the count give the full list height.
        /// </summary>
        private int GetHeightUpTo(int pIndex)
        {
            int height = 0;
            for (int i = 0; (i < pIndex) && (i < this.m_list.Count); i++)
            {
                height += this.m_list[i].GetHeight();
            }
            return height;
        }

        /// <summary>
        /// Sum of the heights of rows from pStart up to, but not including, pEnd, limited to the
        /// list length.
        /// </summary>
        private int GetHeightFromTo(int pStart, int pEnd)
        {
            int height = 0;
            for (int i = pStart; (i < this.m_list.Count) && (i < pEnd); i++)
            {
                height += this.m_list[i].GetHeight();
            }
            return height;
        }

        /// <summary>
        /// Builds the context menu and wires its click handlers. Creates the hidden rename box,
        /// which SetupTextbox places over a row when editing, and the search box anchored to the
        /// bottom edge, whose top defines NewHeight.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.hideOfflineContactsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.playGameToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.shipsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.goToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.newContactToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.renameContactToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.groupSelectedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.expandAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.shrinkAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.resetContactsPlaceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mergeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.copyDescriptionToClipboardToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.conferenceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.textBox = new System.Windows.Forms.TextBox();
            this.m_timer = new System.Windows.Forms.Timer(this.components);
            this.tbSearch = new MyTextBox();
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.hideOfflineContactsToolStripMenuItem,
            this.toolStripMenuItem3,
            this.playGameToolStripMenuItem,
            this.toolStripMenuItem1,
            this.newContactToolStripMenuItem,
            this.renameContactToolStripMenuItem,
            this.groupSelectedToolStripMenuItem,
            this.deleteAllToolStripMenuItem,
            this.expandAllToolStripMenuItem,
            this.shrinkAllToolStripMenuItem,
            this.resetContactsPlaceToolStripMenuItem,
            this.mergeToolStripMenuItem,
            this.toolStripMenuItem2,
            this.copyDescriptionToClipboardToolStripMenuItem,
            this.conferenceToolStripMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip1";
            this.contextMenuStrip.Size = new System.Drawing.Size(225, 308);
            this.contextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip_Opening);
            // 
            // hideOfflineContactsToolStripMenuItem
            // 
            this.hideOfflineContactsToolStripMenuItem.Name = "hideOfflineContactsToolStripMenuItem";
            this.hideOfflineContactsToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.hideOfflineContactsToolStripMenuItem.Text = "Hide offline contacts";
            this.hideOfflineContactsToolStripMenuItem.Click += new System.EventHandler(this.hideOfflineContactsToolStripMenuItem_Click);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(221, 6);
            // 
            // playGameToolStripMenuItem
            // 
            this.playGameToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.checkersToolStripMenuItem,
            this.shipsToolStripMenuItem,
            this.goToolStripMenuItem});
            this.playGameToolStripMenuItem.Name = "playGameToolStripMenuItem";
            this.playGameToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.playGameToolStripMenuItem.Text = "Play game";
            // 
            // checkersToolStripMenuItem
            // 
            this.checkersToolStripMenuItem.Name = "checkersToolStripMenuItem";
            this.checkersToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.checkersToolStripMenuItem.Text = "Checkers";
            this.checkersToolStripMenuItem.Click += new System.EventHandler(this.checkersToolStripMenuItem_Click);
            // 
            // shipsToolStripMenuItem
            // 
            this.shipsToolStripMenuItem.Name = "shipsToolStripMenuItem";
            this.shipsToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.shipsToolStripMenuItem.Text = "Ships";
            this.shipsToolStripMenuItem.Click += new System.EventHandler(this.shipsToolStripMenuItem_Click);
            // 
            // goToolStripMenuItem
            // 
            this.goToolStripMenuItem.Name = "goToolStripMenuItem";
            this.goToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.goToolStripMenuItem.Text = "Go";
            this.goToolStripMenuItem.Click += new System.EventHandler(this.goToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(221, 6);
            // 
            // newContactToolStripMenuItem
            // 
            this.newContactToolStripMenuItem.Name = "newContactToolStripMenuItem";
            this.newContactToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.newContactToolStripMenuItem.Text = "New contact";
            this.newContactToolStripMenuItem.Click += new System.EventHandler(this.newContactToolStripMenuItem_Click);
            // 
            // renameContactToolStripMenuItem
            // 
            this.renameContactToolStripMenuItem.Name = "renameContactToolStripMenuItem";
            this.renameContactToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.renameContactToolStripMenuItem.Text = "Rename contact";
            this.renameContactToolStripMenuItem.Click += new System.EventHandler(this.renameContactToolStripMenuItem_Click);
            // 
            // groupSelectedToolStripMenuItem
            // 
            this.groupSelectedToolStripMenuItem.Name = "groupSelectedToolStripMenuItem";
            this.groupSelectedToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.groupSelectedToolStripMenuItem.Text = "Contacts colors";
            // 
            // deleteAllToolStripMenuItem
            // 
            this.deleteAllToolStripMenuItem.Name = "deleteAllToolStripMenuItem";
            this.deleteAllToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.deleteAllToolStripMenuItem.Text = "Delete all";
            this.deleteAllToolStripMenuItem.Click += new System.EventHandler(this.deleteAllToolStripMenuItem_Click);
            // 
            // expandAllToolStripMenuItem
            // 
            this.expandAllToolStripMenuItem.Name = "expandAllToolStripMenuItem";
            this.expandAllToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.expandAllToolStripMenuItem.Text = "Expand all";
            this.expandAllToolStripMenuItem.Click += new System.EventHandler(this.expandAllToolStripMenuItem_Click);
            // 
            // shrinkAllToolStripMenuItem
            // 
            this.shrinkAllToolStripMenuItem.Name = "shrinkAllToolStripMenuItem";
            this.shrinkAllToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.shrinkAllToolStripMenuItem.Text = "Collapse all";
            this.shrinkAllToolStripMenuItem.Click += new System.EventHandler(this.shrinkAllToolStripMenuItem_Click);
            // 
            // resetContactsPlaceToolStripMenuItem
            // 
            this.resetContactsPlaceToolStripMenuItem.Name = "resetContactsPlaceToolStripMenuItem";
            this.resetContactsPlaceToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.resetContactsPlaceToolStripMenuItem.Text = "Reset contacts place";
            this.resetContactsPlaceToolStripMenuItem.Click += new System.EventHandler(this.resetContactsPlaceToolStripMenuItem_Click);
            // 
            // mergeToolStripMenuItem
            // 
            this.mergeToolStripMenuItem.Name = "mergeToolStripMenuItem";
            this.mergeToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.mergeToolStripMenuItem.Text = "Merge contacts into one";
            this.mergeToolStripMenuItem.Click += new System.EventHandler(this.mergeToolStripMenuItem_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(221, 6);
            // 
            // copyDescriptionToClipboardToolStripMenuItem
            // 
            this.copyDescriptionToClipboardToolStripMenuItem.Name = "copyDescriptionToClipboardToolStripMenuItem";
            this.copyDescriptionToClipboardToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.copyDescriptionToClipboardToolStripMenuItem.Text = "Copy description to clipboard";
            // 
            // conferenceToolStripMenuItem
            // 
            this.conferenceToolStripMenuItem.Name = "conferenceToolStripMenuItem";
            this.conferenceToolStripMenuItem.Size = new System.Drawing.Size(224, 22);
            this.conferenceToolStripMenuItem.Text = "Conference";
            // 
            // textBox
            // 
            this.textBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox.BackColor = System.Drawing.Color.White;
            this.textBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBox.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.textBox.ForeColor = System.Drawing.Color.Black;
            this.textBox.Location = new System.Drawing.Point(3, 3);
            this.textBox.MaxLength = 128;
            this.textBox.Name = "textBox";
            this.textBox.Size = new System.Drawing.Size(100, 20);
            this.textBox.TabIndex = 1;
            this.textBox.Text = "Sample text...";
            this.textBox.Visible = false;
            this.textBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBox_KeyDown);
            this.textBox.Leave += new System.EventHandler(this.textBox_Leave);
            // 
            // tbSearch
            // 
            this.tbSearch.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbSearch.BackColor = System.Drawing.Color.White;
            this.tbSearch.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tbSearch.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.tbSearch.ForeColor = System.Drawing.Color.Black;
            this.tbSearch.Location = new System.Drawing.Point(3, 451);
            this.tbSearch.MaxLength = 128;
            this.tbSearch.Name = "tbSearch";
            this.tbSearch.Size = new System.Drawing.Size(464, 20);
            this.tbSearch.TabIndex = 0;
            this.tbSearch.TextChanged += new System.EventHandler(this.tbSearch_TextChanged);
            this.tbSearch.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbSearch_KeyDown);
            // 
            // UserlistPluginControl
            // 
            this.Controls.Add(this.tbSearch);
            this.Controls.Add(this.textBox);
            this.Name = "UserlistPluginControl";
            this.Size = new System.Drawing.Size(470, 474);
            this.contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// The box is positioned by the given rectangle, filled with the starting text (fully
        /// selected) and focused. Tag holds the object being edited, and textBox_KeyDown decides
        /// what to change from its type.
        /// </summary>
        private void SetupTextbox(object pTag, Rectangle pRect, string pBasetext)
        {
            this.textBox.Text = pBasetext;
            // A MetaContact tag means a display-name edit and a Contact tag means a UIN edit.
            this.textBox.Tag = pTag;
            this.textBox.Location = new Point(pRect.X, pRect.Y);
            this.textBox.Width = pRect.Width - 2;
            this.textBox.TabIndex = 0;
            this.textBox.Visible = true;
            this.textBox.SelectAll();
            this.textBox.Focus();
        }

        /// <summary>
        /// Opens the rename box over a row's name. Collapsed rows draw the name nearer the left
        /// edge, so the box is moved to the skin's avatar x plus 20 and up 5 px.
        /// </summary>
        internal void ChangeDisplayName(MetaContact pContact, Rectangle pRect)
        {
            // Expanded rows keep the name rectangle that IsMouseOverName computed.
            if (pContact.State == 0)
            {
                pRect.X = ECommunicator.Classes.Global.Skin.AvaX + 20;
                pRect.Y -= 5;
            }
            this.SetupTextbox(pContact, pRect, pContact.Display);
        }

        /// <summary>
        /// Matching ignores case and covers every row, including transfer and fixed rows.
        /// </summary>
        private bool IsContactByDisplay(string pName)
        {
            for (int i = 0; i < this.m_list.Count; i++)
            {
                if (string.Equals(this.m_list[i].Display, pName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Also handed to UserSetup, so that its own check uses the same rule.
        /// </summary>
        public bool IsUinInContacts(string pUIN, string pProto)
        {
            for (int i = 0; i < this.m_list.Count; i++)
            {
                foreach (Contact contact in this.m_list[i].Contacts.Values)
                {
                    if (contact.Match(pUIN, pProto))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Enter commits and Escape cancels; both end in textBox_Leave, which hides the box and
        /// resorts. A rejected commit returns early and leaves the box open for another try.
        /// </summary>
        private void textBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Empty text is accepted only for a Contact tag, where it clears the UIN. The
                // exact-type tests mean a subclass of MetaContact matches neither branch, and the
                // box just closes.
                if ((this.textBox.Text.Length > 0) || (this.textBox.Tag.GetType() == typeof(Contact)))
                {
                    if (this.textBox.Tag.GetType() == typeof(MetaContact))
                    {
                        // The rename is refused when another row already has that name. Changing
                        // only the case of the row's own name, for example "anna" to "Anna", is
                        // allowed.
                        if (this.IsContactByDisplay(this.textBox.Text) && !string.Equals((this.textBox.Tag as MetaContact).Display, this.textBox.Text, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return;
                        }
                        (this.textBox.Tag as MetaContact).Display = this.textBox.Text;
                        foreach (Contact contact in (this.textBox.Tag as MetaContact).Contacts.Values)
                        {
                            // The new name is passed to the host for every member contact so that
                            // the host's records match the row.
                            Host.ContactChangeName(contact.UIN, contact.Protocol, this.textBox.Text);
                        }
                    }
                    else if (this.textBox.Tag.GetType() == typeof(Contact))
                    {
                        Contact tag = (Contact) this.textBox.Tag;
                        // An unchanged UIN (ignoring case) does nothing apart from closing the
                        // box.
                        if (!string.Equals(tag.UIN, this.textBox.Text, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // An empty UIN removes the contact from the host and blanks its
                            // fields, but the row still holds the Contact.
                            if (string.IsNullOrEmpty(this.textBox.Text))
                            {
                                Host.RemoveContact(tag);
                                tag.UIN = null;
                                tag.Desc = null;
                                tag.Status = Status.Offline;
                            }
                            else
                            {
                                // The edit is refused when that UIN already exists for the same
                                // protocol anywhere in the list.
                                if (this.IsUinInContacts(this.textBox.Text, tag.Protocol))
                                {
                                    return;
                                }
                                // The contact is removed from the host under its old UIN and added
                                // back under the new one, starting offline with no description.
                                Host.RemoveContact(tag);
                                tag.UIN = this.textBox.Text;
                                tag.Status = Status.Offline;
                                tag.Desc = null;
                                Host.AddContact(tag);
                            }
                        }
                    }
                    // Called directly with null arguments to hide the box, resort and give focus
                    // back to the search box.
                    this.textBox_Leave(null, null);
                    base.Invalidate();
                }
            }
            else if (e.KeyCode == Keys.Escape)
            {
                this.textBox_Leave(null, null);
            }
        }

        /// <summary>
        /// Shared by the Leave event and the Enter and Escape paths in textBox_KeyDown.
        /// </summary>
        private void textBox_Leave(object sender, EventArgs e)
        {
            this.textBox.Visible = false;
            this.m_list.SortContacts();
            this.tbSearch.Select();
        }

        /// <summary>
        /// The sort runs on the caller's thread, but the repaint is queued through BeginInvoke so
        /// that this can be called from any thread.
        /// </summary>
        public void SortAndPaint()
        {
            this.m_list.SortContacts();
            if (base.IsHandleCreated)
            {
                base.BeginInvoke(new VoidHandler(this.Invalidate));
            }
        }

        /// <summary>
        /// Places the box along the bottom of the given rectangle, inset 2 px, to edit one
        /// contact's UIN. Example: a rectangle with bottom 100 and a 20 px box puts the box at y
        /// 78.
        /// </summary>
        internal void ChangeProtocol(Contact pContact, Rectangle pRect)
        {
            pRect.Y = (pRect.Bottom - this.textBox.Height) - 2;
            pRect.X += 2;
            pRect.Width -= 2;
            this.SetupTextbox(pContact, pRect, pContact.UIN);
        }

        /// <summary>
        /// The m_top setter accepts 0 as the lowest offset.
        /// </summary>
        public void GoHome()
        {
            this.m_top = 0;
            base.Invalidate();
        }

        public void GoEnd()
        {
            // The full height is clamped by m_top to height minus NewHeight, so the last row ends
            // up at the bottom of the view.
            this.m_top = this.GetHeightUpTo(this.m_list.Count);
            base.Invalidate();
        }

        /// <summary>
        /// Keys are ignored while the rename box is open.
        /// </summary>
        public override void HandleKeyUp(KeyEventArgs e)
        {
            if (!this.textBox.Visible)
            {
                if (e.KeyCode == Keys.Home)
                {
                    this.GoHome();
                }
                else if (e.KeyCode == Keys.End)
                {
                    this.GoEnd();
                }
                else if (e.KeyCode == Keys.Prior)
                {
                    // Prior is Page Up: it adds speed toward the top, the same as a wheel turn
                    // away from the user.
                    this.ScrollList(true);
                }
                else if (e.KeyCode == Keys.Next)
                {
                    this.ScrollList(false);
                }
                else if ((e.KeyCode == Keys.Delete) && (this.m_list.SelectedCount() > 0))
                {
                    // Delete only switches to delete mode; rows are deleted when the user then
                    // clicks a remove icon.
                    this.m_state = ListState.Delete;
                    base.Invalidate();
                }
            }
        }

        /// <summary>
        /// After confirmation, every row's contacts are removed from the host and then every row is
        /// dropped, including transfer and fixed rows. The second delegate makes "no" do nothing.
        /// </summary>
        private void deleteAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Each contact is removed through the host, then dropped from its meta contact.
            MyMessageBox.QuestionBox(Tools.GetLocalString("Delete all contacts?"), delegate
            {
                // Each row is emptied one contact at a time.
                for (int j = 0; j < this.m_list.Count; j++)
                {
                    MetaContact contact = this.m_list[j];
                    while (contact.Contacts.Count > 0)
                    {
                        // Only the first entry is taken before breaking out, so the dictionary is
                        // never changed while an enumerator over it is still in use. The while
                        // loop then starts a fresh enumeration for the next entry.
                        foreach (Contact member in contact.Contacts.Values)
                        {
                            Host.RemoveContact(member);
                            contact.Contacts.Remove(member.Protocol);
                            break;
                        }
                    }
                    contact.Contacts.Clear();
                }
                // Clears every row, so transfer and fixed rows also disappear until the timer
                // rebuilds transfer rows.
                this.m_list.Clear();
                base.Invalidate();
            }, delegate
            {
            });
        }

        /// <summary>
        /// Sets every row to expanded. Transfer and fixed rows always report 22 px, so this does
        /// not change their size.
        /// </summary>
        private void expandAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < this.m_list.Count; i++)
            {
                this.m_list[i].State = 1;
            }
            base.Invalidate();
        }

        /// <summary>
        /// Sets every row to collapsed (22 px).
        /// </summary>
        private void shrinkAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < this.m_list.Count; i++)
            {
                this.m_list[i].State = 0;
            }
            base.Invalidate();
        }

        /// <summary>
        /// Merging needs at least two selected rows; MergeSelected's result decides which message
        /// is shown.
        /// </summary>
        private void mergeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (this.m_list.SelectedCount() >= 2)
            {
                if (this.m_list.MergeSelected())
                {
                    MyMessageBox.Show("Contacts merged", string.Empty);
                    base.Invalidate();
                }
                else
                {
                    MyMessageBox.Show("Cannot merge", string.Empty);
                }
            }
            else
            {
                MyMessageBox.Show("Select two or more contacts", string.Empty);
            }
        }

        /// <summary>
        /// Filters real contacts by whether their display name contains the search text, ignoring
        /// case, and scrolls to the top. Example: "an" keeps "Anna" and "Daniel" and hides "Bob".
        /// Changes made while the box is hidden are ignored.
        /// </summary>
        private void tbSearch_TextChanged(object sender, EventArgs e)
        {
            if (this.tbSearch.Visible)
            {
                // Resets to the top because the filtered list may be far shorter than the old
                // offset.
                this.m_top = 0;
                // Both sides are lowercased with the current culture before the substring test.
                string searchText = this.tbSearch.Text.ToLower();
                for (int i = 0; i < this.m_list.Count; i++)
                {
                    MetaContact contact = this.m_list[i];
                    if (this.IsRealContact(contact))
                    {
                        // Empty text shows every real contact; hidden rows get height 0 through
                        // GetHeight unless they are pinned with AlwaysOnTop.
                        if (!string.IsNullOrEmpty(this.tbSearch.Text) && !contact.Display.ToLower().Contains(searchText))
                        {
                            contact.IsVisible = false;
                        }
                        else
                        {
                            contact.IsVisible = true;
                        }
                    }
                }
                base.Invalidate();
            }
        }

        /// <summary>
        /// Escape clears the search, which through TextChanged shows all contacts. Enter opens a
        /// chat only when exactly one real contact matches.
        /// </summary>
        private void tbSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                // Clearing fires tbSearch_TextChanged, which makes all contacts visible again.
                this.tbSearch.Clear();
                return;
            }
            // Enter opens a chat only when exactly one real contact passes the search filter.
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                // Suppressing the key press keeps Enter from reaching the box as input.
                e.SuppressKeyPress = true;
                int index = -1;
                // Only the search flag is checked, so a row hidden by the offline filter still
                // counts as a match.
                for (int i = 0; i < this.m_list.Count; i++)
                {
                    if (this.IsRealContact(this.m_list[i]) && this.m_list[i].IsVisible)
                    {
                        if (index == -1)
                        {
                            index = i;
                            continue;
                        }
                        // A second match means the choice is ambiguous, so nothing opens.
                        return;
                    }
                }
                if (index == -1)
                {
                    return;
                }
                // Same preference as a double-click: first a member that is not offline and has a
                // loaded protocol.
                foreach (Contact contact in this.m_list[index].Contacts.Values)
                {
                    if ((contact.Status != Status.Offline) && Host.GetProtocols().ContainsKey(contact.Protocol))
                    {
                        Host.OpenChatWindow(contact.UIN, contact.Protocol);
                        return;
                    }
                }
                // Then any member whose protocol is loaded.
                foreach (Contact contact in this.m_list[index].Contacts.Values)
                {
                    if (Host.GetProtocols().ContainsKey(contact.Protocol))
                    {
                        Host.OpenChatWindow(contact.UIN, contact.Protocol);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the menu for the current selection and for the row under the cursor. Conference
        /// items cover protocols with two or more selected contacts, description items copy a
        /// member's status text, and the game menu needs an online "EC" contact with a numeric UIN.
        /// </summary>
        private void contextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            Point point;
            int uinNumber;
            // The screen point is stored in Tag so that the rename, color and game handlers can
            // find the row the menu was opened over.
            this.contextMenuStrip.Tag = Cursor.Position;
            this.conferenceToolStripMenuItem.DropDownItems.Clear();
            this.toolStripMenuItem2.Visible = this.conferenceToolStripMenuItem.Visible = false;
            this.toolStripMenuItem1.Visible = this.playGameToolStripMenuItem.Visible = false;
            // GetSelected groups the selected contacts by protocol key.
            Dictionary<string, List<Contact>> dictionary = this.m_list.GetSelected();
            foreach (KeyValuePair<string, List<Contact>> pair in dictionary)
            {
                // A protocol gets a conference item only when two or more of its contacts are
                // selected; the item's Tag carries that list.
                if (pair.Value.Count > 1)
                {
                    ToolStripItem item;
                    item = this.conferenceToolStripMenuItem.DropDownItems.Add(pair.Key);
                    item.Image = Host.GetProtocol(pair.Key).GetStatusIcon(Status.Online, string.Empty);
                    item.Click += new EventHandler(this.conference_item_Click);
                    item.Tag = pair.Value;
                    this.toolStripMenuItem2.Visible = this.conferenceToolStripMenuItem.Visible = true;
                }
            }
            // The separator is hidden again here and shown below only if a description item is
            // added.
            this.toolStripMenuItem2.Visible = this.copyDescriptionToClipboardToolStripMenuItem.Visible = false;
            // With more than one row selected, no per-row items are built, and the game menu stays
            // hidden from the reset above.
            if (this.m_list.SelectedCount() > 1)
            {
                return;
            }
            this.copyDescriptionToClipboardToolStripMenuItem.DropDownItems.Clear();
            // The stored screen point is converted back to client coordinates to find the row.
            MetaContact itemAtCursor = this.GetItemAtCursor((point = base.PointToClient((Point)this.contextMenuStrip.Tag)).X, point.Y);
            if (itemAtCursor != null)
            {
                if (!this.IsRealContact(itemAtCursor))
                {
                    // The menu is cancelled over transfer and fixed rows; the items below are
                    // still filled in but never shown.
                    e.Cancel = true;
                }
                // Rename is shown for expanded rows; for collapsed rows its visibility is left as
                // it was.
                if (itemAtCursor.State == 1)
                {
                    this.renameContactToolStripMenuItem.Visible = true;
                }
                foreach (KeyValuePair<string, Contact> pair in itemAtCursor.Contacts)
                {
                    if (pair.Value.Desc != null)
                    {
                        // Line breaks are turned into spaces for the menu label, while the item's
                        // Tag keeps the original text for the clipboard.
                        string desc = pair.Value.Desc.Replace('\n', ' ').Replace('\r', ' ').Trim();
                        if (!string.IsNullOrEmpty(desc))
                        {
                            ToolStripItem item;
                            this.toolStripMenuItem2.Visible = this.copyDescriptionToClipboardToolStripMenuItem.Visible = true;
                            item = this.copyDescriptionToClipboardToolStripMenuItem.DropDownItems.Add(Tools.GetString("{0}: {1}", new object[] { pair.Key, desc }));
                            // desc_item_Click copies this untouched description.
                            item.Tag = pair.Value.Desc;
                            item.Image = Host.GetProtocol(pair.Key).GetStatusIcon(Status.Online, string.Empty);
                            item.Click += new EventHandler(this.desc_item_Click);
                        }
                    }
                }
                // Games need an "EC" contact that is not offline and whose UIN parses as an int.
                // Example: "12345" shows the menu and "abc" hides it.
                if (itemAtCursor.Contacts.ContainsKey("EC") && (!string.IsNullOrEmpty(itemAtCursor.Contacts["EC"].UIN) && ((itemAtCursor.Contacts["EC"].Status != Status.Offline) && int.TryParse(itemAtCursor.Contacts["EC"].UIN, out uinNumber))))
                {
                    this.toolStripMenuItem1.Visible = this.playGameToolStripMenuItem.Visible = true;
                }
                else
                {
                    this.toolStripMenuItem1.Visible = this.playGameToolStripMenuItem.Visible = false;
                }
            }
        }

        /// <summary>
        /// Clipboard errors are written to the debug log instead of being raised.
        /// </summary>
        private void desc_item_Click(object sender, EventArgs e)
        {
            try
            {
                string text = (sender as ToolStripItem).Tag.ToString();
                Clipboard.SetText(text);
            }
            catch (Exception exception)
            {
                Debug.WriteLine(exception.Message, "desc_item_Click");
            }
        }

        /// <summary>
        /// The item's text is the protocol key, so it also selects the protocol that starts the
        /// multi-chat.
        /// </summary>
        private void conference_item_Click(object sender, EventArgs e)
        {
            ToolStripItem item = sender as ToolStripItem;
            // The handler does nothing if the protocol is no longer loaded.
            IPluginProtocol protocol = Host.GetProtocol(item.Text);
            if (protocol != null)
            {
                List<Contact> contacts = item.Tag as List<Contact>;
                // StartMultiChat returns the chat id that the multi-chat window opens.
                int chatId = protocol.StartMultiChat(contacts);
                Host.MultiChatBox.OpenWindow(chatId);
            }
        }

        /// <summary>
        /// Colors every selected row, or, when nothing is selected, the row the menu was opened
        /// over. The host stores the pair in each member contact's group name, and GetGroupColor
        /// reads it back.
        /// </summary>
        private void color_item_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem item = sender as ToolStripMenuItem;
            if (this.m_list.SelectedCount() > 0)
            {
                Color backColor = item.BackColor;
                // The darker shade takes 40 off each channel and stops at 0. Example: RGB (100,
                // 30, 200) becomes (60, 0, 160).
                Color darkColor = Color.FromArgb(backColor.A, Tools.Clamp(backColor.R - 40, 0, 255), Tools.Clamp(backColor.G - 40, 0, 255), Tools.Clamp(backColor.B - 40, 0, 255));
                // The string is "base;dark". Draw uses the first part as the top of the gradient
                // and the second as the bottom.
                string colorPair = Tools.GetString("{1};{0}", new object[] { ColorTranslator.ToHtml(darkColor), ColorTranslator.ToHtml(backColor) });
                // Every member contact of each selected row gets the same pair.
                for (int i = 0; i < this.m_list.Count; i++)
                {
                    if (this.m_list[i].Selected)
                    {
                        foreach (Contact contact in this.m_list[i].Contacts.Values)
                        {
                            Host.ContactChangeGroupName(contact.UIN, contact.Protocol, colorPair);
                        }
                    }
                }
                this.m_list.SortContacts();
                base.Invalidate();
            }
            else
            {
                Point point;
                // Without a selection the row is found from the point where the menu opened, not
                // from the current cursor.
                MetaContact itemAtCursor = this.GetItemAtCursor((point = base.PointToClient((Point)this.contextMenuStrip.Tag)).X, point.Y);
                if (itemAtCursor != null)
                {
                    Color backColor = item.BackColor;
                    Color darkColor = Color.FromArgb(backColor.A, Tools.Clamp(backColor.R - 40, 0, 255), Tools.Clamp(backColor.G - 40, 0, 255), Tools.Clamp(backColor.B - 40, 0, 255));
                    string colorPair = Tools.GetString("{1};{0}", new object[] { ColorTranslator.ToHtml(darkColor), ColorTranslator.ToHtml(backColor) });
                    foreach (Contact contact in itemAtCursor.Contacts.Values)
                    {
                        Host.ContactChangeGroupName(contact.UIN, contact.Protocol, colorPair);
                    }
                    this.m_list.SortContacts();
                    base.Invalidate();
                }
            }
        }

        /// <summary>
        /// Repaints after m_list.Reset.
        /// </summary>
        private void resetContactsPlaceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.m_list.Reset();
            base.Invalidate();
        }

        /// <summary>
        /// Finds the row from the stored menu point, builds its idle-layout rectangle and starts a
        /// display-name edit.
        /// </summary>
        private void renameContactToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Point point = base.PointToClient((Point)this.contextMenuStrip.Tag);
            int indexAtCursor = this.GetIndexAtCursor(point.X, point.Y);
            if (indexAtCursor != -1)
            {
                int heightUpTo = this.GetHeightUpTo(indexAtCursor);
                // The row rectangle comes from the heights of the rows above it, minus the scroll
                // offset.
                Rectangle rowRect = new Rectangle(0, heightUpTo - this.m_top, base.Width, this.m_list[indexAtCursor].GetHeight());
                // ChangeName works out the name area and opens the rename box there.
                this.m_list[indexAtCursor].ChangeName(rowRect);
            }
        }

        /// <summary>
        /// Adds a placeholder row and scrolls to the end.
        /// </summary>
        private void newContactToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Hide-offline is turned off first because the new row has no contacts and would
            // otherwise have height 0.
            this.hideOfflineContactsToolStripMenuItem.Checked = false;
            this.Host_OnContactAdd(null);
            this.GoEnd();
        }

        private void hideOfflineContactsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            (sender as ToolStripMenuItem).Checked = !(sender as ToolStripMenuItem).Checked;
            base.BeginInvoke(new VoidHandler(this.Invalidate));
            // The new checked state is saved at once; the repaint is queued so that it runs after
            // the menu closes.
            Host.Storage.SetValue(Consts.C_HIDE_OFFLINE, (sender as ToolStripMenuItem).Checked);
        }

        /// <summary>
        /// Can be called from any thread; Invoke waits until the UI thread has deleted the selected
        /// rows and queued the repaint.
        /// </summary>
        internal void DeleteSelected()
        {
            if (base.InvokeRequired)
            {
                base.Invoke(new VoidHandler(this.DeleteSelected));
            }
            else
            {
                this.m_list.DeleteSelected();
                base.Invalidate();
            }
        }

        /// <summary>
        /// Repaints at most once per second. It is called by the timer every 100 ms and by each
        /// transfer's ChangeHandler, so BeginInvoke is used in case a caller is off the UI thread.
        /// </summary>
        internal void UpdateTransfers()
        {
            TimeSpan now = new TimeSpan(DateTime.Now.Ticks);
            // Elapsed time must be over 1 s, so with 100 ms ticks the repaint happens about every
            // 1.1 s.
            if ((now - this.last_update).TotalSeconds > 1.0)
            {
                base.BeginInvoke(new VoidHandler(this.Invalidate));
                this.last_update = now;
            }
        }

        /// <summary>
        /// Starts a game with the "EC" contact of the row the menu was opened over.
        /// </summary>
        private void InitGame(Games what)
        {
            Point point = base.PointToClient((Point)this.contextMenuStrip.Tag);
            MetaContact itemAtCursor = this.GetItemAtCursor(point.X, point.Y);
            if (itemAtCursor != null)
            {
                // The menu offering games is shown only when that row has an "EC" contact, so the
                // key is expected to be present here.
                ECommunicator.Games.GameHandler.Instance.StartGame(itemAtCursor.Contacts["EC"], what);
            }
        }

        private void checkersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.InitGame(Games.Checkers);
        }

        private void shipsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.InitGame(Games.Ships);
        }

        private void goToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.InitGame(Games.Go);
        }

        /// <summary>
        /// Reloads the menu icons from the current skin; the constructor calls it once.
        /// </summary>
        public void UpdateIcons()
        {
            this.newContactToolStripMenuItem.Image = ECommunicator.Classes.Global.Skin.GetBitmap("userlist\\menu\\add_new_contact.png");
            this.renameContactToolStripMenuItem.Image = ECommunicator.Classes.Global.Skin.GetBitmap("userlist\\menu\\change_contact_name.png");
            this.groupSelectedToolStripMenuItem.Image = ECommunicator.Classes.Global.Skin.GetBitmap("userlist\\menu\\chanage_color.png");
            this.deleteAllToolStripMenuItem.Image = ECommunicator.Classes.Global.Skin.GetBitmap("userlist\\menu\\delete_all_contact.png");
            this.expandAllToolStripMenuItem.Image = ECommunicator.Classes.Global.Skin.GetBitmap("userlist\\menu\\expand_all.png");
            this.shrinkAllToolStripMenuItem.Image = ECommunicator.Classes.Global.Skin.GetBitmap("userlist\\menu\\shrink_all.png");
            this.resetContactsPlaceToolStripMenuItem.Image = ECommunicator.Classes.Global.Skin.GetBitmap("userlist\\menu\\reset.png");
            this.mergeToolStripMenuItem.Image = ECommunicator.Classes.Global.Skin.GetBitmap("userlist\\menu\\connect_contact.png");
            this.conferenceToolStripMenuItem.Image = ECommunicator.Classes.Global.Skin.GetBitmap("userlist\\menu\\conferency.png");
            this.copyDescriptionToClipboardToolStripMenuItem.Image = ECommunicator.Classes.Global.Skin.GetBitmap("userlist\\menu\\copy_clipboard.png");
            this.playGameToolStripMenuItem.Image = ECommunicator.Classes.Global.Skin.GetBitmap("userlist\\menu\\playgame.png");
        }

        /// <summary>
        /// Debug command: reports whether every row's SortIndex equals its position in the list.
        /// </summary>
        private string CheckSortIndexCmd(string s)
        {
            bool inOrder = true;
            for (int i = 0; i < this.m_list.Count; i++)
            {
                if (this.m_list[i].SortIndex != i)
                {
                    inOrder = false;
                    break;
                }
            }
            return ("Sort index is " + inOrder.ToString());
        }

        private string RefreshCmd(string s)
        {
            if (base.InvokeRequired)
            {
                base.BeginInvoke(new VoidHandler(this.Invalidate));
            }
            else
            {
                base.Invalidate();
            }
            return string.Empty;
        }

        /// <summary>
        /// Debug command: sets the static drop index directly from the argument.
        /// </summary>
        private static string SetBreakOutCmd(string s)
        {
            MetaContact.BreakOutIndex = int.Parse(s);
            return string.Empty;
        }

        /// <summary>
        /// Debug command: returns the row index at x 10 and the given y.
        /// </summary>
        private string IndexAtCursorCmd(string s)
        {
            return this.GetIndexAtCursor(10, int.Parse(s)).ToString();
        }

        private string ScrollCmd(string s)
        {
            this.m_scrollSpeed++;
            return string.Empty;
        }

        /// <summary>
        /// Debug command: starts another scroller loop. Unlike the one started in OnHandleCreated,
        /// this thread is not marked as background.
        /// </summary>
        private string StartScrollCmd(string s)
        {
            new Thread(new ThreadStart(this.userlist_scroller)).Start();
            return string.Empty;
        }

        private string SortCmd(string s)
        {
            this.m_list.SortContacts();
            return string.Empty;
        }

        /// <summary>
        /// Per-row paint callback used by the two passes in OnPaint.
        /// </summary>
        private delegate void MyPaint(Graphics g, Rectangle r, MetaContact item);

        /// <summary>
        /// Idle is the normal list. Rolling means rows are being dragged. Finishing means the rows
        /// slide to their targets until the settle thread sets Idle.
        /// </summary>
        private enum AnimState
        {
            Idle,
            Rolling,
            Finishing
        }

        /// <summary>
        /// Normal or Delete; Delete draws remove icons on selected rows.
        /// </summary>
        public enum ListState
        {
            Normal,
            Delete
        }

        /// <summary>
        /// One list row, holding at most one contact per protocol key. During animation it carries
        /// its current and target Y. The CompareTo order puts rows with a group color first and
        /// then follows SortIndex.
        /// </summary>
        public class MetaContact : IComparable<MetaContact>
        {
            /// <summary>
            /// User-chosen order within rows that share the same color string, set by dropping and
            /// saved across sessions.
            /// </summary>
            public int SortIndex;
            public string Display;
            /// <summary>
            /// 0 is collapsed (22 px) and 1 is expanded (50 px). STATE_MEDIUM and STATE_FULL are
            /// both 1, so only two layouts exist.
            /// </summary>
            public byte State;
            public const byte STATE_NORMAL = 0;
            public const byte STATE_MEDIUM = 1;
            public const byte STATE_FULL = 1;
            public bool Selected;
            public bool AlwaysOnTop;
            [System.Xml.Serialization.XmlIgnore]
            public Dictionary<string, Contact> Contacts = new Dictionary<string, Contact>();
            /// <summary>
            /// Cleared by the search filter. GetHeight returns 0 for rows whose flag is false
            /// unless they are pinned.
            /// </summary>
            public bool IsVisible = true;
            /// <summary>
            /// The control that owns the row; Host.Host reaches the plugin host from there. The
            /// parameterless constructor leaves it null.
            /// </summary>
            private UserlistPluginControl Host;
            /// <summary>
            /// Target top in list pixels (before subtracting m_top), set by CalculateItemsY.
            /// </summary>
            public int ScreenY;
            /// <summary>
            /// Current top while animating; OnPaint moves it toward ScreenY a step at a time.
            /// </summary>
            public int ActScreenY;
            /// <summary>
            /// The drop-down, its control host and the UserSetup panel are created on the first
            /// info click and reused afterwards.
            /// </summary>
            private ToolStripControlHost m_host;
            private UserSetup m_userSetup;
            private ToolStripDropDown m_dropDown;
            public const int C_SMALL_AVATAR_LEFT = 10;
            public const int C_SMALL_AVATAR_TOP = 5;
            public const int C_SMALL_DISPLAY_LEFT = 40;
            public const int C_PROTO_LEFT = 10;
            public const int C_PROTO_TOP = 51;
            public const int C_PROTO_SIZE = 16;
            public const int C_AVATAR_SIZE = 40;
            /// <summary>
            /// Expanded layout: the name and description start 57 px from the left. The name sits 6
            /// px below the row top and the description 30 px below it.
            /// </summary>
            public const int C_BIG_LEFT = 57;
            public const int C_DISPLAY_TOP = 6;
            public const int C_DESC_TOP = 30;
            public const int C_PROTO_STEP = 2;
            /// <summary>
            /// Static drop index shared by every row and by the control, with -1 meaning no drop
            /// point.
            /// </summary>
            public static int BreakOutIndex = -1;
            public const string C_RemoveBitmap = "transfers\\remove.png";

            /// <summary>
            /// Used by the transfer and fixed subclasses. It leaves Host null and State 0.
            /// </summary>
            public MetaContact()
            {
                this.AlwaysOnTop = false;
            }

            /// <summary>
            /// Rows made from the host start expanded.
            /// </summary>
            public MetaContact(UserlistPluginControl pHost)
            {
                this.Host = pHost;
                this.State = 1;
            }

            /// <summary>
            /// Pinned rows (AlwaysOnTop) always have a height. Others get 0 when the search filter
            /// hides them, or when hide-offline is on and no member is online or away. Visible rows
            /// are 22 px when collapsed and 50 px when expanded.
            /// </summary>
            public virtual int GetHeight()
            {
                // The non-pinned path reads the owning control's menu item, so it needs Host to be
                // set.
                if (!this.AlwaysOnTop)
                {
                    if (!this.IsVisible || (this.Host.hideOfflineContactsToolStripMenuItem.Checked && !this.IsOnline && !this.IsAway))
                    {
                        return 0;
                    }
                }
                // Only State 0 gives the short row; every other value gives 50 px.
                if (this.State == 0)
                {
                    return 22;
                }
                return 50;
            }

            /// <summary>
            /// Returns the first member's group color that splits on ';' into exactly two non-empty
            /// parts, or null when none does.
            /// </summary>
            public string[] GetGroupColor()
            {
                if (this.Contacts.Count > 0)
                {
                    foreach (Contact contact in this.Contacts.Values)
                    {
                        if (!string.IsNullOrEmpty(contact.GroupColor))
                        {
                            // Empty parts are dropped, so "x;;y" gives two parts, while "x" or
                            // "x;y;z" is skipped.
                            string[] colors = contact.GroupColor.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                            if (colors.Length == 2)
                            {
                                return colors;
                            }
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Rejoins the two parts with a single ';', so "x;;y" compares as "x;y". Rows without a
            /// valid pair return null.
            /// </summary>
            public string GetColorString()
            {
                string[] groupColor = this.GetGroupColor();
                if (groupColor != null)
                {
                    return Tools.GetString("{0};{1}", new object[] { groupColor[0], groupColor[1] });
                }
                return null;
            }

            /// <summary>
            /// Paints a full row: gradient background, avatar, status icon, name and, when
            /// expanded, description and info icon. Then the expand arrow and, for selected rows, a
            /// white overlay.
            /// </summary>
            public virtual void Draw(Graphics pGraph, int pX, int pY, int pWidth)
            {
                Rectangle rectangle = new Rectangle(pX, pY, pWidth, this.GetHeight());
                Skin skin = this.Host.Host.GetSkin();
                Color topColor = ECommunicator.Classes.Global.Skin.GBackColor1;
                Color bottomColor = ECommunicator.Classes.Global.Skin.GBackColor2;
                string[] groupColor = this.GetGroupColor();
                // A valid group color replaces the skin's gradient, with the first part at the top
                // and the second at the bottom.
                if (groupColor != null)
                {
                    topColor = ColorTranslator.FromHtml(groupColor[0]);
                    bottomColor = ColorTranslator.FromHtml(groupColor[1]);
                }
                using (LinearGradientBrush brush = new LinearGradientBrush(rectangle, topColor, bottomColor, LinearGradientMode.Vertical))
                {
                    pGraph.FillRectangle(brush, rectangle);
                    using (Pen pen = new Pen(topColor))
                    {
                        pGraph.DrawLine(pen, rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Top);
                    }
                }
                // The avatar is looked up by display name first.
                Bitmap avatar = this.Host.Host.GetAvatar(this.Display, true);
                // Getting back the skin's default avatar object means there was no match by name,
                // so the "EC" UIN is tried instead.
                if ((avatar == ECommunicator.Classes.Global.Skin.DefaultAvatar) && this.Contacts.ContainsKey("EC"))
                {
                    avatar = this.Host.Host.GetAvatar(this.Contacts["EC"].UIN, false);
                }
                // Status precedence is ignored, then away, then online, then offline, so an
                // ignored contact shows as ignored even when it is online.
                switch (this.State)
                {
                    case 0:
                    {
                        Bitmap statusIcon;
                        if (this.IsIgnored)
                        {
                            statusIcon = skin.GetBitmap("userlist\\statuses\\ignore.png");
                        }
                        else if (this.IsAway)
                        {
                            statusIcon = skin.GetBitmap("userlist\\statuses\\away.png");
                        }
                        else if (this.IsOnline)
                        {
                            statusIcon = skin.GetBitmap("userlist\\statuses\\online.png");
                        }
                        else
                        {
                            statusIcon = skin.GetBitmap("userlist\\statuses\\offline.png");
                        }
                        pGraph.DrawImageUnscaled(statusIcon, pX + this.Host.Host.GetSkin().AvaX, (pY + 5) - 2);
                        // The name is centred vertically. Example: a 22 px row and 14 px text give
                        // pY + 11 - 7 = pY + 4.
                        Tools.DrawText(pGraph, this.Display, Skin.BigFont, (pX + 25) + skin.AvaX, (pY + (this.GetHeight() / 2)) - (pGraph.MeasureString(this.Display, Skin.BigFont).Height / 2f), false, rectangle.Width - (skin.AvaX + skin.Arrow.Width), skin.TextColor, ECommunicator.Classes.Global.Skin);
                        break;
                    }
                    default:
                    {
                        Bitmap statusIcon;
                        if (this.IsIgnored)
                        {
                            statusIcon = skin.GetBitmap("userlist\\statuses\\ignore_small.png");
                        }
                        else if (this.IsAway)
                        {
                            statusIcon = skin.GetBitmap("userlist\\statuses\\away_small.png");
                        }
                        else if (this.IsOnline)
                        {
                            statusIcon = skin.GetBitmap("userlist\\statuses\\online_small.png");
                        }
                        else
                        {
                            statusIcon = skin.GetBitmap("userlist\\statuses\\offline_small.png");
                        }
                        // The small status icon is centred under the arrow column, 30 px below the
                        // row top.
                        pGraph.DrawImageUnscaled(statusIcon, (pX + pWidth) - skin.AvaX - skin.Arrow.Width + (skin.Arrow.Width / 2) - (statusIcon.Width / 2), pY + 30);
                        pGraph.DrawImageUnscaled(avatar, pX + this.Host.Host.GetSkin().AvaX, pY + 5);
                        Tools.DrawText(pGraph, this.Display, Skin.BigFont, pX + C_BIG_LEFT, pY + C_DISPLAY_TOP, false, (rectangle.Width + pX) - skin.AvaX - skin.Arrow.Width, skin.TextColor, ECommunicator.Classes.Global.Skin);
                        // The "EC" contact's description is preferred; otherwise the first
                        // non-empty description of any member is drawn.
                        if (this.Contacts.ContainsKey("EC"))
                        {
                            string desc = this.Contacts["EC"].Desc;
                            if (!string.IsNullOrEmpty(desc))
                            {
                                Tools.DrawText(pGraph, desc, Skin.SmallFont, pX + C_BIG_LEFT, pY + C_DESC_TOP, true, (rectangle.Width + pX) - skin.AvaX - skin.Arrow.Width - 14, skin.TextColor, ECommunicator.Classes.Global.Skin);
                            }
                        }
                        else
                        {
                            // Only one description is drawn, the first found in dictionary order.
                            foreach (Contact contact in this.Contacts.Values)
                            {
                                if (!string.IsNullOrEmpty(contact.Desc))
                                {
                                    Tools.DrawText(pGraph, contact.Desc, Skin.SmallFont, pX + C_BIG_LEFT, pY + C_DESC_TOP, true, (rectangle.Width + pX) - skin.AvaX - skin.Arrow.Width - 14, skin.TextColor, ECommunicator.Classes.Global.Skin);
                                    break;
                                }
                            }
                        }
                        // The info icon sits 14 px left of the status icon. Click tests a 12 px
                        // box at the same height.
                        pGraph.DrawImageUnscaled(skin.GetBitmap("userlist\\info.png"), ((pX + pWidth) - skin.AvaX) - skin.Arrow.Width + (skin.Arrow.Width / 2) - (statusIcon.Width / 2) - 14, pY + 30);
                        break;
                    }
                }
                if (this.State == 0)
                {
                    // -48 + 51 puts the arrow 3 px below the row top. IsMouseOverArrow and the
                    // delete icon use the same offset.
                    pGraph.DrawImageUnscaled(skin.Arrow, ((pX + pWidth) - skin.AvaX) - skin.Arrow.Width, (-48 + pY) + 51);
                }
                else
                {
                    // RotateFlip changes the bitmap it is called on, so a copy is rotated to keep
                    // the skin's arrow upright for other rows.
                    using (Bitmap arrow = new Bitmap(skin.Arrow))
                    {
                        arrow.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        pGraph.DrawImageUnscaled(arrow, ((pX + pWidth) - skin.AvaX) - skin.Arrow.Width, (-48 + pY) + 51);
                    }
                }
                // The white overlay with alpha 200 lightens a selected row without hiding its
                // content.
                if (this.Selected)
                {
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(200, 255, 255, 255)))
                    {
                        pGraph.FillRectangle(brush, rectangle);
                    }
                }
            }

            /// <summary>
            /// True when any member is online; IsAway and IsIgnored likewise test for any member.
            /// </summary>
            public bool IsOnline
            {
                get
                {
                    foreach (Contact contact in this.Contacts.Values)
                    {
                        if (contact.Status == Status.Online)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }

            public bool IsAway
            {
                get
                {
                    foreach (Contact contact in this.Contacts.Values)
                    {
                        if (contact.Status == Status.Away)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }

            /// <summary>
            /// Asks the plugin host about each member's UIN and protocol.
            /// </summary>
            public bool IsIgnored
            {
                get
                {
                    foreach (Contact contact in this.Contacts.Values)
                    {
                        if (this.Host.Host.IsIgnored(contact.UIN, contact.Protocol))
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }

            /// <summary>
            /// Returns false when the point is on an active part and true otherwise. With pSimulate
            /// set, it only reports and changes nothing. Checks run in order: Ctrl toggles
            /// selection, delete mode checks the remove icon, then the expand arrow, then the info
            /// icon.
            /// </summary>
            public virtual bool Click(int pX, int pY, Rectangle pRect, bool pSimulate, Userlist.UserlistPluginControl.ListState pState)
            {
                // With Ctrl held, the click only toggles selection and counts as active, so
                // HandleItemClick keeps the rest of the selection.
                if (((Control.ModifierKeys & Keys.Control) == Keys.Control) || ((Control.ModifierKeys & Keys.ControlKey) == Keys.ControlKey))
                {
                    if (!pSimulate)
                    {
                        this.Selected = !this.Selected;
                    }
                    return false;
                }
                // In delete mode only the remove icon responds; every other spot counts as
                // inactive.
                if (pState == Userlist.UserlistPluginControl.ListState.Delete)
                {
                    if (this.IsMouseOverDelete(pRect, pX, pY))
                    {
                        if (!pSimulate)
                        {
                            // Deletes every selected row, not just this one.
                            this.Host.DeleteSelected();
                        }
                        return false;
                    }
                    return true;
                }
                // The arrow flips State between 0 and 1.
                if (this.IsMouseOverArrow(pRect, pX, pY))
                {
                    if (!pSimulate)
                    {
                        // The modulo keeps State at 0 or 1.
                        this.State = (byte) ((this.State + 1) % 2);
                    }
                    return false;
                }
                Skin skin = this.Host.Host.GetSkin();
                // A 12 by 12 box 14 px left of the status icon column and 30 px below the row top;
                // collapsed rows do not draw the info icon.
                Rectangle infoRect = new Rectangle(((pRect.Left + pRect.Width) - skin.AvaX) - skin.Arrow.Width + (skin.Arrow.Width / 2) - 6 - 14, pRect.Top + 30, 12, 12);
                if (infoRect.Contains(pX, pY))
                {
                    if (!pSimulate)
                    {
                        // The drop-down is built once per row and reused on later clicks.
                        if (this.m_host == null)
                        {
                            this.m_dropDown = new ToolStripDropDown();
                            this.m_dropDown.Margin = Padding.Empty;
                            this.m_dropDown.Padding = Padding.Empty;
                            this.m_userSetup = new UserSetup();
                            this.m_userSetup.AlwaysChanged += new VoidHandler(this.m_userSetup_AlwaysChanged);
                            this.m_userSetup.IsUinProtoOnList = new Bool_StringStringHandler(this.Host.IsUinInContacts);
                            this.m_userSetup.OnHide += new VoidHandler(this.m_dropDown.Hide);
                            ECommunicator.Forms.SkinForm.PrzelecKontrolki(this.m_userSetup);
                            this.m_host = new ToolStripControlHost(this.m_userSetup);
                            this.m_host.Margin = Padding.Empty;
                            this.m_host.Padding = Padding.Empty;
                            this.m_dropDown.Items.Add(this.m_host);
                        }
                        // Loads this row's data into the panel before it is shown.
                        this.m_userSetup.Setup(this);
                        Point topRight = this.Host.PointToScreen(new Point(pRect.Right, pRect.Top));
                        // The old region is disposed before being replaced so that its native
                        // handle is released.
                        if (this.m_dropDown.Region != null)
                        {
                            this.m_dropDown.Region.Dispose();
                        }
                        int width = UserSetup.C_WIDTH;
                        // Rounded corners come from the skin's corner radius, and the height
                        // includes 3 extra px below the panel.
                        this.m_dropDown.Region = Region.FromHrgn(ECommunicator.Classes.Win32.CreateRoundRectRgn(0, 0, width, this.m_userSetup.H + 3, ECommunicator.Classes.Global.Skin.Corner, ECommunicator.Classes.Global.Skin.Corner));
                        // When the panel would pass the primary screen's working width, it opens
                        // to the left of the row.
                        if ((topRight.X + width) >= Screen.PrimaryScreen.WorkingArea.Width)
                        {
                            this.m_dropDown.Show(this.Host, pRect.Left - width, pRect.Top);
                        }
                        else
                        {
                            this.m_dropDown.Show(this.Host, pRect.Right, pRect.Top);
                        }
                    }
                    return false;
                }
                return true;
            }

            private void m_userSetup_AlwaysChanged()
            {
                this.Host.SortAndPaint();
            }

            /// <summary>
            /// Protocol icons sit left to right, 16 px wide with a 2 px step, 51 px below the row
            /// top. Example: the third protocol (index 2) starts at left + 10 + 4 + 32 = left + 46.
            /// Returns null and an empty rectangle when none is hit.
            /// </summary>
            private IPluginProtocol GetProtoOverMouse(Rectangle pRect, int pX, int pY, out Rectangle pOutRect)
            {
                int index = 0;
                foreach (IPluginProtocol protocol in this.Host.Host.GetProtocols().Values)
                {
                    // Icons follow the dictionary order of the loaded protocols.
                    pOutRect = new Rectangle((pRect.Left + C_PROTO_LEFT) + (index * C_PROTO_STEP) + (index * C_PROTO_SIZE), C_PROTO_TOP + pRect.Top, C_PROTO_SIZE, C_PROTO_SIZE);
                    if (pOutRect.Contains(pX, pY))
                    {
                        return protocol;
                    }
                    index++;
                }
                pOutRect = Rectangle.Empty;
                return null;
            }

            /// <summary>
            /// The name area is 16 px high, starting at C_BIG_LEFT and C_DISPLAY_TOP and ending
            /// before the arrow column. ChangeName uses it only for that rectangle.
            /// </summary>
            private bool IsMouseOverName(Rectangle pRect, int pX, int pY, out Rectangle pOutRect)
            {
                Skin skin = this.Host.Host.GetSkin();
                // Width subtracts the left offset, the arrow width and the skin's avatar x from
                // the row width.
                pOutRect = new Rectangle(pRect.Left + C_BIG_LEFT, pRect.Top + C_DISPLAY_TOP, (pRect.Width - (pRect.Left + C_BIG_LEFT)) - skin.Arrow.Width - skin.AvaX, 16);
                return pOutRect.Contains(pX, pY);
            }

            /// <summary>
            /// The arrow occupies the skin arrow's size at the right end of the row, 3 px below its
            /// top.
            /// </summary>
            public virtual bool IsMouseOverArrow(Rectangle pRect, int pX, int pY)
            {
                Skin skin = ECommunicator.Classes.Global.Skin;
                // pRect.Width is used as the right edge, which matches Draw because rows start at
                // x 0.
                Rectangle rectangle = new Rectangle((pRect.Width - skin.AvaX) - skin.Arrow.Width, (-48 + pRect.Y) + 51, skin.Arrow.Width, skin.Arrow.Height);
                return rectangle.Contains(pX, pY);
            }

            /// <summary>
            /// Same place as the arrow, sized to the remove icon, so it matches DrawDelete.
            /// </summary>
            private bool IsMouseOverDelete(Rectangle pRect, int pX, int pY)
            {
                Skin skin = this.Host.Host.GetSkin();
                Bitmap removeIcon = skin.GetBitmap(C_RemoveBitmap);
                Rectangle rectangle = new Rectangle((pRect.Width - skin.AvaX) - skin.Arrow.Width, (-48 + pRect.Y) + 51, removeIcon.Width, removeIcon.Height);
                return rectangle.Contains(pX, pY);
            }

            /// <summary>
            /// Stretches the skin's top shadow above the row and its bottom shadow below it, across
            /// the full row width.
            /// </summary>
            internal virtual void DrawShadow(Graphics pGraph, int pX, int pY, int pWidth)
            {
                Rectangle rectangle = new Rectangle(pX, pY, pWidth, (this.GetHeight() - 1) + 1);
                Skin skin = this.Host.Host.GetSkin();
                // The top shadow is drawn above the row, which is why OnPaint draws every shadow
                // before any row body.
                Tools.Stretch(pGraph, skin.TopShadow, rectangle.Left, rectangle.Top - skin.TopShadow.Height, rectangle.Width, skin.TopShadow.Height);
                Tools.Stretch(pGraph, skin.BottomShadow, rectangle.Left, rectangle.Bottom, rectangle.Width, skin.BottomShadow.Height);
            }

            /// <summary>
            /// Has no effect; hover feedback comes from the cursor change in OnMouseMove.
            /// </summary>
            internal void SetHover()
            {
            }

            /// <summary>
            /// Compares display names lowercased with the current culture.
            /// </summary>
            public static int CompareName(MetaContact l, MetaContact r)
            {
                return l.Display.ToLower().CompareTo(r.Display.ToLower());
            }

            /// <summary>
            /// Rows that are pinned, online or away sort before the rest; any two rows in the same
            /// group compare equal.
            /// </summary>
            public static int CompareOnline(MetaContact l, MetaContact r)
            {
                bool lFirst = ((l.AlwaysOnTop || l.IsOnline) || l.IsAway);
                bool rFirst = ((r.AlwaysOnTop || r.IsOnline) || r.IsAway);
                if (lFirst && !rFirst)
                {
                    return -1;
                }
                if (!lFirst && rFirst)
                {
                    return 1;
                }
                return 0;
            }

            public static int CompareIndex(MetaContact l, MetaContact r)
            {
                return l.SortIndex.CompareTo(r.SortIndex);
            }

            /// <summary>
            /// Orders by color string first, then by SortIndex.
            /// </summary>
            public virtual int CompareTo(MetaContact other)
            {
                string colorString = this.GetColorString();
                string otherColorString = other.GetColorString();
                // The arguments are reversed, so the comparison runs from higher to lower,
                // ignoring case. string.Compare ranks null below any string, so rows with a color
                // come before rows without one.
                int result = string.Compare(otherColorString, colorString, true);
                if (result == 0)
                {
                    return CompareIndex(this, other);
                }
                return result;
            }

            /// <summary>
            /// Computes the name area of the given row rectangle and opens the rename box there.
            /// </summary>
            internal void ChangeName(Rectangle pRect)
            {
                Rectangle nameRect;
                // The point (0, 0) is a dummy; only the output rectangle is used.
                this.IsMouseOverName(pRect, 0, 0, out nameRect);
                this.Host.ChangeDisplayName(this, nameRect);
            }

            /// <summary>
            /// Only selected rows get the remove icon, drawn where the arrow sits.
            /// </summary>
            internal virtual void DrawDelete(Graphics pGraph, int pX, int pY, int pWidth)
            {
                if (this.Selected)
                {
                    Skin skin = this.Host.Host.GetSkin();
                    Bitmap removeIcon = skin.GetBitmap(C_RemoveBitmap);
                    pGraph.DrawImageUnscaled(removeIcon, (pX + pWidth) - skin.AvaX - skin.Arrow.Width, (-48 + pY) + 51);
                }
            }
        }

        /// <summary>
        /// Fixed row for one of the main form's items: always 22 px high, with an online or offline
        /// icon taken from the item's state and an arrow that toggles the item.
        /// </summary>
        public class FixedContact : UserlistPluginControl.MetaContact
        {
            public ECommunicator.Forms.MainForm.FixedItem Item;

            /// <summary>
            /// Only the arrow responds, and it ignores both Ctrl and delete mode.
            /// </summary>
            public override bool Click(int pX, int pY, Rectangle pRect, bool pSimulate, Userlist.UserlistPluginControl.ListState pState)
            {
                if (this.IsMouseOverArrow(pRect, pX, pY))
                {
                    if (!pSimulate)
                    {
                        this.Item.Toggle();
                    }
                    return false;
                }
                return true;
            }

            internal override void DrawShadow(Graphics pGraph, int pX, int pY, int pWidth)
            {
            }

            internal override void DrawDelete(Graphics pGraph, int pX, int pY, int pWidth)
            {
            }

            /// <summary>
            /// Fixed height, so neither search, hide-offline nor the expand state affects this row.
            /// </summary>
            public override int GetHeight()
            {
                return 22;
            }

            /// <summary>
            /// Reports itself as less than every other row, and equal only to itself.
            /// </summary>
            public override int CompareTo(UserlistPluginControl.MetaContact other)
            {
                if (this == other)
                {
                    return 0;
                }
                return -1;
            }

            /// <summary>
            /// Draws with the skin's gradient, the item's name, a status icon and the arrow; group
            /// colors and selection are not shown.
            /// </summary>
            public override void Draw(Graphics pGraph, int pX, int pY, int pWidth)
            {
                Skin skin = ECommunicator.Classes.Global.Skin;
                Rectangle rectangle = new Rectangle(pX, pY, pWidth, (this.GetHeight() - 1) + 1);
                using (LinearGradientBrush brush = new LinearGradientBrush(rectangle, ECommunicator.Classes.Global.Skin.GBackColor1, ECommunicator.Classes.Global.Skin.GBackColor2, LinearGradientMode.Vertical))
                {
                    pGraph.FillRectangle(brush, rectangle);
                }
                using (SolidBrush brush = new SolidBrush(skin.TextColor))
                {
                    Tools.DrawText(pGraph, this.Item.Name, Skin.BigFont, (pX + 25) + skin.AvaX, (pY + 5) - 2, false, (pWidth - (pX + skin.AvaX - 3)) - 18, skin.TextColor, ECommunicator.Classes.Global.Skin);
                }
                Bitmap statusIcon = null;
                // The item's State() chooses between the online and offline icons.
                if (this.Item.State())
                {
                    statusIcon = skin.GetBitmap("userlist\\statuses\\online.png");
                }
                else
                {
                    statusIcon = skin.GetBitmap("userlist\\statuses\\offline.png");
                }
                pGraph.DrawImageUnscaled(statusIcon, pX + skin.AvaX, (pY + 5) - 2);
                pGraph.DrawImageUnscaled(skin.Arrow, ((pX + pWidth) - skin.AvaX) - skin.Arrow.Width, (-48 + pY) + 51);
            }
        }

        /// <summary>
        /// Row for one file transfer: shows progress, direction, a bracketed state tag, the peer's
        /// name and an action icon. Its click cancels or removes the transfer.
        /// </summary>
        public class TransferContact : UserlistPluginControl.MetaContact
        {
            public Transfer Tag;
            /// <summary>
            /// This class has its own Host field. The base MetaContact's Host stays null because
            /// the base constructor used here does not set it.
            /// </summary>
            private UserlistPluginControl Host;

            protected TransferContact() : base()
            {
            }

            /// <summary>
            /// The owning control is needed to reach the plugin host for skin and contact lookups.
            /// </summary>
            public TransferContact(Userlist.UserlistPluginControl pHost) : base()
            {
                this.Host = pHost;
            }

            /// <summary>
            /// Fixed height, so filters and the expand state do not affect transfer rows.
            /// </summary>
            public override int GetHeight()
            {
                return 22;
            }

            public override void Draw(Graphics pGraph, int pX, int pY, int pWidth)
            {
                Rectangle rectangle = new Rectangle(pX, pY, pWidth, (this.GetHeight() - 1) + 1);
                using (LinearGradientBrush brush = new LinearGradientBrush(rectangle, ECommunicator.Classes.Global.Skin.GBackColor1, ECommunicator.Classes.Global.Skin.GBackColor2, LinearGradientMode.Vertical))
                {
                    pGraph.FillRectangle(brush, rectangle);
                }
                // The progress fill is drawn only while data is moving.
                if (this.Tag.State == Transfer.TransferState.Transfering)
                {
                    // Fill width is the percentage of the row width. Example: progress 40 in a 200
                    // px row fills 80 px.
                    Rectangle progressRect = new Rectangle(rectangle.X, rectangle.Y, (int) ((this.Tag.Progress / 100f) * rectangle.Width), rectangle.Height);
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(255, ECommunicator.Classes.Global.Skin.BackColor2)))
                    {
                        pGraph.FillRectangle(brush, progressRect);
                    }
                }
                string text = "unknown";
                // The peer's contact name is used when one is found; otherwise the raw UIN is
                // shown.
                Contact contact = this.Host.Host.FindContact(this.Tag.Uin, this.Tag.Protocol);
                // Transfers with no file name are labelled with the localized word for a picture.
                string fileName = string.IsNullOrEmpty(this.Tag.Filename) ? Tools.GetLocalString("picture") : Path.GetFileName(this.Tag.Filename);
                Skin skin = this.Host.Host.GetSkin();
                Bitmap directionIcon = null;
                // Direction picks the icon and whether the peer is shown with "from" or with "to".
                if (this.Tag.Side == Transfer.TransferSide.Receiving)
                {
                    directionIcon = skin.GetBitmap("transfers\\receiving.png");
                    switch (this.Tag.State)
                    {
                        case Transfer.TransferState.Transfering:
                            text = Tools.GetString("{0} {2} {1}", new object[] { fileName, (contact == null) ? this.Tag.Uin : contact.Name, Tools.GetLocalString("from") });
                            break;

                        case Transfer.TransferState.Completed:
                            text = Tools.GetString("[R] {0} {2} {1}", new object[] { fileName, (contact == null) ? this.Tag.Uin : contact.Name, Tools.GetLocalString("from") });
                            break;

                        case Transfer.TransferState.Denied:
                            text = Tools.GetString("[C] {0} {2} {1}", new object[] { fileName, (contact == null) ? this.Tag.Uin : contact.Name, Tools.GetLocalString("from") });
                            break;

                        case Transfer.TransferState.Pending:
                            text = Tools.GetString("[W] {0} {2} {1}", new object[] { fileName, (contact == null) ? this.Tag.Uin : contact.Name, Tools.GetLocalString("from") });
                            break;
                    }
                }
                else
                {
                    directionIcon = skin.GetBitmap("transfers\\sending.png");
                    switch (this.Tag.State)
                    {
                        case Transfer.TransferState.Transfering:
                            text = Tools.GetString("{0} {2} {1}", new object[] { fileName, (contact == null) ? this.Tag.Uin : contact.Name, Tools.GetLocalString("to") });
                            break;

                        case Transfer.TransferState.Completed:
                            text = Tools.GetString("[S] {0} {2} {1}", new object[] { fileName, (contact == null) ? this.Tag.Uin : contact.Name, Tools.GetLocalString("to") });
                            break;

                        case Transfer.TransferState.Denied:
                            text = Tools.GetString("[C] {0} {2} {1}", new object[] { fileName, (contact == null) ? this.Tag.Uin : contact.Name, Tools.GetLocalString("to") });
                            break;

                        case Transfer.TransferState.Pending:
                            text = Tools.GetString("[W] {0} {2} {1}", new object[] { fileName, (contact == null) ? this.Tag.Uin : contact.Name, Tools.GetLocalString("to") });
                            break;
                    }
                }
                // The percentage goes in front of the text. Example: "(40%) " followed by the
                // file, the word and the peer.
                text = Tools.GetString("({0}%) {1}", new object[] { this.Tag.Progress, text });
                pGraph.DrawImage(directionIcon, pX + skin.AvaX, (pY + 11) - 9, 16, 16);
                using (SolidBrush brush = new SolidBrush(skin.TextColor))
                {
                    Tools.DrawText(pGraph, text, Skin.BigFont, (pX + 25) + skin.AvaX, (pY + 5) - 2, false, (pWidth - (pX + skin.AvaX)) - 16, skin.TextColor, ECommunicator.Classes.Global.Skin);
                }
                Bitmap actionIcon = null;
                // Active or pending transfers show a deny icon; completed or denied ones show the
                // remove icon.
                switch (this.Tag.State)
                {
                    case Transfer.TransferState.Transfering:
                        actionIcon = skin.GetBitmap("transfers\\deny.png");
                        break;

                    case Transfer.TransferState.Denied:
                    case Transfer.TransferState.Completed:
                        actionIcon = skin.GetBitmap(C_RemoveBitmap);
                        break;

                    case Transfer.TransferState.Pending:
                        actionIcon = skin.GetBitmap("transfers\\deny.png");
                        break;
                }
                // GetIconRect is shared with Click, so the drawn icon and its hit area always
                // match.
                Rectangle iconRect = this.GetIconRect(pX, pY, pWidth);
                pGraph.DrawImage(actionIcon, iconRect.X, iconRect.Y, iconRect.Width, iconRect.Height);
            }

            /// <summary>
            /// A 16 px square at the right end of the row, 3 px below its top and inset by the
            /// skin's avatar x.
            /// </summary>
            private Rectangle GetIconRect(int pX, int pY, int pWidth)
            {
                Skin skin = this.Host.Host.GetSkin();
                return new Rectangle((pX + pWidth) - 16 - skin.AvaX, (pY + 11) - 8, 16, 16);
            }

            internal override void DrawShadow(Graphics pGraph, int pX, int pY, int pWidth)
            {
            }

            internal override void DrawDelete(Graphics graphics, int pX, int pY, int pWidth)
            {
            }

            /// <summary>
            /// In delete mode the icon does nothing. Otherwise a completed or denied transfer is
            /// removed from the main form's list, which makes the timer rebuild the rows, and any
            /// other transfer is cancelled.
            /// </summary>
            public override bool Click(int pX, int pY, Rectangle pRect, bool pSimulate, Userlist.UserlistPluginControl.ListState pState)
            {
                if ((pState != Userlist.UserlistPluginControl.ListState.Delete) && this.GetIconRect(pRect.Left, pRect.Top, pRect.Width).Contains(pX, pY))
                {
                    if (!pSimulate)
                    {
                        // Finished transfers are dropped from the shared list; live ones are asked
                        // to cancel.
                        if ((this.Tag.State == Transfer.TransferState.Completed) || (this.Tag.State == Transfer.TransferState.Denied))
                        {
                            ECommunicator.Forms.MainForm.m_transfers.Remove(this.Tag);
                        }
                        else
                        {
                            this.Tag.Cancel();
                        }
                    }
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Reports itself as less than every other row, and equal only to itself.
            /// </summary>
            public override int CompareTo(UserlistPluginControl.MetaContact other)
            {
                if (this == other)
                {
                    return 0;
                }
                return -1;
            }

            /// <summary>
            /// Opens the received or sent file with the shell, but only when it has completed and
            /// has a file name. Any error is shown in a message box.
            /// </summary>
            internal void DoubleClick()
            {
                if ((this.Tag.State == Transfer.TransferState.Completed) && !string.IsNullOrEmpty(this.Tag.Filename))
                {
                    try
                    {
                        System.Diagnostics.Process.Start(this.Tag.Filename);
                    }
                    catch (Exception exception)
                    {
                        MyMessageBox.Show(exception.Message, "error");
                    }
                }
            }

            /// <summary>
            /// Transfer rows have no expand arrow, so this always reports a miss.
            /// </summary>
            public override bool IsMouseOverArrow(Rectangle pRect, int pX, int pY)
            {
                return false;
            }
        }
    }
}
