using System.Drawing;
using ECommunicator.PluginSDK;

namespace AimPlugin
{
	/// <summary>
	/// The AIM plugin: its icon with the setup panel, and the protocol.
	/// </summary>
	public class Plugin : IPlugin
	{
		public const string Name = "AIM";

		public Bitmap ProtocolImage()
		{
			return Resource.AIM_duzy;
		}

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
