/*
 * Sets up and advances one fort defense run. StartRun resets the fort, talent-scaled starting
 * values, counters, timers, collections and upgrade levels for the chosen clan, and seeds a
 * per-run random generator. It usually ends by calling BeginPreWaveUpgrade, which switches to the
 * Upgrade phase and draws an offer seed from that generator. UpdatePlaying steps every subsystem
 * in a fixed, individually timed order each frame, then resolves at most one outcome: defeat or a
 * single completion path. UpdatePlayer combines manual input with automatic movement, aiming and
 * ability use.
 */
using System;
using System.Linq;
using Godot;

namespace MelreDex.Runtime
{
    public partial class FortDefenseRuntime
    {
        /// <summary>
        /// _clan is assigned before anything else because later steps read it, including
        /// BeginPreWaveUpgrade, which hashes _clan.Id into its offer seed.
        /// </summary>
        private void StartRun(ClanDefinition clan, bool beginOpeningUpgrade = true)
        {
            _clan = clan;
            BeginCommunityRecordRun();
            ResetClanContentForRun();
            _phase = GamePhase.Playing;
            _diagnosticsHeartbeatTimer = 0;
            _diagnosticsSlowFrameCooldown = 0;
            _diagnosticsLastPhase = _phase;
            _diagnosticsLastWave = _wave;
            _menuLayer.Visible = false;
            _hudLayer.Visible = true;
            _upgradeLayer.Visible = false;
            _automationToggleRow.Visible = true;
            HideRunMenu();
            _resultLayer.Visible = false;
            HideHoverInfo();
            _compactHudDefaultsApplied = false;
            UpdateAutomationButtons();
            // Base fort HP is 650 scaled by the clan multiplier: a multiplier of 1.2 gives 780
            // before talents are applied.
            _fortMaxHp = 650f * clan.FortHpMultiplier;
            // Each talent adds its rank times its per-rank rate to a shared factor that starts at
            // 1, so the bonuses add together rather than multiply.
            _fortMaxHp *= 1f + TalentRank("fifth_peace_foundation") * 0.01f + TalentRank("fifth_peace_crown") * 0.04f + TalentRank("consent_covenant") * 0.025f + TalentRank("ri_stone_wall") * 0.018f + TalentRank("ri_gate_memory") * 0.012f + TalentRank("ri_oathstone_bastion") * 0.035f + TalentRank("ri_fifth_wall") * 0.06f + TalentRank("ceardai_living_iron") * 0.012f;
            // Smoke assist multiplies after the talent factor, so 780 with no talents becomes
            // 15600; current HP is then filled from the final maximum.
            if (_smokeAssist) _fortMaxHp *= 20f;
            _fortHp = _fortMaxHp;
            // Read before _wave is reset and before this run can change any record, so it holds
            // the best wave from earlier runs.
            _runStartingBestWave = BestWaveForClan(clan.Id);
            _wave = 0;
            var vow = CurrentVow();
            // Integer division halves the two luatha rank terms and rounds down: rank 3 of
            // luatha_ember_runner adds 1 and rank 1 adds 0. The total is kept as pending, separate
            // from _embers, which starts at 1.
            _pendingStartingEmbers = clan.StartingEmbers + TalentRank("ember_memory") + TalentRank("luatha_ember_runner") / 2 + TalentRank("luatha_first_dawn_cache") / 2 + TalentRank("luatha_dawn_without_waste");
            _embers = 1;
            // Rerolls start at 4, plus halved talent ranks and the vow's delta, which may be
            // negative. For example, oath_seed_cache rank 3 (+1) with a vow delta of -1 gives 4.
            SetRerolls(4 + TalentRank("oath_seed_cache") / 2 + TalentRank("luatha_ember_runner") / 2 + TalentRank("luatha_first_dawn_cache") / 2 + TalentRank("luatha_dawn_without_waste") + vow.RerollDelta);
            _upgradeOfferSeed = 0;
            _kills = 0;
            _criticalHits = 0;
            _waveCriticalHits = 0;
            _totalDamageDealt = 0;
            _waveDamageDealt = 0;
            _runElapsedSeconds = 0;
            _waveElapsedSeconds = 0;
            // Both the run-wide and per-wave damage breakdowns, by source, type, category and
            // their pairings, start empty so the new run's totals include nothing from the
            // previous run.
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
            _embersSpentThisRun = 0;
            _rerollsUsedThisRun = 0;
            _namedEnemiesSlainThisRun = 0;
            _namedEnemiesSparedThisRun = 0;
            // Largest-hit tracking restarts at zero damage with an empty source, so the first hit
            // of the run sets the record.
            _largestHitDamage = 0;
            _largestHitSource = string.Empty;
            _largestHitCategory = FortDamageCategory.Auto;
            _largestHitType = FortDamageType.Auto;
            _largestKillBurst = 0;
            _defeatedEnemiesScratch.Clear();
            _defeatedEnemiesPending = false;
            _waveStartKills = 0;
            _spawnPressureLastKills = 0;
            _spawnPressureSampleSeconds = 0;
            _spawnPressureKillRateEma = 0;
            // The reward and end-of-run flags are cleared so that this run's rewards start out
            // neither granted nor persisted.
            _runRewardsGranted = false;
            _runRewardsPersisted = false;
            _runEndedByChoice = false;
            _lastRunXpGained = 0;
            _lastRunSelectedClanXp = 0;
            _lastRunAlliedClanXp = 0;
            _lastRunDeedXp = 0;
            _lastRunBestWaveXp = 0;
            _lastRunTalentPointsGained = 0;
            _lastRunLevelsGained = 0;
            _lastRunGlobalOathPointsGained = 0;
            _lastRunClanMemoryPointsGained = 0;
            _lastRunXpBreakdown = string.Empty;
            ResetResultCeremonyState();
            _endRunConfirmPending = false;
            _preWaveUpgradeActive = false;
            // Smoke runs use a fixed base plus a post-incremented counter, so the first smoke run
            // uses the base and the next uses base + 1: each is repeatable but distinct. Other
            // runs hash a fresh Guid.
            _runSeed = _smokeAssist ? 1776 + _smokeRunSeedCounter++ : Guid.NewGuid().GetHashCode();
            // Every draw from _random in this run follows from _runSeed. The same seed is also
            // passed to InitializeChapterOrderForRun below.
            _random = new Random(_runSeed);
            _abilityOneCooldown = 0;
            _abilityTwoCooldown = 0;
            _abilityThreeCooldown = 0;
            _manualAttackCooldown = 0;
            _flailTimer = 0;
            _tideGateTimer = 0;
            _mistSidheTimer = 0;
            _tideGateCasts = 0;
            _memorySpiritTimer = 0;
            _kingUnderStoneCooldown = 0;
            _memorySpiritCharges = 0;
            _mythicWolfKillCount = 0;
            _mythicSpearKillCount = 0;
            _wallMemoryStacks = 0;
            _wallBreachesThisRun = 0;
            // Set far below the first wave number, 0, so this marker cannot equal any wave of the
            // new run. The -999 and -99 markers below work the same way.
            _kingEveryStoneLastWave = -999;
            _wallRepairTimer = 0;
            _wallSallyTimer = 0;
            _livingRampartTimer = 0;
            _wallBreachAlertTimer = 0;
            _wallBreachAlertText = string.Empty;
            _gateRefusesDeathUsedWave = -999;
            _fortDefenseRewardActive = false;
            _conversionOathRewardActive = false;
            _damageConversionOathRewardActive = false;
            ResetBossVowsForRun();
            ResetEnemyAuraRunState();
            _lastAbilitySlot = 0;
            _warriorPatrolAngle = 0;
            // Godot's 2D y axis points down, so (0, -360) places the warrior formation above the
            // fort. The wolf pack and drunken warrior start below it, to the right and left
            // respectively.
            _warriorFormationPosition = FortPosition + new Vector2(0, -360);
            _wolfPackAngle = 0;
            _wolfPackPosition = FortPosition + new Vector2(260, 260);
            _drunkenWarriorTimer = 0;
            _bardSongTimer = 0;
            _slingerTimer = 0;
            _spearTimer = 0;
            _warriorSpawnTimer = 0;
            _spearmanSpawnTimer = 0;
            _slingerSpawnTimer = 0;
            _wolfSpawnTimer = 0;
            _spiritSpawnTimer = 0;
            _trapTimer = 0;
            _ritualTimer = 0;
            _ravenFlockTimer = 0;
            _weatherTimer = 0;
            _ancestorTimer = 0;
            _moraleTimer = 0;
            _drunkenWarriorAngle = 0;
            _drunkenWarriorPosition = FortPosition + new Vector2(-280, 260);
            _currentBoss = null;
            _currentRivalChampion = null;
            _rivalClan = null;
            _bossFightActive = false;
            _bossDefeatedPending = false;
            _activeBosses.Clear();
            _bossesDefeatedThisWave = 0;
            _rivalFightActive = false;
            _rivalDefeatedPending = false;
            _eventFightActive = false;
            _eventDefeatedPending = false;
            _currentEventId = string.Empty;
            _lastEventWave = -99;
            _realmShiftFightActive = false;
            _realmShiftRewardActive = false;
            _realmShiftFailurePending = false;
            _currentRealmShiftId = string.Empty;
            _lastRealmShiftWave = -99;
            _realmShiftTopDamageType = FortDamageType.Auto;
            _realmShiftElapsedSeconds = 0;
            _realmShiftBannerSeconds = 0;
            _realmShiftScarWavesRemaining = 0;
            _bossesDefeated = 0;
            _luck = vow.StartingLuck;
            _temporaryLuck = 0;
            _currentRaidName = string.Empty;
            _lastRecruitmentText = string.Empty;
            _lastEventRewardText = string.Empty;
            ResetPreWaveScoutingRunState();
            _completedEventKeys.Clear();
            _completedEventIds.Clear();
            _eventCycleCompletedIds.Clear();
            _realmShiftsCompletedThisRun = 0;
            _completedRealmShiftIds.Clear();
            _realmShiftCycleCompletedIds.Clear();
            _realmHazards.Clear();
            _alliedChampions.Clear();
            _troops.Clear();
            _sparkTurrets.Clear();
            _wallSegments.Clear();
            _oathEchoes.Clear();
            _projectileTrails.Clear();
            _mistFields.Clear();
            _groundAreaFields.Clear();
            _groundFieldInteractionCooldowns.Clear();
            _groundFieldInteractionCheckSeconds = 0;
            _groundFieldInteractionsResolvedLastUpdate = 0;
            // Ground field ids restart at 1 for each run.
            _nextGroundAreaFieldId = 1;
            _recruitedClanIds.Clear();
            InitializeChapterOrderForRun(_runSeed);
            _skippedUpgradeOfferIds.Clear();
            _offeredUpgradeIds.Clear();
            _clanAbilityTimers.Clear();
            _effectTimers.Clear();
            // The champion starts 124 units below the fort, the same rest point UpdateAutoMove
            // returns to when no enemy exists.
            _playerPosition = FortPosition + new Vector2(0, 124);
            // Each key list is copied before the loop, so the loop walks a snapshot while values
            // are written back. The keys themselves are kept and only their levels drop to 0.
            foreach (var key in _upgradeLevels.Keys.ToList()) _upgradeLevels[key] = 0;
            foreach (var key in _championUpgradeLevels.Keys.ToList()) _championUpgradeLevels[key] = 0;
            foreach (var key in _majorUpgradeLevels.Keys.ToList()) _majorUpgradeLevels[key] = 0;
            // Placed after the major upgrade levels are zeroed, so any cached conversion result
            // from the previous run is discarded once those levels are reset.
            InvalidateDamageConversionCache();
            foreach (var key in _passiveUpgradeLevels.Keys.ToList()) _passiveUpgradeLevels[key] = 0;
            // With false, the phase stays Playing and the opening upgrade screen is skipped, so
            // the next frames go straight to UpdatePlaying.
            if (beginOpeningUpgrade)
            {
                BeginPreWaveUpgrade();
            }
            AppendDiagnosticLog("run_start");
        }

