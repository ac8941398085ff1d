using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ECommunicator.PluginSDK;
using ECommunicator.PluginSDK.Controls;

namespace ECPlugin
{
	/// <summary>
	/// The EC setup panel: import and export of the contact list, connect, and the account's
	/// avatar once connected.
	/// </summary>
	public class SetupControl : PluginControl
	{
		private System.Windows.Forms.Button btnConnect;

		private ECommunicator.PluginSDK.Controls.DoublePanel doublePanel1;

		private System.Windows.Forms.Button btnImport;

		private System.Windows.Forms.Button btnExport;

		private Protocol m_protocol;

		private void InitializeComponent()
		{
			this.btnImport = new System.Windows.Forms.Button();
			this.btnExport = new System.Windows.Forms.Button();
			this.btnConnect = new System.Windows.Forms.Button();
			this.doublePanel1 = new ECommunicator.PluginSDK.Controls.DoublePanel();
			base.SuspendLayout();
			this.btnImport.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.btnImport.Location = new System.Drawing.Point(3, 3);
			this.btnImport.Name = "btnImport";
			this.btnImport.Size = new System.Drawing.Size(156, 23);
			this.btnImport.TabIndex = 6;
			this.btnImport.Text = "Import";
			this.btnImport.UseVisualStyleBackColor = true;
			this.btnImport.Click += new EventHandler(this.btnImport_Click);
			this.btnExport.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.btnExport.Location = new System.Drawing.Point(3, 53);
			this.btnExport.Name = "btnExport";
			this.btnExport.Size = new System.Drawing.Size(156, 23);
			this.btnExport.TabIndex = 8;
			this.btnExport.Text = "Export";
			this.btnExport.UseVisualStyleBackColor = true;
			this.btnExport.Click += new EventHandler(this.btnExport_Click);
			this.btnConnect.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.btnConnect.Location = new System.Drawing.Point(3, 28);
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
			m_protocol.ec.onConnected += ec_StateChanged;
			m_protocol.ec.onDisconnected += ec_StateChanged;
			ShowState();
		}

		public override void ControlUnload()
		{
			m_protocol.ec.onConnected -= ec_StateChanged;
			m_protocol.ec.onDisconnected -= ec_StateChanged;
		}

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
			this.doublePanel1.BackgroundImage = null;
			if (!connected)
				return;
			int uin = int.Parse(m_protocol.ec.getUID());
			new Thread(delegate()
			{
				Image avatar = m_protocol.ec.GetUserAvatar(uin);
				if (avatar != null && IsHandleCreated && !IsDisposed)
					BeginInvoke(new VoidHandler(delegate { this.doublePanel1.BackgroundImage = avatar; }));
			}) { IsBackground = true }.Start();
		}

		private void btnExport_Click(object sender, EventArgs e)
		{
			m_protocol.ExportUserlist();
		}

		/// <summary>
		/// Toggles the connection; the button waits disabled until the state changes.
		/// </summary>
		private void btnConnect_Click(object sender, EventArgs e)
		{
			if (m_protocol.IsConnected())
			{
				m_protocol.Disconnect();
				return;
			}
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
