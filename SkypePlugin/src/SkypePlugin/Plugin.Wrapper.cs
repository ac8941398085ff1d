/*
 * Load creates one Protocol and registers its status bitmap and SetupControl under the name
 * "Skype". It then registers the protocol itself with the host.
 */
using System.Drawing;
using ECommunicator.PluginSDK;
namespace SkypePlugin
{
	public class Plugin : IPlugin
	{
		public const string Name = "Skype";

		public Bitmap ProtocolImage()
		{
			return global::SkypePlugin.Resource.skype_duzy;
		}

		public void Load(PluginHost pHost)
		{
			Protocol protocol = new Protocol();
			pHost.RegisterItem(new BitmapReturner(protocol.GetStatusBitmap), (IconMenuHandler)null, typeof(ECPlugin.SetupControl), Name, "", null);
			pHost.RegisterProtocol.Invoke(protocol);
		}

		public string QueryInfo()
		{
			return Name;
		}
	}
}
