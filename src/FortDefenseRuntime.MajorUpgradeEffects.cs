/*
 * Runs the periodic passive effects that upgrades grant the fort: weather cycles, ogham and forge
 * pulses, the ancestor shrine, morale feasts and major-upgrade auras, plus formulas for troop
 * counts and the drunken warrior. Most effects follow one pattern. They return early while their
 * upgrade level is zero, subtract the frame delta from their own timer field, and act only once
 * that timer reaches zero. They then reset it from a formula clamped to a minimum interval. Levels
 * are read by string key from the upgrade level dictionaries, and damage goes through DealDamage,
 * DamageEnemiesNear and the status helpers shared across this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Either weather_rites or the named_storm major upgrade turns the cycle on. Each of the five
    /// weather kinds then gets its own level from the strongest of its sources, and every kind with
    /// a level above zero fires in the same tick.
    /// </summary>
    private void UpdateWeatherRites(double delta)
    {
        int mythic = _majorUpgradeLevels["named_storm"];
        if (_upgradeLevels["weather_rites"] <= 0 && mythic <= 0)
        {
            return;
        }

        // The timer drains only while one of the two enabling upgrades is owned, so it stays
        // frozen until then.
        _weatherTimer -= delta;
        if (_weatherTimer > 0.0)
        {
            return;
        }

        // Example: weather_rites 2 and nothing else gives storm 0, fog 2, frost 1, rain 2, wind 0.
        // Weather rites alone therefore never produces thunder or wind.
        int weather = _upgradeLevels["weather_rites"];
        int storm = Math.Max(_upgradeLevels["thunderstorm"], mythic);
        int fog = Math.Max(Math.Max(_upgradeLevels["heavy_fog"], mythic), weather);
        // Frost only gets a flat 1 from weather rites, while fog and rain take the full weather
        // level.
        int frost = Math.Max(Math.Max(_upgradeLevels["winter_frost"], mythic), weather > 0 ? 1 : 0);
        int rain = Math.Max(Math.Max(_upgradeLevels["driving_rain"], mythic > 0 ? 1 : 0), weather);
        int windLevel = Math.Max(_upgradeLevels["strong_winds"], mythic > 0 ? 1 : 0);
        // Example: named_storm 1 and nothing else gives storm 1, rain 1, wind 1, so the interval
        // is 5.2 - 0.45 - 0.18 - 0.16 - 0.22 = 4.19 seconds. The 0.85 floor bounds how fast
        // stacked levels can make it.
        _weatherTimer = Math.Max(0.85, 5.2 - storm * 0.45 - rain * 0.18 - windLevel * 0.16 - mythic * 0.22);

        if (rain > 0)
        {
            // Rain 2 with no mythic hits radius 860 for a base of 8 + 14 = 22 damage before
            // potency. With the mythic, the damage source name switches to the storm title.
            DamageEnemiesNear(FortPosition, 700 + rain * 80, (8 + rain * 7 + mythic * 8) * PassiveSpellPotencyMultiplier(), mythic > 0 ? "The Storm Has a Name" : "Driving Rain", FortDamageType.Auto, true, FortDamageCategory.Auto);
            // The slow loop queries enemies again after the damage, so enemies the rain just
            // killed are skipped. It takes the first 48 in list order, not the nearest.
            foreach (EnemyState enemy in _enemies.Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(FortPosition) < AreaRadius(700 + rain * 80)).Take(48))
            {
                ApplySlowIndicator(enemy, 0.65 + rain * 0.08);
            }

            PlaySfx("weather.rain", 0.92f + _random.NextSingle() * 0.08f, 2.8);
            AddVfx("vfx.tide_wave", FortPosition, 640 + rain * 70, 0.72);
        }

        if (storm > 0)
        {
            // Lightning prefers the toughest enemies: highest Hp first, with ties broken by
            // distance to the fort. It strikes 2 + 2 × storm targets, so storm 1 gives four
            // strikes of 75 + 34 = 109 base damage.
            foreach (EnemyState enemy in _enemies
                         .Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(FortPosition) < AreaRadius(980))
                         .OrderByDescending(enemy => enemy.Hp)
                         .ThenBy(enemy => enemy.Position.DistanceTo(FortPosition))
                         .Take(2 + storm * 2))
            {
                DealDamage(enemy, (75 + storm * 34 + mythic * 18) * PassiveSpellPotencyMultiplier(), mythic > 0 ? "The Storm Has a Name" : "Thunderstorm", false, FortDamageType.Auto, true, true, FortDamageCategory.Auto, true);
                AddVfx("vfx.lightning_strike", enemy.Position, 180f, 0.45);
                // Thunder plays once per strike, so the number of sounds grows with the target
                // count.
                PlaySfx("weather.thunder", 0.86f + _random.NextSingle() * 0.12f, 0.45);
            }
        }

        if (fog > 0)
        {
            // Fog takes the first 56 living enemies within range in list order. Each gets mist and
            // a slow.
            foreach (EnemyState enemy in _enemies.Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(FortPosition) < AreaRadius(980)).Take(56))
            {
                ApplyMist(enemy, 1.55 + fog * 0.36);
                ApplySlowIndicator(enemy, 0.55 + fog * 0.08);
            }

            PlaySfx("weather.fog", 0.9f + _random.NextSingle() * 0.08f, 3.2);
            AddVfx("vfx.sidhe_mist_field", FortPosition, 620 + fog * 80, 0.88);
        }

        // Fog runs before frost in the same tick, so enemies that fog has just misted can pass the
        // mist check in the freeze roll below.
        if (frost > 0)
        {
            // Math.Min(96, 54) evaluates to 54, so at most 54 enemies are chilled per tick.
            foreach (EnemyState enemy in _enemies.Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(FortPosition) < AreaRadius(980)).Take(Math.Min(96, 54)))
            {
                ApplyChill(enemy, 1.35 + frost * 0.34);
                // Bosses and enemies without mist are never frozen. The roll succeeds when the
                // drawn value is below 5 + frost * 3, so at frost 1 eight outcomes out of 100
                // freeze.
                if (!enemy.IsBoss && HasMistStatus(enemy) && _random.Next(100) < 5 + frost * 3)
                {
                    // The freeze lasts 0.28 + 0.05 × frost seconds, for example 0.38 at frost 2.
                    ApplyFreeze(enemy, 0.28 + frost * 0.05);
                }
            }

            PlaySfx("weather.frost", 0.92f + _random.NextSingle() * 0.08f, 3.0);
            AddVfx("vfx.frost_nova", FortPosition, 560 + frost * 70, 0.76);
        }

        if (windLevel > 0)
        {
            KnockEnemiesBack(FortPosition, 620 + windLevel * 60, 14 + windLevel * 6);
            PlaySfx("weather.wind", 0.92f + _random.NextSingle() * 0.1f, 2.7);
            // The wind visual is placed at a random offset of up to 140 units sideways and 110
            // units vertically from the fort.
            AddVfx("vfx.chain_arrow", FortPosition + new Vector2(_random.NextSingle() * 280f - 140f, _random.NextSingle() * 220f - 110f), 420 + windLevel * 50, 0.52);
        }
    }

    /// <summary>
    /// The ogham pulse centres a burst on the enemy nearest the fort. Which ogham upgrades are
    /// owned decides what each hit adds: a slow, a burn, a chill, or fort repair.
    /// </summary>
    private void UpdateSacredOghamPulse(double delta)
    {
        if (_upgradeLevels["sacred_ogham"] <= 0)
        {
            return;
        }

        _oghamPulseTimer -= delta;
        if (_oghamPulseTimer > 0.0)
        {
            return;
        }

        // This total of seven ogham upgrade levels plus endless_ogham drives both the cadence and
        // the target count.
        int ogham = _upgradeLevels["sacred_ogham"] + _upgradeLevels["binding_ogham"] + _upgradeLevels["fire_ogham"] + _upgradeLevels["truth_ogham"] + _upgradeLevels["death_ogham"] + _upgradeLevels["living_ogham"] + _upgradeLevels["ogham_hoarfrost"] + _majorUpgradeLevels["endless_ogham"];
        // Example: an ogham total of 5 gives 2.9 - 0.8 = 2.1 seconds before the cadence
        // multiplier. The 0.95 floor is applied before that multiplier, so the final interval can
        // fall below 0.95 when the multiplier is under 1.
        _oghamPulseTimer = Math.Max(0.95, 2.9 - ogham * 0.16) * PassiveCadenceMultiplier();
        // The burst centre is the nearest living enemy within AreaRadius(980) of the fort. With no
        // such enemy, the burst is centred on the fort itself.
        Vector2 center = _enemies
            .Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(980))
            .OrderBy(enemy => enemy.Position.DistanceTo(FortPosition))
            .FirstOrDefault()?.Position ?? FortPosition;
        int radius = 290 + _upgradeLevels["sacred_ogham"] * 36 + _majorUpgradeLevels["endless_ogham"] * 48;
        // Damage is computed once per pulse and shared by every target. Sacred ogham 1 alone gives
        // 42 + 16 = 58 base.
        float damage = (42 + _upgradeLevels["sacred_ogham"] * 16 + _upgradeLevels["truth_ogham"] * 12 + _majorUpgradeLevels["endless_ogham"] * 18) * PassiveSpellPotencyMultiplier();
        // At most 24 + 2 × ogham enemies are hit, taken in list order within the radius around the
        // centre.
        foreach (EnemyState enemy in _enemies
                     .Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(center) <= AreaRadius(radius))
                     .Take(24 + ogham * 2))
        {
            DealDamage(enemy, damage, FortDefenseDamageSources.SacredOgham, false, true, true, true);
            if (_upgradeLevels["binding_ogham"] > 0)
            {
                ApplySlowIndicator(enemy, 1.0 + _upgradeLevels["binding_ogham"] * 0.16);
            }

            if (_upgradeLevels["fire_ogham"] > 0)
            {
                ApplyBurn(enemy, 8 + _upgradeLevels["fire_ogham"] * 6, 2.2 + _upgradeLevels["fire_ogham"] * 0.25, FortDefenseDamageSources.SacredOgham);
            }

            if (_upgradeLevels["ogham_hoarfrost"] > 0)
            {
                ApplyChill(enemy, 0.8 + _upgradeLevels["ogham_hoarfrost"] * 0.2);
            }
        }

        // The repair happens on every pulse, even when no enemy was in range.
        if (_upgradeLevels["living_ogham"] > 0)
        {
            RepairFort(18 + _upgradeLevels["living_ogham"] * 12 + _majorUpgradeLevels["endless_ogham"] * 8);
        }

        AddVfx(_majorUpgradeLevels["endless_ogham"] > 0 ? "upgrade.mythic_endless_ogham" : "upgrade.sacred_ogham", center, radius + 40, 0.62);
    }

    /// <summary>
    /// The forge pulse grants a timed forge_overdrive effect, repairs the fort, heals and restores
    /// melee and slinger troops, and bursts damage at the enemy nearest the fort.
    /// </summary>
    private void UpdateGreatForgePulse(double delta)
    {
        if (_upgradeLevels["great_forge"] <= 0)
        {
            return;
        }

        _forgePulseTimer -= delta;
        if (_forgePulseTimer > 0.0)
        {
            return;
        }

        int forge = _upgradeLevels["great_forge"] + _upgradeLevels["steel_arrowheads"] + _upgradeLevels["tempered_spears"] + _upgradeLevels["chainmail"] + _upgradeLevels["reinforced_gates"] + _upgradeLevels["master_smith"] + _majorUpgradeLevels["unbroken_forge"];
        // The forge interval has a 1.55-second floor, again applied before the cadence multiplier.
        // A forge total of 5 gives 3.6 - 0.9 = 2.7 seconds.
        _forgePulseTimer = Math.Max(1.55, 3.6 - forge * 0.18) * PassiveCadenceMultiplier();
        AddEffect("forge_overdrive", 1.4 + _upgradeLevels["master_smith"] * 0.18 + _majorUpgradeLevels["unbroken_forge"] * 0.28);
        RepairFort(18 + _upgradeLevels["reinforced_gates"] * 14 + _upgradeLevels["chainmail"] * 8 + _majorUpgradeLevels["unbroken_forge"] * 18);
        // The pattern `is` binds tighter than &&, so this selects living troops whose kind is any
        // of the three listed. At most 48 are affected per pulse.
        foreach (TroopState troop in _troops.Where(troop => troop.Hp > 0f && troop.Kind is TroopKind.Warrior or TroopKind.Spearman or TroopKind.Slinger).Take(48))
        {
            // MaxHp and Damage are only raised to at least their current baseline, never lowered.
            // MaxHp is raised before the heal so the heal cap uses the updated maximum.
            troop.MaxHp = Math.Max(troop.MaxHp, TroopMaxHp(troop.Kind));
            troop.Hp = Math.Min(troop.MaxHp, troop.Hp + 12f + _upgradeLevels["chainmail"] * 10 + _majorUpgradeLevels["unbroken_forge"] * 14);
            troop.Damage = Math.Max(troop.Damage, TroopDamage(troop.Kind));
        }

        // The burst centre is chosen the same way as in the ogham pulse, falling back to the fort
        // when no living enemy is within range.
        Vector2 burstCenter = _enemies
            .Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(980))
            .OrderBy(enemy => enemy.Position.DistanceTo(FortPosition))
            .FirstOrDefault()?.Position ?? FortPosition;
        DamageEnemiesNear(burstCenter, 340 + _upgradeLevels["master_smith"] * 35, (38 + _upgradeLevels["great_forge"] * 16 + _upgradeLevels["master_smith"] * 10 + _majorUpgradeLevels["unbroken_forge"] * 18) * PassiveSpellPotencyMultiplier(), _majorUpgradeLevels["unbroken_forge"] > 0 ? "Forge of Unbroken Dawn" : "Great Forge", FortDamageType.Auto, true, FortDamageCategory.Auto);
        AddVfx(_majorUpgradeLevels["unbroken_forge"] > 0 ? "upgrade.mythic_unbroken_forge" : "vfx.forge_burst", burstCenter, 380 + forge * 18, 0.68);
    }

    /// <summary>
    /// The ancestor shrine strikes the nearest living enemies at a cadence set by eternal_watch.
    /// Unlike the ogham and forge pulses, this interval is not scaled by the cadence multiplier.
    /// </summary>
    private void UpdateAncestorShrine(double delta)
    {
        if (_upgradeLevels["ancestor_shrine"] <= 0)
        {
            return;
        }

        _ancestorTimer -= delta;
        if (_ancestorTimer > 0.0)
        {
            return;
        }

        // Example: eternal_watch 3 gives 2.2 - 0.48 = 1.72 seconds. The floor of 0.45 is reached
        // at eternal_watch 11 or more.
        _ancestorTimer = Math.Max(0.45, 2.2 - _upgradeLevels["eternal_watch"] * 0.16);
        // The target count is capped at 20. Targets are the nearest living enemies at
        // any distance, with no radius check.
        int spiritTargets = Math.Min(20, 1 + _upgradeLevels["hero_spirits"] + _upgradeLevels["champion_spirits"] * 2 + _upgradeLevels["spirit_army"] * 4);
        foreach (EnemyState enemy in _enemies.Where(enemy => enemy.Hp > 0f).OrderBy(enemy => enemy.Position.DistanceTo(FortPosition)).Take(spiritTargets))
        {
            // This damage scales with PassiveDamageMultiplier rather than spell potency.
            DealDamage(enemy, (18 + _upgradeLevels["ancestor_shrine"] * 7 + _upgradeLevels["hero_spirits"] * 9 + _upgradeLevels["champion_spirits"] * 12 + _upgradeLevels["spirit_army"] * 8) * PassiveDamageMultiplier(), FortDefenseDamageSources.AncestorShrine, false, true, true, true);
            if (_upgradeLevels["eternal_watch"] > 0)
            {
                ApplySlowIndicator(enemy, 0.55 + _upgradeLevels["eternal_watch"] * 0.08);
            }
        }

        AddVfx("upgrade.ancestor_shrine", FortPosition, 300 + _upgradeLevels["ancestor_shrine"] * 20, 0.55);
    }

    /// <summary>
    /// The morale feast periodically grants a morale_feast effect and heals troops. It also deals
    /// area damage when high_morale or war_drums is owned, and knocks enemies back when
    /// heroic_charge is owned.
    /// </summary>
    private void UpdateMoralePulse(double delta)
    {
        if (_upgradeLevels["morale_feast"] <= 0)
        {
            return;
        }

        _moraleTimer -= delta;
        if (_moraleTimer > 0.0)
        {
            return;
        }

        // Inspiring leader shortens the interval far more per level than war drums (0.62 against
        // 0.18 seconds). Both stop mattering at the 2.35-second floor.
        _moraleTimer = Math.Max(2.35, 7.2 - _upgradeLevels["inspiring_leader"] * 0.62 - _upgradeLevels["war_drums"] * 0.18);
        // This effect is one of the three checked by the never_drink_alone bonuses in the drunken
        // warrior multipliers further down.
        AddEffect("morale_feast", 4.8 + _upgradeLevels["high_morale"] * 0.55 + _upgradeLevels["inspiring_leader"] * 0.65);
        if (_upgradeLevels["high_morale"] > 0 || _upgradeLevels["war_drums"] > 0)
        {
            // The damage radius grows with heroic_charge, while the damage itself grows with
            // high_morale and war_drums.
            DamageEnemiesNear(FortPosition, 500 + _upgradeLevels["heroic_charge"] * 35, (10 + _upgradeLevels["high_morale"] * 6 + _upgradeLevels["war_drums"] * 5) * PassiveSpellPotencyMultiplier(), FortDefenseDamageSources.MoraleFeast, true);
        }

        foreach (TroopState troop in _troops.Where(troop => troop.Hp > 0f).Take(54))
        {
            // This heal is capped at each troop's current MaxHp and, unlike the forge, does not
            // raise that cap.
            troop.Hp = Math.Min(troop.MaxHp, troop.Hp + 8f + _upgradeLevels["high_morale"] * 8 + _upgradeLevels["inspiring_leader"] * 5);
        }

        if (_upgradeLevels["heroic_charge"] > 0)
        {
            KnockEnemiesBack(FortPosition, 520f, 28 + _upgradeLevels["heroic_charge"] * 10);
        }

        AddVfx("upgrade.morale_feast", FortPosition, 360 + _upgradeLevels["high_morale"] * 36, 0.58);
    }

    /// <summary>
    /// Five independent blocks run here. Each requires its level and a non-empty enemy list, and
    /// their timers pause while the list is empty. Except for mist_sidhe, each acts only when its
    /// own timer expires.
    /// </summary>
    private void UpdateMajorUpgradeEffects(double delta)
    {
        if (_majorUpgradeLevels["flail_aura"] > 0 && _enemies.Count > 0)
        {
            _flailTimer -= delta;
            if (_flailTimer <= 0.0)
            {
                int level = _majorUpgradeLevels["flail_aura"];
                // A MeleeCleave champion swings faster and wider. At level 4, for example, the
                // interval is 0.36 - 0.1 = 0.26 seconds, and the floor is 0.18.
                _flailTimer = Math.Max(0.18, (_clan.Champion.AttackStyle == AttackStyle.MeleeCleave ? 0.36 : 0.58) - level * 0.025);
                int radius = (_clan.Champion.AttackStyle == AttackStyle.MeleeCleave ? 178 : 132) + level * 14;
                // Each swing deals 0.24 + 0.08 × level of the player's damage, also scaled by the
                // passive melee multiplier, centred on the player rather than the fort.
                DamageEnemiesNearWithMelee(_playerPosition, radius, PlayerDamage() * PassiveMeleeDamageMultiplier() * (0.24f + level * 0.08f), FortDefenseDamageSources.FlailAura, 64, 0.6f);
                AddVfx("vfx.flail_aura", _playerPosition, radius, 0.38);
            }
        }

        if (_majorUpgradeLevels["tide_gate"] > 0 && _enemies.Count > 0)
        {
            _tideGateTimer -= delta;
            if (_tideGateTimer <= 0.0)
            {
                int tideLevel = _majorUpgradeLevels["tide_gate"];
                _tideGateTimer = Math.Max(1.25, 2.7 - tideLevel * 0.18);
                // Knockback happens before the damage call over the same 700 + 70 × level radius.
                KnockEnemiesBack(FortPosition, 700 + tideLevel * 70, 58 + tideLevel * 18);
                DamageEnemiesNear(FortPosition, 700 + tideLevel * 70, (18f + _wave * 1.4f + tideLevel * 18) * PassiveSpellPotencyMultiplier(), FortDefenseDamageSources.TideGate, true);
                // The cast counter advances on every cast whether or not ninth_wave_freezes is
                // owned. Buying it later makes the next multiple of 9 freeze.
                _tideGateCasts++;
                bool ninthWave = _majorUpgradeLevels["ninth_wave_freezes"] > 0 && _tideGateCasts % 9 == 0;
                foreach (EnemyState enemy in _enemies.Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(700 + tideLevel * 70)))
                {
                    // Chill is applied before the freeze check in the same iteration, so an enemy
                    // chilled here can pass HasChillStatus on the ninth cast.
                    if (_upgradeLevels["winter_tide"] > 0 || _majorUpgradeLevels["ninth_wave_freezes"] > 0)
                    {
                        ApplyChill(enemy, 2.4 + _upgradeLevels["winter_tide"] * 0.45 + _majorUpgradeLevels["ninth_wave_freezes"] * 0.35);
                    }

                    if (ninthWave && HasChillStatus(enemy))
                    {
                        ApplyFreeze(enemy, 0.9 + _majorUpgradeLevels["ninth_wave_freezes"] * 0.22);
                    }
                }

                AddVfx("vfx.tide_wave", FortPosition, 700 + tideLevel * 70, 0.85);
                if (ninthWave)
                {
                    AddVfx("vfx.frost_nova", FortPosition, 700 + tideLevel * 70, 0.9);
                }
            }
        }

        // Mist and chill are reapplied every frame to up to 80 enemies in range. The timer only
        // paces the mist visual.
        if (_majorUpgradeLevels["mist_sidhe"] > 0 && _enemies.Count > 0)
        {
            _mistSidheTimer -= delta;
            foreach (EnemyState enemy in _enemies.Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(520 + _majorUpgradeLevels["mist_sidhe"] * 70)).Take(80))
            {
                ApplyMist(enemy, 1.0 + _majorUpgradeLevels["mist_sidhe"] * 0.35);
                ApplyChill(enemy, 0.8 + _majorUpgradeLevels["mist_sidhe"] * 0.22);
            }

            if (_mistSidheTimer <= 0.0)
            {
                _mistSidheTimer = Math.Max(0.9, 2.4 - _majorUpgradeLevels["mist_sidhe"] * 0.18);
                AddVfx("vfx.sidhe_mist_field", FortPosition, 520 + _majorUpgradeLevels["mist_sidhe"] * 70, 0.55);
            }
        }

        if (_upgradeLevels["sidhe_gatehouse"] > 0 && _enemies.Count > 0)
        {
            _gatehouseTimer -= delta;
            if (_gatehouseTimer <= 0.0)
            {
                _gatehouseTimer = Math.Max(1.2, 4.0 - _upgradeLevels["sidhe_gatehouse"] * 0.35);
                // The gate picks the nearest non-boss living enemies within range, at most 2 +
                // level. Only these receive the slow below.
                List<EnemyState> gated = _enemies.Where(enemy => enemy.Hp > 0f && !enemy.IsBoss && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(560 + _upgradeLevels["sidhe_gatehouse"] * 35)).OrderBy(enemy => enemy.Position.DistanceTo(FortPosition)).Take(2 + _upgradeLevels["sidhe_gatehouse"]).ToList();
                if (gated.Count > 0)
                {
                    // The knockback runs only when at least one enemy was gated, but it is issued
                    // over the full radius around the fort.
                    KnockEnemiesBack(FortPosition, 560 + _upgradeLevels["sidhe_gatehouse"] * 35, 35 + _upgradeLevels["sidhe_gatehouse"] * 18);
                }

                foreach (EnemyState enemy in gated)
                {
                    ApplySlowIndicator(enemy, 1.5);
                }

                // This visual's radius is 100 units smaller than the gate radius at every level.
                AddVfx("vfx.tide_wave", FortPosition, 460 + _upgradeLevels["sidhe_gatehouse"] * 35, 0.45);
            }
        }

        // Memory spirits spend one stored charge per strike and stop once the charges run out.
        if (_majorUpgradeLevels["memory_fallen"] > 0 && _memorySpiritCharges > 0 && _enemies.Count > 0)
        {
            _memorySpiritTimer -= delta;
            if (_memorySpiritTimer <= 0.0)
            {
                _memorySpiritTimer = Math.Max(0.22, 0.78 - _majorUpgradeLevels["memory_fallen"] * 0.06);
                // The target is the nearest living enemy at any distance. With none alive, the
                // timer still resets but no charge is spent.
                EnemyState? target = _enemies.Where(enemy => enemy.Hp > 0f).OrderBy(enemy => enemy.Position.DistanceTo(FortPosition)).FirstOrDefault();
                if (target is not null)
                {
                    DealDamage(target, (22 + _majorUpgradeLevels["memory_fallen"] * 11) * PassiveDamageMultiplier(), FortDefenseDamageSources.MemorySpirits, false, true, true, true);
                    _memorySpiritCharges--;
                    AddVfx("vfx.memory_spirit", target.Position, 120f, 0.45);
                }
            }
        }
    }

    private void UpdateBossMechanics(double delta)
    {
        UpdateBossMechanicSystem(delta);
    }

    private int WarriorCount()
    {
        // The count is capped at 36. One level in each of the four upgrades gives 2 + 2 + 2 + 5 +
        // 3 = 14.
        return Math.Min(36, 2 + _upgradeLevels["warrior_patrol"] * 2 + _upgradeLevels["warrior_veterans"] * 2 + _upgradeLevels["warrior_company"] * 5 + _upgradeLevels["warrior_oath_banner"] * 3);
    }

    private int WolfCount()
    {
        // The count is capped at 32, with wolf_totem as the only major upgrade that counts.
        return Math.Min(32, 2 + _upgradeLevels["wolf_pack"] * 2 + _upgradeLevels["wolf_hunters"] * 3 + _upgradeLevels["wolf_alpha"] + _upgradeLevels["wolf_sidhe_bond"] * 2 + _majorUpgradeLevels["wolf_totem"] * 3);
    }

    /// <summary>
    /// Each of nine sources counts at most once, so the result ranges from 0 to 9. Any number of
    /// allied champions adds just one.
    /// </summary>
    private int OwnedTroopTypes()
    {
        int count = 0;
        if (_upgradeLevels["warrior_patrol"] > 0) count++;
        if (_upgradeLevels["spear_company"] > 0) count++;
        if (_upgradeLevels["slinger_camp"] > 0) count++;
        if (_upgradeLevels["druid_circle"] > 0) count++;
        if (_upgradeLevels["wolf_pack"] > 0) count++;
        if (_upgradeLevels["drunken_warrior"] > 0) count++;
        if (_upgradeLevels["drunken_bard"] > 0) count++;
        if (_upgradeLevels["ancestor_shrine"] > 0) count++;
        if (_alliedChampions.Count > 0) count++;
        return count;
    }

    private float DrunkenWarriorRadius()
    {
        // The kill bonus caps at 220. Example: drunken_whirl 2 and 10 wave kills give 92 + 36 + 0
        // + 70 = 198.
        return 92f + _upgradeLevels["drunken_whirl"] * 18f + Math.Max(_upgradeLevels["blood_axe"], _upgradeLevels["flaming_axe"]) * 6f + Math.Min(220, _drunkenWarriorWaveKills * (5f + _upgradeLevels["drunken_whirl"]));
    }

    /// <summary>
    /// Dividing by the cadence multiplier makes a lower multiplier give a higher speed, matching
    /// how the timers above shrink with it.
    /// </summary>
    private float DrunkenWarriorSpeed() => (300f + _upgradeLevels["drunken_whirl"] * 46f) / PassiveCadenceMultiplier();

    /// <summary>
    /// The wave is floored at 1, so wave 0 still adds 1.15.
    /// </summary>
    private float DrunkenWarriorDamage() => (14f + Math.Max(1, _wave) * 1.15f + _upgradeLevels["drunken_whirl"] * 7 + Math.Max(_upgradeLevels["blood_axe"], _upgradeLevels["flaming_axe"]) * 5) * PassiveDamageMultiplier() * PassiveMeleeDamageMultiplier() * DrunkenWarriorKillDamageMultiplier() * DrunkenWarriorManyTeachersDamageMultiplier();

    /// <summary>
    /// The target cap starts at 20. Whirl adds 5 per level plus half the wave kills (up to 30),
    /// many_teachers adds up to 20, and the total is capped at 96. Example: whirl 2 with 25 kills
    /// gives 20 + 10 + 12 = 42, since 25 / 2 is integer division.
    /// </summary>
    private int DrunkenWarriorTargetCap()
    {
        int cap = 20;
        if (_upgradeLevels["drunken_whirl"] > 0)
        {
            cap += _upgradeLevels["drunken_whirl"] * 5 + Math.Min(30, _drunkenWarriorWaveKills / 2);
        }

        if (_majorUpgradeLevels["many_teachers"] > 0)
        {
            cap += Math.Min(20, ChampionBuildInvestment() / 2 + (_majorUpgradeLevels["never_drink_alone"] > 0 ? 5 : 0));
        }

        return Math.Min(96, cap);
    }

    private float DrunkenWarriorKillDamageMultiplier()
    {
        float scale = _majorUpgradeLevels["many_teachers"] > 0 && _majorUpgradeLevels["never_drink_alone"] > 0 ? 0.018f : 0.015f;
        float cap = _majorUpgradeLevels["many_teachers"] > 0 ? 1.1f : 0.75f;
        // Example: without many_teachers, 50 wave kills give 50 × 0.015 = 0.75, exactly the cap,
        // so the multiplier is 1.75.
        return 1f + Math.Min(cap, _drunkenWarriorWaveKills * scale);
    }

    private float DrunkenWarriorStatusMultiplier()
    {
        // Wave kills add 0.01 each up to 0.55, reached at 55 kills. The highest total, with every
        // bonus, is 1 + 0.55 + 0.65 + 0.12 = 2.32.
        float multiplier = 1f + Math.Min(0.55f, _drunkenWarriorWaveKills * 0.01f);
        if (_majorUpgradeLevels["many_teachers"] > 0)
        {
            multiplier += Math.Min(0.65f, ChampionBuildInvestment() * 0.018f);
            if (_majorUpgradeLevels["never_drink_alone"] > 0 && (HasEffect("bard_song_damage") || HasEffect("bard_song_cadence") || HasEffect("morale_feast")))
            {
                multiplier += 0.12f;
            }
        }

        return multiplier;
    }

    private float DrunkenWarriorManyTeachersDamageMultiplier()
    {
        if (_majorUpgradeLevels["many_teachers"] <= 0)
        {
            return 1f;
        }

        // The build term is capped at 1.25. With the ally bonus, the multiplier ranges from 1 to
        // 2.43.
        float build = Math.Min(1.25f, ChampionBuildInvestment() * 0.035f + _championUpgradeLevels["ability_power"] * 0.02f + _championUpgradeLevels["crit_oath"] * 0.015f + _championUpgradeLevels["name_bound_weapon"] * 0.015f);
        float ally = _majorUpgradeLevels["never_drink_alone"] > 0 && (HasEffect("bard_song_damage") || HasEffect("bard_song_cadence") || HasEffect("morale_feast")) ? 0.18f : 0f;
        return 1f + build + ally;
    }

    private double DrunkenWarriorManyTeachersCadenceMultiplier()
    {
        if (_majorUpgradeLevels["many_teachers"] <= 0)
        {
            return 1.0;
        }

        float build = Math.Min(0.32f, _passiveUpgradeLevels["champion_cadence"] * 0.01f + _championUpgradeLevels["focus"] * 0.015f + _championUpgradeLevels["battle_trance"] * 0.018f + _championUpgradeLevels["mastery"] * 0.012f);
        if (_majorUpgradeLevels["never_drink_alone"] > 0 && (HasEffect("bard_song_damage") || HasEffect("bard_song_cadence") || HasEffect("morale_feast")))
        {
            build += 0.08f;
        }

        // The build term is capped at 0.32 before the 0.08 ally bonus, so the lowest reachable
        // value is 0.60.
        return Math.Max(0.55, 1.0 - build);
    }
}
