/*
 * Declares a callback type that is handed a generic List of TlenCatalogEntry results.
 */
using System.Collections.Generic;

namespace TlenPlugin
{
	public delegate void SearchResultRetrievedDelegate(List<TlenCatalogEntry> catalogEntries);
}
