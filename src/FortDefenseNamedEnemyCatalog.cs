/*
 * Builds a repeatable display name for a named enemy from an integer seed by taking one entry from
 * each of three fixed word tables and joining them as "Prefix-Name, Suffix". Each table index
 * comes from PositiveHash with its own salt (0, 1 and 2), so one seed gives three separate hash
 * values. The same seed always yields the same name. The tables are read-only and no other state
 * is kept, so calls can come in any order.
 */
using System;
using Godot;

namespace MelreDex.Runtime;

internal static class FortDefenseNamedEnemyCatalog
{
    /// <summary>
    /// Generate picks from this table with salt 0. It holds 60 entries, so a hash result maps to an
    /// index of 0 to 59.
    /// </summary>
    private static readonly string[] Prefixes =
    {
        "White", "Black", "Red", "Grey", "Ash", "Salt", "Iron", "Hollow", "Silent", "Bright",
        "Cold", "Deep", "Old", "Last", "First", "Broken", "Hidden", "Moon", "Sun", "Stone",
        "Thorn", "Moss", "Kelp", "Drowned", "Barrow", "Raven", "Wolf", "Boar", "Mist", "Frost",
        "Ember", "Cinder", "Oak", "Yew", "Alder", "Spear", "Bell", "Name", "Oath", "Mercy",
        "Fifth", "Sidhe", "Fomorian", "Giant", "Sea", "Hill", "Gate", "Hearth", "Wound", "Memory",
        "Winter", "Summer", "Dawn", "Dusk", "Star", "Tide", "Forge", "Mire", "Fen", "Road"
    };

    /// <summary>
    /// Generate picks from this table with salt 1. It holds 90 entries.
    /// </summary>
    private static readonly string[] Names =
    {
        "Abran", "Aedran", "Ailill", "Ailbe", "Amdir", "Ardan", "Balorach", "Becan", "Bledan", "Bodbhan",
        "Bracan", "Bradan", "Breasal", "Bricriu", "Caelan", "Caerthach", "Cairbre", "Calad", "Cathal", "Cianan",
        "Ciaran", "Cinaed", "Colgan", "Conall", "Corban", "Cormac", "Credan", "Cruadan", "Daigre", "Dairmid",
        "Donnan", "Dunlang", "Eachan", "Eldath", "Eogan", "Ercan", "Fachtna", "Faelan", "Fergal", "Fiachra",
        "Finnian", "Fintan", "Fodla", "Galen", "Garbhan", "Glascon", "Iollan", "Lachtna", "Lircan", "Loegaire",
        "Lorc", "Lugaid", "Maelan", "Maine", "Midiran", "Mongach", "Morc", "Nemed", "Niallan", "Odhran",
        "Oengus", "Orthan", "Rian", "Ronan", "Ruadan", "Sadbhan", "Senach", "Setanta", "Sioda", "Slaine",
        "Suibhne", "Tadgan", "Taran", "Tighern", "Torc", "Tuathan", "Ualan", "Uathach", "Uilliam", "Ultan",
        "Unaig", "Verran", "Brenos", "Dercan", "Eithren", "Guaire", "Laochran", "Muirgen", "Nessaig", "Sionnach"
    };

    /// <summary>
    /// Generate picks from this table with salt 2. It holds 60 entries, some starting with "of the"
    /// and some not, so the text after the comma reads differently.
    /// </summary>
    private static readonly string[] Suffixes =
    {
        "of the Unkept Gate", "of the Cold Bell", "of the Thorn Debt", "of the Drowned Road", "of the Ashen Hearth",
        "of the Fifth Silence", "of the Name-Hunger", "of the Salt Wind", "of the Black Ice", "of the Red Anvil",
        "of the Barrow Choir", "of the Broken Spear", "of the Hollow Hill", "of the Mercy Refused", "of the Oath-Stone",
        "of the Moonlit Ford", "of the Raven Witness", "of the Kelp Chain", "of the Winter Root", "of the White Mist",
        "Who Counts Stones", "Who Drinks Memory", "Who Broke the Branch", "Who Waits at Dawn", "Who Watches Walls",
        "Who Wears Ash", "Who Names the Fallen", "Who Hears No Bell", "Who Walks the Threshold", "Who Carries Salt",
        "Under Old Rain", "Under the Sluagh Moon", "Under the Thorn Crown", "Under the Sea-Road", "Under the Forge Smoke",
        "Beyond the First Gate", "Beyond the Fifth Peace", "Beyond the Moss Door", "Beyond the Drowned Star", "Beyond the Iron Tide",
        "With the Quiet Knife", "With the Frost Mantle", "With the Red Hand", "With the Barrow Lantern", "With the Nameless Standard",
        "From the Sidhe Mound", "From the Giant Shore", "From the Blackthorn Grove", "From the White Road", "From the Last Hearth",
        "Bound by Kelp", "Bound by Thorn", "Bound by Bell", "Bound by Ash", "Bound by Memory",
        "Bearer of the Ninth Tide", "Bearer of the Silent Branch", "Bearer of the Cracked Stone", "Bearer of the Oath Scar", "Bearer of the Cold Forge"
    };

    /// <summary>
    /// Accepts any int, including negative values, because PositiveHash never returns a negative
    /// number and each modulo index stays inside its table. For example, seed 0 with salt 0 gives a
    /// hash of 0, which selects index 0, so its prefix is "White".
    /// </summary>
    public static string Generate(int seed)
    {
        string prefix = Prefixes[PositiveHash(seed, 0) % Prefixes.Length];
        string name = Names[PositiveHash(seed, 1) % Names.Length];
        string suffix = Suffixes[PositiveHash(seed, 2) % Suffixes.Length];
        // Joins the prefix and name with a hyphen and puts the suffix after a comma and a space.
        return $"{prefix}-{name}, {suffix}";
    }

    /// <summary>
    /// Returns a value from 0 to int.MaxValue. The same seed and salt always give the same result.
    /// </summary>
    private static int PositiveHash(int seed, int salt)
    {
        // The multiplications and left shifts can overflow. Unchecked makes them wrap instead of
        // throwing even when the build enables overflow checking.
        unchecked
        {
            // Multiplication binds tighter than ^, so this is (seed*397) XOR (salt*7919). The salt
            // changes the starting value before the xor-shift steps run.
            int hash = seed * 397 ^ salt * 7919;
            hash ^= hash << 13;
            // Right shift on an int is arithmetic, so a negative hash shifts in sign bits here.
            hash ^= hash >> 17;
            hash ^= hash << 5;
            // Math.Abs throws OverflowException for int.MinValue, so that one value is mapped to 0
            // instead.
            return hash == int.MinValue ? 0 : Math.Abs(hash);
        }
    }
}
