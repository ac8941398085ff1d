using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using ECommunicator.Classes;
using ECommunicator.Controls;
using ElroTor.CrashLog;
using csExWB;
using ECommunicator.PluginSDK;

using System.Threading;
using System.Drawing.Drawing2D;
using System.Text;
using System.ComponentModel;
using System.Reflection;

namespace ECommunicator.Forms
{
    /// <summary>
    /// Represents a tabbed chat form
    /// </summary>
    public partial class frmTabChat : SkinForm
    {
        /// <summary>
        /// Multi chat counter
        /// </summary>
        private static int MultiCounter = 1;

        /// <summary>
        /// Talkers panel origin Y coord inside chat
        /// </summary>
        public const int C_START_Y = 65;

        /// <summary>
        /// Window message sent on mouse hit test
        /// </summary>
        private const int WM_NCHITTEST = 0x84;

        /// <summary>
        /// Main form reference
        /// </summary>
        private MainForm m_mainForm;

        /// <summary>
        /// True if this form is a multi chat
        /// </summary>
        private bool m_multi;

        /// <summary>
        /// Multi chat tag
        /// </summary>
        public int m_multiTag;

        /// <summary>
        /// Gets true if this form handle equals Windows foreground window handle, false otherwise
        /// </summary>
        public bool m_active
        {
            get
            {
                IntPtr a = Win32.GetForegroundWindow();
                // Reading Handle creates it if needed. With no foreground window the form counts
                // as inactive.
                return a != IntPtr.Zero && a == Handle;
            }
        }

        /// <summary>
        /// Switch form to multi chat
        /// </summary>
        public void SwitchToMulti()
        {
            // Tags come from a static counter shared by all chat forms, so each conference in the
            // process gets a distinct div id, starting at 1.
            m_multiTag = MultiCounter++;

            m_multi = true;

            ApplySkin( Global.Skin );

            // A null contact creates the conference placeholder; if the document is still loading,
            // this is queued like any message.
            AddTalker( null, null, DateTime.Now );
        }

        /// <summary>
        /// Clear multichat menu callback
        /// </summary>
        private void clearMulti()
        {
            m_menu_ClearClick();
        }

        /// <summary>
        /// Gets plugin host reference
        /// </summary>
        /// <value>Plugin host reference</value>
        public PluginHost PluginHost
        {
            get
            {
                return m_mainForm.PluginHost;
            }
        } // PluginHost

        /// <summary>
        /// List of focusable emot talkers
        /// </summary>
        public List<Contact> m_talkers = new List<Contact>();

        /// <summary>
        /// Backing field for m_talker
        /// </summary>
        private Contact _m_talker = null;

        private Dictionary<Contact, string> m_textCache = new Dictionary<Contact, string>();

        /// <summary>
        /// Current focused talker
        /// </summary>
        public Contact m_talker
        {
            get
            {
                return _m_talker;
            }
            set
            {

                // A talker switched away from leaves the send box to the new talker's own draft.
                bool _switched = _m_talker != null;

                // Both possible div ids are hidden because the outgoing talker's div is keyed by
                // GetID() while it is an unknown contact and by Name once it is in the contact
                // list.
                if ( _m_talker != null )
                {
                    IfacesEnumsStructsClasses.IHTMLElement div = chatBox1.GetElementById( _m_talker.GetID() );

                    if ( div != null )
                        div.style.display = "none";

                    div = chatBox1.GetElementById( _m_talker.Name );

                    if ( div != null )
                        div.style.display = "none";

                    // Remove-then-Add overwrites an older draft for the same talker; Add alone
                    // would throw on a duplicate key.
                    if ( m_textCache.ContainsKey( _m_talker ) )
                        m_textCache.Remove( _m_talker );

                    m_textCache.Add( _m_talker, tbSendBox.Text );
                }

                _m_talker = value;

                // The draft is saved before the switch and restored after it. The box is cleared
                // only when a previous talker existed, so text typed before the first talker is
                // assigned stays in the box. Each cache entry is removed once restored, so the
                // cache only ever holds drafts of talkers that are not focused.
                if ( value != null )
                {
                    if ( m_textCache.ContainsKey( value ) )
                    {
                        tbSendBox.Text = m_textCache[value];
                        m_textCache.Remove( value );
                    }
                    else if ( _switched )
                        tbSendBox.Text = string.Empty;

                    // The id must match the one AddTalker used when it created the div: the tag
                    // number in a multi chat, GetID() for unknown contacts, Name for contact-list
                    // members.
                    string _id = GetTalkerId();

                    IfacesEnumsStructsClasses.IHTMLElement _div = chatBox1.GetElementById( _id );

                    _div.style.display = "block";

                    // Only the last child is scrolled to, so a newly focused talker opens at its
                    // newest message.
                    if ( _div.children != null )
                    {
                        IfacesEnumsStructsClasses.IHTMLElementCollection _e = ( IfacesEnumsStructsClasses.IHTMLElementCollection )_div.children;

                        System.Collections.IEnumerator _iE = _e.GetEnumerator();

                        IfacesEnumsStructsClasses.IHTMLElement _last = null;

                        _iE.Reset();

                        while ( _iE.MoveNext() )
                            _last = ( IfacesEnumsStructsClasses.IHTMLElement )_iE.Current;

                        if ( _last != null )
                            GoDown( _last );

                    }

                    // The window caption follows the focused talker.
                    Text = value.Name;
                }
            } // set
        } // m_talker

        private void GoDown( IfacesEnumsStructsClasses.IHTMLElement el )
        {
            el.scrollIntoView( true );
            el.scrollIntoView( false );
        } // GoDown

        public string OwnerUin;

        public string OwnerProtocol;

        /// <summary>
        /// Lock for new message
        /// </summary>
        private Object NewMsgLock = new object();

        /// <summary>
        /// Tmp newMessages queue
        /// </summary>
        private Queue<object[]> m_queue = new Queue<object[]>();

        /// <summary>
        /// Queue state published
        /// </summary>
        private MsgState m_state = MsgState.One;

        /// <summary>
        /// WB queue became empty
        /// </summary>
        private bool m_queueEmpty = false;

        /// <summary>
        /// MsgState
        /// </summary>
        private enum MsgState
        {
            /// <summary>
            /// First state
            /// </summary>
            One,

            /// <summary>
            /// Second state
            /// </summary>
            Two,

            /// <summary>
            /// Third state
            /// </summary>
            Three
        } // MsgState

        /// <summary>
        /// Form constructor
        /// </summary>
        /// <param name="pMainForm">Main form reference</param>
        public frmTabChat( MainForm pMainForm )
        {
            InitializeComponent();

            components = new System.ComponentModel.Container();

            m_userAdd = new UserAdd();

            this.Controls.Add( m_userAdd );

            StartPosition = FormStartPosition.CenterScreen;

            tbSendBox.BackColor = Tools.MakeTrans( Global.Skin.BackColor1 );
            tbSendBox.ForeColor = Global.Skin.TextColor;

            m_mainForm = pMainForm;

            m_newMessages = new Dictionary<string, bool>();
            // Registered with components so Dispose disposes the flash timer; it runs from
            // construction onward at 50 ms.
            m_flashTimer = new System.Windows.Forms.Timer( components );
            m_flashTimer.Interval = 50;
            m_flashTimer.Tick += new EventHandler( m_flashTimer_Tick );
            m_flashTimer.Start();

            chatBox1.WB.DocumentComplete += WB_DocumentComplete;

            m_menu.AddClick += m_menu_AddClick;
            m_menu.RemoveClick += m_menu_RemoveClick;
            m_menu.HistoryClick += m_menu_HistoryClick;
            m_menu.ClearClick += m_menu_ClearClick;
            m_menu.IgnoreClick += m_menu_IgnoreClick;
            m_menu.MailClick += m_menu_MailClick;
            m_menu.SearchClick += m_menu_SearchClick;
            m_menu.UnignoreClick += m_menu_UnignoreClick;
            m_menu.StickClick += m_menu_StickClick;
            m_menu.UpdateClicks();

            AdsManager.Instance.OnLeft += adPanel1.Set;
            AdsManager.Instance.OnRight += adPanel2.Set;

            // Refresh pushes the current ads into both panels through the handlers just attached.
            AdsManager.Instance.Refresh();
        } // frmTabChat

        void m_menu_StickClick()
        {
            NewTopMost = !NewTopMost;
        }

