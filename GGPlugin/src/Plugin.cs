/*
 * Plugin entry point that builds one protocol instance and registers it with the host, then
 * registers a setup item whose icon is drawn by that protocol's own connection object.
 */
using ECommunicator.PluginSDK;

namespace GGPlugin
{
    public class Plugin : IPlugin
    {
        public const string Name = "GG";

        #region Plugin Members

        public void Load(PluginHost pHost)
        {
            Protocol proto = new Protocol();
            pHost.RegisterProtocol(proto);
            
            pHost.RegisterItem(new BitmapReturner(proto.gg.getLogo), null, typeof(GGSetup), "GaduGadu", null, null);
        }

        public string QueryInfo()
        {
            return Plugin.Name;
        }

        #endregion
    }
}
