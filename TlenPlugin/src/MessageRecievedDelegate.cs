/*
 * Declares a callback type that receives a single TlenMessage object as its argument.
 */
namespace TlenPlugin
{
	public delegate void MessageRecievedDelegate(TlenMessage message);
}
