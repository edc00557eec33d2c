/*
 * Runs the fort's timed support units each frame: allied warriors, wolves, drunken allies, druids,
 * the forge brazier and a fixed chain of expansion systems, each firing when its own countdown
 * field runs out. UpdateFortAllies is the entry point and ends by calling
 * UpdateDirectorExpansionSystems, which hands off to traps, terrain, rituals, ravens and other
 * pulses. Each unit reads its strength from the _upgradeLevels and _majorUpgradeLevels tables,
 * picks living enemies by distance or health, and then deals damage, applies statuses, places
 * ground fields or spawns effects. The timer fields persist between frames, so a unit that is
 * skipped keeps its remaining countdown until it runs again.
 */
using System;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    private void UpdateFortAllies(double delta)
    {
        // The patrol formation only moves while enemies exist, and only once the roving patrol
        // upgrade is owned on top of the base patrol.
        if (_upgradeLevels["warrior_patrol"] > 0 && _enemies.Count > 0)
        {
            if (_upgradeLevels["warrior_roving_patrol"] > 0)
                UpdateWarriorFormation(delta);
        }
        if (_upgradeLevels["wolf_pack"] > 0 && _enemies.Count > 0)
        {
            UpdateWolfPack(delta);
            // The howl test happens before this frame's decrement, so a howl fires on the frame
            // after the timer reaches zero or below. The timer keeps counting down whenever wolves
            // are active, even without the howl upgrade.
            if (_upgradeLevels["wolf_moon_howl"] > 0 && _wolfTimer <= 0)
            {
                // The interval shrinks by 0.24 per howl level, down to a 1.6 floor. For example,
                // level 5 gives 4.2 - 1.2 = 3.0 seconds, and level 11 would give 1.56, which is
                // raised to 1.6.
                _wolfTimer = Math.Max(1.6, 4.2 - _upgradeLevels["wolf_moon_howl"] * 0.24);
                var center = WolfPackCenter();
                // The slow radius and the effect size below use different formulas, so the drawn
                // ring is not derived from the slow radius.
                foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(center) <= AreaRadius(230 + _upgradeLevels["wolf_moon_howl"] * 45)))
                    ApplySlowIndicator(enemy, 2.5);
                AddVfx("vfx.wolf_howl", center, 260 + _upgradeLevels["wolf_moon_howl"] * 42, 0.7);
            }

            _wolfTimer -= delta;
        }

        if (_upgradeLevels["drunken_warrior"] > 0)
            UpdateDrunkenWarrior(delta);

        if (_upgradeLevels["drunken_bard"] > 0)
            UpdateDrunkenBard(delta);

        if (_upgradeLevels["druid_circle"] > 0 && _enemies.Count > 0)
        {
            // Unlike the wolf timer, this timer is decremented before the test, so a cast can
            // happen on the same frame the timer crosses zero.
            _druidTimer -= delta;
            if (_druidTimer <= 0)
            {
                var grove = _majorUpgradeLevels["druid_grove"] > 0;
                // The nested conditional picks the base interval: 0.42 for focus with grove, 0.62
                // for focus alone, 0.82 for grove alone, and 1.15 otherwise. The 0.58 floor limits
                // the multiplier, not the interval. For example, no focus, no grove, stormcall 2
                // and a cadence of 1.0 give 1.15 * 0.95 = 1.0925 seconds.
                _druidTimer = (_upgradeLevels["druid_focus"] > 0 ? grove ? 0.42 : 0.62 : grove ? 0.82 : 1.15) * Math.Max(0.58f, PassiveCadenceMultiplier() - _upgradeLevels["druid_stormcall"] * 0.025f);
                // Focus trades the splash for a single heavy hit on the living enemy nearest the
                // fort within DruidCastRadius.
                if (_upgradeLevels["druid_focus"] > 0)
                {
                    var target = _enemies
                        .Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(FortPosition) <= DruidCastRadius)
                        .OrderBy(enemy => enemy.Position.DistanceTo(FortPosition))
                        .FirstOrDefault();
                    if (target is not null)
                    {
                        // Before the multipliers, the base is 95 + 20 per circle + 65 per focus +
                        // 36 per stormcall + 70 with the grove. Circle 1 and focus 1 give 180.
                        DealDamage(target, (95 + _upgradeLevels["druid_circle"] * 20 + _upgradeLevels["druid_focus"] * 65 + _upgradeLevels["druid_stormcall"] * 36 + (grove ? 70 : 0)) * PassiveDamageMultiplier() * PassiveSpellPotencyMultiplier(), FortDefenseDamageSources.Druids);
                        if (_upgradeLevels["frostroot_grove"] > 0)
                            ApplyChill(target, 2 + _upgradeLevels["frostroot_grove"] * 0.45);
                        // Deep grove adds a slow and a second damage ring around the struck
                        // target, tagged with its own damage source so it is counted apart from
                        // the main hit.
                        if (_majorUpgradeLevels["deep_grove"] > 0)
                        {
                            ApplySlowIndicator(target, 1.2 + _majorUpgradeLevels["deep_grove"] * 0.25);
                            DamageEnemiesNear(target.Position, 160 + _majorUpgradeLevels["deep_grove"] * 30, (18 + _majorUpgradeLevels["deep_grove"] * 10) * PassiveSpellPotencyMultiplier(), FortDefenseDamageSources.DruidsDeepGrove);
                            AddVfx("upgrade.mythic_deep_grove", target.Position, 210 + _majorUpgradeLevels["deep_grove"] * 25, 0.8);
                        }
                        AddVfx("vfx.druid_focus", target.Position, 170 + _upgradeLevels["druid_stormcall"] * 18, 0.85);
                    }
                }
                else
                {
                    // The splash is centred on the nearest living enemy in cast range. Every
                    // living enemy within the splash radius is hit, including that anchor.
                    var anchor = _enemies
                        .Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(FortPosition) <= DruidCastRadius)
                        .OrderBy(enemy => enemy.Position.DistanceTo(FortPosition))
                        .FirstOrDefault();
                    if (anchor is not null)
                    {
                        // The position is copied before the loop, so the splash and its effect
                        // stay on the spot chosen even if the anchor moves or dies while damage is
                        // applied.
                        Vector2 center = anchor.Position;
                        var splashRadius = AreaRadius((grove ? 230 : 150) + _upgradeLevels["druid_stormcall"] * 46 + _upgradeLevels["druid_thicket"] * 18);
                        foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(center) <= splashRadius))
                        {
                            DealDamage(enemy, (28 + _upgradeLevels["druid_circle"] * 12 + _upgradeLevels["druid_stormcall"] * 16 + (grove ? 18 : 0)) * PassiveDamageMultiplier() * PassiveSpellPotencyMultiplier(), FortDefenseDamageSources.Druids);
                            if (_upgradeLevels["frostroot_grove"] > 0)
                                ApplyChill(enemy, 1.8 + _upgradeLevels["frostroot_grove"] * 0.38);
                            if (_majorUpgradeLevels["deep_grove"] > 0)
                                ApplySlowIndicator(enemy, 1 + _majorUpgradeLevels["deep_grove"] * 0.22);
                        }

                        // This ring is applied once per cast, after the per-enemy loop, and uses a
                        // larger radius than the focused version.
                        if (_majorUpgradeLevels["deep_grove"] > 0)
                        {
                            DamageEnemiesNear(center, 230 + _majorUpgradeLevels["deep_grove"] * 38, (14 + _majorUpgradeLevels["deep_grove"] * 8) * PassiveSpellPotencyMultiplier(), FortDefenseDamageSources.DruidsDeepGrove);
                            AddVfx("upgrade.mythic_deep_grove", center, 260 + _majorUpgradeLevels["deep_grove"] * 34, 0.85);
                        }
                        AddVfx("vfx.druid_splash", center, (grove ? 340 : 260) + _upgradeLevels["druid_stormcall"] * 42 + _upgradeLevels["druid_thicket"] * 18, 1.05);
                    }
                }

                // The repair sits outside the targeting branches, so menders heal on every druid
                // cast, even when no enemy was in range.
                if (_upgradeLevels["druid_menders"] > 0)
                    RepairFort(20 + _upgradeLevels["druid_menders"] * 22);
            }
        }

        if (_upgradeLevels["forge_brazier"] > 0 && _enemies.Count > 0)
        {
            _brazierTimer -= delta;
            if (_brazierTimer <= 0)
            {
                // The brazier interval is 0.9 seconds times the passive cadence, with no floor of
                // its own.
                _brazierTimer = 0.9 * PassiveCadenceMultiplier();
                // Warrior embers stay at zero unless wildfire oath or flaming warriors is owned.
                // Otherwise they add up forge level, oath level and three smith talent ranks.
                var warriorEmbers = _majorUpgradeLevels["wildfire_oath"] > 0 || _majorUpgradeLevels["flaming_warriors"] > 0 ?
                    8 + _upgradeLevels["forge_brazier"] * 4 + _majorUpgradeLevels["wildfire_oath"] * 5 + TalentRank("ceardai_red_anvil") * 3 + TalentRank("ceardai_forge_bellows") * 4 + TalentRank("ceardai_red_anvil_word") * 7 :
                    0;
                // The field's duration is at least 1.1 and always 0.24 longer than the new
                // interval. The field is refreshed before it would lapse, which keeps the ring
                // around the fort continuous while enemies remain.
                AddOrRefreshGroundAreaField(
                    GroundAreaFieldKind.ForgeBrazier,
                    FortPosition,
                    AreaRadius(420.0f),
                    Math.Max(1.1, _brazierTimer + 0.24),
                    warriorEmbers,
                    0,
                    0,
                    (16 + _upgradeLevels["forge_brazier"] * 10) * PassiveDamageMultiplier() * PassiveSpellPotencyMultiplier(),
                    3 + TalentRank("ceardai_red_anvil") * 0.18 + TalentRank("ceardai_forge_bellows") * 0.22 + TalentRank("ceardai_forge_of_names") * 0.45,
                    Math.Max(0.45, _brazierTimer));
            }
            // Defeated enemies are culled on every frame the brazier is active with enemies
            // present, not only on frames when the field is refreshed.
            CullDefeatedEnemies();
        }

        // Called every frame whatever the upgrades above, because each expansion system checks its
        // own ownership.
        UpdateDirectorExpansionSystems(delta);
    }

    private void UpdateDirectorExpansionSystems(double delta)
    {
        // With no enemies, every system below is skipped and its timer is frozen, so none of them
        // tick or fire between waves.
        if (_enemies.Count == 0)
            return;

        // The call order is fixed, so effects from earlier systems, such as chill or mist from
        // traps and terrain, are already on enemies when the later raven, undertow and pulse
        // systems check for them within the same frame.
        UpdateTrapworks(delta);
        UpdateTerrainKillZone(delta);
        UpdateRitualCircle(delta);
        UpdateRavenFlock(delta);
        UpdateRavenOmenSupport(delta);
        UpdateWeatherRites(delta);
        UpdateSacredOghamPulse(delta);
        UpdateGreatForgePulse(delta);
        UpdateNinthWaveUndertow(delta);
        UpdateAncestorShrine(delta);
        UpdateMoralePulse(delta);
    }

    private void UpdateSlingerCamp(double delta)
    {
        if (_upgradeLevels["slinger_camp"] <= 0)
            return;

        _slingerTimer -= delta;
        if (_slingerTimer > 0)
            return;

        // Lead bullets lengthen the interval by 0.13 per level while ashwood shafts shorten it.
        // Lead 2, ashwood 0 and a cadence of 1.0 give 1.04 seconds, and the result is floored at
        // 0.22 on the next line.
        var interval = (0.78 + _upgradeLevels["lead_bullets"] * 0.13 - _upgradeLevels["ashwood_shafts"] * 0.025) * PassiveCadenceMultiplier();
        _slingerTimer = Math.Max(0.22, interval);
        // One shot per camp level, storm stone level and half a muster level, plus one, capped at
        // 10 targets per volley. The targets are the living enemies nearest the fort.
        var shotLimit = Math.Min(10, 1 + _upgradeLevels["slinger_camp"] + _upgradeLevels["storm_stones"] + _upgradeLevels["clan_muster"] / 2);
        var range = 760 + _upgradeLevels["hill_slingers"] * 70 + _upgradeLevels["rocky_outcrop"] * 45;
        foreach (var target in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(range)).OrderBy(enemy => enemy.Position.DistanceTo(FortPosition)).Take(shotLimit))
        {
            // Each stone starts from a random point up to 90 units either side of the fort, 92
            // units above it, which spreads the volley visually.
            var start = FortPosition + new Vector2(-90 + _random.NextSingle() * 180, -92);
            var damage = (13 + _upgradeLevels["slinger_camp"] * 5 + _upgradeLevels["smooth_stones"] * 3 + _upgradeLevels["lead_bullets"] * 12 + _upgradeLevels["master_slingers"] * 5 + _upgradeLevels["steel_arrowheads"] * 3) * PassiveDamageMultiplier();
            // A zero-length offset falls back to pointing right, so a zero vector is never
            // normalized.
            var direction = (target.Position - start).LengthSquared() <= 0 ? Vector2.Right : (target.Position - start).Normalized();
            // The flight time is the distance at 760 units per second, but never under 0.45
            // seconds.
            FireProjectile(start, direction, damage, ProjectileKind.Visual, Math.Max(0.45, start.DistanceTo(target.Position) / 760), 760 + _upgradeLevels["hill_slingers"] * 35, FortDefenseDamageSources.Slingers);
            if (_upgradeLevels["smooth_stones"] > 0)
                ChainArrowDamage(target, damage * (0.18f + _upgradeLevels["smooth_stones"] * 0.04f), ProjectileKind.Visual);
            if (_upgradeLevels["hill_slingers"] > 0)
                KnockEnemiesBack(target.Position, 72 + _upgradeLevels["hill_slingers"] * 12, 10 + _upgradeLevels["hill_slingers"] * 5);
            // The percent chance is 8 plus 4 per master level, so level 3 fractures on a roll
            // under 20, a 20 percent chance per stone.
            if (_upgradeLevels["master_slingers"] > 0 && _random.Next(100) < 8 + _upgradeLevels["master_slingers"] * 4)
                ApplyFracture(target, 0.55 + _upgradeLevels["master_slingers"] * 0.12);
        }
    }

    private void UpdateSpearCompany(double delta)
    {
        if (_upgradeLevels["spear_company"] <= 0)
            return;

        _spearTimer -= delta;
        if (_spearTimer > 0)
            return;

        // Only ashwood shafts shorten the thrust interval, by 0.045 per level before the cadence
        // multiplier, with a 0.18 second floor.
        _spearTimer = Math.Max(0.18, (0.64 - _upgradeLevels["ashwood_shafts"] * 0.045) * PassiveCadenceMultiplier());
        var radius = 300 + _upgradeLevels["long_spears"] * 40 + _upgradeLevels["hedge_spears"] * 28 + _upgradeLevels["tempered_spears"] * 24;
        // The spears strike at most 36 of the enemies nearest the fort each thrust, and hit each
        // of them once.
        var victimLimit = Math.Min(36, 3 + _upgradeLevels["spear_company"] * 2 + _upgradeLevels["hedge_spears"] * 3 + _upgradeLevels["elite_retinue"] * 2);
        foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(radius)).OrderBy(enemy => enemy.Position.DistanceTo(FortPosition)).Take(victimLimit))
        {
            // Large enemies and any enemy whose id contains "boar" in any letter case get the
            // braced bonus: braced level 2 gives 1.32 times damage, and others stay at 1.
            var bonus = enemy.IsLarge || enemy.Id.Contains("boar", StringComparison.OrdinalIgnoreCase) ? 1 + _upgradeLevels["braced_spears"] * 0.16f : 1;
            var damage = (20 + _upgradeLevels["spear_company"] * 7 + _upgradeLevels["long_spears"] * 4 + _upgradeLevels["braced_spears"] * 7 + _upgradeLevels["hedge_spears"] * 6 + _upgradeLevels["veteran_phalanx"] * 8 + _upgradeLevels["tempered_spears"] * 7) * PassiveDamageMultiplier() * PassiveMeleeDamageMultiplier() * bonus;
            DamageEnemyWithMelee(enemy, damage, 0.72f);
            if (_upgradeLevels["rime_spear_shafts"] > 0)
            {
                // The chill is applied before the chill check below, so the bonus hit on large
                // enemies and bosses is tested after this thrust's chill has been attempted.
                ApplyChill(enemy, 0.65 + _upgradeLevels["rime_spear_shafts"] * 0.18);
                if (enemy.IsLarge || enemy.IsBoss)
                {
                    if (HasChillStatus(enemy))
                        DealDamage(enemy, damage * (0.08f + _upgradeLevels["rime_spear_shafts"] * 0.035f), FortDefenseDamageSources.RimeSpearShafts);
                }
            }
            if (_upgradeLevels["veteran_phalanx"] > 0)
                ApplySlowIndicator(enemy, 0.8 + _upgradeLevels["veteran_phalanx"] * 0.18);
        }
    }

    private void UpdateTrapworks(double delta)
    {
        if (_upgradeLevels["trapworks"] <= 0)
            return;

        _trapTimer -= delta;
        if (_trapTimer > 0)
            return;

        // Only camouflaged pits shorten the trap interval, by 0.22 per level down to a 0.42 floor.
        // The interval is not scaled by the passive cadence.
        _trapTimer = Math.Max(0.42, 2.6 - _upgradeLevels["camouflaged_pit"] * 0.22);
        var terrainKillZoneLevel = TerrainKillZoneLevel();
        // The trigger radius is computed once and reused below as the radius of the fire pit and
        // black ice fields, so those fields always match the trap area.
        var radius = AreaRadius(420 + _upgradeLevels["pit_trap"] * 35 + _upgradeLevels["net_trap"] * 25 + terrainKillZoneLevel * 18);
        var victimLimit = 10 + _upgradeLevels["trapworks"] * 3 + _upgradeLevels["camouflaged_pit"] * 2 + terrainKillZoneLevel;
        foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(FortPosition) <= radius).OrderBy(enemy => enemy.Position.DistanceTo(FortPosition)).Take(victimLimit))
        {
            var damage = (18 + _upgradeLevels["trapworks"] * 7 + _upgradeLevels["pit_trap"] * 8 + _upgradeLevels["hidden_spears"] * 9 + _upgradeLevels["rolling_logs"] * 10 + _upgradeLevels["camouflaged_pit"] * 5 + terrainKillZoneLevel * 3) * PassiveDamageMultiplier();
            DealDamage(enemy, damage, FortDefenseDamageSources.DefensiveTraps);
            ApplySlowIndicator(enemy, 0.9 + _upgradeLevels["net_trap"] * 0.25);
            if (_upgradeLevels["hidden_spears"] > 0)
                ApplyBleed(enemy, 12 + _upgradeLevels["hidden_spears"] * 9, 3);
            // This knockback is centred on the fort and runs once for each trapped enemy, so its
            // push repeats as many times as there are victims this trigger.
            if (_upgradeLevels["rolling_logs"] > 0)
                KnockEnemiesBack(FortPosition, 430, 18 + _upgradeLevels["rolling_logs"] * 8);
        }

        if (_upgradeLevels["fire_pit"] > 0)
        {
            AddOrRefreshGroundAreaField(
                GroundAreaFieldKind.FirePit,
                FortPosition,
                radius,
                _trapTimer + 0.35,
                7 + _upgradeLevels["fire_pit"] * 5,
                0,
                0,
                0,
                2.8,
                Math.Max(0.9, _trapTimer));
        }
        if (_upgradeLevels["black_ice_kill_zone"] > 0)
        {
            var level = _upgradeLevels["black_ice_kill_zone"];
            AddOrRefreshGroundAreaField(
                GroundAreaFieldKind.BlackIceKillZone,
                FortPosition,
                radius,
                _trapTimer + 0.35,
                1.2f + level * 0.25f,
                0.35f + level * 0.1f,
                1,
                (8 + level * 7) * PassiveSpellPotencyMultiplier(),
                1.2 + level * 0.25,
                Math.Max(0.9, _trapTimer));
        }
        if (_upgradeLevels["black_ice_engine"] > 0)
            ApplyBlackIceEngine(FortPosition, 280 + _upgradeLevels["black_ice_engine"] * 36, FortDefenseDamageSources.BlackIceEngine);
        // The effect shown is chosen in priority order: black ice first, then the terrain kill
        // zone, then the plain trap effect.
        AddVfx(_upgradeLevels["black_ice_kill_zone"] > 0 ? "vfx.black_ice_patch" : terrainKillZoneLevel > 0 ? "vfx.trap_terrain_killzone" : "upgrade.trapworks", FortPosition, 330 + _upgradeLevels["trapworks"] * 18 + terrainKillZoneLevel * 12, 0.55);
        PlaySfx("trap.trigger", 0.92f + _random.NextSingle() * 0.12f, 0.35);
    }

    private void UpdateTerrainKillZone(double delta)
    {
        var level = TerrainKillZoneLevel();
        if (level <= 0 || _enemies.Count == 0)
            return;

        _terrainKillZoneTimer -= delta;
        if (_terrainKillZoneTimer > 0)
            return;

        // Marshland and hill fort each shorten the interval, down to 1.25 seconds. For example,
        // marshland 2 and hill fort 1 give 4.4 - 0.44 - 0.16 = 3.8 seconds.
        _terrainKillZoneTimer = Math.Max(1.25, 4.4 - _upgradeLevels["marshland"] * 0.22 - _upgradeLevels["hill_fort"] * 0.16);
        var anchor = _enemies
            .Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(620 + _upgradeLevels["hill_fort"] * 45))
            .OrderBy(enemy => enemy.Position.DistanceTo(FortPosition))
            .FirstOrDefault();
        // With no living enemy within range, the zone still fires, centred on the fort itself.
        Vector2 center = anchor?.Position ?? FortPosition;
        var radius = 175 + level * 14 + _upgradeLevels["marshland"] * 24 + _upgradeLevels["stone_walls"] * 12;
        var damage = (10 + level * 5 + _upgradeLevels["rocky_outcrop"] * 6 + _upgradeLevels["hill_fort"] * 5) * PassiveDamageMultiplier();
        // There is no ordering before Take, so the 7 + level victims are the first matches in the
        // enemy list, not the nearest ones.
        foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(center) <= AreaRadius(radius)).Take(7 + level))
        {
            DealDamage(enemy, damage, FortDefenseDamageSources.TerrainKillZone);
            ApplySlowIndicator(enemy, 0.8 + _upgradeLevels["marshland"] * 0.22);
            if (_upgradeLevels["marsh_fog_trenches"] > 0)
            {
                ApplyMist(enemy, 1.5 + _upgradeLevels["marsh_fog_trenches"] * 0.35);
                ApplyChill(enemy, 0.8 + _upgradeLevels["marsh_fog_trenches"] * 0.2);
            }
            if (_upgradeLevels["rocky_outcrop"] > 0 || _upgradeLevels["hill_fort"] > 0)
                KnockEnemiesBack(center, radius + 20, 8 + _upgradeLevels["rocky_outcrop"] * 3 + _upgradeLevels["hill_fort"] * 3);
        }

        if (_upgradeLevels["black_ice_engine"] > 0)
            ApplyBlackIceEngine(center, radius + 35 + _upgradeLevels["black_ice_engine"] * 20, FortDefenseDamageSources.BlackIceEngine);
        AddVfx(_upgradeLevels["marsh_fog_trenches"] > 0 ? "vfx.mist_chill_patch" : "vfx.trap_terrain_killzone", center, radius + 60, 0.65);
    }

    private void UpdateNinthWaveUndertow(double delta)
    {
        if (_upgradeLevels["ninth_wave_undertow"] <= 0 || _enemies.Count == 0)
            return;

        _undertowTimer -= delta;
        if (_undertowTimer > 0)
            return;

        var level = _upgradeLevels["ninth_wave_undertow"];
        // The interval falls 0.34 per level to a 1.8 floor. Level 5 gives 5.6 - 1.7 = 3.9 seconds.
        _undertowTimer = Math.Max(1.8, 5.6 - level * 0.34);
        // The cast counter grows on every expiry, even when no target is found below, so every
        // ninth expiry, the 9th, 18th and so on, is a shatter cast whether or not it lands.
        _undertowCasts++;
        var shatter = _undertowCasts % 9 == 0;
        var target = _enemies
            .Where(enemy => enemy.Hp > 0)
            .OrderBy(enemy => enemy.Position.DistanceTo(FortPosition))
            .FirstOrDefault();
        // The enemy list can be non-empty with every enemy at zero HP. In that case the cast is
        // spent with the timer already reset.
        if (target is null)
            return;

        var radius = 210 + level * 28;
        var damage = (16 + level * 9 + (shatter ? 24 : 0)) * PassiveSpellPotencyMultiplier();
        foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(target.Position) <= AreaRadius(radius)).Take(12 + level * 2))
        {
            // A misted enemy takes a separate extra hit of 55 percent before the main one, so
            // undertow deals 1.55 times its damage to misted enemies.
            if (HasMistStatus(enemy))
                DealDamage(enemy, damage * 0.55f, FortDefenseDamageSources.NinthWaveUndertow);
            DealDamage(enemy, damage, FortDefenseDamageSources.NinthWaveUndertow);
            ApplyChill(enemy, 1.6 + level * 0.3);
            // Only shatter casts freeze, and only enemies whose chill is present after the chill
            // just applied.
            if (shatter && HasChillStatus(enemy))
                ApplyFreeze(enemy, 0.65 + level * 0.16);
        }

        AddVfx(shatter ? "vfx.frost_shatter" : "vfx.mist_chill_patch", target.Position, radius + 60, 0.72);
    }

    private void UpdateRitualCircle(double delta)
    {
        if (_upgradeLevels["ritual_circle"] <= 0)
            return;

        _ritualTimer -= delta;
        if (_ritualTimer > 0)
            return;

        // Great ceremony shortens the ritual by 0.5 seconds per level, to a 1.5 floor. Level 4
        // gives 5.2 seconds.
        _ritualTimer = Math.Max(1.5, 7.2 - _upgradeLevels["great_ceremony"] * 0.5);
        if (_upgradeLevels["moon_ritual"] > 0)
            RepairFort(45 + _upgradeLevels["moon_ritual"] * 28);
        if (_upgradeLevels["sun_ritual"] > 0)
            DamageEnemiesNear(FortPosition, 470 + _upgradeLevels["sun_ritual"] * 35, (24 + _upgradeLevels["sun_ritual"] * 14) * PassiveSpellPotencyMultiplier(), FortDefenseDamageSources.SunRitual);
        if (_upgradeLevels["blood_sacrifice"] > 0)
        {
            AddEffect("blood_sacrifice", 3.2 + _upgradeLevels["blood_sacrifice"] * 0.35);
            // Blood sacrifice costs fort HP on each pulse but never takes the fort below 1.
            _fortHp = Math.Max(1, _fortHp - (10 + _upgradeLevels["blood_sacrifice"] * 5));
        }
        if (_upgradeLevels["ancestor_rite"] > 0)
            _memorySpiritCharges = Math.Min(30, _memorySpiritCharges + 1 + _upgradeLevels["ancestor_rite"] / 2);
        if (_upgradeLevels["great_ceremony"] > 0)
            AddEffect("great_ceremony", 3.5 + _upgradeLevels["great_ceremony"] * 0.55);

        AddVfx("upgrade.ritual_circle", FortPosition, 360 + _upgradeLevels["ritual_circle"] * 22, 0.75);
        PlaySfx("ritual.pulse", 0.92f + _random.NextSingle() * 0.12f, 0.55);
    }

    private void UpdateRavenFlock(double delta)
    {
        if (_upgradeLevels["raven_flock"] <= 0)
            return;

        _ravenFlockTimer -= delta;
        if (_ravenFlockTimer > 0)
            return;

        _ravenFlockTimer = Math.Max(0.5, 2.8 - _upgradeLevels["messenger_ravens"] * 0.18);
        // The flock size is capped at 18 strikes per pass.
        var victimLimit = Math.Min(18, 1 + _upgradeLevels["raven_flock"] + _upgradeLevels["battle_crows"] * 2 + _upgradeLevels["murder_ravens"] * 4);
        foreach (var target in _enemies
                     .Where(enemy => enemy.Hp > 0)
                     .OrderByDescending(enemy => _upgradeLevels["raven_white_fog"] > 0 && (HasMistStatus(enemy) || HasChillStatus(enemy)))
                     .ThenBy(enemy => enemy.Hp / Math.Max(1f, enemy.MaxHp))
                     .Take(victimLimit))
        {
            var damage = (12 + _upgradeLevels["battle_crows"] * 8 + _upgradeLevels["murder_ravens"] * 10) * PassiveDamageMultiplier() * ProjectileDamageMultiplier(ProjectileKind.Visual);
            DealDamage(target, damage, FortDefenseDamageSources.RavenFlock);
            AddVfx("vfx.raven_strike", target.Position, 120 + _upgradeLevels["murder_ravens"] * 12, 0.42);
            PlaySfx("raven.strike", 0.94f + _random.NextSingle() * 0.16f, 0.18);
            if (_upgradeLevels["raven_white_fog"] > 0)
            {
                ApplyMist(target, 1 + _upgradeLevels["raven_white_fog"] * 0.24);
                ApplyChill(target, 0.45 + _upgradeLevels["raven_white_fog"] * 0.12);
            }
            if (_upgradeLevels["raven_eyes"] > 0)
                ApplyExposed(target, 0.35 + _upgradeLevels["raven_eyes"] * 0.06);
        }
    }

    private void UpdateRavenOmenSupport(double delta)
    {
        // Either omen or watch enables this system. The crown alone only strengthens it.
        if (_upgradeLevels["raven_omen"] <= 0 && _upgradeLevels["raven_watch"] <= 0)
            return;

        _ravenOmenTimer -= delta;
        if (_ravenOmenTimer > 0)
            return;

        var intensity = _upgradeLevels["raven_omen"] + _upgradeLevels["raven_watch"] + _upgradeLevels["raven_omen_crown"];
        // The 0.8 floor is applied before the cadence multiplier, so a cadence below 1 can push
        // the interval under 0.8. Intensity 3 gives 2.4 - 0.48 = 1.92 before scaling.
        _ravenOmenTimer = Math.Max(0.8, 2.4 - intensity * 0.16) * PassiveCadenceMultiplier();
        var victimLimit = Math.Min(12, 1 + _upgradeLevels["raven_omen"] + _upgradeLevels["raven_watch"] + _upgradeLevels["raven_omen_crown"]);
        foreach (var target in _enemies
                     .Where(enemy => enemy.Hp > 0)
                     .OrderByDescending(enemy => enemy.Position.DistanceTo(FortPosition))
                     .ThenBy(enemy => enemy.Hp / Math.Max(1f, enemy.MaxHp))
                     .Take(victimLimit))
        {
            // Unlike the flock, omen damage grows with the wave number, by 0.9 per wave.
            var damage = (20 + _wave * 0.9f + _upgradeLevels["raven_omen"] * 10 + _upgradeLevels["raven_watch"] * 8 + _upgradeLevels["raven_omen_crown"] * 14) * PassiveDamageMultiplier() * ProjectileDamageMultiplier(ProjectileKind.Visual);
            DealDamage(target, damage, FortDefenseDamageSources.RavenOmen);
            AddVfx("vfx.raven_strike", target.Position, 115 + intensity * 8, 0.38);
            // The mist needs white fog or the mist trails major upgrade, but its duration scales
            // only with white fog, so mist trails alone gives 0.75 seconds.
            if (_upgradeLevels["raven_white_fog"] > 0 || _majorUpgradeLevels["mist_trails"] > 0)
                ApplyMist(target, 0.75 + _upgradeLevels["raven_white_fog"] * 0.22);
        }

        // The luck roll happens once per cast, not per target, with a percent chance of 10 plus 5
        // per crown level plus 2 per watch level.
        if (_random.Next(100) < 10 + _upgradeLevels["raven_omen_crown"] * 5 + _upgradeLevels["raven_watch"] * 2)
            TryGrantRavenTemporaryLuck(1 + _upgradeLevels["raven_omen_crown"] / 2, 100);
        PlaySfx("raven.strike", 0.92f + _random.NextSingle() * 0.12f, 0.18);
    }
}
