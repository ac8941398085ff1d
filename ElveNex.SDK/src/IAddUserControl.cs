/*
 * Contract for a control that reads and writes a CUser through a matching get and set pair.
 */
using ElveNex.SDK;

namespace ElveNex.SDK {
	public interface IAddUserControl {
		CUser getUser();
		void setUser(CUser user);
	}
}
