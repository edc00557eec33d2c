/*
 * Sealed records holding plain values for damage per source, a vow, a wall segment and a troop;
 * being records, they compare by value.
 */
namespace MelreDex.Runtime;

internal sealed record FortCheckpointSourceTypeDamage(string Source, FortDamageType Type, float Amount);

internal sealed record FortCheckpointSourceCategoryDamage(string Source, FortDamageCategory Category, float Amount);

/// <summary>
/// BrokenReason is nullable, so it may be null whatever Broken holds.
/// </summary>
internal sealed record FortCheckpointBossVow(
    string Id,
    int SwornWave,
    bool Broken,
    string? BrokenReason);

internal sealed record FortCheckpointWall(int Ring, int SegmentIndex, float Hp, float MaxHp, double RepairCooldown);

/// <summary>
/// Position and aim are split into X and Y floats; timers are doubles.
/// </summary>
internal sealed record FortCheckpointTroop(
    TroopKind Kind,
    float PositionX,
    float PositionY,
    float AimDirectionX,
    float AimDirectionY,
    float Hp,
    float MaxHp,
    float Damage,
    float Range,
    double AttackCooldown,
    double RepositionTimer,
    double TraitCooldown,
    bool IsNamedAlly,
    string DisplayName,
    string SpriteKey,
    EnemyAuraKind AuraKind,
    string GarrisonId);
