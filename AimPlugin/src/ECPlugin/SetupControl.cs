/*
 * Settings panel for the AIM protocol. It loads the saved account and password into two text
 * boxes, saves them, toggles the connection and imports the server's buddy list, each through the
 * Protocol the host holds under Plugin.Name. A half-second timer, started in ControlLoad and
 * stopped in ControlUnload, keeps the connect button in step with the protocol.
 */
using System;
using System.Windows.Forms;
using ECommunicator.PluginSDK;
using ECommunicator.PluginSDK.Controls;
using AimPlugin;
namespace ECPlugin
{
	/// <summary>
	/// The AIM setup panel: account and password, save, connect or disconnect, import the server's
	/// buddy list.
	/// </summary>
	public class SetupControl : PluginControl
	{
		private Label lblAccount;
		private TextBox tbAccount;
		private Label lblPassword;
		private TextBox tbPassword;
		private Button btnSave;
		private Button btnConnect;
		private Button btnImport;
		private DoublePanel doublePanel1;
		/// <summary>
		/// Runs ShowState every 500 ms while the panel is loaded, since this panel subscribes to no
		/// connection events.
		/// </summary>
		private Timer m_timer;

		private void InitializeComponent()
		{
			this.lblAccount = new Label();
			this.tbAccount = new TextBox();
			this.lblPassword = new Label();
			this.tbPassword = new TextBox();
			this.btnSave = new Button();
			this.btnConnect = new Button();
			this.btnImport = new Button();
			this.doublePanel1 = new DoublePanel();
			this.m_timer = new Timer();
			base.SuspendLayout();
			this.lblAccount.AutoSize = true;
			this.lblAccount.Location = new System.Drawing.Point(3, 6);
			this.lblAccount.Text = Resource.lblAccount;
			this.tbAccount.Location = new System.Drawing.Point(3, 22);
			this.tbAccount.Name = "tbAccount";
			this.tbAccount.Size = new System.Drawing.Size(156, 20);
			this.lblPassword.AutoSize = true;
			this.lblPassword.Location = new System.Drawing.Point(3, 46);
			this.lblPassword.Text = Resource.lblPassword;
			this.tbPassword.Location = new System.Drawing.Point(3, 62);
			this.tbPassword.Name = "tbPassword";
			this.tbPassword.PasswordChar = '*';
			this.tbPassword.Size = new System.Drawing.Size(156, 20);
			foreach (Button b in new Button[] { this.btnSave, this.btnConnect, this.btnImport })
			{
				b.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
				b.Size = new System.Drawing.Size(156, 23);
				b.UseVisualStyleBackColor = true;
			}
			this.btnSave.Location = new System.Drawing.Point(3, 88);
			this.btnSave.Name = "btnSave";
			this.btnSave.Text = Resource.btnSave;
			this.btnSave.Click += new EventHandler(this.btnSave_Click);
			this.btnConnect.Location = new System.Drawing.Point(3, 113);
			this.btnConnect.Name = "btnConnect";
			this.btnConnect.Text = Resource.btnConnect;
			this.btnConnect.Click += new EventHandler(this.btnConnect_Click);
			this.btnImport.Location = new System.Drawing.Point(3, 138);
			this.btnImport.Name = "btnImport";
			this.btnImport.Text = Resource.btnImport;
			this.btnImport.Click += new EventHandler(this.btnImport_Click);
			this.doublePanel1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.doublePanel1.BackgroundImage = Resource.AIM_duzy;
			this.doublePanel1.Location = new System.Drawing.Point(165, 3);
			this.doublePanel1.Size = new System.Drawing.Size(48, 48);
			this.m_timer.Interval = 500;
			this.m_timer.Tick += delegate { this.ShowState(); };
			base.Controls.AddRange(new Control[] { this.doublePanel1, this.lblAccount, this.tbAccount, this.lblPassword, this.tbPassword, this.btnSave, this.btnConnect, this.btnImport });
			base.Name = "SetupControl";
			base.Size = new System.Drawing.Size(216, 373);
			base.ResumeLayout(false);
		}

		public SetupControl() : base()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Looked up through Host on each access, so it works only after ControlLoad has set Host.
		/// </summary>
		private Protocol Protocol
		{
			get { return (Protocol)Host.GetProtocol.Invoke(AimPlugin.Plugin.Name); }
		}

		public override void ControlLoad(PluginHost pHost, object pObject)
		{
			base.ControlLoad(pHost, pObject);
			string account, password;
			this.Protocol.LoadAccountAndPassword(out account, out password);
			this.tbAccount.Text = account;
			this.tbPassword.Text = password;
			this.ShowState();
			this.m_timer.Start();
		}

		public override void ControlUnload()
		{
			this.m_timer.Stop();
		}

		/// <summary>
		/// The connect button follows the protocol's state.
		/// </summary>
		private void ShowState()
		{
			ConnectState state = this.Protocol.State();
			// Connected shows Disconnect, Connecting shows the connecting text, and any other
			// state shows Connect.
			this.btnConnect.Text = state == ConnectState.Connected ? Resource.btnDisconnect : state == ConnectState.Connecting ? Resource.btnConnecting : Resource.btnConnect;
			this.btnConnect.Enabled = state != ConnectState.Connecting;
		}

		private void btnSave_Click(object sender, EventArgs e)
		{
			this.Protocol.SaveAccountAndPassword(this.tbAccount.Text.Trim(), this.tbPassword.Text);
		}

		/// <summary>
		/// Connect logs in with the account typed here.
		/// </summary>
		private void btnConnect_Click(object sender, EventArgs e)
		{
			Protocol protocol = this.Protocol;
			if (protocol.IsConnected())
				protocol.Disconnect();
			else
			{
				this.btnSave_Click(sender, e);
				protocol.Connect();
			}
			this.ShowState();
		}

		private void btnImport_Click(object sender, EventArgs e)
		{
			this.Protocol.Import();
		}
	}
}
