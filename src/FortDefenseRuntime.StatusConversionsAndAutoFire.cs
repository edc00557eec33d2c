/*
 * Turns incoming status effects into other effects when conversion upgrades are owned, fires area
 * effects when a status-bearing enemy dies, and drives the champion's and watchtower's timed
 * automatic shots. Each TryConvert method checks upgrade levels and returns true when it took over
 * the status, or false to leave it untouched. Death effects run in a fixed order, and several can
 * fire for one kill. Three of them share a per-frame budget through TryReservePathDeathEcho.
 * Shattered Mercy keeps chain depth and echo count in fields, so calls nested inside its own frost
 * shatter are handled differently from the outer call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using GdVector2 = Godot.Vector2;
using GdColor = Godot.Color;
using GdButton = Godot.Button;
using GdAudioStream = Godot.AudioStream;
using GdAudioStreamMP3 = Godot.AudioStreamMP3;
using GdAudioStreamOggVorbis = Godot.AudioStreamOggVorbis;
using GdAudioStreamPlayer = Godot.AudioStreamPlayer;
using GdFileAccess = Godot.FileAccess;
using GdTimer = Godot.Timer;
using GdRect2 = Godot.Rect2;
using GdStringName = Godot.StringName;
using GdFont = Godot.Font;
namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Cold Forge is checked first, so it wins when Drowned Ember is also owned. Example chill:
    /// duration 4 and dps 50 give 4 × 1.24 + min(2.2, 1.4) = 6.36 seconds.
    /// </summary>
    private bool TryConvertBurn(EnemyState enemy, float dps, double duration)
    {
        if (_majorUpgradeLevels["conversion_cold_forge"] > 0)
        {
            MarkBurnLineage(enemy, duration);
            double chillDuration = duration * 1.24 + Math.Min(2.2, dps * 0.028);
            ApplyChill(enemy, chillDuration);
            // The freeze roll only happens for non-bosses whose chill, after this application,
            // exceeds 2.2 seconds. At level 2 the chance is 10 + 8 = 18 in 100.
            if (!enemy.IsBoss && enemy.ChillSeconds > 2.2 && _random.Next(100) < 10 + _majorUpgradeLevels["conversion_cold_forge"] * 4)
            {
                ApplyFreezeDirect(enemy, 0.36);
            }

            SignalStatusConversion(enemy, "conversion.cold_forge", "vfx.frost_nova", 118f);
            return true;
        }

        if (_majorUpgradeLevels["conversion_drowned_ember"] > 0)
        {
            MarkBurnLineage(enemy, duration);
            ApplyMist(enemy, duration * 1.34 + Math.Min(1.8, dps * 0.018));
            // The two true flags match the allowSecondaryEffects and playCue values that
            // TryConvertMist forwards to ApplyChillDirect.
            ApplyChillDirect(enemy, duration * 0.28, true, true);
            SignalStatusConversion(enemy, "conversion.drowned_ember", "vfx.sidhe_mist_field", 132f);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Red Snow takes precedence over Blood to Stone. Example: duration 3 and damage 60 give a
    /// chill of 3.45 + min(1.8, 1.08) = 4.53 seconds.
    /// </summary>
    private bool TryConvertBleed(EnemyState enemy, float damage, double duration)
    {
        if (_majorUpgradeLevels["conversion_red_snow"] > 0)
        {
            MarkBleedLineage(enemy, duration);
            ApplyChill(enemy, duration * 1.15 + Math.Min(1.8, damage * 0.018));
            SignalStatusConversion(enemy, "conversion.red_snow", "vfx.mist_chill_patch", 112f);
            return true;
        }

        if (_majorUpgradeLevels["conversion_blood_to_stone"] > 0)
        {
            MarkBleedLineage(enemy, duration);
            ApplyFracture(enemy, duration * 0.9 + Math.Min(1.8, damage * 0.014));
            SignalStatusConversion(enemy, "conversion.blood_to_stone", "vfx.shattering_stones", 112f);
            return true;
        }

        return false;
    }

    private bool TryConvertChill(EnemyState enemy, double duration)
    {
        if (_majorUpgradeLevels["conversion_brigid_thaw"] <= 0)
        {
            return false;
        }

        // The burn strength grows with chill duration and upgrade level. Duration 2 at level 1
        // gives (7 + 8.4) × 1.1 = 16.94, and the burn lasts max(1, 1.64) = 1.64 seconds. The
        // one-second floor stops very short chills from producing even shorter burns.
        var burst = (7f + (float)duration * 4.2f) * (1f + _majorUpgradeLevels["conversion_brigid_thaw"] * 0.1f);
        MarkChillLineage(enemy, duration);
        ApplyBurn(enemy, burst, Math.Max(1d, duration * 0.82), "Brigid's Thaw");
        SignalStatusConversion(enemy, "conversion.brigid_thaw", "vfx.forge_burst", 118f);
        return true;
    }

    private bool TryConvertSlow(EnemyState enemy, double duration)
    {
        if (_majorUpgradeLevels["conversion_white_road_vanishes"] <= 0)
        {
            return false;
        }

        MarkSlowLineage(enemy, duration);
        ApplyMist(enemy, duration * 1.35);
        SignalStatusConversion(enemy, "conversion.white_road_vanishes", "vfx.sidhe_mist_field", 126f);
        return true;
    }

    /// <summary>
    /// The flags let a caller suppress the freeze follow-up, the cue inside ApplyChillDirect, and
    /// the conversion VFX/SFX. The method still reports the mist as converted.
    /// </summary>
    private bool TryConvertMist(EnemyState enemy, double duration, bool allowSecondaryEffects = true, bool playCue = true)
    {
        if (_majorUpgradeLevels["conversion_black_ice_covenant"] <= 0)
        {
            return false;
        }

        MarkMistLineage(enemy, duration);
        // This is sampled before the new chill is applied, so only a chill already over 1.4
        // seconds can trigger the freeze.
        var chilledHot = HasChillStatus(enemy) && enemy.ChillSeconds > 1.4;
        ApplyChillDirect(enemy, duration * 1.32, allowSecondaryEffects, playCue);
        if (allowSecondaryEffects && chilledHot && !enemy.IsBoss)
        {
            // At level 1 the freeze lasts 0.42 + 0.08 = 0.5 seconds.
            ApplyFreezeDirect(enemy, 0.42 + _majorUpgradeLevels["conversion_black_ice_covenant"] * 0.08);
        }

        if (playCue)
        {
            SignalStatusConversion(enemy, "conversion.black_ice_covenant", "vfx.black_ice_patch", 124f);
        }
        return true;
    }

    /// <summary>
    /// ApplyFrostShatter can re-enter this method for other enemies. A depth above zero marks such
    /// nested calls as echoes. The outer call allows one echo. When the enemy is on cooldown or the
    /// echoes are used up, only a half-strength fracture is applied and no shatter happens.
    /// </summary>
    private bool TryConvertFreeze(EnemyState enemy, double duration)
    {
        if (_majorUpgradeLevels["conversion_shattered_mercy"] <= 0)
        {
            return false;
        }

        MarkFreezeLineage(enemy, duration);
        // Example: a 0.5-second freeze gives a fracture of 1.2 + 0.8 = 2.0 seconds, or 1.0 in the
        // reduced branch.
        var fracture = 1.2 + duration * 1.6;
        var echoChainEnded = _shatteredMercyChainDepth > 0;
        if (enemy.ShatteredMercyCooldownSeconds > 0 || (echoChainEnded && _shatteredMercyEchoesRemaining <= 0))
        {
            // The cooldown is restarted even in the reduced branch. Returning true still counts
            // the freeze as converted.
            enemy.ShatteredMercyCooldownSeconds = ShatteredMercyCooldownSeconds;
            ApplyFracture(enemy, fracture * 0.5);
            return true;
        }

        if (echoChainEnded)
        {
            // A nested call spends an echo before the snapshot is taken, so its own finally block
            // leaves the spent count in place.
            _shatteredMercyEchoesRemaining -= 1;
        }
        // The outer call snapshots the counter so it can restore it once its whole shatter tree
        // has finished.
        var priorEchoes = _shatteredMercyEchoesRemaining;
        if (!echoChainEnded)
        {
            _shatteredMercyEchoesRemaining = 1;
        }
        enemy.ShatteredMercyCooldownSeconds = ShatteredMercyCooldownSeconds;
        ApplyFracture(enemy, fracture * (echoChainEnded ? ShatteredMercyEchoFractureMultiplier : 1));
        _shatteredMercyChainDepth += 1;
        try
        {
            // A 0.5-second freeze gives a radius of 131. Damage is at least 18 or 2.4% of max HP,
            // so 24 for a 1000-HP enemy. Only the outermost shatter passes true as the last
            // argument.
            ApplyFrostShatter(
                enemy.Position,
                115.0f + (float)duration * 32f,
                Math.Max(18f, enemy.MaxHp * 0.024f),
                FortDefenseDamageSources.ShatteredMercy,
                echoChainEnded ? ShatteredMercyEchoDamageMultiplier : 1f,
                !echoChainEnded);
            SignalStatusConversion(enemy, "conversion.shattered_mercy", "vfx.frost_shatter", 136f);
        }
        finally
        {
            // The finally block restores depth and echo count even if the shatter throws, so later
            // freezes are not treated as echoes.
            _shatteredMercyChainDepth -= 1;
            if (!echoChainEnded)
            {
                _shatteredMercyEchoesRemaining = priorEchoes;
            }
        }
        return true;
    }

    /// <summary>
    /// Gives every conversion the same short visual at the enemy and the keyed sound, with fixed
    /// timing arguments.
    /// </summary>
    private void SignalStatusConversion(EnemyState enemy, string sfxKey, string vfxKey, float radius)
    {
        AddVfx(vfxKey, enemy.Position, radius, 0.34);
        PlaySfx(sfxKey, 1f, 0.32);
    }

    /// <summary>
    /// The checks are independent, so one death can trigger several effects. Only the first three
    /// use the per-frame echo budget.
    /// </summary>
    private void HandleStatusDeathEffects(EnemyState defeated)
    {
        if (_majorUpgradeLevels["hundred_blows_oath"] > 0 && defeated.LastDamageCategory == FortDamageCategory.Melee && TryReservePathDeathEcho())
        {
            var radius = AreaRadius(150 + Math.Min(70, MeleePathInvestment() * 3));
            var echo = 22f + _wave * 0.65f + MeleePathInvestment() * 5;
            // Only the 10 nearest enemies in range are hit, and each takes the full echo. Example:
            // wave 10 with a melee investment of 2 gives 22 + 6.5 + 10 = 38.5.
            foreach (var enemy in _enemies.Where(e => e != defeated && e.Position.DistanceTo(defeated.Position) <= radius).OrderBy(e => e.Position.DistanceTo(defeated.Position)).Take(10))
            {
                DealStatusGeneratedDamage(enemy, echo, FortDefenseDamageSources.HundredBlowsEcho);
            }
            AddVfx("vfx.critical_melee", defeated.Position, radius, 0.42);
        }

        if (_majorUpgradeLevels["wound_keeps_count"] > 0 && HasBleedStatus(defeated) && TryReservePathDeathEcho())
        {
            var radius = AreaRadius(165 + Math.Min(75, BleedPathInvestment() * 4));
            var targets = _enemies.Where(e => e != defeated && e.Position.DistanceTo(defeated.Position) <= radius).OrderBy(e => e.Position.DistanceTo(defeated.Position)).Take(12).ToList();
            // The total is at least 60% of the bleed damage the dead enemy had left, and it is
            // split among targets. With 60 total and 3 targets, each gets a 20-damage bleed
            // lasting 4.2 seconds.
            var total = Math.Max(32f + _wave * 0.75f + BleedPathInvestment() * 7, defeated.BleedDamageRemaining * 0.6f);
            // The zero guard avoids dividing by zero when nobody is in range.
            var each = targets.Count == 0 ? 0f : total / targets.Count;
            foreach (var target in targets)
            {
                ApplyBleed(target, each, 4.2, FortDefenseDamageSources.WoundKeepsCount);
            }
            AddVfx("vfx.blood_splash", defeated.Position, radius, 0.52);
        }

        if (_majorUpgradeLevels["fifth_breath_remembers"] > 0 && defeated.LastDamageType == FortDamageType.Spirit && TryReservePathDeathEcho())
        {
            var radius = AreaRadius(180 + Math.Min(80, SpiritPathInvestment() * 4));
            var targets = _enemies.Where(e => e != defeated && e.Position.DistanceTo(defeated.Position) <= radius).OrderBy(e => e.Position.DistanceTo(defeated.Position)).Take(12).ToList();
            // Unlike Hundred Blows, this fixed total is shared by up to 12 targets rather than
            // dealt to each one.
            var total = 120f + _wave * 3f + SpiritPathInvestment() * 24;
            var each = targets.Count == 0 ? 0f : total / targets.Count;
            foreach (var target in targets)
            {
                DealStatusGeneratedDamage(target, each, FortDefenseDamageSources.FifthBreathEcho);
            }
            AddVfx("vfx.oath_echo", defeated.Position, radius, 0.55);
        }

        if (_majorUpgradeLevels["blood_burst"] > 0 && HasBleedStatus(defeated))
        {
            var radius = AreaRadius(130 + _majorUpgradeLevels["blood_burst"] * 30);
            // Every enemy in range takes the full amount; it is not split. At level 2, a 500-HP
            // victim gives 4%, so 20 damage each.
            var total = defeated.MaxHp * BloodBurstHealthPercent();
            // The targets are collected into a list before any damage is dealt, so the loop runs
            // over a fixed set.
            foreach (var enemy in _enemies.Where(e => e != defeated && e.Position.DistanceTo(defeated.Position) <= radius).ToList())
            {
                DealStatusGeneratedDamage(enemy, total, FortDefenseDamageSources.BloodOathBurst);
            }
            AddVfx("vfx.blood_splash", defeated.Position, radius, 0.65);
        }

        if (_majorUpgradeLevels["wildfire_oath"] > 0 && HasBurnStatus(defeated))
        {
            var radius = AreaRadius(145 + _majorUpgradeLevels["wildfire_oath"] * 35);
            var targets = _enemies.Where(e => e != defeated && e.Position.DistanceTo(defeated.Position) <= radius).ToList();
            // At wave 10 and level 1, the floor is 10 + 5.5 + 8 = 23.5. A burn of 50 dps gives 50
            // × 0.65 = 32.5, so 32.5 is split among the targets.
            var total = Math.Max(10f + _wave * 0.55f + _majorUpgradeLevels["wildfire_oath"] * 8, defeated.BurnDps * (0.55f + _majorUpgradeLevels["wildfire_oath"] * 0.1f));
            var each = targets.Count == 0 ? 0f : total / targets.Count;
            foreach (var enemy in targets)
            {
                ApplyBurn(enemy, each, 3.4 + _majorUpgradeLevels["wildfire_oath"] * 0.45, "Burn");
            }
            AddVfx("vfx.fire_splash", defeated.Position, radius, 0.65);
        }

        // Either upgrade enables the frost nova. Each one adds to the radius, and only Black Ice
        // Moat adds the freeze.
        if (_majorUpgradeLevels["white_breath"] > 0 || _upgradeLevels["black_ice_moat"] > 0)
        {
            if (HasChillStatus(defeated))
            {
                var radius = AreaRadius(120 + _majorUpgradeLevels["white_breath"] * 26 + _upgradeLevels["black_ice_moat"] * 18);
                foreach (var enemy in _enemies.Where(e => e != defeated && e.Position.DistanceTo(defeated.Position) <= radius))
                {
                    ApplyChill(enemy, 1.6 + _majorUpgradeLevels["white_breath"] * 0.28);
                    if (_upgradeLevels["black_ice_moat"] > 0)
                    {
                        ApplyFreeze(enemy, 0.35 + _upgradeLevels["black_ice_moat"] * 0.08);
                    }
                }
                AddVfx("vfx.frost_nova", defeated.Position, radius, 0.65);
            }
        }
    }

    /// <summary>
    /// Allows at most MaxPathDeathEchoesPerFrame reservations per frame count, and counts each
    /// successful one.
    /// </summary>
    private bool TryReservePathDeathEcho()
    {
        if (_pathDeathEchoesThisFrame >= MaxPathDeathEchoesPerFrame)
        {
            return false;
        }
        _pathDeathEchoesThisFrame += 1;
        return true;
    }

    /// <summary>
    /// Gives 2% of max HP per Blood Burst level; negative levels are clamped to zero.
    /// </summary>
    private float BloodBurstHealthPercent()
    {
        return Math.Max(0, _majorUpgradeLevels["blood_burst"]) * 0.02f;
    }

    private void ChainArrowDamage(EnemyState source, float damage, ProjectileKind kind)
    {
        // Spears always jump once. Other kinds jump 1 + the Chain Arrows level, capped at 7.
        var jumps = Math.Min(7, kind == ProjectileKind.Spear ? 1 : 1 + _majorUpgradeLevels["chain_arrows"]);
        // Targets are the nearest living enemies to the source, with no range limit, and each
        // takes the full damage.
        foreach (var enemy in _enemies.Where((enemy) => enemy != source && enemy.Hp > 0).OrderBy((enemy) => enemy.Position.DistanceTo(source.Position)).Take(jumps))
        {
            DealDamage(enemy, damage, kind == ProjectileKind.Spear ? "Oath Spears" : "Chain Arrows",
                false, FortDamageType.Auto, true, true, FortDamageCategory.Auto, true);
            AddProjectileTrail(source.Position, enemy.Position, damage, kind);
            AddVfx("vfx.chain_arrow", enemy.Position, 105f, 0.45);
        }
    }

    private void SplitArrow(ProjectileState projectile, EnemyState target, float splitDamage)
    {
        // A stationary projectile falls back to the aim direction, avoiding normalising a zero
        // vector.
        var baseDirection = projectile.Velocity.LengthSquared() <= 0f ? _aimDirection : projectile.Velocity.Normalized();
        // side takes only -1 and +1, so two splits fly off at ±0.42 radians from the base
        // direction.
        for (var side = -1; side <= 1; side += 2)
        {
            var direction = baseDirection.Rotated(side * 0.42f);
            // In fast-forward the split's hit is resolved at once instead of being queued as a
            // live projectile.
            if (_simulationFastForward)
            {
                var split = new ProjectileState(
                    target.Position + direction * 18f,
                    direction * 650f,
                    splitDamage,
                    0.55,
                    ProjectileKind.ChampionArrow,
                    projectile.SplitGeneration + 1,
                    target,
                    FortDefenseDamageSources.SplitArrows.DisplayName,
                    "",
                    FortDamageCategory.Auto,
                    FortDefenseDamageSources.SplitArrows.DamageType);
                SimulateProjectileHit(split);
            }
            else
            {
                _projectiles.Add(new ProjectileState(
                    target.Position + direction * 18f,
                    direction * 650f,
                    splitDamage,
                    0.55,
                    ProjectileKind.ChampionArrow,
                    projectile.SplitGeneration + 1,
                    target,
                    FortDefenseDamageSources.SplitArrows.DisplayName,
                    "",
                    FortDamageCategory.Auto,
                    FortDefenseDamageSources.SplitArrows.DamageType));
            }
        }
    }

    /// <summary>
    /// The timer is reset whenever it runs out, even if no target is found, so the next try waits a
    /// full cooldown.
    /// </summary>
    private void UpdateAutoFire(double delta)
    {
        _shotTimer -= delta;
        if (_shotTimer > 0)
        {
            return;
        }
        // Example: cooldown 1.0, multiplier 0.8 and watchtower level 2 give 0.8 − 0.06 = 0.74
        // seconds, with a floor of 0.1.
        _shotTimer = Math.Max(0.1, _clan.Champion.AttackCooldown * AttackCooldownMultiplier() - _upgradeLevels["watchtower"] * 0.03);
        var target = NearestEnemyInRange(_playerPosition, ChampionAttackRange());
        if (target == null)
        {
            return;
        }

        // The aim direction is stored here; SplitArrow also uses it as its fallback direction.
        _aimDirection = (target.Position - _playerPosition).Normalized();
        PerformBasicAttack(false, target, false);
    }

    private void UpdateWatchtower(double delta)
    {
        if ((_upgradeLevels["watchtower"] <= 0 && _upgradeLevels["archer_post"] <= 0) || _enemies.Count == 0)
        {
            return;
        }

        _towerTimer -= delta;
        if (_towerTimer > 0)
        {
            return;
        }

        // Example: archer_post 2 with no other bonuses gives (0.62 − 0.09) × the cadence
        // multiplier, floored at 0.14 seconds.
        _towerTimer = Math.Max(0.14,
            (0.62
             - _upgradeLevels["archer_post"] * 0.045
             - _majorUpgradeLevels["archer_barrage"] * 0.035
             - TalentRank("ceardai_tempered_posts") * 0.012
             - TalentRank("ceardai_siege_rivets") * 0.018
             - TalentRank("ceardai_forge_of_names") * 0.024)
            * PassiveCadenceMultiplier());
        // Each volley fires one projectile per target, 1 + post + barrage of them, capped at 8.
        var shots = Math.Min(8,
            1 + _upgradeLevels["archer_post"] + _majorUpgradeLevels["archer_barrage"]);
        // Targets are ordered boss objectives first, then enemies near a standing wall when Murder
        // Holes is owned, then by distance to the fort.
        foreach (var enemy in _enemies.Where((enemy) => enemy.Hp > 0).OrderBy((enemy) => enemy.IsBossObjective ? 0 : 1)
                     .ThenBy((enemy) => _upgradeLevels["murder_holes"] > 0 && IsEnemyNearWall(enemy) ? 0 : 1)
                     .ThenBy((enemy) => enemy.Position.DistanceTo(FortPosition))
                     .Take(shots))
        {
            var damage = (18
                          + _upgradeLevels["watchtower"] * 11
                          + _upgradeLevels["archer_post"] * 9
                          + _majorUpgradeLevels["archer_barrage"] * 12
                          + TalentRank("ceardai_tempered_posts") * 4
                          + TalentRank("ceardai_siege_rivets") * 7
                          + TalentRank("ceardai_red_anvil_word") * 8
                          + TalentRank("ceardai_forge_of_names") * 16)
                         * PassiveDamageMultiplier() * ProjectileDamageMultiplier(ProjectileKind.Visual);
            var origin = FortPosition + new GdVector2(0, -56);
            var direction = (enemy.Position - origin).Normalized();
            var speed = 720f * PassiveProjectileSpeedMultiplier();
            // Lifetime is travel time plus 0.35 seconds of slack. 360 units at a speed of 720
            // gives 0.85 seconds.
            var duration = Math.Max(0.2, origin.DistanceTo(enemy.Position) / speed + 0.35);
            _projectiles.Add(new ProjectileState(origin, direction * speed, damage, duration, ProjectileKind.Visual, 0, null,
                "Watchtower", "", FortDamageCategory.Auto, FortDamageType.Auto));
        }
        CullDefeatedEnemies();
    }

    /// <summary>
    /// Counts as near when within 130 units of any wall segment that still has HP.
    /// </summary>
    private bool IsEnemyNearWall(EnemyState enemy)
    {
        return _wallSegments.Any((segment) => segment.Hp > 0
                                              && segment.Position.DistanceTo(enemy.Position) <= 130f);
    }
}
