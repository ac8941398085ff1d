/*
 * Hosts the plugin area of the main window: either the icon menu or a single active PluginControl,
 * filling the space above a Back button docked at the bottom. ChangeGUI, which the menu reaches
 * through onChangeGUI, first moves to the UI thread. It then removes the menu, unloads and
 * disposes the previous plugin, creates the new one from its type and loads it with the PluginHost
 * kept in Tag. When an active plugin is disposed from outside, its Disposed handler brings the
 * menu back through BackToMainMenu.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

using ElroTor.CrashLog;

using ECommunicator.PluginSDK;

namespace ECommunicator.Controls
{
	/// <summary>
	/// Control odowiedzialny za wyświetlanie się pluginu w głównym oknie.
	/// </summary>
	sealed internal class MainGUI : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Nowe menu główne.
		/// </summary>
		public ECommunicator.MainGUI.IconMenuControl m_mainGuiMenu;

		public MainGUI()
		{
			InitializeComponent();

			SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint, true);

			UpdateStyles();

			m_mainGuiMenu = new ECommunicator.MainGUI.IconMenuControl();
			m_mainGuiMenu.UpdateBackButton += new IntHandler(m_mainGuiMenu_UpdateBackButton);
			m_mainGuiMenu.onChangeGUI = new MainGUI.ChangeActiveGUI(ChangeGUI);

			this.BackToMainMenu(false);
			BackColor = Color.Transparent;
			button1.Visible = false;

			ControlAdded += new ControlEventHandler(MainGUI_ControlAdded);
			ControlRemoved += new ControlEventHandler(MainGUI_ControlRemoved);
		}

		/// <summary>
		/// Debugowe, narazie.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		private void debugStuff()
		{
			// Registers a console command that lists every child control and the active plugin.
			// Because the method is Conditional("DEBUG"), calls to it exist only in DEBUG builds.
			Forms.DebugConsole.AddCommand("controls", new String_StringHandler(delegate(string s)
			{
				StringBuilder sb = new StringBuilder();
				foreach (Control c in Controls)
				{
					sb.AppendLine(c.ToString());
				}
				sb.Append("active control: ");
				sb.AppendLine(m_activeGui != null ? m_activeGui.ToString() : "null");
				return sb.ToString();
			}));
		}
		void MainGUI_ControlRemoved(object sender, ControlEventArgs e)
		{

			// Writes the child count and each child to debug output after every removal; the added
			// handler below does the same.
			Debug.WriteLine(Controls.Count, "main gui removed");
			foreach (Control c in Controls)
			{
				Debug.WriteLine(c.ToString(), "main gui control");
			}
		}

		void MainGUI_ControlAdded(object sender, ControlEventArgs e)
		{
			Debug.WriteLine(Controls.Count, "main gui added");
			foreach (Control c in Controls)
			{
				Debug.WriteLine(c.ToString(), "main gui control");
			}
		}

		void m_mainGuiMenu_UpdateBackButton(int pLevels)
		{
			button1.Visible = pLevels > 0;
		}
		

		#region GUI management
		/// <summary>
		/// Dodaje kontrolkę do formatki
		/// </summary>
		/// <param name="pGui">Kontrolka</param>
		private void AddGUI(UserControl pGui)
		{
			button1.Visible = false;
			pGui.BorderStyle = BorderStyle.None;
			pGui.Dock = DockStyle.Fill;

			pGui.Disposed += new EventHandler(pGui_Disposed);
			Controls.Add(pGui);
			// Index 0 makes the Fill control dock last, so it takes only the space left above the
			// bottom-docked Back button.
			Controls.SetChildIndex(pGui, 0);
			pGui.Focus();

			// BeginInvoke needs a window handle, so the deferred repaint is queued only once the
			// control has been created.
			if (this.Created)
				BeginInvoke(new VoidHandler(Invalidate));
		}

		/// <summary>
		/// Wywoływane zamknięcie kontrolki
		/// </summary>
		void pGui_Disposed(object sender, EventArgs e)
		{
			// Disposal can happen on another thread, so the handler reruns on the UI thread before
			// touching controls.
			if (InvokeRequired)
			{
				Invoke(new EventHandler(pGui_Disposed), sender, e);
				return;
			}
			BackToMainMenu(true);
			button1.Visible = m_mainGuiMenu.m_levels.Count > 0;
		}

		delegate void C_GUI(Type pType, object pObj);

		public delegate void ChangeActiveGUI(Type pGui, object pObject);

		/// <summary>
		/// Metoda ta wywolywana jest z poziomu pluginu.
		/// </summary>
		/// <param name="pGui">Typ GUI.</param>
		public void ChangeGUI(Type pGui, object pObject)
		{
			if (InvokeRequired)
			{
				Invoke(new C_GUI(ChangeGUI), pGui, pObject);
				return;
			}

			#region zamienia menu na zwykły gui
			if (Controls.Contains(m_mainGuiMenu))
			{
				m_mainGuiMenu.Deactivate();
				Controls.Remove(m_mainGuiMenu);
			}
			#endregion

			#region dispose na pluginie
			// The old plugin is unhooked before it is disposed, so its Disposed handler does not
			// bring the menu back beside the new plugin.
			if (m_activeGui != null)
			{
				Controls.Remove(m_activeGui);
				m_activeGui.ControlUnload();
				m_activeGui.Disposed -= pGui_Disposed;
				m_activeGui.Dispose();
				m_activeGui = null;
			}
			#endregion

			try
			{
				// pGui must be a PluginControl type with a parameterless constructor, and Tag must
				// hold a PluginHost. Any failure here, including inside ControlLoad, shows the
				// exception and falls back without adding anything.
				m_activeGui = (PluginControl)Activator.CreateInstance(pGui);
				m_activeGui.ControlLoad((PluginHost)Tag, pObject);
				button1.Visible = false;
			}
			catch (Exception ex)
			{
				MyMessageBox.Show(ex.ToString(), "maingui");
				BackToMainMenu(false);
				return;
			}
			AddGUI(m_activeGui);
		}

		/// <summary>
		/// Zmienia zawartosc panelu na guid glownego menu
		/// </summary>
		internal void BackToMainMenu(bool pCycle)
		{
			if (InvokeRequired)
			{
				Invoke(new BoolHandler(BackToMainMenu), pCycle);
				return;
			}
			if (m_activeGui != null)
			{
				// A plugin that is already disposing is only forgotten, so its Dispose is not
				// started a second time.
				if (m_activeGui.Disposing == false)
				{
					m_activeGui.ControlUnload();
					m_activeGui.Disposed -= pGui_Disposed;
					m_activeGui.Dispose();
					m_activeGui = null;
				}
				else
				{
					m_activeGui = null;
				}
			}
			if (Controls.Contains(m_mainGuiMenu) == false)
			{
				// With pCycle false a missing menu stays missing; only true re-adds and activates
				// it, and then returns.
				if (pCycle)
				{
					Controls.Add(m_mainGuiMenu);
					m_mainGuiMenu.Activate();
					m_mainGuiMenu.Focus();
					return;
				}
			}
			// Reached with pCycle true only when the menu was already showing. At top level, with
			// no levels, the user list plugin is opened instead.
			if (pCycle && m_mainGuiMenu.LevelCount == 0)
			{
				this.ChangeGUI(typeof(Userlist.UserlistPluginControl), null);
			}
		}
		#endregion


		#region obsługa aktywnej kontrolki
		/// <summary>
		/// Wsadza nowe menu
		/// </summary>
		internal void BackToMenu()
		{
			button1.Visible = false;
			// Restores the menu first, then resets it and returns it to its top menu.
			this.BackToMainMenu(true);
			m_mainGuiMenu.Reset();
			m_mainGuiMenu.BackToMainMenu();
		}
		#endregion


		#region dodatki
		/// <summary>
		/// Reakcja na puszczenie klawisza
		/// </summary>
		/// <param name="e">argumenty</param>
		internal void RaiseKeyUp(KeyEventArgs e)
		{
			// With no active plugin the key release is dropped.
			if (m_activeGui != null)
			{
				m_activeGui.HandleKeyUp(e);
			}
		}
		#endregion

		private void InitializeComponent()
		{
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			//
			// button1
			//
			this.button1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.button1.Location = new System.Drawing.Point(0, 127);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(150, 23);
			this.button1.TabIndex = 0;
			this.button1.Text = "Back";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			//
			// MainGUI
			//
			this.Controls.Add(this.button1);
			this.Name = "MainGUI";
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Null whenever the menu is shown and after a failed load.
		/// </summary>
		public PluginControl m_activeGui;
		private Button button1;

		private void button1_Click(object sender, EventArgs e)
		{
			// LevelUp's result says whether nested levels remain, so the button hides once the top
			// level is reached.
			button1.Visible = m_mainGuiMenu.LevelUp();
		}
	}
}
