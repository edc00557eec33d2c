/*
 * Nine private static accessors give the runtime its upgrade id groups, each returning the catalog
 * list of the same name.
 */
using System.Collections.Generic;

namespace MelreDex.Runtime;

/// <summary>
/// The runtime reads its upgrade id groups through these calls; the lists themselves live in
/// FortDefenseUpgradeCatalog.
/// </summary>
public partial class FortDefenseRuntime
{
    /// <summary>
    /// Each call reads the catalog property anew, so these return whatever that property holds at
    /// call time.
    /// </summary>
    private static IReadOnlyList<string> FortUpgradeIds() => FortDefenseUpgradeCatalog.FortUpgradeIds;
    private static IReadOnlyList<string> FortDefenseUpgradeIds() => FortDefenseUpgradeCatalog.FortDefenseUpgradeIds;
    /// <summary>
    /// UpgradeIcon searches this group and the major champion one to give ids without a sprite of
    /// their own the champion training icon.
    /// </summary>
    private static IReadOnlyList<string> ChampionUpgradeIds() => FortDefenseUpgradeCatalog.ChampionUpgradeIds;
    private static IReadOnlyList<string> PassiveUpgradeIds() => FortDefenseUpgradeCatalog.PassiveUpgradeIds;
    private static IReadOnlyList<string> MajorFortUpgradeIds() => FortDefenseUpgradeCatalog.MajorFortUpgradeIds;
    private static IReadOnlyList<string> MajorChampionUpgradeIds() => FortDefenseUpgradeCatalog.MajorChampionUpgradeIds;
    private static IReadOnlyList<string> MythicOathIds() => FortDefenseUpgradeCatalog.MythicOathIds;
    private static IReadOnlyList<string> StatusConversionOathIds() => FortDefenseUpgradeCatalog.StatusConversionOathIds;
    private static IReadOnlyList<string> DamageConversionOathIds() => FortDefenseUpgradeCatalog.DamageConversionOathIds;
}