        void m_menu_UnignoreClick()
        {
            if ( m_talker != null )
            {
                m_mainForm.RemoveIgnore( m_talker.UIN, m_talker.Protocol );
            }
        }

        void m_menu_RemoveClick()
        {
            if ( m_talker != null )
            {
                PluginHost.RemoveContact( m_talker );
            }
        }

        void m_menu_SearchClick()
        {
            if ( m_talker != null )
            {
                m_mainForm.SearchByUin( m_talker.UIN, m_talker.Protocol );
            }
        }

        void m_menu_MailClick()
        {

        }

        void m_menu_IgnoreClick()
        {
            if ( m_talker != null )
            {
                m_mainForm.AddIgnore( m_talker );
                // Ignoring a talker also closes its tab.
                CloseClick();
            }

        }

        /// <summary>
        /// Gets talker id in WebBrowser frame
        /// </summary>
        /// <returns>Name or ID</returns>
        private string GetTalkerId()
        {
            if ( m_multi )
            {

                return m_multiTag.ToString();
            }
            else if ( !m_mainForm.HasContact( m_talker.UIN, m_talker.Protocol ) )
            {
                return m_talker.GetID();
            }
            else
            {
                return m_talker.Name;
            }
        }

        void m_menu_ClearClick()
        {
            if ( m_talker != null )
            {
                string _id = GetTalkerId();

                IfacesEnumsStructsClasses.IHTMLElement div = chatBox1.GetElementById( _id );

                if ( div != null )
                {
                    if ( div.children != null )
                    {


                        IfacesEnumsStructsClasses.IHTMLElementCollection lst = ( IfacesEnumsStructsClasses.IHTMLElementCollection )div.children;

                        System.Collections.IEnumerator enumr = lst.GetEnumerator();

                        IfacesEnumsStructsClasses.IHTMLElement _current = null;

                        enumr.Reset();

                        while ( enumr.MoveNext() )
                        {
                            _current = ( IfacesEnumsStructsClasses.IHTMLElement )enumr.Current;

                            _current.style.display = "none";
                        }
                    }
                }
            }
        }

        void m_menu_HistoryClick()
        {
            if ( m_talker != null )
            {
                // History covers every contact with the same name in any protocol, or the talker
                // alone if none matches.
                List<global::ECommunicator.PluginSDK.Contact> l = m_mainForm.m_contacts.FindAll( _match => string.Equals( _match.Name, m_talker.Name, StringComparison.InvariantCultureIgnoreCase ) );

                if ( l.Count == 0 )
                {
                    l.Add( m_talker );
                }

                frmHistory frm = new frmHistory( m_mainForm, l );

                frm.Show();
            }
        }

        void m_menu_AddClick()
        {
            if ( m_talker != null )
            {
                m_userAdd.BringToFront();
                // The add-user panel covers the chat area from the top of the talker strip down to
                // the chat box bottom.
                m_userAdd.Location = new Point( chatBox1.Left, C_START_Y );
                m_userAdd.Size = new Size( chatBox1.Width, chatBox1.Bottom - C_START_Y );
                m_userAdd.Anchor = chatBox1.Anchor;

                m_userAdd.Setup( m_talker.UIN, m_talker.Protocol, m_mainForm, m_talker.Name );
                m_userAdd.Visible = true;
            }
        }

        #region Chatbox init and closing

        /// <summary>
        /// Window's is ready?? wat i said..
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">event args</param>
        private void WB_DocumentComplete( object sender, DocumentCompleteEventArgs e )
        {
            Debug.WriteLine( "doc done", "frmtabchat" );

            // Messages stay queued until a second DocumentComplete arrives; the first one only
            // applies the chat box skin.
            chatBox1.WB.DocumentComplete -= WB_DocumentComplete;

            chatBox1.WB.DocumentComplete += WB_DocumentComplete2;

            chatBox1.ApplySkin();
        } // WB_DocumentComplete

        /// <summary>
        /// Window's is ready?? wat i said..
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">event args</param>
        private void WB_DocumentComplete2( object sender, DocumentCompleteEventArgs e )
        {
            Debug.WriteLine( "doc done 2", "frmtabchat" );

            chatBox1.WB.DocumentComplete -= WB_DocumentComplete2;

            // Called on the UI thread by the browser event, which AddTalker needs in order to
            // render without re-posting.
            EmptyQueue();
        }

        #endregion

        /// <summary>
        /// On shown
        /// </summary>
        /// <param name="e">event args</param>
        protected override void OnShown( EventArgs e )
        {
            Debug.WriteLine( System.Reflection.MethodBase.GetCurrentMethod().Name, "frmTabChat" );

            base.OnShown( e );

            tbSendBox.BorderStyle = BorderStyle.None;

            // The designer starts with no control box; it is enabled only once the form has been
            // shown.
            ControlBox = true;

            timer1.Start();

            Debug.WriteLine( this.Handle.ToString(), "frmtabchat handle" );
        } // OnShown

        /// <summary>
        /// debug debug??
        /// </summary>
        [System.Diagnostics.Conditional( "DEBUG" )]
        private void debug_stuff()
        {
            DebugConsole.AddCommand( "html", ( s ) =>
            {
                return chatBox1.WB.GetSource( true );
            } );
        }

        /// <summary>
        /// Form's timer callback
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">event args</param>
        private void m_flashTimer_Tick( object sender, EventArgs e )
        {
            // The WinForms timer ticks on the UI thread, so this lock only guards against reentry
            // from that thread.
            lock ( m_flashTimer )
            {
                // The pulse and blink only advance while some talker has an unread flag or a flash
                // was requested; otherwise the blink state is reset.
                if ( m_newMessages.ContainsValue( true ) || m_flashPlease )
                {
                    // process the flash cycle
                    if ( !m_flasherD )
                    {
                        m_flasher += 4;
                        // The pulse climbs 0, 4, …, 60 and falls back in steps of 4, so one full
                        // cycle is 30 ticks of 50 ms, 1.5 s. The step must divide 60 exactly;
                        // otherwise equality is never met and the byte wraps past 255.
                        if ( m_flasher == 60 )
                        {
                            m_flasherD = true;
                        }
                    }
                    else
                    {
                        m_flasher -= 4;
                        if ( m_flasher == 0 )
                        {
                            m_flasherD = false;
                        }
                    }

                    InvalidateIfCan();

                    // increment the flash delay
                    m_flashDelay++;

                    // if the delay exceeds the maximum setting, blink the form
                    if ( m_flashDelay == 20 )
                    {
                        // Twenty ticks of 50 ms set the blink state once per second.
                        m_flashDelay = 0;
                        m_flashState = true;
                    }
                }
                else if ( m_flashState )
                {
                    m_flashState = false;
                }
            }
        } // m_flashTimer_Tick

        /// <summary>
        /// Form's timer
        /// </summary>
        private System.Windows.Forms.Timer m_flashTimer;

        /// <summary>
        /// Form's flasher variable
        /// </summary>
        private byte m_flasher;

        /// <summary>
        /// Form's flasher variable
        /// </summary>
        private bool m_flasherD;

        /// <summary>
        /// Flash state
        /// </summary>
        private bool m_flashState = false;

        /// <summary>
        /// Flash please
        /// </summary>
        private bool m_flashPlease = false;

        /// <summary>
        /// Flash delay
        /// </summary>
        private int m_flashDelay = 0;

        /// <summary>
        /// WndProc override
        /// </summary>
        /// <param name="m">message</param>
        protected override void WndProc( ref Message m )
        {
            // no wb click activation to stop chatbox beeping on itself ;)
            if ( m.Msg == WM_NCHITTEST && !m_multi )
            {
                // if mouse click is inside friendlist, disable activation
                Point _screen = Control.MousePosition;

                Point _wnd = PointToClient( _screen );

                int _y = C_START_Y + Global.Skin.Margin.Top;

                // The focused talker has no row, so the band spans count-1 rows of 23 px. With 3
                // talkers it is 46 px below _y.
                int _y2 = _y + ( m_talkers.Count - 1 ) * 23;

                int _x1 = Global.Skin.Margin.Left;

                int _x2 = Width - Global.Skin.Margin.Right;

                // Hits on the talker rows or on the focused talker's protocol icons go to
                // BaseWndProc instead of this form's base handling.
                if ( ( _wnd.Y >= _y && _wnd.Y <= _y2 && _wnd.X >= _x1 && _wnd.X <= _x2 ) || ( m_talker != null && GetTalkerIconsRect(m_talker).Contains(_wnd) ) )
                    BaseWndProc( ref m );
                else
                    base.WndProc( ref m );
            }
            else
                base.WndProc( ref m );
        } // WndProc

