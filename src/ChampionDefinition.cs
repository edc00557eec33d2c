/*
 * Immutable positional record grouping a champion's name, role, sprite, attack tuning and two
 * ability names.
 */
namespace MelreDex.Runtime;

internal sealed record ChampionDefinition(
    string Name,
    string Role,
    string SpriteKey,
    AttackStyle AttackStyle,
    float AttackRange,
    float DamageMultiplier,
    double AttackCooldown,
    string AbilityOneName,
    string AbilityTwoName);
