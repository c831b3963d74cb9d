namespace JusticeSuit;
using System.Collections.Generic;

// Secondary-motion bones of each member's garments: bit m of a row is set when the bone is shown while the outfit mask is m.
// A garment is worn while its control's bit is clear (JusticeOutfitProtocol.Controls); bones without a row are always shown.
static class GarneNexClothingData
{
	private static ulong Worn(int control)
	{
		ulong states = 0;
		for (int mask = 0; mask < 32; mask++) if ((mask & (1 << control)) == 0) states |= 1UL << mask;
		return states;
	}

	private static readonly Dictionary<string, Dictionary<string, ulong>> rows = new Dictionary<string, Dictionary<string, ulong>>
	{
		["ElizabethRoseBloodflame"] = new Dictionary<string, ulong> { ["Garment.Tail"] = Worn(0), ["Skirt.F"] = Worn(2), ["Skirt.B"] = Worn(2) },
		["GigiMurin"] = new Dictionary<string, ulong> { ["Hood.Tail"] = Worn(0) },
		["CeciliaImmergreen"] = new Dictionary<string, ulong> { ["Skirt.F"] = Worn(0), ["Skirt.B"] = Worn(0) },
		["RaoraPanthera"] = new Dictionary<string, ulong> { ["Beret.Tail"] = Worn(0), ["Coat.Tail"] = Worn(2) },
	};

	internal static Dictionary<string, ulong> Get(string character)
	{
		return character != null && rows.TryGetValue(character, out var row) ? row : null;
	}
}
