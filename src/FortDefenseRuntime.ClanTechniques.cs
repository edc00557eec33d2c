/*
 * Runs the timed combat systems around the player: allied champion AI, spark turrets, clan
 * technique cooldowns and four passive "floor" pulses, plus a check that the boss assets resolve.
 * Most update methods take the frame delta and count down a timer held in a class field. When that
 * timer runs out they act and reset it, usually scaled by PassiveCadenceMultiplier. Clan
 * techniques, whether cast by the player or by allies, all pass through UseClanTechniqueForClan,
 * which checks phase, enemies, level and the per-id cooldown in _clanAbilityTimers;
 * UpdateClanTechniqueTimers counts those cooldowns down. Temporary and permanent turrets share the
 * _sparkTurrets list, which both summon methods change and UpdateSparkTurrets ticks, fires and
 * prunes.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Stops at the first sprite or audio id that resolves to null and returns false, so the result
    /// is true only when all 12 visual ids and all 6 audio ids load.
    /// </summary>
    public bool RunBossMechanicAssetSmoke()
    {
        string[] requiredVisuals =
        {
            "enemy.boss_objective.root_heart",
            "enemy.boss_objective.spectral_head",
            "enemy.boss_objective.lament_echo",
            "enemy.boss_objective.cursed_root",
            "enemy.boss_objective.foam_anchor",
            "enemy.boss_objective.name_fragment",
            "vfx.boss.bog_root_lane",
            "vfx.boss.dullahan_charge_lane",
            "vfx.boss.banshee_quiet_circle",
            "vfx.boss.oak_root_drain",
            "vfx.boss.kelpie_undertow",
            "vfx.boss.name_suppression"
        };
        foreach (string id in requiredVisuals)
        {
            if (Sprite(id) == null)
            {
                return false;
            }
        }

        string[] requiredAudio =
        {
            "boss.bog_root_heart",
            "boss.dullahan_charge",
            "boss.banshee_lament",
            "boss.oak_root_drain",
            "boss.kelpie_undertow",
            "boss.name_fragment"
        };
        foreach (string id in requiredAudio)
        {
            if (Audio(id) == null)
            {
                return false;
            }
        }

        return true;
    }

    private void UpdateAlliedChampions(double delta)
    {
        if (_alliedChampions.Count == 0)
        {
            return;
        }

        // Each ally ticks its own cooldowns, then either patrols, when no enemy is within 920
        // units, or chases, attacks and casts against the nearest enemy.
        for (int index = 0; index < _alliedChampions.Count; index++)
        {
            AiChampionState ally = _alliedChampions[index];
            // Cooldowns stop at zero, so an ability that stays ready while its enemy-count
            // condition fails waits at 0 instead of building up negative time.
            ally.AttackCooldown = Math.Max(0, ally.AttackCooldown - delta);
            ally.AbilityOneCooldown = Math.Max(0, ally.AbilityOneCooldown - delta);
            ally.AbilityTwoCooldown = Math.Max(0, ally.AbilityTwoCooldown - delta);
            ally.AbilityThreeCooldown = Math.Max(0, ally.AbilityThreeCooldown - delta);
            ally.FlailTimer = Math.Max(0, ally.FlailTimer - delta);

            EnemyState target = NearestEnemyInRange(ally.Position, 920f);
            if (target == null)
            {
                // The orbit angle advances one radian per 1.9 s of engine ticks, and each ally is
                // offset by 2π/count so they spread evenly around the fort. With 3 allies, index 1
                // sits 2.09 rad ahead on a radius of 360 + 18 = 378.
                float orbit = Time.GetTicksMsec() / 1900f + index * Mathf.Pi * 2f / Math.Max(1, _alliedChampions.Count);
                Vector2 patrol = FortPosition + new Vector2(Mathf.Cos(orbit), Mathf.Sin(orbit)) * (360 + index * 18);
                MoveAllyToward(ally, patrol, delta);
            }
            else
            {
                Vector2 toTarget = target.Position - ally.Position;
                // Skips normalizing a near-zero vector when the ally stands on the target; the
                // previous aim is kept.
                if (toTarget.LengthSquared() > 0.01f)
                {
                    ally.AimDirection = toTarget.Normalized();
                }
                float range = ChampionAttackRange(ally.Clan.Champion);
                // Closes to 78% of the champion's range before attacking, so a range of 400 makes
                // the ally advance until it is within 312 units.
                if (toTarget.Length() > range * 0.78f)
                {
                    MoveAllyToward(ally, target.Position, delta);
                }
                else if (ally.AttackCooldown <= 0)
                {
                    // PerformChampionAttack returns the direction that becomes the ally's new aim.
                    ally.AimDirection = PerformChampionAttack(ally.Clan, ally.Position, ally.AimDirection, false, target, 0.72f);
                    // Ally attacks are 8% slower than the base cooldown and never faster than
                    // 0.18 s.
                    ally.AttackCooldown = Math.Max(0.18, ally.Clan.Champion.AttackCooldown * AttackCooldownMultiplier() * 1.08);
                }

                // Enemy thresholds rise per slot: ability one needs any enemy, two needs more than
                // 2, and three needs more than 4 plus the third_skill upgrade. The callback lets
                // the called method write back the ally's last used slot.
                if (ally.AbilityOneCooldown <= 0 && _enemies.Count > 0)
                {
                    ActivateChampionAbilityWithUpgrades(ally.Clan, 1, ally.Position, ally.AimDirection, 0.68f, ally.LastAbilitySlot, next => ally.LastAbilitySlot = next, true);
                    // Base cooldowns are staggered by ally index before AbilityCooldown scales
                    // them, e.g. 10, 10.55 and 11.1 s for allies 0 to 2, so allies do not cast
                    // together.
                    ally.AbilityOneCooldown = AbilityCooldown(10 + index * 0.55);
                }
                if (ally.AbilityTwoCooldown <= 0 && _enemies.Count > 2)
                {
                    ActivateChampionAbilityWithUpgrades(ally.Clan, 2, ally.Position, ally.AimDirection, 0.68f, ally.LastAbilitySlot, next => ally.LastAbilitySlot = next, true);
                    ally.AbilityTwoCooldown = AbilityCooldown(15 + index * 0.75);
                }
                if (_majorUpgradeLevels["third_skill"] > 0 && ally.AbilityThreeCooldown <= 0 && _enemies.Count > 4)
                {
                    // The third ability combines a 70 point fort repair, 0.42x champion damage
                    // within 360 units and a 42 unit knockback within 380 units.
                    RepairFort(70f);
                    DamageEnemiesNear(ally.Position, 360f, ChampionDamage(ally.Clan, 0.42f), ally.Clan.Champion.Name ?? string.Empty, ChampionBasicDamageType(ally.Clan), true);
                    KnockEnemiesBack(ally.Position, 380f, 42f);
                    AddVfx("vfx.chain_arrow", ally.Position, 280f, 0.72);
                    ally.AbilityThreeCooldown = AbilityCooldown(20 + index);
                }
                if (_majorUpgradeLevels["flail_aura"] > 0 && ally.FlailTimer <= 0)
                {
                    // Melee cleave champions get a larger aura (160 against 112) that also pulses
                    // faster (0.42 s against 0.65 s).
                    int radius = ally.Clan.Champion.AttackStyle == AttackStyle.MeleeCleave ? 160 : 112;
                    DamageEnemiesNearWithMelee(ally.Position, radius, ChampionDamage(ally.Clan, 0.2f) * PassiveMeleeDamageMultiplier(), FortDefenseDamageSources.FlailAura, 64, 0.55f);
                    AddVfx("vfx.flail_aura", ally.Position, radius, 0.36);
                    ally.FlailTimer = ally.Clan.Champion.AttackStyle == AttackStyle.MeleeCleave ? 0.42 : 0.65;
                }
                // Tries all three technique slots on every frame. UseClanTechniqueForClan rejects
                // slots at level 0 or on cooldown, so each slot fires as soon as it is ready, and
                // automatic=true skips the HUD refresh.
                for (int slot = 1; slot <= 3; slot++)
                {
                    UseClanTechniqueForClan(ally.Clan.Id, ally.Position, ally.AimDirection, slot, true);
                }
            }
        }
    }

    private void SummonSparkTurret(Vector2 origin, Vector2 direction, int level)
    {
        // The cap on temporary turrets equals the level, with a minimum of one.
        int max = Math.Max(1, level);
        // Removes the turrets with the least time left until fewer than max are active, so the new
        // turret fits under the cap. Permanent turrets are neither counted nor removed here.
        // Expired entries still in the list also sort first and get
        // removed here.
        while (_sparkTurrets.Count(turret => !turret.IsPermanent && turret.SecondsRemaining > 0) >= max)
        {
            SparkTurretState oldest = _sparkTurrets.Where(turret => !turret.IsPermanent).OrderBy(turret => turret.SecondsRemaining).FirstOrDefault();
            if (oldest == null)
            {
                break;
            }
            _sparkTurrets.Remove(oldest);
        }
        // A zero direction falls back to Vector2.Up so Normalized never sees a zero vector.
        direction = direction.LengthSquared() <= 0 ? Vector2.Up : direction.Normalized();
        // Every turret already in the list rotates the offset angle by 2.399 rad, so successive
        // turrets land at different sides. For example, with 2 turrets at level 1 the angle is
        // 4.798 + 0.37 = 5.168 rad, the offset radius is 42 + 8 = 50, and the centre is 72 units
        // ahead of the origin.
        float side = _sparkTurrets.Count * 2.399f + level * 0.37f;
        Vector2 wantedPosition = origin + direction * 72f + new Vector2(Mathf.Cos(side), Mathf.Sin(side)) * (42 + level * 8);
        Vector2 position = ClampToCurrentArena(wantedPosition, 135f, 140f, 125f);
        // The lifetime comes from SparkTurretDurationSeconds; UpdateSparkTurrets counts it down.
        SparkTurretState turret = new(position, level, SparkTurretDurationSeconds(level))
        {
            AimDirection = direction
        };
        _sparkTurrets.Add(turret);
        AddVfx("ally.spark_turret", position, 96 + level * 14, 0.45);
        PlaySfx("technique.spark_turret", 1f, 0.08);
    }

    private void SummonThreeForgesWatching(Vector2 origin, Vector2 direction, int level)
    {
        // Recasting replaces the earlier permanent set instead of stacking another three turrets.
        _sparkTurrets.RemoveAll(turret => turret.IsPermanent);
        direction = direction.LengthSquared() <= 0 ? Vector2.Up : direction.Normalized();
        for (int index = 0; index < 3; index++)
        {
            // The three angles are -π/2, π/6 and 5π/6, placing the turrets evenly 210 units around
            // the fort with the first one straight up in Godot's y-down space.
            float angle = -Mathf.Pi / 2f + index * Mathf.Pi * 2f / 3f;
            Vector2 wantedPosition = FortPosition + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 210f;
            Vector2 position = ClampToCurrentArena(wantedPosition, 135f, 140f, 125f);
            // IsPermanent keeps these turrets out of the oldest-first eviction in
            // SummonSparkTurret. IsPermanent also exempts them from expiry in UpdateSparkTurrets.
            // Level is at least 3, and level 1 gives 3.
            _sparkTurrets.Add(new SparkTurretState(position, Math.Max(3, level + 2), double.PositiveInfinity)
            {
                AimDirection = direction,
                IsPermanent = true,
                IsLarge = true,
                FireCooldown = 0.1 + index * 0.12,
                StatusCycle = index
            });
            AddVfx("upgrade.mythic_tech_three_forges_watching", position, 150f, 0.7);
        }
        // Plays only if the matching mythic upgrade is owned.
        PlayMythicTechniqueSfx("tech_three_forges_watching");
    }

    private void UpdateSparkTurrets(double delta)
    {
        // Uses a manual index because expired turrets are removed mid-loop; the continue skips the
        // increment, so the element shifted into this slot is not skipped.
        int index = 0;
        while (index < _sparkTurrets.Count)
        {
            SparkTurretState turret = _sparkTurrets[index];
            // Permanent turrets start at positive infinity, which stays infinite after
            // subtraction, and the IsPermanent check keeps them regardless.
            turret.SecondsRemaining -= delta;
            if (!turret.IsPermanent && turret.SecondsRemaining <= 0)
            {
                _sparkTurrets.RemoveAt(index);
                AddVfx("vfx.oath_echo", turret.Position, 64f, 0.25);
                continue;
            }
            turret.FireCooldown -= delta;
            if (turret.FireCooldown <= 0)
            {
                EnemyState target = NearestEnemyInRange(turret.Position, 680 + turret.Level * 45);
                if (target == null)
                {
                    // With no enemy in range the turret rechecks after 0.22 s instead of waiting a
                    // full firing interval.
                    turret.FireCooldown = 0.22;
                }
                else
                {
                    Vector2 toTarget = target.Position - turret.Position;
                    turret.AimDirection = toTarget.LengthSquared() <= 0 ? Vector2.Up : toTarget.Normalized();
                    // Large turrets scale harder with level. A small level 2 turret deals 0.18 +
                    // 0.09 = 0.27x PlayerDamage, and a large level 3 turret deals 0.32 + 0.165 =
                    // 0.485x.
                    float damage = PlayerDamage() * (turret.IsLarge ? 0.32f + turret.Level * 0.055f : 0.18f + turret.Level * 0.045f);
                    int speed = 780 + turret.Level * 35;
                    double ttl = 0.22;
                    // The projectile lives long enough to cover the distance plus 0.08 s, and at
                    // least 0.22 s. At level 2 the speed is 850, so a target 600 units away gives
                    // 0.706 + 0.08 = 0.786 s.
                    double interceptTtl = Math.Max(ttl, turret.Position.DistanceTo(target.Position) / speed + 0.08);
                    string status = turret.IsPermanent ? $"Three Forges Watching {turret.StatusCycle % 4}" : "Spark Turret";
                    // Permanent turrets rotate Fire, Frost, Siege and Spirit by StatusCycle % 4,
                    // and the status label carries the same cycle index; temporary turrets always
                    // deal Fire.
                    FortDamageType elementalDamageType = turret.IsPermanent
                        ? (turret.StatusCycle % 4) switch { 0 => FortDamageType.Fire, 1 => FortDamageType.Frost, 2 => FortDamageType.Siege, _ => FortDamageType.Spirit }
                        : FortDamageType.Fire;
                    FireProjectile(turret.Position, turret.AimDirection, damage, ProjectileKind.Visual, interceptTtl, speed, status, damageType: elementalDamageType);
                    turret.StatusCycle++;
                    // The interval is (0.82 - 0.08·level) times the cadence multiplier, floored at
                    // 0.24 s for permanent turrets and 0.32 s for others. At level 3 it is 0.58 s
                    // before scaling.
                    turret.FireCooldown = Math.Max(turret.IsPermanent ? 0.24 : 0.32, (0.82 - turret.Level * 0.08) * PassiveCadenceMultiplier());
                }
            }
            index++;
        }
    }

    private void PlayMythicTechniqueSfx(string id)
    {
        // GetValueOrDefault treats an unknown id as level 0, so no sound plays for it.
        if (_majorUpgradeLevels.GetValueOrDefault(id) > 0)
        {
            // Replace removes every "tech_" occurrence, so "tech_three_forges_watching" becomes
            // "mythic_technique.three_forges_watching".
            PlaySfx("mythic_technique." + id.Replace("tech_", string.Empty, StringComparison.Ordinal), 1f, 0.35);
        }
    }

    /// <summary>
    /// Maps 23 technique ids to sound keys; any other id yields an empty string.
    /// </summary>
    private static string TechniqueSfxKey(string id) =>
        id switch
        {
            "ri_shield_throw" => "technique.shield_throw",
            "ri_oath_taunt" => "technique.oath_taunt",
            "ri_stone_guard" => "technique.stone_guard",
            "dorcha_shadow_mark" => "technique.shadow_mark",
            "dorcha_thorn_trap" => "technique.thorn_trap",
            "dorcha_raven_knives" => "technique.raven_knives",
            "darach_frostroot" => "technique.frostroot",
            "darach_grove_bloom" => "technique.grove_bloom",
            "darach_thorn_ward" => "technique.thorn_ward",
            "farraige_harpoon_tide" => "technique.harpoon_tide",
            "farraige_undertow_net" => "technique.undertow_net",
            "farraige_frozen_volley" => "technique.frozen_volley",
            "luatha_dash_strike" => "technique.dash_strike",
            "luatha_afterimage" => "technique.afterimage",
            "luatha_ember_feint" => "technique.ember_feint",
            "solais_lantern_lance" => "technique.lantern_lance",
            "solais_truth_prism" => "technique.truth_prism",
            "solais_oath_reveal" => "technique.oath_reveal",
            "ceardai_anvil_mine" => "technique.anvil_mine",
            "ceardai_rivet_storm" => "technique.rivet_storm",
            "siocain_mist_needle" => "technique.mist_needle",
            "siocain_frost_mirror" => "technique.frost_mirror",
            "siocain_lake_shatter_word" => "technique.lake_shatter_word",
            _ => string.Empty
        };

    private void UpdateClanTechniqueTimers(double delta)
    {
        // The keys are copied into the shared scratch list first, so values are written back
        // without changing the dictionary while its key collection is being enumerated.
        _stringScratch.Clear();
        foreach (string key in _clanAbilityTimers.Keys)
        {
            _stringScratch.Add(key);
        }

        foreach (string key in _stringScratch)
        {
            _clanAbilityTimers[key] = Math.Max(0, _clanAbilityTimers[key] - delta);
        }
    }

    /// <summary>
    /// Ticks the four passive pulses every frame; each one keeps its own timer and checks its own
    /// investment.
    /// </summary>
    private void UpdateWeakBuildFloorSystems(double delta)
    {
        UpdateWinterEngineFloor(delta);
        UpdateTechniqueEchoFloor(delta);
        UpdateChampionResolveFloor(delta);
        UpdateMusteringFloor(delta);
    }

    /// <summary>
    /// Winter investment is the sum of 13 regular upgrade levels and 6 major upgrade levels.
    /// </summary>
    private int WinterEngineLevel()
    {
        return _upgradeLevels["winter_tide"] + _upgradeLevels["sidhe_mist"] + _upgradeLevels["black_ice_moat"] +
               _upgradeLevels["winter_frost"] + _upgradeLevels["frostroot_grove"] + _upgradeLevels["frostroot_thicket"] +
               _upgradeLevels["rime_spear_shafts"] + _upgradeLevels["mist_slung_stones"] + _upgradeLevels["white_breath_watchtower"] +
               _upgradeLevels["black_ice_kill_zone"] + _upgradeLevels["ninth_wave_undertow"] + _upgradeLevels["ogham_hoarfrost"] +
               _upgradeLevels["raven_white_fog"] + _majorUpgradeLevels["white_breath"] + _majorUpgradeLevels["mist_sidhe"] +
               _majorUpgradeLevels["frozen_oath_rings"] + _majorUpgradeLevels["ninth_wave_freezes"] + _majorUpgradeLevels["white_road_geis"] +
               _majorUpgradeLevels["lake_remembers_winter"];
    }

    private void UpdateWinterEngineFloor(double delta)
    {
        int level = WinterEngineLevel();
        // The timer pauses with no investment or no enemies, so it resumes where it stopped
        // instead of firing at once.
        if (level <= 0 || _enemies.Count == 0)
        {
            return;
        }
        _winterEngineTimer -= delta;
        if (_winterEngineTimer > 0)
        {
            return;
        }
        _winterEnginePulses++;
        // The interval shrinks by 0.08 s per level from 2.75 s, reaching its 0.75 s floor at level
        // 25. Level 5 gives 2.35 s before cadence scaling.
        _winterEngineTimer = Math.Max(0.75, 2.75 - level * 0.08) * PassiveCadenceMultiplier();
        // Centres the pulse on the living enemy closest to the fort, and falls back to the fort
        // itself when none are alive.
        Vector2 center = _enemies.Where(enemy => enemy.Hp > 0).OrderBy(enemy => enemy.Position.DistanceTo(FortPosition)).FirstOrDefault()?.Position ?? FortPosition;
        int radius = 300 + level * 16;
        // For example, wave 10 at level 5 gives 18 + 5.5 + 25 = 48.5 before the potency
        // multiplier.
        float damage = (18 + _wave * 0.55f + level * 5) * PassiveSpellPotencyMultiplier();
        // Hits at most 10 + min(18, level) living enemies, nearest to the centre first. Level 5
        // gives a radius of 380 before AreaRadius and a cap of 15 targets.
        List<EnemyState> pulseTargets = _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(center) <= AreaRadius(radius)).OrderBy(enemy => enemy.Position.DistanceTo(center)).Take(10 + Math.Min(18, level)).ToList();
        foreach (EnemyState enemy in pulseTargets)
        {
            DealDamage(enemy, damage, FortDefenseDamageSources.WinterEngine, false, true, true, true);
            ApplyChill(enemy, 1.25 + level * 0.035);
            if (_upgradeLevels["sidhe_mist"] > 0 || _majorUpgradeLevels["mist_sidhe"] > 0 || _majorUpgradeLevels["lake_remembers_winter"] > 0)
            {
                ApplyMist(enemy, 1 + level * 0.025);
            }
        }
        // Every third pulse also freezes up to 1 + min(2, level / 6) chilled non-boss targets from
        // this pulse, so level 12 freezes up to 3.
        if (_winterEnginePulses % 3 == 0)
        {
            foreach (EnemyState frozen in pulseTargets.Where(enemy => !enemy.IsBoss && enemy.ChillSeconds > 0).Take(1 + Math.Min(2, level / 6)))
            {
                ApplyFreeze(frozen, 0.36 + level * 0.015);
            }
        }
        AddVfx("vfx.winter_engine_pulse", center, radius + 35, 0.42);
        PlaySfx("floor.winter_engine", 0.95f + _random.NextSingle() * 0.08f, 0.16);
    }

    /// <summary>
    /// Adds up the player clan's three technique upgrade levels, skipping slots with no ability id.
    /// </summary>
    private int ClanTechniqueInvestment()
    {
        int total = 0;
        for (int slot = 1; slot <= 3; slot++)
        {
            string id = ClanAbilityId(_clan.Id, slot);
            if (!string.IsNullOrEmpty(id))
            {
                total += _championUpgradeLevels.GetValueOrDefault(id);
            }
        }
        return total;
    }

    private void UpdateTechniqueEchoFloor(double delta)
    {
        int level = ClanTechniqueInvestment();
        if (level <= 0 || _enemies.Count == 0)
        {
            return;
        }
        _techniqueEchoTimer -= delta;
        if (_techniqueEchoTimer > 0)
        {
            return;
        }
        // The interval goes from 2.6 s down by 0.12 s per level to a 0.85 s floor. The timer
        // resets before the target check, so a frame with no living enemy still costs a full
        // interval.
        _techniqueEchoTimer = Math.Max(0.85, 2.6 - level * 0.12) * PassiveCadenceMultiplier();
        // Targets the living enemy nearest the player, not the fort.
        EnemyState target = _enemies.Where(enemy => enemy.Hp > 0).OrderBy(enemy => enemy.Position.DistanceTo(_playerPosition)).FirstOrDefault();
        if (target == null)
        {
            return;
        }
        float damage = PlayerDamage() * (0.28f + level * 0.045f);
        // The echo is an area of 0.28 + 0.045·level times PlayerDamage with radius 165 + 18·level,
        // credited to the slot 1 technique id. Level 4 gives 0.46x in a 237 unit radius.
        DamageClanTechniqueArea(target.Position, 165 + level * 18, damage, "Technique Echo", ClanAbilityId(_clan.Id, 1),
            12 + level, 0.55f);
        AddVfx("vfx.technique_echo_pulse", target.Position, 185 + level * 18, 0.42);
        PlaySfx("floor.technique_echo", 0.96f + _random.NextSingle() * 0.08f, 0.14);
    }

    private void UpdateChampionResolveFloor(double delta)
    {
        int level = ChampionBuildInvestment();
        if (level <= 0 || _enemies.Count == 0)
        {
            return;
        }
        _championResolveTimer -= delta;
        if (_championResolveTimer > 0)
        {
            return;
        }
        // The interval is 2.8 s minus 0.1 s per level, with a 0.9 s floor. Level 4 gives 2.4 s, a
        // 170 unit burst at 0.252x champion damage and an 11 point fort repair.
        _championResolveTimer = Math.Max(0.9, 2.8 - level * 0.1) * PassiveCadenceMultiplier();
        EnemyState target = _enemies.Where(enemy => enemy.Hp > 0).OrderBy(enemy => enemy.Position.DistanceTo(_playerPosition)).FirstOrDefault();
        if (target == null)
        {
            return;
        }
        DamageEnemiesNear(target.Position, 130 + level * 10, ChampionDamage(_clan, 0.18f + level * 0.018f), _clan.Champion.Name + " Resolve", ChampionBasicDamageType(_clan), true);
        RepairFort(3 + level * 2);
        AddVfx("vfx.champion_resolve_pulse", target.Position, 145 + level * 10, 0.34);
        PlaySfx("floor.champion_resolve", 0.96f + _random.NextSingle() * 0.08f, 0.14);
    }
    private void UpdateMusteringFloor(double delta)
    {
        int types = OwnedTroopTypes();
        // Needs at least two owned troop types.
        if (types < 2)
        {
            return;
        }
        _musteringPulseTimer -= delta;
        if (_musteringPulseTimer > 0)
        {
            return;
        }
        // The interval is 3.4 s minus 0.22 s per type, floored at 1.2 s. Each living troop heals
        // 10 + 5·types, so three types give 25 HP every 2.74 s before scaling.
        _musteringPulseTimer = Math.Max(1.2, 3.4 - types * 0.22) * PassiveCadenceMultiplier();
        // Heals and restores damage only for the first 48 living troops.
        // Damage is never lowered below its current value.
        foreach (TroopState troop in _troops.Where(troop => troop.Hp > 0).Take(48))
        {
            troop.Hp = Math.Min(troop.MaxHp, troop.Hp + 10 + types * 5);
            troop.Damage = Math.Max(troop.Damage, TroopDamage(troop.Kind));
        }
        // When no troop is alive, one temporary troop is summoned at a fixed offset from the fort
        // for each owned company upgrade.
        if (!_troops.Any(troop => troop.Hp > 0))
        {
            if (_upgradeLevels["warrior_patrol"] > 0)
            {
                SummonTemporaryTroop(TroopKind.Warrior, FortPosition + new Vector2(-120f, 140f), 6, 0.8f);
            }
            if (_upgradeLevels["spear_company"] > 0)
            {
                SummonTemporaryTroop(TroopKind.Spearman, FortPosition + new Vector2(120f, 140f), 6, 0.8f);
            }
            if (_upgradeLevels["slinger_camp"] > 0)
            {
                SummonTemporaryTroop(TroopKind.Slinger, FortPosition + new Vector2(0f, -180f), 6, 0.8f);
            }
        }
        // With 3 types and one mustering_grounds level, the pulse deals 10 + 21 + 12 = 43 before
        // the multiplier within 504 units of the fort.
        DamageEnemiesNear(FortPosition, 420 + types * 28, (10 + types * 7 + _majorUpgradeLevels["mustering_grounds"] * 12) * PassiveDamageMultiplier(), "Mustering Pulse", FortDamageType.Siege);
        AddVfx("vfx.mustering_pulse", FortPosition, 340 + types * 34, 0.46);
        PlaySfx("floor.mustering_pulse", 0.96f + _random.NextSingle() * 0.08f, 0.18);
    }

    /// <summary>
    /// Player entry point; casts from the player's position and aim.
    /// </summary>
    private bool UseClanTechnique(int slot, bool automatic = false)
    {
        return UseClanTechniqueForClan(_clan.Id, _playerPosition, _aimDirection, slot, automatic);
    }

    private bool UseClanTechniqueForClan(string clanId, Vector2 origin, Vector2 direction, int slot, bool automatic)
    {
        // Each gate returns false without starting a cooldown: wrong phase, no enemies, empty id,
        // zero level, or a running timer.
        if (_phase != GamePhase.Playing || _enemies.Count == 0)
        {
            return false;
        }
        string id = ClanAbilityId(clanId, slot);
        if (string.IsNullOrEmpty(id))
        {
            return false;
        }
        int level = EffectiveClanAbilityLevel(clanId, slot);
        if (level <= 0 || _clanAbilityTimers.GetValueOrDefault(id) > 0)
        {
            return false;
        }
        ApplyClanAbilityUpgrade(id, origin, direction, level);
        // The cooldown starts only after the technique is applied, scaled by the cadence
        // multiplier.
        _clanAbilityTimers[id] = ClanAbilityCooldown(id) * PassiveCadenceMultiplier();
        if (!automatic)
        {
            UpdateHud(true);
        }
        return true;
    }

    /// <summary>
    /// A clan's own level is used as is. For any other clan the player's level in the same slot is
    /// mirrored in, so an ally with slot 2 at 0 and a player with slot 2 at 3 casts at level 3.
    /// </summary>
    private int EffectiveClanAbilityLevel(string clanId, int slot)
    {
        string id = ClanAbilityId(clanId, slot);
        if (string.IsNullOrEmpty(id))
        {
            return 0;
        }
        int combatLevel = _championUpgradeLevels.GetValueOrDefault(id);
        if (clanId == _clan.Id)
        {
            return combatLevel;
        }
        string playerId = ClanAbilityId(_clan.Id, slot);
        int mirroredLevel = string.IsNullOrEmpty(playerId) ? 0 : _championUpgradeLevels.GetValueOrDefault(playerId);
        return Math.Max(combatLevel, mirroredLevel);
    }

    /// <summary>
    /// Looks up the chain or split branch as prefix + suffix. For other clans it takes the maximum
    /// with the player's branch, using the prefix of the player's slot 1 ability.
    /// </summary>
    private int EffectiveClanTechniqueBranchLevel(string abilityId, bool chain)
    {
        string prefix = ClanAbilityPrefix(abilityId);
        if (string.IsNullOrEmpty(prefix))
        {
            return 0;
        }
        string suffix = chain ? "_technique_chain" : "_technique_split";
        int combatLevel = _championUpgradeLevels.GetValueOrDefault(prefix + suffix);
        if (ClanAbilityClanId(abilityId) == _clan.Id)
        {
            return combatLevel;
        }
        string playerPrefix = ClanAbilityPrefix(ClanAbilityId(_clan.Id, 1));
        return string.IsNullOrEmpty(playerPrefix)
            ? combatLevel
            : Math.Max(combatLevel, _championUpgradeLevels.GetValueOrDefault(playerPrefix + suffix));
    }

    /// <summary>
    /// Three heavy techniques use 8.2 s, ids ending in "3" use 6.6 s, and the rest use 5.4 s,
    /// before cadence scaling in UseClanTechniqueForClan.
    /// </summary>
    private static double ClanAbilityCooldown(string id)
    {
        return id switch
        {
            "ri_stone_guard" or "darach_grove_bloom" or "ceardai_rivet_storm" => 8.2,
            _ when id.EndsWith("3", StringComparison.Ordinal) => 6.6,
            _ => 5.4
        };
    }
}
