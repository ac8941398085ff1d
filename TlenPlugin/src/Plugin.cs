using System.Windows.Forms;
using System.Drawing;
using ECommunicator.PluginSDK;

namespace TlenPlugin
{
	/// <summary>
	/// Plugin's class, implements interface IPlugin.
	/// </summary>
	public class Plugin : IPlugin
	{
		// All of the names must be exactly the same as folder's name!! (without period)
		public const string Name = "Tlen";

        /// <summary>
        /// Large protocol image that the host displays.
        /// </summary>
        public Bitmap ProtocolImage()
        {
            return Resource.TLEN_duzy;
        }

		/// <summary>
		/// Loads the plugin. Must be implemented.
		/// </summary>
		/// <param name="pHost"></param>
		public void Load(PluginHost pHost)
		{
			// One Protocol instance is shared between the status icon registration and the
			// protocol registration.
			Protocol protocol = new Protocol();
			
			// register proper user icons used for print in chat
			pHost.RegisterItem(new BitmapReturner(protocol.GetStatusBitmap), null, typeof(ECPlugin.SetupControl), Name, "", null);
			
			// register protocol class
			pHost.RegisterProtocol(protocol);
		}


		/// <summary>
		/// Queries information about plugin. Must be implemented
		/// </summary>
		/// <returns>Name of the plugin</returns>
		public string QueryInfo()
		{
			return Plugin.Name;
		}
	}
}
