/*
 * Runs the wall ring defenses, the start of counted waves and normal enemy spawning.
 * EnsureWallSegments rebuilds the segment list when the ring layout derived from upgrade levels
 * changes. Per frame, UpdateWallDefenses ticks the repair, emergency-patch, living-rampart and
 * sally-gate timers, and RepairWallsBetweenWaves heals segments between waves. BeginNextWave tries
 * realm-shift, random-event and scouting encounters in turn before falling back to
 * StartNextCountedWave, which resets per-wave timers, tracking and entity lists. SpawnWave routes
 * to the special-fight spawners or meters normal enemies through a timer scaled by spawn pressure
 * and capped per frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;

namespace MelreDex.Runtime;
public partial class FortDefenseRuntime
{
    /// <summary>
    /// Does nothing until the outer palisade upgrade is owned. Each timer counts down by delta
    /// every frame, and only those that reach zero fire their effect and reset, so several effects
    /// can fire in one frame.
    /// </summary>
    private void UpdateWallDefenses(double delta)
    {
        if (_upgradeLevels["outer_palisade_ring"] <= 0)
        {
            return;
        }

        EnsureWallSegments();
        _wallRepairTimer -= delta;
        _wallSallyTimer -= delta;
        _livingRampartTimer -= delta;
        _wallBreachAlertTimer = Mathf.Max(0.0, _wallBreachAlertTimer - delta);
        foreach (WallSegmentState segment in _wallSegments.Where(segment => segment.Hp > 0.0f))
        {
            segment.RepairCooldown = Mathf.Max(0.0, segment.RepairCooldown - delta);
            // A per-segment cooldown gates continuous healing. With repair crews at level 1 and no
            // other upgrades, the rate is 12 + 7 = 19 HP per second, clamped at MaxHp.
            if (_upgradeLevels["repair_crews"] > 0 && segment.RepairCooldown <= 0.0)
            {
                float repairRate = 12.0f + _upgradeLevels["repair_crews"] * 7.0f + _upgradeLevels["mercy_gate"] * 5.0f + _upgradeLevels["great_forge"] * 3.0f;
                float repair = repairRate * (float)delta;
                segment.Hp = Mathf.Min(segment.MaxHp, segment.Hp + repair);
            }
        }

        if ((_upgradeLevels["emergency_wall_patch"] > 0 || _upgradeLevels["mercy_gate"] > 0) && _wallRepairTimer <= 0.0)
        {
            // Revives at most as many collapsed segments as the emergency patch level, so with
            // only mercy gate owned none are revived here. At level 2 a revived segment gets 0.26
            // + 0.2 = 46% of max HP.
            foreach (WallSegmentState segment in _wallSegments.Where(segment => segment.Hp <= 0.0f).Take(_upgradeLevels["emergency_wall_patch"]))
            {
                segment.Hp = segment.MaxHp * (0.26f + _upgradeLevels["emergency_wall_patch"] * 0.10f);
                AddVfx("upgrade.emergency_wall_patch", segment.Position, 120.0f, 0.45);
            }

            if (_upgradeLevels["mercy_gate"] > 0)
            {
                // Tops up the living segments with the lowest HP fraction first. At mercy gate
                // level 1 it heals three segments by 16.5% of max each, then repairs the fort by
                // 18.
                foreach (WallSegmentState segment in _wallSegments.Where(segment => segment.Hp > 0.0f).OrderBy(segment => segment.Hp / Mathf.Max(1.0f, segment.MaxHp)).Take(2 + _upgradeLevels["mercy_gate"]))
                {
                    segment.Hp = Mathf.Min(segment.MaxHp, segment.Hp + segment.MaxHp * (0.12f + _upgradeLevels["mercy_gate"] * 0.045f));
                }

                RepairFort(10 + _upgradeLevels["mercy_gate"] * 8);
            }

            // The interval shortens with both upgrades but never drops below 2.2 seconds;
            // emergency patch 2 and mercy gate 1 give 6.0 - 0.9 - 0.35 = 4.75 seconds.
            _wallRepairTimer = Mathf.Max(2.2, 6.0 - _upgradeLevels["emergency_wall_patch"] * 0.45 - _upgradeLevels["mercy_gate"] * 0.35);
        }

        if (_majorUpgradeLevels["living_ramparts"] > 0 && _livingRampartTimer <= 0.0)
        {
            // Only the first collapsed segment in list order is rebuilt per tick; at level 1 it
            // returns at 38% of max HP.
            WallSegmentState? collapsed = _wallSegments.FirstOrDefault(segment => segment.Hp <= 0.0f);
            if (collapsed is not null)
            {
                collapsed.Hp = Mathf.Min(collapsed.MaxHp, collapsed.MaxHp * (0.30f + _majorUpgradeLevels["living_ramparts"] * 0.08f));
                AddVfx("upgrade.living_ramparts", collapsed.Position, 150.0f, 0.7);
                PlaySfx("wall.repair", 1.0f, 0.25);
            }

            // Level 1 gives 7.3 seconds, and from level 7 the 3.5 second floor applies.
            _livingRampartTimer = Mathf.Max(3.5, 8.0 - _majorUpgradeLevels["living_ramparts"] * 0.7);
        }

        if (_upgradeLevels["sally_gates"] > 0 && _wallSallyTimer <= 0.0)
        {
            // Targets living enemies within 120 units of any standing segment, nearest to the fort
            // first. At level 1 it hits up to four enemies for 40 damage every 3.25 seconds.
            foreach (EnemyState enemy in _enemies
                .Where(enemy => enemy.Hp > 0.0f && _wallSegments.Any(segment => segment.Hp > 0.0f && segment.Position.DistanceTo(enemy.Position) <= 120.0f))
                .OrderBy(enemy => enemy.Position.DistanceTo(FortPosition))
                .Take(3 + _upgradeLevels["sally_gates"]))
            {
                DealDamage(enemy, 28 + _upgradeLevels["sally_gates"] * 12, FortDefenseDamageSources.SallyGates);
                AddVfx("vfx.spear_wall_thrust", enemy.Position, 105.0f, 0.35);
            }

            _wallSallyTimer = Mathf.Max(1.2, 3.6 - _upgradeLevels["sally_gates"] * 0.35);
        }
    }
    private void EnsureWallSegments()
    {
        // With no ring the list is emptied and the signature reset, so adding a ring later forces
        // a rebuild.
        int wallRingCount = WallRingCount();
        if (wallRingCount <= 0)
        {
            _wallSegments.Clear();
            _wallSegmentTopologySignature = 0;
            return;
        }

        // The signature hashes the ring count with each ring's segment count. When both it and the
        // total still match, the existing list is kept untouched, so segment HP survives.
        int topologySignature = wallRingCount;
        int totalSegments = 0;
        for (int ring = 0; ring < wallRingCount; ring++)
        {
            int segmentCount = WallSegmentCount(ring);
            totalSegments += segmentCount;
            topologySignature = HashCode.Combine(topologySignature, segmentCount);
        }

        if (_wallSegmentTopologySignature == topologySignature && _wallSegments.Count == totalSegments)
        {
            return;
        }

        // Keys of the form ring:index record which segments the current layout wants. Missing
        // segments are created at full max HP for their ring, existing ones keep their HP, and any
        // outside the layout are removed afterwards.
        var expected = new HashSet<string>(StringComparer.Ordinal);
        for (int ring = 0; ring < wallRingCount; ring++)
        {
            int segmentCount = WallSegmentCount(ring);
            for (int index = 0; index < segmentCount; index++)
            {
                expected.Add(ring + ":" + index);
                WallSegmentState? existing = _wallSegments.FirstOrDefault(segment => segment.Ring == ring && segment.SegmentIndex == index);
                Vector2 position = WallSegmentPosition(ring, index, segmentCount);
                if (existing is null)
                {
                    float maxHp = WallSegmentMaxHp(ring);
                    _wallSegments.Add(new WallSegmentState(position, ring, index, maxHp, 34 + _upgradeLevels["stone_outworks"] * 3));
                }
            }
        }

        _wallSegments.RemoveAll(segment => !expected.Contains(segment.Ring + ":" + segment.SegmentIndex));
        _wallSegmentTopologySignature = topologySignature;
    }

    private int WallRingCount()
    {
        // One outer ring plus up to two fallback rings, so there are never more than three.
        return _upgradeLevels["outer_palisade_ring"] <= 0 ? 0 : 1 + Mathf.Min(2, _upgradeLevels["fallback_rings"]);
    }

    private int WallSegmentCount(int ring)
    {
        // Palisade level 2 gives 16 segments on ring 0 and 20 on ring 1; no ring has more than 28.
        return Mathf.Min(28, 12 + _upgradeLevels["outer_palisade_ring"] * 2 + ring * 4);
    }

    private Vector2 WallSegmentPosition(int ring, int index, int count)
    {
        // Segment 0 sits at -pi/2, straight up in Godot's y-down 2D space, and segments are spaced
        // evenly around the circle. Each ring index adds a 0.11 radian offset.
        float angle = -Mathf.Pi * 0.5f + index * Mathf.Tau / count + ring * 0.11f;
        float radius = WallRingRadius(ring);
        return FortPosition + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
    }

    private float WallRingRadius(int ring)
    {
        // Rings are 175 units apart starting at 380, and each fallback ring level pushes every
        // ring out by 12 units.
        return 380.0f + ring * 175.0f + _upgradeLevels["fallback_rings"] * 12.0f;
    }

    private float WallSegmentMaxHp(int ring)
    {
        // Flat upgrade bonuses are summed, then scaled by 16% per ring index, by 12% more for the
        // ceardai clan, and by the boss vow wall multiplier. Example: base 220 plus palisade level
        // 1 on ring 1 is 290 * 1.16 = 336.4.
        return (220.0f
            + _upgradeLevels["outer_palisade_ring"] * 70.0f
            + _upgradeLevels["stone_outworks"] * 165.0f
            + _upgradeLevels["repair_crews"] * 32.0f
            + _upgradeLevels["great_forge"] * 35.0f
            + _upgradeLevels["chainmail"] * 28.0f
            + _majorUpgradeLevels["living_ramparts"] * 50.0f
            + _majorUpgradeLevels["wall_has_names"] * 58.0f)
            * (1.0f + ring * 0.16f)
            * (_clan.Id == "clan.ceardai" ? 1.12f : 1.0f)
            * BossVowWallHealthMultiplier();
    }

    private void RepairWallsBetweenWaves()
    {
        if (_upgradeLevels["outer_palisade_ring"] <= 0)
        {
            return;
        }

        EnsureWallSegments();
        // With repair crews at level 1 and nothing else, the fraction is 0.24 + 0.18 = 0.42, so a
        // segment at 100 of 300 HP rises to 226.
        float repairFraction = 0.24f + _upgradeLevels["repair_crews"] * 0.18f + _upgradeLevels["great_forge"] * 0.05f + _majorUpgradeLevels["living_ramparts"] * 0.10f;
        foreach (WallSegmentState segment in _wallSegments)
        {
            // Max HP only grows here, raising each segment to the value from its current upgrades.
            segment.MaxHp = Mathf.Max(segment.MaxHp, WallSegmentMaxHp(segment.Ring));
            if (segment.Hp <= 0.0f)
            {
                // With one of these upgrades, a collapsed segment is set to the repair fraction
                // capped at 55%. Without them it falls through to the normal heal below, which
                // adds the fraction to its current HP.
                if (_upgradeLevels["repair_crews"] > 0 || _majorUpgradeLevels["living_ramparts"] > 0 || _majorUpgradeLevels["wall_has_names"] > 0)
                {
                    segment.Hp = segment.MaxHp * Mathf.Min(0.55f, repairFraction);
                    continue;
                }
            }

            segment.Hp = Mathf.Min(segment.MaxHp, segment.Hp + segment.MaxHp * repairFraction);
        }

        PlaySfx("wall.repair", 1.0f, 0.45);
    }

    private static float TroopBodyRadius(TroopKind kind)
    {
        // Wolves, spirits and slingers have smaller bodies, and every other kind uses 20.
        return kind switch
        {
            TroopKind.Wolf => 14.0f,
            TroopKind.Spirit => 18.0f,
            TroopKind.Slinger => 17.0f,
            _ => 20
        };
    }

    /// <summary>
    /// The checkpoint is saved and per-encounter reward flags are cleared before any encounter is
    /// chosen. Realm shift, random event and pre-wave scouting are tried in that order, and each
    /// ends the call if it starts. Scouting is checked against the upcoming wave because _wave has
    /// not been incremented yet.
    /// </summary>
    private void BeginNextWave()
    {
        if (_phase is GamePhase.Victory or GamePhase.Defeat)
        {
            return;
        }

        SaveRunCheckpointForNextEncounter();
        _temporaryLuck = 0;
        _fortDefenseRewardActive = false;
        _conversionOathRewardActive = false;
        _damageConversionOathRewardActive = false;
        _realmShiftRewardActive = false;
        _bossVowRewardActive = false;
        // The scar countdown ticks once per call, whichever encounter follows.
        if (_realmShiftScarWavesRemaining > 0)
        {
            _realmShiftScarWavesRemaining--;
        }

        if (TryStartRealmShiftWave())
        {
            return;
        }

        if (TryStartRandomEventWave())
        {
            return;
        }

        if (TryStartPreWaveScouting(_wave + 1))
        {
            return;
        }

        StartNextCountedWave();
    }

    private void StartNextCountedWave()
    {
        // The wave number advances first, so the rival and boss checks, raid name and spawn
        // targets below all see the new wave.
        _wave++;
        UpdateBestWave();
        _phase = GamePhase.Playing;
        _upgradeLayer.Visible = false;
        HideHoverInfo();
        _spawnedThisWave = 0;
        _spawnTimer = 0.1;
        _waveCriticalHits = 0;
        ResetWaveDamageTracking();
        ResetSpawnPressureForWave();
        _upgradeOfferSeed = 0;
        _currentBoss = null;
        _activeBosses.Clear();
        ResetBossMechanicState();
        _currentRivalChampion = null;
        _bossDefeatedPending = false;
        _bossesDefeatedThisWave = 0;
        _rivalDefeatedPending = false;
        _eventDefeatedPending = false;
        _eventFightActive = false;
        _currentEventId = string.Empty;
        _realmShiftFightActive = false;
        _realmShiftFailurePending = false;
        _currentRealmShiftId = string.Empty;
        _realmShiftTopDamageType = FortDamageType.Auto;
        // Rival waves take precedence, so a wave that is both a rival and a boss wave runs as a
        // rival fight only.
        _rivalFightActive = IsRivalWave(_wave);
        _rivalClan = _rivalFightActive ? RivalClanForWave(_wave) : null;
        _bossFightActive = !_rivalFightActive && IsBossWave(_wave);
        _currentRaidName = _bossFightActive || _rivalFightActive ? string.Empty : RaidNameForWave(_wave);
        _lastRecruitmentText = string.Empty;
        _lastEventRewardText = string.Empty;
        // Short start delays set when each attack and spawn system first acts; the dorcha clan
        // fires its first shot after 0.03 seconds instead of 0.15.
        _shotTimer = _clan.Id == "clan.dorcha" ? 0.03 : 0.15;
        _towerTimer = 0.4;
        _warriorTimer = 0.35;
        _wolfTimer = 0.4;
        _drunkenWarriorTimer = 0.15;
        _bardSongTimer = 0.45;
        _gatehouseTimer = 0.6;
        _druidTimer = 0.65;
        _brazierTimer = 0.8;
        _slingerTimer = 0.25;
        _spearTimer = 0.3;
        _warriorSpawnTimer = 0.1;
        _spearmanSpawnTimer = 0.1;
        _slingerSpawnTimer = 0.1;
        _wolfSpawnTimer = 0.1;
        _spiritSpawnTimer = 0.3;
        _trapTimer = 0.5;
        _ritualTimer = 0.8;
        _ravenFlockTimer = 0.45;
        _ravenOmenTimer = 0.35;
        _weatherTimer = 0.9;
        _winterEngineTimer = 0.35;
        _techniqueEchoTimer = 0.25;
        _championResolveTimer = 0.4;
        _musteringPulseTimer = 0.45;
        _ancestorTimer = 0.7;
        _moraleTimer = 0.6;
        _flailTimer = 0.15;
        _tideGateTimer = 0.2;
        _mistSidheTimer = 0.1;
        _tideGateCasts = 0;
        _winterEnginePulses = 0;
        _drunkenWarriorWaveKills = 0;
        _bossMechanicTimer = 2.8;
        ResetEnemyAuraWaveState();
        _warriorPatrolAngle = 0.0f;
        _warriorFormationPosition = FortPosition + new Vector2(0.0f, -360.0f);
        _wolfPackAngle = 0.0f;
        _wolfPackPosition = FortPosition + new Vector2(260.0f, 260.0f);
        _drunkenWarriorAngle = 0.0f;
        _drunkenWarriorPosition = FortPosition + new Vector2(-280.0f, 260.0f);
        // Enemies, projectiles, fields and effects from the previous encounter are discarded.
        // Temporary or dead troops are removed before named allies are carried over.
        _enemies.Clear();
        _enemySeparationBuckets.Clear();
        _projectiles.Clear();
        _projectileTrails.Clear();
        _mistFields.Clear();
        _groundAreaFields.Clear();
        _groundFieldInteractionCooldowns.Clear();
        _groundFieldInteractionCheckSeconds = 0.0;
        _damageNumbers.Clear();
        ClearTransientEncounterCarryover();
        PreserveNamedAlliesForNextWave();
        _sparkTurrets.Clear();
        _vfx.Clear();
        CacheCountedWaveEnemyProfile();
        PlaySfx(_bossFightActive ? "run.boss_incoming" : _rivalFightActive ? "event.stinger" : "run.wave_start", 1.0f, 0.5);
        UpdateHud(true);
        AppendDiagnosticLog("begin_wave");
        QueueRedraw();
    }

    private void ResetWaveDamageTracking()
    {
        _waveDamageDealt = 0.0f;
        _waveElapsedSeconds = 0.0f;
        _waveDamageBySource.Clear();
        _waveDamageByType.Clear();
        _waveDamageByCategory.Clear();
        _waveDamageBySourceType.Clear();
        _waveDamageBySourceCategory.Clear();
    }

    private void ClearTransientEncounterCarryover()
    {
        // Keeps only living permanent troops and turrets that are permanent with time left; oath
        // echoes never carry over.
        _troops.RemoveAll(troop => troop.IsTemporary || troop.Hp <= 0.0f);
        _sparkTurrets.RemoveAll(turret => !turret.IsPermanent || turret.SecondsRemaining <= 0.0);
        _oathEchoes.Clear();
    }

    private void SpawnWave(double delta)
    {
        // Spawn pressure updates every frame, even in special fights, which each use their own
        // spawner and skip the normal metering below.
        UpdateGlobalSpawnPressure(delta);
        if (_realmShiftFightActive)
        {
            SpawnRealmShiftWave(delta);
            return;
        }
        if (_eventFightActive)
        {
            SpawnEventWave(delta);
            return;
        }
        if (_rivalFightActive)
        {
            SpawnRivalWave(delta);
            return;
        }
        if (_bossFightActive)
        {
            SpawnBossWave(delta);
            return;
        }

        if (_spawnedThisWave >= CurrentWaveEnemyTarget())
        {
            return;
        }
        if (!EnemySpawnBudgetAvailable())
        {
            // While the budget is full, the timer is held at least one interval out, so it cannot
            // build up a backlog of spawns.
            _spawnTimer = Mathf.Max(_spawnTimer, NormalWaveSpawnInterval());
            return;
        }

        double pressureSpawnScale = GlobalSpawnAcceleration();
        // The timer drains faster under smoke assist (3.5x) or simulation fast-forward (24x),
        // further scaled by the global pressure acceleration.
        _spawnTimer -= delta * (_smokeAssist ? 3.5 : _simulationFastForward ? 24.0 : 1.0) * pressureSpawnScale;
        int spawnsThisFrame = 0;
        // Per-frame cap in normal play: at wave 25 with LateWaveChapter returning 0 and pressure
        // 1, it is 2 + 2 + 0 + 1 = 5, within the 3 to 42 clamp.
        int maxSpawnsPerFrame = _smokeAssist ? 8 : _simulationFastForward ? Mathf.Clamp(18 + _wave + (int)Math.Floor(pressureSpawnScale * 6.0), 24, BalanceSimulationMaxWaveEnemies) : Mathf.Clamp(2 + _wave / 10 + FortDefenseWaveRules.LateWaveChapter(_wave) * 4 + (int)Math.Floor(pressureSpawnScale), 3, 42);
        // Each spawn adds one interval back, so a long frame that drives the timer well below zero
        // produces several spawns, limited by the target, the budget and the per-frame cap.
        while (_spawnTimer <= 0.0 && _spawnedThisWave < CurrentWaveEnemyTarget() && EnemySpawnBudgetAvailable() && spawnsThisFrame++ < maxSpawnsPerFrame)
        {
            SpawnNormalWaveEnemy(_spawnedThisWave);
            _spawnedThisWave++;
            _spawnTimer += NormalWaveSpawnInterval();
        }
    }

    private void SpawnNormalWaveEnemy(int index)
    {
        EnemyState enemy;
        // Mini-bosses take precedence and are recorded as discovered. Chapter enemies are tried
        // next, and generic wave types are the fallback. A chapter enemy that is already large is
        // not empowered again.
        if (FortDefenseWaveRules.ShouldSpawnMiniBoss(_wave, index))
        {
            enemy = CreateMiniBoss(_wave, index);
            _discoveredEnemyIds.Add(enemy.Id);
        }
        else if (TryCreateChapterEnemy(index, SpawnPosition(index), _wave, out enemy))
        {
            if (!enemy.IsLarge && ShouldEmpowerLargeEnemy(_wave, index))
            {
                EmpowerLargeEnemy(enemy, _wave);
            }
        }
        else
        {
            string enemyType = EnemyTypeForCurrentWave(index);
            enemy = CreateEnemy(enemyType, SpawnPosition(index), _wave);
            if (enemyType == "enemy.siege_ram")
            {
                PlaySfx("enemy.siege_ram", 0.96f + _random.NextSingle() * 0.08f, 0.45);
            }

            if (ShouldEmpowerLargeEnemy(_wave, index))
            {
                EmpowerLargeEnemy(enemy, _wave);
            }
        }

        // Scouting modifiers, aura and name, and late-wave compression apply in this order to
        // every enemy, whichever branch created it.
        ApplyPreWaveScoutingEnemyModifiers(enemy);
        ApplyEnemyAuraAndName(enemy, _wave, index, allowNamed: true);
        ApplyLateWaveThreatCompression(enemy, _wave);
        _enemies.Add(enemy);
    }

    private double NormalWaveSpawnInterval()
    {
        // Spreads the wave's spawn span evenly over its target count; a 30 second span for 60
        // enemies gives 0.5 seconds. The floor is 4 ms, or 15 ms under smoke assist.
        int target = Math.Max(1, CurrentWaveEnemyTarget());
        double spawnSpan = ThreatCompressedSpawnDuration(_wave);
        double minimumInterval = _smokeAssist ? 0.015 : 0.004;
        return Math.Max(minimumInterval, spawnSpan / target);
    }

    private void ResetSpawnPressureForWave()
    {
        // Kill baselines start at the current total, so kill-rate pressure counts only this wave's
        // kills.
        _waveStartKills = _kills;
        _spawnPressureLastKills = _kills;
        _spawnPressureSampleSeconds = 0.0;
        _spawnPressureKillRateEma = 0.0;
    }

}
