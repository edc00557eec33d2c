using System;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// A targetable boss objective: the enemy that stands for it in _enemies, the boss that raised
    /// it and, for a Cursed Root, the wall segment it drains (null when it drains the fort). It
    /// fades after BossObjectiveLifetimeSeconds unless destroyed first.
    /// </summary>
    private sealed class BossObjectiveRuntimeState
    {
        public BossObjectiveRuntimeState(BossObjectiveKind kind, EnemyState boss, EnemyState objective, int phase, WallSegmentState wall)
        {
            Kind = kind;
            Boss = boss;
            Objective = objective;
            Phase = phase;
            Wall = wall;
            Remaining = BossObjectiveLifetimeSeconds;
        }

        public BossObjectiveKind Kind { get; }
        public EnemyState Boss { get; }
        public EnemyState Objective { get; }
        public int Phase { get; }
        public WallSegmentState Wall { get; }
        public double Remaining { get; set; }
    }

    /// <summary>
    /// A telegraphed boss hazard. Lanes run from Start to End and are Width wide; Lament and
    /// WallStrike are circles of radius Width around End. It resolves once, when Remaining runs out,
    /// unless its boss falls first.
    /// </summary>
    private sealed class BossHazardState
    {
        public BossHazardState(BossHazardKind kind, EnemyState boss, Vector2 start, Vector2 end, float width, double duration, int phase)
        {
            Kind = kind;
            Boss = boss;
            Start = start;
            End = end;
            Width = width;
            Duration = duration;
            Remaining = duration;
            Phase = phase;
        }

        public BossHazardKind Kind { get; }
        public EnemyState Boss { get; }
        public Vector2 Start { get; }
        public Vector2 End { get; }
        public float Width { get; }
        public double Duration { get; }
        public double Remaining { get; set; }
        public int Phase { get; }
        public WallSegmentState WallTarget { get; set; }
        public bool IsCircle => Kind is BossHazardKind.Lament or BossHazardKind.WallStrike;
    }

    private static Vector2 ClosestPointOnBossLane(Vector2 point, Vector2 start, Vector2 end)
    {
        var lane = end - start;
        var lengthSquared = lane.LengthSquared();
        if (lengthSquared <= 0.0001f)
        {
            return start;
        }

        return start + lane * Mathf.Clamp((point - start).Dot(lane) / lengthSquared, 0f, 1f);
    }

    private static bool BossHazardContains(BossHazardState hazard, Vector2 point, float margin)
    {
        return hazard.IsCircle
            ? point.DistanceTo(hazard.End) <= hazard.Width + margin
            : point.DistanceTo(ClosestPointOnBossLane(point, hazard.Start, hazard.End)) <= hazard.Width * 0.5f + margin;
    }

    /// <summary>
    /// Adds a targetable objective for the boss, unless MaxBossObjectives are already standing.
    /// Its health is a share of the boss's, growing with the phase.
    /// </summary>
    private BossObjectiveRuntimeState TryCreateBossObjective(BossObjectiveKind kind, EnemyState boss, Vector2 position, int phase, WallSegmentState wall = null)
    {
        if (kind == BossObjectiveKind.None || _bossObjectives.Count >= MaxBossObjectives)
        {
            return null;
        }

        var (id, name, color) = kind switch
        {
            BossObjectiveKind.RootHeart => ("enemy.boss_objective.root_heart", "Root Heart", new Color(0.42f, 0.78f, 0.30f, 1f)),
            BossObjectiveKind.SpectralHead => ("enemy.boss_objective.spectral_head", "Spectral Head", new Color(0.80f, 0.92f, 1f, 1f)),
            BossObjectiveKind.LamentEcho => ("enemy.boss_objective.lament_echo", "Lament Echo", new Color(0.70f, 0.88f, 1f, 1f)),
            BossObjectiveKind.CursedRoot => ("enemy.boss_objective.cursed_root", "Draining Root", new Color(0.46f, 0.30f, 0.16f, 1f)),
            BossObjectiveKind.FoamAnchor => ("enemy.boss_objective.foam_anchor", "Foam Fetter", new Color(0.62f, 0.90f, 0.96f, 1f)),
            _ => ("enemy.boss_objective.name_fragment", "Name Fragment", new Color(0.52f, 0.56f, 0.96f, 1f)),
        };
        var hp = Math.Max(60f, boss.MaxHp * (0.025f + phase * 0.008f));
        var objective = new EnemyState(id, name, position, hp, 0f, 0f, 0f, 34f, color, false, false, kind)
        {
            KnockbackResistance = 1f
        };
        _enemies.Add(objective);
        var state = new BossObjectiveRuntimeState(kind, boss, objective, phase, wall);
        _bossObjectives.Add(state);
        AddVfx(id, position, 110f, 0.45);
        return state;
    }

    private bool TryAddBossHazard(BossHazardState hazard)
    {
        if (_bossHazards.Count >= MaxBossHazards)
        {
            return false;
        }

        _bossHazards.Add(hazard);
        return true;
    }

    /// <summary>
    /// Ages every objective. A destroyed one takes its effect away at once, a faded one (or one
    /// whose boss fell) leaves the field without counting as a kill, and the living ones act on
    /// each BossObjectiveTickSeconds tick.
    /// </summary>
    private void UpdateBossObjectives(double delta)
    {
        _bossObjectiveTickTimer -= delta;
        var tick = _bossObjectiveTickTimer <= 0;
        if (tick)
        {
            _bossObjectiveTickTimer = BossObjectiveTickSeconds;
        }

        for (var index = _bossObjectives.Count - 1; index >= 0; index--)
        {
            var state = _bossObjectives[index];
            state.Remaining -= delta;
            if (state.Objective.Hp <= 0f)
            {
                _bossObjectives.RemoveAt(index);
                OnBossObjectiveDestroyed(state);
                continue;
            }

            if (state.Remaining <= 0 || state.Boss.Hp <= 0f)
            {
                RemoveBossObjective(index);
                continue;
            }

            if (tick)
            {
                TickBossObjective(state);
            }
        }

        // The leading damage type stays suppressed only while a Name Fragment survives.
        if (_nameEaterSuppressedDamageType != FortDamageType.Auto && CountBossObjectives(null, BossObjectiveKind.NameFragment) == 0)
        {
            _nameEaterSuppressedDamageType = FortDamageType.Auto;
        }
    }

    private void RemoveBossObjective(int index)
    {
        var state = _bossObjectives[index];
        _bossObjectives.RemoveAt(index);
        _enemies.Remove(state.Objective);
    }

    /// <summary>
    /// Counts the living objectives of a kind, for one boss or, with a null boss, for all.
    /// </summary>
    private int CountBossObjectives(EnemyState boss, BossObjectiveKind kind)
    {
        var count = 0;
        foreach (var state in _bossObjectives)
        {
            if (state.Kind == kind && state.Objective.Hp > 0f && (boss is null || ReferenceEquals(state.Boss, boss)))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Removes the boss's surviving objectives of a kind and returns how many there were; the
    /// hazard they strengthened spends them.
    /// </summary>
    private int ConsumeBossObjectives(EnemyState boss, BossObjectiveKind kind)
    {
        var consumed = 0;
        for (var index = _bossObjectives.Count - 1; index >= 0; index--)
        {
            var state = _bossObjectives[index];
            if (state.Kind != kind || !ReferenceEquals(state.Boss, boss) || state.Objective.Hp <= 0f)
            {
                continue;
            }

            RemoveBossObjective(index);
            consumed++;
        }

        return consumed;
    }

    private void TickBossObjective(BossObjectiveRuntimeState state)
    {
        var boss = state.Boss;
        switch (state.Kind)
        {
            case BossObjectiveKind.RootHeart:
                // Root Hearts restore the Bog Titan and hasten the enemies around them.
                boss.Hp = Math.Min(boss.MaxHp, boss.Hp + boss.MaxHp * (0.002f + state.Phase * 0.001f));
                foreach (var enemy in _enemies)
                {
                    if (enemy.Hp > 0f && !enemy.IsBoss && !enemy.IsBossObjective && enemy.Position.DistanceTo(state.Objective.Position) <= 260f)
                    {
                        enemy.SupportHasteSeconds = Math.Max(enemy.SupportHasteSeconds, BossObjectiveTickSeconds + 0.4);
                    }
                }
                break;
            case BossObjectiveKind.CursedRoot:
            {
                // Draining Roots feed the Cursed Oak King from the wall they grip, or from the fort.
                float drained;
                if (state.Wall is { } wall)
                {
                    if (wall.Hp <= 0f)
                    {
                        break;
                    }

                    drained = Math.Min(wall.Hp, wall.MaxHp * (0.01f + state.Phase * 0.004f));
                    DamageWallSegment(wall, state.Objective, drained);
                }
                else
                {
                    drained = _fortMaxHp * (0.004f + state.Phase * 0.0015f) * EnemyFortWardReduction(boss);
                    _fortHp -= drained;
                }

                boss.Hp = Math.Min(boss.MaxHp, boss.Hp + drained * 1.5f);
                break;
            }
        }
    }

    /// <summary>
    /// Destroying the Spectral Head cancels the Dullahan's charge and staggers him; the Name
    /// Fragment lifts its suppression in UpdateBossObjectives.
    /// </summary>
    private void OnBossObjectiveDestroyed(BossObjectiveRuntimeState state)
    {
        AddVfx("vfx.oath_echo", state.Objective.Position, 130f, 0.35);
        if (state.Kind == BossObjectiveKind.SpectralHead)
        {
            _bossHazards.RemoveAll(hazard => hazard.Kind == BossHazardKind.HeadlessCharge && ReferenceEquals(hazard.Boss, state.Boss));
            state.Boss.FreezeSeconds = Math.Max(state.Boss.FreezeSeconds, 1.2);
            AppendDiagnosticLog("boss_mechanic:spectral_head_destroyed");
        }
        else if (state.Kind == BossObjectiveKind.NameFragment)
        {
            PlaySfx("boss.name_fragment", 1.18f, 0.3);
        }
    }

    /// <summary>
    /// Counts every hazard down and resolves the ones that run out. A hazard whose boss fell is
    /// dropped unresolved.
    /// </summary>
    private void UpdateBossHazards(double delta)
    {
        for (var index = _bossHazards.Count - 1; index >= 0; index--)
        {
            var hazard = _bossHazards[index];
            hazard.Remaining -= delta;
            if (hazard.Boss.Hp <= 0f)
            {
                _bossHazards.RemoveAt(index);
                continue;
            }

            if (hazard.Remaining > 0)
            {
                continue;
            }

            _bossHazards.RemoveAt(index);
            ResolveBossHazard(hazard);
        }
    }

    private void ResolveBossHazard(BossHazardState hazard)
    {
        var boss = hazard.Boss;
        var phase = hazard.Phase;
        var middle = (hazard.Start + hazard.End) * 0.5f;
        var laneSize = Math.Max(260f, hazard.Start.DistanceTo(hazard.End) * 0.55f);
        switch (hazard.Kind)
        {
            case BossHazardKind.RootLane:
            {
                // Roots erupt along the lane; a champion caught in it is held and cannot attack.
                var damage = boss.DamagePerSecond * (1.1f + phase * 0.3f);
                StrikeTroopsInBossHazard(hazard, damage);
                StrikeWallsInBossHazard(hazard, damage);
                if (BossHazardContains(hazard, _playerPosition, 0f))
                {
                    _shotTimer = Math.Max(_shotTimer, 0.5 + phase * 0.15);
                    _manualAttackCooldown = Math.Max(_manualAttackCooldown, 0.5 + phase * 0.15);
                }
                AddVfx("vfx.boss.bog_root_lane", middle, laneSize, 0.45);
                break;
            }
            case BossHazardKind.HeadlessCharge:
            {
                // The Dullahan rides the lane, breaking through troops and walls; with no wall in
                // the way the charge lands on the fort.
                var damage = boss.DamagePerSecond * (2f + phase * 0.5f);
                StrikeTroopsInBossHazard(hazard, damage);
                if (StrikeWallsInBossHazard(hazard, damage * 1.5f) == 0 && hazard.End.DistanceTo(FortPosition) <= FortHitRadius + boss.Radius + BossHazardSafetyMargin)
                {
                    _fortHp -= damage * FortDamageMultiplier(FortDamageType.Melee) * EnemyFortWardReduction(boss);
                }
                boss.Position = ClampToCurrentArena(hazard.End, 170f, 165f, 145f);
                AddVfx("vfx.boss.dullahan_charge_lane", middle, laneSize, 0.5);
                PlaySfx("boss.dullahan_charge", 1.1f, 0.3);
                break;
            }
            case BossHazardKind.Lament:
            {
                // The keening reaches the whole fort, stronger for every surviving echo; a champion
                // standing in the quiet circle shelters most of it.
                var echoes = ConsumeBossObjectives(boss, BossObjectiveKind.LamentEcho);
                var damage = boss.DamagePerSecond * (1.4f + phase * 0.4f) * (1f + echoes * 0.35f);
                var sheltered = BossHazardContains(hazard, _playerPosition, 0f);
                _fortHp -= damage * (sheltered ? 0.35f : 1f) * FortDamageMultiplier(FortDamageType.Spirit) * EnemyFortWardReduction(boss);
                foreach (var troop in _troops)
                {
                    if (troop.Hp > 0f && !BossHazardContains(hazard, troop.Position, 0f))
                    {
                        troop.Hp -= damage * 0.4f;
                    }
                }
                AddVfx("vfx.boss.banshee_quiet_circle", hazard.End, hazard.Width * 2f, 0.6);
                PlaySfx("boss.banshee_lament", 0.9f, 0.3);
                break;
            }
            case BossHazardKind.Undertow:
            {
                // The undertow drags what stands in the lane toward the Kelpie Lord and floods the
                // fort; every surviving fetter strengthens both.
                var fetters = ConsumeBossObjectives(boss, BossObjectiveKind.FoamAnchor);
                var pull = 70f + phase * 15f + fetters * 45f;
                foreach (var troop in _troops)
                {
                    if (troop.Hp > 0f && BossHazardContains(hazard, troop.Position, TroopBodyRadius(troop.Kind)))
                    {
                        troop.Position = ClampToCurrentArena(PullToward(troop.Position, hazard.Start, pull), 135f, 140f, 125f);
                    }
                }
                if (BossHazardContains(hazard, _playerPosition, 0f))
                {
                    _playerPosition = ClampToCurrentArena(PullToward(_playerPosition, hazard.Start, pull), 140f, 150f, 130f);
                }
                _fortHp -= boss.DamagePerSecond * (0.9f + phase * 0.25f + fetters * 0.45f) * FortDamageMultiplier(FortDamageType.Frost) * EnemyFortWardReduction(boss);
                AddVfx("vfx.boss.kelpie_undertow", middle, laneSize, 0.55);
                break;
            }
            case BossHazardKind.WallStrike:
            {
                var damage = boss.DamagePerSecond * (2.5f + phase * 0.6f);
                if (hazard.WallTarget is { } wall && wall.Hp > 0f)
                {
                    DamageWallSegment(wall, boss, damage + wall.MaxHp * (0.1f + phase * 0.04f));
                }
                StrikeTroopsInBossHazard(hazard, damage * 0.5f);
                AddVfx("vfx.wall_break_pulse", hazard.End, hazard.Width * 2f, 0.45);
                PlaySfx("wall.hit", 0.85f, 0.1);
                break;
            }
        }
    }

    private static Vector2 PullToward(Vector2 position, Vector2 anchor, float distance)
    {
        var toAnchor = anchor - position;
        var length = toAnchor.Length();
        return length <= 0.01f ? position : position + toAnchor / length * Math.Min(length, distance);
    }

    private void StrikeTroopsInBossHazard(BossHazardState hazard, float damage)
    {
        foreach (var troop in _troops)
        {
            if (troop.Hp > 0f && BossHazardContains(hazard, troop.Position, TroopBodyRadius(troop.Kind)))
            {
                troop.Hp -= damage;
            }
        }
    }

    private int StrikeWallsInBossHazard(BossHazardState hazard, float damage)
    {
        var struck = 0;
        foreach (var wall in _wallSegments)
        {
            if (wall.Hp > 0f && BossHazardContains(hazard, wall.Position, wall.Radius))
            {
                DamageWallSegment(wall, hazard.Boss, damage);
                struck++;
            }
        }

        return struck;
    }

    private WallSegmentState NearestStandingWall(Vector2 position)
    {
        WallSegmentState nearest = null;
        var best = float.MaxValue;
        foreach (var wall in _wallSegments)
        {
            var distance = wall.Position.DistanceSquaredTo(position);
            if (wall.Hp > 0f && distance < best)
            {
                nearest = wall;
                best = distance;
            }
        }

        return nearest;
    }

    private static Vector2 DirectionOrRight(Vector2 vector) => vector.LengthSquared() > 0.01f ? vector.Normalized() : Vector2.Right;

    /// <summary>
    /// Every fourth cast: the boss marks the standing wall segment nearest to it and strikes it
    /// when the telegraph ends. False when no wall stands or the hazard cap is full, so the
    /// signature mechanic is cast instead.
    /// </summary>
    private bool TryTelegraphBossWallStrike(EnemyState boss, int chapter, int phase)
    {
        var target = NearestStandingWall(boss.Position);
        if (target is null)
        {
            return false;
        }

        var duration = Math.Max(1.2, 2.2 - chapter * 0.08 - (phase - 1) * 0.15);
        var hazard = new BossHazardState(BossHazardKind.WallStrike, boss, boss.Position, target.Position, target.Radius + 46f + phase * 8f, duration, phase)
        {
            WallTarget = target
        };
        if (!TryAddBossHazard(hazard))
        {
            return false;
        }

        AddVfx("vfx.boss_siege_marker", target.Position, hazard.Width * 2f, duration);
        PlaySfx("boss.siege_telegraph", 1f, 0.45);
        AppendDiagnosticLog("boss_mechanic:wall_strike");
        return true;
    }

    /// <summary>
    /// The Crowned Dullahan raises a Spectral Head beside him and marks a charge lane to the wall
    /// segment nearest him, or to the fort's edge when no wall stands.
    /// </summary>
    private void CastDullahanMechanic(EnemyState boss, int chapter, int phase)
    {
        var toFort = DirectionOrRight(FortPosition - boss.Position);
        var headPosition = ClampToCurrentArena(boss.Position + toFort.Rotated(Mathf.Pi / 2f) * 150f - toFort * 60f, 170, 165, 145);
        TryCreateBossObjective(BossObjectiveKind.SpectralHead, boss, headPosition, phase);
        var end = NearestStandingWall(boss.Position)?.Position ?? FortPosition - toFort * (FortHitRadius + boss.Radius);
        var duration = Math.Max(1.6, 2.8 - chapter * 0.1 - (phase - 1) * 0.15);
        TryAddBossHazard(new BossHazardState(BossHazardKind.HeadlessCharge, boss, boss.Position, end, 96 + phase * 12, duration, phase));
        AddVfx("vfx.boss.dullahan_charge_lane", (boss.Position + end) * 0.5f, Math.Max(240f, boss.Position.DistanceTo(end) * 0.55f), duration);
        PlaySfx("boss.dullahan_charge", 1f, 0.55);
        AppendDiagnosticLog("boss_mechanic:dullahan_spectral_head");
    }

    /// <summary>
    /// The Banshee Matron calls one Lament Echo per phase plus one, and opens a quiet circle on the
    /// fort's far side before her keening resolves.
    /// </summary>
    private void CastBansheeMechanic(EnemyState boss, int phase)
    {
        var echoes = 1 + phase;
        for (var i = 0; i < echoes; i++)
        {
            var angle = _bossMechanicCastCount * 0.97f + i * Mathf.Tau / echoes;
            var position = ClampToCurrentArena(boss.Position + Vector2.Right.Rotated(angle) * (190 + phase * 20), 170, 165, 145);
            TryCreateBossObjective(BossObjectiveKind.LamentEcho, boss, position, phase);
        }

        var circle = ClampToCurrentArena(FortPosition + DirectionOrRight(FortPosition - boss.Position) * (FortHitRadius + 120f), 170, 165, 145);
        var radius = Math.Max(70f, 120f - phase * 12f);
        var duration = Math.Max(2.4, 3.6 - phase * 0.3);
        TryAddBossHazard(new BossHazardState(BossHazardKind.Lament, boss, boss.Position, circle, radius, duration, phase));
        AddVfx("vfx.boss.banshee_quiet_circle", circle, radius * 2f, duration);
        PlaySfx("boss.banshee_lament", 1f, 0.55);
        AppendDiagnosticLog("boss_mechanic:banshee_lament");
    }

    /// <summary>
    /// The Cursed Oak King roots into the most damaged standing wall segments, one per phase and
    /// never twice into one segment; with no wall standing, a root grips the fort itself.
    /// </summary>
    private void CastCursedOakMechanic(EnemyState boss, int phase)
    {
        _wallSegmentScratch.Clear();
        var anyStanding = false;
        foreach (var wall in _wallSegments)
        {
            if (wall.Hp <= 0f)
            {
                continue;
            }

            anyStanding = true;
            var rooted = false;
            foreach (var state in _bossObjectives)
            {
                rooted |= ReferenceEquals(state.Wall, wall);
            }

            if (!rooted)
            {
                _wallSegmentScratch.Add(wall);
            }
        }

        _wallSegmentScratch.Sort((left, right) =>
        {
            var byDamage = (left.Hp / Math.Max(1f, left.MaxHp)).CompareTo(right.Hp / Math.Max(1f, right.MaxHp));
            return byDamage != 0 ? byDamage : left.Position.DistanceSquaredTo(boss.Position).CompareTo(right.Position.DistanceSquaredTo(boss.Position));
        });
        for (var i = 0; i < _wallSegmentScratch.Count && i < phase; i++)
        {
            var wall = _wallSegmentScratch[i];
            TryCreateBossObjective(BossObjectiveKind.CursedRoot, boss, wall.Position + DirectionOrRight(wall.Position - FortPosition) * (wall.Radius + 26f), phase, wall);
        }

        _wallSegmentScratch.Clear();
        if (!anyStanding)
        {
            var position = ClampToCurrentArena(FortPosition + DirectionOrRight(boss.Position - FortPosition) * (FortHitRadius + 30f), 170, 165, 145);
            TryCreateBossObjective(BossObjectiveKind.CursedRoot, boss, position, phase);
        }

        AddVfx("vfx.boss.oak_root_drain", boss.Position, 260f, 1.2);
        PlaySfx("boss.oak_root_drain", 1f, 0.55);
        AppendDiagnosticLog("boss_mechanic:cursed_oak_roots");
    }

    /// <summary>
    /// The Kelpie Lord binds Foam Fetters around the fort and marks an undertow lane from himself
    /// to the fort.
    /// </summary>
    private void CastKelpieMechanic(EnemyState boss, int phase)
    {
        var fetters = 1 + phase;
        for (var i = 0; i < fetters; i++)
        {
            var angle = _bossMechanicCastCount * 1.17f + i * Mathf.Tau / fetters;
            var position = ClampToCurrentArena(FortPosition + Vector2.Right.Rotated(angle) * (320f + phase * 30f), 170, 165, 145);
            TryCreateBossObjective(BossObjectiveKind.FoamAnchor, boss, position, phase);
        }

        var duration = Math.Max(2.4, 3.4 - phase * 0.25);
        TryAddBossHazard(new BossHazardState(BossHazardKind.Undertow, boss, boss.Position, FortPosition, 120f + phase * 16f, duration, phase));
        AddVfx("vfx.boss.kelpie_undertow", (boss.Position + FortPosition) * 0.5f, Math.Max(260f, boss.Position.DistanceTo(FortPosition) * 0.55f), duration);
        PlaySfx("boss.kelpie_undertow", 1f, 0.55);
        AppendDiagnosticLog("boss_mechanic:kelpie_undertow");
    }

    /// <summary>
    /// The Name-Eater Wyrm binds the run's leading damage type into Name Fragments (two in phase
    /// 3); the type stays suppressed while one survives.
    /// </summary>
    private void CastNameEaterMechanic(EnemyState boss, int phase)
    {
        var suppressed = TopDamageTypeThisRun();
        if (suppressed == FortDamageType.Auto)
        {
            suppressed = FortDamageType.Physical;
        }

        var created = 0;
        var fragments = phase >= 3 ? 2 : 1;
        for (var i = 0; i < fragments; i++)
        {
            var angle = _bossMechanicCastCount * 1.31f + i * Mathf.Pi;
            var position = ClampToCurrentArena(boss.Position + Vector2.Right.Rotated(angle) * 170f, 170, 165, 145);
            if (TryCreateBossObjective(BossObjectiveKind.NameFragment, boss, position, phase) is not null)
            {
                created++;
            }
        }

        if (created == 0)
        {
            return;
        }

        _nameEaterSuppressedDamageType = suppressed;
        AddVfx("vfx.boss.name_suppression", boss.Position, 280f, 1.2);
        PlaySfx("boss.name_fragment", 1f, 0.55);
        AppendDiagnosticLog("boss_mechanic:name_eater_suppress:" + suppressed);
    }

    /// <summary>
    /// Automated movement seeks the quiet circle of the next lament, and otherwise keeps its
    /// destination BossHazardSafetyMargin clear of marked lanes and strike circles.
    /// </summary>
    private Vector2 AdjustAutoMoveForBossMechanics(Vector2 destination)
    {
        BossHazardState shelter = null;
        foreach (var hazard in _bossHazards)
        {
            if (hazard.Kind == BossHazardKind.Lament && (shelter is null || hazard.Remaining < shelter.Remaining))
            {
                shelter = hazard;
            }
        }

        if (shelter is not null)
        {
            return BossHazardContains(shelter, destination, 0f)
                ? destination
                : shelter.End + DirectionOrRight(destination - shelter.End) * (shelter.Width * 0.5f);
        }

        var adjusted = destination;
        foreach (var hazard in _bossHazards)
        {
            if (!BossHazardContains(hazard, adjusted, BossHazardSafetyMargin))
            {
                continue;
            }

            if (hazard.IsCircle)
            {
                adjusted = hazard.End + DirectionOrRight(adjusted - hazard.End) * (hazard.Width + BossHazardSafetyMargin + 1f);
                continue;
            }

            var closest = ClosestPointOnBossLane(adjusted, hazard.Start, hazard.End);
            var away = adjusted - closest;
            if (away.LengthSquared() <= 0.01f)
            {
                away = (hazard.End - hazard.Start).Rotated(Mathf.Pi / 2f);
            }
            adjusted = closest + DirectionOrRight(away) * (hazard.Width * 0.5f + BossHazardSafetyMargin + 1f);
        }

        return adjusted;
    }
}
