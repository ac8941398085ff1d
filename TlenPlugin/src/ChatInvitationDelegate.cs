/*
 * Declares a callback type that receives two strings: the sender first, then the room identifier.
 */
namespace TlenPlugin
{
	public delegate void ChatInvitationDelegate(string fromWho,string roomID);
}