        /// <summary>
        /// Empties newMessages
        /// </summary>
        private void EmptyQueue()
        {
            Monitor.Enter( NewMsgLock );

            // The state is set to Two before the drain. AddTalker, called below, then renders each
            // item instead of enqueueing it again into the queue being emptied. The lock is
            // reentrant for this thread, so AddTalker's own Monitor.Enter does not block here.
            m_state = MsgState.Two;

            while ( m_queue.Count > 0 )
            {
                object[] _data = m_queue.Dequeue();

                AddTalker( ( Contact )_data[0], ( string )_data[1], ( DateTime )_data[2] );

                Debug.WriteLine( ( string )_data[1], "queue empty msg" );
            }

            // Sending from the text box and UpdateAnonIfMatch both wait for this flag, so nothing
            // touches the document before the queued messages are in it.
            m_queueEmpty = true;

            Debug.WriteLine( "quene done", "frmtabchat" );

            Monitor.Exit( NewMsgLock );
        } // EmptyQueue

        private Rectangle GetTalkerIconsRect( Contact pContact )
        {
            List<Contact> sameName = m_mainForm.m_contacts.FindAll( new ContactByName( pContact.Name ).Match );

            int count;

            // Several icons are shown only when the talker itself is one of the same-name
            // contacts; an unknown contact gets a single icon.
            if ( sameName.Exists( new ContactByUinPlugin( pContact.UIN, pContact.Protocol ).Match ) )
                count = sameName.Count;
            else
                count = 1;

            // Icons are laid out at a 21 px pitch and right-aligned before the arrow and avatar
            // area. Two same-name contacts give a 42 px wide rectangle.
            int _X = Width + GetRightAdd() - count * 21 - Global.Skin.Arrow.Width - Global.Skin.AvaX - 1;

            int _Y = GetTopAdd() + Global.Skin.NameY;

            return new Rectangle( _X, _Y, count * 21, 16 );
        }

        private void DrawIcons( Graphics pG, Rectangle pRect, List<Contact> pList, Contact pSkiper )
        {
            IPluginProtocol _ipp;
            int _iconCount = 0;

            for ( int _ipCount = 0 ; _ipCount < pList.Count ; ++_ipCount )
            {
                // Icons for the talker's own protocol are skipped in the loop and drawn once,
                // last. OnMouseClick relies on this order to map a click to a contact.
                if ( !string.Equals( pList[_ipCount].Protocol, pSkiper.Protocol, StringComparison.InvariantCultureIgnoreCase ) )
                {
                    _ipp = PluginHost.GetProtocol( pList[_ipCount].Protocol );

                    pG.DrawImage( _ipp.GetStatusIcon( pList[_ipCount].Status, pList[_ipCount].Desc ),
                                    pRect.X + _iconCount * 21, pRect.Y, 16, 16 );

                    ++_iconCount;
                }
            }

            _ipp = PluginHost.GetProtocol( pSkiper.Protocol );
            // A multi chat draws only the other participants' protocol icons, not the owner's.
            if ( !m_multi )
                pG.DrawImage( _ipp.GetStatusIcon( pSkiper.Status, pSkiper.Desc ), pRect.X + _iconCount * 21, pRect.Y, 16, 16 );
        } // DrawIcons

        /// <summary>
        /// Overriden onPaint
        /// </summary>
        /// <param name="e">arguments</param>
        protected override void OnPaint( PaintEventArgs e )
        {
            DrawBackground( e.Graphics );

            using ( Pen _p = new Pen( Global.Skin.BackColor2 ) )
            {
                e.Graphics.DrawLine( _p, chatBox1.Left, tbSendBox.Top - 2, chatBox1.Right - 1, tbSendBox.Top - 2 );
                e.Graphics.DrawLine( _p, chatBox1.Left, tbSendBox.Bottom + 2, chatBox1.Right - 1, tbSendBox.Bottom + 2 );
            }

            if ( m_talker != null )
            {
                // draw idle status via description status
                if ( !string.IsNullOrEmpty( m_talker.Desc ) )
                {
                    using ( Font _f = new Font( "Arial", 9, FontStyle.Regular ) )
                    {
                        Tools.DrawText( e.Graphics, m_talker.Desc, _f,
                            Global.Skin.Margin.Left + Global.Skin.NameX,
                            Global.Skin.Margin.Top + Global.Skin.NameY + 24,
                            true, ClientSize.Width - Global.Skin.Margin.Right - Global.Skin.AvaX, Global.Skin.CaptionColor, Global.Skin );
                    }
                }

                // draw protocol icons and basic friend's data
                Rectangle _rect = GetTalkerIconsRect( m_talker );
                Size _avatarArea = Size;

                _avatarArea.Width -= Global.Skin.Margin.Left;

                Bitmap _avatar = PluginHost.GetAvatar( m_talker.Name, true );

                // For the EC protocol a default avatar by name is retried by UIN.
                if ( _avatar == Global.Skin.DefaultAvatar && string.Equals( m_talker.Protocol, "EC", StringComparison.InvariantCultureIgnoreCase ) )
                    _avatar = PluginHost.GetAvatar( m_talker.UIN, false );

                Global.Skin.DrawMainAvatar( e.Graphics, _avatarArea, _avatar, m_talker.Name, Global.Skin.CaptionColor );

                List<Contact> sameName = m_mainForm.m_contacts.FindAll( new ContactByName( m_talker.Name ).Match );

                DrawIcons( e.Graphics, _rect, sameName, m_talker );
            }

            DrawButtons( e.Graphics );

            #region other talkers
            if ( m_talkers.Count > 1 && !m_multi )
            {
                int _Y = C_START_Y + Global.Skin.Margin.Top;

                for ( int ix = 0 ; ix < m_talkers.Count ; ++ix )
                {
                    var _t = m_talkers[ix];

                    // Rows stop once they would reach the chat box or the send box, so a long
                    // talker list is cut off rather than drawn over them.
                    if ( _Y > chatBox1.Top || _Y > tbSendBox.Top )
                        break;

                    if ( !m_talkers[ix].Match( m_talker ) )
                    {
                        bool _haveContact = m_mainForm.HasContact( _t.UIN, _t.Protocol );

                        // A background talker with the same name as the focused contact is not
                        // drawn as a separate row, because both are shown through the focused
                        // talker's icons.
                        if ( !_haveContact || !string.Equals( m_talkers[ix].Name, m_talker.Name, StringComparison.InvariantCultureIgnoreCase ) )
                        {
                            Rectangle _talker = new Rectangle( Global.Skin.Margin.Left, _Y, Width - Global.Skin.MarginLeftRight, 22 );

                            bool _useNewMessage = false;

                            bool _haveNewMessage = m_newMessages.ContainsKey( m_talkers[ix].Name );

                            bool _newMessageState = _haveNewMessage && m_newMessages[m_talkers[ix].Name];

                            if ( _haveContact && _haveNewMessage && _newMessageState )
                                _useNewMessage = true;
                            else if ( m_newMessages.ContainsKey( m_talkers[ix].GetID() ) && m_newMessages[m_talkers[ix].GetID()] )
                                _useNewMessage = true;

                            Color _c1 = Global.Skin.GBackColor1;
                            Color _c2 = Global.Skin.GBackColor2;

                            if ( !string.IsNullOrEmpty( m_talkers[ix].GroupColor ) )
                            {
                                // A group colour is "top;bottom" in HTML colour notation. Any
                                // other number of parts leaves the skin gradient in place.
                                string[] _groupColor = m_talkers[ix].GroupColor.Split( ";".ToCharArray() );

                                if ( _groupColor.Length == 2 )
                                {
                                    _c1 = ColorTranslator.FromHtml( _groupColor[0] );
                                    _c2 = ColorTranslator.FromHtml( _groupColor[1] );
                                }
                            }

                            if ( _useNewMessage )
                            {

                                // The background colour is darkened by the pulse value twice in a
                                // row. With m_flasher at 60 and a colour of (200,200,200), _c1
                                // becomes (140,140,140) and _c2 becomes (80,80,80). Clamp keeps
                                // every channel in 0..255.
                                _c1 = Color.FromArgb( _c2.A, Tools.Clamp( _c2.R - m_flasher, 0, 255 ), Tools.Clamp( _c2.G - m_flasher, 0, 255 ), Tools.Clamp( _c2.B - m_flasher, 0, 255 ) );

                                _c2 = Color.FromArgb( _c1.A, Tools.Clamp( _c1.R - m_flasher, 0, 255 ), Tools.Clamp( _c1.G - m_flasher, 0, 255 ), Tools.Clamp( _c1.B - m_flasher, 0, 255 ) );
                            }

                            using ( LinearGradientBrush lb = new LinearGradientBrush( _talker, _c1, _c2, LinearGradientMode.Vertical ) )
                            {
                                e.Graphics.FillRectangle( lb, _talker );
                            }

                            Rectangle _i = GetTalkerIconsRect( m_talkers[ix] );

                            // A 16 px icon is centred in a 22 px row: 22 / 2 - 8 = 3 px from the
                            // top.
                            int _height = _talker.Height / 2 - 8;


                            _i.Y = _Y + _height;

                            if ( _haveContact )
                            {
                                List<Contact> sameName = m_mainForm.m_contacts.FindAll( new ContactByName( m_talkers[ix].Name ).Match );

                                DrawIcons( e.Graphics, _i, sameName, m_talkers[ix] );
                            }
                            else
                            {
                                List<Contact> _clst = new List<Contact>();
                                _clst.Add( m_talkers[ix] );
                                DrawIcons( e.Graphics, _i, _clst, m_talkers[ix] );
                            }

                            Bitmap _avatar = PluginHost.GetAvatar( m_talkers[ix].Name, true );

                            if ( _avatar == Global.Skin.DefaultAvatar && string.Equals( m_talkers[ix].Protocol, "EC", StringComparison.InvariantCultureIgnoreCase ) )
                                _avatar = PluginHost.GetAvatar( m_talkers[ix].UIN, false );

                            Tools.DrawText( e.Graphics, m_talkers[ix].Name, Skin.BigFont,
                                Global.Skin.Margin.Left + Global.Skin.AvaX + 25, _Y + _height - 1, true,
                                ClientSize.Width - Global.Skin.MarginLeftRight - _i.Width - 2 * Global.Skin.AvaX, Global.Skin.TextColor, Global.Skin );

                            e.Graphics.DrawImage( Global.Skin.GetBitmap( "transfers\\remove.png" ), _i.Right, _i.Y, 16, 16 );

                            _Y += 22;

                            // These settings stay on e.Graphics for every later draw in this
                            // paint, including the remaining rows and base.OnPaint.
                            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
                            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            e.Graphics.DrawImage( _avatar, Global.Skin.Margin.Left + Global.Skin.AvaX, _i.Y, 16, 16 );
                        }
                    }
                }
            }
            #endregion

            base.OnPaint( e );
        } // OnPaint

