/*
 * Declares a callback type that receives a single TlenCatalogEntry named myEntry.
 */
namespace TlenPlugin
{
	public delegate void MyCatalogInfoRetrievedDelegate(TlenCatalogEntry myEntry);
}