        /// <summary>
        /// Enters the opening upgrade step. It sets the flag and phase, shows the panel, fixes the
        /// offer seed, and then renders the panel and HUD in that order.
        /// </summary>
        private void BeginPreWaveUpgrade()
        {
            _preWaveUpgradeActive = true;
            _phase = GamePhase.Upgrade;
            _upgradeLayer.Visible = true;
            // The offer seed is one draw from the run generator XORed with a stable hash of the
            // clan, pending embers and vow. Masking with int.MaxValue clears the sign bit, so a
            // negative XOR result such as -1 becomes int.MaxValue. This consumes one draw, which
            // shifts every later draw in the run.
            _upgradeOfferSeed = (_random.Next(0, int.MaxValue) ^ StableChoiceHash($"{_clan.Id}:prewave:{_pendingStartingEmbers}:{_selectedVowId}")) & int.MaxValue;
            RenderUpgradePanel();
            UpdateHud(refreshAutomation: true);
            AppendDiagnosticLog("pre_wave_upgrade");
        }

        /// <summary>
        /// Runs one playing frame. Each stage is wrapped in Begin/EndDiagnosticStage timing calls,
        /// and the stage order determines which systems see which results within the same frame.
        /// </summary>
        private void UpdatePlaying(double delta, bool refreshHud = true)
        {
            // Both echo counters are zeroed at the start of every frame, so they count only the
            // current frame's echoes.
            _oghamStatusEchoesThisFrame = 0;
            _pathDeathEchoesThisFrame = 0;
            var diagnostics = ShouldWriteStageDiagnostics();
            if (diagnostics) AppendDiagnosticLog("frame_start");
            // The finally block writes frame_end and decrements the detailed-frame countdown on
            // every exit, including the early return after a King Under Stone trigger and any
            // exception thrown by a stage.
            try
            {
                var stageStarted = BeginDiagnosticStage("UpdatePlayer");
                UpdatePlayer(delta);
                EndDiagnosticStage("UpdatePlayer", stageStarted);
                // The run and wave clocks advance only in frames that reach UpdatePlaying, after
                // the player step.
                _runElapsedSeconds += (float)delta;
                _waveElapsedSeconds += (float)delta;
                stageStarted = BeginDiagnosticStage("UpdateAlliedChampions");
                UpdateAlliedChampions(delta);
                EndDiagnosticStage("UpdateAlliedChampions", stageStarted);
                stageStarted = BeginDiagnosticStage("SpawnWave");
                SpawnWave(delta);
                EndDiagnosticStage("SpawnWave", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateRealmShift");
                UpdateRealmShift(delta);
                EndDiagnosticStage("UpdateRealmShift", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateTroopDefenders");
                UpdateTroopDefenders(delta);
                EndDiagnosticStage("UpdateTroopDefenders", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateSparkTurrets");
                UpdateSparkTurrets(delta);
                EndDiagnosticStage("UpdateSparkTurrets", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateWallDefenses");
                UpdateWallDefenses(delta);
                EndDiagnosticStage("UpdateWallDefenses", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateEnemies");
                UpdateEnemies(delta);
                EndDiagnosticStage("UpdateEnemies", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateEnemyRangedAttacks");
                UpdateEnemyRangedAttacks(delta);
                EndDiagnosticStage("UpdateEnemyRangedAttacks", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateEnemyAuras");
                UpdateEnemyAuras(delta);
                EndDiagnosticStage("UpdateEnemyAuras", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateProjectiles");
                UpdateProjectiles(delta);
                EndDiagnosticStage("UpdateProjectiles", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateProjectileTrails");
                UpdateProjectileTrails(delta);
                EndDiagnosticStage("UpdateProjectileTrails", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateMistFields");
                UpdateMistFields(delta);
                EndDiagnosticStage("UpdateMistFields", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateGroundAreaFields");
                UpdateGroundAreaFields(delta);
                EndDiagnosticStage("UpdateGroundAreaFields", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateDamageNumbers");
                UpdateDamageNumbers(delta);
                EndDiagnosticStage("UpdateDamageNumbers", stageStarted);
                // CullDefeatedEnemies runs here and again after the ogham grid and fort allies
                // stages. Each call has its own label (A, B, C), so their timings appear
                // separately in diagnostics.
                stageStarted = BeginDiagnosticStage("CullDefeatedEnemiesA");
                CullDefeatedEnemies();
                EndDiagnosticStage("CullDefeatedEnemiesA", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateBossMechanics");
                UpdateBossMechanics(delta);
                EndDiagnosticStage("UpdateBossMechanics", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateMajorUpgradeEffects");
                UpdateMajorUpgradeEffects(delta);
                EndDiagnosticStage("UpdateMajorUpgradeEffects", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateClanTechniqueTimers");
                UpdateClanTechniqueTimers(delta);
                EndDiagnosticStage("UpdateClanTechniqueTimers", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateWeakBuildFloorSystems");
                UpdateWeakBuildFloorSystems(delta);
                EndDiagnosticStage("UpdateWeakBuildFloorSystems", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateAutoFire");
                UpdateAutoFire(delta);
                EndDiagnosticStage("UpdateAutoFire", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateWatchtower");
                UpdateWatchtower(delta);
                EndDiagnosticStage("UpdateWatchtower", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateClanFortSignatures");
                UpdateClanFortSignatures(delta);
                EndDiagnosticStage("UpdateClanFortSignatures", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateOghamInscriptionGrid");
                UpdateOghamInscriptionGrid(delta);
                EndDiagnosticStage("UpdateOghamInscriptionGrid", stageStarted);
                stageStarted = BeginDiagnosticStage("CullDefeatedEnemiesB");
                CullDefeatedEnemies();
                EndDiagnosticStage("CullDefeatedEnemiesB", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateFortAllies");
                UpdateFortAllies(delta);
                EndDiagnosticStage("UpdateFortAllies", stageStarted);
                stageStarted = BeginDiagnosticStage("CullDefeatedEnemiesC");
                CullDefeatedEnemies();
                EndDiagnosticStage("CullDefeatedEnemiesC", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateEffects");
                UpdateEffects(delta);
                EndDiagnosticStage("UpdateEffects", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateBossVows");
                UpdateBossVows(delta);
                EndDiagnosticStage("UpdateBossVows", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateOathEchoes");
                UpdateOathEchoes(delta);
                EndDiagnosticStage("UpdateOathEchoes", stageStarted);
                stageStarted = BeginDiagnosticStage("UpdateVfx");
                UpdateVfx(delta);
                EndDiagnosticStage("UpdateVfx", stageStarted);
            // The else-if chain allows only one outcome per frame. Fort HP at or below 0 is
            // checked first, so a loss takes precedence over a boss, rival or event victory
            // pending in the same frame.
            stageStarted = BeginDiagnosticStage("ResolveCompletion");
            if (_fortHp <= 0f)
            {
                // When the trigger succeeds, defeat is skipped for this frame. The stage is closed
                // before returning, and the HUD is refreshed only outside fast-forward and only
                // when refreshHud is set.
                if (TryTriggerKingUnderStone())
                {
                    if (!_simulationFastForward && refreshHud)
                        UpdateHud(refreshAutomation: true);
                    EndDiagnosticStage("ResolveCompletion", stageStarted);
                    return;
                }
                // The Defeat phase is set even during fast-forward simulation; only the panel,
                // lore text and result screen are skipped there.
                _phase = GamePhase.Defeat;
                if (!_simulationFastForward)
                {
                    _upgradeLayer.Visible = false;
                    _loreLabel.Text = "The fort falls. Names scatter into the dark before the Fifth Peace can be spoken.";
                    ShowResult(false);
                }
            }
            else if (_bossDefeatedPending && IsBossWave(_wave))
            {
                CompleteBossFight();
            }
            else if (_rivalDefeatedPending && IsRivalWave(_wave))
            {
                CompleteRivalFight();
            }
            else if (_eventDefeatedPending && _eventFightActive)
            {
                CompleteEventWave();
            }
            else if (_realmShiftFailurePending && _realmShiftFightActive)
            {
                FailRealmShiftWave();
            }
            else if (_realmShiftFightActive && _spawnedThisWave >= CurrentRealmShiftEnemyTarget() && _enemies.Count == 0)
            {
                CompleteRealmShiftWave();
            }
            else if (_eventFightActive && _spawnedThisWave >= CurrentEventEnemyTarget() && _enemies.Count == 0)
            {
                CompleteEventWave();
            }
            else if (!_bossFightActive && !_rivalFightActive && !_eventFightActive && !_realmShiftFightActive && _spawnedThisWave >= CurrentWaveEnemyTarget() && _enemies.Count == 0)
            {
                CompleteWave();
            }
            EndDiagnosticStage("ResolveCompletion", stageStarted);
            // The HUD is refreshed at most once per frame, after the outcome is resolved, so it
            // shows the post-completion state.
            if (!_simulationFastForward && refreshHud)
            {
                stageStarted = BeginDiagnosticStage("UpdateHud");
                UpdateHud(refreshAutomation: true);
                EndDiagnosticStage("UpdateHud", stageStarted);
            }
        }
        finally
        {
            if (diagnostics)
            {
                AppendDiagnosticLog("frame_end");
                // Math.Max keeps the countdown from going below 0: a value of 0 stays 0 instead of
                // becoming -1.
                _diagnosticsDetailedFramesRemaining = Math.Max(0, _diagnosticsDetailedFramesRemaining - 1);
            }
        }
    }

    /// <summary>
    /// Reads the live input and passes it to the overload, which can also be called directly with
    /// supplied input.
    /// </summary>
    private void UpdatePlayer(double delta)
    {
        UpdatePlayer(delta, ReadPlayerManualInput());
    }

    /// <summary>
    /// Manual aim, when present, always sets the aim direction. Movement sets it only when there is
    /// no manual aim. Moved positions are clamped to the current arena.
    /// </summary>
    private void UpdatePlayer(double delta, PlayerManualInput manualInput)
    {
        var move = manualInput.Movement;
        var manualAim = manualInput.Aim.LengthSquared() > 0f;
        if (manualAim) _aimDirection = manualInput.Aim.Normalized();
        if (move.LengthSquared() > 0)
        {
            if (!manualAim) _aimDirection = move.Normalized();
            _playerPosition += move.Normalized() * ChampionMovementSpeed(260f, 24f) * (float)delta;
            _playerPosition = ClampToCurrentArena(_playerPosition, 140f, 150f, 130f);
        }
        else
        {
            // Without movement input the champion moves automatically. manualAim is passed through
            // so automatic targeting does not overwrite an aim the player is holding.
            UpdateAutoMove(delta, manualAim);
        }

        // The manual attack cooldown is the larger of the minimum cadence and 70% of the adjusted
        // champion cooldown. For example, a cooldown of 1.0 with a multiplier of 0.8 gives 0.56,
        // unless the minimum cadence is larger. The cooldown is set here but not counted down in
        // this method.
        if (manualInput.Attack && _manualAttackCooldown <= 0)
        {
            PerformBasicAttack(true, null, manualAim);
            _manualAttackCooldown = Math.Max(MinimumPlayerAttackCadenceSeconds, _clan.Champion.AttackCooldown * AttackCooldownMultiplier() * 0.7);
        }

        // Pressed abilities and techniques fire first. UpdateAutoAbilities still runs afterwards
        // in the same frame.
        if (manualInput.AbilityOne) UseAbilityOne();
        if (manualInput.AbilityTwo) UseAbilityTwo();
        if (manualInput.AbilityThree) UseAbilityThree();
        if (manualInput.TechniqueOne) UseClanTechnique(1, false);
        if (manualInput.TechniqueTwo) UseClanTechnique(2, false);
        if (manualInput.TechniqueThree) UseClanTechnique(3, false);

        UpdateAutoAbilities();
    }

    /// <summary>
    /// Chases the nearest enemy at unlimited range. When there is none, the champion returns to the
    /// rest point 124 units below the fort. Either destination is passed through
    /// AdjustAutoMoveForBossMechanics first.
    /// </summary>
    private void UpdateAutoMove(double delta, bool preserveAimDirection = false)
    {
        var target = NearestEnemyInRange(_playerPosition, float.MaxValue);
        if (target == null)
        {
            var near = FortPosition + new Vector2(0, 124);
            MovePlayerToward(AdjustAutoMoveForBossMechanics(near), delta);
            return;
        }

        var toEnemy = target.Position - _playerPosition;
        // When the enemy is within 0.1 units, the method returns before normalizing a near-zero
        // vector and neither moves nor changes aim.
        if (toEnemy.LengthSquared() <= 0.01f) return;

        var aim = toEnemy.Normalized();
        if (!preserveAimDirection) _aimDirection = aim;
        // The preferred distance is 72% of attack range, with a floor of 54 for melee cleave and
        // 150 for other styles. A ranged range of 300 gives 216, and a melee range of 60 gives
        // 43.2, which is raised to 54.
        var desiredDistance = _clan.Champion.AttackStyle == AttackStyle.MeleeCleave ? Math.Max(54f, ChampionAttackRange() * 0.72f) : Math.Max(150f, ChampionAttackRange() * 0.72f);
        var destination = _playerPosition;
        // When farther than the preferred distance, the destination stops that distance short of
        // the target. Ranged champions closer than 45% of it (97.2 of 216) retreat to a point that
        // distance farther away from the enemy. Melee champions never retreat.
        if (toEnemy.Length() > desiredDistance) destination = target.Position - aim * desiredDistance;
        else if (_clan.Champion.AttackStyle != AttackStyle.MeleeCleave && toEnemy.Length() < desiredDistance * 0.45f) destination = _playerPosition - aim * desiredDistance;
        MovePlayerToward(AdjustAutoMoveForBossMechanics(destination), delta);
    }

    /// <summary>
    /// Positions within 2 units (squared length 4) count as arrived, which avoids jitter. Each step
    /// is capped at the remaining distance, so the champion never overshoots, and is then clamped
    /// to the arena.
    /// </summary>
    private void MovePlayerToward(Vector2 destination, double delta)
    {
        var toDestination = destination - _playerPosition;
        if (toDestination.LengthSquared() <= 4f) return;
        var step = toDestination.Normalized() * Math.Min(toDestination.Length(), ChampionMovementSpeed(260f, 24f) * (float)delta);
        _playerPosition += step;
        _playerPosition = ClampToCurrentArena(_playerPosition, 140f, 150f, 130f);
    }

    /// <summary>
    /// Thresholds rise with each ability. Ability one fires at 2+ enemies or fort HP below 72%,
    /// ability two at 4+ or below 58%, and ability three requires the third_skill major upgrade
    /// plus 6+ enemies or HP below 50%. With a maximum of 1000 and 600 HP, ability one fires even
    /// against one enemy, but ability two still needs 4 enemies.
    /// </summary>
    private void UpdateAutoAbilities()
    {
        if (_enemies.Count == 0) return;
        var underPressure = _fortHp < _fortMaxHp * 0.72f;
        if (_abilityOneCooldown <= 0 && (_enemies.Count >= 2 || underPressure)) UseAbilityOne();
        if (_abilityTwoCooldown <= 0 && (_enemies.Count >= 4 || _fortHp < _fortMaxHp * 0.58f)) UseAbilityTwo();
        if (_majorUpgradeLevels["third_skill"] > 0 && _abilityThreeCooldown <= 0 && (_enemies.Count >= 6 || _fortHp < _fortMaxHp * 0.50f)) UseAbilityThree();
        // All three technique slots are attempted every frame with the automatic flag set.
        for (var slot = 1; slot <= 3; slot++) UseClanTechnique(slot, true);
    }

    private Vector2 MovementInput()
    {
        // Opposite keys cancel out, so holding left and right gives 0 on that axis.
        var horizontal = (IsControlPressed(ControlAction.MoveRight) ? 1f : 0f) - (IsControlPressed(ControlAction.MoveLeft) ? 1f : 0f);
        var vertical = (IsControlPressed(ControlAction.MoveDown) ? 1f : 0f) - (IsControlPressed(ControlAction.MoveUp) ? 1f : 0f);
        var move = new Vector2(horizontal, vertical);
        // A diagonal has length √2 and is normalized to 1, so it is no faster than straight
        // movement. The keyboard vector is then compared with controller input by
        // StrongerMovementInput.
        if (move.LengthSquared() > 1f) move = move.Normalized();
        return StrongerMovementInput(move, ControllerMovementInput());
    }

    /// <summary>
    /// A control counts as pressed only if a binding exists, that binding is not Key.None, and the
    /// key is currently held.
    /// </summary>
    private bool IsControlPressed(ControlAction action) => _controlBindings.TryGetValue(action, out var key) && key != Key.None && Input.IsKeyPressed(key);
}
}
