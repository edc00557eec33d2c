/*
 * Snapshots the running fort defense into a FortRunCheckpoint and resumes a run from a stored one.
 * Capture copies scalar fields, splits each vector into separate X and Y numbers, drops level and
 * timer entries that are not positive, and turns live collections into new lists or dictionaries
 * of checkpoint records. Resume checks the available checkpoint's talent build, vow and clan, then
 * calls StartRun, RestoreRunCheckpoint and one of two wave-start paths, in that order. A
 * mismatched talent build leaves the checkpoint in place, while an unknown vow, an unknown clan or
 * a restore exception deletes it with a reason code.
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
    /// NextWave is always one past the wave just completed, so a capture taken after wave 7 records
    /// CompletedWave 7 and NextWave 8. The startCountedWaveDirectly flag is stored unchanged and
    /// later decides which of the two start paths ResumeSavedDefense takes.
    /// </summary>
    private FortRunCheckpoint CaptureRunCheckpoint(int continuationSeed, bool startCountedWaveDirectly = false)
    {
        // Collections go into new lists or dictionaries, so later changes to the runtime
        // collections do not change the snapshot. Only troops that are not temporary and still
        // have Hp above zero are kept, and only permanent turrets. Ogham kinds are saved as
        // strings, and a null inscription slot stays null through the ?. call. The scouting threat
        // is saved as its int value, and allied champions and garrisons are referred to only by
        // their Id.
        return new FortRunCheckpoint
        {
            GameVersion = CheckpointGameVersion(),
            CapturedAtUtc = DateTimeOffset.UtcNow,
            ClanId = _clan.Id,
            SelectedVowId = _selectedVowId,
            CompletedWave = _wave,
            NextWave = _wave + 1,
            RunSeed = _runSeed,
            ContinuationSeed = continuationSeed,
            CommunityRunId = _communityRunId,
            CommunityRecordEligible = _communityRecordEligibleForRun,
            StartCountedWaveDirectly = startCountedWaveDirectly,
            FortHp = _fortHp,
            FortMaxHp = _fortMaxHp,
            Embers = _embers,
            Rerolls = _rerolls,
            Luck = _luck,
            UpgradeOfferSeed = _upgradeOfferSeed,
            Kills = _kills,
            CriticalHits = _criticalHits,
            TotalDamageDealt = _totalDamageDealt,
            RunElapsedSeconds = _runElapsedSeconds,
            EmbersSpent = _embersSpentThisRun,
            RerollsUsed = _rerollsUsedThisRun,
            NamedEnemiesSlain = _namedEnemiesSlainThisRun,
            NamedEnemiesSpared = _namedEnemiesSparedThisRun,
            LargestHitDamage = _largestHitDamage,
            LargestHitSource = _largestHitSource,
            LargestHitCategory = _largestHitCategory,
            LargestHitType = _largestHitType,
            LargestKillBurst = _largestKillBurst,
            BossesDefeated = _bossesDefeated,
            MemorySpiritCharges = _memorySpiritCharges,
            MythicWolfKillCount = _mythicWolfKillCount,
            MythicSpearKillCount = _mythicSpearKillCount,
            WarriorCleaveKillCount = _warriorCleaveKillCount,
            WolfPounceKillCount = _wolfPounceKillCount,
            WallMemoryStacks = _wallMemoryStacks,
            WallBreaches = _wallBreachesThisRun,
            KingEveryStoneLastWave = _kingEveryStoneLastWave,
            TideGateCasts = _tideGateCasts,
            UndertowCasts = _undertowCasts,
            WinterEnginePulses = _winterEnginePulses,
            FortSignatureRepairs = _fortSignatureRepairs,
            FortSignatureVolleys = _fortSignatureVolleys,
            RealmShiftsCompleted = _realmShiftsCompletedThisRun,
            NamedEnemiesSeen = _namedEnemiesSeenThisRun,
            RunStartingBestWave = _runStartingBestWave,
            LargestCriticalHitDamage = _largestCriticalHitDamage,
            LargestCriticalHitSource = _largestCriticalHitSource,
            LargestCriticalHitCategory = _largestCriticalHitCategory,
            LargestCriticalHitType = _largestCriticalHitType,
            LastEventWave = _lastEventWave,
            LastRealmShiftWave = _lastRealmShiftWave,
            RealmShiftScarWavesRemaining = _realmShiftScarWavesRemaining,
            ScoutedWave = _scoutedWave,
            ActiveScoutingWave = _activeScoutingWave,
            ActiveScoutingChoiceId = _activeScoutingChoiceId,
            LastScoutingChoiceText = _lastScoutingChoiceText,
            ActiveScoutingThreat = (int)_activeScoutingThreat,
            PlayerPositionX = _playerPosition.X,
            PlayerPositionY = _playerPosition.Y,
            AimDirectionX = _aimDirection.X,
            AimDirectionY = _aimDirection.Y,
            AbilityOneCooldown = _abilityOneCooldown,
            AbilityTwoCooldown = _abilityTwoCooldown,
            AbilityThreeCooldown = _abilityThreeCooldown,
            ManualAttackCooldown = _manualAttackCooldown,
            MemorySpiritTimer = _memorySpiritTimer,
            KingUnderStoneCooldown = _kingUnderStoneCooldown,
            WallRepairTimer = _wallRepairTimer,
            WallSallyTimer = _wallSallyTimer,
            LivingRampartTimer = _livingRampartTimer,
            FortSignatureRepairTimer = _fortSignatureRepairTimer,
            FortSignatureVolleyTimer = _fortSignatureVolleyTimer,
            LastAbilitySlot = _lastAbilitySlot,
            GateRefusesDeathUsedWave = _gateRefusesDeathUsedWave,
            DrunkenWarriorWaveKills = _drunkenWarriorWaveKills,
            GraveChoirEchoesThisWave = _graveChoirEchoesThisWave,
            NamedEnemiesThisWave = _namedEnemiesThisWave,
            NamedEnemyCapWave = _namedEnemyCapWave,
            NamedEnemyCapThisWave = _namedEnemyCapThisWave,
            WarriorPatrolAngle = _warriorPatrolAngle,
            WarriorFormationPositionX = _warriorFormationPosition.X,
            WarriorFormationPositionY = _warriorFormationPosition.Y,
            WolfPackAngle = _wolfPackAngle,
            WolfPackPositionX = _wolfPackPosition.X,
            WolfPackPositionY = _wolfPackPosition.Y,
            DrunkenWarriorAngle = _drunkenWarriorAngle,
            DrunkenWarriorPositionX = _drunkenWarriorPosition.X,
            DrunkenWarriorPositionY = _drunkenWarriorPosition.Y,
            UpgradeLevels = PositiveLevels(_upgradeLevels),
            ChampionUpgradeLevels = PositiveLevels(_championUpgradeLevels),
            MajorUpgradeLevels = PositiveLevels(_majorUpgradeLevels),
            PassiveUpgradeLevels = PositiveLevels(_passiveUpgradeLevels),
            TalentRanks = PositiveLevels(_talentRanks),
            EffectTimers = PositiveTimers(_effectTimers),
            ClanAbilityTimers = PositiveTimers(_clanAbilityTimers),
            EncounterTimers = CaptureEncounterTimers(),
            GarrisonSpawnSequences = _garrisonSpawnSequences.ToList(),
            DamageBySource = new Dictionary<string, float>(_damageBySource, StringComparer.Ordinal),
            DamageByType = _damageByType.Select(item => new FortCheckpointDamageType(item.Key, item.Value)).ToList(),
            DamageByCategory = _damageByCategory.Select(item => new FortCheckpointDamageCategory(item.Key, item.Value)).ToList(),
            DamageBySourceType = _damageBySourceType.Select(item => new FortCheckpointSourceTypeDamage(item.Key.Source, item.Key.Type, item.Value)).ToList(),
            DamageBySourceCategory = _damageBySourceCategory.Select(item => new FortCheckpointSourceCategoryDamage(item.Key.Source, item.Key.Category, item.Value)).ToList(),
            RecruitedClanIds = _recruitedClanIds.ToList(),
            AlliedChampions = _alliedChampions.Select(ally => new FortCheckpointAlliedChampion(
                ally.Clan.Id, ally.Position.X, ally.Position.Y, ally.AimDirection.X, ally.AimDirection.Y,
                ally.AttackCooldown, ally.AbilityOneCooldown, ally.AbilityTwoCooldown, ally.AbilityThreeCooldown,
                ally.FlailTimer, ally.LastAbilitySlot)).ToList(),
            ChapterClanOrder = _chapterOrder.Select(chapter => chapter.ClanId).ToList(),
            CompletedEventKeys = _completedEventKeys.ToList(),
            CompletedEventIds = _completedEventIds.ToList(),
            EventCycleCompletedIds = _eventCycleCompletedIds.ToList(),
            CompletedRealmShiftIds = _completedRealmShiftIds.ToList(),
            RealmShiftCycleCompletedIds = _realmShiftCycleCompletedIds.ToList(),
            OfferedUpgradeIds = _offeredUpgradeIds.ToList(),
            SkippedUpgradeOfferIds = _skippedUpgradeOfferIds.ToList(),
            BossVows = _bossVows.Select(vow => new FortCheckpointBossVow(vow.Definition.Id, vow.SwornWave, vow.Broken, vow.BrokenReason)).ToList(),
            Walls = _wallSegments.Select(wall => new FortCheckpointWall(wall.Ring, wall.SegmentIndex, wall.Hp, wall.MaxHp, wall.RepairCooldown)).ToList(),
            OghamInscriptions = _oghamInscriptions.Select(kind => kind?.ToString()).ToList(),
            OghamInventory = _oghamStoneInventory.ToDictionary(item => item.Key.ToString(), item => item.Value, StringComparer.Ordinal),
            SelectedOghamKind = _selectedOghamKind.ToString(),
            Troops = _troops.Where(troop => !troop.IsTemporary && troop.Hp > 0f).Select(troop => new FortCheckpointTroop(
                troop.Kind, troop.Position.X, troop.Position.Y, troop.AimDirection.X, troop.AimDirection.Y,
                troop.Hp, troop.MaxHp, troop.Damage, troop.Range, troop.AttackCooldown, troop.RepositionTimer,
                troop.TraitCooldown, troop.IsNamedAlly, troop.DisplayName, troop.SpriteKey, troop.AuraKind, troop.Garrison?.Id)).ToList(),
            PermanentTurrets = _sparkTurrets.Where(turret => turret.IsPermanent).Select(turret => new FortCheckpointTurret(
                turret.Position.X, turret.Position.Y, turret.AimDirection.X, turret.AimDirection.Y,
                turret.Level, turret.FireCooldown, turret.IsLarge, turret.StatusCycle)).ToList(),
        };
    }

    /// <summary>
    /// Keeps only entries whose level is above zero, with ordinal keys. For example {a:2, b:0,
    /// c:-1} becomes {a:2}. CheckpointTalentBuildMatches runs the current talent ranks through this
    /// same filter so that they can be compared with the saved ones.
    /// </summary>
    private static Dictionary<string, int> PositiveLevels(IReadOnlyDictionary<string, int> source)
    {
        return source.Where(item => item.Value > 0).ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Same filter for timers: an entry survives only if its value is strictly greater than zero.
    /// For example {x:1.5, y:0, z:-0.2} becomes {x:1.5}, so a timer that has run out is not written
    /// at all.
    /// </summary>
    private static Dictionary<string, double> PositiveTimers(IReadOnlyDictionary<string, double> source)
    {
        return source.Where(item => item.Value > 0d).ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Gathers the individual encounter timer fields under fixed string keys, then removes the ones
    /// that are not positive through PositiveTimers. The key string is the only thing that ties a
    /// saved number to its field, so each key must stay unique. "enemy_aura_tick" holds an
    /// accumulator rather than a countdown, but it is filtered the same way, so a value of zero is
    /// left out.
    /// </summary>
    private Dictionary<string, double> CaptureEncounterTimers()
    {
        return PositiveTimers(new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["shot"] = _shotTimer, ["tower"] = _towerTimer, ["warrior"] = _warriorTimer, ["wolf"] = _wolfTimer,
            ["drunken_warrior"] = _drunkenWarriorTimer, ["bard_song"] = _bardSongTimer, ["gatehouse"] = _gatehouseTimer,
            ["druid"] = _druidTimer, ["brazier"] = _brazierTimer, ["slinger"] = _slingerTimer, ["spear"] = _spearTimer,
            ["warrior_spawn"] = _warriorSpawnTimer, ["spearman_spawn"] = _spearmanSpawnTimer, ["slinger_spawn"] = _slingerSpawnTimer,
            ["wolf_spawn"] = _wolfSpawnTimer, ["spirit_spawn"] = _spiritSpawnTimer, ["trap"] = _trapTimer,
            ["terrain_kill_zone"] = _terrainKillZoneTimer, ["undertow"] = _undertowTimer, ["ritual"] = _ritualTimer,
            ["raven_flock"] = _ravenFlockTimer, ["raven_omen"] = _ravenOmenTimer, ["weather"] = _weatherTimer,
            ["ogham_pulse"] = _oghamPulseTimer, ["forge_pulse"] = _forgePulseTimer, ["winter_engine"] = _winterEngineTimer,
            ["technique_echo"] = _techniqueEchoTimer, ["champion_resolve"] = _championResolveTimer, ["mustering_pulse"] = _musteringPulseTimer, ["ancestor"] = _ancestorTimer, ["morale"] = _moraleTimer,
            ["flail"] = _flailTimer, ["tide_gate"] = _tideGateTimer,
            ["mist_sidhe"] = _mistSidheTimer, ["ogham_inscription_pulse"] = _oghamInscriptionPulseTimer,
            ["ogham_inscription_repair"] = _oghamInscriptionRepairTimer, ["enemy_aura_pulse"] = _enemyAuraPulseTimer, ["enemy_aura_tick"] = _enemyAuraTickAccumulator,
        });
    }

    /// <summary>
    /// Returns true only when the run was actually resumed. Every failure path sets
    /// _checkpointStatusMessage and returns to the main menu before returning false.
    /// </summary>
    private bool ResumeSavedDefense()
    {
        // The cached checkpoint is loaded only when none is held yet; after that, a null value
        // means nothing compatible was found.
        if (_availableCheckpoint is null) RefreshAvailableCheckpoint();
        var saved = _availableCheckpoint;
        if (saved is null)
        {
            _checkpointStatusMessage = "No compatible saved defense is available.";
            ShowMainMenu();
            return false;
        }
        // Unlike the vow and clan checks below, a talent mismatch does not delete the checkpoint,
        // so it is still there on a later attempt.
        if (!CheckpointTalentBuildMatches(saved))
        {
            _checkpointStatusMessage = "The saved defense uses a different talent build and cannot be resumed safely. Start a new defense to use the current build.";
            ShowMainMenu();
            return false;
        }
        // The saved vow id must match one of StartingVows; otherwise the checkpoint is deleted
        // with the reason "unknown_vow".
        if (!StartingVows.Any(vow => vow.Id == saved.SelectedVowId))
        {
            _checkpointStatusMessage = "The saved defense references an unknown starting vow.";
            DeleteRunCheckpoint("unknown_vow");
            ShowMainMenu();
            return false;
        }
        // The clan is looked up by id, and a missing clan deletes the checkpoint with the reason
        // "unknown_clan".
        var clan = Clans.FirstOrDefault(item => item.Id == saved.ClanId);
        if (clan is null)
        {
            _checkpointStatusMessage = "The saved defense references an unknown clan.";
            DeleteRunCheckpoint("unknown_clan");
            ShowMainMenu();
            return false;
        }
        // Only InvalidDataException, InvalidOperationException and ArgumentException are handled
        // here; any other exception passes to the caller.
        try
        {
            // The saved vow is put in place before StartRun and the restore run, so both of them
            // see it.
            _selectedVowId = saved.SelectedVowId;
            // A fresh run is started first and the checkpoint is applied after it, so the restored
            // values are the last ones written to the run state.
            StartRun(clan, false);
            RestoreRunCheckpoint(saved);
            // The saved flag chooses the path: start the counted wave at once, or go back through
            // the upgrade phase into BeginNextWave.
            if (saved.StartCountedWaveDirectly)
                StartNextCountedWave();
            else
            {
                // The save-suppression flag and the Upgrade phase are both set before
                // BeginNextWave, so that call sees them.
                _checkpointSaveSuppressed = true;
                _phase = GamePhase.Upgrade;
                BeginNextWave();
            }
            PlaySfx("checkpoint.resumed", pitch: 1f, cooldown: 0.25);
            // NextWave is shown and logged because it is the wave the player is about to fight.
            _checkpointStatusMessage = $"Resumed the defense at Wave {saved.NextWave}.";
            AppendDiagnosticLog($"checkpoint_resumed:wave={saved.NextWave}");
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or ArgumentException)
        {
            // StartRun may already have changed run state before the exception was thrown, so this
            // path deletes the checkpoint and leaves through the main menu.
            _checkpointStatusMessage = "The saved defense could not be restored and was set aside. Start a new defense to continue.";
            GD.PushWarning("Saved defense restore failed: " + exception.Message);
            DeleteRunCheckpoint("restore_failed");
            ShowMainMenu();
            return false;
        }
    }

    /// <summary>
    /// Both sides have only positive ranks, because capture stored the ranks through PositiveLevels
    /// and the current ranks go through it here. Equal counts plus every current key matching
    /// therefore means the two sets are identical. For example, current {a:2, b:1} matches saved
    /// {a:2, b:1}, but not saved {a:2, b:2} (value differs) and not saved {a:2} (count differs).
    /// </summary>
    private bool CheckpointTalentBuildMatches(FortRunCheckpoint checkpoint)
    {
        // GetValueOrDefault returns 0 for a key the checkpoint lacks, and every current value is
        // above zero, so a missing key can never count as a match.
        var current = PositiveLevels(_talentRanks);
        return current.Count == checkpoint.TalentRanks.Count &&
               current.All(item => checkpoint.TalentRanks.GetValueOrDefault(item.Key) == item.Value);
    }

}
