/*
 * Declares a callback type that receives a single string, the who argument.
 */
namespace TlenPlugin
{
	public delegate void AlertDelegate(string who);
}
