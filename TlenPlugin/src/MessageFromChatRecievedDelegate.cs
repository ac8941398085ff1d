/*
 * Declares a callback type that takes sender, room, message text and a FontParameters value.
 */
namespace TlenPlugin
{
	public delegate void MessageFromChatRecievedDelegate(string fromWho, string roomID, string message, FontParameters parameters);
}
