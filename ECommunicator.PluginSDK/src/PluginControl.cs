using System.ComponentModel;
using System.Windows.Forms;

namespace ECommunicator.PluginSDK
{
	/// <summary>
	/// A panel a plugin shows in the main window in place of the icon menu.
	/// </summary>
	public class PluginControl : UserControl
	{
		public PluginHost Host;
		/// <summary>
		/// Components (context menus) that the main window restyles with the skin.
		/// </summary>
		public IContainer MyContainer;

		public virtual void ControlLoad(PluginHost pHost, object pObject)
		{
			Host = pHost;
		}

		public virtual void ControlUnload()
		{
		}

		public virtual void HandleKeyUp(KeyEventArgs e)
		{
		}
	}

	/// <summary>
	/// A protocol's page in the first-run wizard.
	/// </summary>
	public class WizardControl : UserControl
	{
	}
}