        /// <summary>
        /// Adds a new talker if not exists and opens form
        /// </summary>
        /// <param name="pContact">Contact</param>
        internal void AddTalker( Contact pContact, string pMessage, DateTime pTimestamp )
        {
            Monitor.Enter( NewMsgLock );

            // Until the chat document has finished loading, incoming talkers and messages are only
            // queued. Callers on any thread go through the same lock, so no item is lost while
            // EmptyQueue switches the state.
            if ( m_state == MsgState.One )
            {
                m_queue.Enqueue( new object[] { pContact, pMessage, pTimestamp } );

                Monitor.Exit( NewMsgLock );

                return;
            }
            else
                Monitor.Exit( NewMsgLock );

            // Calls from other threads are re-posted to the UI thread without waiting. The state
            // check above has already run, so a re-posted call goes straight to rendering.
            if ( chatBox1.WB.InvokeRequired )
            {
                BeginInvoke( new AddTalkerDelegate( AddTalker ), new object[] { pContact, pMessage, pTimestamp } );
            }
            else
            {
                // утф
                if ( !string.IsNullOrEmpty( pMessage ) )
                {
                    // The message is round-tripped through the system ANSI code page. Characters
                    // that code page can represent come back unchanged; others come back as that
                    // code page's replacement character.
                    byte[] _bytes = Encoding.Default.GetBytes( pMessage );

                    byte[] _utf8Bytes = Encoding.Convert( Encoding.Default, Encoding.UTF8, _bytes );

                    pMessage = Encoding.UTF8.GetString( _utf8Bytes );
                }

                if ( m_multi )
                {
                    // A null contact in a multi chat creates the placeholder talker and the single
                    // div, whose id is the multi tag, that holds every conference message.
                    if ( pContact == null )
                    {
                        var _c = new Contact();
                        _c.UIN = Tools.GetString( "{1} #{0}", m_multiTag, OwnerProtocol );
                        _c.Protocol = _c.UIN;
                        _c.Name = _c.UIN;

                        IfacesEnumsStructsClasses.IHTMLElement tmpDiv = chatBox1.CreateElement( "div" );
                        tmpDiv.id = m_multiTag.ToString();
                        chatBox1.AppendChild( tmpDiv );


                        m_talker = _c;
                    }
                    else if ( pMessage == "\0" )
                    {
                        // The message "\0" is used as a signal to drop that participant from the
                        // conference, not as text to display.
                        m_talkers.RemoveAll( new ContactByContact( pContact ).Match );

                        CalculateWbSizeAndPos();
                    }
                    else
                    {
                        string toTag = GetTalkerId();

                        IfacesEnumsStructsClasses.IHTMLElement _div = chatBox1.GetElementById( toTag );

                        // The "u" format writes the timestamp as, for example, "2000-01-02
                        // 03:04:05Z".
                        IfacesEnumsStructsClasses.IHTMLElement _chatDiv = Global.CreateChatElement( chatBox1.WB, pContact.Name, pMessage, pTimestamp.ToString( "u" ), Global.Skin.RecvNick, Global.Skin.RecvTime, Global.Skin.RecvMsg, "recv_chat" );

                        ( _div as IfacesEnumsStructsClasses.IHTMLDOMNode ).appendChild( _chatDiv as IfacesEnumsStructsClasses.IHTMLDOMNode );

                        GoDown( _chatDiv );

                        if ( !m_active )
                            m_flashPlease = true;
                    }
                }
                else
                {
                    bool _isAnon = !m_mainForm.HasContact( pContact.UIN, pContact.Protocol );

                    IfacesEnumsStructsClasses.IHTMLElement chatDiv;

                    if ( !_isAnon )
                    {
                        // The caller's contact is replaced by the contact-list instance, so later
                        // name and status reads use list data.
                        pContact = m_mainForm.m_contacts.Find( new ContactByContact( pContact ).Match );
                        // Contacts sharing a display name share one div and one talker entry; a
                        // second protocol for the same name adds no new div.
                        Contact _tentIsContact = m_talkers.Find( new ContactByName( pContact.Name ).Match );

                        if ( _tentIsContact == null )
                        {

                            IfacesEnumsStructsClasses.IHTMLElement tmpDiv = chatBox1.CreateElement( "div" );
                            tmpDiv.id = pContact.Name;
                            chatBox1.AppendChild( tmpDiv );

                            // New divs start hidden unless no talker is focused yet, so an
                            // incoming message never replaces the conversation on screen.
                            tmpDiv.style.display = "none";

                            m_talkers.Add( pContact );

                            if ( m_talker == null )
                            {
                                m_talker = pContact;

                                tmpDiv.style.display = "block";
                            }

                            m_menu.Visible = false;

                            CalculateWbSizeAndPos();
                        }
                    }
                    else
                    {
                        IfacesEnumsStructsClasses.IHTMLElement tmpDiv = chatBox1.GetElementById( pContact.GetID() );

                        if ( tmpDiv == null )
                        {
                            tmpDiv = chatBox1.CreateElement( "div" );
                            tmpDiv.id = pContact.GetID();
                            chatBox1.AppendChild( tmpDiv );

                            tmpDiv.style.display = "none";

                            m_talkers.Add( pContact );

                            if ( m_talker == null )
                            {
                                m_talker = pContact;

                                tmpDiv.style.display = "block";
                            }

                            m_menu.Visible = false;

                            CalculateWbSizeAndPos();
                        }
                        else if ( !m_talkers.Exists( new ContactByContact( pContact ).Match ) )
                        {
                            m_talkers.Add( pContact );

                            if ( m_talker == null )
                                m_talker = pContact;

                            CalculateWbSizeAndPos();
                        }
                    }

                    // A null or empty message means "open or focus this talker", not "show a
                    // message".
                    if ( String.IsNullOrEmpty( pMessage ) )
                    {
                        if ( !_isAnon )
                        {
                            Contact _match = m_talkers.Find( new ContactByName( pContact.Name ).Match );

                            if ( _match != null )
                            {
                                // Remove then Add moves the talker to the end of the list, keeping
                                // the most recently opened talker last.
                                m_talkers.Remove( _match );
                                m_talkers.Add( _match );

                                m_talker = _match;

                                CalculateWbSizeAndPos();

                            }

                            // Unread flags for contact-list members are keyed by Name; for unknown
                            // contacts they are keyed by GetID(). StopFlashingTalker and OnPaint
                            // use the same keys.
                            if ( m_newMessages.ContainsKey( m_talker.Name ) )
                                m_newMessages[m_talker.Name] = false;
                        }
                        else
                        {
                            m_talker = pContact;

                            if ( m_newMessages.ContainsKey( m_talker.GetID() ) )
                                m_newMessages[m_talker.GetID()] = false;
                        }
                    }
                    else
                    {
                        string divId = _isAnon ? pContact.GetID() : pContact.Name;

                        IfacesEnumsStructsClasses.IHTMLElement _div = chatBox1.GetElementById( divId );

                        chatDiv = Global.CreateChatElement( chatBox1.WB, pContact.Name, pMessage, pTimestamp.ToString( "u" ), Global.Skin.RecvNick, Global.Skin.RecvTime, Global.Skin.RecvMsg, "recv_chat" );

                        ( _div as IfacesEnumsStructsClasses.IHTMLDOMNode ).appendChild( chatDiv as IfacesEnumsStructsClasses.IHTMLDOMNode );

                        // Only the focused conversation scrolls to the new message. Otherwise the
                        // focused div is scrolled back to its own last element, because appending
                        // to a hidden div can move the view.
                        if ( m_talker.Match( pContact ) )
                        {
                            GoDown( chatDiv );
                        }
                        else
                        {
                            IfacesEnumsStructsClasses.IHTMLElement _last = chatBox1.GetElementById( GetTalkerId() );

                            if ( _last.children != null )
                            {
                                IfacesEnumsStructsClasses.IHTMLElementCollection lst = ( IfacesEnumsStructsClasses.IHTMLElementCollection )_last.children;

                                System.Collections.IEnumerator enumr = lst.GetEnumerator();

                                IfacesEnumsStructsClasses.IHTMLElement _current = null;

                                enumr.Reset();

                                while ( enumr.MoveNext() )
                                    _current = ( IfacesEnumsStructsClasses.IHTMLElement )enumr.Current;

                                if ( _current != null )
                                    GoDown( _current );

                            }

                        }

                        if ( !m_active )
                            m_flashPlease = true;
                    }

                    if ( this.IsHandleCreated )
                        this.Invalidate();

                    // mark as new message..
                    if ( !_isAnon )
                    {
                        // A message from the talker on screen is never marked unread; only
                        // background talkers flash.
                        if ( !string.Equals( pContact.Name, m_talker.Name, StringComparison.InvariantCultureIgnoreCase ) )
                        {
                            if ( !m_newMessages.ContainsKey( pContact.Name ) )
                                m_newMessages.Add( pContact.Name, true );
                            else
                                m_newMessages[pContact.Name] = true;
                        }
                    }
                    else if ( !m_talker.Match( pContact ) )
                    {
                        if ( !m_newMessages.ContainsKey( pContact.GetID() ) )
                            m_newMessages.Add( pContact.GetID(), true );
                        else
                            m_newMessages[pContact.GetID()] = true;
                    }
                }
            }
        } // AddTalker

