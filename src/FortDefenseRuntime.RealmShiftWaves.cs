/*
 * Resolves what a projectile hit does beyond its base damage, and runs the realm shift special
 * wave from start to finish. TryStartRealmShiftWave checks that assets exist, checks eligibility
 * and rolls a chance, then StartRealmShiftWave clears the field and caches the realm.
 * SpawnRealmShiftWave and UpdateRealmShift each take a frame delta and advance the fight through
 * shared fields: _spawnTimer, _spawnedThisWave, _realmShiftElapsedSeconds, the hazard list and
 * _enemies. UpdateRealmShift only raises _realmShiftFailurePending. CompleteRealmShiftWave or
 * FailRealmShiftWave then ends the fight and opens the upgrade panel. ApplyRealmEchoReward applies
 * the chosen echo, and EmpowerRealmShiftEnemy reads echo levels back to weaken later realm
 * enemies.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// A hit with zero or negative damage returns before any effect, sound or VFX. The chill
    /// multiplier scales only this hit's dealt damage and the chain, split and storm follow-ups.
    /// Shield, slinger, watchtower, cold iron and piercing effects use the unscaled
    /// projectile.Damage. For example, winter_tide 2 and frozen_oath_rings 1 give 1 + 0.05 + 0.035
    /// = 1.085.
    /// </summary>
    private void ApplyProjectileHit(ProjectileState projectile, EnemyState target) {
        if (projectile.Damage <= 0) {
            return;
        }
        // Chill is read before DealDamage and before any chill this hit applies, so the bonus
        // needs a chill already on the target.
        bool chilledHit = HasChillStatus(target)
            && projectile.Kind is ProjectileKind.Visual or ProjectileKind.Spear or ProjectileKind.ChampionArrow;
        float chillMultiplier = chilledHit
            ? 1f + _upgradeLevels["winter_tide"] * 0.025f + _majorUpgradeLevels["frozen_oath_rings"] * 0.035f
            : 1f;
        float damage = projectile.Damage * chillMultiplier;
        DealDamage(target, damage, projectile.Source, false, projectile.DamageType, true, true, projectile.DamageCategory, true);
        ApplyCatalogProjectileImpact(projectile, target);
        PlaySfx("arrow.hit", 0.96f + _random.NextSingle() * 0.08f, 0.04);
        if (projectile.Source == "Shield Throw") {
            ApplySlowIndicator(target, 1 + _championUpgradeLevels["ri_shield_throw"] * 0.12);
            AddVfx("vfx.shield_throw_impact", target.Position, 150 + _championUpgradeLevels["ri_shield_throw"] * 18, 0.45);
            PlaySfx("technique.shield_throw_impact", 0.96f + _random.NextSingle() * 0.08f, 0.14);
            // The area deals 85% of the raw projectile damage in a 285 radius. The stronger 1.4
            // slow is applied after the level-scaled slow above.
            if (_majorUpgradeLevels["tech_oath_returning_shield"] > 0) {
                DamageClanTechniqueArea(target.Position, 285f, projectile.Damage * 0.85f, "Oath of the Returning Shield", "ri_shield_throw", 18, 0.55f);
                ApplySlowIndicator(target, 1.4);
                AddVfx("vfx.shield_throw_impact", target.Position, 310f, 0.55);
            }
        }
        // Because && binds tighter than ||, this matches either the literal source "Slingers" or
        // any garrison source whose troop kind is Slinger.
        if (projectile.Source == "Slingers"
            || FortDefenseClanCatalog.TryGetGarrisonByDamageSource(projectile.Source, out GarrisonUnitDefinition garrison)
                && garrison.TroopKind == TroopKind.Slinger) {
            if (projectile.Kind == ProjectileKind.Visual) {
                ApplyShatteringStones(target, projectile.Damage, FortDefenseDamageSources.ShatteringStones);
            }
        }
        if (projectile.Source == "Watchtower" && projectile.Kind == ProjectileKind.Visual) {
            if (_upgradeLevels["white_breath_watchtower"] > 0) {
                // Chill state is captured before ApplyChill, so only a target that was already
                // chilled can freeze. For example, at level 2 the chill is 1.44, the freeze chance
                // is 18 in 100, and the freeze lasts 0.51.
                bool wasChilled = HasChillStatus(target);
                ApplyChill(target, 1 + _upgradeLevels["white_breath_watchtower"] * 0.22);
                // The freeze chance grows by 5 per level on top of 8, drawn out of 100.
                if (wasChilled && _random.Next(100) < 8 + _upgradeLevels["white_breath_watchtower"] * 5) {
                    ApplyFreeze(target, 0.35 + _upgradeLevels["white_breath_watchtower"] * 0.08);
                }
                AddVfx("vfx.mist_chill_patch", target.Position, 110f, 0.32);
            }
            // The piercing lane runs for every visual watchtower shot, with or without the white
            // breath upgrade.
            ApplyPiercingShotLane(projectile.Position, projectile.Velocity, target, projectile.Damage, FortDefenseDamageSources.PiercingWatchtower);
        }
        if (_upgradeLevels["cold_iron_forge"] > 0 && projectile.Kind is ProjectileKind.Visual or ProjectileKind.Spear) {
            ApplyColdIronForgeHit(target, projectile.Damage, projectile.Source);
        }
        // The last space-separated word of the source is parsed as an integer and taken modulo 4
        // to pick the forge effect. For example, "Three Forges Watching 6" gives 6 % 4 = 2, which
        // is a fracture. A last word that is not a number gives 0, which is a burn.
        if (projectile.Source.StartsWith("Three Forges Watching", StringComparison.Ordinal)) {
            int forgeIndex = int.TryParse(projectile.Source.Split(' ').LastOrDefault(), out int forgeNumber) ? forgeNumber % 4 : 0;
            switch (forgeIndex) {
                case 0:
                    ApplyBurn(target, 18 + _majorUpgradeLevels["tech_three_forges_watching"] * 8, 3, FortDefenseDamageSources.ThreeForgesWatching);
                    break;
                case 1:
                    ApplyChill(target, 1.8 + _majorUpgradeLevels["tech_three_forges_watching"] * 0.35);
                    break;
                case 2:
                    ApplyFracture(target, 1.5 + _majorUpgradeLevels["tech_three_forges_watching"] * 0.25);
                    break;
                default:
                    ApplyMist(target, 1.8 + _majorUpgradeLevels["tech_three_forges_watching"] * 0.35);
                    break;
            }
        }
        // Only spears and champion arrows go on to the piercing, chain, split and storm effects.
        // Every other kind stops here.
        if (projectile.Kind is not (ProjectileKind.Spear or ProjectileKind.ChampionArrow)) {
            return;
        }
        if (projectile.Kind == ProjectileKind.Spear) {
            ApplyPiercingShotLane(projectile.Position, projectile.Velocity, target, projectile.Damage, FortDefenseDamageSources.PiercingOathSpears);
        }
        if (_majorUpgradeLevels["chain_arrows"] > 0) {
            // Chain damage is a share of the chill-scaled damage. For example, level 1 gives 0.35
            // + 0.1 = 45%.
            ChainArrowDamage(target, damage * (0.35f + _majorUpgradeLevels["chain_arrows"] * 0.1f), projectile.Kind);
        }
        // Only a champion arrow with SplitGeneration 0 can split. For example, at level 2 the
        // split share is 0.36 + 0.14 = 50% of the scaled damage.
        if (_majorUpgradeLevels["split_arrows"] > 0 && projectile.SplitGeneration == 0 && projectile.Kind == ProjectileKind.ChampionArrow) {
            SplitArrow(projectile, target, damage * (0.36f + _majorUpgradeLevels["split_arrows"] * 0.07f));
        }
        if (_majorUpgradeLevels["storm_volley"] > 0 && projectile.Kind == ProjectileKind.ChampionArrow) {
            // At level 1 the radius is 82 + 18 = 100 and the damage is 0.155 of the scaled damage,
            // dealt as Spirit.
            DamageEnemiesNear(
                target.Position,
                82 + _majorUpgradeLevels["storm_volley"] * 18,
                damage * (0.12f + _majorUpgradeLevels["storm_volley"] * 0.035f),
                FortDefenseDamageSources.StormVolley,
                FortDamageType.Spirit,
                true,
                FortDamageCategory.Auto
            );
            AddVfx("vfx.tide_wave", target.Position, 115 + _majorUpgradeLevels["storm_volley"] * 18, 0.38);
        }
    }

    /// <summary>
    /// Returns true only when a realm was picked and started. Every failed check returns false and
    /// leaves the state unchanged.
    /// </summary>
    private bool TryStartRealmShiftWave() {
        if (!RealmShiftAssetsAvailable()) return false;
        // Only completed realms count here. A failed realm shift never adds to
        // _completedRealmShiftIds, so the guaranteed first window still applies after a failure.
        bool hasCompletedRealmShift = _completedRealmShiftIds.Count > 0;
        if (!FortDefenseRealmShiftSystem.IsEligible(
            _wave,
            _phase,
            _bossFightActive,
            _rivalFightActive,
            _eventFightActive,
            _realmShiftFightActive,
            _lastEventWave,
            _lastRealmShiftWave,
            hasCompletedRealmShift
        )) return false;
        // A chance of 100 always passes, since Next(100) < 100 always holds, so the first realm
        // shift in waves 17 to 23 always starts once eligible. Otherwise the chance is 10 +
        // chapter * 3, capped at 34. For example, chapter 4 gives 22.
        int chance = !hasCompletedRealmShift && _wave >= FortDefenseRealmShiftCatalog.FirstEligibleWave && _wave <= FortDefenseRealmShiftCatalog.FirstGuaranteedWindowEnd
            ? 100
            : Math.Min(34, 10 + FortDefenseWaveRules.BossChapterForWave(_wave) * 3);
        if (_random.Next(100) >= chance) return false;
        // The cycle set is passed to SelectRealm. CompleteRealmShiftWave clears it once every
        // realm has been completed in the current cycle.
        string realmId = FortDefenseRealmShiftSystem.SelectRealm(
            _realmShiftCycleCompletedIds,
            _wave,
            _random
        );
        StartRealmShiftWave(realmId);
        return true;
    }

    /// <summary>
    /// Validation runs once. Its result, true or false, is cached for later calls. It stops at the
    /// first realm or enemy with a missing sprite or audio file and logs that realm or enemy id.
    /// </summary>
    private bool RealmShiftAssetsAvailable() {
        if (_realmShiftAssetsValidated) {
            return _realmShiftAssetsAvailable;
        }
        // The flag is set before any check, so each early return below also caches a false result.
        _realmShiftAssetsValidated = true;
        foreach (RealmDefinition realm in FortDefenseRealmShiftCatalog.Realms) {
            // Each realm needs its five fixed sprite keys plus the icon of every reward it offers.
            // A key missing from SpritePaths fails the check just like a missing file.
            var visual = new[] {
                realm.OverlaySpriteKey,
                realm.RiftSpriteKey,
                realm.HazardSpriteKey,
                realm.BossCastSpriteKey,
                realm.RewardIconKey
            }.Concat(FortDefenseRealmShiftRewards.RewardsForRealm(realm.Id).Select(reward => reward.IconKey));
            if (visual.Any(key => !SpritePaths.TryGetValue(key, out string path) || !FileAccess.FileExists(path))) {
                AppendDiagnosticLog("realm_shift_assets_missing:" + realm.Id);
                _realmShiftAssetsAvailable = false;
                return false;
            }
            var audio = new[] {
                realm.EntrySfxKey,
                realm.LoopAudioKey,
                realm.HazardSfxKey,
                realm.RewardSfxKey,
                realm.BossCastSfxKey
            };
            if (audio.Any(key => !AudioPaths.TryGetValue(key, out string path) || !FileAccess.FileExists(path))) {
                AppendDiagnosticLog("realm_shift_audio_missing:" + realm.Id);
                _realmShiftAssetsAvailable = false;
                return false;
            }
        }
        // After all realms pass, each realm enemy sprite is checked the same way.
        foreach (RealmEnemyDefinition definition in FortDefenseRealmShiftCatalog.EnemyDefinitions) {
            if (!SpritePaths.TryGetValue(definition.SpriteKey, out string path) || !FileAccess.FileExists(path)) {
                AppendDiagnosticLog("realm_shift_enemy_sprite_missing:" + definition.Id);
                _realmShiftAssetsAvailable = false;
                return false;
            }
        }
        _realmShiftAssetsAvailable = true;
        return true;
    }

    /// <summary>
    /// Clears every combat list and timer, so no enemy, projectile, field or hazard from the
    /// previous wave carries into the realm. The fight flag is set first because
    /// RealmShiftSpawnAcceleration returns 1.0 while it is false.
    /// </summary>
    private void StartRealmShiftWave(string realmId) {
        RealmDefinition definition = FortDefenseRealmShiftCatalog.GetRealm(realmId);
        _realmShiftFightActive = true;
        _realmShiftRewardActive = false;
        _realmShiftFailurePending = false;
        _currentRealmShiftId = realmId;
        _phase = GamePhase.Playing;
        _upgradeLayer.Visible = false;
        HideHoverInfo();
        _spawnedThisWave = 0;
        // The short timer lets the first batch spawn about 0.08 s after the start.
        _spawnTimer = 0.08;
        ResetWaveDamageTracking();
        // Kills are captured here so that RealmShiftSpawnAcceleration counts only kills made
        // during this realm.
        _realmShiftStartKills = _kills;
        _realmShiftElapsedSeconds = 0;
        _realmShiftBannerSeconds = 3.0;
        // The first hazard comes after 1.2 s. Later ones use the chapter-based interval in
        // UpdateRealmShift.
        _realmShiftHazardTimer = 1.2;
        _realmShiftLeakCount = 0;
        // The run's top damage type is captured once at the start. EmpowerRealmShiftEnemy reads it
        // for the fomorian_shore label.
        _realmShiftTopDamageType = TopDamageTypeThisRun();
        _currentRaidName = string.Empty;
        _enemies.Clear();
        _enemySeparationBuckets.Clear();
        _projectiles.Clear();
        _projectileTrails.Clear();
        _mistFields.Clear();
        _groundAreaFields.Clear();
        _groundFieldInteractionCooldowns.Clear();
        _groundFieldInteractionCheckSeconds = 0;
        _vfx.Clear();
        _realmHazards.Clear();
        ClearTransientEncounterCarryover();
        // The enemy profile is cached and the sprites preloaded before the first spawn and the
        // rift VFX that use them.
        CacheRealmShiftEnemyProfile(definition);
        PreloadRealmShiftSprites(definition);
        AddVfx(definition.RiftSpriteKey, FortPosition, 760f, 1.4);
        PlaySfx(definition.EntrySfxKey, 1.0f, 0.55);
        SetMusic(definition.LoopAudioKey);
        _loreLabel.Text = definition.DisplayName + ": " + definition.Lore;
        UpdateHud(true);
        AppendDiagnosticLog("realm_shift_start:" + realmId);
        QueueRedraw();
    }

    /// <summary>
    /// Elapsed time advances even after the last spawn. It drives the failure gate, the final push
    /// and the acceleration phases. Once the target is reached, this method only applies straggler
    /// pressure.
    /// </summary>
    private void SpawnRealmShiftWave(double delta) {
        _realmShiftElapsedSeconds += delta;
        if (_spawnedThisWave >= CurrentRealmShiftEnemyTarget()) {
            ApplyRealmShiftStragglerPressure(delta);
            return;
        }
        double acceleration = RealmShiftSpawnAcceleration();
        if (!EnemySpawnBudgetAvailable()) {
            // When the spawn budget is full, the timer is raised to at least one full interval.
            // This stops a batch from spawning the moment the budget frees up.
            _spawnTimer = Math.Max(_spawnTimer, RealmShiftSpawnInterval(acceleration));
            return;
        }
        // The timer drains 3.8 times faster in smoke assist and 22 times faster in fast-forward,
        // then is scaled by acceleration.
        _spawnTimer -= delta * (_smokeAssist ? 3.8 : _simulationFastForward ? 22.0 : 1.0) * acceleration;
        if (_spawnTimer > 0) {
            return;
        }
        _spawnTimer = RealmShiftSpawnInterval(acceleration);
        int batch = RealmShiftSpawnBatchSize(acceleration);
        // Target and budget are checked again for each enemy, so a batch can stop partway.
        for (int index = 0; index < batch; index++) {
            if (_spawnedThisWave >= CurrentRealmShiftEnemyTarget()
                || !EnemySpawnBudgetAvailable()) {
                break;
            }
            // The spawn index picks both the enemy type and the spawn position. The wave is passed
            // as at least 1.
            EnemyState enemy = FortDefenseRealmShiftEnemies.CreateEnemy(
                FortDefenseRealmShiftEnemies.EnemyTypeForRealm(_currentRealmShiftId, _spawnedThisWave, _wave),
                SpawnPosition(_spawnedThisWave + 17),
                Math.Max(1, _wave),
                _smokeAssist
            );
            EmpowerRealmShiftEnemy(enemy, _spawnedThisWave);
            ApplyLateWaveThreatCompression(enemy, _wave);
            _enemies.Add(enemy);
            _spawnedThisWave++;
        }
    }

    /// <summary>
    /// Smoke assist caps the target at 34 + 2 × wave. For example, wave 20 gives at most 74.
    /// </summary>
    private int CurrentRealmShiftEnemyTarget() {
        int baseTarget = FortDefenseRealmShiftEnemies.EnemyTargetForWave(
            _wave,
            _currentRealmShiftId
        );
        if (_simulationFastForward) {
            // In simulation the target is scaled by the sample scale and held between min(base, 18
            // + wave, the simulation cap) and min(base, the simulation cap), so it never exceeds the
            // real target.
            return Math.Clamp(
                (int)MathF.Ceiling(baseTarget * BalanceSimulationEnemySampleScale),
                Math.Min(baseTarget, Math.Min(18 + _wave, BalanceSimulationMaxWaveEnemies)),
                Math.Min(baseTarget, BalanceSimulationMaxWaveEnemies)
            );
        }
        if (_smokeAssist) return Math.Min(baseTarget, 34 + _wave * 2);
        return baseTarget;
    }

    private double RealmShiftSpawnInterval(double acceleration) {
        if (_simulationFastForward) {
            // In fast-forward the interval is cut to 42% and never goes below 0.002 s.
            return Math.Max(0.002, FortDefenseRealmShiftEnemies.SpawnIntervalForWave(_wave, _currentRealmShiftId, acceleration) * 0.42);
        }
        return FortDefenseRealmShiftEnemies.SpawnIntervalForWave(_wave, _currentRealmShiftId, acceleration);
    }

    /// <summary>
    /// In the standard game, a crowded field above the soft cap gets single spawns until the final
    /// push. For example, at wave 20 the cap is clamp(150, 120, 360) = 150. With acceleration 2.0
    /// at 25 s, the batch is 1 + 3 + 2 = 6 when not in the final push.
    /// </summary>
    private int RealmShiftSpawnBatchSize(double acceleration) {
        if (_smokeAssist) return 10;
        if (_simulationFastForward) {
            // For example, wave 20 with acceleration 1.0 gives 18 + 10 + 5 = 33, held within 20 to
            // 120.
            return Math.Clamp(18 + _wave / 2 + (int)Math.Floor(acceleration * 5), 20, 120);
        }
        // The final push starts at 38 s or once 78% of the target has spawned. It adds 4 plus one
        // enemy per 30 still to spawn, and raises the ceiling from 9 to 18.
        bool finalPush = _realmShiftElapsedSeconds >= 38.0
            || _spawnedThisWave >= CurrentRealmShiftEnemyTarget() * 0.78f;
        int standardSoftCap = Math.Clamp(90 + _wave * 3, 120, 360);
        if (_enemies.Count > standardSoftCap && !finalPush) return 1;
        int batch = 1 + (int)Math.Floor(acceleration * 1.5);
        if (_realmShiftElapsedSeconds > 22.0) batch += 2;
        if (finalPush) batch += 4 + Math.Max(0, CurrentRealmShiftEnemyTarget() - _spawnedThisWave) / 30;
        return Math.Clamp(batch, 1, finalPush ? 18 : 9);
    }

    /// <summary>
    /// The result is a product of four factors. For example, 5 kills per second gives 1 + 1.1 =
    /// 2.1, which becomes 3.612 at 40 s. A scarred fort raises it again by 1.08.
    /// </summary>
    private double RealmShiftSpawnAcceleration() {
        if (!_realmShiftFightActive) return 1.0;
        // Elapsed time is floored at 1 s so the rate cannot divide by zero or spike in the first
        // frames.
        double killRate = Math.Max(0, _kills - _realmShiftStartKills)
            / Math.Max(1.0, _realmShiftElapsedSeconds);
        // The 1.32 boost applies when the field holds at most the larger of 4 and 18% of the
        // enemies spawned so far.
        double frontlineGate = _spawnedThisWave <= 0 ? 1.0
            : _enemies.Count <= Math.Max(4f, _spawnedThisWave * 0.18f) ? 1.32 : 1.0;
        double scarBonus = _realmShiftScarWavesRemaining > 0 ? 1.08 : 1.0;
        double phaseBonus = _realmShiftElapsedSeconds >= 38.0 ? 1.72
            : _realmShiftElapsedSeconds >= 28.0 ? 1.3
            : 1.0;
        double passiveAcceleration = Math.Clamp(1.0 + killRate * 0.22, 1.0, 4.0);
        return passiveAcceleration * frontlineGate * phaseBonus * scarBonus;
    }

    /// <summary>
    /// Each level across this realm's echo rewards takes 3.5% off HP, down to a floor of 82%, and
    /// 3% off damage, down to a floor of 84%. For example, echo level 3 gives HP × 0.895 and damage
    /// × 0.91. MaxHp is reset to the reduced HP so the enemy spawns at full health.
    /// </summary>
    private void EmpowerRealmShiftEnemy(EnemyState enemy, int index) {
        RealmEnemyDefinition definition = FortDefenseRealmShiftEnemies.DefinitionFor(enemy.Id);
        int realmEcho = RealmEchoLevelForRealm(definition.RealmId);
        if (realmEcho > 0) {
            enemy.Hp *= Math.Max(0.82f , 1f - realmEcho * 0.035f);
            enemy.MaxHp = enemy.Hp;
            enemy.DamagePerSecond *= Math.Max(0.84f, 1f - realmEcho * 0.03f);
        }
        // Boss enemies at an even spawn index play the realm's boss cast VFX and sound.
        if (definition.Role == RealmEnemyRole.Boss
            && index % 2 == 0
        ) {
            var realm = FortDefenseRealmShiftCatalog.GetRealm(definition.RealmId);
            AddVfx(realm.BossCastSpriteKey, enemy.Position, enemy.Radius * 4f, 0.9);
            PlaySfx(realm.BossCastSfxKey, 0.92f, 0.5);
        }
        if (_currentRealmShiftId == "fomorian_shore" && _realmShiftTopDamageType != FortDamageType.Physical) {
            enemy.LastDamageSource = "Adapting to " + FortDefenseCombatSystem.FortDamageTypeName(_realmShiftTopDamageType);
        }
    }

    /// <summary>
    /// Sums the current upgrade levels of every reward this realm offers. A reward never taken
    /// counts as 0.
    /// </summary>
    private int RealmEchoLevelForRealm(string realmId) {
        return FortDefenseRealmShiftRewards.RewardsForRealm(realmId)
            .Sum(reward => _upgradeLevels.GetValueOrDefault(reward.Id));
    }

    /// <summary>
    /// The banner counts down even outside the fight. The hazards and the failure check run only
    /// while the fight is active.
    /// </summary>
    private void UpdateRealmShift(double delta) {
        if (_realmShiftBannerSeconds > 0) {
            _realmShiftBannerSeconds = Math.Max(0, _realmShiftBannerSeconds - delta);
        }
        if (!_realmShiftFightActive) {
            return;
        }
        _realmShiftHazardTimer -= delta;
        if (_realmShiftHazardTimer <= 0) {
            SpawnRealmShiftHazard();
            // The hazard interval shortens as the boss chapter rises but never drops below the
            // floor. The floor is 3 s, or 4.8 s in clarity mode.
            _realmShiftHazardTimer = Math.Max(
                _combatClarityMode ? 4.8 : 3.0,
                5.2 - FortDefenseWaveRules.BossChapterForWave(_wave) * 0.18
            );
        }
        UpdateRealmShiftHazards(delta);
        // Failure gate: once the failure time has passed, too many active
        // realm enemies make the realm fail.
        if (_realmShiftElapsedSeconds >= RealmShiftFailureSeconds()
            && ActiveRealmEnemyCount() > RealmShiftFailureActiveEnemyLimit()
        ) {
            // Only the flag is set here. Once set, this method never clears it.
            // StartRealmShiftWave, CompleteRealmShiftWave and FailRealmShiftWave reset it.
            _realmShiftFailurePending = true;
        }
    }

    private double RealmShiftFailureSeconds() {
        if (_smokeAssist) return 18.0;
        return 64.0;
    }

    private int RealmShiftFailureActiveEnemyLimit() {
        if (_smokeAssist) return 24;
        // For example, wave 20 gives 110 enemies. Waves below 10 stay at the floor of 90, and the
        // ceiling is 220.
        return Math.Clamp(70 + _wave * 2, 90, 220);
    }

    /// <summary>
    /// Only living enemies with a realm id count, so other enemies never push the realm toward
    /// failure.
    /// </summary>
    private int ActiveRealmEnemyCount() {
        int active = 0;
        foreach (EnemyState enemy in _enemies) {
            if (enemy.Hp > 0 && !string.IsNullOrEmpty(enemy.RealmId)) active++;
        }
        return active;
    }

    private void SpawnRealmShiftHazard() {
        // No hazard spawns while 8 already exist in clarity mode, or 24 otherwise, or while no
        // realm is set.
        if (_realmHazards.Count >= (_combatClarityMode ? 8 : 24) || string.IsNullOrEmpty(_currentRealmShiftId)) {
            return;
        }
        float angle = _random.NextSingle() * Mathf.Tau;
        // Hazards land 180 units from the fort plus a random extra. At wave 20 the extra is up to
        // 460, so the distance ranges from 180 to 640 before the arena clamp.
        float distance = 180 + _random.NextSingle() * Math.Min(620, 260 + _wave * 10);
        Vector2 raw = FortPosition + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
        Vector2 position = ClampToCurrentArena(raw, 120, 130, 110);
        _realmHazards.Add(new RealmHazardState(
            _currentRealmShiftId,
            position,
            105 + _wave * 1.1f,
            _combatClarityMode ? 4.0 : 5.2,
            0.55
        ));
        RealmDefinition realm = FortDefenseRealmShiftCatalog.GetRealm(_currentRealmShiftId);
        AddVfx(realm.HazardSpriteKey, position, 220f, 0.65);
        PlaySfx(realm.HazardSfxKey, 0.75f, 0.24);
    }

    private void UpdateRealmShiftHazards(double delta) {
        // The loop runs backward, so RemoveAt never shifts an entry that has not been visited yet.
        // An expired hazard is removed without a final tick.
        for (int index = _realmHazards.Count - 1; index >= 0; index--) {
            RealmHazardState hazard = _realmHazards[index];
            hazard.Remaining -= delta;
            if (hazard.Remaining <= 0) {
                _realmHazards.RemoveAt(index);
                continue;
            }
            hazard.TickTimer -= delta;
            if (hazard.TickTimer > 0) {
                continue;
            }
            // The tick timer is reset to the full cadence rather than carrying the overshoot
            // forward.
            hazard.TickTimer = hazard.TickCadence;
            ApplyRealmHazardTick(hazard);
        }
    }

    /// <summary>
    /// Each tick affects at most 8 enemies in clarity mode, or 18 otherwise, taken in list order
    /// among the living enemies inside the radius. The effect depends on the hazard's realm. Any
    /// other realm id applies Exposed. For example, a fomorian_shore tick at wave 20 deals 26 fire
    /// damage.
    /// </summary>
    private void ApplyRealmHazardTick(RealmHazardState hazard) {
        int affected = 0;
        int cap = _combatClarityMode ? 8 : 18;
        float radiusSquared = RadiusSquared(hazard.Radius);
        foreach (EnemyState enemy in _enemies) {
            if (enemy.Hp <= 0 || enemy.Position.DistanceSquaredTo(hazard.Position) > radiusSquared) continue;
            switch (hazard.RealmId) {
                case "drowned_sea_road":
                    ApplyChill(enemy, 1.1);
                    ApplyMist(enemy, 0.9);
                    break;
                case "blackthorn_grove":
                    ApplyBleed(enemy, 8 + _wave * 0.35f, 1.6, "Bleed");
                    ApplyFracture(enemy, 0.9);
                    break;
                case "fomorian_shore":
                    DealDamage(enemy, 10 + _wave * 0.8f, "Fomorian Shore Hazard", false, FortDamageType.Fire, true, true, FortDamageCategory.Auto, true);
                    break;
                case "red_anvil_threshold":
                    DealDamage(enemy, 7 + _wave * 0.55f, FortDefenseDamageSources.RedAnvilBellows, false, false, true, true);
                    ApplyBurn(enemy, 9 + _wave * 0.45f, 1.8, FortDefenseDamageSources.RedAnvilBellows);
                    break;
                default:
                    ApplyExposed(enemy, 1.4);
                    break;
            }
            affected++;
            if (affected >= cap) return;
        }
    }

    /// <summary>
    /// Runs only after the last spawn and after 32 s. It picks up to 4 living realm enemies
    /// farthest from the fort, or 8 after 48 s. Those enemies speed up by 20 per second up to 240 +
    /// 7 × wave. After 48 s they also take (6 + 0.65 × wave) damage per second.
    /// </summary>
    private void ApplyRealmShiftStragglerPressure(double delta) {
        if (!_realmShiftFightActive || _enemies.Count == 0 || _realmShiftElapsedSeconds < 32.0)
            return;
        _realmStragglerScratch.Clear();
        int closureCap = _realmShiftElapsedSeconds > 48.0 ? 8 : 4;
        foreach (var e in _enemies) {
            if (e.Hp <= 0 || string.IsNullOrEmpty(e.RealmId)) continue;
            int insertAt = 0;
            float d = e.Position.DistanceSquaredTo(FortPosition);
            // Insertion keeps the scratch list sorted from farthest to nearest. An enemy whose
            // slot lands past the cap is skipped, and any overflow drops the nearest entry.
            while (insertAt < _realmStragglerScratch.Count
                && _realmStragglerScratch[insertAt].Position.DistanceSquaredTo(FortPosition) > d)
                insertAt++;
            if (insertAt < closureCap) {
                _realmStragglerScratch.Insert(insertAt, e);
                if (_realmStragglerScratch.Count > closureCap)
                    _realmStragglerScratch.RemoveAt(_realmStragglerScratch.Count - 1);
            }
        }
        foreach (EnemyState enemy in _realmStragglerScratch) {
            enemy.Speed = Math.Min(enemy.Speed + 20 * (float)delta, 240 + _wave * 7);
            if (_realmShiftElapsedSeconds > 48.0) {
                DealDamage(
                    enemy,
                    (6 + _wave * 0.65f) * (float)delta,
                    FortDefenseDamageSources.RealmClosure,
                    false,
                    true,
                    true,
                    true
                );
            }
        }
        // The scratch list is shared between calls and is cleared at both ends.
        _realmStragglerScratch.Clear();
    }

    /// <summary>
    /// Completion records the realm, sets the reward state and moves to the upgrade phase. Setting
    /// both last-wave fields feeds the spacing rules in IsEligible.
    /// </summary>
    private void CompleteRealmShiftWave() {
        RealmDefinition realm = FortDefenseRealmShiftCatalog.GetRealm(_currentRealmShiftId);
        _realmShiftFightActive = false;
        _realmShiftFailurePending = false;
        _realmShiftRewardActive = true;
        _realmShiftsCompletedThisRun++;
        _completedRealmShiftIds.Add(_currentRealmShiftId);
        _realmShiftCycleCompletedIds.Add(_currentRealmShiftId);
        // Once the cycle holds as many ids as there are realms, it is emptied so SelectRealm
        // starts a new cycle.
        if (_realmShiftCycleCompletedIds.Count >= FortDefenseRealmShiftCatalog.Realms.Count) {
            _realmShiftCycleCompletedIds.Clear();
        }
        _lastRealmShiftWave = _wave;
        _lastEventWave = _wave;
        _lastEventRewardText = realm.DisplayName + " survived. Choose one Realm Echo";
        _currentRaidName = string.Empty;
        _enemies.Clear();
        _projectiles.Clear();
        _projectileTrails.Clear();
        _mistFields.Clear();
        _groundAreaFields.Clear();
        _groundFieldInteractionCooldowns.Clear();
        _groundFieldInteractionCheckSeconds = 0;
        _realmHazards.Clear();
        ResetWaveDamageTracking();
        AdvanceUpgradeOfferSeed(0);
        PlaySfx(realm.RewardSfxKey, 1.0f, 0.45);
        SetMusic("music.wave");
        EvictRealmShiftSprites(realm, true);
        _fortDefenseRewardActive = false;
        _phase = GamePhase.Upgrade;
        _upgradeLayer.Visible = true;
        RenderUpgradePanel();
        AppendDiagnosticLog("realm_shift_complete:" + realm.Id);
    }

    /// <summary>
    /// Failure records the wave for spacing like completion does. It grants no reward, leaves the
    /// completed sets unchanged, and scars the fort for 2 waves. While the scar lasts,
    /// RealmShiftSpawnAcceleration multiplies its result by 1.08.
    /// </summary>
    private void FailRealmShiftWave() {
        RealmDefinition realm = FortDefenseRealmShiftCatalog.GetRealm(_currentRealmShiftId);
        _realmShiftFightActive = false;
        _realmShiftFailurePending = false;
        _realmShiftRewardActive = false;
        _lastRealmShiftWave = _wave;
        _realmShiftScarWavesRemaining = 2;
        _lastEventWave = _wave;
        _lastEventRewardText = realm.DisplayName + " scarred the fort. No Realm Echo was earned";
        _currentRaidName = string.Empty;
        _enemies.Clear();
        _projectiles.Clear();
        _projectileTrails.Clear();
        _mistFields.Clear();
        _groundAreaFields.Clear();
        _groundFieldInteractionCooldowns.Clear();
        _groundFieldInteractionCheckSeconds = 0;
        _realmHazards.Clear();
        ResetWaveDamageTracking();
        SetMusic("music.wave");
        EvictRealmShiftSprites(realm, false);
        _phase = GamePhase.Upgrade;
        _upgradeLayer.Visible = true;
        RenderUpgradePanel();
        AppendDiagnosticLog("realm_shift_failed:" + realm.Id);
    }

    /// <summary>
    /// The level is read from _upgradeLevels before the switch. Most effects last 12 + 2 × level.
    /// For example, drowned repair at level 2 repairs 180 and passes 0.17 to RepairRealmEchoWalls.
    /// Stone caches always grant 2 stones, whatever the level. An unknown id skips the switch but
    /// still plays the VFX, the sound and the sprite eviction below.
    /// </summary>
    private void ApplyRealmEchoReward(string id) {
        RealmRewardDefinition definition = FortDefenseRealmShiftRewards.Definition(id);
        int level = _upgradeLevels.GetValueOrDefault(id);
        switch (id) {
            case "realm_echo_sidhe_mound_spoken_names":
                AddEffect("realm_sidhe_spoken_names", 12 + level * 2);
                ApplyRealmEchoExposedPulse(8, 1.2 + level * 0.25);
                break;
            case "realm_echo_sidhe_mound_quiet_step":
                AddEffect("realm_sidhe_quiet_step", 12 + level * 2);
                // Both ability cooldowns drop by 1.2 + 0.35 × level and are held at zero or above.
                _abilityOneCooldown = Math.Max(0, _abilityOneCooldown - (1.2 + level * 0.35));
                _abilityTwoCooldown = Math.Max(0, _abilityTwoCooldown - (1.2 + level * 0.35));
                break;
            case "realm_echo_sidhe_mound_unclouded_ring":
                AddEffect("realm_sidhe_unclouded_ring", 12 + level * 2);
                RepairFort(45 + level * 18);
                break;
            case "realm_echo_sidhe_mound_ward_stone_cache":
                GrantOghamStoneCache(OghamInscriptionKind.Ward, 2);
                break;
            case "realm_echo_drowned_sea_road_ninth_tide":
                AddEffect("realm_drowned_ninth_tide", 12 + level * 2);
                break;
            case "realm_echo_drowned_sea_road_kelp_fettered_gate":
                AddEffect("realm_drowned_kelp_gate", 12 + level * 2);
                ApplyRealmEchoControlPulse(10, 0.8 + level * 0.15, 0.8 + level * 0.15, 0);
                break;
            case "realm_echo_drowned_sea_road_drowned_repair":
                RepairFort(110 + level * 35);
                RepairRealmEchoWalls(0.10f + level * 0.035f , 8 + level * 2, true);
                AddEffect("realm_drowned_repair", 12 + level * 2);
                break;
            case "realm_echo_drowned_sea_road_mist_stone_cache":
                GrantOghamStoneCache(OghamInscriptionKind.Mist, 2);
                break;
            case "realm_echo_blackthorn_grove_thorn_debt":
                AddEffect("realm_blackthorn_thorn_debt", 12 + level * 2);
                break;
            case "realm_echo_blackthorn_grove_briar_snare":
                AddEffect("realm_blackthorn_briar_snare", 12 + level * 2);
                ApplyRealmEchoControlPulse(10, 0, 0, 0.6 + level * 0.12);
                break;
            case "realm_echo_blackthorn_grove_remembered_wound":
                RepairRealmEchoWalls(0.16f + level * 0.04f, 10 + level * 2, true);
                AddEffect("realm_blackthorn_remembered_wound", 12 + level * 2);
                break;
            case "realm_echo_blackthorn_grove_spear_stone_cache":
                GrantOghamStoneCache(OghamInscriptionKind.Spear, 2);
                break;
            case "realm_echo_fomorian_shore_giant_answering":
                _luck++;
                AddEffect("realm_fomorian_giant_answering", 12 + level * 2);
                break;
            case "realm_echo_fomorian_shore_ashen_conversion":
                AddEffect("realm_fomorian_ashen_conversion", 12 + level * 2);
                break;
            case "realm_echo_fomorian_shore_broken_surf":
                AddEffect("realm_fomorian_broken_surf", 12 + level * 2);
                // The knockback radius is 430 + 40 × level and the strength is 34 + 8 × level,
                // measured from the fort.
                KnockEnemiesBack(FortPosition, 430 + level * 40, 34 + level * 8);
                break;
            case "realm_echo_fomorian_shore_spear_stone_cache":
                GrantOghamStoneCache(OghamInscriptionKind.Spear, 2);
                break;
            case "realm_echo_red_anvil_threshold_banked_embers":
                AddEffect("realm_red_anvil_banked_embers", 12 + level * 2);
                break;
            case "realm_echo_red_anvil_threshold_mercy_hearth":
                RepairFort(100 + level * 40);
                RepairRealmEchoWalls(0.12f + level * 0.04f, 8 + level * 2, true);
                AddEffect( "realm_red_anvil_mercy_hearth", 12 + level * 2);
                break;
            case "realm_echo_red_anvil_threshold_red_anvil_word":
                AddEffect("realm_red_anvil_word", 12 + level * 2);
                _abilityOneCooldown = Math.Max(0, _abilityOneCooldown - (1.0 + level * 0.3));
                _abilityTwoCooldown = Math.Max(0, _abilityTwoCooldown - (1.0 + level * 0.3));
                break;
            case "realm_echo_red_anvil_threshold_hearth_stone_cache":
                GrantOghamStoneCache(OghamInscriptionKind.Hearth, 2);
                break;
        }
        // The VFX, the sound and the sprite eviction all use the realm named by the reward
        // definition, not _currentRealmShiftId.
        AddVfx(definition.IconKey, FortPosition, 420.0f, 0.95);
        PlaySfx(FortDefenseRealmShiftCatalog.GetRealm(definition.RealmId).RewardSfxKey, 1.0f, 0.35);
        EvictRealmShiftSprites(FortDefenseRealmShiftCatalog.GetRealm(definition.RealmId), false);
    }
}
