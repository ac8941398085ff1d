/*
 * Declares a callback type that takes id and name strings, then a SubscriptionType.
 */
namespace TlenPlugin
{
	public delegate void UpdateDelegate(string id, string name, SubscriptionType subscriptionType);
}
