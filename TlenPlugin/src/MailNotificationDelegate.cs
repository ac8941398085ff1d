/*
 * Declares a callback type that takes sender, subject, content and url strings, in that order.
 */
namespace TlenPlugin
{
	public delegate void MailNotificationDelegate(string fromWho, string subject, string content, string url);
}