        /// <summary>
        /// Calculates webbrowser size and position 
        /// </summary>
        private void CalculateWbSizeAndPos()
        {
            ApplySkin( Global.Skin );

            if ( m_multiUsers != null )
                m_multiUsers.FitToUsers();
        } // CalculateWbSizeAndPos

        protected override void OnActivated( EventArgs e )
        {
            Debug.WriteLine( "activated", "frmtabchat" );

            // Activation means the user has seen the window, so a requested flash is dropped.
            m_flashPlease = false;
        }

        protected override void OnKeyDown( KeyEventArgs e )
        {
            base.OnKeyDown( e );

            if ( e.KeyCode == Keys.Escape )
            {
                EscPress();
            }
        }

        private string GetTextInUtf()
        {
            byte[] _bytes = Encoding.Unicode.GetBytes( tbSendBox.Text );

            byte[] _utf8Bytes = Encoding.Convert( Encoding.Unicode, Encoding.UTF8, _bytes );

            return Encoding.UTF8.GetString( _utf8Bytes );
        }

        /// <summary>
        /// Handles textbox's keydown event
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">event args</param>
        private void tbSendBox_KeyDown( object sender, KeyEventArgs e )
        {
            #region Ctrl + Tab
            // Ctrl+Tab cycles through talkers, wrapping from the last to the first. It is consumed
            // in a normal chat even when there is nothing to cycle.
            if ( !m_multi && e.Control && e.KeyCode == Keys.Tab )
            {
                // cycle focusable emot friendlist
                if ( m_talker != null && m_talkers.Count > 1 )
                {
                    e.Handled = true;

                    int ix = m_talkers.IndexOf( m_talker );

                    if ( ix == m_talkers.Count - 1 )
                        m_talker = m_talkers[0];
                    else
                        m_talker = m_talkers[ix + 1];

                    BeginInvoke( (VoidHandler)Invalidate );

                    // Switching by keyboard also clears the new talker's unread flag.
                    StopFlashingTalker();
                }

                return;
            }
            else if ( e.KeyCode == Keys.Escape )
            {
                EscPress();
                return;
            }
            else if ( e.KeyCode == Keys.Enter || e.KeyCode == Keys.Return )
            {
                // Shift+Enter and Ctrl+Enter fall through to the multiline box. A plain Enter is
                // always swallowed, so it never inserts a newline.
                if ( ( Control.ModifierKeys & Keys.Shift ) != Keys.Shift )
                {
                    if ( ( Control.ModifierKeys & Keys.Control ) != Keys.Control )
                    {
                        if ( !string.IsNullOrEmpty( tbSendBox.Text ) && m_talker != null )
                        {
                            e.Handled = true;
                            e.SuppressKeyPress = true;

                            // Nothing is sent until the queued incoming messages have been
                            // rendered, so a sent line can never appear above older queued ones.
                            if ( m_queue.Count == 0 && IsHandleCreated && m_queueEmpty )
                            {
                                // rschat send message
                                if ( m_multi )
                                {
                                    IPluginProtocol ipp = PluginHost.GetProtocol( OwnerProtocol );

                                    // A conference may belong to a protocol kept in the main
                                    // form's hidden set rather than the plugin host.
                                    if ( ipp == null )
                                    {
                                        m_mainForm.m_HiddenProtocols.TryGetValue( OwnerProtocol, out ipp );
                                    }

                                    if ( ipp != null && ipp.IsConnected() )
                                    {
                                        // Conference text is stored in history once for each
                                        // participant, with a UTC timestamp.
                                        for ( int ix = 0; ix < m_talkers.Count; ix++ )
                                        {
                                            Contact _c = m_talkers[ix];

                                            PluginHost.Storage.AddHistory( true, _c.UIN, tbSendBox.Text, OwnerProtocol, DateTime.Now.ToUniversalTime() );
                                        }

                                        string toTag = GetTalkerId();

                                        IfacesEnumsStructsClasses.IHTMLElement _div = chatBox1.GetElementById( toTag );

                                        IfacesEnumsStructsClasses.IHTMLElement _chatDiv = Global.CreateChatElement( chatBox1.WB, Global.Skin.ProfileName, tbSendBox.Text, DateTime.Now.ToString( "u" ), Global.Skin.SendNick, Global.Skin.SendTime, Global.Skin.SendMsg, "send_chat" );

                                        ( _div as IfacesEnumsStructsClasses.IHTMLDOMNode ).appendChild( _chatDiv as IfacesEnumsStructsClasses.IHTMLDOMNode );

                                        GoDown( _chatDiv );

                                        ipp.SendMultiMessage( GetTextInUtf(), m_talkers, m_multiTag );

                                        // The box is cleared only after a send while connected; if
                                        // the protocol is offline the typed text stays.
                                        tbSendBox.Clear();
                                    }
                                }
                                else
                                {
                                    IPluginProtocol ipp = PluginHost.GetProtocol( m_talker.Protocol );

                                    if ( ipp != null && ipp.IsConnected() )
                                    {

                                        PluginHost.Storage.AddHistory( true, m_talker.UIN, tbSendBox.Text, ipp.GetName(), DateTime.Now.ToUniversalTime() );

                                        string toTag = GetTalkerId();

                                        IfacesEnumsStructsClasses.IHTMLElement _div = chatBox1.GetElementById( toTag );

                                        IfacesEnumsStructsClasses.IHTMLElement _chatDiv = Global.CreateChatElement( chatBox1.WB, Global.Skin.ProfileName, tbSendBox.Text, DateTime.Now.ToString( "u" ), Global.Skin.SendNick, Global.Skin.SendTime, Global.Skin.SendMsg, "send_chat" );

                                        ( _div as IfacesEnumsStructsClasses.IHTMLDOMNode ).appendChild( _chatDiv as IfacesEnumsStructsClasses.IHTMLDOMNode );

                                        GoDown( _chatDiv );

                                        // History and the chat view get the box text as typed; the
                                        // protocol gets the result of GetTextInUtf.
                                        ipp.SendMessage( m_talker.UIN, GetTextInUtf() );

                                        tbSendBox.Clear();
                                    }
                                }

                                
                            }
                        }

                        e.Handled = e.SuppressKeyPress = true;
                    }
                }
            }
            #endregion
        } // tbSendBox_KeyDown

