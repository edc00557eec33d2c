/*
 * Plays and fades phase-based music, applies volume settings, and produces balance simulation
 * reports by running scripted runs for every clan and plan. Each report entry point saves three
 * flags, forces fast-forward, runs one simulation per clan and plan with its own seed, and writes
 * the report as UTF-8. Under fast-forward, a run hands each Playing phase to
 * ResolveAggregateBalanceWave. That method estimates damage dealt, enemy pressure, wall absorption
 * and fort loss in closed form, then completes the wave through the normal completion calls.
 * Between waves the plan's scripted upgrades, major upgrades and boss vows are applied until
 * defeat, the wave cap or a loop guard stops the run.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
/// <summary>
/// Fort health read by the music picker (low-fort track below 25% of max). The aggregate resolver
/// lowers it by wave loss, raises it by repair capped at the max, and treats zero or less as
/// defeat.
/// </summary>
private float _fortHp = 100f;
private float _fortMaxHp = 100f;

/// <summary>
/// Returning early on an unchanged key lets UpdateAudio call this every frame without restarting
/// the track. A missing stream leaves the key unchanged, so the same key is tried again next frame.
/// </summary>
private void SetMusic(string key)
{
    if (_simulationFastForward || !IsInsideTree() || _musicPlayer == null || _musicKey == key)
        return;
    var stream = Audio(key);
    if (stream == null)
        return;
    _musicKey = key;
    _musicPlayer.Stream = stream;
    _musicFadeRemaining = MusicFadeSeconds;
    // Each new track starts at 12% of the music volume and UpdateMusicFade raises it; at volume
    // 0.5 that is 0.06, about -24.4 dB.
    _musicPlayer.VolumeDb = VolumeToDb(_musicVolume * 0.12f);
    _musicPlayer.Play();
}

/// <summary>
/// Pushes the current volume settings to the single players and to every pooled UI and combat
/// player.
/// </summary>
private void ApplyAudioVolumes()
{
    if (_musicPlayer != null)
        _musicPlayer.VolumeDb = VolumeToDb(_musicVolume);
    if (_uiSfxPlayer != null)
        _uiSfxPlayer.VolumeDb = VolumeToDb(_uiVolume);
    if (_sfxPlayer != null)
        _sfxPlayer.VolumeDb = VolumeToDb(_combatVolume);
    foreach (var player in _uiSfxPlayers)
        player.VolumeDb = VolumeToDb(_uiVolume);
    foreach (var player in _combatSfxPlayers)
        player.VolumeDb = VolumeToDb(_combatVolume);
}

/// <summary>
/// Routes a sound key to a volume by its prefix using ordinal comparison; "weather.rain" gets the
/// ambient volume, and any key without a listed prefix falls through to combat volume.
/// </summary>
private float SfxVolumeForKey(string key)
{
    if (key.StartsWith("ui.", StringComparison.Ordinal)
        || key.StartsWith("upgrade.", StringComparison.Ordinal)
        || key.StartsWith("talent.", StringComparison.Ordinal)
        || key.StartsWith("result.", StringComparison.Ordinal))
    {
        return _uiVolume;
    }
    if (key.StartsWith("weather.", StringComparison.Ordinal)
        || key.StartsWith("music.", StringComparison.Ordinal))
    {
        return _ambientVolume;
    }
    return _combatVolume;
}

private static float VolumeToDb(float volume)
{
    // Converts linear 0..1 volume to decibels: 0.5 gives about -6 dB and 0.1 gives -20 dB.
    // Anything at or below 0.001 maps to -80 dB, and values above 1 clamp to 0 dB.
    return volume <= 0.001f ? -80f : 20f * MathF.Log10(Math.Clamp(volume, 0.001f, 1f));
}

private void UpdateAudio(double delta)
{
    // Keys are copied to a scratch list first because changing the dictionary while enumerating
    // its Keys would throw.
    _stringScratch.Clear();
    foreach (var key in _sfxCooldowns.Keys)
    {
        _stringScratch.Add(key);
    }

    foreach (var key in _stringScratch)
    {
        // Each cooldown counts down by the frame time and is removed once it reaches zero, so an
        // absent key means the sound may play again.
        var remaining = _sfxCooldowns.GetValueOrDefault(key) - delta;
        if (remaining <= 0)
            _sfxCooldowns.Remove(key);
        else
            _sfxCooldowns[key] = remaining;
    }
    // Arms are tried in order, so a realm-shift loop outranks the low-fort track, which outranks
    // boss music. At 20 of 100 fort health during a boss fight, "music.low_fort" plays. If the
    // realm lookup fails, the next arms are tried.
    var musicKey = _phase switch
    {
        GamePhase.Playing when _realmShiftFightActive && FortDefenseRealmShiftCatalog.TryGetRealm(_currentRealmShiftId, out var realm) => realm.LoopAudioKey,
        GamePhase.Playing when _fortHp < _fortMaxHp * 0.25f => "music.low_fort",
        GamePhase.Playing when _bossFightActive || _rivalFightActive => "music.boss",
        GamePhase.Playing => "music.wave",
        GamePhase.MajorUpgrade or GamePhase.BossVow or GamePhase.NamedEnemyFate => "music.boss",
        _ => "ui.menu.ambience",
    };
    SetMusic(musicKey);
    UpdateMusicFade(delta);
    // Restarting a player that stopped makes the current track loop.
    if (_musicPlayer != null && !_musicPlayer.Playing)
        _musicPlayer.Play();
}

private void UpdateMusicFade(double delta)
{
    if (_musicPlayer == null)
        return;
    // With no fade running the volume is held at full each frame, so volume setting changes apply
    // immediately.
    if (_musicFadeRemaining <= 0d)
    {
        _musicPlayer.VolumeDb = VolumeToDb(_musicVolume);
        return;
    }

    _musicFadeRemaining = Math.Max(0d, _musicFadeRemaining - delta);
    // Progress runs from 0 to 1 as the remaining fade time drops to zero.
    var progress = 1f - (float)(_musicFadeRemaining / MusicFadeSeconds);
    // Smoothstep easing: progress 0.25 gives 0.156 and 0.5 gives 0.5, so the rise is slow at both
    // ends.
    var eased = progress * progress * (3f - 2f * progress);
    _musicPlayer.VolumeDb = VolumeToDb(Mathf.Lerp(_musicVolume * 0.12f, _musicVolume, eased));
}

public string RunBalanceSimulationReportForSmoke(string outputPath)
{
    // Persistence is disabled before the try block, so it stays disabled after the report.
    DisablePersistenceForSmoke();
    var originalSmokeAssist = _smokeAssist;
    var originalShowDamage = _showDamageNumbers;
    var originalFastForward = _simulationFastForward;
    // The finally block restores the three saved flags even if a simulation throws.
    try
    {
        // Fast-forward is set before initialization and makes every RunAutomatedBalanceSimulation
        // call below take the aggregate path.
        _simulationFastForward = true;
        EnsureRuntimeInitialized();
        _smokeAssist = false;
        _showDamageNumbers = false;
        var results = new List<BalanceSimulationResult>();
        // Seeds start at 90210 and increase by one per clan-and-plan pair in iteration order, so
        // reordering Clans or SimulationPlans changes which seed each pair gets.
        var seed = 90210;
        foreach (var clan in Clans)
        {
            foreach (var plan in SimulationPlans)
            {
                GD.Print($"BALANCE_SIM_START: {clan.DisplayName} / {plan}");
                results.Add(RunAutomatedBalanceSimulation(clan.Id, plan, seed++, BalanceSimulationWaveCap));
                var last = results[^1];
                GD.Print($"BALANCE_SIM_DONE: {last.ClanName} / {last.Plan} wave {last.Wave} defeat {(last.Defeated ? "yes" : "no")} ticks {last.Ticks}");
            }
            GD.Print($"BALANCE_SIM_CLAN_DONE: {clan.DisplayName} ({results.Count}/{Clans.Length * SimulationPlans.Length})");
        }
        var report = BuildBalanceSimulationReport(
            results,
            "Tír Idir: Fort Defense Balance Simulation Report",
            SimulationPlans.Length,
            BalanceSimulationWaveCap,
            "weighted general plans plus scripted build plans for core systems",
            false);
        // A bare file name has no directory part, so the pattern falls back to ".".
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath) is { Length: > 0 } directory ? directory : ".");
        File.WriteAllText(outputPath, report, Encoding.UTF8);
        return outputPath;
    }
    finally
    {
        _smokeAssist = originalSmokeAssist;
        _showDamageNumbers = originalShowDamage;
        _simulationFastForward = originalFastForward;
    }
}

public string RunPureDamagePathSimulationReportForSmoke(string outputPath)
{
    DisablePersistenceForSmoke();
    var originalSmokeAssist = _smokeAssist;
    var originalShowDamage = _showDamageNumbers;
    var originalFastForward = _simulationFastForward;
    try
    {
        _simulationFastForward = true;
        EnsureRuntimeInitialized();
        _smokeAssist = false;
        _showDamageNumbers = false;
        var results = new List<BalanceSimulationResult>();
        // Seeds here start at 120000. Each clan-and-plan pair gets one snapshot of a single
        // wave-100 fight instead of a full run.
        var seed = 120000;
        foreach (var clan in Clans)
            foreach (var plan in PureDamagePathPlans)
                results.Add(RunPureDamagePathSnapshot(clan.Id, plan, seed++));

        var report = BuildBalanceSimulationReport(
            results,
            "Tír Idir: Fort Defense Pure Damage Path Report",
            PureDamagePathPlans.Length,
            100,
            "mature wave-100 Melee, Projectile, Fire, Frost, Spirit, Bleed, and Siege snapshots with one shared defensive baseline",
            true);
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath) is { Length: > 0 } directory ? directory : ".");
        File.WriteAllText(outputPath, report, Encoding.UTF8);
        return outputPath;
    }
    finally
    {
        _smokeAssist = originalSmokeAssist;
        _showDamageNumbers = originalShowDamage;
        _simulationFastForward = originalFastForward;
    }
}

/// <summary>
/// Builds a mature plan build, then forces a plain wave-100 Playing state and resolves one
/// aggregate wave. The result reports wave 100 and 1 tick.
/// </summary>
private BalanceSimulationResult RunPureDamagePathSnapshot(string clanId, string plan, int seed)
{
    var clan = Clans.First(item => item.Id == clanId);
    StartRun(clan, true);
    _random = new(seed);
    _showDamageNumbers = false;
    ApplySimulationPlanSetup(plan);
    ApplyPureDamageMatureBuild(plan);

    _wave = 100;
    _phase = GamePhase.Playing;
    _bossFightActive = false;
    _rivalFightActive = false;
    _eventFightActive = false;
    _realmShiftFightActive = false;
    // Health is refilled after the build, so any maximum raised by upgrades starts full.
    _fortHp = _fortMaxHp;
    // All damage tallies are cleared after the build, so the result counts only the single
    // resolved wave.
    _damageBySource.Clear();
    _waveDamageBySource.Clear();
    _damageByType.Clear();
    _waveDamageByType.Clear();
    _damageByCategory.Clear();
    _waveDamageByCategory.Clear();
    _damageBySourceType.Clear();
    _waveDamageBySourceType.Clear();
    _damageBySourceCategory.Clear();
    _waveDamageBySourceCategory.Clear();
    ResolveAggregateBalanceWave(plan);
    return BuildBalanceSimulationResult(clanId, clan.DisplayName, plan, seed, 100, 1);
}

private void ApplyPureDamageMatureBuild(string plan)
{
    var normalScript = SimulationNormalScripts.GetValueOrDefault(plan, []);
    // The shared baseline comes first and Distinct keeps each id's first occurrence, so duplicates
    // from the plan script are dropped without reordering.
    var script = PureDamageOpeningBaseline
        .Concat(normalScript)
        .Distinct(StringComparer.Ordinal)
        .ToArray();
    // Six passes over the script let each upgrade be applied up to six times, as far as
    // CanApplyNormalUpgrade allows.
    for (var round = 0; round < 6; round++)
    {
        foreach (var upgradeId in script)
        {
            if (!CanApplyNormalUpgrade(upgradeId))
                continue;
            // Phase and embers are reset before every application, so each call sees the same
            // state whatever the previous one spent or changed.
            _phase = GamePhase.Upgrade;
            _embers = 100;
            ApplyUpgrade(upgradeId);
        }
    }

    foreach (var majorId in SimulationMajorScripts.GetValueOrDefault(plan, []))
    {
        // Only majors already present in the dictionary are raised to their maximum level. Unknown
        // ids are skipped, and a level is never lowered.
        if (_majorUpgradeLevels.ContainsKey(majorId))
            _majorUpgradeLevels[majorId] = Math.Max(_majorUpgradeLevels[majorId], MaxMajorUpgradeLevel(majorId));
    }

    InvalidateDamageConversionCache();
    // Wall segments are rebuilt after the upgrades so the palisade reflects the final build.
    if (_upgradeLevels["outer_palisade_ring"] > 0)
    {
        _wallSegments.Clear();
        EnsureWallSegments();
    }
}

private BalanceSimulationResult RunAutomatedBalanceSimulation(string clanId, string plan, int seed, int targetWave)
{
    var clan = Clans.First(item => item.Id == clanId);
    StartRun(clan, true);
    if (_simulationFastForward)
        GD.Print($"BALANCE_SIM_RUN_READY: {clan.DisplayName} / {plan}");
    _random = new Random(seed);
    _showDamageNumbers = false;
    ApplySimulationPlanSetup(plan);
    if (_simulationFastForward)
        GD.Print($"BALANCE_SIM_SETUP_DONE: {clan.DisplayName} / {plan}");
    ApplySimulationOpeningDraft(plan);
    if (_simulationFastForward)
    {
        GD.Print($"BALANCE_SIM_DRAFT_DONE: {clan.DisplayName} / {plan}");
        // With fast-forward on, the run hands off to the aggregate loop right after the opening
        // draft and never reaches the tick loop.
        return RunAutomatedBalanceSimulationAggregate(clanId, clan.DisplayName, plan, seed, targetWave);
    }

    var guard = 0;
    var stalledTicks = 0;
    var lastWave = _wave;
    // Guard counts every loop pass, not just Playing ticks, and is reported as the tick count.
    while (_phase != GamePhase.Defeat && _wave <= targetWave && guard++ < BalanceSimulationMaxTicks)
    {
        if (_phase == GamePhase.Playing)
        {
            UpdatePlaying(BalanceSimulationTickSeconds, true);
            if (_wave == lastWave)
                stalledTicks++;
            else
            {
                lastWave = _wave;
                stalledTicks = 0;
            }
            // The run stops once the wave number stays unchanged for more than
            // BalanceSimulationStallTicks consecutive Playing ticks.
            if (stalledTicks > BalanceSimulationStallTicks)
                break;
            continue;
        }
        if (_phase == GamePhase.Upgrade)
        {
            if (_wave >= targetWave)
                break;
            ApplySimulationNormalUpgrades(plan);
        }
        else if (_phase == GamePhase.MajorUpgrade)
        {
            if (_wave >= targetWave)
                break;
            ApplySimulationMajorUpgrade(plan);
        }
        else if (_phase == GamePhase.BossVow)
        {
            if (_wave >= targetWave)
                break;
            ApplySimulationBossVow(plan);
        }
        else
        {
            // Any phase other than Playing, Upgrade, MajorUpgrade or BossVow ends the run.
            break;
        }
    }
    return BuildBalanceSimulationResult(clanId, clan.DisplayName, plan, seed, targetWave, guard);
}

private BalanceSimulationResult BuildBalanceSimulationResult(
    string clanId,
    string clanName,
    string plan,
    int seed,
    int targetWave,
    int ticks)
{
    // With no positive entries FirstOrDefault yields a null key and zero value, which the result
    // reports as "(none)" and 0%.
    var topSource = _damageBySource.Where(item => item.Value > 0f).OrderByDescending(item => item.Value).FirstOrDefault();
    // Total damage is floored at 1 so the share percentages never divide by zero; every share is
    // relative to total damage by source.
    var runDamage = Math.Max(1f, _damageBySource.Sum(item => item.Value));
    var topType = _damageByType.Where(item => item.Value > 0f).OrderByDescending(item => item.Value).FirstOrDefault();
    var topCategory = _damageByCategory.Where(item => item.Value > 0f).OrderByDescending(item => item.Value).FirstOrDefault();
    var wallCount = _wallSegments.Count;
    var intactWalls = _wallSegments.Count(segment => segment.Hp > 0f);
    // Average wall health is clamped current health over total max health: segments at 50/100 and
    // 0/100 give 25%.
    var avgWall = wallCount == 0
        ? 0f
        : _wallSegments.Sum(segment => Math.Max(0f, segment.Hp)) / Math.Max(1f, _wallSegments.Sum(segment => segment.MaxHp)) * 100f;
    // A defeated run reports its current wave; otherwise the wave is capped at the target.
    var highestCleared = _phase == GamePhase.Defeat ? _wave : Math.Min(_wave, targetWave);
    return new BalanceSimulationResult(
        clanId,
        clanName,
        plan,
        seed,
        highestCleared,
        _kills,
        _bossesDefeated,
        _completedEventKeys.Count,
        _alliedChampions.Count,
        _wallBreachesThisRun,
        intactWalls,
        wallCount,
        avgWall,
        _fortMaxHp <= 0f ? 0f : _fortHp / _fortMaxHp * 100f,
        _phase == GamePhase.Defeat,
        string.IsNullOrEmpty(topSource.Key) ? "(none)" : topSource.Key,
        topSource.Value / runDamage * 100f,
        topCategory.Value <= 0f ? "(none)" : FortDamageCategoryName(topCategory.Key),
        topCategory.Value / runDamage * 100f,
        topType.Value <= 0f ? "(none)" : FortDamageTypeName(topType.Key),
        topType.Value / runDamage * 100f,
        BuildIdentity(),
        ticks);
}

private BalanceSimulationResult RunAutomatedBalanceSimulationAggregate(
    string clanId,
    string clanName,
    string plan,
    int seed,
    int targetWave)
{
    var guard = 0;
    // Allows at most five loop passes per target wave, since each Playing pass resolves a whole
    // wave and the choice phases fill the passes between.
    while (_phase != GamePhase.Defeat && _wave <= targetWave && guard++ < targetWave * 5)
    {
        if (_phase == GamePhase.Playing)
        {
            ResolveAggregateBalanceWave(plan);
            continue;
        }
        if (_phase == GamePhase.Upgrade)
        {
            if (_wave >= targetWave)
                break;
            ApplySimulationNormalUpgrades(plan);
        }
        else if (_phase == GamePhase.MajorUpgrade)
        {
            if (_wave >= targetWave)
                break;
            ApplySimulationMajorUpgrade(plan);
        }
        else if (_phase == GamePhase.BossVow)
        {
            if (_wave >= targetWave)
                break;
            ApplySimulationBossVow(plan);
        }
        else
        {
            break;
        }
    }
    return BuildBalanceSimulationResult(clanId, clanName, plan, seed, targetWave, guard);
}

private void ResolveAggregateBalanceWave(string plan)
{
    var wave = Math.Max(1, _wave);
    var eventWave = _eventFightActive;
    // Event waves come only from the active flag, while boss and rival waves also follow from the
    // wave number.
    var bossWave = _bossFightActive || IsBossWave(wave);
    var rivalWave = _rivalFightActive || IsRivalWave(wave);
    // Boss and rival enemy counts are based on the previous wave's size, with floors: a boss wave
    // has at least 20 extra enemies, and a rival wave has at least 28 enemies
    // in total.
    var enemyCount = eventWave
        ? EventEnemiesForWave(wave)
        : bossWave
            ? Math.Max(1, BossCountForWave(wave)) * 6 + Math.Max(20, EnemiesForWave(Math.Max(1, wave - 1)) / 4)
            : rivalWave
                ? Math.Max(28, EnemiesForWave(Math.Max(1, wave - 1)) / 3)
                : Math.Max(1, EnemiesForWave(wave));
    // Duration is at least 14 seconds, then scaled by 0.62 for events and by 1.2 for boss or rival
    // waves.
    var duration = Math.Max(14f, FortDefenseWaveRules.TargetSpawnDurationSeconds(wave)) * (eventWave ? 0.62f : bossWave || rivalWave ? 1.2f : 1f);
    // At wave 10 the average enemy has 137 health plus 18 per boss chapter.
    var avgEnemyHp = 42f + wave * 9.5f + FortDefenseWaveRules.BossChapterForWave(wave) * 18f;
    var enemyHealthPool = enemyCount * avgEnemyHp;
    if (bossWave)
        enemyHealthPool += BossCountForWave(wave) * (1_100f + wave * 230f);
    if (rivalWave)
        enemyHealthPool += 900 + wave * 150f;
    if (eventWave)
        enemyHealthPool *= 1.12f;
    var pureSnapshot = TryPureDamagePathAxis(plan, out _, out _);
    var incomingContributions = AggregateDamageContributions(duration, plan)
        .Select(item => pureSnapshot
            ? (item.Source, Amount: item.Amount * PureDamageSnapshotDamageScale, item.Profile)
            : item)
        .ToList();
    var incomingPotential = Math.Max(1f, incomingContributions.Sum(item => item.Amount));
    // Applied damage is capped at 108% of the enemy pool and shared out in proportion: with
    // potential 5000 and a pool of 2000, 2160 is applied, and a 1000-damage source records 432.
    var incomingApplied = Math.Min(incomingPotential, enemyHealthPool * 1.08f);
    foreach (var item in incomingContributions)
        AddAggregateDamage(item.Source, incomingApplied * item.Amount / incomingPotential, item.Profile);

    // Coverage uses the uncapped potential, so overkill still lowers breach pressure.
    var incomingCoverage = incomingPotential / Math.Max(1f, enemyHealthPool);
    var enemyDamage = enemyCount * (3.2f + wave * 0.48f);
    if (bossWave)
    {
        enemyDamage += BossCountForWave(wave) * (210f + wave * 28f);
        enemyDamage += AggregateBossMechanicPressure(wave);
    }
    if (rivalWave)
        enemyDamage += 150f + wave * 16f;
    if (eventWave)
        enemyDamage *= 1.18f;

    var mitigation = AggregateDefenseMitigation(plan);
    if (pureSnapshot)
        mitigation *= PureDamageSnapshotMitigationScale;
    var controlScore = AggregateControlScore();
    // Coverage 1.0 with control 10 gives 1.05 - 0.9 - 0.06 = 0.09. The cap is 1.2 below 0.55
    // coverage and 0.88 otherwise, and the floor is 0.03.
    var enemyBreachRatio = Math.Clamp(1.05f - incomingCoverage * 0.9f - controlScore * 0.006f, 0.03f, incomingCoverage < 0.55f ? 1.2f : 0.88f);
    var automatedArcherDamage = enemyDamage * enemyBreachRatio * FortDamageMultiplier(FortDamageType.Auto) / mitigation;
    if (incomingCoverage >= 1.18f)
        automatedArcherDamage *= 0.30f;
    else if (incomingCoverage >= 0.92f)
        automatedArcherDamage *= 0.55f;
    else if (incomingCoverage < 0.58f)
        automatedArcherDamage *= 1.45f;

    if (_upgradeLevels["outer_palisade_ring"] > 0)
    {
        EnsureWallSegments();
        // Walls absorb up to 68% of the loss, limited to 10% of their total health. Only 72% of
        // the absorbed amount is removed from the loss: with a loss of 100 and 500 wall health, 50
        // is absorbed and the loss becomes 64.
        var wallAbsorb = Math.Min(
            automatedArcherDamage * 0.68f,
            _wallSegments.Sum(segment => Math.Max(0f, segment.Hp)) * 0.10f);
        ApplyAggregateWallDamage(wallAbsorb);
        automatedArcherDamage -= wallAbsorb * 0.72f;
    }

    var repair = AggregateBetweenWaveRepair(wave);
    if (TryPureDamagePathAxis(plan, out _, out _))
    {
        GD.Print(
            $"PURE_PATH_METRIC: {plan} wave={wave} damage={incomingApplied:0} health={enemyHealthPool:0} " +
            $"clear={incomingCoverage:0.000} pressure={enemyDamage:0} mitigation={mitigation:0.00} " +
            $"loss={automatedArcherDamage:0} repair={repair:0} fort={_fortHp:0}/{_fortMaxHp:0}");
    }
    _fortHp = Math.Min(_fortMaxHp, _fortHp - automatedArcherDamage + repair);
    var clear = Math.Clamp(incomingCoverage, 0.05f, 1f);
    // At 0.72 coverage or above the whole wave counts as killed. Below that, 40 enemies at 0.5
    // coverage count 20, with at least 1.
    _kills += incomingCoverage >= 0.72f
        ? enemyCount
        : Math.Max(1, (int)MathF.Round(enemyCount * clear));
    _spawnedThisWave = enemyCount;
    _runElapsedSeconds += duration;
    _waveElapsedSeconds = duration;
    // Live entities are cleared because the wave was not actually simulated.
    _enemies.Clear();
    _projectiles.Clear();
    _projectileTrails.Clear();
    _mistFields.Clear();
    _groundAreaFields.Clear();
    _groundFieldInteractionCooldowns.Clear();
    _groundFieldInteractionCheckSeconds = 0;
    _troops.Clear();
    // A full-run wave is also lost when coverage falls below 0.34; snapshots fail only on fort
    // health.
    if (_fortHp <= 0f || (!pureSnapshot && incomingCoverage < 0.34f))
    {
        _phase = GamePhase.Defeat;
        return;
    }
    // Completion is chosen in the order event, boss, rival, then normal, and only one completion
    // call is made.
    if (eventWave)
    {
        CompleteEventWave();
        return;
    }
    if (bossWave)
    {
        _bossesDefeatedThisWave = Math.Max(1, BossCountForWave(wave));
        CompleteBossFight();
        return;
    }
    if (rivalWave)
    {
        // The rival clan is assigned only if none is set yet.
        _rivalClan ??= RivalClanForWave(wave);
        CompleteRivalFight();
        return;
    }
    CompleteWave();
}

/// <summary>
/// Adds a per-boss pressure term chosen by boss id; at wave 20 the banshee matron adds 48 + 26 =
/// 74, and unlisted bosses add 36 plus the wave.
/// </summary>
private static float AggregateBossMechanicPressure(int wave)
{
    var pressure = 0f;
    var bossCount = BossCountForWave(wave);
    for (var bossIndex = 0; bossIndex < bossCount; bossIndex++)
    {
        pressure += BossIdForEncounter(wave, bossIndex) switch
        {
            "enemy.boss_bog_titan" => 36f + wave * 1.1f,
            "enemy.boss_crowned_dullahan" => 40f + wave * 1.15f,
            "enemy.boss_banshee_matron" => 48f + wave * 1.3f,
            "enemy.boss_cursed_oak_king" => 44f + wave * 1.2f,
            "enemy.boss_kelpie_lord" => 50f + wave * 1.35f,
            "enemy.boss_name_eater_wyrm" => 42f + wave * 1.2f,
            _ => 36f + wave,
        };
    }
    return pressure;
}
}
