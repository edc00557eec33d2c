/*
 * Computes the fort's critical-strike chance and damage multiplier from upgrade levels, luck, a
 * boss vow bonus and the current clan. The base chance is clamped to 0.42; clan bonuses for the
 * damage profile are added on top, and the total is clamped to 0.48. A strike is rolled only when
 * the profile's type and category are both set.
 */
using Godot;
using System;
using System.Linq;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    private float CriticalChance()
    {
        return Math.Clamp(
            0.035f +
            _passiveUpgradeLevels["critical_chance"] * 0.012f +
            LuckCriticalChanceBonus() +
            _championUpgradeLevels["crit_oath"] * 0.025f +
            _majorUpgradeLevels["critical_destiny"] * 0.025f +
            BossVowCriticalChanceBonus(), 0f, 0.42f);
    }

    /// <summary>
    /// Luck has diminishing returns: bonus = max × luck / (luck + scale). Luck equal to the scale
    /// gives half the maximum, and luck at or below zero gives nothing.
    /// </summary>
    private float LuckCriticalChanceBonus()
    {
        var luck = Math.Max(0, EffectiveLuck());
        return luck <= 0 ? 0f : LuckCriticalChanceMaxBonus * luck / (luck + LuckCriticalChanceScale);
    }

    private float CriticalDamageMultiplier(FortDamageType type = FortDamageType.Auto)
    {
        return CriticalDamageMultiplier(FortDamageProfile.FromLegacy(type));
    }

    /// <summary>
    /// The base multiplier is clamped to 1.35–2.85 before clan bonuses are applied, so a bonus can
    /// lift it past 2.85; for example, 2.85 × 1.1 = 3.135 for a clan.ri siege hit.
    /// </summary>
    private float CriticalDamageMultiplier(FortDamageProfile profile)
    {
        var mult = Math.Clamp(
            1.5f +
            _passiveUpgradeLevels["critical_damage"] * 0.035f +
            _championUpgradeLevels["crit_oath"] * 0.04f +
            _majorUpgradeLevels["critical_destiny"] * 0.08f, 1.35f, 2.85f);
        if (_clan.Id == "clan.ceardai" &&
            profile.Type is FortDamageType.Fire or FortDamageType.Bleed)
        {
            mult *= 1.08f;
        }

        if (_clan.Id == "clan.ri" && profile.Category == FortDamageCategory.Siege)
        {
            mult *= 1.1f;
        }

        return mult;
    }

    private bool RollCriticalStrike(FortDamageProfile profile)
    {
        return profile.Type != FortDamageType.Auto &&
               profile.Category != FortDamageCategory.Auto &&
               _random.NextSingle() < CriticalChance(profile);
    }

    private float CriticalChance(FortDamageType type)
    {
        return CriticalChance(FortDamageProfile.FromLegacy(type));
    }

    private float CriticalChance(FortDamageProfile profile)
    {
        var chance = CriticalChance();
        // A clan.luatha melee hit gets +0.055 through wave 8 and +0.03 from wave 9 on.
        if (_clan.Id == "clan.luatha" && profile.Category == FortDamageCategory.Melee)
        {
            chance += _wave <= 8 ? 0.055f : 0.03f;
        }

        if (_clan.Id == "clan.dorcha" && profile.Category == FortDamageCategory.Projectile)
        {
            chance += 0.025f;
        }

        if (_clan.Id == "clan.ri" && profile.Category == FortDamageCategory.Siege)
        {
            chance += 0.035f;
        }

        return Math.Clamp(chance, 0f, 0.48f);
    }
}
