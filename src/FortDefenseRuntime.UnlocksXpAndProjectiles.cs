/*
 * Runs persistent progression and projectile simulation for the fort defense runtime. Talent
 * spending and respec are gated by pending checkpoints, tree points, prerequisites, exclusions,
 * deeds and point pools, and each change is saved and then the UI is refreshed. Clan unlock
 * objectives and clan deeds are advanced from the current run's statistics, and run XP is computed
 * into a breakdown record that is later formatted as BBCode. Each frame, projectiles are swept
 * along their movement segment against spatial enemy buckets, and the projectile trails they leave
 * are ticked for area damage. Hit, expired and out-of-bounds projectiles are marked with zero life
 * and removed only after the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    private   bool   HasTalent(string id) => TalentRank(id) > 0;

    private   bool TalentPrerequisitesMet(TalentDefinition talent)
    {
        // A null prerequisite list means no requirements, and an empty list also passes because
        // All is true for an empty sequence.
        return talent.PrerequisiteTalentIds is null || talent.PrerequisiteTalentIds.All(HasTalent);
    }

    private   bool TalentChoiceBlocked(TalentDefinition talent)
    {
        // A null or empty exclusion list never blocks; owning any rank in one listed talent blocks
        // the choice.
        return talent.MutuallyExclusiveTalentIds is not null && talent.MutuallyExclusiveTalentIds.Any(HasTalent);
    }

    private   bool CanSpendTalent(string id)
    {
        // A pending checkpoint blocks all spending; RespecTalentTree applies the same rule.
        if (_availableCheckpoint is not null)
        {
            return false;
        }

        var talent = TalentById(id);
        if (talent is null || TalentRank(id) >= talent.MaxRank)
        {
            return false;
        }
        // Tree gating: with RequiredTreePoints 5 and only 4 points spent in that tree, the talent
        // cannot be bought yet.
        if (talent.RequiredTreePoints > 0 && SpentTreePoints(talent.TreeId) < talent.RequiredTreePoints)
        {
            return false;
        }
        if (!TalentPrerequisitesMet(talent) || TalentChoiceBlocked(talent))
        {
            return false;
        }
        if (!string.IsNullOrEmpty(talent.RequiredDeedId) && !IsClanDeedComplete(talent.RequiredDeedId))
        {
            return false;
        }
        // Global-tree talents draw only on global oath points and skip the clan checks; every
        // other talent needs a clan id, an unlocked clan, enough clan level and enough clan memory
        // points.
        if (talent.TreeId == GlobalTalentTreeId)
        {
            return AvailableGlobalOathPoints() >= TalentPointCost(talent);
        }
        return talent.ClanId is not null
            && IsClanUnlocked(talent.ClanId)
            && ClanLevel(talent.ClanId) >= talent.RequiredClanLevel
            && AvailableClanMemoryPoints(talent.ClanId) >= TalentPointCost(talent);
    }

    private   bool SpendTalentPoint(string id)
    {
        var talent = TalentById(id);
        // The talent is fetched here as well because its node kind picks the sound; CanSpendTalent
        // repeats the null check.
        if (talent is null || !CanSpendTalent(id))
        {
            return false;
        }
        // Each call adds exactly one rank; CanSpendTalent has already refused once the rank
        // reaches MaxRank.
        _talentRanks[id] = TalentRank(id) + 1;
        PlaySfx(TalentSpendSfxKey(talent), 1.0f, 0.12);
        // SaveBestWaves is called after every progression change in this file: spend, respec and
        // clan unlock.
        SaveBestWaves();
        RefreshTalentTree(id);
        return true;
    }

    /// <summary>
    /// Keystone and capstone nodes get their own sounds; every other node kind falls back to the
    /// generic spend key.
    /// </summary>
    private   static string TalentSpendSfxKey(TalentDefinition talent) =>
        talent.NodeKind switch
        {
            TalentNodeKind.Keystone => "talent.keystone",
            TalentNodeKind.Capstone => "talent.capstone",
            _ => "talent.spend",
        };

    /// <summary>
    /// Resets every talent of the tree to rank zero; when no talent in the tree had ranks it
    /// returns false without sound, save or refresh.
    /// </summary>
    private   bool RespecTalentTree(string treeId)
    {
        if (_availableCheckpoint is not null)
        {
            return false;
        }
        var changed = false;
        foreach (var talent in TalentDefinitions.Where(talent => talent.TreeId == treeId))
        {
            if (TalentRank(talent.Id) <= 0)
            {
                continue;
            }
            // The rank is set to zero rather than removed, so the key stays in _talentRanks.
            _talentRanks[talent.Id] = 0;
            changed = true;
        }
        if (!changed)
        {
            return false;
        }
        PlaySfx("talent.respec", 0.9f, 0.1d);
        SaveBestWaves();
        // First cannot fail here, because changed is true only if the tree contained at least one
        // talent.
        RefreshTalentTree(_selectedTalentTreeTalentId ?? TalentDefinitions.First(talent => talent.TreeId == treeId).Id);
        return true;
    }

    private   static ClanUnlockDefinition? ClanUnlockById(string clanId)
    {
        // If several definitions share a clan id, only the first is ever used.
        return ClanUnlockDefinitions.FirstOrDefault(unlock => unlock.ClanId == clanId);
    }

    private   static ClanDeedDefinition? FirstClanDeed(string clanId)
    {
        // Only the first deed defined for a clan is advanced by finished runs.
        return ClanDeedDefinitions.FirstOrDefault(deed => deed.ClanId == clanId);
    }

    private   bool IsStarterClan(string clanId)
    {
        return StarterClanIds.Contains(clanId);
    }

    /// <summary>
    /// A clan counts as unlocked when it is a starter, was claimed, or already has clan XP or a
    /// best wave, so a clan with recorded play stays unlocked without a claim.
    /// </summary>
    private   bool IsClanUnlocked(string clanId)
    {
        return IsStarterClan(clanId) ||
            _unlockedClanIds.Contains(clanId) ||
            _clanXpByClan.GetValueOrDefault(clanId) > 0 ||
            _bestWavesByClan.GetValueOrDefault(clanId) > 0;
    }

    private   int ClanUnlockProgress(string clanId)
    {
        return _clanUnlockProgress.GetValueOrDefault(clanId);
    }

    private   int ClanDeedProgress(string deedId)
    {
        return _clanDeedProgress.GetValueOrDefault(deedId);
    }

    private   bool IsClanDeedComplete(string deedId)
    {
        return _completedClanDeedIds.Contains(deedId);
    }

    private   bool CanClaimClanUnlock(string clanId)
    {
        var unlock = ClanUnlockById(clanId);
        return unlock is not null
            && !IsClanUnlocked(clanId)
            && ClanUnlockProgress(clanId) >= unlock.Target;
    }

    private   string ClanUnlockStatusText(string clanId)
    {
        var unlock = ClanUnlockById(clanId);
        if (unlock is null)
        {
            return IsClanUnlocked(clanId) ? "Unlocked" : "No unlock objective defined";
        }
        var progress = ClanUnlockProgress(clanId);
        // Status precedence: Unlocked beats Objective Ready, which beats Locked.
        var status = IsClanUnlocked(clanId) ? "Unlocked" : progress >= unlock.Target ? "Objective Ready" : "Locked";
        return $"{status}: {unlock.Name} - {ProgressBarText(progress, unlock.Target)} {unlock.ProgressLabel}. {unlock.ObjectiveText} {unlock.AlternateText}";
    }

    /// <summary>
    /// Ten-cell text bar; e.g. value 3 of target 8 gives 3.75 cells, rounded to 4: "[####------]
    /// 3/8". A target of zero is raised to 1, and over-target values show a full bar.
    /// </summary>
    private   static string ProgressBarText(int value, int target)
    {
        target = Math.Max(1, target);
        value = Math.Clamp(value, 0, target);
        var filled = Math.Clamp((int)MathF.Round(value / (float)target * 10f), 0, 10);
        return $"[{new string('#', filled)}{new string('-', 10 - filled)}] {value}/{target}";
    }

    private   bool TryClaimClanUnlock(string clanId)
    {
        if (!CanClaimClanUnlock(clanId))
        {
            return false;
        }
        // Claiming only adds the id to the unlocked set; IsClanUnlocked then reports true, so the
        // claim cannot repeat.
        _unlockedClanIds.Add(clanId);
        PlaySfx("progression.clan_unlocked", 1.0f, 0.2);
        SaveBestWaves();
        ShowClanSelect();
        return true;
    }

    /// <summary>
    /// Returns the progress actually added, capped at the target; e.g. 900 of 1000 plus 300 stores
    /// 1000 and returns 100. It returns 0 for an unknown clan, a non-positive amount or an already
    /// unlocked clan.
    /// </summary>
    private   int AddClanUnlockProgress(string clanId, int amount)
    {
        var unlock = ClanUnlockById(clanId);
        if (unlock is null || amount <= 0 || IsClanUnlocked(clanId))
        {
            return 0;
        }
        var before = ClanUnlockProgress(clanId);
        var after = Math.Clamp(before + amount, 0, unlock.Target);
        _clanUnlockProgress[clanId] = after;
        // The ready sound plays only on the step that crosses the target, not on later calls while
        // unclaimed.
        if (before < unlock.Target && after >= unlock.Target)
        {
            PlaySfx("progression.deed_ready", 1.0f, 0.35);
        }
        return after - before;
    }

    /// <summary>
    /// Unlike clan unlocks, a deed completes by itself once its target is reached; after that,
    /// further calls return 0 through the early exit.
    /// </summary>
    private   int AddClanDeedProgress(string deedId, int amount)
    {
        var deed = ClanDeedDefinitions.FirstOrDefault(item => item.Id == deedId);
        if (deed is null || amount <= 0 || IsClanDeedComplete(deedId))
        {
            return 0;
        }
        var before = ClanDeedProgress(deedId);
        var after = Math.Clamp(before + amount, 0, deed.Target);
        _clanDeedProgress[deedId] = after;
        if (after >= deed.Target)
        {
            _completedClanDeedIds.Add(deedId);
            PlaySfx("progression.deed_ready", 1.0f, 0.35);
        }
        return after - before;
    }

    /// <summary>
    /// Advances the unlock objective of every defined clan, then the first deed of the current clan
    /// only.
    /// </summary>
    private   void ProgressPersistentObjectivesFromRun()
    {
        ProgressClanUnlocksFromRun();
        var deed = FirstClanDeed(_clan.Id);
        if (deed is not null)
        {
            AddClanDeedProgress(deed.Id, ClanThemedRunProgress(_clan.Id));
        }
    }

    private   void ProgressClanUnlocksFromRun()
    {
        foreach (var unlock in ClanUnlockDefinitions)
        {
            // Clans that are already unlocked are skipped inside AddClanUnlockProgress, so their
            // run amount is discarded.
            AddClanUnlockProgress(unlock.ClanId, ClanUnlockRunProgress(unlock.ClanId));
        }
    }

    private   int ClanUnlockRunProgress(string clanId)
    {
        // Kills count in full from wave 8 onward and only a quarter before; e.g. 100 kills ending
        // at wave 5 give 25.
        var rivalKillBonus = _wave >= 8 ? _kills : Math.Max(0, _kills / 4);
        var eventBonus = _completedEventIds.Count * 120;
        var namedBonus = (_namedEnemiesSlainThisRun + _namedEnemiesSparedThisRun) * 120;
        // Example: playing clan.ri to wave 12 with 100 kills, no events and no named enemies gives
        // clan.dorcha (12-9)*80 = 240 plus 100/2 = 50, so 290. clan.luatha works on a much smaller
        // scale, and unknown ids return 0.
        return clanId switch
        {
            "clan.dorcha" => (_clan.Id is "clan.ri" or "clan.darach" ? Math.Max(0, _wave - 9) * 80 : 0)
                + (_completedEventIds.Contains("raven_omen") || _completedEventIds.Contains("wisp_lights") ? 520 : 0)
                + namedBonus
                + rivalKillBonus / 2,
            "clan.luatha" => (_wave >= 12 ? Math.Max(0, _wave - 6) : 0)
                + (_bossesDefeated > 0 && _rerollsUsedThisRun <= 1 ? 8 : 0)
                + (_embers > 0 && _wave >= 10 ? 2 : 0),
            "clan.solais" => (_completedEventIds.Contains("wisp_lights") ? 620 : 0)
                + (_completedRealmShiftIds.Count > 0 ? 420 : 0)
                + namedBonus
                + rivalKillBonus / 2,
            "clan.ceardai" => (HasAnyUpgrade("great_forge", "watchtower", "archer_post", "spark_turret", "outer_palisade_ring", "stone_outworks") ? rivalKillBonus / 2 + 280 : 0)
                + (_bossesDefeated > 0 && _fortHp >= _fortMaxHp * 0.4f ? 520 : 0)
                + eventBonus / 2,
            "clan.siocain" => _completedRealmShiftIds.Count > 0
                ? 1500
                : HasAnyUpgrade("winter_frost", "black_ice_moat", "frozen_oath_rings", "lake_remembers_winter", "heavy_fog", "driving_rain") ? rivalKillBonus / 2 + 240 : 0,
            _ => 0,
        };
    }

    private   int ClanThemedRunProgress(string clanId)
    {
        // Runs ending before wave 8 earn themed progress only for clan.luatha at wave 7, which
        // gives 7-6 = 1.
        if (_wave < 8)
        {
            return clanId == "clan.luatha" && _wave > 6
                ? Math.Max(0, _wave - 6)
                : 0;
        }

        var extraWaves = Math.Max(0, _wave - 8);
        // Example: wave 10, 200 kills, one boss and no events or realm shifts gives 200 + 2*55 +
        // 180 = 490.
        var rivalKillBonus = _kills + extraWaves * 55 + _bossesDefeated * 180 + _completedEventIds.Count * 100 + _completedRealmShiftIds.Count * 220;
        var namedBonus = (_namedEnemiesSlainThisRun + _namedEnemiesSparedThisRun) * 140;
        // Continuing that example, clan.ri gets 245, plus 170 if the fort kept at least 35% HP,
        // plus 300 if any listed defensive upgrade is owned.
        return clanId switch
        {
            "clan.ri" => rivalKillBonus / 2
                + (_fortHp >= _fortMaxHp * 0.35f ? extraWaves * 85 : 0)
                + (HasAnyUpgrade("palisade", "ward", "shield_banner", "reinforced_gates", "stone_walls") ? 300 : 0),
            "clan.dorcha" => rivalKillBonus / 2
                + namedBonus
                + (_completedEventIds.Contains("raven_omen") || _completedEventIds.Contains("wisp_lights") ? 420 : 0),
            "clan.darach" => rivalKillBonus / 2
                + (_completedEventIds.Contains("wisp_lights") ? 300 : 0)
                + (HasAnyUpgrade("druid_circle", "root_snare", "hearth", "repair_crews") ? 360 : 0),
            "clan.farraige" => rivalKillBonus / 2
                + (HasAnyUpgrade("tide_moat", "storm_stones", "strong_winds", "archer_post", "steel_arrowheads") ? 430 : 0),
            "clan.luatha" => Math.Max(0, _wave - 6)
                + (_rerollsUsedThisRun <= Math.Max(1, _wave / 8) ? 4 : 0)
                + (_bossesDefeated > 0 ? 4 : 0),
            "clan.solais" => rivalKillBonus / 2
                + namedBonus
                + (_completedEventIds.Contains("wisp_lights") ? 520 : 0)
                + (_completedRealmShiftIds.Count > 0 ? 320 : 0),
            "clan.ceardai" => rivalKillBonus / 2
                + (HasAnyUpgrade("great_forge", "forge_brazier", "watchtower", "archer_post", "spark_turret") ? 520 : 0),
            "clan.siocain" => rivalKillBonus / 2
                + (HasAnyUpgrade("winter_frost", "black_ice_moat", "lake_remembers_winter", "heavy_fog", "driving_rain") ? 500 : 0)
                + _completedRealmShiftIds.Count * 400,
            _ => rivalKillBonus / 2,
        };
    }

    /// <summary>
    /// True as soon as any listed id has a level above zero in the regular, major or passive
    /// upgrade tables; an empty id list returns false.
    /// </summary>
    private   bool HasAnyUpgrade(params string[] ids)
    {
        foreach (var id in ids)
        {
            if (_upgradeLevels.GetValueOrDefault(id) > 0 || _majorUpgradeLevels.GetValueOrDefault(id) > 0 || _passiveUpgradeLevels.GetValueOrDefault(id) > 0)
            {
                return true;
            }
        }
        return false;
    }

    private   int CalculateRunXp()
    {
        return CalculateRunXpBreakdown().Total;
    }

    private   RunXpCalculation CalculateRunXpBreakdown()
    {
        var waveXp = CompletedWaveScore(_wave);
        var bossXp = _bossesDefeated * 350;
        var eventXp = _completedEventIds.Count * 120;
        var realmXp = _completedRealmShiftIds.Count * 220;
        // Spared named enemies are worth more than slain ones, and three talents raise the
        // multiplier; e.g. 2 spared and 1 slain with no talents gives 480.
        var namedXp = (int)MathF.Round((_namedEnemiesSparedThisRun * 180 + _namedEnemiesSlainThisRun * 120) * (1f + TalentRank("solais_named_lantern_bridge") * 0.1f + TalentRank("dorcha_named_witness") * 0.08f + TalentRank("consent_covenant") * 0.06f));
        var alliedClanBonus = _recruitedClanIds.Count * 180;
        // Grants 18 per wave beyond the best wave recorded at run start, capped at 1200; 67 extra
        // waves would give 1206, which is capped.
        var waveDeltaBonus = Math.Min(1200, Math.Max(0, _wave - _runStartingBestWave) * 18);
        // Kill pressure is 2 per kill but never more than 12% of the wave XP.
        var killPressureBonus = Math.Min((int)MathF.Round(waveXp * 0.12f), Math.Max(0, _kills * 2));
        // Uses one sixth of the themed progress, capped at 28% of wave XP. Wave XP below 120 is
        // treated as 120 for the cap, so the cap is at least 34.
        var clanThemeBonus = Math.Min((int)MathF.Round(Math.Max(120, waveXp) * 0.28f), Math.Max(0, ClanThemedRunProgress(_clan.Id) / 6));
        var baseXp = waveXp + bossXp + eventXp + realmXp + namedXp + alliedClanBonus + waveDeltaBonus + killPressureBonus + clanThemeBonus;
        // Runs that end before wave 6 keep only 45% of their base XP.
        if (_wave < 6)
        {
            baseXp = (int)MathF.Round(baseXp * 0.45f);
        }
        // All progression-speed talents together add at most +20%.
        var progressionSpeed = 1f + Math.Min(0.2f, TalentRank("battlefield_cartography") * 0.03f + TalentRank("memory_ledger") * 0.06f + TalentRank("luatha_ember_runner") * 0.012f + TalentRank("luatha_quiet_builder") * 0.02f + TalentRank("luatha_dawn_without_waste") * 0.035f);
        // The vow multiplier and the speed bonus are multiplied together and stored in the record
        // for the breakdown text.
        var multiplier = CurrentVow().XpMultiplier * progressionSpeed;
        // Run XP never falls below 20, even for a run with no progress.
        var xp = Math.Max(20, (int)MathF.Round(baseXp * multiplier));
        return new RunXpCalculation(xp, waveXp, bossXp, eventXp, realmXp, namedXp, alliedClanBonus, waveDeltaBonus, killPressureBonus, clanThemeBonus, multiplier);
    }

    /// <summary>
    /// Sums the per-wave scores from 1 to wave; zero or a negative wave gives 0, and wave 2 gives
    /// 52 + 59 = 111.
    /// </summary>
    private   static int CompletedWaveScore(int wave)
    {
        var total = 0;
        // Per-wave score rises 7 per wave and by 20 every 8 waves; e.g. wave 1 gives 52,
        // wave 9 gives 108 + 20.
        for (var index = 1; index <= Math.Max(0, wave); index++)
        {
            var cycle = (index - 1) / 8;
            total += 45 + index * 7 + cycle * 20;
        }
        return total;
    }

    /// <summary>
    /// Builds BBCode text from before and after values; the memory and oath gains are clamped at
    /// zero, and the unspent totals are read live when the text is built.
    /// </summary>
    private   string BuildRunXpBreakdown(
        RunXpCalculation xp,
        string selectedClanName,
        int beforeLevel,
        int afterLevel,
        int beforeGlobalPoints,
        int afterGlobalPoints,
        int beforeClanMemory,
        int afterClanMemory)
    {
        // The ally line appears only when some spillover XP went to recruited clans.
        var allyLine = _lastRunAlliedClanXp > 0
            ? $"\nAllied clans: +{_lastRunAlliedClanXp} spillover XP split across recruited rival clans"
            : string.Empty;
        var deedLine = xp.DeedXp > 0 ? $" | Deed XP +{xp.DeedXp}" : string.Empty;
        return "[b]Progression[/b]\n"
            + $"Run XP: +{xp.Total} (waves {xp.CompletedWaveXp}, bosses {xp.BossXp}, events {xp.EventXp}, realm {xp.RealmShiftXp}, named {xp.NamedXp}, kill pressure {xp.KillPressureXp}{deedLine}, x{xp.Multiplier:0.00})\n"
            + $"Selected clan: {selectedClanName} +{_lastRunSelectedClanXp} | Level {beforeLevel}->{afterLevel} | Clan Memory +{Math.Max(0, afterClanMemory - beforeClanMemory)} ({AvailableClanMemoryPoints(_clan.Id)} unspent){allyLine}\n"
            + $"Best Wave: +{xp.BestWaveXp} | Global Oath +{Math.Max(0, afterGlobalPoints - beforeGlobalPoints)} ({AvailableGlobalOathPoints()} unspent)";
    }

    private   void UpdateProjectiles(double delta)
    {
        var minBounds = CurrentArenaMin();
        var maxBounds = CurrentArenaMax();
        var cullMargin = ProjectileCullMargin();
        // With smoke assist on, or with no cached buckets while enemies exist, the buckets are
        // rebuilt for this update instead of reusing the cached ones.
        var smallFormationPressure = (_smokeAssist || _enemySeparationBuckets.Count == 0) && _enemies.Count > 0;
        var collisionBuckets = smallFormationPressure ? BuildEnemySeparationBuckets() : _enemySeparationBuckets;
        _projectileEnemyOrder.Clear();
        var maxEnemyRadius = 0f;
        // Maps each living enemy to its list index; dead enemies are left out, so they can never
        // become candidates, and hit order follows the enemy list.
        for (var index = 0; index < _enemies.Count; index++)
        {
            var enemy = _enemies[index];
            if (enemy.Hp <= 0f)
            {
                continue;
            }
            _projectileEnemyOrder[enemy] = index;
            // The largest living radius widens the bucket search, so no enemy that can touch the
            // segment is missed.
            maxEnemyRadius = Math.Max(maxEnemyRadius, enemy.Radius);
        }
        _projectileUpdateScratch.Clear();
        // Iterates a snapshot of _projectiles, so changes to that list during hits cannot disturb
        // the loop.
        _projectileUpdateScratch.AddRange(_projectiles);
        foreach (var projectile in _projectileUpdateScratch)
        {
            var start = projectile.Position;
            projectile.Position += projectile.Velocity * (float)delta;
            projectile.Life -= delta;
            TryAddProjectileTrail(projectile);
            // Broad-phase margin: spears reach 16 beyond an enemy's radius and other kinds 10,
            // matching the exact test below.
            var collisionRadius = maxEnemyRadius + (projectile.Kind == ProjectileKind.Spear ? 16 : 10);
            CollectProjectileCollisionCandidates(collisionBuckets, start, projectile.Position, collisionRadius);
            foreach (var candidate in _projectileCollisionCandidates)
            {
                var enemy = candidate.Enemy;
                if (enemy.Hp <= 0f || ReferenceEquals(enemy, projectile.IgnoredTarget))
                {
                    continue;
                }
                var enemyCollisionRadius = enemy.Radius + (projectile.Kind == ProjectileKind.Spear ? 16 : 10);
                // Swept test against the segment from the old to the new position, so fast
                // projectiles cannot pass through an enemy between frames. Each projectile hits at
                // most one enemy per update, and IgnoredTarget is skipped.
                if (DistanceToSegment(enemy.Position, start, projectile.Position) <= enemyCollisionRadius)
                {
                    ApplyProjectileHit(projectile, enemy);
                    projectile.Life = 0.0d;
                    break;
                }
            }
            // An expired or out-of-arena projectile gets a forced final trail segment up to its
            // last position and is marked dead.
            if (projectile.Life <= 0.0d
                || projectile.Position.X < minBounds.X - cullMargin
                || projectile.Position.X > maxBounds.X + cullMargin
                || projectile.Position.Y < minBounds.Y - cullMargin
                || projectile.Position.Y > maxBounds.Y + cullMargin)
            {
                TryAddProjectileTrail(projectile, true);
                projectile.Life = 0.0d;
            }
        }
        // Removal happens after the loop, so the snapshot iteration is never disturbed; defeated
        // enemies are culled once afterwards.
        _projectiles.RemoveAll(static projectile => projectile.Life <= 0.0d);
        CullDefeatedEnemies();
    }

    /// <summary>
    /// Collects enemies from every spatial cell touched by the segment's bounding box, padded by
    /// the radius. Floor keeps negative coordinates in the right cell, and only enemies in the
    /// order map are kept.
    /// </summary>
    private   void CollectProjectileCollisionCandidates(
        IReadOnlyDictionary<(int X, int Y), List<EnemyState>> collisionBuckets,
        Vector2 start,
        Vector2 end,
        float collisionRadius)
    {
        _projectileCollisionCandidates.Clear();
        var minX = (int)MathF.Floor((Math.Min(start.X, end.X) - collisionRadius) / EnemySpatialCellSize);
        var maxX = (int)MathF.Floor((Math.Max(start.X, end.X) + collisionRadius) / EnemySpatialCellSize);
        var minY = (int)MathF.Floor((Math.Min(start.Y, end.Y) - collisionRadius) / EnemySpatialCellSize);
        var maxY = (int)MathF.Floor((Math.Max(start.Y, end.Y) + collisionRadius) / EnemySpatialCellSize);
        for (var cellY = minY; cellY <= maxY; cellY++)
        {
            for (var cellX = minX; cellX <= maxX; cellX++)
            {
                if (!collisionBuckets.TryGetValue((cellX, cellY), out var bucket))
                {
                    continue;
                }
                foreach (var enemy in bucket)
                {
                    if (_projectileEnemyOrder.TryGetValue(enemy, out var order))
                    {
                        _projectileCollisionCandidates.Add((enemy, order));
                    }
                }
            }
        }
        // Sorting by list index makes the first hit deterministic even though buckets are visited
        // cell by cell.
        _projectileCollisionCandidates.Sort(static (left, right) => left.Order.CompareTo(right.Order));
    }

    private   void TryAddProjectileTrail(ProjectileState projectile, bool force = false)
    {
        // A new segment is laid only after the projectile has moved ProjectileTrailSegmentLength;
        // force skips that check for the final piece.
        if (!force && (projectile.Position - projectile.LastTrailPosition).LengthSquared() < ProjectileTrailSegmentLength * ProjectileTrailSegmentLength)
        {
            return;
        }
        AddProjectileTrail(projectile.LastTrailPosition, projectile.Position, projectile.Damage, projectile.Kind);
        // The anchor moves even when AddProjectileTrail drops the segment, so dropped pieces are
        // not merged into the next one.
        projectile.LastTrailPosition = projectile.Position;
    }

    private   void AddProjectileTrail(Vector2 start, Vector2 end, float sourceDamage, ProjectileKind kind)
    {
        // Fire trails take precedence when both trail upgrades are owned.
        var trailKind = ActiveProjectileTrailKind();
        // Only arrow (Visual) and spear projectiles leave trails, and segments under 8 units are
        // dropped so zero-length pieces never appear.
        if (!trailKind.HasValue || kind is not (ProjectileKind.Visual or ProjectileKind.Spear) || (end - start).LengthSquared() < 8f * 8f)
        {
            return;
        }
        var level = ActiveProjectileTrailLevel(trailKind.Value);
        // Width example: a level-2 fire trail with no projectile focus gives 18 + 8 = 26.
        var width = (trailKind.Value == ProjectileTrailKind.Fire ? 18 : 24)
            + level * 4
            + _passiveUpgradeLevels["projectile_focus"] * 0.6f;
        // Damage per second has a flat floor or a share of the projectile's damage, whichever is
        // larger; e.g. a level-1 fire trail with source damage 400 gives max(4.8, 16) = 16 before
        // spell potency.
        var damagePerSecond = Math.Max(
            3f + level * 1.8f,
            sourceDamage * ((trailKind.Value == ProjectileTrailKind.Fire ? 0.035f : 0.02f)
                + level * 0.005f)) * PassiveSpellPotencyMultiplier();
        // Fire status potency scales with the projectile's damage, while mist potency depends only
        // on level and spellcraft.
        var statusPotency = trailKind.Value == ProjectileTrailKind.Fire
            ? Math.Max(3f + level * 1.8f, sourceDamage * (0.028f + level * 0.006f))
            : 0.8f + level * 0.28f + _passiveUpgradeLevels["spellcraft"] * 0.035f;
        var remaining = 2.15d + level * 0.28d + _passiveUpgradeLevels["spellcraft"] * 0.035d;
        // In fast-forward no trail is stored; the up to 12 nearest enemies in reach take a single
        // hit at 0.9 times the damage per second, plus the status effect.
        if (_simulationFastForward)
        {
            foreach (var enemy in _enemies
                .Where(enemy => enemy.Hp > 0f && DistanceToSegment(enemy.Position, start, end) <= enemy.Radius + width)
                .OrderBy(enemy => DistanceToSegment(enemy.Position, start, end))
                .Take(12))
            {
                DealDamage(enemy, damagePerSecond * 0.9f, trailKind.Value == ProjectileTrailKind.Fire ? FortDefenseDamageSources.TrailForgeFire : FortDefenseDamageSources.TrailSidheMist);
                if (trailKind.Value == ProjectileTrailKind.Fire)
                {
                    ApplyBurn(enemy, statusPotency, 1.5d, "Burn");
                }
                else
                {
                    ApplyMist(enemy, statusPotency);
                    ApplyChill(enemy, statusPotency * 0.55d);
                }
            }
            CullDefeatedEnemies();
            return;
        }
        _projectileTrails.Add(new ProjectileTrailState(trailKind.Value, start, end, damagePerSecond, statusPotency, width, remaining, remaining));
        var projectileTrailCap = PerformanceProjectileTrailCap();
        // Past the performance cap, the oldest trails are dropped from the front of the list.
        if (_projectileTrails.Count > projectileTrailCap)
        {
            _projectileTrails.RemoveRange(0, _projectileTrails.Count - projectileTrailCap);
        }
    }

    private   ProjectileTrailKind? ActiveProjectileTrailKind()
    {
        if (_majorUpgradeLevels["fire_trails"] > 0)
        {
            return ProjectileTrailKind.Fire;
        }
        if (_majorUpgradeLevels["mist_trails"] > 0)
        {
            return ProjectileTrailKind.Mist;
        }
        return null;
    }

    private   int ActiveProjectileTrailLevel(ProjectileTrailKind kind)
    {
        return kind == ProjectileTrailKind.Fire ? _majorUpgradeLevels["fire_trails"] : _majorUpgradeLevels["mist_trails"];
    }

    private   void UpdateProjectileTrails(double delta)
    {
        // The index advances only when no trail is removed, so RemoveAt never skips the next
        // trail.
        for (var index = 0; index < _projectileTrails.Count;)
        {
            var trail = _projectileTrails[index];
            trail.Remaining -= delta;
            trail.TickAccumulator += delta;
            // Damage ticks at ProjectileTrailTickSeconds, and a final tick on expiry applies the
            // time gathered since the last tick.
            if (trail.TickAccumulator >= ProjectileTrailTickSeconds || trail.Remaining <= 0.0d)
            {
                // A tick covers at most 0.45 s, so a long frame cannot deliver an oversized burst.
                var tickDelta = (float)Math.Min(trail.TickAccumulator, 0.45d);
                trail.TickAccumulator = 0.0d;
                UpdateProjectileTrailDamage(trail, tickDelta);
            }
            if (trail.Remaining <= 0.0d)
            {
                _projectileTrails.RemoveAt(index);
                continue;
            }
            index++;
        }
        CullDefeatedEnemies();
    }

    private   void UpdateProjectileTrailDamage(ProjectileTrailState trail, float tickDelta)
    {
        if (tickDelta <= 0f)
        {
            return;
        }
        _projectileTrailTargetScratch.Clear();
        for (var index = 0; index < _enemies.Count; index++)
        {
            var enemy = _enemies[index];
            if (enemy.Hp <= 0f)
            {
                continue;
            }
            var distance = DistanceToSegment(enemy.Position, trail.Start, trail.End);
            if (distance > enemy.Radius + trail.Width)
            {
                continue;
            }
            _projectileTrailTargetScratch.Add((enemy, distance));
        }
        // Nearest enemies are hit first, at most 48 per tick.
        _projectileTrailTargetScratch.Sort(static (left, right) => left.Distance.CompareTo(right.Distance));
        var targetCount = Math.Min(48, _projectileTrailTargetScratch.Count);
        // Damage scales with the tick length; e.g. 16 damage per second over a 0.25 s tick deals
        // 4.
        var damage = trail.DamagePerSecond * tickDelta;
        var sourceId = trail.Kind == ProjectileTrailKind.Fire
            ? FortDefenseDamageSources.TrailForgeFire
            : FortDefenseDamageSources.TrailSidheMist;
        for (var index = 0; index < targetCount; index++)
        {
            var enemy = _projectileTrailTargetScratch[index].Enemy;
            DealDamage(enemy, damage, sourceId);
            if (trail.Kind == ProjectileTrailKind.Fire)
            {
                // Burn lasts 0.65 s plus the trail's remaining time, kept between 0.25 and 2.8 s.
                ApplyBurn(enemy, trail.StatusPotency, Math.Max(0.25d, Math.Min(2.8d, 0.65 + trail.Remaining)), sourceId);
            }
            else
            {
                // Mist potency is at least 0.25 and chill at least 0.2, so weak trails still apply
                // a minimum effect.
                ApplyMist(enemy, Math.Max(0.25d, trail.StatusPotency));
                ApplyChill(enemy, Math.Max(0.2, trail.StatusPotency * 0.55d));
            }
        }
    }
}