        /// <summary>
        /// Handles esc press logic
        /// </summary>
        private void EscPress()
        {
            // The first Escape closes the menu only; the next one hides the users window and the
            // form. The form is hidden, not closed, so its talkers and history stay.
            if ( m_menu != null && m_menu.Visible )
            {
                m_menu.Visible = false;
                return;
            }

            if ( m_multiUsers != null && m_multiUsers.Visible )
                m_multiUsers.Hide();

            this.Hide();
        } // EscPress

        /// <summary>
        /// Form's on click
        /// </summary>
        /// <param name="e">event args</param>
        protected override void OnMouseClick( MouseEventArgs e )
        {
            if ( e.Button == MouseButtons.Left && !m_multi )
            {
                if ( m_talker != null )
                {
                    if ( GetTalkerIconsRect( m_talker ).Contains( e.X, e.Y ) )
                    {
                        // clicked on protocol icon
                        if ( !m_mainForm.HasContact( m_talker ) )
                            return;

                        List<Contact> l = m_mainForm.m_contacts.FindAll( new ContactByName( m_talker.Name ).Match );

                        Rectangle _icons = GetTalkerIconsRect( m_talker );

                        int _p = 0;
                        int same = 0;

                        for ( int i = 0 ; i < l.Count ; i++ )
                        {
                            if ( string.Equals( l[i].Protocol, m_talker.Protocol, StringComparison.InvariantCultureIgnoreCase ) )
                                same = i;
                            else
                            {
                                // This mirrors the DrawIcons layout: other-protocol icons at _p *
                                // 21, then the talker's own protocol icon after them.
                                Rectangle _q = new Rectangle( _icons.X + _p * 21, _icons.Y, 16, 16 );

                                if ( _q.Contains( e.X, e.Y ) )
                                {
                                    // Switching protocol replaces the talker entry: the old entry
                                    // is removed and AddTalker with a null message adds and
                                    // focuses the chosen contact.
                                    m_talkers.Remove( m_talker );
                                    AddTalker( l[i], null, DateTime.Now );
                                    CalculateWbSizeAndPos();
                                    return;
                                }

                                _p++;
                            }
                        }

                        // The slot after all other-protocol icons belongs to the talker's own
                        // protocol.
                        Rectangle t = new Rectangle( _icons.X + _p * 21, _icons.Y, 16, 16 );

                        if ( t.Contains( e.X, e.Y ) )
                        {
                            m_talkers.Remove( m_talker );
                            AddTalker( l[same], null, DateTime.Now );
                            CalculateWbSizeAndPos();
                        }

                        return;
                    }
                }

                int _Y = C_START_Y + Global.Skin.Margin.Top;

                // Rows are counted only for non-focused talkers, matching the order in which
                // OnPaint draws them.
                for ( int i = 0 ; i < m_talkers.Count ; i++ )
                {
                    if ( !m_talkers[i].Match( m_talker ) )
                    {
                        Rectangle _talker = new Rectangle( Global.Skin.Margin.Left, _Y, Width - Global.Skin.MarginLeftRight, 22 );

                        if ( _talker.Contains( e.X, e.Y ) )
                        {
                            // A 16 px hot area at the right end of a row removes that talker; a
                            // click anywhere else in the row focuses it.
                            Rectangle _close = new Rectangle( _talker.Right - Global.Skin.AvaX - 16, _Y, 16, 22 );
                            if ( _close.Contains( e.X, e.Y ) )
                            {
                                // removed from queue
                                m_talkers.RemoveAt( i );

                                CalculateWbSizeAndPos();
                            }
                            else
                            {
                                m_talker = m_talkers[i];
                                StopFlashingTalker();
                            }

                            Invalidate();
                            return;
                        }
                        else
                            _Y += 22;
                    }
                }
            }

            base.OnMouseClick( e );
        } // OnMouseClick

        /// <summary>
        /// Stops currently selected talker flashing
        /// </summary>
        private void StopFlashingTalker()
        {
            // Clears the unread flag under the same key AddTalker set: Name for contact-list
            // members, GetID() otherwise.
            if ( m_mainForm.HasContact( m_talker ) && m_newMessages.ContainsKey( m_talker.Name ) )
                m_newMessages[m_talker.Name] = false;
            else if ( m_newMessages.ContainsKey( m_talker.GetID() ) )
                m_newMessages[m_talker.GetID()] = false;

            m_mainForm.RemoveFromQueue( m_talker );
        } // StopFlashingTalker

        /// <summary>
        /// Invalidates form if open and possible to callback
        /// </summary>
        internal void InvalidateIfCan()
        {
            if ( IsHandleCreated )
            {
                if ( InvokeRequired )
                    BeginInvoke( ( VoidHandler )Invalidate );
                else
                    Invalidate();
            }
        } // InvalidateIfCan

        /// <summary>
        /// Invalidate if focused chat is with contact
        /// </summary>
        /// <param name="pContact">contact</param>
        internal void RefreshIfMatch( Contact pContact )
        {
            if ( m_talkers.Exists( new ContactByContact( pContact ).Match ) || m_talkers.Exists( new ContactByName( pContact.Name ).Match ) )
                InvalidateIfCan();
        } // RefreshIfMatch

        /// <summary>
        /// Deletes contact
        /// </summary>
        /// <param name="pContact">contact to delete</param>
        internal void DeleteIfMatch( Contact pContact )
        {
            // Removing the only talker empties the form. Otherwise the first remaining talker is
            // focused, and AddTalker with an empty message moves it to the end and clears its
            // unread flag.
            if ( m_talkers.Count == 1 && m_talker.Match( pContact ) )
            {
                m_talkers.Clear();
                m_talker = null;
            }
            else
            {
                m_talkers.RemoveAll( new ContactByContact( pContact ).Match );

                if ( m_talkers.Count > 0 )
                {
                    m_talker = m_talkers[0];
                    AddTalker( m_talker, string.Empty, DateTime.Now );
                }
                else
                {
                    m_talker = null;
                }
            }

            CalculateWbSizeAndPos();

            InvalidateIfCan();
        } // DeleteIfMatch

