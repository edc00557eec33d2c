using System;
using System.Collections.Generic;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// A status-conversion oath may take the chill over; otherwise it lands as a chill.
    /// </summary>
    private void ApplyChill(EnemyState enemy, double duration)
    {
        if (duration <= 0 || TryConvertChill(enemy, duration))
            return;
        ApplyChillDirect(enemy, duration);
    }

    /// <summary>
    /// Sets the chill timer without conversions. Chill shares the mist duration boons and is
    /// shortened by a Hoarfrost Mantle. Secondary effects echo it through Ogham Hoarfrost; the cue
    /// is the chill sound; the visual is a small frost mark on an enemy that was not chilled yet,
    /// left out in combat clarity mode.
    /// </summary>
    private void ApplyChillDirect(EnemyState enemy, double duration, bool allowSecondaryEffects = true, bool playCue = true, bool refreshVisual = true)
    {
        if (duration <= 0)
            return;
        bool wasChilled = enemy.ChillSeconds > 0;
        double scaled = duration * MistDurationMultiplier() * EnemyAuraChillDurationMultiplier(enemy);
        enemy.ChillSeconds = Math.Max(enemy.ChillSeconds, scaled);
        if (playCue)
        {
            PlaySfx("status.chill", 0.92f + _random.NextSingle() * 0.1f, 0.24);
        }
        if (refreshVisual && !wasChilled && !_combatClarityMode)
        {
            AddVfx("vfx.status_chill", enemy.Position, enemy.Radius * 2.4f, 0.3);
        }
        if (allowSecondaryEffects)
        {
            TryEchoOghamStatus(enemy, DamageNumberKind.Chill, 0f, scaled * 0.8);
        }
    }

    /// <summary>
    /// Burns keep the stronger damage per second and the longer timer; an expired burn is replaced
    /// outright. The potency is not scaled by the Fire passives, which apply again on each tick.
    /// </summary>
    private void ApplyBurn(EnemyState enemy, float damagePerSecond, double duration, string source = "Burn")
    {
        if (damagePerSecond <= 0f || duration <= 0 || TryConvertBurn(enemy, damagePerSecond, duration))
            return;
        float potency = damagePerSecond * EnemyAuraBurnPotencyMultiplier(enemy) * (1f
            + _upgradeLevels.GetValueOrDefault("realm_echo_red_anvil_threshold_banked_embers") * 0.08f
            + _upgradeLevels.GetValueOrDefault("realm_echo_fomorian_shore_ashen_conversion") * 0.03f
            + TalentRank("ceardai_forge_bellows") * 0.04f);
        double scaled = duration * (1.0 + TalentRank("ceardai_forge_bellows") * 0.05) * BossVowStatusDurationMultiplier();
        bool burning = enemy.BurnSeconds > 0;
        if (!burning || potency >= enemy.BurnDps)
        {
            enemy.BurnDps = potency;
            enemy.BurnSource = string.IsNullOrEmpty(source) ? "Burn" : source;
        }
        enemy.BurnSeconds = Math.Max(enemy.BurnSeconds, scaled);
        if (!burning)
        {
            PlaySfx("status.burn", 0.94f + _random.NextSingle() * 0.08f, 0.24);
        }
        TryEchoOghamStatus(enemy, DamageNumberKind.Burn, potency, scaled);
    }

    /// <summary>
    /// Bleeds stack: each application adds its damage to the pool and keeps the longer timer. A
    /// pool whose timer ran out starts again from zero.
    /// </summary>
    private void ApplyBleed(EnemyState enemy, float damage, double duration, string source = "Bleed")
    {
        if (damage <= 0f || duration <= 0 || TryConvertBleed(enemy, damage, duration))
            return;
        bool bleeding = enemy.BleedSeconds > 0 && enemy.BleedDamageRemaining > 0f;
        float pool = damage * PassiveBleedPotencyMultiplier() * EnemyAuraBleedPotencyMultiplier(enemy);
        enemy.BleedDamageRemaining = (bleeding ? enemy.BleedDamageRemaining : 0f) + pool;
        enemy.BleedSeconds = Math.Max(enemy.BleedSeconds, duration * BossVowStatusDurationMultiplier());
        enemy.BleedSource = string.IsNullOrEmpty(source) ? "Bleed" : source;
        if (!bleeding)
        {
            PlaySfx("status.bleed", 0.94f + _random.NextSingle() * 0.08f, 0.24);
        }
    }

    private void ApplyMist(EnemyState enemy, double duration)
    {
        if (duration <= 0 || TryConvertMist(enemy, duration))
            return;
        ApplyMistDirect(enemy, duration);
    }

    /// <summary>
    /// A mist field's contact pulse: the field decides whether secondary effects and the cue may
    /// fire, for the conversion as for the mist itself.
    /// </summary>
    private void ApplyMistContact(EnemyState enemy, double duration, bool allowSecondaryEffects, bool playCue)
    {
        if (duration <= 0 || TryConvertMist(enemy, duration, allowSecondaryEffects, playCue))
            return;
        ApplyMistDirect(enemy, duration, allowSecondaryEffects, playCue);
    }

    /// <summary>
    /// Fracture lasts longer with the Briar Snare realm echo and the vow status boon.
    /// </summary>
    private void ApplyFracture(EnemyState enemy, double duration)
    {
        if (duration <= 0)
            return;
        double scaled = duration * (1.0 + _upgradeLevels.GetValueOrDefault("realm_echo_blackthorn_grove_briar_snare") * 0.08) * BossVowStatusDurationMultiplier();
        enemy.FractureSeconds = Math.Max(enemy.FractureSeconds, scaled);
    }

    /// <summary>
    /// Expose lasts longer with the Oath-Reveal branch and the vow status boon.
    /// </summary>
    private void ApplyExposed(EnemyState enemy, double duration)
    {
        if (duration <= 0)
            return;
        double scaled = duration * (1.0 + TalentRank("solais_oath_reveal_branch") * 0.05) * BossVowStatusDurationMultiplier();
        enemy.ExposedSeconds = Math.Max(enemy.ExposedSeconds, scaled);
    }

    /// <summary>
    /// Exposes up to targetCap living enemies inside the area-scaled radius, nearest first.
    /// </summary>
    private void ApplyExposedNear(Vector2 origin, float radius, double duration, int targetCap)
    {
        if (targetCap <= 0)
            return;
        float radiusSquared = RadiusSquared(AreaRadius(radius));
        var targets = new System.Collections.Generic.List<EnemyState>();
        foreach (var enemy in _enemies)
        {
            if (enemy.Hp > 0f && enemy.Position.DistanceSquaredTo(origin) <= radiusSquared)
                targets.Add(enemy);
        }
        targets.Sort((left, right) => left.Position.DistanceSquaredTo(origin).CompareTo(right.Position.DistanceSquaredTo(origin)));
        for (int i = 0; i < targets.Count && i < targetCap; i++)
            ApplyExposed(targets[i], duration);
    }

    /// <summary>
    /// Shows the slow marker, unless White Road Vanishes turns the slow into mist.
    /// </summary>
    private void ApplySlowIndicator(EnemyState enemy, double duration)
    {
        if (duration <= 0 || TryConvertSlow(enemy, duration))
            return;
        enemy.SlowIndicatorSeconds = Math.Max(enemy.SlowIndicatorSeconds, duration * BossVowStatusDurationMultiplier());
    }

    /// <summary>
    /// Pushes every living enemy inside the area-scaled radius away from the origin, through the
    /// same knockback-resistance rules as ground-field shatters. Boss objectives stay put.
    /// </summary>
    private void KnockEnemiesBack(Vector2 origin, float radius, float force)
    {
        if (force <= 0f)
            return;
        float radiusSquared = RadiusSquared(AreaRadius(radius));
        for (int i = 0; i < _enemies.Count; i++)
        {
            var enemy = _enemies[i];
            if (enemy.Hp <= 0f || enemy.IsBossObjective || enemy.Position.DistanceSquaredTo(origin) > radiusSquared)
                continue;
            KnockGroundInteractionEnemy(enemy, origin, force);
            enemy.Position = ClampToCurrentArena(enemy.Position, 95f, 95f, 90f);
        }
    }

    /// <summary>
    /// Damage produced by a status, an echo or a burst: it never crits and skips the passive axis
    /// scaling, which its callers already applied through the potency multipliers.
    /// </summary>
    private void DealStatusGeneratedDamage(EnemyState enemy, float damage, string source)
    {
        DealDamage(enemy, damage, source, allowCritical: false, showDamageNumber: true, applyAxisScaling: false);
    }

    /// <summary>
    /// The clan's signature rider on a landed hit: Siocain frost chills, Ceardai fire sets a burn
    /// on an enemy not already burning, and Darach spirit hits on controlled enemies repair the
    /// fort.
    /// </summary>
    private void ApplyClanDamageTypeRider(EnemyState enemy, FortDamageType type, float actual)
    {
        if (actual <= 0f || enemy.Hp <= 0f)
            return;
        switch (_clan.Id)
        {
            case "clan.siocain" when type == FortDamageType.Frost:
                ApplyChillDirect(enemy, 0.5, false, false, false);
                break;
            case "clan.ceardai" when type == FortDamageType.Fire && enemy.BurnSeconds <= 0:
                ApplyBurn(enemy, Math.Max(2f, actual * 0.06f), 1.6, FortDefenseDamageSources.Burn);
                break;
            case "clan.darach" when type == FortDamageType.Spirit && (HasChillStatus(enemy) || HasMistStatus(enemy) || enemy.SlowIndicatorSeconds > 0 || enemy.RootbindFieldSlowSeconds > 0):
                RepairFort(Math.Min(3f, actual * 0.01f));
                break;
        }
    }

    /// <summary>
    /// Melee oaths that ride every melee hit: Red Branch Rite bleeds and Stonebreaker Geis
    /// fractures, both scaled by the hit's status scale.
    /// </summary>
    private void ApplyMeleeStatusOaths(EnemyState enemy, float sourceDamage, float statusScale)
    {
        if (enemy.Hp <= 0f || sourceDamage <= 0f || statusScale <= 0f)
            return;
        int redBranch = _majorUpgradeLevels["red_branch_rite"];
        if (redBranch > 0)
        {
            ApplyBleed(enemy, sourceDamage * (0.10f + redBranch * 0.04f) * statusScale, 2.8 + redBranch * 0.3, FortDefenseDamageSources.RedBranchRite);
        }
        int stonebreaker = _majorUpgradeLevels["stonebreaker_geis"];
        if (stonebreaker > 0)
        {
            ApplyFracture(enemy, (0.5 + stonebreaker * 0.15) * statusScale);
        }
    }
}
