/*
 * Immutable positional record holding a named enemy's identity, aura, reward, combat stats and
 * wave.
 */
using System;
using Godot;

namespace MelreDex.Runtime;

/// <summary>
/// Equality compares all twelve values, so two states match only when every field matches.
/// </summary>
internal sealed record NamedEnemyFateState(
    string TrueName,
    string EnemyId,
    string DisplayName,
    string SpriteKey,
    EnemyAuraKind AuraKind,
    string PassiveRewardId,
    float MaxHp,
    float Damage,
    float Range,
    FortDamageCategory DamageCategory,
    FortDamageType DamageType,
    int Wave);
