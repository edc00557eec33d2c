/*
 * Runs each clan's two champion abilities and the timed effects and field, projectile and damage
 * calls they start. It also ticks cooldowns, effect timers and queued oath echoes, handles the
 * fort's last-chance recovery, and builds the stacked multipliers for enemy speed, damage taken by
 * enemies and damage taken by the fort. Effects live in _effectTimers under string ids: AddEffect
 * writes them, UpdateEffects counts them down and removes them, and HasEffect is how the abilities
 * and multiplier methods read them. UpdateOathEchoes replays an ability through
 * ActivateChampionAbility when an echo's delay runs out. Each multiplier is a product of
 * independently clamped factors.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Switches on clan.Id and then on slot. An unlisted clan id, or a slot other than 1 or 2, does
    /// nothing. damageScale multiplies damage, repair and knockback, while effect and field
    /// durations use amp instead.
    /// </summary>
    private void ActivateChampionAbility(
        ClanDefinition clan,
        int slot,
        Vector2 origin,
        Vector2 aimDirection,
        float damageScale)
    {
        // amp is damageScale clamped to at least 1, so a weak cast never shortens durations. For
        // example, damageScale 0.6 gives damage ×0.6, but amp is 1.0 and durations stay unscaled.
        var amp = Math.Max(1.0, damageScale);
        // The damage type is resolved once per cast and passed to every damage call in the chosen
        // branch.
        var championAbilityType = ChampionAbilityDamageType(clan, slot);
        switch (clan.Id)
        {
            case "clan.ri":
                if (slot == 1)
                {
                    AddEffect("shield_wall", AbilityDuration(8) * amp);
                    // Damage rises by 8 per ability_power level before scaling. At level 2 with
                    // scale 1, that is 42 + 16 = 58.
                    DamageEnemiesNear(origin, 126, (42 + _championUpgradeLevels["ability_power"] * 8) * damageScale, FortDefenseDamageSources.ShieldWall, championAbilityType, true, FortDamageCategory.Auto);
                    AddVfx("vfx.shield_wall", origin, 132, 0.8);
                }
                else if (slot == 2)
                {
                    RepairFort(150 * damageScale);
                    // Knockback strength is 62 + 16 × scale, so scale 1 gives 78 and scale 2 gives
                    // 94.
                    KnockEnemiesBack(FortPosition, 150, 62 + 16 * damageScale);
                    AddVfx("vfx.shield_wall", FortPosition, 170, 0.8);
                }
                break;
            case "clan.dorcha":
                if (slot == 1)
                {
                    AddBlackthornSnareField(FortPosition, 360, AbilityDuration(8) * amp);
                    // The snare field uses a 360 radius, and the damage pulse reaches only 260
                    // around the fort.
                    DamageEnemiesNear(FortPosition, 260, 28 * damageScale, "Blackthorn Snare", championAbilityType);
                    AddVfx("vfx.blackthorn_snare", FortPosition, 280, 0.95);
                }
                else if (slot == 2)
                {
                    // Exposed here is per enemy within 760 of the fort. EnemyDamageTakenMultiplier
                    // reads it through ExposedSeconds.
                    ApplyExposedNear(FortPosition, 760, AbilityDuration(7) * amp, 70);
                    AddVfx("vfx.truth_beam", origin, 180, 0.65);
                }
                break;
            case "clan.darach":
                if (slot == 1)
                {
                    // Oak ward has two effects in this file: UpdateEffects heals the fort over
                    // time while it is active, and FortDamageMultiplier cuts incoming damage to
                    // 0.78.
                    AddEffect("oak_ward", AbilityDuration(10) * amp);
                    RepairFort(70 * damageScale);
                }
                else if (slot == 2)
                {
                    AddRootbindField(FortPosition, 430, AbilityDuration(7) * amp);
                    DamageEnemiesNear(FortPosition, 300, 24 * damageScale, "Rootbind", championAbilityType);
                    AddVfx("vfx.rootbind", FortPosition, 320, 0.95);
                }
                break;
            case "clan.farraige":
                if (slot == 1)
                {
                    AddTideChannelField(FortPosition, 460, AbilityDuration(8) * amp);
                    KnockEnemiesBack(FortPosition, 220, 50 + 14 * damageScale);
                    // This deals only 12% of the champion's hit, because the main effects of this
                    // cast are the slow field and the knockback.
                    DamageEnemiesNear(FortPosition, 240, ChampionDamage(clan, damageScale) * 0.12f, FortDefenseDamageSources.TideChannel, championAbilityType);
                    AddVfx("vfx.tide_wave", FortPosition, 300, 0.85);
                }
                else if (slot == 2)
                {
                    // Fires five arrows at angle offsets of −0.36, −0.18, 0, 0.18 and 0.36 radians
                    // around the aim. Each arrow carries 1.15× champion damage.
                    for (var shot = -2; shot <= 2; shot++)
                    {
                        FireProjectile(origin, aimDirection.Rotated(shot * 0.18f), ChampionDamage(clan, damageScale) * 1.15f, ProjectileKind.ChampionArrow, 1, 620, clan.Champion.Name, damageType: championAbilityType);
                    }
                }
                break;
            case "clan.luatha":
                if (slot == 1)
                {
                    AddEffect("swift_rush", AbilityDuration(7) * amp);
                }
                else if (slot == 2)
                {
                    // The only filter is health at or below half of MaxHp. The order of _enemies
                    // decides which eight are hit, not their remaining health.
                    foreach (var enemy in _enemies.Where(enemy => enemy.Hp <= enemy.MaxHp * 0.50f).Take(8))
                    {
                        DealDamage(enemy, ChampionDamage(clan, damageScale) * 1.6f, "Name-Thread Execute", false, championAbilityType);
                    }
                }
                break;
            case "clan.solais":
                if (slot == 1)
                {
                    AddEffect("truth_beacon", AbilityDuration(9) * amp);
                    ApplyExposedNear(FortPosition, 720, AbilityDuration(6) * amp, 64);
                    AddVfx("vfx.truth_beam", origin, 240, 0.7);
                }
                else if (slot == 2)
                {
                    // Every enemy the IsInBeam test accepts along 620 units of the aim is hit,
                    // with no cap on count. The VFX is centred 250 units down the normalized aim.
                    foreach (var enemy in _enemies.Where(enemy => IsInBeam(enemy.Position, origin, aimDirection, 620)))
                    {
                        DealDamage(enemy, ChampionDamage(clan, damageScale) * 2.1f, "Piercing Revelation", false, championAbilityType);
                    }
                    AddVfx("vfx.truth_beam", origin + aimDirection.Normalized() * 250, 320, 0.55);
                }
                break;
            case "clan.ceardai":
                if (slot == 1)
                {
                    AddEffect("forge_overdrive", AbilityDuration(9) * amp);
                    _towerTimer = 0;
                    AddVfx("vfx.forge_burst", origin, 220, 0.8);
                }
                else if (slot == 2)
                {
                    RepairFort(210 * damageScale);
                    // Raises palisade to at least level 1 and never lowers a higher level.
                    _upgradeLevels["palisade"] = Math.Max(_upgradeLevels["palisade"], 1);
                    AddVfx("vfx.forge_burst", FortPosition, 210, 0.8);
                }
                break;
            case "clan.siocain":
                if (slot == 1)
                {
                    // Hits up to 60 living enemies within AreaRadius(640) of the fort. Durations
                    // grow with ability_power; at level 5, mist lasts 3.4 + 1.4 = 4.8 and chill
                    // lasts 1.9 + 0.9 = 2.8.
                    foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(640)).Take(60))
                    {
                        ApplyMist(enemy, 3.4 + _championUpgradeLevels["ability_power"] * 0.28);
                        ApplyChill(enemy, 1.9 + _championUpgradeLevels["ability_power"] * 0.18);
                        ApplySlowIndicator(enemy, 2.1);
                        DealDamage(enemy, ChampionDamage(clan, damageScale) * 0.26f, "White Fog Veil", false, championAbilityType);
                    }
                    RepairFort(35 * damageScale);
                    AddVfx("vfx.sidhe_mist_field", FortPosition, 680, 1.05);
                    PlaySfx("ability.white_fog_veil", 1f, 0.2f);
                }
                else if (slot == 2)
                {
                    foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(480)).Take(44))
                    {
                        // ChillSeconds is read before this cast applies anything. Chilled
                        // non-bosses freeze, and bosses always fracture for 2.0 whether chilled or
                        // not. Everyone else gets chilled, so casting White Fog Veil first lets
                        // Black Ice Seal freeze the field.
                        if (enemy.ChillSeconds > 0 && !enemy.IsBoss)
                        {
                            ApplyFreeze(enemy, 1.1 + _championUpgradeLevels["ability_power"] * 0.12);
                        }
                        else if (enemy.IsBoss)
                        {
                            ApplyFracture(enemy, 2.0);
                        }
                        else
                        {
                            ApplyChill(enemy, 1.4 + _championUpgradeLevels["ability_power"] * 0.10);
                        }
                        // Damage lands in all three branches, after the status has been applied.
                        DealDamage(enemy, ChampionDamage(clan, damageScale) * 0.72f, "Black Ice Seal", false, championAbilityType);
                    }
                    AddVfx("vfx.black_ice_patch", FortPosition, 520, 0.92);
                    PlaySfx("ability.black_ice_seal", 1f, 0.2f);
                }
                break;
        }
    }

    /// <summary>
    /// Decrements every ability and manual-attack cooldown by delta, clamped at zero so they never
    /// go negative.
    /// </summary>
    private void UpdateEffects(double delta)
    {
        _abilityOneCooldown = Math.Max(0, _abilityOneCooldown - delta);
        _abilityTwoCooldown = Math.Max(0, _abilityTwoCooldown - delta);
        _abilityThreeCooldown = Math.Max(0, _abilityThreeCooldown - delta);
        _manualAttackCooldown = Math.Max(0, _manualAttackCooldown - delta);
        // Keys are copied to a reused scratch list first, because writing to or removing from a
        // Dictionary while enumerating its Keys throws.
        _stringScratch.Clear();
        foreach (var key in _effectTimers.Keys) _stringScratch.Add(key);
        foreach (var key in _stringScratch)
        {
            var value = _effectTimers.GetValueOrDefault(key) - delta;
            // An effect whose remaining time reaches zero or below is removed, so HasEffect
            // reports it as gone from then on.
            if (value <= 0) _effectTimers.Remove(key);
            else _effectTimers[key] = value;
        }
        // Oak ward heals 14 per second of delta. At a delta of about 0.0167 (60 frames per
        // second), that is roughly 0.23 per frame.
        if (HasEffect("oak_ward")) RepairFort(14 * (float)delta);
        _kingUnderStoneCooldown = Math.Max(0, _kingUnderStoneCooldown - delta);
    }

    private void UpdateOathEchoes(double delta)
    {
        // Iterates a snapshot so that finished echoes can be removed from _oathEchoes inside the
        // loop.
        _oathEchoUpdateScratch.Clear();
        _oathEchoUpdateScratch.AddRange(_oathEchoes);
        foreach (var echo in _oathEchoUpdateScratch)
        {
            echo.Delay -= delta;
            if (echo.Delay > 0) continue;
            // A due echo replays the ability with the clan, slot, origin, direction and scale
            // stored when it was queued. It is then removed, so each echo fires once.
            ActivateChampionAbility(echo.Clan, echo.Slot, echo.Origin, echo.Direction, echo.DamageScale);
            // The VFX radius grows 22 per oath_echo level, for example 204 at level 2.
            AddVfx("vfx.oath_echo", echo.Origin, 160 + _championUpgradeLevels["oath_echo"] * 22, 0.55);
            _oathEchoes.Remove(echo);
        }
    }

    /// <summary>
    /// Two recovery paths, checked in order. If king_every_stone is owned and enough waves have
    /// passed since it last fired, it fires and returns true, and king_under_stone is not
    /// consulted. Otherwise king_under_stone may fire, if it has rank, is off cooldown and a reroll
    /// or ember can be paid.
    /// </summary>
    private bool TryTriggerKingUnderStone()
    {
        if (_majorUpgradeLevels["king_every_stone"] > 0 && _wave - _kingEveryStoneLastWave >= KingEveryStoneCooldownWaves)
        {
            _kingEveryStoneLastWave = _wave;
            // Hit points are set to a fraction of max, never below 1, before the repair. At rank 1
            // that is 31% of max, and then RepairFort(310) adds on top.
            _fortHp = Math.Max(1, _fortMaxHp * (0.25f + _majorUpgradeLevels["king_every_stone"] * 0.06f));
            RepairFort(220 + _majorUpgradeLevels["king_every_stone"] * 90);
            foreach (var type in new[] { TroopKind.Warrior, TroopKind.Spearman, TroopKind.Slinger, TroopKind.Wolf, TroopKind.Spirit })
            {
                // Each of the five troop kinds summons the smaller of its desired count and 3 +
                // rank. At rank 1 that is at most four per kind.
                for (int i = 0, count = Math.Min(DesiredTroopCount(type), 3 + _majorUpgradeLevels["king_every_stone"]); i < count; i++)
                {
                    SummonTemporaryTroop(type, TroopSpawnPosition(type, i), 8.0, 0.9f);
                }
            }
            AddVfx("upgrade.mythic_king_every_stone", FortPosition, 520, 1.1);
            PlaySfx("relic.echo", 0.82f, 0.35f);
            return true;
        }

        // The rank sums the major upgrade level and the talent rank, so either source alone
        // unlocks this path.
        var kingUnderStoneRank = _majorUpgradeLevels["king_under_stone"] + TalentRank("ri_king_under_stone");
        if (kingUnderStoneRank <= 0 || _kingUnderStoneCooldown > 0) return false;
        if (_rerolls <= 0 && _embers <= 0) return false;
        // A reroll is spent first, and an ember only when no rerolls remain.
        if (_rerolls > 0) SetRerolls(_rerolls - 1);
        else _embers -= 1;
        // At rank 2, hit points become 0.10 + 0.07 = 17% of max.
        _fortHp = Math.Max(1, _fortMaxHp * (0.10f + kingUnderStoneRank * 0.035f));
        // The cooldown is 36 minus 3 per rank, floored at 16. Rank 2 gives 30, and rank 7 gives
        // 16, since 15 is raised to the floor.
        _kingUnderStoneCooldown = Math.Max(16, 36 - kingUnderStoneRank * 3);
        AddVfx("vfx.shield_wall", FortPosition, 420, 1.1);
        return true;
    }

    /// <summary>
    /// Keeps the longer of the remaining time and the new duration, so re-adding never shortens an
    /// effect. With 3 left, adding 8 gives 8; with 10 left, adding 8 stays at 10.
    /// </summary>
    private void AddEffect(string id, double duration)
    {
        _effectTimers[id] = Math.Max(_effectTimers.GetValueOrDefault(id), duration);
    }

    private bool HasEffect(string id)
    {
        // A missing id reads as 0 and therefore as inactive.
        return _effectTimers.GetValueOrDefault(id) > 0;
    }

    /// <summary>
    /// Factors multiply with no overall floor. Each Math.Max floor limits only its own term, so
    /// many stacked slows can push the result far below any single floor, and freeze alone gives
    /// ×0.05. Keys read with the indexer must already exist in the level dictionaries, or a
    /// KeyNotFoundException is thrown.
    /// </summary>
    private float EnemySpeedMultiplier(EnemyState enemy)
    {
        var multiplier = 1.0f;
        multiplier *= PreWaveScoutingEnemySpeedMultiplier(enemy);
        if (enemy.BlackthornFieldSlowSeconds > 0) multiplier *= enemy.BlackthornFieldSlowMultiplier;
        if (enemy.RootbindFieldSlowSeconds > 0) multiplier *= enemy.RootbindFieldSlowMultiplier;
        if (enemy.TideChannelFieldSlowSeconds > 0) multiplier *= enemy.TideChannelFieldSlowMultiplier;
        if (enemy.TideMoatFieldSlowSeconds > 0) multiplier *= enemy.TideMoatFieldSlowMultiplier;
        if (enemy.TideGateFieldSlowSeconds > 0) multiplier *= enemy.TideGateFieldSlowMultiplier;
        if (enemy.FreezeSeconds > 0) multiplier *= 0.05f;
        // With winter_tide at 2 and black_ice_moat at 0, the chill factor is 0.88 − 0.07 = 0.81.
        // Its floor is 0.62.
        if (HasChillStatus(enemy)) multiplier *= Math.Max(0.62f, 0.88f - _upgradeLevels["winter_tide"] * 0.035f - _upgradeLevels["black_ice_moat"] * 0.025f);
        if (HasMistStatus(enemy)) multiplier *= Math.Max(0.70f, 0.92f - _upgradeLevels["sidhe_mist"] * 0.030f - _majorUpgradeLevels["mist_sidhe"] * 0.025f);
        if (enemy.FractureSeconds > 0) multiplier *= Math.Max(0.72f, 0.94f - _majorUpgradeLevels["stonebreaker_geis"] * 0.035f);
        if (_upgradeLevels["blackthorn_stakes"] > 0 && enemy.Position.DistanceTo(FortPosition) <= 520)
        {
            multiplier *= Math.Max(0.50f, 1.0f - _upgradeLevels["blackthorn_stakes"] * 0.08f - TalentRank("dorcha_blackthorn_snare") * 0.025f);
        }
        if (_upgradeLevels["boar_tusks"] > 0 && enemy.Position.DistanceTo(FortPosition) <= 420)
        {
            multiplier *= Math.Max(0.72f, 1.0f - _upgradeLevels["boar_tusks"] * 0.045f);
        }
        // Druid thicket reaches out to 1250 from the fort, the widest positional slow here, and is
        // not passed through AreaRadius.
        if (_upgradeLevels["druid_thicket"] > 0 && enemy.Position.DistanceTo(FortPosition) <= 1250)
        {
            multiplier *= Math.Max(0.58f, 1.0f - _upgradeLevels["druid_thicket"] * 0.055f);
        }
        if (_upgradeLevels["wolf_moon_howl"] > 0 && enemy.Position.DistanceTo(WolfPackCenter()) <= AreaRadius(320 + _upgradeLevels["wolf_moon_howl"] * 40))
        {
            multiplier *= Math.Max(0.64f, 1.0f - _upgradeLevels["wolf_moon_howl"] * 0.07f);
        }
        if (_upgradeLevels["sidhe_gatehouse"] > 0 && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(460 + _upgradeLevels["sidhe_gatehouse"] * 35))
        {
            multiplier *= Math.Max(0.70f, 1.0f - _upgradeLevels["sidhe_gatehouse"] * 0.05f);
        }
        if (_upgradeLevels["sacred_grove"] > 0 && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(760))
        {
            multiplier *= Math.Max(0.66f, 1.0f - _upgradeLevels["sacred_grove"] * 0.045f);
        }
        // Marshland has no distance check and slows every enemy.
        if (_upgradeLevels["marshland"] > 0) multiplier *= Math.Max(0.64f, 1.0f - _upgradeLevels["marshland"] * 0.045f);
        if (_upgradeLevels["binding_ogham"] > 0 && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(680))
        {
            multiplier *= Math.Max(0.70f, 1.0f - _upgradeLevels["binding_ogham"] * 0.04f);
        }
        if (_upgradeLevels["heavy_fog"] > 0 && HasMistStatus(enemy))
        {
            multiplier *= Math.Max(0.66f, 1.0f - _upgradeLevels["heavy_fog"] * 0.035f - TalentRank("siocain_silent_mist") * 0.025f);
        }
        if (_upgradeLevels["winter_frost"] > 0 && HasChillStatus(enemy))
        {
            multiplier *= Math.Max(0.64f, 1.0f - _upgradeLevels["winter_frost"] * 0.035f - TalentRank("siocain_silent_mist") * 0.02f - TalentRank("siocain_lake_memory") * 0.025f);
        }
        if (_upgradeLevels["marsh_fog_trenches"] > 0 && HasMistStatus(enemy))
        {
            multiplier *= Math.Max(0.68f, 1.0f - _upgradeLevels["marsh_fog_trenches"] * 0.035f);
        }
        // Realm echo keys use GetValueOrDefault, so a missing key counts as level 0.
        var realmSea = _upgradeLevels.GetValueOrDefault("realm_echo_drowned_sea_road_kelp_fettered_gate");
        if (realmSea > 0 && (HasMistStatus(enemy) || HasChillStatus(enemy) || enemy.SlowIndicatorSeconds > 0))
        {
            multiplier *= Math.Max(0.82f, 1f - realmSea * 0.035f);
        }
        var realmThorn = _upgradeLevels.GetValueOrDefault("realm_echo_blackthorn_grove_briar_snare");
        if (realmThorn > 0 && (enemy.FractureSeconds > 0 || enemy.SlowIndicatorSeconds > 0 || HasMistStatus(enemy) || HasChillStatus(enemy)))
        {
            multiplier *= Math.Max(0.80f, 1f - realmThorn * 0.040f);
        }
        // Support haste is the only speed-up, and it is ignored while the enemy is frozen.
        if (enemy.SupportHasteSeconds > 0 && enemy.FreezeSeconds <= 0) multiplier *= 1.12f;
        return multiplier;
    }

    /// <summary>
    /// Results above 1 increase damage taken. Each matching condition multiplies in, and the
    /// product is finally scaled by the enemy's base resistance.
    /// </summary>
    private float EnemyDamageTakenMultiplier(EnemyState enemy)
    {
        var multiplier = 1.0f;
        // Global and per-enemy exposed together still give a single 1.35 factor.
        if (HasEffect("exposed") || enemy.ExposedSeconds > 0) multiplier *= 1.35f;
        if (HasEffect("truth_beacon") && (enemy.Id == "enemy.bog_blight_walker" || enemy.Id == "enemy.dead_eye" || enemy.Id == "enemy.dead_eye_oathbow")) multiplier *= 1.25f;
        // The Solais talent bonus applies once if any of exposed, enemy exposure or truth beacon
        // holds.
        if (HasEffect("exposed") || enemy.ExposedSeconds > 0 || HasEffect("truth_beacon")) multiplier *= 1f + TalentRank("solais_truth_lantern") * 0.018f + TalentRank("solais_oath_reveal_branch") * 0.018f + TalentRank("solais_judgment_prism") * 0.030f + TalentRank("solais_fifth_light_capstone") * 0.040f;
        if (_upgradeLevels["ogham_kill_zone"] > 0 && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(500 + _upgradeLevels["ogham_kill_zone"] * 35))
        {
            multiplier *= 1.0f + _upgradeLevels["ogham_kill_zone"] * 0.045f;
        }
        // This second ogham_kill_zone check uses a fixed 540 radius. It adds the Dorcha talent
        // bonus on top of the level bonus above.
        if (_upgradeLevels["ogham_kill_zone"] > 0 && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(540))
        {
            multiplier *= 1f + TalentRank("dorcha_shadow_mark") * 0.012f + TalentRank("dorcha_blackthorn_snare") * 0.014f + TalentRank("dorcha_thorn_blood_bridge") * 0.016f + TalentRank("dorcha_moonless_truth") * 0.045f;
        }
        if (_upgradeLevels["boar_hunt_trophy"] > 0 && (enemy.IsLarge || enemy.Id.Contains("boar", StringComparison.OrdinalIgnoreCase)))
        {
            multiplier *= 1.0f + _upgradeLevels["boar_hunt_trophy"] * 0.08f;
        }
        if (enemy.IsBoss && _majorUpgradeLevels["boss_slayer"] > 0)
        {
            multiplier *= 1.0f + _majorUpgradeLevels["boss_slayer"] * 0.13f;
        }
        if (enemy.IsBoss && _upgradeLevels["oathbreaker_chain"] > 0)
        {
            multiplier *= 1.0f + _upgradeLevels["oathbreaker_chain"] * 0.07f;
        }
        // The elite factors apply once, even if an enemy is boss, large and named at the same
        // time.
        if (enemy.IsBoss || enemy.IsLarge || enemy.IsNamedEnemy || enemy.IsRivalChampion)
        {
            multiplier *= BossVowEliteDamageMultiplier();
            multiplier *= 1f + TalentRank("dorcha_named_witness") * 0.045f + TalentRank("luatha_name_thread") * 0.025f;
        }
        multiplier *= PreWaveScoutingDamageTakenMultiplier(enemy);
        if (_majorUpgradeLevels["critical_destiny"] > 0) multiplier *= 1.0f + _majorUpgradeLevels["critical_destiny"] * 0.03f;
        if (enemy.FractureSeconds > 0) multiplier *= 1.0f + _majorUpgradeLevels["stonebreaker_geis"] * 0.045f;
        if (_majorUpgradeLevels["sovereign_stone"] > 0 && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(560 + _majorUpgradeLevels["sovereign_stone"] * 45))
        {
            multiplier *= 1.0f + _majorUpgradeLevels["sovereign_stone"] * 0.045f;
        }
        if (_upgradeLevels["truth_ogham"] > 0 && enemy.Position.DistanceTo(FortPosition) <= AreaRadius(620))
        {
            multiplier *= 1.0f + _upgradeLevels["truth_ogham"] * 0.035f;
        }
        // Death ogham applies only at or below 35% of MaxHp. At level 2, that is ×1.11.
        if (_upgradeLevels["death_ogham"] > 0 && enemy.Hp <= enemy.MaxHp * 0.35f)
        {
            multiplier *= 1.0f + _upgradeLevels["death_ogham"] * 0.055f;
        }
        if (_upgradeLevels["camouflaged_pit"] > 0 && enemy.SlowIndicatorSeconds > 0)
        {
            multiplier *= 1.0f + _upgradeLevels["camouflaged_pit"] * 0.025f;
        }
        if (enemy.SlowIndicatorSeconds > 0 || HasChillStatus(enemy) || HasMistStatus(enemy))
        {
            multiplier *= 1f + TalentRank("darach_thorn_briar") * 0.022f + TalentRank("farraige_mist_sail_bridge") * 0.018f;
        }
        if (_upgradeLevels["cold_iron_forge"] > 0 && HasChillStatus(enemy))
        {
            multiplier *= 1.0f + _upgradeLevels["cold_iron_forge"] * 0.045f + TalentRank("ceardai_cold_iron_bridge") * 0.018f;
        }
        if (enemy.BurnSeconds > 0) multiplier *= 1f + TalentRank("ceardai_red_anvil_word") * 0.025f + TalentRank("ceardai_forge_of_names") * 0.045f;
        var realmSidhe = _upgradeLevels.GetValueOrDefault("realm_echo_sidhe_mound_spoken_names");
        if (realmSidhe > 0 && (enemy.ExposedSeconds > 0 || HasEffect("realm_sidhe_spoken_names")))
        {
            multiplier *= 1f + realmSidhe * 0.04f;
        }
        var realmFomorian = _upgradeLevels.GetValueOrDefault("realm_echo_fomorian_shore_giant_answering");
        if (realmFomorian > 0 && (enemy.IsBoss || enemy.IsLarge || IsWallBreakerEnemy(enemy)))
        {
            multiplier *= 1f + realmFomorian * 0.045f;
        }
        var realmRedAnvil = _upgradeLevels.GetValueOrDefault("realm_echo_red_anvil_threshold_red_anvil_word");
        if (realmRedAnvil > 0 && enemy.BurnSeconds > 0)
        {
            multiplier *= 1f + realmRedAnvil * 0.045f;
        }
        return multiplier * EnemyBaseResistanceMultiplier(enemy);
    }

    /// <summary>
    /// These static wrappers only forward to FortDefenseCombatSystem.
    /// </summary>
    private static float EnemyDamageTypeMultiplier(EnemyState enemy, FortDamageType type)
    {
        return FortDefenseCombatSystem.EnemyDamageTypeMultiplier(enemy, type);
    }

    private static float EnemyDamageCategoryMultiplier(EnemyState enemy, FortDamageCategory category)
    {
        return FortDefenseCombatSystem.EnemyDamageCategoryMultiplier(enemy, category);
    }

    private static float EnemyBaseResistanceMultiplier(EnemyState enemy)
    {
        return FortDefenseCombatSystem.EnemyBaseResistanceMultiplier(enemy);
    }

    /// <summary>
    /// The legacy overload converts a bare damage type into a profile and delegates.
    /// </summary>
    private float FortDamageMultiplier(FortDamageType incomingType = FortDamageType.Auto)
    {
        return FortDamageMultiplier(FortDamageProfile.FromLegacy(incomingType));
    }

    /// <summary>
    /// Results below 1 reduce damage to the fort. For example, shield wall alone gives 0.40.
    /// </summary>
    private float FortDamageMultiplier(FortDamageProfile incomingProfile)
    {
        var multiplier = 1.0f;
        if (HasEffect("shield_wall")) multiplier *= 0.40f;
        multiplier *= PreWaveScoutingFortDamageMultiplier(incomingProfile);
        if (HasEffect("oak_ward")) multiplier *= 0.78f;
        if (HasEffect("realm_sidhe_unclouded_ring")) multiplier *= 0.92f;
        if (HasEffect("realm_fomorian_broken_surf")) multiplier *= 0.90f;
        if (HasEffect("realm_red_anvil_mercy_hearth")) multiplier *= 0.92f;
        // Investment reduces damage by 1.8% per point, floored at 0.70, which is reached at about
        // 17 points.
        multiplier *= Math.Max(0.70f, 1.0f - ChampionBuildInvestment() * 0.018f);
        multiplier *= Math.Max(0.74f, 1.0f - TalentRank("ri_stone_wall") * 0.012f - TalentRank("ri_shield_crown") * 0.018f - TalentRank("ri_oathstone_bastion") * 0.030f - TalentRank("ri_fifth_wall") * 0.050f - TalentRank("darach_oak_ward_branch") * 0.012f - TalentRank("solais_lantern_wards") * 0.008f - TalentRank("solais_unclouded_ring") * 0.025f - TalentRank("consent_covenant") * 0.02f - TalentRank("fifth_peace_crown") * 0.025f);
        if (HasEffect("bard_song_defense")) multiplier *= Math.Max(0.66f, 0.91f - _upgradeLevels["bard_song"] * 0.016f - _upgradeLevels["bard_battle_hymn"] * 0.012f - _upgradeLevels["bard_hall"] * 0.008f);
        multiplier *= Math.Max(0.72f, 1.0f - _upgradeLevels["tide_moat"] * 0.04f);
        multiplier *= Math.Max(0.76f, 1.0f - _upgradeLevels["name_ribbon"] * 0.05f);
        multiplier *= Math.Max(0.72f, 1.0f - _championUpgradeLevels["fort_bond"] * 0.05f);
        // Scales with the number of owned troop types. At level 2 with four types, the factor is 1
        // − 0.2 = 0.8, floored at 0.62.
        multiplier *= Math.Max(0.62f, 1.0f - _upgradeLevels["stone_circle_bastion"] * OwnedTroopTypes() * 0.025f);
        // More allied champions deepen this. At level 1 with three allies, it is 1 − (0.025 +
        // 0.024) = 0.951.
        if (_majorUpgradeLevels["fifth_peace"] > 0) multiplier *= Math.Max(0.68f, 1.0f - _majorUpgradeLevels["fifth_peace"] * (0.025f + _alliedChampions.Count * 0.008f));
        if (_majorUpgradeLevels["great_palisade"] > 0) multiplier *= Math.Max(0.48f, 0.8f - _majorUpgradeLevels["great_palisade"] * 0.06f);
        if (_majorUpgradeLevels["standing_stones"] > 0) multiplier *= Math.Max(0.58f, 0.94f - _majorUpgradeLevels["standing_stones"] * 0.045f);
        if (_majorUpgradeLevels["tide_gate"] > 0) multiplier *= Math.Max(0.66f, 0.92f - _majorUpgradeLevels["tide_gate"] * 0.04f);
        // These upgrades share one floor of 0.42. Last stand morale counts only while fort hit
        // points are below 35% of max.
        multiplier *= Math.Max(0.42f, 1.0f - _upgradeLevels["shield_banner"] * 0.035f - _upgradeLevels["interlocking_shields"] * 0.035f - _upgradeLevels["kings_guard"] * 0.04f - _upgradeLevels["unbreakable_line"] * 0.035f - _upgradeLevels["chainmail"] * 0.025f - _upgradeLevels["reinforced_gates"] * 0.035f - _upgradeLevels["stone_walls"] * 0.025f - _upgradeLevels["clan_hall"] * 0.015f - (_fortHp < _fortMaxHp * 0.35f ? _upgradeLevels["last_stand_morale"] * 0.045f : 0));
        multiplier *= Math.Max(0.78f, 1f - _upgradeLevels.GetValueOrDefault("realm_echo_sidhe_mound_unclouded_ring") * 0.035f - _upgradeLevels.GetValueOrDefault("realm_echo_fomorian_shore_broken_surf") * 0.035f - _upgradeLevels.GetValueOrDefault("realm_echo_red_anvil_threshold_mercy_hearth") * 0.025f);
        if (HasEffect("morale_feast")) multiplier *= Math.Max(0.68f, 0.96f - _upgradeLevels["high_morale"] * 0.035f - _upgradeLevels["inspiring_leader"] * 0.028f);
        // Wall memory stacks add 1.5% each on top of the major level, floored at 0.58.
        if (HasEffect("wall_remembers")) multiplier *= Math.Max(0.58f, 1.0f - _majorUpgradeLevels["wall_remembers"] * 0.05f - _wallMemoryStacks * 0.015f);
        multiplier *= OghamFortDamageMultiplier();
        multiplier *= IncomingEnemyCategoryDefenseMultiplier(incomingProfile.Category);
        multiplier *= IncomingEnemyTypeDefenseMultiplier(incomingProfile.Type);
        var stableMultiplier = multiplier;
        // Early waves soften fort damage: wave 1 takes ×0.66, rising in steps to full damage from
        // wave 7. A stacked 0.5 on wave 3 becomes 0.39.
        var waveClimb = _wave switch
        {
            1 => 0.66f,
            2 => 0.72f,
            3 => 0.78f,
            4 => 0.84f,
            5 => 0.90f,
            6 => 0.95f,
            _ => 1.00f
        };
        multiplier = stableMultiplier * waveClimb;
        return multiplier;
    }
}
