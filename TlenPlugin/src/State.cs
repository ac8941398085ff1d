/*
 * Each state has an explicit value, so reordering the members changes nothing; Invisible, 0, is
 * the default.
 */
namespace TlenPlugin
{
	public enum State
	{
		Available = 2,
		LetsTalk = 6,
		DoNotDisturb = 5,
		Away = 4,
		BackLater = 3,
		Invisible = 0,
		Unavailable = 1
	};
}
