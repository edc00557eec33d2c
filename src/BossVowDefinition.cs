/*
 * Holds boss vows: an immutable record with display texts, icon key, breach condition and numeric
 * bonuses, plus a mutable state object that pairs one definition with the wave it was sworn on and
 * tracks whether it broke.
 */
using Godot;

namespace MelreDex.Runtime;

/// <summary>
/// Every bonus parameter defaults to zero, so a vow only lists the effects it changes;
/// BrokenThreatMultiplier instead defaults to 2.
/// </summary>
internal sealed record BossVowDefinition(
    string Id,
    string Name,
    string FlavorText,
    string ConditionText,
    string BoonText,
    string EnemyText,
    string BrokenText,
    string IconKey,
    BossVowBreachCondition BreachCondition,
    float DamageBonus = 0f,
    float RepairBonus = 0f,
    float CadenceBonus = 0f,
    float ProjectileDamageBonus = 0f,
    float ProjectileSpeedBonus = 0f,
    float MeleeDamageBonus = 0f,
    float SpellPotencyBonus = 0f,
    float AoeRadiusBonus = 0f,
    float CriticalChanceBonus = 0f,
    float TroopDamageBonus = 0f,
    float TroopHealthBonus = 0f,
    float NamedAllyPowerBonus = 0f,
    float EliteDamageBonus = 0f,
    float StatusDurationBonus = 0f,
    float WallThornsBonus = 0f,
    float FortHealthBonus = 0f,
    float WallHealthBonus = 0f,
    float HealFortPercent = 0f,
    float EnemyCountBonus = 0f,
    float EnemyHealthBonus = 0f,
    float EnemyDamageBonus = 0f,
    float EnemySpeedBonus = 0f,
    float BrokenThreatMultiplier = 2f);

internal sealed class BossVowState
{
    public BossVowState(BossVowDefinition definition, int swornWave)
    {
        Definition = definition;
        SwornWave = swornWave;
        // Starts as an empty string rather than null until a reason is assigned.
        BrokenReason = string.Empty;
    }

    public BossVowDefinition Definition { get; }
    public int SwornWave { get; }
    public bool Broken { get; set; }
    public string BrokenReason { get; set; }
}
