using csammisrun.OscarLib;

namespace AimPlugin
{
	/// <summary>
	/// A joined chat room and the conference window that shows it.
	/// </summary>
	internal class ChatItem
	{
		public int handle;
		public ChatRoom chatRoom;
	}
}
