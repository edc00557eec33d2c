/*
 * Saves, removes and restores a mid-run checkpoint of the fort defense. Saving draws a
 * continuation seed from the run's generator, reseeds the generator with it, captures the run and
 * writes it through CheckpointStore, logging success or failure. Restoring works in two stages.
 * First it copies the scalar fields straight back. Then it rebuilds the tables, sets, allies,
 * chapters, vows, walls, inscriptions, troops and turrets, resolving saved ids against the
 * catalogs. The private helpers follow different rules: level tables keep their own key set, while
 * timers and sets take the saved contents wholesale.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Saves the run as BeginNextWave starts, before the next encounter is drawn. The run's random
    /// generator is reseeded with the stored continuation seed, so the run played on and the same
    /// run resumed from this checkpoint draw the same encounter. A resumed run enters BeginNextWave
    /// once with the save suppressed, so the checkpoint it came from is not rewritten at once.
    /// </summary>
    private void SaveRunCheckpointForNextEncounter()
    {
        // The suppression flag works only once: it is cleared here, so the next wave start saves
        // normally.
        if (_checkpointSaveSuppressed)
        {
            _checkpointSaveSuppressed = false;
            return;
        }
        // Returning before the seed draw leaves the generator's sequence untouched when
        // persistence is off.
        if (!CheckpointPersistenceEnabled)
        {
            return;
        }

        // Drawing the seed also advances the old generator, but the run switches to a new
        // generator built from that seed. RestoreRunCheckpoint builds the same generator from
        // ContinuationSeed, so both paths continue identically. For example, if Next() returns
        // 12345, both the live run and a resumed run use new Random(12345).
        var continuationSeed = _random.Next();
        _random = new Random(continuationSeed);
        // The checkpoint is captured after the reseed, so it records the seed the live run is now
        // using.
        var checkpoint = CaptureRunCheckpoint(continuationSeed);
        // On a failed write the live run keeps the reseeded generator; only the saved copy is
        // missing, and no sound plays.
        if (!CheckpointStore.Write(checkpoint, out var error))
        {
            GD.PushWarning($"The defense could not be saved: {error}");
            AppendDiagnosticLog("checkpoint_save_failed");
            return;
        }
        PlaySfx("checkpoint.saved", 1f, 0.25);
        AppendDiagnosticLog($"checkpoint_saved:wave={checkpoint.NextWave}");
    }

    /// <summary>
    /// Removes the saved defense from disk and from the menu. The reason goes to the diagnostics
    /// log only.
    /// </summary>
    private void DeleteRunCheckpoint(string reason)
    {
        // The menu reference is dropped before any other check, so the menu forgets the checkpoint
        // even when persistence is off or the file deletion fails.
        _availableCheckpoint = null;
        if (!CheckpointPersistenceEnabled)
        {
            return;
        }
        // On failure the warning is raised and the reason is not logged; the file may still exist
        // even though the menu no longer offers it.
        if (!CheckpointStore.Delete(out var error))
        {
            GD.PushWarning($"The saved defense could not be removed: {error}");
            return;
        }
        AppendDiagnosticLog("checkpoint_deleted:" + reason);
    }

    /// <summary>
    /// The inverse of CaptureRunCheckpoint, applied over the fresh run StartRun built for the saved
    /// clan and vow. Ids the game no longer knows throw InvalidDataException, which the caller
    /// turns into a set-aside checkpoint.
    /// </summary>
    private void RestoreRunCheckpoint(FortRunCheckpoint saved)
    {
        // The wave counter takes the last completed wave, not the wave about to be played.
        _wave = saved.CompletedWave;
        _runSeed = saved.RunSeed;
        // The generator is rebuilt from the continuation seed rather than RunSeed, so random draws
        // resume from where the saved run stood.
        _random = new Random(saved.ContinuationSeed);
        _communityRunId = saved.CommunityRunId;
        _communityRecordEligibleForRun = saved.CommunityRecordEligible;
        _fortHp = saved.FortHp;
        _fortMaxHp = saved.FortMaxHp;
        _embers = saved.Embers;
        // Rerolls go through SetRerolls instead of a direct field assignment, unlike the
        // neighbouring scalars.
        SetRerolls(saved.Rerolls);
        _luck = saved.Luck;
        _upgradeOfferSeed = saved.UpgradeOfferSeed;
        _kills = saved.Kills;
        _criticalHits = saved.CriticalHits;
        _totalDamageDealt = saved.TotalDamageDealt;
        _runElapsedSeconds = saved.RunElapsedSeconds;
        _embersSpentThisRun = saved.EmbersSpent;
        _rerollsUsedThisRun = saved.RerollsUsed;
        _namedEnemiesSlainThisRun = saved.NamedEnemiesSlain;
        _namedEnemiesSparedThisRun = saved.NamedEnemiesSpared;
        _largestHitDamage = saved.LargestHitDamage;
        _largestHitSource = saved.LargestHitSource;
        _largestHitCategory = saved.LargestHitCategory;
        _largestHitType = saved.LargestHitType;
        _largestKillBurst = saved.LargestKillBurst;
        _bossesDefeated = saved.BossesDefeated;
        _memorySpiritCharges = saved.MemorySpiritCharges;
        _mythicWolfKillCount = saved.MythicWolfKillCount;
        _mythicSpearKillCount = saved.MythicSpearKillCount;
        _warriorCleaveKillCount = saved.WarriorCleaveKillCount;
        _wolfPounceKillCount = saved.WolfPounceKillCount;
        _wallMemoryStacks = saved.WallMemoryStacks;
        _wallBreachesThisRun = saved.WallBreaches;
        _kingEveryStoneLastWave = saved.KingEveryStoneLastWave;
        _tideGateCasts = saved.TideGateCasts;
        _undertowCasts = saved.UndertowCasts;
        _winterEnginePulses = saved.WinterEnginePulses;
        _fortSignatureRepairs = saved.FortSignatureRepairs;
        _fortSignatureVolleys = saved.FortSignatureVolleys;
        _realmShiftsCompletedThisRun = saved.RealmShiftsCompleted;
        _namedEnemiesSeenThisRun = saved.NamedEnemiesSeen;
        _runStartingBestWave = saved.RunStartingBestWave;
        _largestCriticalHitDamage = saved.LargestCriticalHitDamage;
        _largestCriticalHitSource = saved.LargestCriticalHitSource;
        _largestCriticalHitCategory = saved.LargestCriticalHitCategory;
        _largestCriticalHitType = saved.LargestCriticalHitType;
        _lastEventWave = saved.LastEventWave;
        _lastRealmShiftWave = saved.LastRealmShiftWave;
        _realmShiftScarWavesRemaining = saved.RealmShiftScarWavesRemaining;
        _scoutedWave = saved.ScoutedWave;
        _activeScoutingWave = saved.ActiveScoutingWave;
        _activeScoutingChoiceId = saved.ActiveScoutingChoiceId;
        _lastScoutingChoiceText = saved.LastScoutingChoiceText;
        // The threat is stored as an integer and cast back; a C# cast accepts a number that has no
        // named member without throwing.
        _activeScoutingThreat = (PreWaveScoutingThreatKind)saved.ActiveScoutingThreat;
        _playerPosition = new Vector2(saved.PlayerPositionX, saved.PlayerPositionY);
        _aimDirection = new Vector2(saved.AimDirectionX, saved.AimDirectionY);
        _abilityOneCooldown = saved.AbilityOneCooldown;
        _abilityTwoCooldown = saved.AbilityTwoCooldown;
        _abilityThreeCooldown = saved.AbilityThreeCooldown;
        _manualAttackCooldown = saved.ManualAttackCooldown;
        _memorySpiritTimer = saved.MemorySpiritTimer;
        _kingUnderStoneCooldown = saved.KingUnderStoneCooldown;
        _wallRepairTimer = saved.WallRepairTimer;
        _wallSallyTimer = saved.WallSallyTimer;
        _livingRampartTimer = saved.LivingRampartTimer;
        _fortSignatureRepairTimer = saved.FortSignatureRepairTimer;
        _fortSignatureVolleyTimer = saved.FortSignatureVolleyTimer;
        _lastAbilitySlot = saved.LastAbilitySlot;
        _gateRefusesDeathUsedWave = saved.GateRefusesDeathUsedWave;
        _drunkenWarriorWaveKills = saved.DrunkenWarriorWaveKills;
        _graveChoirEchoesThisWave = saved.GraveChoirEchoesThisWave;
        _namedEnemiesThisWave = saved.NamedEnemiesThisWave;
        _namedEnemyCapWave = saved.NamedEnemyCapWave;
        _namedEnemyCapThisWave = saved.NamedEnemyCapThisWave;
        _warriorPatrolAngle = saved.WarriorPatrolAngle;
        _warriorFormationPosition = new Vector2(saved.WarriorFormationPositionX, saved.WarriorFormationPositionY);
        _wolfPackAngle = saved.WolfPackAngle;
        _wolfPackPosition = new Vector2(saved.WolfPackPositionX, saved.WolfPackPositionY);
        _drunkenWarriorAngle = saved.DrunkenWarriorAngle;
        _drunkenWarriorPosition = new Vector2(saved.DrunkenWarriorPositionX, saved.DrunkenWarriorPositionY);

        // Every known key is kept; levels and ranks the checkpoint leaves out were zero.
        RestoreLevels(_upgradeLevels, saved.UpgradeLevels);
        // RestoreLevels leaves keys the saved data does not mention at zero, so a level earned
        // after capture cannot leak into the restored run.
        RestoreLevels(_championUpgradeLevels, saved.ChampionUpgradeLevels);
        RestoreLevels(_majorUpgradeLevels, saved.MajorUpgradeLevels);
        RestoreLevels(_passiveUpgradeLevels, saved.PassiveUpgradeLevels);
        RestoreLevels(_talentRanks, saved.TalentRanks);
        // This call comes after all five level and rank tables have been rewritten, so it runs
        // against the saved levels.
        InvalidateDamageConversionCache();
        // Unlike the level tables, timer tables are emptied and refilled, so the saved key set
        // replaces whatever the fresh run had.
        RestoreTimers(_effectTimers, saved.EffectTimers);
        RestoreTimers(_clanAbilityTimers, saved.ClanAbilityTimers);
        RestoreEncounterTimers(saved.EncounterTimers);
        // Clearing first and copying up to the shorter length means extra saved entries are
        // dropped and missing ones stay at the default. With an array of 4 and 2 saved values,
        // slots 2 and 3 end at zero.
        Array.Clear(_garrisonSpawnSequences);
        for (var i = 0; i < Math.Min(_garrisonSpawnSequences.Length, saved.GarrisonSpawnSequences.Count); i++)
        {
            _garrisonSpawnSequences[i] = saved.GarrisonSpawnSequences[i];
        }

        // Each damage table is fully replaced. The pair tables use tuple keys, and a repeated key
        // in the saved list keeps its last amount.
        _damageBySource.Clear();
        foreach (var item in saved.DamageBySource) _damageBySource[item.Key] = item.Value;
        _damageByType.Clear();
        foreach (var item in saved.DamageByType) _damageByType[item.Type] = item.Amount;
        _damageByCategory.Clear();
        foreach (var item in saved.DamageByCategory) _damageByCategory[item.Category] = item.Amount;
        _damageBySourceType.Clear();
        foreach (var item in saved.DamageBySourceType) _damageBySourceType[(item.Source, item.Type)] = item.Amount;
        _damageBySourceCategory.Clear();
        foreach (var item in saved.DamageBySourceCategory) _damageBySourceCategory[(item.Source, item.Category)] = item.Amount;

        RestoreSet(_recruitedClanIds, saved.RecruitedClanIds);
        _alliedChampions.Clear();
        foreach (var ally in saved.AlliedChampions)
        {
            // An unknown clan id throws partway through the restore, after earlier fields have
            // already been overwritten.
            var clan = Clans.FirstOrDefault(item => item.Id == ally.ClanId)
                ?? throw new InvalidDataException($"Unknown allied clan '{ally.ClanId}'.");
            _alliedChampions.Add(new AiChampionState(clan, new Vector2(ally.PositionX, ally.PositionY))
            {
                AimDirection = new Vector2(ally.AimDirectionX, ally.AimDirectionY),
                AttackCooldown = ally.AttackCooldown,
                AbilityOneCooldown = ally.AbilityOneCooldown,
                AbilityTwoCooldown = ally.AbilityTwoCooldown,
                AbilityThreeCooldown = ally.AbilityThreeCooldown,
                FlailTimer = ally.FlailTimer,
                LastAbilitySlot = ally.LastAbilitySlot,
            });
        }
        _chapterOrder.Clear();
        // Chapters are re-added in the saved order, which becomes the run's chapter sequence.
        foreach (var clanId in saved.ChapterClanOrder)
        {
            _chapterOrder.Add(FortDefenseChapterCatalog.Chapters.FirstOrDefault(chapter => chapter.ClanId == clanId)
                ?? throw new InvalidDataException($"Unknown chapter clan '{clanId}'."));
        }
        RestoreSet(_completedEventKeys, saved.CompletedEventKeys);
        RestoreSet(_completedEventIds, saved.CompletedEventIds);
        RestoreSet(_eventCycleCompletedIds, saved.EventCycleCompletedIds);
        RestoreSet(_completedRealmShiftIds, saved.CompletedRealmShiftIds);
        RestoreSet(_realmShiftCycleCompletedIds, saved.RealmShiftCycleCompletedIds);
        RestoreSet(_offeredUpgradeIds, saved.OfferedUpgradeIds);
        RestoreSet(_skippedUpgradeOfferIds, saved.SkippedUpgradeOfferIds);

        // Catalog lookups throw ArgumentOutOfRangeException for an unknown vow, an ArgumentException
        // the caller already handles.
        _bossVows.Clear();
        foreach (var vow in saved.BossVows)
        {
            _bossVows.Add(new BossVowState(FortDefenseBossVowCatalog.Get(vow.Id), vow.SwornWave)
            {
                Broken = vow.Broken,
                BrokenReason = vow.BrokenReason,
            });
        }

        // The wall layout follows the restored upgrade levels; saved health is laid over it.
        _wallSegments.Clear();
        // The layout is rebuilt from an empty list, so every saved wall must match a segment built
        // for the restored levels by both ring and index.
        EnsureWallSegments();
        foreach (var wall in saved.Walls)
        {
            var segment = _wallSegments.FirstOrDefault(item => item.Ring == wall.Ring && item.SegmentIndex == wall.SegmentIndex)
                ?? throw new InvalidDataException($"Unknown wall segment {wall.Ring}:{wall.SegmentIndex}.");
            // Segments the checkpoint does not list keep the health and repair cooldown that
            // EnsureWallSegments gave them.
            segment.Hp = wall.Hp;
            segment.MaxHp = wall.MaxHp;
            segment.RepairCooldown = wall.RepairCooldown;
        }

        // Enum.Parse throws ArgumentException for a stone kind the game no longer has.
        Array.Clear(_oghamInscriptions);
        // This uses the same shorter-length copy as the garrison sequences; a null or empty saved
        // entry leaves its slot empty.
        for (var i = 0; i < Math.Min(_oghamInscriptions.Length, saved.OghamInscriptions.Count); i++)
        {
            var kind = saved.OghamInscriptions[i];
            _oghamInscriptions[i] = string.IsNullOrEmpty(kind) ? null : Enum.Parse<OghamInscriptionKind>(kind);
        }
        // Only kinds already in the inventory are read; saved kinds outside it are ignored and
        // missing ones become zero. The key list is copied so values can be assigned while
        // iterating.
        foreach (var kind in _oghamStoneInventory.Keys.ToList())
        {
            _oghamStoneInventory[kind] = saved.OghamInventory.GetValueOrDefault(kind.ToString());
        }
        // The selected kind must name an existing member; an empty, null or unknown value makes
        // the parse throw.
        _selectedOghamKind = Enum.Parse<OghamInscriptionKind>(saved.SelectedOghamKind);

        // Lookups search the garrison units of every clan in the catalog, not only the recruited
        // ones.
        var garrisonUnits = FortDefenseClanCatalog.Clans.SelectMany(clan => clan.GarrisonUnits).ToList();
        _troops.Clear();
        foreach (var troop in saved.Troops)
        {
            // The conditional operator binds looser than ??, so a null id yields a troop with no
            // garrison, while a non-null id that matches no unit throws.
            var garrison = troop.GarrisonId is null ? null : garrisonUnits.FirstOrDefault(unit => unit.Id == troop.GarrisonId)
                ?? throw new InvalidDataException($"Unknown garrison unit '{troop.GarrisonId}'.");
            _troops.Add(new TroopState(troop.Kind, new Vector2(troop.PositionX, troop.PositionY), troop.Hp, troop.Damage, troop.Range, troop.AttackCooldown)
            {
                AimDirection = new Vector2(troop.AimDirectionX, troop.AimDirectionY),
                MaxHp = troop.MaxHp,
                RepositionTimer = troop.RepositionTimer,
                TraitCooldown = troop.TraitCooldown,
                IsNamedAlly = troop.IsNamedAlly,
                DisplayName = troop.DisplayName ?? string.Empty,
                SpriteKey = troop.SpriteKey ?? string.Empty,
                AuraKind = troop.AuraKind,
                Garrison = garrison,
            });
        }

        // Only permanent turrets are saved, and those never expire.
        _sparkTurrets.RemoveAll(turret => turret.IsPermanent);
        // Non-permanent turrets from the fresh run are left in place; only the permanent ones are
        // swapped for the saved set.
        foreach (var turret in saved.PermanentTurrets)
        {
            // An infinite lifetime is what keeps a restored permanent turret from ever timing out.
            _sparkTurrets.Add(new SparkTurretState(new Vector2(turret.PositionX, turret.PositionY), turret.Level, double.PositiveInfinity)
            {
                AimDirection = new Vector2(turret.AimDirectionX, turret.AimDirectionY),
                FireCooldown = turret.FireCooldown,
                IsPermanent = true,
                IsLarge = turret.IsLarge,
                StatusCycle = turret.StatusCycle,
            });
        }
    }

    /// <summary>
    /// The target keeps its own key set; saved keys it lacks are ignored and absent keys become
    /// zero. For example, with levels {a, b} and saved {a: 3, c: 2}, the result is a = 3 and b = 0.
    /// The keys are copied to a list so the table can be written during the loop.
    /// </summary>
    private static void RestoreLevels(Dictionary<string, int> levels, IReadOnlyDictionary<string, int> saved)
    {
        foreach (var key in levels.Keys.ToList())
        {
            levels[key] = saved.GetValueOrDefault(key);
        }
    }

    /// <summary>
    /// Every saved entry is copied, including keys the fresh run never created.
    /// </summary>
    private static void RestoreTimers(Dictionary<string, double> timers, IReadOnlyDictionary<string, double> saved)
    {
        timers.Clear();
        foreach (var item in saved)
        {
            timers[item.Key] = item.Value;
        }
    }

    /// <summary>
    /// The set is emptied before the union, so nothing from the fresh run survives, and duplicate
    /// saved entries collapse into one.
    /// </summary>
    private static void RestoreSet(HashSet<string> set, IEnumerable<string> saved)
    {
        set.Clear();
        set.UnionWith(saved);
    }

    /// <summary>
    /// Reads back the keys CaptureEncounterTimers writes; a key left out was an expired timer.
    /// </summary>
    private void RestoreEncounterTimers(IReadOnlyDictionary<string, double> timers)
    {
        // A key that is absent reads as 0.0, which puts that timer in its expired state.
        double Timer(string key) => timers.GetValueOrDefault(key);
        _shotTimer = Timer("shot"); _towerTimer = Timer("tower"); _warriorTimer = Timer("warrior"); _wolfTimer = Timer("wolf");
        _drunkenWarriorTimer = Timer("drunken_warrior"); _bardSongTimer = Timer("bard_song"); _gatehouseTimer = Timer("gatehouse");
        _druidTimer = Timer("druid"); _brazierTimer = Timer("brazier"); _slingerTimer = Timer("slinger"); _spearTimer = Timer("spear");
        _warriorSpawnTimer = Timer("warrior_spawn"); _spearmanSpawnTimer = Timer("spearman_spawn"); _slingerSpawnTimer = Timer("slinger_spawn");
        _wolfSpawnTimer = Timer("wolf_spawn"); _spiritSpawnTimer = Timer("spirit_spawn"); _trapTimer = Timer("trap");
        _terrainKillZoneTimer = Timer("terrain_kill_zone"); _undertowTimer = Timer("undertow"); _ritualTimer = Timer("ritual");
        _ravenFlockTimer = Timer("raven_flock"); _ravenOmenTimer = Timer("raven_omen"); _weatherTimer = Timer("weather");
        _oghamPulseTimer = Timer("ogham_pulse"); _forgePulseTimer = Timer("forge_pulse"); _winterEngineTimer = Timer("winter_engine");
        _techniqueEchoTimer = Timer("technique_echo"); _championResolveTimer = Timer("champion_resolve"); _musteringPulseTimer = Timer("mustering_pulse");
        _ancestorTimer = Timer("ancestor"); _moraleTimer = Timer("morale"); _flailTimer = Timer("flail"); _tideGateTimer = Timer("tide_gate");
        _mistSidheTimer = Timer("mist_sidhe"); _oghamInscriptionPulseTimer = Timer("ogham_inscription_pulse");
        _oghamInscriptionRepairTimer = Timer("ogham_inscription_repair"); _enemyAuraPulseTimer = Timer("enemy_aura_pulse");
        // The aura tick accumulator is stored in the same dictionary under its own key and also
        // reads as zero when absent.
        _enemyAuraTickAccumulator = Timer("enemy_aura_tick");
    }
}
