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
			Protocol pr = new Protocol();
			pHost.RegisterItem(new BitmapReturner(pr.GetStatusBitmap), null, typeof(ECPlugin.SetupControl), Name, "", null);
			pHost.RegisterProtocol(pr);
		}

		public string QueryInfo()
		{
			return Name;
		}
	}
}
