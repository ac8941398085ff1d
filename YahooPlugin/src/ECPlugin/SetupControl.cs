/*
 * Panel for the Yahoo account. ControlLoad fills the boxes from the protocol and starts a
 * half-second timer that relabels the connect button from the protocol's state until ControlUnload
 * stops it. Save stores the trimmed account and password; Connect saves first, then connects, or
 * disconnects when already connected. Each handler fetches the protocol from the host by the name
 * "Yahoo" and casts it to Protocol.
 */
using System;
using System.Windows.Forms;
using ECommunicator.PluginSDK;
using ECommunicator.PluginSDK.Controls;
using YahooPlugin;
namespace ECPlugin
{
	/// <summary>
	/// The Yahoo setup panel: account and password, save, connect or disconnect, and import the
	/// server's buddy list.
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

		/// <summary>
		/// Ticks every 500 ms and calls ShowState, so the button follows connection changes the
		/// panel did not start.
		/// </summary>
		private System.Windows.Forms.Timer m_timer;

		private void InitializeComponent()
		{
			this.btnImport = new System.Windows.Forms.Button();
			this.btnConnect = new System.Windows.Forms.Button();
			this.doublePanel1 = new ECommunicator.PluginSDK.Controls.DoublePanel();
			this.lblAccount = new System.Windows.Forms.Label();
			this.tbAccount = new System.Windows.Forms.TextBox();
			this.lblPassword = new System.Windows.Forms.Label();
			this.tbPassword = new System.Windows.Forms.TextBox();
			this.btnSave = new System.Windows.Forms.Button();
			this.m_timer = new System.Windows.Forms.Timer();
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
			this.m_timer.Interval = 500;
			this.m_timer.Tick += delegate { this.ShowState(); };
			this.btnImport.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.btnImport.Location = new System.Drawing.Point(3, 138);
			this.btnImport.Name = "btnImport";
			this.btnImport.Size = new System.Drawing.Size(156, 23);
			this.btnImport.TabIndex = 6;
			this.btnImport.Text = "Import";
			this.btnImport.UseVisualStyleBackColor = true;
			this.btnImport.Click += new EventHandler(this.btnImport_Click);
			this.btnConnect.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.btnConnect.Location = new System.Drawing.Point(3, 113);
			this.btnConnect.Name = "btnConnect";
			this.btnConnect.Size = new System.Drawing.Size(156, 23);
			this.btnConnect.TabIndex = 7;
			this.btnConnect.Text = "Connect";
			this.btnConnect.UseVisualStyleBackColor = true;
			this.btnConnect.Click += new EventHandler(this.btnConnect_Click);
			this.doublePanel1.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.doublePanel1.BackgroundImage = global::YahooPlugin.Resource.Yahoo_duzy;
			this.doublePanel1.Location = new System.Drawing.Point(165, 3);
			this.doublePanel1.Name = "doublePanel1";
			this.doublePanel1.Size = new System.Drawing.Size(48, 48);
			this.doublePanel1.TabIndex = 8;
			base.Controls.Add(this.doublePanel1);
			base.Controls.Add(this.btnConnect);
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

		public override void ControlLoad(PluginHost pHost, object pObject)
		{
			base.ControlLoad(pHost, pObject);
			string account, password;
			((Protocol)Host.GetProtocol.Invoke("Yahoo")).LoadAccountAndPassword(out account, out password);
			this.tbAccount.Text = account;
			this.tbPassword.Text = password;
			// Called at once so the button is right before the first tick.
			this.ShowState();
			this.m_timer.Start();
		}

		public override void ControlUnload()
		{
			// Stopping it ends the polling of the host after unload.
			this.m_timer.Stop();
		}

		/// <summary>
		/// The connect button follows the protocol's state.
		/// </summary>
		private void ShowState()
		{
			ConnectState state = ((Protocol)Host.GetProtocol.Invoke("Yahoo")).State();
			// Connected shows Disconnect, Connecting shows Connecting, and any other state shows
			// Connect.
			this.btnConnect.Text = state == ConnectState.Connected ? "Disconnect" : state == ConnectState.Connecting ? "Connecting" : "Connect";
			// The button cannot be clicked while a connection attempt is under way.
			this.btnConnect.Enabled = state != ConnectState.Connecting;
		}

		private void btnSave_Click(object sender, EventArgs e)
		{
			((Protocol)Host.GetProtocol.Invoke("Yahoo")).SaveAccountAndPassword(this.tbAccount.Text.Trim(), this.tbPassword.Text);
		}

		/// <summary>
		/// Toggles the connection; Connect logs in with the account typed here.
		/// </summary>
		private void btnConnect_Click(object sender, EventArgs e)
		{
			// The cast assumes the host returns this plug-in's Protocol for "Yahoo"; any other
			// type throws here.
			Protocol protocol = (Protocol)Host.GetProtocol.Invoke("Yahoo");
			if (protocol.IsConnected())
			{
				protocol.Disconnect();
				// Set at once rather than on the next timer tick.
				this.btnConnect.Text = "Connect";
				return;
			}
			// Saving first makes Connect use what is typed here, with the account trimmed.
			this.btnSave_Click(sender, e);
			protocol.Connect();
			this.ShowState();
		}

		private void btnImport_Click(object sender, EventArgs e)
		{
			// Import itself does nothing until the protocol is connected.
			((Protocol)Host.GetProtocol.Invoke("Yahoo")).Import();
		}
	}
}
