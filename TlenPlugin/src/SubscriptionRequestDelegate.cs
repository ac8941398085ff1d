/*
 * Declares a callback type that takes a who string and a SubscriptionRequestType value.
 */
namespace TlenPlugin
{
	public delegate void SubscriptionRequestDelegate(string who, SubscriptionRequestType subscriptionRequestType);
}
