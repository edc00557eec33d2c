using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json;
using Godot;
using Array = Godot.Collections.Array;
namespace MelreDex.Runtime;

/// <summary>Balance content describing a garrison troop type.</summary>
internal sealed record GarrisonUnitDefinition(
    string Id,
    string Name,
    string Role,
    string SpriteKey,
    TroopKind TroopKind,
    GarrisonAttackMode AttackMode,
    GarrisonTrait Trait,
    FortDamageSourceDefinition DamageSource,
    float HpMultiplier,
    float DamageMultiplier,
    float RangeMultiplier,
    float CadenceMultiplier,
    float MoveMultiplier,
    float TraitStrength);

/// <summary>Fort signature passives: periodic repair and periodic volley.</summary>
internal sealed record FortSignatureDefinition(
    CanonAbilityDefinition RepairAbility,
    CanonAbilityDefinition VolleyAbility,
    double RepairIntervalSeconds,
    float RepairAmount,
    double VolleyIntervalSeconds,
    float VolleyDamageScale,
    GarrisonTrait VolleyTrait,
    FortDamageSourceDefinition DamageSource);

/// <summary>Battlefield-level presentation contract for a clan world.</summary>
internal sealed record ClanBattlefieldPresentation(
    string Id,
    string Name,
    string GroundSpriteKey,
    string GroundAltSpriteKey,
    string FogSpriteKey,
    string MovementSpriteKey,
    Color GroundColor,
    Color GroundAltColor,
    Color FogColor,
    IReadOnlyDictionary<string, string> TerrainSpriteKeys);
