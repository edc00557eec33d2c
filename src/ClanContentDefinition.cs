/*
 * Holds one clan's fixed content (names, champion and fort data, abilities, battlefield
 * presentation and garrison units) as read-only properties set once in the constructor. The
 * garrison list is split by troop kind at construction, so GarrisonUnitsFor returns a prebuilt
 * per-kind list without filtering on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreDex.Runtime;

internal sealed class ClanContentDefinition
{
    /// <summary>
    /// Per-kind garrison lists, built once in the constructor and never reassigned.
    /// </summary>
    private readonly IReadOnlyList<GarrisonUnitDefinition> _warriors;
    private readonly IReadOnlyList<GarrisonUnitDefinition> _spearmen;
    private readonly IReadOnlyList<GarrisonUnitDefinition> _slingers;

    public ClanContentDefinition(
        string id,
        string fortDefenseId,
        string displayName,
        string shortName,
        string motto,
        string championName,
        string championRole,
        string championSpriteKey,
        IReadOnlyList<CanonAbilityDefinition> championAbilities,
        string fortName,
        string fortSpriteKey,
        IReadOnlyList<CanonAbilityDefinition> fortAbilities,
        FortSignatureDefinition fortSignature,
        ClanBattlefieldPresentation battlefield,
        IReadOnlyList<GarrisonUnitDefinition> garrisonUnits)
    {
        // Each filter keeps the units' original order, and ToArray copies the result, so later
        // changes to the passed list do not reach these three lists. A unit of any other kind
        // appears only in GarrisonUnits. A null garrisonUnits makes Where throw before any
        // property is set.
        _warriors = garrisonUnits.Where(unit => unit.TroopKind == TroopKind.Warrior).ToArray();
        _spearmen = garrisonUnits.Where(unit => unit.TroopKind == TroopKind.Spearman).ToArray();
        _slingers = garrisonUnits.Where(unit => unit.TroopKind == TroopKind.Slinger).ToArray();

        Id = id;
        FortDefenseId = fortDefenseId;
        DisplayName = displayName;
        ShortName = shortName;
        Motto = motto;
        ChampionName = championName;
        ChampionRole = championRole;
        ChampionSpriteKey = championSpriteKey;
        ChampionAbilities = championAbilities;
        FortName = fortName;
        FortSpriteKey = fortSpriteKey;
        FortAbilities = fortAbilities;
        FortSignature = fortSignature;
        Battlefield = battlefield;
        // Stores the caller's list itself rather than a copy.
        GarrisonUnits = garrisonUnits;
    }

    public string Id { get; }

    public string FortDefenseId { get; }

    public string DisplayName { get; }

    public string ShortName { get; }

    public string Motto { get; }

    public string ChampionName { get; }

    public string ChampionRole { get; }

    public string ChampionSpriteKey { get; }

    public IReadOnlyList<CanonAbilityDefinition> ChampionAbilities { get; }

    public string FortName { get; }

    public string FortSpriteKey { get; }

    public IReadOnlyList<CanonAbilityDefinition> FortAbilities { get; }

    public FortSignatureDefinition FortSignature { get; }

    public ClanBattlefieldPresentation Battlefield { get; }

    public IReadOnlyList<GarrisonUnitDefinition> GarrisonUnits { get; }

    /// <summary>
    /// Returns the matching prebuilt array, so Spearman gives _spearmen. Any kind outside the three
    /// gives an empty array rather than null.
    /// </summary>
    public IReadOnlyList<GarrisonUnitDefinition> GarrisonUnitsFor(TroopKind kind)
        => kind switch
        {
            TroopKind.Warrior => _warriors,
            TroopKind.Spearman => _spearmen,
            TroopKind.Slinger => _slingers,
            _ => Array.Empty<GarrisonUnitDefinition>()
        };
}
