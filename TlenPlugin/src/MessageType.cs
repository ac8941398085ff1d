/*
 * Enumerates two message kinds; Chat is 0, so default(MessageType) is Chat.
 */
namespace TlenPlugin
{
	public enum MessageType
	{
		Chat,
		Normal,
	}
}
