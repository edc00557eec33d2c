/*
 * Folds older single-value damage types into a two-part profile of category and damage type, and
 * defines rules that rewrite profiles. Auto works as a wildcard when a rule matches and as "keep
 * the current value" when a rule applies. Plain records for control bindings and clan setup sit
 * alongside.
 */
using System;
using Godot;

namespace MelreDex.Runtime;

internal readonly record struct FortDamageProfile(FortDamageCategory Category, FortDamageType Type)
{
    /// <summary>
    /// Legacy values that name a delivery (Melee, Projectile, Siege) become that category with
    /// Physical type. Fire, Frost and Spirit become Spell, Bleed becomes Status, and plain Physical
    /// gets an Auto category. For example, Projectile maps to (Projectile, Physical), and any
    /// unlisted value maps to (Auto, Auto).
    /// </summary>
    public static FortDamageProfile FromLegacy(FortDamageType value) => value switch
    {
        FortDamageType.Melee => new FortDamageProfile(FortDamageCategory.Melee, FortDamageType.Physical),
        FortDamageType.Projectile => new FortDamageProfile(FortDamageCategory.Projectile, FortDamageType.Physical),
        FortDamageType.Siege => new FortDamageProfile(FortDamageCategory.Siege, FortDamageType.Physical),
        FortDamageType.Fire => new FortDamageProfile(FortDamageCategory.Spell, FortDamageType.Fire),
        FortDamageType.Frost => new FortDamageProfile(FortDamageCategory.Spell, FortDamageType.Frost),
        FortDamageType.Spirit => new FortDamageProfile(FortDamageCategory.Spell, FortDamageType.Spirit),
        FortDamageType.Bleed => new FortDamageProfile(FortDamageCategory.Status, FortDamageType.Bleed),
        FortDamageType.Physical => new FortDamageProfile(FortDamageCategory.Auto, FortDamageType.Physical),
        _ => new FortDamageProfile(FortDamageCategory.Auto, FortDamageType.Auto)
    };

    public static FortDamageType NormalizeType(FortDamageType value) => FromLegacy(value).Type;

    public static FortDamageCategory LegacyCategory(FortDamageType value) => FromLegacy(value).Category;

    /// <summary>
    /// True only for the three values that FromLegacy turns into a category rather than a type.
    /// </summary>
    public static bool IsLegacyCategory(FortDamageType value) => value switch
    {
        FortDamageType.Projectile => true,
        FortDamageType.Melee => true,
        FortDamageType.Siege => true,
        _ => false
    };

    /// <summary>
    /// Unlike FromLegacy, Physical defaults to the Melee category here rather than Auto.
    /// </summary>
    public static FortDamageCategory DefaultCategoryForType(FortDamageType type) => type switch
    {
        FortDamageType.Bleed => FortDamageCategory.Status,
        FortDamageType.Fire or FortDamageType.Frost or FortDamageType.Spirit => FortDamageCategory.Spell,
        FortDamageType.Physical => FortDamageCategory.Melee,
        _ => FortDamageCategory.Auto
    };
}

internal readonly record struct FortDamageConversionRule(
    FortDamageCategory SourceCategory,
    FortDamageType SourceType,
    FortDamageCategory TargetCategory,
    FortDamageType TargetType)
{
    public bool Matches(FortDamageProfile profile)
    {
        // An Auto field in the rule matches any profile value, so a rule with both fields Auto
        // matches every profile.
        return (SourceCategory is FortDamageCategory.Auto || profile.Category == SourceCategory) &&
               (SourceType is FortDamageType.Auto || profile.Type == SourceType);
    }

    public FortDamageProfile Apply(FortDamageProfile profile)
    {
        // An Auto target keeps the incoming field. For example, target (Spell, Auto) applied to
        // (Melee, Physical) yields (Spell, Physical).
        return new FortDamageProfile(
            TargetCategory is FortDamageCategory.Auto ? profile.Category : TargetCategory,
            TargetType is FortDamageType.Auto ? profile.Type : TargetType);
    }
}

internal sealed record ControlDefinition(ControlAction Action, string Id, string Label, string Description, Key DefaultKey);

/// <summary>
/// The multipliers and the starting embers are stored as given, with no range check in this record.
/// </summary>
internal sealed record ClanDefinition(
    string Id,
    string DisplayName,
    string FortName,
    string PassiveText,
    float FortHpMultiplier,
    float DamageMultiplier,
    float RepairMultiplier,
    int StartingEmbers,
    ChampionDefinition Champion);
