/*
 * Declares immutable, value-equality records for checkpoint state: an allied champion's position,
 * aim, cooldowns and last ability slot; a turret's position, aim, level and fire cooldown; and an
 * ability's id, name and icon key.
 */
namespace MelreDex.Runtime;

internal sealed record FortCheckpointAlliedChampion(
    string ClanId,
    float PositionX,
    float PositionY,
    float AimDirectionX,
    float AimDirectionY,
    double AttackCooldown,
    double AbilityOneCooldown,
    double AbilityTwoCooldown,
    double AbilityThreeCooldown,
    double FlailTimer,
    int LastAbilitySlot);

internal sealed record FortCheckpointTurret(
    float PositionX,
    float PositionY,
    float AimDirectionX,
    float AimDirectionY,
    int Level,
    double FireCooldown,
    bool IsLarge,
    int StatusCycle);

internal sealed record CanonAbilityDefinition(string Id, string Name, string IconKey);
