/*
 * Enumerates eight font styles with implicit values 0 to 7, so BoldItalics, 3, equals Bold |
 * Italics.
 */
namespace TlenPlugin
{
	public enum FontStyle 
	{
		Normal,
		Bold,
		Italics,
		BoldItalics,
		Underscore,
		BoldUnderscore,
		UnderscoreItalics,
		BoldUnderscoreItalics
	};
}
