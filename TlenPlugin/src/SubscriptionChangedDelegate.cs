/*
 * Declares a callback type that takes an id, a SubscriptionType and a bool asking flag.
 */
namespace TlenPlugin
{
	public delegate void SubscriptionChangedDelegate(string id, SubscriptionType subscriptionType, bool askingForSubscription);
}
