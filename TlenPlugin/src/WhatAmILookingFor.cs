/*
 * Enumerates six choices numbered 0 to 5; nieustawione, 0, is the default.
 */
namespace TlenPlugin
{
	public enum WhatAmILookingFor
	{
		nieustawione,
		kogosDoRozmowy,
		przyjazni,
		flirtuRomansu,
		milosci,
		niczego

	}

}
