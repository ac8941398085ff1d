/*
 * Enumerates thirteen Job values numbered 0 to 12; nieustawione, 0, is the default value.
 */
namespace TlenPlugin
{
	public enum Job 
	{
		nieustawione,
		uczen,
		student,
		rolnik,
		menedzer,
		specjalistaWolnyZawod,
		urzędnikUslugiAdministracja,
		bezrobotny,
		emerytRencista,
		gospodyniDomowa,
		nauczyciel,
		lekarz,
		inny
	};
}
