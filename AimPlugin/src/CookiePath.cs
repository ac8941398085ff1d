using csammisrun.OscarLib;
using ECommunicator.PluginSDK;

namespace AimPlugin
{
	/// <summary>
	/// A file or picture transfer: its cookie, the file on this side and the host's Transfer.
	/// </summary>
	internal class CookiePath
	{
		public Cookie cookie;
		public string path;
		public Transfer transfer;
		public bool isImage;
		public Session session;
	}
}
