/*
 * Runs the fort's world view and arena sizing, file diagnostics, and the per-frame enemy update,
 * along with a few button-style helpers. WorldScale and WorldOffset map the arena, which grows
 * with the wave, onto the control so that screen = world * scale + offset. UpdateEnemies moves
 * each enemy toward its target and deals melee damage to a troop, wall or the fort. Ranged enemies
 * instead queue delayed attacks in _enemyRangedAttacks, which UpdateEnemyRangedAttacks later
 * resolves. UpdateEnemies ends by rebuilding _enemySeparationBuckets, so the next frame's
 * separation works from this frame's final positions.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Adds the same amount to each channel and clamps only at 1; alpha is forced to 1 whatever the
    /// input's alpha. For example, (0.9, 0.5, 0.2) lightened by 0.2 becomes (1, 0.7, 0.4).
    /// </summary>
    private static Color Lighten(Color color, float amount) => new(Mathf.Min(1f, color.R + amount), Mathf.Min(1f, color.G + amount), Mathf.Min(1f, color.B + amount), 1f);

    /// <summary>
    /// Button box with a fixed 1 px border on every side, 7 px corner radius, and 10 px horizontal
    /// by 6 px vertical text margins.
    /// </summary>
    private static StyleBoxFlat ButtonStyle(Color background, Color border) => new()
    {
        BgColor = background,
        BorderColor = border,
        BorderWidthLeft = 1,
        BorderWidthTop = 1,
        BorderWidthRight = 1,
        BorderWidthBottom = 1,
        CornerRadiusTopLeft = 7,
        CornerRadiusTopRight = 7,
        CornerRadiusBottomRight = 7,
        CornerRadiusBottomLeft = 7,
        ContentMarginLeft = 10,
        ContentMarginTop = 6,
        ContentMarginRight = 10,
        ContentMarginBottom = 6
    };

    /// <summary>
    /// Same box as the two-argument overload, but the border width applies to all four sides.
    /// </summary>
    private static StyleBoxFlat ButtonStyle(Color background, Color border, int borderWidth) => new()
    {
        BgColor = background,
        BorderColor = border,
        BorderWidthLeft = borderWidth,
        BorderWidthTop = borderWidth,
        BorderWidthRight = borderWidth,
        BorderWidthBottom = borderWidth,
        CornerRadiusTopLeft = 7,
        CornerRadiusTopRight = 7,
        CornerRadiusBottomRight = 7,
        CornerRadiusBottomLeft = 7,
        ContentMarginLeft = 10,
        ContentMarginTop = 6,
        ContentMarginRight = 10,
        ContentMarginBottom = 6
    };

    /// <summary>
    /// Larger menu variant; by default it has a 10 px radius and 14 by 8 text margins, and each can
    /// be overridden per call.
    /// </summary>
    private static StyleBoxFlat MenuActionButtonStyle(Color background, Color border, int borderWidth, int radius = 10, int textMarginX = 14, int textMarginY = 8) => new()
    {
        BgColor = background,
        BorderColor = border,
        BorderWidthLeft = borderWidth,
        BorderWidthTop = borderWidth,
        BorderWidthRight = borderWidth,
        BorderWidthBottom = borderWidth,
        CornerRadiusTopLeft = radius,
        CornerRadiusTopRight = radius,
        CornerRadiusBottomRight = radius,
        CornerRadiusBottomLeft = radius,
        ContentMarginLeft = textMarginX,
        ContentMarginTop = textMarginY,
        ContentMarginRight = textMarginX,
        ContentMarginBottom = textMarginY
    };

    /// <summary>
    /// Replaces every period with an underscore using ordinal comparison, so "a.b.c" becomes
    /// "a_b_c".
    /// </summary>
    private static string SafeName(string id) => id.Replace(".", "_", System.StringComparison.Ordinal);

    /// <summary>
    /// Uniform scale that fits the whole current arena inside the control, taking the smaller of
    /// the two axis ratios. A 1920x1080 view over a 1600x1200 arena gives min(1.2, 0.9) = 0.9,
    /// leaving bars on the X axis.
    /// </summary>
    private float WorldScale()
    {
        // Falls back to ViewportSize while the control has no size yet, for example before its
        // first layout.
        var viewport = Size == Vector2.Zero ? ViewportSize : Size;
        var arenaSize = CurrentArenaSize();
        return Mathf.Min(viewport.X / arenaSize.X, viewport.Y / arenaSize.Y);
    }

    private Vector2 WorldOffset()
    {
        var viewport = Size == Vector2.Zero ? ViewportSize : Size;
        var scale = WorldScale();
        // Centers the scaled arena in the view, then shifts it so that the world point
        // CurrentArenaMin lands at the top-left of that centered rectangle.
        return (viewport - (CurrentArenaSize() * scale)) / 2f - (CurrentArenaMin() * scale);
    }

    /// <summary>
    /// Inverse of the world-to-screen mapping applied to screen (0,0), which gives the world point
    /// at the view's top-left corner.
    /// </summary>
    private Vector2 VisibleWorldMin() => -WorldOffset() / WorldScale();

    /// <summary>
    /// View size in world units; on a letterboxed axis this exceeds the arena size.
    /// </summary>
    private Vector2 VisibleWorldSize() => (Size == Vector2.Zero ? ViewportSize : Size) / WorldScale();

    /// <summary>
    /// Scale factor for the arena, based on the wave. It grows by 0.055 for every 8 waves and by
    /// 0.085 for each post-50 chapter, and the total growth is capped at 1.35, so the factor never
    /// exceeds 2.35.
    /// </summary>
    private float CurrentArenaScale()
    {
        // Waves 1 to 8 give 0 steps and wave 17 gives 2; the Max keeps wave 0 at 0.
        var expansionSteps = System.Math.Max(0, (_wave - 1) / 8);
        var post50Chapter = FortDefenseWaveRules.Post50Chapter(_wave);
        // Worked example: wave 17 with chapter 0 gives 1 + 2 * 0.055 = 1.11.
        return 1f + Mathf.Min(1.35f, expansionSteps * 0.055f + post50Chapter * 0.085f);
    }

    private Vector2 CurrentArenaSize() => ArenaSize * CurrentArenaScale();

    /// <summary>
    /// The arena stays centered on FortPosition, so it expands equally in every direction as its
    /// scale grows.
    /// </summary>
    private Vector2 CurrentArenaMin() => FortPosition - CurrentArenaSize() / 2f;

    private Vector2 CurrentArenaMax() => FortPosition + CurrentArenaSize() / 2f;

    /// <summary>
    /// Keeps a point inside the current arena with a shared horizontal margin and separate top and
    /// bottom margins.
    /// </summary>
    private Vector2 ClampToCurrentArena(Vector2 position, float xMargin, float topMargin, float bottomMargin)
    {
        var min = CurrentArenaMin();
        var max = CurrentArenaMax();
        return new Vector2(
            Mathf.Clamp(position.X, min.X + xMargin, max.X - xMargin),
            Mathf.Clamp(position.Y, min.Y + topMargin, max.Y - bottomMargin));
    }

    /// <summary>
    /// Per-frame diagnostics driver. It logs a line on any phase or wave change, on slow frames
    /// (rate-limited by a cooldown), and as a periodic heartbeat.
    /// </summary>
    private void UpdateDiagnostics(double delta)
    {
        if (!ShouldWriteDiagnostics())
        {
            return;
        }

        _diagnosticsHeartbeatTimer -= delta;
        // The cooldown is floored at zero so it cannot run far negative during long stretches
        // without slow frames.
        _diagnosticsSlowFrameCooldown = System.Math.Max(0, _diagnosticsSlowFrameCooldown - delta);

        if (_phase != _diagnosticsLastPhase || _wave != _diagnosticsLastWave)
        {
            _diagnosticsLastPhase = _phase;
            _diagnosticsLastWave = _wave;
            // A change event restarts the heartbeat so a heartbeat line does not follow right
            // behind it.
            _diagnosticsHeartbeatTimer = DiagnosticsHeartbeatSeconds;
            AppendDiagnosticLog("phase_or_wave_change");
        }

        if (delta >= DiagnosticsSlowFrameSeconds && _diagnosticsSlowFrameCooldown <= 0d)
        {
            _diagnosticsSlowFrameCooldown = DiagnosticsSlowFrameCooldownSeconds;
            // Opens a window of at least 4 frames of stage timing; Max keeps a longer window that
            // is already running.
            _diagnosticsDetailedFramesRemaining = System.Math.Max(_diagnosticsDetailedFramesRemaining, 4);
            AppendDiagnosticLog($"slow_frame dt={delta:0.000}");
        }

        if (_diagnosticsHeartbeatTimer <= 0d)
        {
            _diagnosticsHeartbeatTimer = DiagnosticsHeartbeatSeconds;
            AppendDiagnosticLog("heartbeat");
        }
    }

    /// <summary>
    /// Writing stops when diagnostics are turned off, after a write failure, under smoke assist, or
    /// during simulation fast-forward.
    /// </summary>
    private bool ShouldWriteDiagnostics() => _diagnosticsEnabled && !_diagnosticsUnavailable && !_smokeAssist && !_simulationFastForward;

    /// <summary>
    /// Re-checks the gate so any caller can use it directly. The Godot resource path is converted
    /// to an OS path, the folder is created, the log is rotated once it reaches the size limit, and
    /// one UTF-8 line is appended.
    /// </summary>
    private void AppendDiagnosticLog(string eventName)
    {
        if (!ShouldWriteDiagnostics())
        {
            return;
        }

        try
        {
            var path = ProjectSettings.GlobalizePath(DiagnosticsPath);
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            FortDefenseDiagnostics.RotateLogIfNeeded(path, DiagnosticsMaxBytes);
            File.AppendAllText(path, BuildDiagnosticLine(eventName), System.Text.Encoding.UTF8);
        }
        catch (IOException exception)
        {
            // An IO or permission failure switches logging off for good through
            // DisableDiagnostics; other exception types are not caught here.
            DisableDiagnostics(exception);
        }
        catch (System.UnauthorizedAccessException exception)
        {
            DisableDiagnostics(exception);
        }
    }

    /// <summary>
    /// Per-stage timing runs only inside the detailed-frame window opened by a slow frame and only
    /// while playing.
    /// </summary>
    private bool ShouldWriteStageDiagnostics() => ShouldWriteDiagnostics() && _diagnosticsDetailedFramesRemaining > 0 && _phase == GamePhase.Playing;

    /// <summary>
    /// Returns 0 as a "not timing" marker, which EndDiagnosticStage checks before measuring.
    /// </summary>
    private long BeginDiagnosticStage(string stage) => ShouldWriteStageDiagnostics() ? Stopwatch.GetTimestamp() : 0L;

    private void EndDiagnosticStage(string stage, long started)
    {
        if (started <= 0 || !ShouldWriteDiagnostics())
        {
            return;
        }

        // Converts Stopwatch ticks to seconds by dividing by the timer frequency.
        var elapsed = (Stopwatch.GetTimestamp() - started) / (double)Stopwatch.Frequency;
        // Only stages that take at least the threshold are written, which keeps fast frames out of
        // the log.
        if (elapsed >= DiagnosticsStageLogThresholdSeconds)
        {
            AppendDiagnosticLog($"stage_end:{stage} seconds={elapsed:0.000}");
        }
    }

    private void DisableDiagnostics(System.Exception exception)
    {
        // Setting _diagnosticsUnavailable keeps ShouldWriteDiagnostics false even if
        // _diagnosticsEnabled is later turned back on.
        _diagnosticsUnavailable = true;
        _diagnosticsEnabled = false;
        GD.PushWarning("Fort diagnostics logging disabled: " + exception.Message);
    }

    /// <summary>
    /// Builds one tab-separated record that starts with an ISO 8601 round-trip timestamp and the
    /// event name, followed by key=value fields, and ends with a newline.
    /// </summary>
    private string BuildDiagnosticLine(string eventName)
    {
        // The spawn target shown follows this priority: realm shift, then event, then boss count,
        // then rival, then the normal wave target, and "n/a" before wave 1.
        var enemyTarget = _realmShiftFightActive
            ? CurrentRealmShiftEnemyTarget().ToString()
            : _eventFightActive
                ? EventEnemiesForWave(_wave).ToString()
                : _bossFightActive
                    ? $"bosses:{_activeBosses.Count}"
                    : _rivalFightActive
                        ? "rival"
                        : _wave > 0
                            ? CurrentWaveEnemyTarget().ToString()
                            : "n/a";
        // Lists at most six effects with positive timers; if timers exist but none are positive,
        // the field is empty rather than "none".
        var activeEffects = _effectTimers.Count == 0 ? "none" : string.Join(",", _effectTimers.Where(item => item.Value > 0).Select(item => item.Key).Take(6));
        // Uses the source with the largest accumulated damage; on a tie, the one enumerated first
        // wins because the ordering is stable.
        var topDamageSource = _damageBySource.Count == 0 ? "none" : _damageBySource.OrderByDescending(item => item.Value).First().Key;
        // Reads the managed heap size without forcing a collection, so the figure can include
        // garbage.
        var managedMb = System.GC.GetTotalMemory(forceFullCollection: false) / 1024.0 / 1024.0;
        var privateMb = FortDefenseDiagnostics.CurrentPrivateMemoryMb();

        return string.Join(
            '\t',
            System.DateTimeOffset.Now.ToString("O"),
            eventName,
            $"phase={_phase}",
            $"wave={_wave}",
            $"chapter={CurrentChapterDisplayName()}",
            $"clan={_clan.Id}",
            $"fort={_fortHp:0}/{_fortMaxHp:0}",
            $"enemies={_enemies.Count}",
            $"spawned={_spawnedThisWave}/{enemyTarget}",
            $"projectiles={_projectiles.Count}",
            $"trails={_projectileTrails.Count}",
            $"troops={_troops.Count}",
            $"walls={_wallSegments.Count(segment => segment.Hp > 0)}/{_wallSegments.Count}",
            $"vfx={_vfx.Count}",
            $"kills={_kills}",
            $"crits={_criticalHits}/{_waveCriticalHits}",
            $"critChance={CriticalChance() * 100f:0.#}",
            $"damage={_totalDamageDealt:0}",
            $"top={topDamageSource}",
            $"embers={_embers}",
            $"rerolls={_rerolls}",
            $"boss={_bossFightActive}",
            $"rival={_rivalFightActive}",
            $"event={_eventFightActive}:{_currentEventId}",
            $"realm={_realmShiftFightActive}:{_currentRealmShiftId}",
            $"realmHazards={_realmHazards.Count}",
            $"effects={activeEffects}",
            $"managedMB={managedMb:0.0}",
            $"privateMB={privateMb:0.0}",
            $"player={_playerPosition.X:0},{_playerPosition.Y:0}") + System.Environment.NewLine;
    }

    /// <summary>
    /// Per-frame enemy step. Each living, non-objective enemy ticks its statuses, picks a target,
    /// and then is either frozen, moves, fires a ranged attack, or deals melee damage. After that
    /// it is separated from its neighbors, and on aura tick frames it takes the fort's passive
    /// effects.
    /// </summary>
    private void UpdateEnemies(double delta)
    {
        // Culling first means the loop starts from live enemies only.
        CullDefeatedEnemies();
        _enemyAuraTickAccumulator += delta;
        var enemyAuraTickDelta = 0d;
        // Auras tick on a fixed interval instead of every frame; the elapsed time is capped at
        // 0.35 seconds so a long hitch cannot deliver one huge burst of aura
        // damage.
        if (_enemyAuraTickAccumulator >= EnemyAuraTickSeconds)
        {
            // The accumulator is reset to zero instead of being reduced, so any time beyond 0.35
            // is dropped. An accumulator of 0.5 ticks 0.35, and the remaining 0.15 is lost.
            enemyAuraTickDelta = Mathf.Min(0.35, _enemyAuraTickAccumulator);
            _enemyAuraTickAccumulator = 0d;
        }
        // On frames between ticks the aura section is skipped entirely.
        var runEnemyAuras = enemyAuraTickDelta > 0d;
        var passiveDamageMultiplier = PassiveDamageMultiplier();
        PassiveSpellPotencyMultiplier();
        // Radii are squared once per frame so each enemy is compared with DistanceSquaredTo, with
        // no square root. Mist level 2, for example, starts from 480 + 72 = 552 before AreaRadius.
        var blackthornRadiusSquared = RadiusSquared(AreaRadius(470f));
        var mistFieldRadiusSquared = RadiusSquared(AreaRadius(480 + _upgradeLevels["sidhe_mist"] * 36));
        var threefoldFlameRadiusSquared = RadiusSquared(AreaRadius(340 + _majorUpgradeLevels["threefold_flame"] * 45));
        var boarTuskRadiusSquared = RadiusSquared(AreaRadius(360 + _upgradeLevels["boar_tusks"] * 24));
        // These buckets were built at the end of the previous frame, so they do not reflect
        // movement made during this loop.
        var separationBuckets = _enemySeparationBuckets;
        for (var index = 0; index < _enemies.Count; index++)
        {
            var enemy = _enemies[index];
            if (enemy.Hp <= 0)
            {
                continue;
            }

            UpdateEnemyStatuses(enemy, delta);
            // Checked again after statuses tick, so an enemy reduced to zero here does not move or
            // attack.
            if (enemy.Hp <= 0)
            {
                continue;
            }
            // Boss objectives skip movement, attacks, separation and auras in this loop.
            if (enemy.IsBossObjective)
            {
                continue;
            }

            ResolveEnemyTargets(enemy, delta, out var targetTroop, out var wallTarget, out var targetPosition);

            var enemyDamageMultiplier = FortDamageMultiplier(EnemyAttackDamageProfile(enemy)) * EnemyAuraOutgoingDamageMultiplier(enemy);
            // Target priority: a troop, then a wall segment, then the position returned by
            // ResolveEnemyTargets.
            var resolvedTargetPosition = targetTroop?.Position ?? wallTarget?.Position ?? targetPosition;
            // The reach radius is the troop's body radius, the wall's radius, FortHitRadius when
            // the target is exactly the fort, or 40 otherwise.
            var targetRadius = targetTroop != null
                ? TroopBodyRadius(targetTroop.Kind)
                : wallTarget?.Radius ?? (resolvedTargetPosition == FortPosition ? FortHitRadius : 40f);
            var toTarget = resolvedTargetPosition - enemy.Position;
            var distanceToTarget = toTarget.Length();
            // Gap from the enemy's center to the target's edge, floored at zero when the enemy is
            // already inside.
            var distanceToTargetBody = System.Math.Max(0f, distanceToTarget - targetRadius);
            // A frozen enemy neither moves nor attacks; only its slow indicator is refreshed.
            if (enemy.FreezeSeconds > 0)
            {
                ApplySlowIndicator(enemy, 0.25);
            }
            else if (distanceToTargetBody > enemy.AttackRange)
            {
                // A zero distance would divide by zero, so Vector2.Left is used as the direction
                // instead.
                var direction = distanceToTarget <= 0f ? Vector2.Left : toTarget / distanceToTarget;
                var speedDistance = enemy.Speed * EnemySpeedMultiplier(enemy) * WaveSpeedMultiplier(enemy) * EnemyAuraMovementMultiplier(enemy) * (float)delta;
                // Movement is capped at the remaining gap so the enemy stops exactly at attack
                // range. With a gap of 30 and a range of 20, it moves at most 10 even if its speed
                // allows 15.
                var gapAfterMove = System.Math.Max(0f, distanceToTargetBody - enemy.AttackRange);
                enemy.Position += direction * Mathf.Min(speedDistance, gapAfterMove);
            }
            else if (TryHandleSpecialEnemyRangedAttack(enemy, targetTroop, wallTarget, resolvedTargetPosition, enemyDamageMultiplier))
            {
            }
            else if (targetTroop != null)
            {
                // Melee is continuous damage per second scaled by the frame time, with no per-hit
                // cooldown.
                targetTroop.Hp -= enemy.DamagePerSecond * enemyDamageMultiplier * (float)delta;
            }
            else if (wallTarget != null)
            {
                DamageWallSegment(wallTarget, enemy, enemy.DamagePerSecond * enemyDamageMultiplier * (float)delta);
            }
            else
            {
                // Ward reduction is capped at 44%. Ward 3 with oathbond 2 gives 0.24 + 0.09 =
                // 0.33, so the fort takes 0.67 of the damage.
                var wardMultiplier = 1f - Mathf.Min(0.44f, _upgradeLevels["ward"] * 0.08f + _championUpgradeLevels["oathbond"] * 0.045f);
                if (_smokeAssist)
                {
                    wardMultiplier = 0f;
                }
                if (HasMistStatus(enemy))
                {
                    // Mist level 2 multiplies by 0.92 - 0.05 = 0.87, and this factor never drops
                    // below 0.7.
                    wardMultiplier *= System.Math.Max(0.7f, 0.92f - _upgradeLevels["sidhe_mist"] * 0.025f);
                }
                if (enemy.FractureSeconds > 0d)
                {
                    wardMultiplier *= System.Math.Max(0.68f, 0.92f - _majorUpgradeLevels["stonebreaker_geis"] * 0.035f);
                }
                _fortHp -= enemy.DamagePerSecond * enemyDamageMultiplier * wardMultiplier * (float)delta;
            }

            // Separation is applied only to enemies that moved this frame or could have, meaning
            // unfrozen and still alive.
            if (enemy.FreezeSeconds <= 0 && enemy.Hp > 0)
            {
                ApplyEnemySeparation(enemy, separationBuckets, delta);
            }

            if (!runEnemyAuras)
            {
                continue;
            }

            // Every aura range is measured from the fort, not from the player or troops.
            var distanceSquaredToFort = enemy.Position.DistanceSquaredTo(FortPosition);
            if (_upgradeLevels["blackthorn_stakes"] > 0 && distanceSquaredToFort <= blackthornRadiusSquared)
            {
                // Damage is given per second and scaled by the tick length, so blackthorn level 2
                // deals 13 per second times the passive multiplier.
                DealDamage(enemy, (5 + _upgradeLevels["blackthorn_stakes"] * 4) * passiveDamageMultiplier * (float)enemyAuraTickDelta, FortDefenseDamageSources.BlackthornStakes);
                ApplyBleed(enemy, (4 + _upgradeLevels["blackthorn_stakes"] * 3) * (float)enemyAuraTickDelta, 2.2, "Bleed");
            }

            // Winter tide chill has no distance check, so once its prerequisites are owned it
            // reaches every enemy.
            if (_upgradeLevels["winter_tide"] > 0 && (_upgradeLevels["tide_moat"] > 0 || _majorUpgradeLevels["tide_gate"] > 0))
            {
                ApplyChill(enemy, 0.32 + _upgradeLevels["winter_tide"] * 0.08);
            }

            if (_upgradeLevels["sidhe_mist"] > 0 && distanceSquaredToFort <= mistFieldRadiusSquared)
            {
                ApplyMist(enemy, 0.42 + _upgradeLevels["sidhe_mist"] * 0.1);
            }

            if (_majorUpgradeLevels["threefold_flame"] > 0 && distanceSquaredToFort <= threefoldFlameRadiusSquared)
            {
                ApplyBurn(enemy, 4 + _majorUpgradeLevels["threefold_flame"] * 3, 1.6 + _majorUpgradeLevels["threefold_flame"] * 0.25);
            }

            if (_upgradeLevels["boar_tusks"] > 0 && distanceSquaredToFort <= boarTuskRadiusSquared)
            {
                DealDamage(enemy, (7 + _upgradeLevels["boar_tusks"] * 5) * passiveDamageMultiplier * (float)enemyAuraTickDelta, FortDefenseDamageSources.BoarTuskBulwark);
            }
        }

        // The second cull removes enemies killed by melee reflection or auras, and the bucket
        // rebuild then records final positions for the next frame.
        CullDefeatedEnemies();
        BuildEnemySeparationBuckets();
    }

    /// <summary>
    /// Returns false only for enemies without a ranged kind. Ranged enemies on cooldown return
    /// true, so they hold position instead of switching to melee.
    /// </summary>
    private bool TryHandleSpecialEnemyRangedAttack(
        EnemyState enemy,
        TroopState troopTarget,
        WallSegmentState wallTarget,
        Vector2 targetPosition,
        float enemyDamageMultiplier)
    {
        if (!TryGetSpecialEnemyRangedAttackKind(enemy, out var kind))
        {
            return false;
        }

        if (enemy.SpecialAttackCooldown > 0)
        {
            return true;
        }

        // While not exposed, a name lantern also buffs nearby allies each time it fires.
        if (kind == EnemyRangedAttackKind.NameLantern && enemy.ExposedSeconds <= 0d)
        {
            ApplyNameLanternSupportPulse(enemy);
        }

        var cadence = EnemyRangedAttackCadence(kind);
        // Damage per shot is damage per second times the cooldown, so the rate roughly matches
        // melee. Oathbow with 10 DPS and a multiplier of 1 deals 10 * 2.25 * 0.92 = 20.7 per shot.
        var damage = enemy.DamagePerSecond
            * enemyDamageMultiplier
            * (float)cadence
            * EnemyRangedAttackDamageScale(kind, enemy);
        QueueEnemyRangedAttack(
            enemy,
            kind,
            troopTarget,
            wallTarget,
            targetPosition,
            damage,
            EnemyAttackDamageType(enemy),
            EnemyRangedAttackWindup(kind),
            EnemyRangedAttackRadius(kind));
        // Jitter in the range [0.88, 1.12) times the cadence staggers shooters; for Oathbow that
        // is about 1.98 to 2.52 seconds.
        enemy.SpecialAttackCooldown = cadence * (0.88 + _random.NextSingle() * 0.24);
        return true;
    }

    private static bool TryGetSpecialEnemyRangedAttackKind(EnemyState enemy, out EnemyRangedAttackKind kind)
    {
        // Chapter enemies flagged as ranged all map to Oathbow before the ID lookup.
        if (ChapterEnemyUsesRangedAttack(enemy))
        {
            kind = EnemyRangedAttackKind.Oathbow;
            return true;
        }

        switch (enemy.Id)
        {
            case "enemy.dead_eye_oathbow":
                kind = EnemyRangedAttackKind.Oathbow;
                return true;
            case "realm_sidhe_mound_name_lantern":
                kind = EnemyRangedAttackKind.NameLantern;
                return true;
            case "realm_fomorian_shore_tar_crowned_hurler":
                kind = EnemyRangedAttackKind.TarHurler;
                return true;
            default:
                // The default still assigns kind because it is an out parameter, but returning
                // false tells the caller to ignore it.
                kind = EnemyRangedAttackKind.Oathbow;
                return false;
        }
    }

    /// <summary>
    /// Seconds between shots for each kind, which also scales shot damage.
    /// </summary>
    private static double EnemyRangedAttackCadence(EnemyRangedAttackKind kind)
    {
        return kind switch
        {
            EnemyRangedAttackKind.NameLantern => 2.6,
            EnemyRangedAttackKind.TarHurler => 3.1,
            _ => 2.25
        };
    }

    /// <summary>
    /// Delay between queuing a shot and its impact, which is also how long the telegraph stays
    /// visible.
    /// </summary>
    private static double EnemyRangedAttackWindup(EnemyRangedAttackKind kind)
    {
        return kind switch
        {
            EnemyRangedAttackKind.NameLantern => 0.82,
            EnemyRangedAttackKind.TarHurler => 1.05,
            _ => 0.72
        };
    }

    /// <summary>
    /// Splash radius stored on the attack; only the tar hurler uses it to hit extra troops.
    /// </summary>
    private static float EnemyRangedAttackRadius(EnemyRangedAttackKind kind)
    {
        return kind switch
        {
            EnemyRangedAttackKind.NameLantern => 118f,
            EnemyRangedAttackKind.TarHurler => 108f,
            _ => 36f
        };
    }

    /// <summary>
    /// A name lantern that is exposed hits weaker, at 0.62 instead of 0.82.
    /// </summary>
    private static float EnemyRangedAttackDamageScale(EnemyRangedAttackKind kind, EnemyState enemy)
    {
        return kind switch
        {
            EnemyRangedAttackKind.NameLantern => enemy.ExposedSeconds > 0d ? 0.62f : 0.82f,
            EnemyRangedAttackKind.TarHurler => 1.08f,
            _ => 0.92f
        };
    }

    private void QueueEnemyRangedAttack(
        EnemyState enemy,
        EnemyRangedAttackKind kind,
        TroopState troopTarget,
        WallSegmentState wallTarget,
        Vector2 targetPosition,
        float damage,
        FortDamageType damageType,
        double windup,
        float radius)
    {
        // The last flag is true when no troop or wall was targeted. Target positions are copied
        // here, so a shot lands where its target stood when it was queued.
        var attack = new EnemyRangedAttackState(
            enemy,
            kind,
            enemy.Position,
            targetPosition,
            damage,
            damageType,
            windup,
            radius,
            troopTarget,
            wallTarget,
            troopTarget == null && wallTarget == null);
        // Fast-forward resolves the shot at once with no telegraph, sound or queue entry.
        if (_simulationFastForward)
        {
            ApplyEnemyRangedAttack(attack);
            return;
        }

        // Past 160 pending shots the oldest is discarded without being applied.
        if (_enemyRangedAttacks.Count >= 160)
        {
            _enemyRangedAttacks.RemoveAt(0);
        }

        _enemyRangedAttacks.Add(attack);
        AddVfx(EnemyRangedTelegraphSprite(kind), targetPosition, EnemyRangedTelegraphRadius(kind), windup);
        PlaySfx(EnemyRangedTelegraphSfx(kind), 0.96f + _random.NextSingle() * 0.08f, 0.12);
    }

    /// <summary>
    /// Counts down every pending shot, cancels shots whose shooter has died, and applies those
    /// whose windup has ended. Stepping the index back after each removal keeps the next element
    /// from being skipped.
    /// </summary>
    private void UpdateEnemyRangedAttacks(double delta)
    {
        for (var index = 0; index < _enemyRangedAttacks.Count; index++)
        {
            var attack = _enemyRangedAttacks[index];
            attack.Remaining -= delta;
            if (attack.Source.Hp <= 0)
            {
                _enemyRangedAttacks.RemoveAt(index);
                index--;
                continue;
            }

            if (attack.Remaining > 0d)
            {
                continue;
            }

            ApplyEnemyRangedAttack(attack);
            _enemyRangedAttacks.RemoveAt(index);
            index--;
        }
    }

    private void ApplyEnemyRangedAttack(EnemyRangedAttackState attack)
    {
        // Repeats the check so shots applied directly from fast-forward also respect a dead
        // shooter.
        if (attack.Source.Hp <= 0)
        {
            return;
        }

        var enemy = attack.Source;
        switch (attack.Kind)
        {
            case EnemyRangedAttackKind.NameLantern:
                ApplyEnemyRangedDamage(attack, 0.78f);
                // The lantern's impact visual plays at the shooter's current position, not at the
                // target.
                AddVfx("vfx.enemy_name_lantern_pulse", enemy.Position, 178f, 0.55);
                PlaySfx("enemy.name_lantern_pulse", 0.96f + _random.NextSingle() * 0.08f, 0.18);
                break;
            case EnemyRangedAttackKind.TarHurler:
                ApplyEnemyRangedDamage(attack, 1f);
                // The splash hits up to 8 living troops whose bodies overlap the radius, for 34%
                // of the shot's damage each. The primary troop can take both the direct hit and
                // the splash.
                foreach (var troop in _troops
                    .Where(troop => troop.Hp > 0 && troop.Position.DistanceTo(attack.TargetPosition) <= attack.Radius + TroopBodyRadius(troop.Kind))
                    .Take(8))
                {
                    troop.Hp -= attack.Damage * 0.34f;
                }
                AddVfx("vfx.enemy_tar_hurler_impact", attack.TargetPosition, attack.Radius + 58.0f, 0.48);
                PlaySfx("enemy.tar_hurler_impact", 0.96f + _random.NextSingle() * 0.08f, 0.12);
                break;
            default:
                ApplyEnemyRangedDamage(attack, 1f);
                AddVfx("vfx.enemy_oathbow_mark", attack.TargetPosition, 74f, 0.32);
                PlaySfx("enemy.oathbow_shot", 0.96f + _random.NextSingle() * 0.08f, 0.08);
                break;
        }
    }

    /// <summary>
    /// Damage falls through its targets in order. A dead troop target passes the hit to the wall
    /// target, and without either the hit goes to the fort through the ward reduction.
    /// </summary>
    private void ApplyEnemyRangedDamage(EnemyRangedAttackState attack, float damageScale)
    {
        var enemy = attack.Source;
        var remainingDamage = attack.Damage * damageScale;
        if (attack.TroopTarget != null && attack.TroopTarget.Hp > 0)
        {
            attack.TroopTarget.Hp -= remainingDamage;
            return;
        }
        if (attack.WallTarget != null && attack.WallTarget.Hp > 0)
        {
            DamageWallSegment(attack.WallTarget, enemy, remainingDamage);
            return;
        }

        _fortHp -= remainingDamage * EnemyFortWardReduction(enemy);
    }

    /// <summary>
    /// Uses the same ward formula as melee hits on the fort. Smoke assist zeroes it, and mist and
    /// fracture each multiply it down to floors of 0.7 and 0.68.
    /// </summary>
    private float EnemyFortWardReduction(EnemyState enemy)
    {
        var wardMultiplier = 1f - Mathf.Min(0.44f, _upgradeLevels["ward"] * 0.08f + _championUpgradeLevels["oathbond"] * 0.045f);
        if (_smokeAssist)
        {
            wardMultiplier = 0f;
        }
        if (HasMistStatus(enemy))
        {
            wardMultiplier *= System.Math.Max(0.7f, 0.92f - _upgradeLevels["sidhe_mist"] * 0.025f);
        }
        if (enemy.FractureSeconds > 0d)
        {
            wardMultiplier *= System.Math.Max(0.68f, 0.92f - _majorUpgradeLevels["stonebreaker_geis"] * 0.035f);
        }
        return wardMultiplier;
    }

    /// <summary>
    /// Buffs up to 14 of the nearest other living enemies within AreaRadius(280). Each gets at
    /// least 2.4 seconds of haste, 0.055 more knockback resistance up to its cap, and a 1.6-second
    /// indicator.
    /// </summary>
    private void ApplyNameLanternSupportPulse(EnemyState source)
    {
        AddVfx("vfx.enemy_name_lantern_pulse", source.Position, 220f, 0.6);
        PlaySfx("enemy.name_lantern_pulse", 0.96f + _random.NextSingle() * 0.08f, 0.22);
        foreach (var ally in _enemies
            .Where(enemy => enemy != source && enemy.Hp > 0 && enemy.Position.DistanceTo(source.Position) <= AreaRadius(280))
            .OrderBy(enemy => enemy.Position.DistanceTo(source.Position))
            .Take(14))
        {
            ally.SupportHasteSeconds = System.Math.Max(ally.SupportHasteSeconds, 2.4);
            ally.KnockbackResistance = Mathf.Min(KnockbackResistanceCap(ally), ally.KnockbackResistance + 0.055f);
            ally.KnockbackIndicatorSeconds = System.Math.Max(ally.KnockbackIndicatorSeconds, 1.6);
        }
    }

    private static string EnemyRangedTelegraphSprite(EnemyRangedAttackKind kind)
    {
        return kind switch
        {
            EnemyRangedAttackKind.NameLantern => "vfx.enemy_name_lantern_pulse",
            EnemyRangedAttackKind.TarHurler => "vfx.enemy_tar_hurler_impact",
            _ => "vfx.enemy_oathbow_mark"
        };
    }

    /// <summary>
    /// Telegraph size is separate from the damage radius; the tar hurler shows 148 but only
    /// splashes within 108.
    /// </summary>
    private static float EnemyRangedTelegraphRadius(EnemyRangedAttackKind kind)
    {
        return kind switch
        {
            EnemyRangedAttackKind.NameLantern => 118f,
            EnemyRangedAttackKind.TarHurler => 148f,
            _ => 96f
        };
    }

    /// <summary>
    /// Every kind except name lantern shares a single mark sound.
    /// </summary>
    private static string EnemyRangedTelegraphSfx(EnemyRangedAttackKind kind)
    {
        return kind == EnemyRangedAttackKind.NameLantern ? "enemy.name_lantern_pulse" : "enemy.ranged_mark";
    }

    /// <summary>
    /// Rebuilds the spatial grid used for separation. Lists are cleared and reused rather than
    /// recreated, so cells that are now empty stay in the dictionary.
    /// </summary>
    private Dictionary<(int, int), List<EnemyState>> BuildEnemySeparationBuckets()
    {
        foreach (var bucket in _enemySeparationBuckets.Values)
        {
            bucket.Clear();
        }

        foreach (var enemy in _enemies)
        {
            if (enemy.Hp <= 0)
            {
                continue;
            }

            // Floor before the int cast keeps negative coordinates in the correct cell. With a
            // cell size of 64, x = -10 gives cell -1, whereas truncation would give 0.
            var cell = (
                (int)Mathf.Floor(enemy.Position.X / EnemySpatialCellSize),
                (int)Mathf.Floor(enemy.Position.Y / EnemySpatialCellSize));
            if (!_enemySeparationBuckets.TryGetValue(cell, out var bucket))
            {
                bucket = new List<EnemyState>();
                _enemySeparationBuckets[cell] = bucket;
            }

            bucket.Add(enemy);
        }

        return _enemySeparationBuckets;
    }
}
