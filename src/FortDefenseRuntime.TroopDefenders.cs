/*
 * Reacts to each enemy kill by applying talent effects, and runs the garrison troops each frame.
 * HandleTalentKillEffects first sorts the kill into a few flags: exposed, freeze, near the fort,
 * major target and field kill. Each talent block then fires on its rank, one or more of those
 * flags, and often a cadence taken from the running kill count `_kills` modulo a number.
 * UpdateTroopDefenders ages temporary troops and removes dead or expired ones. It then tops up
 * each kind through TrySpawnTroop against DesiredTroopCount, and finally moves and attacks using
 * NearestEnemyInRange. The methods share `_enemies`, `_troops`, `_kills`, `_wave` and the per-kind
 * spawn timers.
 */
using Godot;
using System;
using System.Linq;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// The method never returns early, so every talent block is checked in turn and one kill can
    /// trigger many of them. Target searches inside the blocks skip enemies whose Hp is zero or
    /// below.
    /// </summary>
    private void HandleTalentKillEffects(EnemyState defeated)
    {
        // A kill counts as exposed when the victim still had exposed time, or whenever the
        // truth_beacon effect is active, whatever the victim's own state.
        bool exposedKill = defeated.ExposedSeconds > 0f || HasEffect("truth_beacon");
        // A freeze kill is read broadly: real freeze time, mist, chill, or just a visible slow
        // indicator all qualify.
        bool freezeKill = defeated.FreezeSeconds > 0f || HasMistStatus(defeated) || HasChillStatus(defeated) || defeated.SlowIndicatorSeconds > 0f;
        bool nearFort = defeated.Position.DistanceTo(FortPosition) <= AreaRadius(520f);
        bool majorTarget = defeated.IsBoss || defeated.IsLarge || defeated.IsNamedEnemy || defeated.IsRivalChampion;
        // Unlike nearFort, this 650 threshold is not passed through AreaRadius, so it stays fixed
        // while the near-fort radius scales.
        bool fieldKill = defeated.Position.DistanceTo(FortPosition) >= 650f;
        int cartography = TalentRank("battlefield_cartography");
        // The cadence divisor is Math.Max(3, 8 - rank * 2). Rank 1 fires on every 6th kill, rank 2
        // on every 4th, and rank 3 or higher on every 3rd.
        if (cartography > 0 && fieldKill && _kills % Math.Max(3, 8 - cartography * 2) == 0)
        {
            ApplyExposedNear(defeated.Position, 220f + cartography * 55f, 1.2f + cartography * 0.25f, 4 + cartography * 2);
            AddTideChannelField(defeated.Position, 220f + cartography * 55f, 0.55f + cartography * 0.18f);
            AddVfx("ui.scouting.watch_stone", defeated.Position, 150f + cartography * 30f, 0.34f);
        }
        int hearthOath = TalentRank("ri_hearth_oath");
        // Repair only happens while the fort is below 72% of max HP. With a max of 1000 and HP of
        // 300, the fort is repaired, and the shield check below also passes.
        if (hearthOath > 0 && nearFort && _fortHp < _fortMaxHp * 0.72f)
        {
            RepairFort(5 + hearthOath * 4);
            // This test reads `_fortHp` after RepairFort has run, so it sees whatever value the
            // repair left.
            if (_fortHp < _fortMaxHp * 0.36f)
            {
                AddEffect("shield_wall", 0.45f + hearthOath * 0.12f);
            }
        }
        int falseBlameExposed = TalentRank("dorcha_false_blame_exposed");
        if (falseBlameExposed > 0 && exposedKill)
        {
            ApplyExposedNear(defeated.Position, 190f + falseBlameExposed * 55f, 1.6f + falseBlameExposed * 0.45f, 5 + falseBlameExposed * 3);
            // Damage grows with rank and wave. At rank 1 on wave 10 it is 10 + 2.8 + 8 = 20.8.
            DamageEnemiesNear(defeated.Position, 145f + falseBlameExposed * 36f, 10f + _wave * 0.28f + falseBlameExposed * 8f, FortDefenseDamageSources.FalseBlameExposed);
            AddVfx("vfx.truth_beam", defeated.Position, 180f + falseBlameExposed * 36f, 0.42f);
        }
        int shadowMarkLevel = TalentRank("dorcha_shadow_mark");
        // Besides exposed kills, this fires for kills within a scaled 540, slightly wider than the
        // 520 used for nearFort.
        if (shadowMarkLevel > 0 && (exposedKill || defeated.Position.DistanceTo(FortPosition) <= AreaRadius(540f)))
        {
            // Take caps the count in `_enemies` list order, not nearest first, so which enemies
            // bleed depends on list order.
            foreach (EnemyState mark in _enemies
                .Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(defeated.Position) <= AreaRadius(155f + shadowMarkLevel * 26f))
                .Take(3 + shadowMarkLevel))
            {
                ApplyBleed(mark, 8f + shadowMarkLevel * 5f + _wave * 0.18f, 2.4 + shadowMarkLevel * 0.2, FortDefenseDamageSources.ThornDebt);
            }
        }
        int moonlessTruthLevel = TalentRank("dorcha_moonless_truth");
        // "Raven" may appear anywhere in the last damage source name, in any letter case.
        if (moonlessTruthLevel > 0 && (exposedKill || defeated.LastDamageSource.Contains("Raven", StringComparison.OrdinalIgnoreCase)))
        {
            foreach (EnemyState mark in _enemies
                .Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(defeated.Position) <= AreaRadius(240f))
                .Take(4 + moonlessTruthLevel * 2))
            {
                ApplyBleed(mark, 18f + _wave * 0.45f + moonlessTruthLevel * 12f, 3.2 + moonlessTruthLevel * 0.4, FortDefenseDamageSources.ThornDebt);
            }

            TryGrantRavenTemporaryLuck(1 + moonlessTruthLevel, 18 + moonlessTruthLevel * 8);
        }
        int shieldCrownLevel = TalentRank("ri_shield_crown");
        // This uses the same cadence formula as cartography: every 6th, 4th or 3rd kill for ranks
        // 1, 2 and 3 or higher.
        if (shieldCrownLevel > 0 && nearFort && _kills % Math.Max(3, 8 - shieldCrownLevel * 2) == 0)
        {
            AddEffect("shield_wall", 0.75f + shieldCrownLevel * 0.25f);
            KnockEnemiesBack(FortPosition, 320f + shieldCrownLevel * 38f, 32f + shieldCrownLevel * 8f);
            AddVfx("vfx.shield_wall", FortPosition, 300f + shieldCrownLevel * 28f, 0.35f);
        }
        int livingRampartLevel = TalentRank("ri_living_rampart");
        if (livingRampartLevel > 0 && nearFort)
        {
            AddEffect("wall_remembers", 0.9f + livingRampartLevel * 0.22f);
            RepairFort(4 + livingRampartLevel * 3);
        }
        // The fifth wall block checks only that the talent is owned. Its numbers do not scale with
        // rank, only its damage scales with wave.
        if (TalentRank("ri_fifth_wall") > 0 && majorTarget)
        {
            DamageEnemiesNear(FortPosition, 440f, 26f + _wave * 0.55f, FortDefenseDamageSources.OathstoneBastion);
            AddEffect("shield_wall", 2.2f);
            AddVfx("vfx.shield_wall", FortPosition, 460f, 0.62f);
        }
        int oakWardLevel = TalentRank("darach_oak_ward_branch");
        if (oakWardLevel > 0 && freezeKill)
        {
            AddEffect("oak_ward", 0.8f + oakWardLevel * 0.28f);
            // Every chosen enemy gets both chill and a slow indicator. That counts as a freeze
            // condition, so their later deaths can chain these freeze-kill talents.
            foreach (EnemyState slow in _enemies.Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(defeated.Position) <= AreaRadius(180f + oakWardLevel * 32f)).Take(3 + oakWardLevel * 2))
            {
                ApplyChill(slow, 0.55 + oakWardLevel * 0.16);
                ApplySlowIndicator(slow, 0.6 + oakWardLevel * 0.12);
            }
        }
        int thornBriarLevel = TalentRank("darach_thorn_briar");
        if (thornBriarLevel > 0 && freezeKill)
        {
            DamageEnemiesNear(defeated.Position, 150f + thornBriarLevel * 26f, 8f + _wave * 0.2f + thornBriarLevel * 6f, FortDefenseDamageSources.BlackthornStakes);
            // The divisor is Math.Max(3, 7 - rank), so rank 1 places a rootbind field every 6th
            // kill and rank 4 or higher every 3rd. The damage above still happens on every freeze
            // kill.
            if (_kills % Math.Max(3, 7 - thornBriarLevel) == 0)
            {
                AddRootbindField(defeated.Position, 210f + thornBriarLevel * 32f, 0.7 + thornBriarLevel * 0.18);
            }
        }
        if (TalentRank("darach_fifth_peace_grove") > 0 && freezeKill)
        {
            AddEffect("oak_ward", 1.7f);
            RepairFort(18f);
            foreach (EnemyState slow in _enemies.Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(defeated.Position) <= AreaRadius(235f)).Take(5))
            {
                ApplyChill(slow, 1d);
                ApplySlowIndicator(slow, 1d);
            }
        }
        int tidecraftLevel = TalentRank("farraige_tidecraft");
        // This fires only when the last damage source name matches one of the projectile
        // substrings checked in IsProjectileTalentKill.
        if (tidecraftLevel > 0 && IsProjectileTalentKill(defeated))
        {
            Vector2 direction = defeated.Position - FortPosition;
            // A kill almost on top of the fort gives a near-zero vector with no usable direction,
            // so it falls back to pointing right before normalizing.
            if (direction.LengthSquared() <= 0.01f)
            {
                direction = Vector2.Right;
            }

            direction = direction.Normalized();
            // The line runs from the fort through the kill and ends a scaled 170 + 45 per rank
            // beyond it, so enemies behind the victim are in its path.
            DamageEnemiesInLine(
                FortPosition,
                defeated.Position + direction * AreaRadius(170f + tidecraftLevel * 45f),
                20 + tidecraftLevel * 5f,
                7f + _wave * 0.18f + tidecraftLevel * 4f,
                FortDefenseDamageSources.TideTalent,
                null,
                4 + tidecraftLevel * 2);
        }
        int seaGateLevel = TalentRank("farraige_sea_gate");
        if (seaGateLevel > 0 && freezeKill)
        {
            AddTideChannelField(defeated.Position, 190f + seaGateLevel * 28f, 0.65 + seaGateLevel * 0.18f);
            KnockEnemiesBack(defeated.Position, 170f + seaGateLevel * 24f, 18f + seaGateLevel * 5f);
        }
        int ninthWaveLevel = TalentRank("farraige_ninth_wave_choice");
        if (ninthWaveLevel > 0 && freezeKill)
        {
            foreach (EnemyState chill in _enemies.Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(defeated.Position) <= AreaRadius(190f + ninthWaveLevel * 30f)).Take(4 + ninthWaveLevel * 2))
            {
                ApplyChill(chill, 0.9 + ninthWaveLevel * 0.18);
                ApplyMist(chill, 0.7 + ninthWaveLevel * 0.16);
            }
        }
        int deepCurrentLevel = TalentRank("farraige_deep_current");
        if (deepCurrentLevel > 0 && freezeKill)
        {
            AddTideChannelField(defeated.Position, 240f + deepCurrentLevel * 38f, 0.9 + deepCurrentLevel * 0.35);
            KnockEnemiesBack(defeated.Position, 230f + deepCurrentLevel * 35f, 28f + deepCurrentLevel * 8f);
            foreach (EnemyState chill in _enemies.Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(defeated.Position) <= AreaRadius(185f + deepCurrentLevel * 30f)).Take(4 + deepCurrentLevel * 2))
            {
                ApplyMist(chill, 0.7 + deepCurrentLevel * 0.18);
            }
            AddVfx("vfx.tide_wave", defeated.Position, 210f + deepCurrentLevel * 34f, 0.42f);
        }
        // The capstone fires on every 4th kill, and only on freeze kills.
        if (TalentRank("farraige_drowned_gate_capstone") > 0 && freezeKill && _kills % 4 == 0)
        {
            DamageEnemiesNear(defeated.Position, 260f, 22f + _wave * 0.5f, FortDefenseDamageSources.TideTalent);
            AddTideChannelField(defeated.Position, 310f, 2d);
            AddVfx("vfx.tide_wave", defeated.Position, 310f, 0.55f);
        }
        int manyStepsBridgeLevel = TalentRank("luatha_many_steps_bridge");
        // The "Name-Thread" match here is case-sensitive (Ordinal). The championKill test further
        // down ignores case, so the two can disagree on letter case.
        if (manyStepsBridgeLevel > 0 && (defeated.LastDamageSource == _clan.Champion.Name || defeated.LastDamageSource.Contains("Name-Thread", StringComparison.Ordinal)))
        {
            Vector2 direction = defeated.Position - FortPosition;
            if (direction.LengthSquared() <= 0.01f)
            {
                direction = Vector2.Right;
            }

            // The troop appears 24 units beyond the kill, on the side away from the fort, with
            // lifetime and strength rising per rank.
            SummonTemporaryTroop(
                TroopKind.Warrior,
                defeated.Position + direction.Normalized() * 24f,
                2.6 + manyStepsBridgeLevel * 0.7,
                0.68f + manyStepsBridgeLevel * 0.08f);
            AddEffect("swift_rush", 0.55f + manyStepsBridgeLevel * 0.16f);
        }
        int solaisUnclouded = TalentRank("solais_unclouded_ring");
        if (solaisUnclouded > 0 && exposedKill)
        {
            AddEffect("truth_beacon", 0.9f + solaisUnclouded * 0.35f);
            ApplyExposedNear(defeated.Position, 230f + solaisUnclouded * 45f, 1.1f + solaisUnclouded * 0.25f, 4 + solaisUnclouded * 2);
        }
        int truthStoneLevel = TalentRank("solais_truth_lantern");
        if (truthStoneLevel > 0 && exposedKill)
        {
            DamageEnemiesNear(defeated.Position, 140f + truthStoneLevel * 25f, 9f + _wave * 0.22f + truthStoneLevel * 5f, FortDefenseDamageSources.SacredOgham);
        }
        int solaisWardsLevel = TalentRank("solais_lantern_wards");
        if (solaisWardsLevel > 0 && nearFort && exposedKill)
        {
            AddEffect("shield_wall", 0.45f + solaisWardsLevel * 0.12f);
            RepairFort(4 + solaisWardsLevel * 3);
        }
        int solaisNamedBridgeLevel = TalentRank("solais_named_lantern_bridge");
        if (solaisNamedBridgeLevel > 0 && majorTarget)
        {
            AddEffect("truth_beacon", 1.5f + solaisNamedBridgeLevel * 0.35f);
            RepairFort(12f + solaisNamedBridgeLevel * 8f);
        }
        if (TalentRank("solais_fifth_light_capstone") > 0 && exposedKill)
        {
            AddEffect("truth_beacon", 2f);
            DamageEnemiesNear(defeated.Position, 250f, 22f + _wave * 0.45f, FortDefenseDamageSources.SacredOgham);
            AddVfx("vfx.truth_beam", defeated.Position, 270f, 0.48f);
        }
        int sigeWatchpostLevel = TalentRank("ceardai_siege_rivets");
        if (sigeWatchpostLevel > 0 && IsWatchpostTalentKill(defeated))
        {
            AddEffect("forge_overdrive", 0.8f + sigeWatchpostLevel * 0.24f);
            DamageEnemiesNear(defeated.Position, 160f + sigeWatchpostLevel * 28f, 12f + _wave * 0.34f + sigeWatchpostLevel * 7f, FortDefenseDamageSources.MurderHoles);
            AddVfx("vfx.forge_burst", defeated.Position, 170f + sigeWatchpostLevel * 24f, 0.38f);
        }
        int livingIronLevel = TalentRank("ceardai_living_iron");
        if (livingIronLevel > 0 && HasBurnStatus(defeated))
        {
            RepairFort(8 + livingIronLevel * 6);
            // Every burning kill repairs the fort. A spearman is summoned only on kills that are a
            // multiple of Math.Max(3, 7 - rank).
            if (_kills % Math.Max(3, 7 - livingIronLevel) == 0)
            {
                SummonTemporaryTroop(TroopKind.Spearman, defeated.Position, 3d + livingIronLevel * 0.6, 0.7f + livingIronLevel * 0.06f);
            }
        }
        if (TalentRank("ceardai_forge_of_names") > 0 && (majorTarget || HasBurnStatus(defeated)))
        {
            foreach (EnemyState burn in _enemies.Where(enemy => enemy.Hp > 0f && enemy.Position.DistanceTo(defeated.Position) <= AreaRadius(220f)).Take(6))
            {
                ApplyBurn(burn, 9f + _wave * 0.28f, 3.2, FortDefenseDamageSources.ForgeOfNames);
            }
            AddVfx("vfx.fire_splash", defeated.Position, 245f, 0.5f);
        }
        // Shatter needs actual freeze time on the victim, not the broader freezeKill flag.
        if (TalentRank("siocain_shatter_vow") > 0 && defeated.FreezeSeconds > 0f)
        {
            // Shatter damage is at least 28, or 2.6% of the victim's max HP if larger. A victim
            // with 2000 max HP gives 52.
            ApplyFrostShatter(defeated.Position, 150f, Math.Max(28f, defeated.MaxHp * 0.026f), FortDefenseDamageSources.ShatterVow, 1f, true);
        }
        int winterMercyBridgeLevel = TalentRank("siocain_winter_mercy_bridge");
        if (winterMercyBridgeLevel > 0 && freezeKill)
        {
            RepairFort(5 + winterMercyBridgeLevel * 5);
            AddEffect("oak_ward", 0.45f + winterMercyBridgeLevel * 0.16f);
        }
        int memoryMercyLevel = TalentRank("memory_of_mercy");
        if (memoryMercyLevel > 0 && freezeKill && nearFort)
        {
            RepairFort(3 + memoryMercyLevel * 3);
            AddEffect("oak_ward", 0.35f + memoryMercyLevel * 0.18f);
        }
        // This needs a major, exposed or freeze kill, and fires only on every 5th kill.
        if (TalentRank("responsibility_record") > 0 && (majorTarget || exposedKill || freezeKill) && _kills % 5 == 0)
        {
            AddEffect("shield_wall", 0.9f);
            AddEffect("truth_beacon", 0.9f);
            AddTideChannelField(defeated.Position, 250f, 0.9);
            DamageEnemiesNear(defeated.Position, 210f, 12f + _wave * 0.32f, FortDefenseDamageSources.FifthPeaceCrown);
            AddVfx("vfx.truth_beam", defeated.Position, 225f, 0.38f);
        }
        // Warded gates fires every Math.Max(3, 9 - rank * 2) kills: every 7th at rank 1, every 5th
        // at rank 2, every 3rd from rank 3.
        if (TalentRank("ri_warded_gates") > 0 && nearFort && _kills % Math.Max(3, 9 - TalentRank("ri_warded_gates") * 2) == 0)
        {
            RepairFort(4 + TalentRank("ri_warded_gates") * 4);
            AddEffect("shield_wall", 0.5f + TalentRank("ri_warded_gates") * 0.18f);
        }
        if (TalentRank("ri_bastion_of_keeping") > 0 && majorTarget)
        {
            RepairFort(12f);
            AddEffect("wall_remembers", 1.5f);
            KnockEnemiesBack(FortPosition, 430f, 52f);
            AddVfx("vfx.shield_wall", FortPosition, 390f, 0.42f);
        }
        if (TalentRank("dorcha_spared_names") > 0 && (exposedKill || nearFort))
        {
            // This uses the capped loop helper rather than a LINQ query. It hits up to 3 + rank
            // living enemies in list order.
            ApplyTalentBleedNear(defeated.Position, 170f + TalentRank("dorcha_spared_names") * 28f, 8f + _wave * 0.16f + TalentRank("dorcha_spared_names") * 6f, 2.5 + TalentRank("dorcha_spared_names") * 0.25, 3 + TalentRank("dorcha_spared_names"));
        }
        if (TalentRank("dorcha_witness_lantern") > 0 && majorTarget)
        {
            ApplyExposedNear(defeated.Position, 270f, 2.4, 8);
            TryGrantRavenTemporaryLuck(2, 35);
            AddVfx("vfx.truth_beam", defeated.Position, 255f, 0.42f);
        }
        int mercifulCanopyLevel = TalentRank("darach_merciful_canopy");
        if (mercifulCanopyLevel > 0 && freezeKill && _kills % 3 == 0)
        {
            RepairFort(4 + mercifulCanopyLevel * 4);
            AddEffect("oak_ward", 0.55f + mercifulCanopyLevel * 0.2f);
        }
        if (TalentRank("darach_memory_blossom") > 0 && (majorTarget || freezeKill) && _kills % 4 == 0)
        {
            RepairFort(10f);
            HealGarrisonNear(FortPosition, 12f);
            AddEffect("wall_remembers", 1.3f);
            AddVfx("vfx.druid_splash", FortPosition, 260f, 0.4f);
        }
        int returnTideLevel = TalentRank("farraige_return_tide");
        if (returnTideLevel > 0 && freezeKill)
        {
            AddTideChannelField(defeated.Position, 190f + returnTideLevel * 30f, 0.45f + returnTideLevel * 0.2f);
            KnockEnemiesBack(defeated.Position, 175f + returnTideLevel * 30f, 18f + returnTideLevel * 7f);
        }
        if (TalentRank("farraige_harbor_of_memory") > 0 && IsProjectileTalentKill(defeated))
        {
            ApplyTalentMistNear(defeated.Position, 225f, 0.9, 6);
            AddEffect("shield_wall", 0.65f);
            AddVfx("vfx.tide_wave", defeated.Position, 240f, 0.4f);
        }
        int quickOathLevel = TalentRank("luatha_quick_oath");
        // Champion kills are those whose last damage source equals the champion's name or contains
        // "Name-Thread" in any case. Both talents below share this flag.
        bool championKill = defeated.LastDamageSource == _clan.Champion.Name || defeated.LastDamageSource.Contains("Name-Thread", StringComparison.OrdinalIgnoreCase);
        if (quickOathLevel > 0 && championKill)
        {
            AddEffect("swift_rush", 0.35f + quickOathLevel * 0.18f);
        }
        if (TalentRank("luatha_shared_momentum") > 0 && championKill && _kills % 4 == 0)
        {
            SummonTemporaryTroop(TroopKind.Warrior, defeated.Position, 3.6, 0.82f);
            HealGarrisonNear(defeated.Position, 10f);
            AddEffect("swift_rush", 0.9f);
        }
        int openHandLevel = TalentRank("solais_open_hand");
        if (openHandLevel > 0 && exposedKill)
        {
            // Sparing at least one named enemy this run adds a flat 3 to the repair, so rank 1
            // repairs 6, or 9 with a spare.
            RepairFort(3 + openHandLevel * 3 + (_namedEnemiesSparedThisRun > 0 ? 3 : 0));
        }
        if (TalentRank("solais_steadfast_candle") > 0 && exposedKill)
        {
            AddEffect("truth_beacon", 1.25f);
            DamageEnemiesNear(defeated.Position, 205f, 14f + _wave * 0.34f, FortDefenseDamageSources.SacredOgham);
            AddVfx("vfx.truth_beam", defeated.Position, 220f, 0.4f);
        }
        int sigeRivetLevel = TalentRank("ceardai_steady_rivet");
        // Watchpost sources and burning victims both qualify, so one burning kill by an archer
        // satisfies this test only once.
        if (sigeRivetLevel > 0 && (IsWatchpostTalentKill(defeated) || HasBurnStatus(defeated)))
        {
            DamageEnemiesNear(defeated.Position, 145f + sigeRivetLevel * 24f, 8f + _wave * 0.22f + sigeRivetLevel * 6f, FortDefenseDamageSources.SteadyRivet);
            AddEffect("forge_overdrive", 0.35f + sigeRivetLevel * 0.14f);
        }
        if (TalentRank("ceardai_bell_of_names") > 0 && (majorTarget || HasBurnStatus(defeated)))
        {
            RepairFort(12f);
            AddEffect("forge_overdrive", 1.2f);
            AddVfx("vfx.forge_burst", defeated.Position, 230f, 0.42f);
        }
        int waylightLevel = TalentRank("siocain_soft_blanket");
        // This fires on every even kill count, and only for freeze kills.
        if (waylightLevel > 0 && freezeKill && _kills % 2 == 0)
        {
            RepairFort(3 + waylightLevel * 3);
            AddEffect("oak_ward", 0.4f + waylightLevel * 0.18f);
        }
        // Like shatter vow, this requires real freeze time on the victim rather than freezeKill.
        if (TalentRank("siocain_last_thaw") > 0 && defeated.FreezeSeconds > 0f)
        {
            ApplyTalentChillNear(defeated.Position, 230f, 0.9, 6);
            RepairFort(8f);
            AddVfx("vfx.frost_shatter", defeated.Position, 240f, 0.42f);
        }
        // The crown needs a major, exposed or freeze kill and fires every 5th kill, the same gate
        // as responsibility_record above.
        if (TalentRank("fifth_peace_crown") > 0 && (majorTarget || exposedKill || freezeKill) && _kills % 5 == 0)
        {
            AddEffect("truth_beacon", 1.4f);
            AddEffect("oak_ward", 1f);
            AddTideChannelField(defeated.Position, 280f, 1d);
            DamageEnemiesNear(defeated.Position, 240f, 18f + _wave * 0.45f, FortDefenseDamageSources.FifthPeaceCrown);
            AddVfx("vfx.truth_beam", defeated.Position, 260f, 0.45f);
        }
    }

    /// <summary>
    /// Classifies by substring of the last damage source name, ignoring case; "Murder Holes" must
    /// include its space. Watchtower, Archer and Piercing also appear in IsProjectileTalentKill, so
    /// such kills count for both.
    /// </summary>
    private static bool IsWatchpostTalentKill(EnemyState defeated)
    {
        return defeated.LastDamageSource.Contains("Watchtower", StringComparison.OrdinalIgnoreCase)
            || defeated.LastDamageSource.Contains("Archer", StringComparison.OrdinalIgnoreCase)
            || defeated.LastDamageSource.Contains("Piercing", StringComparison.OrdinalIgnoreCase)
            || defeated.LastDamageSource.Contains("Murder Holes", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsProjectileTalentKill(EnemyState defeated)
    {
        return defeated.LastDamageSource.Contains("Arrow", StringComparison.OrdinalIgnoreCase)
            || defeated.LastDamageSource.Contains("Projectile", StringComparison.OrdinalIgnoreCase)
            || defeated.LastDamageSource.Contains("Slinger", StringComparison.OrdinalIgnoreCase)
            || defeated.LastDamageSource.Contains("Watchtower", StringComparison.OrdinalIgnoreCase)
            || defeated.LastDamageSource.Contains("Archer", StringComparison.OrdinalIgnoreCase)
            || defeated.LastDamageSource.Contains("Piercing", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scans `_enemies` in list order and stops once targetCap living enemies inside the scaled
    /// radius have bled. A cap of zero or less affects none. Squared distances avoid a square root
    /// per enemy.
    /// </summary>
    private void ApplyTalentBleedNear(Vector2 origin, float radius, float damage, double duration, int targetCap)
    {
        int affected = 0;
        float scaledRadius = AreaRadius(radius);
        float radiusSquared = scaledRadius * scaledRadius;
        for (int i = 0; i < _enemies.Count && affected < targetCap; i++)
        {
            EnemyState enemy = _enemies[i];
            if (enemy.Hp <= 0f)
            {
                continue;
            }

            if (enemy.Position.DistanceSquaredTo(origin) > radiusSquared)
            {
                continue;
            }

            ApplyBleed(enemy, damage, duration, FortDefenseDamageSources.ThornDebt);
            affected++;
        }
    }

    /// <summary>
    /// Same capped scan as ApplyTalentBleedNear, applying mist for the given duration instead of
    /// bleed.
    /// </summary>
    private void ApplyTalentMistNear(Vector2 origin, float radius, double duration, int targetCap)
    {
        int affected = 0;
        float scaledRadius = AreaRadius(radius);
        float radiusSquared = scaledRadius * scaledRadius;
        for (int i = 0; i < _enemies.Count && affected < targetCap; i++)
        {
            EnemyState enemy = _enemies[i];
            if (enemy.Hp <= 0f)
            {
                continue;
            }

            if (enemy.Position.DistanceSquaredTo(origin) > radiusSquared)
            {
                continue;
            }

            ApplyMist(enemy, duration);
            affected++;
        }
    }

    /// <summary>
    /// Same capped scan again, applying chill; the first targetCap living enemies in range by list
    /// order are chosen.
    /// </summary>
    private void ApplyTalentChillNear(Vector2 origin, float radius, double duration, int targetCap)
    {
        int affected = 0;
        float scaledRadius = AreaRadius(radius);
        float radiusSquared = scaledRadius * scaledRadius;
        for (int i = 0; i < _enemies.Count && affected < targetCap; i++)
        {
            EnemyState enemy = _enemies[i];
            if (enemy.Hp <= 0f)
            {
                continue;
            }

            if (enemy.Position.DistanceSquaredTo(origin) > radiusSquared)
            {
                continue;
            }

            ApplyChill(enemy, duration);
            affected++;
        }
    }

    /// <summary>
    /// The order of phases matters here. Lifetimes tick first, so expiry is seen in the same frame.
    /// Dead and expired troops are removed before spawning, so spawn counts see only survivors.
    /// Only then do the remaining troops act.
    /// </summary>
    private void UpdateTroopDefenders(double delta)
    {
        foreach (TroopState troop in _troops)
        {
            if (troop.IsTemporary)
            {
                // Clamping at zero keeps the later `<= 0` expiry test simple and stops the timer
                // going negative.
                troop.TemporarySeconds = Math.Max(0, troop.TemporarySeconds - delta);
            }
        }

        // Walking backwards lets RemoveAt delete entries without skipping the element that shifts
        // into the freed slot.
        for (int i = _troops.Count - 1; i >= 0; i--)
        {
            TroopState troop = _troops[i];
            if (troop.Hp <= 0)
            {
                // The defeat handler runs before removal. The local troop reference stays valid
                // after RemoveAt for the splash position.
                HandleTroopDefeated(troop);
                _troops.RemoveAt(i);
                AddVfx("vfx.blood_splash", troop.Position, 55f, 0.35f);
                PlaySfx(TroopDownSfx(troop.Kind), 0.9f + _random.NextSingle() * 0.12f, 0.12f);
            }
            else if (troop.IsTemporary && troop.TemporarySeconds <= 0)
            {
                // Expired temporary troops leave quietly, with no defeat handler and no down
                // sound, only an echo effect.
                _troops.RemoveAt(i);
                AddVfx("vfx.oath_echo", troop.Position, 65f, 0.28f);
            }
        }

        // Each kind has its own timer, passed by ref so TrySpawnTroop can count it down and reset
        // it after a spawn.
        TrySpawnTroop(TroopKind.Warrior, ref _warriorSpawnTimer, delta);
        TrySpawnTroop(TroopKind.Spearman, ref _spearmanSpawnTimer, delta);
        TrySpawnTroop(TroopKind.Slinger, ref _slingerSpawnTimer, delta);
        TrySpawnTroop(TroopKind.Wolf, ref _wolfSpawnTimer, delta);
        TrySpawnTroop(TroopKind.Spirit, ref _spiritSpawnTimer, delta);

        for (int i = 0; i < _troops.Count; i++)
        {
            TroopState troop = _troops[i];
            // Cooldowns tick for every troop, including named allies, before the named-ally branch
            // hands them off.
            troop.AttackCooldown = Math.Max(0, troop.AttackCooldown - delta);
            troop.RepositionTimer = Math.Max(0, troop.RepositionTimer - delta);
            troop.TraitCooldown = Math.Max(0, troop.TraitCooldown - delta);
            if (troop.IsNamedAlly)
            {
                UpdateNamedAllyTroop(troop, delta, i);
                continue;
            }

            // With no living enemy in reach, the troop drifts back toward its rally point.
            EnemyState target = NearestEnemyInRange(troop.Position, troop.Range);
            if (target == null)
            {
                MoveTroopToward(troop, TroopRallyPosition(troop), delta);
                continue;
            }

            Vector2 toTarget = target.Position - troop.Position;
            // The aim only changes when the target is not on top of the troop, so a zero vector
            // keeps the previous aim.
            if (toTarget.LengthSquared() > 0.01f)
            {
                troop.AimDirection = toTarget.Normalized();
            }
            // The troop closes in only when farther than Math.Max(42, 0.72 × range) and aims to
            // stop Math.Max(34, 0.58 × range) short. With range 100 it chases beyond 72 and halts
            // at 58.
            if (toTarget.Length() > Math.Max(42f, troop.Range * 0.72f))
            {
                MoveTroopToward(troop, target.Position - troop.AimDirection * Math.Max(34f, troop.Range * 0.58f), delta);
            }

            // Attacking does not wait for movement to finish, so a troop can strike while still
            // closing in.
            if (troop.AttackCooldown <= 0 && target.Hp > 0)
            {
                TroopAttack(troop, target);
                troop.AttackCooldown = GarrisonAttackCooldown(troop);
            }
        }
    }

    /// <summary>
    /// Spawns at most one troop of a kind per call. The timer only counts down while the kind is
    /// wanted, and smoke assist makes it four times faster.
    /// </summary>
    private void TrySpawnTroop(TroopKind kind, ref double timer, double delta)
    {
        int desired = DesiredTroopCount(kind);
        if (desired <= 0)
        {
            return;
        }

        timer -= delta * (_smokeAssist ? 4d : 1d);
        // When the timer has run out but the kind is already at capacity, the timer stays at or
        // below zero. The next loss is then replaced on the next call.
        if (timer > 0)
        {
            return;
        }

        int living = 0;
        int used = 0;
        // Dead troops of this kind were removed earlier in UpdateTroopDefenders, so here `used`
        // normally equals `living`.
        foreach (TroopState existing in _troops)
        {
            if (existing.Kind != kind)
            {
                continue;
            }

            used++;
            if (existing.Hp > 0)
            {
                living++;
            }
        }

        if (living >= desired)
        {
            return;
        }

        Vector2 spawn = TroopSpawnPosition(kind, used);
        // The new troop's spawn slot and its 0.15 + 0.03-per-existing argument both grow with the
        // number already present of this kind.
        _troops.Add(CreateClanTroop(kind, spawn, 1f, 0.15 + used * 0.03));
        timer = TroopSpawnInterval(kind);
        PlaySfx(TroopSpawnSfx(kind), 0.95f + _random.NextSingle() * 0.08f, 0.18f);
    }

    /// <summary>
    /// Only living enemies within range plus their own radius count, so large enemies are reached
    /// sooner. Any boss objective in reach wins over a closer ordinary enemy. The result is null
    /// when nothing qualifies.
    /// </summary>
    private EnemyState NearestEnemyInRange(Vector2 position, float range)
    {
        EnemyState nearest = null;
        EnemyState objective = null;
        float nearestDistance = float.MaxValue;
        float objectiveDistance = float.MaxValue;
        foreach (EnemyState enemy in _enemies)
        {
            if (enemy.Hp <= 0)
            {
                continue;
            }

            float enemyRange = range + enemy.Radius;
            // Squared distance is compared with the squared extended range, which avoids a square
            // root.
            float distance = enemy.Position.DistanceSquaredTo(position);
            if (distance > enemyRange * enemyRange)
            {
                continue;
            }

            if (enemy.IsBossObjective)
            {
                if (distance < objectiveDistance)
                {
                    objective = enemy;
                    objectiveDistance = distance;
                }
            }
            else if (distance < nearestDistance)
            {
                nearest = enemy;
                nearestDistance = distance;
            }
        }

        return objective ?? nearest;
    }

    /// <summary>
    /// Each kind wants zero troops until its base upgrade is owned, then sums weighted upgrade
    /// levels under a hard cap. Warrior patrol 2 with veterans 1 gives 2 + 4 + 2 = 8. Spirits also
    /// appear through memory charges or the dead hold gate. Charges add one spirit per 4, using
    /// integer division, up to 8; 30 charges add 7.
    /// </summary>
    private int DesiredTroopCount(TroopKind kind)
    {
        return kind switch
        {
            TroopKind.Warrior => _upgradeLevels["warrior_patrol"] <= 0 ? 0 : Math.Min(42, 2 + _upgradeLevels["warrior_patrol"] * 2 + _upgradeLevels["warrior_veterans"] * 2 + _upgradeLevels["warrior_company"] * 5 + _upgradeLevels["warrior_oath_banner"] * 3 + _upgradeLevels["young_warriors"] * 2 + _upgradeLevels["clan_muster"] * 3 + _majorUpgradeLevels["mustering_grounds"] * 3),
            TroopKind.Spearman => _upgradeLevels["spear_company"] <= 0 ? 0 : Math.Min(36, 2 + _upgradeLevels["spear_company"] * 2 + _upgradeLevels["hedge_spears"] * 4 + _upgradeLevels["veteran_phalanx"] * 2 + _upgradeLevels["elite_retinue"] * 2 + _majorUpgradeLevels["mustering_grounds"] * 2),
            TroopKind.Slinger => _upgradeLevels["slinger_camp"] <= 0 ? 0 : Math.Min(32, 2 + _upgradeLevels["slinger_camp"] * 2 + _upgradeLevels["storm_stones"] * 3 + _upgradeLevels["master_slingers"] * 2 + _upgradeLevels["clan_muster"] + _majorUpgradeLevels["mustering_grounds"] * 2),
            TroopKind.Wolf => _upgradeLevels["wolf_pack"] <= 0 ? 0 : Math.Min(34, WolfCount() + _majorUpgradeLevels["mustering_grounds"] * 2),
            TroopKind.Spirit => _upgradeLevels["ancestor_shrine"] <= 0 && _memorySpiritCharges <= 0 && _majorUpgradeLevels["dead_hold_gate"] <= 0 ? 0 : Math.Min(30, _upgradeLevels["ancestor_shrine"] * 2 + _upgradeLevels["hero_spirits"] * 2 + _upgradeLevels["champion_spirits"] * 3 + _upgradeLevels["spirit_army"] * 5 + _majorUpgradeLevels["dead_hold_gate"] * 4 + Math.Min(8, _memorySpiritCharges / 4)),
            _ => 0,
        };
    }
}
