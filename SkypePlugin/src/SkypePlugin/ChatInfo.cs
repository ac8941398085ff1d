/*
 * Groups a chat with an earlier chat type and an integer pID.
 */
namespace SkypePlugin
{
	internal class ChatInfo
	{
		public SKYPE4COMLib.Chat chat;

		public SKYPE4COMLib.TChatType oldType;

		public int pID;
	}
}
