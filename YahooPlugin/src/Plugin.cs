/*
 * Plugs a Yahoo protocol into the host, supplying its image and name and registering it on load.
 */
using ECommunicator.PluginSDK;
using System.Drawing;

namespace YahooPlugin
{
    public class Plugin: IPlugin
    {
        public const string Name = "Yahoo";
        public Bitmap ProtocolImage()
        {
            return Resource.Yahoo_duzy;
        }
        public void Load(ECommunicator.PluginSDK.PluginHost pHost)
        {
            Protocol yahoo = new Protocol();
            // The item's bitmap delegate is bound to the same Protocol instance registered on the
            // next line, so the icon comes from that instance's status.
            pHost.RegisterItem(new BitmapReturner(yahoo.GetStatusBitmap), (IconMenuHandler)null, typeof(ECPlugin.SetupControl), Plugin.Name, "", null);
            pHost.RegisterProtocol(yahoo);
        }
        public string QueryInfo()
        {
            return Plugin.Name;
        }
    }
}
