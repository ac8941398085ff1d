/*
 * Enumerates three request kinds with implicit values 0 to 2, so Subscribe is the default.
 */
namespace TlenPlugin
{
	public enum SubscriptionRequestType
	{
		Subscribe,
		Unsubscribe,
		Subscribed,
	}
}
