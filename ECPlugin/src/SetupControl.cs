/*
 * Settings panel for the EC protocol. It fills the account and password from the Protocol
 * registered under Tools.C_ELVENEX, saves them, connects or disconnects, imports and exports the
 * contact list, and shows the account's avatar while connected. ControlLoad subscribes one handler
 * to the protocol's connected and disconnected events and ControlUnload removes that same handler.
 * Each event redraws the panel through ShowState on the UI thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ECommunicator.PluginSDK;
using ECommunicator.PluginSDK.Controls;

namespace ECPlugin
{
	/// <summary>
	/// The EC setup panel: account and password, save, import and export of the contact list,
	/// connect, and the account's avatar once connected.
	/// </summary>
	public class SetupControl : PluginControl
	{
		private System.Windows.Forms.Button btnConnect;

		private ECommunicator.PluginSDK.Controls.DoublePanel doublePanel1;

		private System.Windows.Forms.Button btnImport;

		private System.Windows.Forms.Label lblAccount;

		private System.Windows.Forms.TextBox tbAccount;

		private System.Windows.Forms.Label lblPassword;

		private System.Windows.Forms.TextBox tbPassword;

		private System.Windows.Forms.Button btnSave;

		private System.Windows.Forms.Button btnExport;

		/// <summary>
		/// Set in ControlLoad; every handler below assumes it is already set.
		/// </summary>
		private Protocol m_protocol;

		private void InitializeComponent()
		{
			this.btnImport = new System.Windows.Forms.Button();
			this.btnExport = new System.Windows.Forms.Button();
			this.btnConnect = new System.Windows.Forms.Button();
			this.doublePanel1 = new ECommunicator.PluginSDK.Controls.DoublePanel();
			this.lblAccount = new System.Windows.Forms.Label();
			this.tbAccount = new System.Windows.Forms.TextBox();
			this.lblPassword = new System.Windows.Forms.Label();
			this.tbPassword = new System.Windows.Forms.TextBox();
			this.btnSave = new System.Windows.Forms.Button();
			base.SuspendLayout();
			this.lblAccount.AutoSize = true;
			this.lblAccount.Location = new System.Drawing.Point(3, 6);
			this.lblAccount.Name = "lblAccount";
			this.lblAccount.Text = "Account";
			this.tbAccount.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.tbAccount.Location = new System.Drawing.Point(3, 22);
			this.tbAccount.Name = "tbAccount";
			this.tbAccount.Size = new System.Drawing.Size(156, 20);
			this.tbAccount.TabIndex = 1;
			this.lblPassword.AutoSize = true;
			this.lblPassword.Location = new System.Drawing.Point(3, 46);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Text = "Password";
			this.tbPassword.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.tbPassword.Location = new System.Drawing.Point(3, 62);
			this.tbPassword.Name = "tbPassword";
			this.tbPassword.PasswordChar = '*';
			this.tbPassword.Size = new System.Drawing.Size(156, 20);
			this.tbPassword.TabIndex = 2;
			this.btnSave.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.btnSave.Location = new System.Drawing.Point(3, 88);
			this.btnSave.Name = "btnSave";
			this.btnSave.Size = new System.Drawing.Size(156, 23);
			this.btnSave.TabIndex = 3;
			this.btnSave.Text = "Save";
			this.btnSave.UseVisualStyleBackColor = true;
			this.btnSave.Click += new EventHandler(this.btnSave_Click);
			this.btnImport.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.btnImport.Location = new System.Drawing.Point(3, 138);
			this.btnImport.Name = "btnImport";
			this.btnImport.Size = new System.Drawing.Size(156, 23);
			this.btnImport.TabIndex = 6;
			this.btnImport.Text = "Import";
			this.btnImport.UseVisualStyleBackColor = true;
			this.btnImport.Click += new EventHandler(this.btnImport_Click);
			this.btnExport.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.btnExport.Location = new System.Drawing.Point(3, 163);
			this.btnExport.Name = "btnExport";
			this.btnExport.Size = new System.Drawing.Size(156, 23);
			this.btnExport.TabIndex = 8;
			this.btnExport.Text = "Export";
			this.btnExport.UseVisualStyleBackColor = true;
			this.btnExport.Click += new EventHandler(this.btnExport_Click);
			this.btnConnect.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.btnConnect.Location = new System.Drawing.Point(3, 113);
			this.btnConnect.Name = "btnConnect";
			this.btnConnect.Size = new System.Drawing.Size(156, 23);
			this.btnConnect.TabIndex = 7;
			this.btnConnect.Text = "Connect";
			this.btnConnect.UseVisualStyleBackColor = true;
			this.btnConnect.Click += new EventHandler(this.btnConnect_Click);
			this.doublePanel1.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.doublePanel1.BackgroundImageLayout = ImageLayout.Zoom;
			this.doublePanel1.Location = new System.Drawing.Point(165, 3);
			this.doublePanel1.Name = "doublePanel1";
			this.doublePanel1.Size = new System.Drawing.Size(48, 48);
			this.doublePanel1.TabIndex = 9;
			base.Controls.Add(this.doublePanel1);
			base.Controls.Add(this.btnConnect);
			base.Controls.Add(this.btnExport);
			base.Controls.Add(this.btnImport);
			base.Controls.Add(this.btnSave);
			base.Controls.Add(this.tbPassword);
			base.Controls.Add(this.lblPassword);
			base.Controls.Add(this.tbAccount);
			base.Controls.Add(this.lblAccount);
			base.Name = "SetupControl";
			base.Size = new System.Drawing.Size(216, 373);
			base.ResumeLayout(false);
		}

		public SetupControl() : base()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// The panel follows the connection while it is shown.
		/// </summary>
		public override void ControlLoad(PluginHost pHost, object pObject)
		{
			base.ControlLoad(pHost, pObject);
			m_protocol = (Protocol)Host.GetProtocol.Invoke(Tools.C_ELVENEX);
			string account, password;
			m_protocol.LoadAccountAndPassword(out account, out password);
			this.tbAccount.Text = account;
			this.tbPassword.Text = password;
			m_protocol.ec.onConnected += ec_StateChanged;
			m_protocol.ec.onDisconnected += ec_StateChanged;
			ShowState();
		}

		public override void ControlUnload()
		{
			m_protocol.ec.onConnected -= ec_StateChanged;
			m_protocol.ec.onDisconnected -= ec_StateChanged;
		}

		/// <summary>
		/// The redraw is posted with BeginInvoke so it runs on the UI thread whichever thread
		/// raised the event. The handle check skips it before the window exists or after disposal,
		/// when BeginInvoke would throw.
		/// </summary>
		private void ec_StateChanged(object sender, EventArgs e)
		{
			if (IsHandleCreated && !IsDisposed)
				BeginInvoke(new VoidHandler(ShowState));
		}

		/// <summary>
		/// The avatar is fetched over HTTP off the UI thread.
		/// </summary>
		private void ShowState()
		{
			bool connected = m_protocol.IsConnected();
			this.btnConnect.Text = connected ? "Disconnect" : "Connect";
			this.btnConnect.Enabled = true;
			// Cleared on each call, so a disconnect removes the old avatar and a reconnect shows
			// nothing until the new download ends.
			this.doublePanel1.BackgroundImage = null;
			if (!connected)
				return;
			// int.Parse needs getUID to return digits. The uin is read here, before the thread
			// starts, and the thread uses that value.
			int uin = int.Parse(m_protocol.ec.getUID());
			new Thread(delegate()
			{
				Image avatar = m_protocol.ec.GetUserAvatar(uin);
				if (avatar != null && IsHandleCreated && !IsDisposed)
					BeginInvoke(new VoidHandler(delegate { this.doublePanel1.BackgroundImage = avatar; }));
			}) { IsBackground = true }.Start();
		}

		private void btnSave_Click(object sender, EventArgs e)
		{
			m_protocol.SaveAccountAndPassword(this.tbAccount.Text.Trim(), this.tbPassword.Text);
		}

		private void btnExport_Click(object sender, EventArgs e)
		{
			m_protocol.ExportUserlist();
		}

		/// <summary>
		/// Toggles the connection, with the account typed here; the button waits disabled until
		/// the state changes.
		/// </summary>
		private void btnConnect_Click(object sender, EventArgs e)
		{
			if (m_protocol.IsConnected())
			{
				m_protocol.Disconnect();
				// The button is not refreshed here; the onDisconnected event does that through
				// ec_StateChanged.
				return;
			}
			this.btnSave_Click(sender, e);
			m_protocol.Connect();
			this.btnConnect.Text = "Connecting";
			this.btnConnect.Enabled = false;
		}

		private void btnImport_Click(object sender, EventArgs e)
		{
			m_protocol.ImportUserlist();
		}
	}
}
