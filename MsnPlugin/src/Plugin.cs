using System.Drawing;
using ECommunicator.PluginSDK;

namespace MsnPlugin
{
	/// <summary>
	/// The MSN plugin's entry: its icon with the setup panel, and its protocol.
	/// </summary>
	public class Plugin : IPlugin
	{
		public const string Name = "Msn";

		public Bitmap ProtocolImage()
		{
			return Resource.MSN_duzy;
		}

		/// <summary>
		/// The status icon and setup panel are registered before the protocol itself, both sharing
		/// one Protocol instance.
		/// </summary>
		public void Load(PluginHost pHost)
		{
			Protocol protocol = new Protocol();
			pHost.RegisterItem(new BitmapReturner(protocol.GetStatusBitmap), null, typeof(ECPlugin.SetupControl), Name, "", null);
			pHost.RegisterProtocol(protocol);
		}

		public string QueryInfo()
		{
			return Name;
		}
	}
}
