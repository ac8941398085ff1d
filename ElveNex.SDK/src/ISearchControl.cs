/*
 * Contract for a search control; results reach the caller only through the SearchDone callback it
 * is handed.
 */
using ElveNex.SDK;

namespace ElveNex.SDK {
	public interface ISearchControl {
		void Search();

		void SearchByUIN(object uin);

		onSearchDone SearchDone { set; }
	}
}
