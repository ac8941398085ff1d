/*
 * Provides a settings panel for the Skype protocol, with Import and Connect buttons beside an
 * image. Each action fetches the protocol from the host by name. A half-second timer is started in
 * ControlLoad and stopped in ControlUnload. On each tick it calls ShowState, which keeps the
 * Connect button's text and enabled state in step with the protocol.
 */
using System;
using System.Windows.Forms;
using ECommunicator.PluginSDK;
using ECommunicator.PluginSDK.Controls;
using SkypePlugin;
namespace ECPlugin
{
	public class SetupControl : PluginControl
	{
		private System.Windows.Forms.Button btnConnect;

		private ECommunicator.PluginSDK.Controls.DoublePanel doublePanel1;

		private System.Windows.Forms.Button btnImport;

		/// <summary>
		/// Fires every 500 ms between ControlLoad and ControlUnload; each tick calls ShowState.
		/// </summary>
		private System.Windows.Forms.Timer m_timer;

		private void InitializeComponent()
		{
			this.btnImport = new System.Windows.Forms.Button();
			this.btnConnect = new System.Windows.Forms.Button();
			this.doublePanel1 = new ECommunicator.PluginSDK.Controls.DoublePanel();
			this.m_timer = new System.Windows.Forms.Timer();
			base.SuspendLayout();
			this.m_timer.Interval = 500;
			this.m_timer.Tick += delegate { this.ShowState(); };
			this.btnImport.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.btnImport.Location = new System.Drawing.Point(3, 3);
			this.btnImport.Name = "btnImport";
			this.btnImport.Size = new System.Drawing.Size(156, 23);
			this.btnImport.TabIndex = 6;
			this.btnImport.Text = "Import";
			this.btnImport.UseVisualStyleBackColor = true;
			this.btnImport.Click += new EventHandler(this.btnImport_Click);
			this.btnConnect.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.btnConnect.Location = new System.Drawing.Point(3, 28);
			this.btnConnect.Name = "btnConnect";
			this.btnConnect.Size = new System.Drawing.Size(156, 23);
			this.btnConnect.TabIndex = 7;
			this.btnConnect.Text = "Connect";
			this.btnConnect.UseVisualStyleBackColor = true;
			this.btnConnect.Click += new EventHandler(this.btnConnect_Click);
			this.doublePanel1.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.doublePanel1.BackgroundImage = global::SkypePlugin.Resource.skype_duzy;
			this.doublePanel1.Location = new System.Drawing.Point(165, 3);
			this.doublePanel1.Name = "doublePanel1";
			this.doublePanel1.Size = new System.Drawing.Size(48, 48);
			this.doublePanel1.TabIndex = 8;
			base.Controls.Add(this.doublePanel1);
			base.Controls.Add(this.btnConnect);
			base.Controls.Add(this.btnImport);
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
			// Sets the button right away rather than waiting up to 500 ms for the first tick.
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
			ConnectState state = ((Protocol)Host.GetProtocol.Invoke("Skype")).State();
			// Connected shows "Disconnect", Connecting shows "Connecting", and any other state
			// shows "Connect".
			this.btnConnect.Text = state == ConnectState.Connected ? "Disconnect" : state == ConnectState.Connecting ? "Connecting" : "Connect";
			// The button is disabled only while connecting, so no second connect can start during
			// an attempt.
			this.btnConnect.Enabled = state != ConnectState.Connecting;
		}

		private void btnSave_Click(object sender, EventArgs e)
		{
			this.Dispose(true);
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			this.Dispose(true);
		}

		private void btnExport_Click(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Toggles the connection; after Connect the button stays disabled showing "Connecting"
		/// until the timer sees the protocol's state change.
		/// </summary>
		private void btnConnect_Click(object sender, EventArgs e)
		{
			Protocol protocol = (Protocol)Host.GetProtocol.Invoke("Skype");
			if (protocol.IsConnected())
			{
				protocol.Disconnect();
				// The timer's next tick sets the text again from State().
				this.btnConnect.Text = "Connect";
				return;
			}
			protocol.Connect();
			this.btnConnect.Text = "Connecting";
			this.btnConnect.Enabled = false;
		}

		private void btnImport_Click(object sender, EventArgs e)
		{
			Protocol protocol = (Protocol)Host.GetProtocol.Invoke("Skype");
			// Both flags must be true; otherwise the click does nothing.
			if (protocol.Attached && protocol.WasAttached)
			{
				protocol.Import();
			}
		}
	}
}