        /// <summary>
        /// Applies skin
        /// </summary>
        /// <param name="skin">skin</param>
        internal void ApplySkin( PluginSDK.Skin skin )
        {
            ClearButtons();

            if ( !m_multi )
            {
                AddButton( new VoidHandler( MenuClick ), PluginSDK.Tools.GetLocalString( "control panel" ), "chatform\\menu.png", false, true );
                AddButton( new VoidHandler( SendFileClick ), PluginSDK.Tools.GetLocalString( "send file" ), "chatform\\file.png", false, true );
                AddButton( new VoidHandler( SendPictureClick ), PluginSDK.Tools.GetLocalString( "send picture" ), "chatform\\image.png", false, true );
            }
            else
            {
                AddButton( new VoidHandler( m_menu_ClearClick ), PluginSDK.Tools.GetLocalString( "clear chat" ), "chatform\\clear.png", false, true );
                AddButton( new VoidHandler( LeaveConferenceClick ), PluginSDK.Tools.GetLocalString( "leave conference" ), "chatform\\leave.png", false, true );
                AddButton( new VoidHandler( ShowHideUsersClick ), PluginSDK.Tools.GetLocalString( "show/hide users" ), "chatform\\users.png", false, true );
            }

            AddButton( new VoidHandler( EmoticonsClick ), PluginSDK.Tools.GetLocalString( "emoticons" ), "chatform\\emot.png", false, true );

            AddButton( new VoidHandler( CloseClick ), string.Empty, "common\\close.png", true, false );

            // The talker strip grows 23 px for each talker beyond the first; a multi chat has no
            // strip. With 3 talkers the chat box moves down 46 px. The clamp covers an empty
            // talker list, where count-1 is -1.
            int _a = ( m_multi ? 0 : m_talkers.Count - 1 ) * 23;

            if ( _a < 0 )
                _a = 0;

            var _marg = Global.Skin.Margin;

            // position webbrowser
            chatBox1.Location = new Point( _marg.Left, TopSpace - 5 + Global.Skin.Margin.Top + _a + Global.Skin.BottomShadow.Height );
            chatBox1.Width = Width - _marg.Left - _marg.Right;
            chatBox1.Height = Height - 15 - TopSpace - BottomSpace - tbSendBox.Height - Global.Skin.MarginTopBottom - _a - Global.Skin.BottomShadow.Height;

            // When the computed chat box height is zero or negative, the form grows instead of
            // laying out. Setting Height raises OnResize, which calls ApplySkin again with the
            // larger size.
            if ( chatBox1.Height <= 0 )
            {
                int _height = Height - 15 - TopSpace - BottomSpace - tbSendBox.Height - Global.Skin.MarginTopBottom - _a - Global.Skin.BottomShadow.Height;

                // _height is at most 0, so Height grows by 22 - _height. For example, -10 adds 32
                // px, which leaves the chat box 22 px tall on the next pass.
                Height -= _height - 22;
            }
            else
            {
                tbSendBox.Location = new Point( _marg.Left + Global.Skin.ChatForm.TextBoxLeft, chatBox1.Bottom + 4 );
                tbSendBox.Width = chatBox1.Width - Global.Skin.ChatForm.TextBoxLeft - Global.Skin.ChatForm.TextBoxRight;

                // 4 pixels of shadow skin space
                adPanel1.Location = new Point( _marg.Left, tbSendBox.Bottom + 4 + 15 );
                // The right ad panel is aligned to the right margin on the same row as the left
                // one.
                adPanel2.Location = new Point( Width - _marg.Right - adPanel2.Width, adPanel1.Top );

                int _minw = ( SystemInformation.SizingBorderWidth + SystemInformation.BorderSize.Width );

                // The minimum width fits both sizing borders, the skin margins and both ad panels
                // side by side; the minimum height is twice the skin width.
                MinimumSize = new Size( _minw * 2 + Global.Skin.MarginLeftRight + Global.Skin.SkinWidth + adPanel1.Width * 2, 2 * Global.Skin.SkinWidth );
            }
        } // ApplySkin

        private void LeaveConferenceClick()
        {
            // Conferences on hidden protocols cannot be left from here.
            if ( m_mainForm.GetHiddenProtocol( OwnerProtocol ) != null )
                return;

            if ( m_talkers.Count > 0 )
            {
                IPluginProtocol pi = PluginHost.GetProtocol( m_talkers[0].Protocol );

                if ( pi != null )
                {
                    if ( m_multiUsers != null && m_multiUsers.Visible )
                        m_multiUsers.Hide();

                    pi.EndMultiChat( m_multiTag, m_talkers );

                    HideAll();
                }
            }
        }

        private void ShowHideUsersClick()
        {
            if ( m_multiUsers == null )
            {
                // The users window gets a callback returning the live talker list, so it always
                // reflects current participants.
                m_multiUsers = new frmUsers( getContactList );

                // The users window sits to the left of this form, overlapping it by the left skin
                // margin.
                m_multiUsers.Location = new Point( this.Location.X - m_multiUsers.Width + Global.Skin.Margin.Left, this.Location.Y + Global.Skin.Margin.Top );

                m_multiUsers.Show();

                // The closing handler is attached only once, when the users window is first
                // created.
                this.FormClosing += frmTabChat_FormClosing;
            }
            else
            {
                m_multiUsers.Visible = !m_multiUsers.Visible;
            }
        }

        private void frmTabChat_FormClosing( object sender, FormClosingEventArgs e )
        {
            m_multiUsers.Hide();
        }

        private List<Contact> getContactList()
        {
            return m_talkers;
        }

        protected override void OnLocationChanged( EventArgs e )
        {
            base.OnLocationChanged( e );

            if ( m_multiUsers != null )
            {
                m_multiUsers.Location = new Point( this.Location.X - m_multiUsers.Width + Global.Skin.Margin.Left, this.Location.Y + Global.Skin.Margin.Top );
            }
        }

        /// <summary>
        /// On menu button click
        /// </summary>
        private void MenuClick()
        {
            if ( m_talker != null )
            {
                // The menu overlays the send box and takes its size and anchoring.
                m_menu.Location = new Point( Global.Skin.Margin.Left, tbSendBox.Top + 3 );
                m_menu.Size = new Size( Width - Global.Skin.MarginLeftRight, tbSendBox.Height );
                m_menu.Anchor = tbSendBox.Anchor;

                m_menu.UnknownContact = !PluginHost.GetContactList().Exists( ( _match ) =>
                {
                    return _match.Match( m_talker );
                } );

                m_menu.IgnoredContact = m_mainForm.HasIgnore( m_talker.UIN, m_talker.Protocol );

                m_menu.Sticked = TopMost;

                m_menu.SetRegion();

                m_menu.Visible = !m_menu.Visible;
            }
        }

