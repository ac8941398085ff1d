/*
 * Base window for a game played with one contact, identified by a uin and protocol. Subclasses set
 * up play in Setup, receive incoming packets through HandleGame and send their own with
 * SendGamePacket, which forwards them through plug tagged with gameType. plug is not assigned
 * here, so a subclass must set it before sending. EndGame tells the shared game handler the
 * session is over unless hasEnded is set.
 */
using System.Windows.Forms;

using ECommunicator.PluginSDK;
using ECommunicator.Forms;
using ECommunicator.Classes;
using System.Drawing;

namespace ECommunicator.Games
{
    public class BaseGameForm : SkinForm
    {
        protected string uin;
        protected string proto;
        /// <summary>
        /// Resolved on every read rather than stored.
        /// </summary>
        public string UserName { get { return MainForm.NameByUinProtocol(uin, proto); } }

        protected bool yourMove = false;
        protected bool youReady = false;
        protected bool imReady = false;

        protected bool hasEnded = false;
        protected IPluginProtocol plug;

        protected ECommunicator.PluginSDK.Games gameType;

        private System.ComponentModel.IContainer components;

        protected delegate void HandleDelegate(string s1, string s2);

        public BaseGameForm()
        {
            InitializeComponent();
        }

        public virtual void Setup(string uin, string proto, bool creator) {}
        
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // Clears one window style bit from the base parameters before the window is
                // created.
                p.Style &= ~0x00040000;
                return p;
            }
        }

        public virtual void HandleGame(string s1, string s2) { }

        public void SendGamePacket(string s1, string s2)
        {
            plug.SendGamePacket(uin, gameType, s1, s2);
        }

        public void FullRepaint()
        {
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Without a loaded skin the form falls back to a plain fill.
            if (Global.Skin != null) 
            {
                DrawBackground(e.Graphics);
                DrawText(e.Graphics);
                return;
            }
            e.Graphics.Clear(Color.CornflowerBlue);
        }

        public override string Text
        {
            get
            {
                return base.Text;
            }
            set
            {
                // Invalidate runs on the UI thread whichever thread sets the text, so the title
                // drawn by OnPaint is refreshed.
                if (InvokeRequired)
                {
                    Invoke(new VoidHandler(Invalidate));
                }
                else
                {
                    Invalidate();
                }
                base.Text = value;
            }
        }

        public void EndGame()
        {
            // A game that has ended left the table already: a new game with the contact may hold
            // the entry now.
            if (!hasEnded)
                GameHandler.Instance.EndGame(uin, proto, gameType);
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
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            Text = "BaseGameForm";
        }
    }
}
