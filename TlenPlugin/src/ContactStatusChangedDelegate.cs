/*
 * Declares a callback type that pairs a contact string with its StatusAndDescription value.
 */
namespace TlenPlugin
{
	public delegate void ContactStatusChangedDelegate(string who, StatusAndDescription statusAndDescription);

}
