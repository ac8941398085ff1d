/*
 * Declares a callback type that is handed a generic List of TlenContact objects.
 */
using System.Collections.Generic;

namespace TlenPlugin
{
	public delegate void ContactListRetrievedDelegate(List<TlenContact> contacts);
}
