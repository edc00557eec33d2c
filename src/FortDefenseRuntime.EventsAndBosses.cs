/*
 * Drives spawning for boss, rival and bonus event waves, and derives spawn speed from how fast
 * enemies are being killed. UpdateGlobalSpawnPressure folds recent kills into a smoothed rate,
 * which GlobalSpawnAcceleration turns into the multiplier that the boss and rival spawners apply
 * to their countdowns. Event waves use their own acceleration, built from kills since the event
 * began, elapsed time and how few enemies remain; it sets both the spawn interval and the batch
 * size. Once an event's target count has spawned, the stragglers farthest from the fort are
 * hurried and later damaged. Between waves, TryStartRandomEventWave may roll an event, and the
 * remaining helpers gate rewards and build bosses.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Kills are sampled in windows that close after 0.65 s or 8 kills, whichever comes first. Each
    /// raw rate is soft-capped toward 12 kills/s and blended into an exponential moving average
    /// with a 5 s time constant. Sampling only does work while playing, so time spent on upgrade
    /// screens never dilutes the rate.
    /// </summary>
    private void UpdateGlobalSpawnPressure(double delta)
    {
        if (_phase != GamePhase.Playing || delta <= 0d) return;
        _spawnPressureSampleSeconds += delta;
        // Clamped at zero so a kill counter that falls below the snapshot cannot produce a
        // negative rate.
        var killsThisSample = Math.Max(0, _kills - _spawnPressureLastKills);
        // Returning here keeps the window open, so both the seconds and the kills keep
        // accumulating into the next call.
        if (_spawnPressureSampleSeconds < 0.65 && killsThisSample < 8) return;
        // The 0.75 s floor stops a burst of 8 kills in a few frames from reading as a huge rate.
        var killRate = killsThisSample / Math.Max(0.75, _spawnPressureSampleSeconds);
        // Saturating curve: a rate of 12 gives 12 × (1 − e⁻¹) ≈ 7.59, and any rate approaches but
        // never reaches 12.
        var cappedKillRate = 12d * (1d - Math.Exp(-Math.Min(60d, killRate) / 12d));
        // The blend weight grows with window length: a 0.65 s window gives 1 − e^(−0.13) ≈ 0.122.
        var emaSmoothing = 1d - Math.Exp(-_spawnPressureSampleSeconds / 5d);
        _spawnPressureKillRateEma = (_spawnPressureKillRateEma * (1d - emaSmoothing)) + (cappedKillRate * emaSmoothing);
        _spawnPressureLastKills = _kills;
        _spawnPressureSampleSeconds = 0d;
    }

    /// <summary>
    /// Multiplies three factors and clamps the product between 1 and a wave-dependent ceiling. The
    /// first factor is a wave- and chapter-driven base (at most 2.25), the second comes from the
    /// kill-rate average, and the third is crowd relief. Because the floor is 1, relief below 1 can
    /// only cancel speed-ups from the other factors; it never makes spawning slower than base.
    /// </summary>
    private double GlobalSpawnAcceleration()
    {
        if (_smokeAssist) return 1d;
        var legacyScale = 1d + Math.Min(1.25, (_wave * 0.01)
            + (FortDefenseWaveRules.BossChapterForWave(_wave) * 0.035d)
            + (FortDefenseWaveRules.Post50Chapter(_wave) * 0.055d)
            + (FortDefenseWaveRules.LateWaveChapter(_wave) * 0.08d));
        // The average is built from values under 12, so this stays well inside its 1.2 cap; for
        // example, an average of 7.59 gives 1.38.
        var killPressureScale = 1d + Math.Min(1.2d, _spawnPressureKillRateEma * 0.05d);
        // When the field is crowded the pressure is relieved. When few enemies remain compared
        // with this wave's spawns, spawning speeds up by 16%. Above 420 enemies it slows to
        // 0.82.
        var pressureRelief = CurrentEnemyPressureRatio() >= 0.9f
            ? 0.72
            : _enemies.Count <= Math.Max(8f, _spawnedThisWave * 0.1f)
                ? 1.16d
                : _enemies.Count > 420 ? 0.82d : 1d;
        // The ceiling rises from about 1.15 at wave 1 to 1.33 at wave 6, then jumps to 3.35 from
        // wave 7 onward.
        var waveScale = _wave <= 6 ? 1.12d + (_wave * 0.035d) : 3.35d;
        return Math.Clamp(legacyScale * killPressureScale * pressureRelief, 1d, waveScale);
    }

    /// <summary>
    /// The first call of a boss wave spawns every boss at once; later calls trickle in adds on a
    /// timer. Setting _spawnedThisWave to the boss count makes the add indices start after the
    /// bosses, and a pending boss defeat or a full spawn budget pauses the adds.
    /// </summary>
    private void SpawnBossWave(double delta)
    {
        if (_activeBosses.Count == 0 && _bossesDefeatedThisWave == 0)
        {
            var count = BossCountForWave(_wave);
            for (var i = 0; i < count; i++)
            {
                var boss = CreateBoss(_wave, i);
                ApplyPreWaveScoutingEnemyModifiers(boss);
                _discoveredEnemyIds.Add(boss.Id);
                _activeBosses.Add(boss);
                _enemies.Add(boss);
                AddVfx("vfx.flail_aura", boss.Position, boss.Radius * 4f, 1.0);
            }
            // _currentBoss is the first spawned boss, or null if the count was zero.
            _currentBoss = _activeBosses.FirstOrDefault();
            _spawnedThisWave = count;
            _spawnTimer = BossAddSpawnBase;
            PlaySfx(BossSfx(_currentBoss?.Id ?? string.Empty), 1f, 0.8);
            return;
        }

        if (_bossDefeatedPending) return;
        if (!EnemySpawnBudgetAvailable()) return;
        // The countdown runs 3× faster under smoke assist, 16× under fast-forward, and is always
        // scaled by the global acceleration.
        _spawnTimer -= delta * (_smokeAssist ? 3.0 : _simulationFastForward ? 16 : 1.0) * GlobalSpawnAcceleration();
        if (_spawnTimer > 0) return;

        // The timer is reset rather than added to, so any overshoot past zero is dropped. Each
        // boss defeated so far shortens the interval by 0.08 s, down to a 0.65 s floor; smoke
        // assist uses 0.18 s steps down to 0.12 s. The Post-50 multiplier is applied after the
        // floor.
        _spawnTimer = (_smokeAssist
            ? Math.Max(0.12, BossAddSpawnBase - (_bossesDefeated * 0.18))
            : Math.Max(0.65, BossAddSpawnBase - (_bossesDefeated * 0.08d))) * FortDefenseWaveRules.Post50SpawnIntervalMultiplier(_wave);
        // The add index drives both the type choice and the spawn position. The modifiers that
        // follow are applied in a fixed order: empowerment, scouting, aura/name, then late-wave
        // compression.
        var type = BossAddType(_wave, _spawnedThisWave);
        var adds = CreateEnemy(type, SpawnPosition(_spawnedThisWave), _wave, true);
        if (ShouldEmpowerLargeEnemy(_wave, _spawnedThisWave)) EmpowerLargeEnemy(adds, _wave);
        ApplyPreWaveScoutingEnemyModifiers(adds);
        ApplyEnemyAuraAndName(adds, _wave, _spawnedThisWave, false);
        ApplyLateWaveThreatCompression(adds, _wave);
        _enemies.Add(adds);
        _spawnedThisWave++;
    }

    /// <summary>
    /// The rival clan is chosen lazily, once per wave. The champion spawns alone first, with a 0.85
    /// s delay before the raiders. Unlike boss adds, raiders here skip the spawn-budget check and
    /// late-wave compression.
    /// </summary>
    private void SpawnRivalWave(double delta)
    {
        _rivalClan ??= RivalClanForWave(_wave);
        if (_currentRivalChampion is null)
        {
            _currentRivalChampion = CreateRivalChampion(_rivalClan, _wave);
            ApplyPreWaveScoutingEnemyModifiers(_currentRivalChampion);
            _enemies.Add(_currentRivalChampion);
            _spawnedThisWave = 1;
            _spawnTimer = 0.85;
            AddVfx("vfx.chain_arrow", _currentRivalChampion.Position, 230, 0.95);
            return;
        }

        if (_rivalDefeatedPending) return;
        _spawnTimer -= delta * (_smokeAssist ? 3.0 : _simulationFastForward ? 16 : 1.0) * GlobalSpawnAcceleration();
        if (_spawnTimer > 0) return;

        // The interval shrinks by 0.008 s per wave from 0.95 s; at wave 20 it is 0.79 s, and it
        // reaches the 0.42 s floor at wave 67.
        _spawnTimer = (_smokeAssist ? 0.18 : Math.Max(0.42, 0.95 - (_wave * 0.008))) * FortDefenseWaveRules.Post50SpawnIntervalMultiplier(_wave);
        var type = EnemyTypeForRivalClan(_rivalClan, _spawnedThisWave);
        var raider = CreateEnemy(type, SpawnPosition(_spawnedThisWave), _wave, true);
        if (ShouldEmpowerLargeEnemy(_wave, _spawnedThisWave)) EmpowerLargeEnemy(raider, _wave);
        ApplyPreWaveScoutingEnemyModifiers(raider);
        ApplyEnemyAuraAndName(raider, _wave, _spawnedThisWave, false);
        _enemies.Add(raider);
        _spawnedThisWave++;
    }

    /// <summary>
    /// Rolls for a bonus event only on the upgrade screen from wave 3 on, with no fight active and
    /// at least 5 waves since the last event. The base chance is 7%. It returns true only when an
    /// event actually started.
    /// </summary>
    private bool TryStartRandomEventWave()
    {
        if (_phase != GamePhase.Upgrade || _wave < 3 || _bossFightActive || _rivalFightActive || _eventFightActive) return false;
        if (_wave - _lastEventWave < 5) return false;
        // Example: redcap_spoils level 3 gives 19, a 19% chance; level 4 would give 23, which is
        // clamped to 22.
        var guaranteeScore = Math.Min(22, 7 + (_upgradeLevels["redcap_spoils"] * 4));
        // The roll succeeds when a number below 100 falls under the guarantee score. Each
        // redcap_spoils level adds 4 to the score, up to 22.
        if (_random.Next(100) >= guaranteeScore) return false;

        var eventId = SelectBonusEventForWave();
        // The key pairs the wave with the event, so the same event cannot be replayed on a wave
        // where it was already completed.
        if (string.IsNullOrEmpty(eventId) || _completedEventKeys.Contains(EventKey(_wave, eventId))) return false;
        StartEventWave(eventId);
        return true;
    }

    /// <summary>
    /// Picks uniformly among eligible events not yet in the current cycle. When every eligible
    /// event is in the cycle set, the set is cleared and all eligible events become candidates
    /// again.
    /// </summary>
    private string SelectBonusEventForWave()
    {
        var eligible = EligibleBonusEventsForWave().ToList();
        if (eligible.Count == 0) return string.Empty;

        var unfinished = eligible.Where(eventId => !_eventCycleCompletedIds.Contains(eventId)).ToList();
        if (unfinished.Count == 0)
        {
            _eventCycleCompletedIds.Clear();
            unfinished = eligible;
        }

        return unfinished[_random.Next(unfinished.Count)];
    }

    /// <summary>
    /// Unlock schedule by wave: wolf_attack always, boar_stampede from 4, raven_omen from 6,
    /// wisp_lights from 8.
    /// </summary>
    private IEnumerable<string> EligibleBonusEventsForWave()
    {
        yield return "wolf_attack";
        if (_wave >= 4) yield return "boar_stampede";
        if (_wave >= 6) yield return "raven_omen";
        if (_wave >= 8) yield return "wisp_lights";
    }

    /// <summary>
    /// Switches straight to play and wipes every field collection, so nothing from the previous
    /// wave carries into the event. It also records the kill baseline that EventSpawnAcceleration
    /// measures against.
    /// </summary>
    private void StartEventWave(string eventId)
    {
        _eventFightActive = true;
        _eventDefeatedPending = false;
        _currentEventId = eventId;
        _phase = GamePhase.Playing;
        _upgradeLayer.Visible = false;
        HideHoverInfo();
        _spawnedThisWave = 0;
        // A near-zero timer makes the first batch spawn almost immediately.
        _spawnTimer = 0.08;
        _eventStartKills = _kills;
        _eventElapsedSeconds = 0;
        _enemies.Clear();
        _enemySeparationBuckets.Clear();
        _projectiles.Clear();
        _projectileTrails.Clear();
        _mistFields.Clear();
        _groundAreaFields.Clear();
        _groundFieldInteractionCooldowns.Clear();
        _groundFieldInteractionCheckSeconds = 0;
        _vfx.Clear();
        ClearTransientEncounterCarryover();
        CacheEventWaveEnemyProfile();
        AddVfx("vfx.wolf_howl", FortPosition, 520, 1.1);
        PlaySfx(EventSfx(eventId), 1f, 0.5);
        UpdateHud(refreshAutomation: true);
        AppendDiagnosticLog("event_start:" + eventId);
        QueueRedraw();
    }

    /// <summary>
    /// Once the target count has spawned, this stops spawning and applies straggler pressure
    /// instead, so the event can finish. Otherwise it counts down, then spawns a batch that stops
    /// early at the batch size, the target or the spawn budget.
    /// </summary>
    private void SpawnEventWave(double delta)
    {
        _eventElapsedSeconds += delta;
        if (_spawnedThisWave >= CurrentEventEnemyTarget())
        {
            ApplyEventStragglerPressure(delta);
            return;
        }

        var spawnAcceleration = EventSpawnAcceleration();
        if (!EnemySpawnBudgetAvailable())
        {
            // While the budget is full, the timer is held at least one interval away, so spawning
            // resumes at the normal pace instead of in a burst.
            _spawnTimer = Math.Max(_spawnTimer, EventSpawnIntervalForCurrentWave(spawnAcceleration));
            return;
        }

        // Event countdowns run 3.8× faster under smoke assist and 24× under fast-forward.
        _spawnTimer -= delta * (_smokeAssist ? 3.8 : _simulationFastForward ? 24 : 1.0) * spawnAcceleration;
        if (_spawnTimer > 0) return;
        _spawnTimer = EventSpawnIntervalForCurrentWave(spawnAcceleration);
        var batchSize = EventSpawnBatchSize(spawnAcceleration);
        for (var batch = 0; batch < batchSize && _spawnedThisWave < CurrentEventEnemyTarget() && EnemySpawnBudgetAvailable(); batch++)
        {
            var type = EventEnemyType(_currentEventId!, _spawnedThisWave);
            // Wave is clamped to at least 1 for enemy creation only; empowerment still uses the
            // raw _wave.
            var runtimeWave = Math.Max(1, _wave);
            var enemy = CreateEnemy(type, SpawnPosition(_spawnedThisWave + 11), runtimeWave, true);
            if (ShouldEmpowerEventEnemy(_wave, _spawnedThisWave))
                EmpowerLargeEnemy(enemy, _wave);
            EmpowerEventEnemy(enemy, _wave, _spawnedThisWave);
            ApplyLateWaveThreatCompression(enemy, _wave);
            _enemies.Add(enemy);
            _spawnedThisWave++;
        }
    }

    /// <summary>
    /// Smoke assist always returns 10. Fast-forward uses 16 + wave/2 + ⌊5 × acceleration⌋ clamped
    /// to 20–120, so wave 10 at acceleration 1 gives 26.
    /// </summary>
    private int EventSpawnBatchSize(double spawnAcceleration)
    {
        if (_smokeAssist) return 10;
        if (_simulationFastForward) return Math.Clamp(16 + (_wave / 2) + (int)Math.Floor(spawnAcceleration * 5), 20, 120);
        var target = Math.Max(1, CurrentEventEnemyTarget());
        // Despite its name, this value is the fraction already spawned; the final sweep starts at
        // 78% or after 42 s.
        var remainingFraction = _spawnedThisWave / (float)target;
        var finalSweep = _eventElapsedSeconds >= 42.0 || remainingFraction >= 0.78f;
        // The live-enemy cap is 110 up to wave 8, 115 at wave 10, and 340 from wave 85.
        var liveCap = Math.Clamp(85 + (_wave * 3), 110, 340);
        if (_enemies.Count > liveCap && !finalSweep) return 1;
        // Example: acceleration 1 gives 2, and past 25 s that becomes 4. A final sweep with 40 of
        // 200 left adds 5 + 40/28 = 6, giving 10 under the sweep cap of 16.
        var batch = 1 + (int)Math.Floor(spawnAcceleration * 1.4);
        if (_eventElapsedSeconds > 25.0) batch += 2;
        if (finalSweep) batch += 5 + (Math.Max(0, target - _spawnedThisWave) / 28);
        return Math.Clamp(batch, 1, finalSweep ? 16 : 8);
    }

    /// <summary>
    /// Only acts 34 s or more into an event. It then takes the 4 living event enemies farthest from
    /// the fort (8 after 48 s) and speeds them up by 24 per second. After 48 s it also deals damage
    /// over time.
    /// </summary>
    private void ApplyEventStragglerPressure(double delta)
    {
        if (!_eventFightActive || _enemies.Count == 0 || _eventElapsedSeconds < 34.0) return;
        var rushRadius = _eventElapsedSeconds > 48.0 ? 8 : 4;
        var stragglers = _enemies
            .Where(enemy => enemy.Hp > 0 && IsEventEnemy(enemy.Id))
            .OrderByDescending(enemy => enemy.Position.DistanceTo(FortPosition))
            .Take(rushRadius)
            .ToList();
        foreach (var enemy in stragglers)
        {
            // The speed cap grows with the wave: at wave 10 it is 310.
            enemy.Speed = Math.Min(enemy.Speed + (24f * (float)delta), 230f + (_wave * 8f));
            ApplySlowIndicator(enemy, 0.25);
            // Damage per second is 8 + 0.8 × wave, for example 16 at wave 10, scaled by delta.
            if (_eventElapsedSeconds > 48.0) DealDamage(enemy, (8f + (_wave * 0.8f)) * (float)delta, FortDefenseDamageSources.EventFinalRush, false, true, true, true);
        }
    }

    /// <summary>
    /// Kills per second since the event started, with elapsed time floored at 1 s so early kills
    /// don't spike the rate. For example, 30 kills in 10 s gives 1 + 3 × 0.26 = 1.78. Crowd relief
    /// (×1.35) and timed catch-up (×1.35 after 30 s, ×1.8 after 42 s) apply after the 4.2 clamp, so
    /// the result can reach about 10.2.
    /// </summary>
    private double EventSpawnAcceleration()
    {
        if (!_eventFightActive) return 1;
        var kills = Math.Max(0, _kills - _eventStartKills);
        var elapsed = Math.Max(1d, _eventElapsedSeconds);
        var killPressureFirst = kills / elapsed;
        var pressureRelief = _spawnedThisWave <= 0
            ? 1d
            : _enemies.Count <= Math.Max(3f, _spawnedThisWave * 0.18f)
                ? 1.35d
                : 1d;
        var timedCatchUp = _eventElapsedSeconds >= 42d ? 1.8d : _eventElapsedSeconds >= 30d ? 1.35d : 1d;
        return Math.Clamp(1d + (killPressureFirst * 0.26d), 1d, 4.2d) * pressureRelief * timedCatchUp;
    }

    /// <summary>
    /// Spreads the event's enemy count over a target duration clamped between the minimum constant
    /// and 30 s, then divides by the acceleration. For example, 20 s over 100 enemies is 0.2 s per
    /// spawn, or 0.1 s at acceleration 2.
    /// </summary>
    private static double EventSpawnIntervalForWave(int wave, double spawnAcceleration)
    {
        var enemies = Math.Max(1, FortDefenseWaveRules.EventEnemiesForWave(wave));
        var targetDuration = Math.Max(EventSpawnMinimumTargetDurationSeconds, Math.Min(30f, FortDefenseWaveRules.TargetSpawnDurationSeconds(wave) * EventSpawnTargetDurationMultiplier));
        return (Math.Max(0.004d, targetDuration / enemies) * FortDefenseWaveRules.Post50SpawnIntervalMultiplier(wave)) / Math.Max(1d, spawnAcceleration);
    }

    /// <summary>
    /// Fast-forward compresses the duration to 45%, clamped to 2.1–12 s, and divides it by the live
    /// event target instead of the wave table.
    /// </summary>
    private double EventSpawnIntervalForCurrentWave(double spawnAcceleration)
    {
        if (!_simulationFastForward) return EventSpawnIntervalForWave(_wave, spawnAcceleration);
        var enemies = Math.Max(1, CurrentEventEnemyTarget());
        var targetDuration = Math.Max(2.1f, Math.Min(12f, FortDefenseWaveRules.TargetSpawnDurationSeconds(_wave) * EventSpawnTargetDurationMultiplier * 0.45f));
        return Math.Max(0.002d, targetDuration / enemies) / Math.Max(1d, spawnAcceleration);
    }

    /// <summary>
    /// The same spreading as event waves but without acceleration: the wave's target duration
    /// divided by its enemy count, floored at 0.004 s.
    /// </summary>
    private static double NormalSpawnIntervalForWave(int wave)
    {
        var enemies = Math.Max(1, FortDefenseWaveRules.EnemiesForWave(wave));
        return Math.Max(0.004d, FortDefenseWaveRules.TargetSpawnDurationSeconds(wave) / enemies)
            * FortDefenseWaveRules.Post50SpawnIntervalMultiplier(wave);
    }

    /// <summary>
    /// Below wave 16 no event enemy is empowered. From 16 to 31 it is indices 4, 14, 24…; from 32
    /// to 49 it is 3, 10, 17…; from 50 it defers to the large-enemy rule.
    /// </summary>
    private static bool ShouldEmpowerEventEnemy(int wave, int index)
    {
        if (wave >= 50) return ShouldEmpowerLargeEnemy(wave, index);
        if (wave >= 32) return index % 7 == 3;
        return wave >= 16 && index % 10 == 4;
    }

    /// <summary>
    /// The tier is wave/8. At wave 24 (tier 3) damage is scaled by 1 + 0.3 + 8 × 0.006 = 1.348.
    /// Indices 2, 7, 12… also gain 15% max HP and are filled to it. Wolves and boars gain 7.5%
    /// speed at tier 3, capped at 34% from wave 112.
    /// </summary>
    private void EmpowerEventEnemy(EnemyState enemy, int wave, int index)
    {
        var tier = Math.Max(0, wave / 8);
        var damageMultiplier = 1f + (tier * 0.1f) + (Math.Max(0, wave - 16) * 0.006f);
        if (index % 5 == 2)
        {
            enemy.MaxHp *= 1f + (tier * 0.05f);
            enemy.Hp = Math.Max(enemy.Hp, enemy.MaxHp);
        }
        enemy.DamagePerSecond *= damageMultiplier;
        if (enemy.Id is "enemy.event_wolf" or "enemy.event_dire_wolf" or "enemy.wild_boar")
            enemy.Speed *= 1f + Math.Min(0.34f, tier * 0.025f);
    }

    /// <summary>
    /// Any unrecognised event id falls to the wolf pattern. In a boar stampede, indices 3, 9, 15…
    /// are brutes and the rest are boars.
    /// </summary>
    private static string EventEnemyType(string eventId, int index) => eventId switch
    {
        "boar_stampede" => index % 6 == 3 ? "enemy.fomorian_brute" : "enemy.wild_boar",
        "raven_omen" => index % 5 == 2 ? "enemy.will_o_wisp" : "enemy.raven_swarm",
        "wisp_lights" => index % 4 == 1 ? "enemy.sluagh_spirit" : "enemy.will_o_wisp",
        _ => index % 7 == 4 ? "enemy.event_dire_wolf" : "enemy.event_wolf"
    };

    private static string EventName(string eventId) => eventId switch
    {
        "boar_stampede" => "Boar stampede",
        "raven_omen" => "Raven omen",
        "wisp_lights" => "Wisp lights",
        _ => "Wolf attack"
    };

    private static string EventLore(string eventId) => eventId switch
    {
        "boar_stampede" => "A tusked boar stampede crashes through the borderland outside the counted waves. Hold the fort to claim palisade-strengthening tusks.",
        "raven_omen" => "Battle ravens circle over Dún Críoch outside the counted waves. Survive the omen to gain temporary Luck for the current reward screen.",
        "wisp_lights" => "Will-o'-the-wisps lure enemies through the dark outside the counted waves. Catch their light to recover rerolls.",
        _ => "A wolf pack tests the palisade outside the counted waves. Hold the fort to earn a unique wolf-troop reward."
    };

    /// <summary>
    /// Checks run in order, and the wolf line needs a wolf_pack level above zero; wolf reward text
    /// without it falls through to the later checks.
    /// </summary>
    private string EventRewardFollowup()
    {
        if (_upgradeLevels["wolf_pack"] > 0 && _lastEventRewardText.Contains("Wolf", StringComparison.OrdinalIgnoreCase))
            return "Wolf troop upgrades may now enter the fort upgrade pool.";
        if (_lastEventRewardText.Contains("Boar", StringComparison.OrdinalIgnoreCase))
            return "Boar-Tusk Bulwark can now return as a fort upgrade.";
        if (_lastEventRewardText.Contains("Raven", StringComparison.OrdinalIgnoreCase))
            return "Raven Omen can now return to create larger temporary Luck spikes.";
        if (_lastEventRewardText.Contains("wisp", StringComparison.OrdinalIgnoreCase) || _lastEventRewardText.Contains("Wisp", StringComparison.OrdinalIgnoreCase))
            return "Wisp Lanterns can now return to restore more rerolls.";
        return "Event rewards may now shape future upgrade pools.";
    }

    private static int EventEnemiesForWave(int wave) => FortDefenseWaveRules.EventEnemiesForWave(wave);

    /// <summary>
    /// Example key: wave 12 with raven_omen gives "12:raven_omen".
    /// </summary>
    private static string EventKey(int wave, string eventId) => $"{wave}:{eventId}";

    private bool EventCompleted(string eventId) => _completedEventIds.Contains(eventId);

    /// <summary>
    /// A rival wave also requires that a chapter resolves for that wave.
    /// </summary>
    private bool IsRivalWave(int wave) => FortDefenseWaveRules.IsRivalWave(wave) && TryGetChapterForWave(wave, out _);

    private static bool IsBossWave(int wave) => FortDefenseWaveRules.IsBossWave(wave);

    /// <summary>
    /// Boss rewards fall on waves 8, 16, 24 and so on.
    /// </summary>
    private static bool IsBossRewardCadence(int wave) => wave > 0 && wave % 8 == 0;

    private static bool IsMythicRewardWave(int wave) => wave > 0 && wave % MythicRewardInterval == 0;

    /// <summary>
    /// A fort reward wave that is also a multiple of 8 or a rival wave is skipped, so those reward
    /// types never stack on one wave.
    /// </summary>
    private bool IsFortDefenseRewardWave(int wave) => wave > 0 && wave % FortDefenseRewardInterval == 0 && !IsBossRewardCadence(wave) && !IsRivalWave(wave);

    /// <summary>
    /// Opens the major-upgrade screen for a status oath and clears the fort reward flag so the
    /// panel renders the oath offer. It returns false and changes nothing when the offer does not
    /// qualify.
    /// </summary>
    private bool TryStartConversionOathReward()
    {
        if (!ShouldOfferConversionOathReward()) return false;

        _conversionOathRewardActive = true;
        _fortDefenseRewardActive = false;
        _phase = GamePhase.MajorUpgrade;
        _upgradeLayer.Visible = true;
        RenderUpgradePanel();
        AppendDiagnosticLog("conversion_oath_reward");
        return true;
    }

    /// <summary>
    /// Offered from the guarantee wave on, never on mythic reward waves, and only while no status
    /// oath is owned and at least one can still level. Owning any one of them ends the offer.
    /// </summary>
    private bool ShouldOfferConversionOathReward()
    {
        return _wave >= ConversionOathGuaranteeWave
            && !IsMythicRewardWave(_wave)
            && !HasStatusConversionOath()
            && StatusConversionOathIds().Any(id => _majorUpgradeLevels.GetValueOrDefault(id) < MaxMajorUpgradeLevel(id));
    }

    private bool HasStatusConversionOath() => StatusConversionOathIds().Any(id => _majorUpgradeLevels.GetValueOrDefault(id) > 0);

    /// <summary>
    /// Also clears the status-oath flag, so only the damage oath offer is active afterwards.
    /// </summary>
    private bool TryStartDamageConversionOathReward()
    {
        if (!ShouldOfferDamageConversionOathReward()) return false;

        _damageConversionOathRewardActive = true;
        _conversionOathRewardActive = false;
        _fortDefenseRewardActive = false;
        _phase = GamePhase.MajorUpgrade;
        _upgradeLayer.Visible = true;
        RenderUpgradePanel();
        AppendDiagnosticLog("damage_conversion_oath_reward");
        return true;
    }

    private bool ShouldOfferDamageConversionOathReward()
    {
        return _wave >= DamageConversionOathGuaranteeWave
            && !IsMythicRewardWave(_wave)
            && !HasDamageConversionOath()
            && DamageConversionOathIds().Any(id => _majorUpgradeLevels.GetValueOrDefault(id) < MaxMajorUpgradeLevel(id));
    }

    private bool HasDamageConversionOath() => DamageConversionOathIds().Any(id => _majorUpgradeLevels.GetValueOrDefault(id) > 0);

    private static int BossChapterForWave(int wave) => FortDefenseWaveRules.BossChapterForWave(wave);

    private static int BossCountForWave(int wave) => FortDefenseWaveRules.BossCountForWave(wave);

    private static string BossNameForWave(int wave) => FortDefenseWaveRules.BossNameForWave(wave);

    private static string BossIdForWave(int wave) => FortDefenseWaveRules.BossIdForWave(wave);

    private static string BossIdForEncounter(int wave, int index) => FortDefenseWaveRules.BossIdForEncounter(wave, index);

    private static string BossNameForEncounter(int wave, int index) => FortDefenseWaveRules.BossNameForEncounter(wave, index);

    /// <summary>
    /// Base HP is (1200 + 240 × wave), plus 8% per extra boss index, and 70% under smoke assist. At
    /// wave 10, index 0 has 3600 and index 1 has 3888, before per-type scaling such as 1.25× for
    /// the Oak King. Spawn indices step by 5 per boss to separate their positions, and any id not
    /// listed becomes a Bog Titan.
    /// </summary>
    private EnemyState CreateBoss(int wave, int index = 0, Vector2? forcedPosition = null)
    {
        var tier = BossChapterForWave(wave);
        var baseHp = (1200 + wave * 240) * (1f + index * 0.08f) * (_smokeAssist ? 0.7f : 1f);
        var position = forcedPosition ?? SpawnPosition(wave + 1 + index * 5);
        var boss = BossIdForEncounter(wave, index) switch
        {
            "enemy.boss_crowned_dullahan" => new EnemyState("enemy.boss_crowned_dullahan", index == 0 ? "Crowned Dullahan" : $"Crowned Dullahan {index + 1}", position, baseHp * 1.08f, 34, 30 + tier * 4, 82, 72, new Color(0.78f, 0.12f, 0.10f), true, false, BossObjectiveKind.None),
            "enemy.boss_banshee_matron" => new EnemyState("enemy.boss_banshee_matron", index == 0 ? "Banshee Matron" : $"Banshee Matron {index + 1}", position, baseHp * 0.96f, 48, 26 + tier * 5, 92, 74, new Color(0.72f, 0.90f, 1.0f), true, false, BossObjectiveKind.None),
            "enemy.boss_cursed_oak_king" => new EnemyState("enemy.boss_cursed_oak_king", index == 0 ? "Cursed Oak King" : $"Cursed Oak King {index + 1}", position, baseHp * 1.25f, 28, 34 + tier * 5, 98, 88, new Color(0.28f, 0.50f, 0.22f), true, false, BossObjectiveKind.None),
            "enemy.boss_kelpie_lord" => new EnemyState("enemy.boss_kelpie_lord", index == 0 ? "Kelpie Lord" : $"Kelpie Lord {index + 1}", position, baseHp * 1.10f, 48, 31 + tier * 5, 92, 82, new Color(0.16f, 0.52f, 0.62f), true, false, BossObjectiveKind.None),
            "enemy.boss_name_eater_wyrm" => new EnemyState("enemy.boss_name_eater_wyrm", index == 0 ? "Name-Eater Wyrm" : $"Name-Eater Wyrm {index + 1}", position, baseHp * 1.18f, 42, 26 + tier * 5, 92, 86f, new Color(0.32f, 0.45f, 0.72f), true, false, BossObjectiveKind.None),
            _ => new EnemyState("enemy.boss_bog_titan", index == 0 ? "Bog Titan" : $"Bog Titan {index + 1}", position, baseHp, 30, 34 + tier * 4, 88, 80, new Color(0.32f, 0.58f, 0.34f), true, false, BossObjectiveKind.None)
        };
        // The attack damage profile is looked up by id after construction. Vow modifiers run last
        // so they act on the finished stats.
        var attackProfile = EnemyAttackDamageProfileForId(boss.Id);
        boss.AttackDamageCategory = attackProfile.Category;
        boss.AttackDamageType = attackProfile.Type;
        ApplyBossVowEnemyModifiers(boss);
        return boss;
    }

    /// <summary>
    /// Ids without a dedicated sound fall back to the generic boss roar.
    /// </summary>
    private static string BossSfx(string id) => id switch
    {
        "enemy.boss_crowned_dullahan" => "boss.dullahan",
        "enemy.boss_name_eater_wyrm" => "boss.name_eater_wyrm",
        "enemy.boss_banshee_matron" => "boss.banshee_matron",
        "enemy.boss_cursed_oak_king" => "boss.cursed_oak_king",
        "enemy.boss_kelpie_lord" => "boss.kelpie_lord",
        "enemy.boss_bog_titan" => "boss.bog_titan",
        _ => "boss.roar"
    };

    /// <summary>
    /// Unknown event ids play the generic stinger.
    /// </summary>
    private static string EventSfx(string id) => id switch
    {
        "wolf_attack" => "event.wolf_attack",
        "boar_stampede" => "event.boar_stampede",
        "raven_omen" => "event.raven_omen",
        "wisp_lights" => "event.wisp_lights",
        _ => "event.stinger"
    };
}
