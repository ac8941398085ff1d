/*
 * Enumerates four subscription values; none is 0 and is therefore the default.
 */
namespace TlenPlugin
{
	public enum SubscriptionType
	{
		none,
		from,
		to,
		both
	}
}