        /// <summary>
        /// On attach button click
        /// </summary>
        private void SendFileClick()
        {
            if ( m_talker != null )
            {
                IPluginProtocol currProtocol = MainForm.m_guiHost.GetProtocol( m_talker.Protocol );

                if ( currProtocol.IsConnected() )
                {
                    using ( OpenFileDialog ofd = new OpenFileDialog() )
                    {
                        ofd.Filter = Tools.GetLocalString( "All files" ) + " (*.*)|*.*";
                        ofd.CheckFileExists = ofd.CheckPathExists = true;
                        ofd.Multiselect = false;

                        if ( ofd.ShowDialog() == DialogResult.OK )
                        {
                            currProtocol.SendFile( m_talker, ofd.FileName );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On send image button click
        /// </summary>
        private void SendPictureClick()
        {
            if ( m_talker != null )
            {
                frmImageEditor fi = new frmImageEditor( m_talker, MainForm.m_guiHost.GetProtocol( m_talker.Protocol ) );

                fi.ShowToScreen();
            }
        }

        /// <summary>
        /// On emoticons button click
        /// </summary>
        private void EmoticonsClick()
        {
            Global.Emots.Show( this.PointToClient( Control.MousePosition ), this, new StringHandler( insert_emot ) );
        }

        /// <summary>
        /// Sets emot relative path in textbox
        /// </summary>
        /// <param name="s">relative path in app directory</param>
        private void insert_emot( string s )
        {
            tbSendBox.AppendText( s );
        }

        /// <summary>
        /// Generic close button callback
        /// </summary>
        private void CloseClick()
        {
            if ( m_multi )
            {
                HideAll();

                if ( m_multiUsers != null && m_multiUsers.Visible )
                {
                    m_multiUsers.Hide();
                }
            }
            else
            {
                DeleteIfMatch( m_talker );

                if ( m_talkers.Count == 0 )
                {
                    m_menu.Visible = false;
                    HideAll();
                }
            }
        }

        /// <summary>
        /// Recalculates layout and scrolls to the last message on resize
        /// </summary>
        /// <param name="e">event args</param>
        protected override void OnResize( EventArgs e )
        {
            base.OnResize( e );

            // Layout is skipped while minimised; on restore the focused conversation is scrolled
            // to its last message.
            if ( WindowState == FormWindowState.Normal || WindowState == FormWindowState.Maximized )
            {
                m_flashPlease = false;

                CalculateWbSizeAndPos();

                if ( m_talker != null )
                {
                    IfacesEnumsStructsClasses.IHTMLElement _div = chatBox1.GetElementById( GetTalkerId() );

                    if ( _div != null )
                    {
                        IfacesEnumsStructsClasses.IHTMLElementCollection lst = _div.children as IfacesEnumsStructsClasses.IHTMLElementCollection;

                        System.Collections.IEnumerator enumr = lst.GetEnumerator();

                        IfacesEnumsStructsClasses.IHTMLElement _current = null;

                        while ( enumr.MoveNext() )
                            _current = enumr.Current as IfacesEnumsStructsClasses.IHTMLElement;

                        if ( _current != null )
                            GoDown( _current );
                    }
                }
            }
        } // OnResize

        /// <summary>
        /// Checks whether there is a talker with given uin and protocol or no
        /// </summary>
        /// <param name="pUin">UIN</param>
        /// <param name="pProtocol">protocol</param>
        /// <returns>true if there is talker, otherwise is false</returns>
        internal bool HaveTalker( string pUin, string pProtocol )
        {
            return m_talkers.Exists( new ContactByUinPlugin( pUin, pProtocol ).Match );
        } // HaveTalker

        /// <summary>
        /// Gets left additional space
        /// </summary>
        /// <returns>space</returns>
        public override int GetLeftAdd()
        {
            // With four or more buttons the first four are centred; with fewer, the centre point
            // itself is returned. Four 24 px buttons start 48 px left of centre.
            if ( m_buttons.Count < 4 )
                return ( Width - Global.Skin.MarginLeftRight ) / 2 + Global.Skin.Margin.Left;

            int _size = 0;

            for ( int i = 0 ; i < 4 ; i++ )
                _size += m_buttons[i].Button.Bitmap.Width;

            return ( Width - Global.Skin.MarginLeftRight ) / 2 - _size / 2 + Global.Skin.Margin.Left;
        }

        /// <summary>
        /// Changes current name if match
        /// </summary>
        /// <param name="pOldDisplay">old name</param>
        /// <param name="pNewDisplay">new name</param>
        internal void ChangeNameIfMatch( string pOldDisplay, string pNewDisplay )
        {
            IfacesEnumsStructsClasses.IHTMLElement _e = chatBox1.GetElementById( pOldDisplay );

            // Divs of known contacts are keyed by display name; renaming the id keeps the history
            // attached after a name change.
            if ( _e != null )
            {
                _e.id = pNewDisplay;
            }
        } // ChangeNameIfMatch

        /// <summary>
        /// Updates anon if match
        /// </summary>
        /// <param name="pContact">updated contact</param>
        internal void UpdateAnonIfMatch( Contact pContact )
        {
            if ( m_queueEmpty && IsHandleCreated )
            {
                IfacesEnumsStructsClasses.IHTMLElement _e = chatBox1.GetElementById( pContact.GetID() );

                if ( _e != null )
                {
                    _e.style.display = "none";
                    _e.id = pContact.Name;
                }

                _e = chatBox1.GetElementById( pContact.Name );

                if ( _e == null )
                {
                    _e = chatBox1.CreateElement( "div" );
                    _e.id = pContact.Name;
                    _e.style.display = "none";

                    chatBox1.AppendChild( _e );
                }

                // The stale talker entry is replaced with the updated contact, which goes to the
                // end of the list.
                if ( m_talkers.Exists( new ContactByContact( pContact ).Match ) )
                {
                    m_talkers.RemoveAll( new ContactByContact( pContact ).Match );
                    m_talkers.Add( pContact );
                }

                // Clearing the focus first makes the reselection through AddTalker look up the div
                // under the contact's new id.
                if ( m_talker != null && m_talker.Match( pContact ) )
                {
                    // update
                    m_talker = null;
                    AddTalker( pContact, null, DateTime.Now );
                }

                CalculateWbSizeAndPos();
            }
        }

        /// <summary>
        /// Adds user to multichat by uin
        /// </summary>
        /// <param name="pUin">uin</param>
        internal void AddMulti( string pUin )
        {
            if ( !HaveTalker( pUin, OwnerProtocol ) )
            {
                if ( m_mainForm.HasContact( pUin, OwnerProtocol ) )
                {
                    Contact _a = m_mainForm.m_contacts.Find( new ContactByUinPlugin( pUin, OwnerProtocol ).Match );
                    m_talkers.Add( _a );
                }
                else
                {
                    // Participants not in the contact list get a stub whose name is the UIN.
                    Contact _a = new Contact();
                    _a.Protocol = OwnerProtocol;
                    _a.UIN = _a.Name = pUin;
                    m_talkers.Add( _a );
                }

                CalculateWbSizeAndPos();
            }
        }

        /// <summary>
        /// Deletes user from multichat by uin
        /// </summary>
        /// <param name="pUin">uin</param>
        internal void DelMulti( string pUin )
        {
            m_talkers.RemoveAll( new ContactByUinPlugin( pUin, OwnerProtocol ).Match );
            CalculateWbSizeAndPos();
        }

        /// <summary>
        /// Deletes all users
        /// </summary>
        internal void DelAll()
        {
            m_talkers.Clear();
            CalculateWbSizeAndPos();
        }

        private frmUsers m_multiUsers = null;

        private bool _NewTopMost = false;

        /// <summary>
        /// Хранит данные о новых сообщениях от пользователей
        /// </summary>
        Dictionary<string, bool> m_newMessages;

        /// <summary>
        /// Активирует чат
        /// </summary>
        /// <param name="b">Устанавливать фокус или нет</param>
        internal void ActivateFocus( bool b )
        {
            Debug.WriteLine( MethodBase.GetCurrentMethod().Name, "frmTabChat " + b.ToString() );
            m_flashPlease = false;

            if ( b )
            {
                ThreadPool.QueueUserWorkItem( new WaitCallback( SetFocusOnTextBox ) );
            }
        }

        private void SetFocusOnTextBox( Object o )
        {
            Debug.WriteLine( MethodBase.GetCurrentMethod().Name, "frmTabChat" );
            // Runs on a pool thread and polls every 10 ms until the box is visible. If it never
            // becomes visible, this never returns.
            while ( !tbSendBox.Visible )
                Thread.Sleep( 10 );

            // Focus changes are marshalled to the UI thread. Inside the delegate, Invoke runs
            // synchronously because the caller is already on that thread.
            this.BeginInvoke( ( VoidHandler )delegate
            {
                Win32.SetForegroundWindow( Handle );

                Invoke( ( VoidHandler )BringToFront );

                Invoke( ( VoidHandler )tbSendBox.SelectAll );

                Invoke( ( Bool_Handler )tbSendBox.Focus );
            } );
        } // SetFocusOnTextBox

        public bool NewTopMost
        {
            get
            {
                return _NewTopMost;
            }
            set
            {
                _NewTopMost = value;
                TopMost = value;
            }
        }

        /// <summary>
        /// Восстанавливает состояние TopMost окна
        /// </summary>
        internal void CorrectTopMost()
        {
            Debug.WriteLine( MethodBase.GetCurrentMethod().Name, "frmTabChat" );

            // Reassigning the stored value reapplies TopMost after something else has changed it.
            NewTopMost = NewTopMost;
        } // CorrectTopMost

        /// <summary>
        /// Покажет окно с чатом и с активацией окна
        /// </summary>
        internal void ShowToScreenAndActivateFocusTrue()
        {
            Debug.WriteLine( MethodBase.GetCurrentMethod().Name, "frmTabChat" );

            ShowToScreen();

            ActivateFocus( true );
        } // ShowToScreenAndActivateFocusTrue

        private void timer1_Tick( object sender, EventArgs e )
        {
            if ( IsHandleCreated )
            {
                // While any talker has an unread flag or a flash was requested, the taskbar entry
                // flashes once per second until the window is in the foreground.
                if ( ( m_newMessages.ContainsValue( true ) || m_flashPlease ) && !m_active )
                {
                    Win32.FlashWindow( Handle, true );
                }
            }
            else
            {
                // After the handle is gone the timer is stopped, and any exception from Stop is
                // ignored.
                try
                {
                    timer1.Stop();
                }
                catch
                {
                }
            }
        }

        delegate void AddTalkerDelegate( Contact pContact, string pMessage, DateTime pTimestamp );
    } // Form
} // ECommunicator
