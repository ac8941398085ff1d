/*
 * Enumerates eight choices with implicit values 0 to 7; nieustawione, 0, is the default.
 */
namespace TlenPlugin
{
	public enum IWouldLikeTo
	{
		nieustawione,
		miasto,
		kino,
		spacer,
		disco,
		randkeWCiemno,
		czekamNaPropozycje,
		nieMamOchotyNaNic
	};
}
