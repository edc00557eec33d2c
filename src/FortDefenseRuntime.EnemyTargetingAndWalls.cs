/*
 * Per-enemy simulation helpers for the fort defense: they push crowded enemies apart, tick status
 * timers and damage over time, scale speed, turn ordinary enemies into large ones, pick what each
 * enemy attacks, and resolve wall hits with every retaliating upgrade. Target choice runs troop
 * first, then wall segment, then an assault point, and the result is cached per enemy behind a
 * staggered refresh timer. Wall choice depends on the highest-numbered living ring the enemy has
 * come near and on angular sectors around FortPosition. Breach-lane enemies head for destroyed
 * segments in their sector and only strike intact walls they brush past. DamageWallSegment calls
 * BreakWallSegment on the one hit that takes a segment from positive Hp to zero.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Pushes the enemy away from living neighbours found in the 3x3 block of spatial cells around
    /// it. Each neighbour closer than the preferred spacing adds a unit vector away from it,
    /// weighted by how deep the overlap is. For example, radii 20 and 18 give spacing min(64, 50) =
    /// 50, so a neighbour at distance 25 adds a weight of 0.5.
    /// </summary>
    private void ApplyEnemySeparation(EnemyState enemy, Dictionary<(int X, int Y), List<EnemyState>> buckets, double delta)
    {
        (int X, int Y) cell = (
            (int)Mathf.Floor(enemy.Position.X / EnemySpatialCellSize),
            (int)Mathf.Floor(enemy.Position.Y / EnemySpatialCellSize));
        Vector2 separation = Vector2.Zero;
        int neighborsChecked = 0;
        for (int gy = cell.Y - 1; gy <= cell.Y + 1; gy++)
        {
            for (int gx = cell.X - 1; gx <= cell.X + 1; gx++)
            {
                if (!buckets.TryGetValue((gx, gy), out List<EnemyState> bucket))
                    continue;

                foreach (EnemyState other in bucket)
                {
                    if (ReferenceEquals(other, enemy) || other.Hp <= 0f)
                        continue;

                    Vector2 offset = enemy.Position - other.Position;
                    float distance = offset.Length();
                    float preferred = Math.Min(64f, enemy.Radius + other.Radius + 12f);
                    // Two enemies on the same spot have no direction between them, so a fixed
                    // tilted vector is used, with its sign taken from the hash parity. Distance is
                    // pinned to 0.001 so the division below stays finite and the weight is close
                    // to 1.
                    if (distance <= 0.001f)
                    {
                        offset = new Vector2((enemy.GetHashCode() & 1) == 0 ? 1f : -1f, 0.35f).Normalized();
                        distance = 0.001f;
                    }
                    if (distance >= preferred)
                        continue;
                    separation += (offset / distance) * ((preferred - distance) / preferred);
                    neighborsChecked++;
                    // Only neighbours that actually contributed are counted. Once eight are found,
                    // all three loops stop, which bounds the work in dense crowds.
                    if (neighborsChecked >= 8)
                        break;
                }
                if (neighborsChecked >= 8)
                    break;
            }
            if (neighborsChecked >= 8)
                break;
        }
        // A near-zero sum is skipped so that Normalized is never applied to a vector with no
        // usable direction.
        if (separation.LengthSquared() <= 0.0001f)
            return;

        float strength = enemy.IsBoss || enemy.IsLarge ? 18f : 34f;
        // The speed is the separation length times the strength, capped at 42 units per second.
        // With a summed length of 0.5 and strength 34, the enemy moves 17 units per second. Bosses
        // and large enemies use the weaker factor of 18, so they shove less.
        enemy.Position += separation.Normalized() * Math.Min(separation.Length() * strength, 42f) * (float)delta;
        enemy.Position = ClampToCurrentArena(enemy.Position, 95f, 95f, 90f);
    }

    /// <summary>
    /// Runs once per enemy per frame. Every timer counts down and is clamped at zero. Each field
    /// slow resets its multiplier to 1 on the frame its timer runs out, and lineage timers only
    /// expire. Burn and bleed then deal their share of damage for this frame.
    /// </summary>
    private void UpdateEnemyStatuses(EnemyState enemy, double delta)
    {
        // Knockback resistance wears off at the per-id rate from KnockbackResistanceDecay and
        // never goes below zero.
        enemy.KnockbackResistance = Math.Max(0f, enemy.KnockbackResistance - KnockbackResistanceDecay(enemy) * (float)delta);
        enemy.KnockbackIndicatorSeconds = Math.Max(0, enemy.KnockbackIndicatorSeconds - delta);
        enemy.SlowIndicatorSeconds = Math.Max(0, enemy.SlowIndicatorSeconds - delta);
        enemy.SupportHasteSeconds = Math.Max(0, enemy.SupportHasteSeconds - delta);
        enemy.SpecialAttackCooldown = Math.Max(0, enemy.SpecialAttackCooldown - delta);
        enemy.ChillSeconds = Math.Max(0, enemy.ChillSeconds - delta);
        enemy.MistSeconds = Math.Max(0, enemy.MistSeconds - delta);
        enemy.MistFieldSecondaryCooldownSeconds = Math.Max(0, enemy.MistFieldSecondaryCooldownSeconds - delta);
        enemy.BlackthornFieldSlowSeconds = Math.Max(0, enemy.BlackthornFieldSlowSeconds - delta);
        if (enemy.BlackthornFieldSlowSeconds <= 0)
            enemy.BlackthornFieldSlowMultiplier = 1f;
        enemy.RootbindFieldSlowSeconds = Math.Max(0, enemy.RootbindFieldSlowSeconds - delta);
        if (enemy.RootbindFieldSlowSeconds <= 0)
            enemy.RootbindFieldSlowMultiplier = 1f;
        enemy.TideChannelFieldSlowSeconds = Math.Max(0, enemy.TideChannelFieldSlowSeconds - delta);
        if (enemy.TideChannelFieldSlowSeconds <= 0)
            enemy.TideChannelFieldSlowMultiplier = 1f;
        enemy.TideMoatFieldSlowSeconds = Math.Max(0, enemy.TideMoatFieldSlowSeconds - delta);
        if (enemy.TideMoatFieldSlowSeconds <= 0)
            enemy.TideMoatFieldSlowMultiplier = 1f;
        enemy.TideGateFieldSlowSeconds = Math.Max(0, enemy.TideGateFieldSlowSeconds - delta);
        if (enemy.TideGateFieldSlowSeconds <= 0)
            enemy.TideGateFieldSlowMultiplier = 1f;
        enemy.FreezeSeconds = Math.Max(0, enemy.FreezeSeconds - delta);
        enemy.ShatteredMercyCooldownSeconds = Math.Max(0, enemy.ShatteredMercyCooldownSeconds - delta);
        enemy.FractureSeconds = Math.Max(0, enemy.FractureSeconds - delta);
        enemy.ExposedSeconds = Math.Max(0, enemy.ExposedSeconds - delta);
        enemy.BurnLineageSeconds = Math.Max(0, enemy.BurnLineageSeconds - delta);
        enemy.BleedLineageSeconds = Math.Max(0, enemy.BleedLineageSeconds - delta);
        enemy.ChillLineageSeconds = Math.Max(0, enemy.ChillLineageSeconds - delta);
        enemy.MistLineageSeconds = Math.Max(0, enemy.MistLineageSeconds - delta);
        enemy.FreezeLineageSeconds = Math.Max(0, enemy.FreezeLineageSeconds - delta);
        enemy.SlowLineageSeconds = Math.Max(0, enemy.SlowLineageSeconds - delta);
        enemy.BurnDamageNumberCooldown = Math.Max(0, enemy.BurnDamageNumberCooldown - delta);
        enemy.BleedDamageNumberCooldown = Math.Max(0, enemy.BleedDamageNumberCooldown - delta);
        if (enemy.BurnSeconds > 0)
        {
            // The threefold_flame level adds 8% per level to burn DPS. For example, 10 DPS at
            // level 2 becomes 11.6 per second. Damage is dealt before BurnSeconds is reduced, so
            // the last frame with burn time left still deals a full delta's worth.
            float bonus = enemy.BurnDps * (1f + _majorUpgradeLevels["threefold_flame"] * 0.08f);
            // The number cooldowns were already reduced above, so a number can appear on the very
            // frame its cooldown reaches zero. Showing one restarts the throttle.
            bool showNumber = enemy.BurnDamageNumberCooldown <= 0;
            DealDamage(enemy, bonus * (float)delta, enemy.BurnSource, false, FortDamageType.Fire, false,
                showNumber, FortDamageCategory.Status, true);
            if (showNumber)
                enemy.BurnDamageNumberCooldown = DotDamageNumberCooldownSeconds;
            enemy.BurnSeconds = Math.Max(0, enemy.BurnSeconds - delta);
        }
        if (enemy.BleedSeconds > 0 && enemy.BleedDamageRemaining > 0)
        {
            // Bleed spreads its remaining damage pool evenly over its remaining time, and the pool
            // shrinks by exactly what was dealt.
            float tickDamage = BleedTickDamage(enemy.BleedDamageRemaining, enemy.BleedSeconds, delta);
            bool showNumber = enemy.BleedDamageNumberCooldown <= 0;
            DealDamage(enemy, tickDamage, enemy.BleedSource, false, FortDamageType.Bleed, false,
                showNumber, FortDamageCategory.Status, true);
            if (showNumber)
                enemy.BleedDamageNumberCooldown = DotDamageNumberCooldownSeconds;
            enemy.BleedDamageRemaining = Math.Max(0, enemy.BleedDamageRemaining - tickDamage);
            enemy.BleedSeconds = Math.Max(0, enemy.BleedSeconds - delta);
            // When the bleed time ends, any damage left in the pool is discarded rather than
            // carried over.
            if (enemy.BleedSeconds <= 0)
                enemy.BleedDamageRemaining = 0;
        }
    }

    /// <summary>
    /// Returns the share of the pool that belongs to this frame: min(delta, seconds) / seconds of
    /// what remains. With 30 damage left over 3 s and a delta of 0.5, the result is 5. A delta of 3
    /// s or more returns the whole pool. Any input that is zero or less returns 0.
    /// </summary>
    private static float BleedTickDamage(float damageRemaining, double secondsRemaining, double delta)
    {
        if (damageRemaining <= 0f || secondsRemaining <= 0 || delta <= 0)
            return 0f;
        double fraction = Math.Min(delta, secondsRemaining) / secondsRemaining;
        return Math.Min(damageRemaining, damageRemaining * (float)fraction);
    }

    /// <summary>
    /// Each Has*Status check is true while either the active status timer or its lineage timer is
    /// still running.
    /// </summary>
    private static bool HasBurnStatus(EnemyState enemy)
    {
        return enemy.BurnSeconds > 0 || enemy.BurnLineageSeconds > 0;
    }

    private static bool HasBleedStatus(EnemyState enemy)
    {
        return enemy.BleedSeconds > 0 || enemy.BleedLineageSeconds > 0;
    }

    private static bool HasChillStatus(EnemyState enemy)
    {
        return enemy.ChillSeconds > 0 || enemy.ChillLineageSeconds > 0;
    }

    private static bool HasMistStatus(EnemyState enemy)
    {
        return enemy.MistSeconds > 0 || enemy.MistLineageSeconds > 0;
    }

    private static bool HasFreezeStatus(EnemyState enemy)
    {
        return enemy.FreezeSeconds > 0 || enemy.FreezeLineageSeconds > 0;
    }

    /// <summary>
    /// Each Mark*Lineage only lengthens a lineage timer. A shorter duration leaves a longer
    /// remaining one untouched.
    /// </summary>
    private static void MarkBurnLineage(EnemyState enemy, double duration)
    {
        enemy.BurnLineageSeconds = Math.Max(enemy.BurnLineageSeconds, duration);
    }

    private static void MarkBleedLineage(EnemyState enemy, double duration)
    {
        enemy.BleedLineageSeconds = Math.Max(enemy.BleedLineageSeconds, duration);
    }

    private static void MarkChillLineage(EnemyState enemy, double duration)
    {
        enemy.ChillLineageSeconds = Math.Max(enemy.ChillLineageSeconds, duration);
    }

    private static void MarkMistLineage(EnemyState enemy, double duration)
    {
        enemy.MistLineageSeconds = Math.Max(enemy.MistLineageSeconds, duration);
    }

    private static void MarkFreezeLineage(EnemyState enemy, double duration)
    {
        enemy.FreezeLineageSeconds = Math.Max(enemy.FreezeLineageSeconds, duration);
    }

    private static void MarkSlowLineage(EnemyState enemy, double duration)
    {
        enemy.SlowLineageSeconds = Math.Max(enemy.SlowLineageSeconds, duration);
    }

    /// <summary>
    /// Combines a ramp that grows with the wave, a chapter ramp after wave 50, size and boss
    /// slowdowns, an easing factor for the first six waves, and the current vow's multiplier. At
    /// wave 17 the native ramp is 2 * 0.1 + 16 * 0.0075 = 0.32, so that factor is 1.32.
    /// </summary>
    private float WaveSpeedMultiplier(EnemyState enemy)
    {
        // Integer division adds one 0.1 speed step every eight waves. The per-wave term adds more
        // on top, and the total is capped at 0.95.
        int speedSteps = Math.Max(0, (_wave - 1) / 8);
        float nativeRamp = Math.Min(0.95f, speedSteps * 0.1f + Math.Max(0, _wave - 1) * 0.0075f);
        float chapterRamp = FortDefenseWaveRules.Post50SpeedMultiplier(_wave);
        float largeScale = enemy.IsLarge ? 0.82f : 1f;
        float bossScale = enemy.IsBoss ? 0.72f : 1f;
        float openingScale = _wave switch
        {
            1 => 0.74f,
            2 => 0.8f,
            3 => 0.86f,
            4 => 0.91f,
            5 => 0.96f,
            6 => 0.99f,
            _ => 1f
        };
        return (1f + nativeRamp) * chapterRamp * largeScale * bossScale * openingScale * CurrentVow().EnemySpeedMultiplier;
    }

    private static bool ShouldEmpowerLargeEnemy(int wave, int index)
    {
        return FortDefenseWaveRules.ShouldEmpowerLargeEnemy(wave, index);
    }

    /// <summary>
    /// Turns an ordinary enemy into its large variant in place. Bosses, rival champions and enemies
    /// that are already large are skipped, so the multipliers are never stacked.
    /// </summary>
    private void EmpowerLargeEnemy(EnemyState enemy, int wave)
    {
        if (enemy.IsBoss || enemy.IsRivalChampion || enemy.IsLarge)
            return;

        float chapterScale = FortDefenseWaveRules.Post50LargeEnemyScale(wave);
        int chapter = FortDefenseWaveRules.Post50Chapter(wave);
        enemy.IsLarge = true;
        enemy.DisplayName = "Large " + enemy.DisplayName;
        // Hp is refilled to the new maximum, so the enemy starts its large life at full health.
        enemy.MaxHp *= 3.15f * chapterScale;
        enemy.Hp = enemy.MaxHp;
        enemy.DamagePerSecond *= 2.35f * chapterScale;
        enemy.Radius *= 1.65f;
        enemy.AttackRange *= 1.25f;
        // The speed factor is 0.82 + 0.14 per chapter, capped at 1.68. Chapter 0 makes the enemy
        // slower (0.82), while chapter 2 gives 1.10.
        enemy.Speed *= Math.Min(1.68f, 0.82f + chapter * 0.14f);
        // The fixed bonus of 0.22 resistance still respects the per-id cap.
        enemy.KnockbackResistance = Math.Min(KnockbackResistanceCap(enemy), enemy.KnockbackResistance + 0.22f);
        enemy.KnockbackIndicatorSeconds = 4;
    }

    /// <summary>
    /// Sets the highest knockback resistance each enemy id can reach. Heavier ids get higher caps,
    /// and anything unlisted uses 0.62.
    /// </summary>
    private static float KnockbackResistanceCap(EnemyState enemy)
    {
        return enemy.Id switch
        {
            "enemy.fomorian_brute" or "enemy.boss_bog_titan" => 0.86f,
            "enemy.battle_dullahan" or "enemy.boss_crowned_dullahan" or "enemy.oathbreaker_wraith" => 0.78f,
            "enemy.event_dire_wolf" or "enemy.wild_boar" => 0.72f,
            "enemy.raven_swarm" or "enemy.will_o_wisp" => 0.46f,
            _ => 0.62f
        };
    }

    /// <summary>
    /// Per-id knockback resistance gain. It uses the same id groups as the cap, with smaller
    /// amounts for the light flying ids.
    /// </summary>
    private static float KnockbackResistanceGain(EnemyState enemy)
    {
        return enemy.Id switch
        {
            "enemy.fomorian_brute" or "enemy.boss_bog_titan" => 0.24f,
            "enemy.battle_dullahan" or "enemy.boss_crowned_dullahan" or "enemy.oathbreaker_wraith" => 0.2f,
            "enemy.event_dire_wolf" or "enemy.wild_boar" => 0.18f,
            "enemy.raven_swarm" or "enemy.will_o_wisp" => 0.1f,
            _ => 0.14f
        };
    }

    /// <summary>
    /// Decay per second, used in UpdateEnemyStatuses. Raven swarm and will-o-wisp have no entry
    /// here, so they fall to the fastest default of 0.11.
    /// </summary>
    private static float KnockbackResistanceDecay(EnemyState enemy)
    {
        return enemy.Id switch
        {
            "enemy.fomorian_brute" or "enemy.boss_bog_titan" => 0.06f,
            "enemy.battle_dullahan" or "enemy.boss_crowned_dullahan" or "enemy.oathbreaker_wraith" => 0.075f,
            "enemy.event_dire_wolf" or "enemy.wild_boar" => 0.085f,
            _ => 0.11f
        };
    }

    /// <summary>
    /// Keeps the cached targets while the refresh timer is running and both cached targets still
    /// pass validity checks, where a cached null counts as valid. Otherwise it chooses again: the
    /// nearest troop, else a wall, else an assault point.
    /// </summary>
    private void ResolveEnemyTargets(EnemyState enemy, double delta, out TroopState troopTarget, out WallSegmentState wallTarget, out Vector2 assaultTarget)
    {
        enemy.TargetRefreshSeconds = Math.Max(0.0, enemy.TargetRefreshSeconds - delta);
        if (enemy.TargetRefreshSeconds > 0.0 &&
            IsCachedTroopTargetValid(enemy, enemy.CachedTroopTarget) &&
            IsCachedWallTargetValid(enemy, enemy.CachedWallTarget))
        {
            troopTarget = enemy.CachedTroopTarget;
            wallTarget = troopTarget == null ? enemy.CachedWallTarget : null;
            // A cached zero vector counts as unset, so the assault point is worked out fresh.
            assaultTarget = enemy.CachedAssaultTarget == Vector2.Zero ? EnemyAssaultTarget(enemy) : enemy.CachedAssaultTarget;
            return;
        }

        troopTarget = EnemyTroopTarget(enemy);
        wallTarget = troopTarget == null ? EnemyWallTarget(enemy) : null;
        // When a troop or wall was chosen, FortPosition is stored as the assault point. Lures and
        // breach routing therefore only affect enemies that have nothing to fight.
        assaultTarget = troopTarget == null && wallTarget == null ? EnemyAssaultTarget(enemy) : FortPosition;
        enemy.CachedTroopTarget = troopTarget;
        enemy.CachedWallTarget = wallTarget;
        enemy.CachedAssaultTarget = assaultTarget;
        // The hash adds 0 to 0.0375 s on top of the base interval, so enemies spawned together do
        // not all re-target on the same frame.
        enemy.TargetRefreshSeconds = EnemyTargetRefreshSeconds + (enemy.GetHashCode() & 3) * 0.0125;
    }

    /// <summary>
    /// Uses the same range and fort-horizon test as EnemyTroopTarget, so a cached troop stays valid
    /// exactly while it could still have been chosen.
    /// </summary>
    private bool IsCachedTroopTargetValid(EnemyState enemy, TroopState troop)
    {
        if (troop == null)
            return true;
        if (troop.Hp <= 0f)
            return false;
        float distanceSquared = troop.Position.DistanceSquaredTo(enemy.Position);
        float range = Math.Max(340f, enemy.AttackRange + enemy.Radius + TroopBodyRadius(troop.Kind) + 220f);
        float fortDistance = enemy.Position.DistanceTo(FortPosition);
        // The horizon ties reach to the enemy's own distance from the fort. An enemy 500 from the
        // fort can only keep troops within 660 of itself, and never beyond its range, which is at
        // least 340.
        return distanceSquared <= range * range && distanceSquared <= (fortDistance + 160f) * (fortDistance + 160f);
    }

    private bool IsCachedWallTargetValid(EnemyState enemy, WallSegmentState wall)
    {
        if (wall == null)
            return true;
        // A cached wall stays valid only while it is alive and still on the ring this enemy is
        // currently working on.
        return wall.Hp > 0f && wall.Ring == ActiveWallRingForEnemy(enemy);
    }

    private Vector2 EnemyAssaultTarget(EnemyState enemy)
    {
        if (EnemyUsesBreachLanes(enemy))
        {
            WallSegmentState breach = WallBreachRouteTarget(enemy);
            // A breach-lane enemy walks toward the gap until it comes within the gap's radius plus
            // its attack range plus 20. After that it falls through to the lure or fort logic.
            if (breach != null && enemy.Position.DistanceTo(breach.Position) > breach.Radius + enemy.AttackRange + 20f)
                return breach.Position;
        }

        // The lure applies only with cattle_raid_lures bought, and only to enemies that are not
        // bosses or rival champions and are farther than 435 from the fort.
        if (_upgradeLevels["cattle_raid_lures"] <= 0 || enemy.IsBoss || enemy.IsRivalChampion || enemy.Position.DistanceTo(FortPosition) <= 435f)
            return FortPosition;

        // The starting angle comes from a stable hash of id, name and wave, so each kind of enemy
        // gets its own spot on the circle. The clock term then turns that spot by one radian every
        // five seconds.
        float baseAngle = Mathf.DegToRad(Math.Abs(StableChoiceHash($"{enemy.Id}:{enemy.DisplayName}:{_wave}")) % 360) + Time.GetTicksMsec() / 5000f;
        // The lure circle grows by 36 per level. At level 2 its radius is 432.
        float radius = 360f + _upgradeLevels["cattle_raid_lures"] * 36f;
        return FortPosition + new Vector2(Mathf.Cos(baseAngle), Mathf.Sin(baseAngle)) * radius;
    }

    /// <summary>
    /// Picks the closest living troop inside the same range and horizon limits used by the cache
    /// check. bestScore holds a squared distance, and the strict test keeps the earlier troop when
    /// two are equally close.
    /// </summary>
    private TroopState EnemyTroopTarget(EnemyState enemy)
    {
        float fortDistance = enemy.Position.DistanceTo(FortPosition);
        float horizonSquared = (fortDistance + 160f) * (fortDistance + 160f);
        TroopState best = null;
        float bestScore = float.MaxValue;
        foreach (var troop in _troops)
        {
            if (troop.Hp <= 0f)
                continue;
            float range = Math.Max(340f, enemy.AttackRange + enemy.Radius + TroopBodyRadius(troop.Kind) + 220f);
            float distanceSquared = troop.Position.DistanceSquaredTo(enemy.Position);
            if (distanceSquared > range * range || distanceSquared > horizonSquared || distanceSquared >= bestScore)
                continue;
            best = troop;
            bestScore = distanceSquared;
        }
        return best;
    }

    private WallSegmentState EnemyWallTarget(EnemyState enemy)
    {
        if (_wallSegments.Count == 0)
            return null;

        int activeRing = ActiveWallRingForEnemy(enemy);
        if (activeRing < 0)
            return null;

        // A breach-lane enemy whose sector has a gap does not pick a main wall target. It only
        // strikes a wall it is passing, and otherwise returns null so the assault point leads it
        // to the gap.
        if (EnemyUsesBreachLanes(enemy))
        {
            WallSegmentState breach = WallBreachRouteTarget(enemy);
            if (breach != null)
            {
                WallSegmentState opportunistic = OpportunisticWallTarget(enemy, activeRing, breach);
                if (opportunistic != null)
                    return opportunistic;
                return null;
            }
        }

        // Segments are ranked first by sector distance, then by lowest health fraction, then by
        // the smallest angle from the enemy's lane, then by nearest distance. Values within 0.0001
        // count as ties.
        int sector = WallSectorForEnemy(enemy);
        WallSegmentState best = null;
        int bestDistance = int.MaxValue;
        float bestHealth = float.MaxValue;
        float bestLaneDistance = float.MaxValue;
        float bestDistanceSquared = float.MaxValue;
        foreach (var segment in _wallSegments)
        {
            if (segment.Ring != activeRing || segment.Hp <= 0f)
                continue;
            int distance = WallSectorDistance(sector, WallSectorForPosition(segment.Position));
            // The denominator is at least 1, so a segment with zero MaxHp cannot cause a divide by
            // zero.
            float health = segment.Hp / Math.Max(1f, segment.MaxHp);
            float laneDistance = AngularDistanceFromEnemyLane(enemy, segment);
            float distanceSquared = segment.Position.DistanceSquaredTo(enemy.Position);
            // A candidate wins only if it is no worse on every key taken in order. A full tie on
            // all four keys keeps the segment found first.
            bool better = distance <= bestDistance &&
                !(distance == bestDistance && health > bestHealth) &&
                !(distance == bestDistance && Math.Abs(health - bestHealth) <= 0.0001f && laneDistance > bestLaneDistance) &&
                !(distance == bestDistance && Math.Abs(health - bestHealth) <= 0.0001f && Math.Abs(laneDistance - bestLaneDistance) <= 0.0001f && distanceSquared >= bestDistanceSquared);
            if (!better)
                continue;
            bestDistance = distance;
            bestHealth = health;
            bestLaneDistance = laneDistance;
            bestDistanceSquared = distanceSquared;
            best = segment;
        }
        return best;
    }

    /// <summary>
    /// Returns the destroyed segment on the active ring, at most one sector from the enemy's
    /// sector, that lies closest to the enemy's angle. It returns null when there is no such gap.
    /// </summary>
    private WallSegmentState WallBreachRouteTarget(EnemyState enemy)
    {
        if (_wallSegments.Count == 0 || !EnemyUsesBreachLanes(enemy))
            return null;

        int activeRing = ActiveWallRingForEnemy(enemy);
        if (activeRing < 0)
            return null;

        int enemySector = WallSectorForEnemy(enemy);
        WallSegmentState best = null;
        float bestLaneDistance = float.MaxValue;
        foreach (var segment in _wallSegments)
        {
            // Only dead segments count as gaps, which is the opposite of the living-segment filter
            // used elsewhere.
            if (segment.Ring != activeRing || segment.Hp > 0f)
                continue;
            if (WallSectorDistance(enemySector, WallSectorForPosition(segment.Position)) > 1)
                continue;
            float laneDistance = AngularDistanceFromEnemyLane(enemy, segment);
            if (laneDistance >= bestLaneDistance)
                continue;
            best = segment;
            bestLaneDistance = laneDistance;
        }
        return best;
    }

    /// <summary>
    /// Returns the highest ring number among living segments whose ring radius minus 130 the
    /// enemy's far edge has reached, or -1 if there is none. For example, an enemy 600 from the
    /// fort with radius 20 has reached a ring of radius 700, because 620 &gt;= 570.
    /// </summary>
    private int ActiveWallRingForEnemy(EnemyState enemy)
    {
        float fortDistance = enemy.Position.DistanceTo(FortPosition);
        int activeRing = -1;
        foreach (var segment in _wallSegments)
        {
            if (segment.Hp <= 0f)
                continue;
            if (fortDistance + enemy.Radius >= WallRingRadius(segment.Ring) - 130f)
                activeRing = Math.Max(activeRing, segment.Ring);
        }
        return activeRing;
    }

    private static float AngularDistanceFromEnemyLane(EnemyState enemy, WallSegmentState segment)
    {
        float enemyAngle = Mathf.Atan2(enemy.Position.Y - FortPosition.Y, enemy.Position.X - FortPosition.X);
        float segmentAngle = Mathf.Atan2(segment.Position.Y - FortPosition.Y, segment.Position.X - FortPosition.X);
        // The wrap keeps the angle difference within [-π, π], so the result runs from 0 to π and
        // angles on either side of the ±π seam compare correctly.
        return Mathf.Abs(Mathf.Wrap(enemyAngle - segmentAngle, -Mathf.Pi, Mathf.Pi));
    }

    /// <summary>
    /// Used only for breach-lane enemies. It finds the nearest living segment on the active ring,
    /// other than the gap itself, within attack range plus both radii plus 42.
    /// </summary>
    private WallSegmentState OpportunisticWallTarget(EnemyState enemy, int activeRing, WallSegmentState breach)
    {
        if (!EnemyAttacksWallsWhilePassing(enemy))
            return null;

        WallSegmentState best = null;
        float bestDistanceSquared = float.MaxValue;
        foreach (var segment in _wallSegments)
        {
            if (segment.Ring != activeRing || segment.Hp <= 0f || ReferenceEquals(segment, breach))
                continue;
            float range = enemy.AttackRange + enemy.Radius + segment.Radius + 42f;
            float distanceSquared = segment.Position.DistanceSquaredTo(enemy.Position);
            if (distanceSquared > range * range || distanceSquared >= bestDistanceSquared)
                continue;
            best = segment;
            bestDistanceSquared = distanceSquared;
        }
        return best;
    }

    /// <summary>
    /// Bosses, large enemies and wall breakers never use breach lanes and always batter walls
    /// directly. Chapter enemies are then checked before the fixed list of agile ids.
    /// </summary>
    private static bool EnemyUsesBreachLanes(EnemyState enemy)
    {
        if (enemy.IsBoss || enemy.IsLarge || IsWallBreakerEnemy(enemy))
            return false;
        if (ChapterEnemyUsesBreachLanes(enemy))
            return true;
        return enemy.Id is "enemy.dead_eye"
            or "enemy.cu_sidhe_hound"
            or "enemy.redcap"
            or "enemy.kelpie"
            or "enemy.will_o_wisp"
            or "enemy.raven_swarm"
            or "enemy.living_mist"
            or "enemy.puca"
            or "enemy.event_wolf"
            or "enemy.sluagh_spirit"
            or "enemy.banshee";
    }

    /// <summary>
    /// Four ids pass through without striking walls on the way. Every other id is allowed to.
    /// </summary>
    private static bool EnemyAttacksWallsWhilePassing(EnemyState enemy)
    {
        return enemy.Id is not ("enemy.will_o_wisp" or "enemy.raven_swarm" or "enemy.living_mist" or "enemy.banshee");
    }

    /// <summary>
    /// Atan2 gives an angle in [-π, π], which is shifted into [0, Tau) and split into equal slices.
    /// With 8 sectors, an angle of π/2 maps to sector 2. The last modulo keeps a value that rounds
    /// up to Tau inside the range.
    /// </summary>
    private static int WallSectorForPosition(Vector2 position)
    {
        const int sectors = WallSectorCount;
        float angle = Mathf.Atan2(position.Y - FortPosition.Y, position.X - FortPosition.X);
        float normalized = (angle + Mathf.Tau) % Mathf.Tau;
        return (int)Mathf.Floor(normalized / Mathf.Tau * sectors) % sectors;
    }

    private static int WallSectorForEnemy(EnemyState enemy)
    {
        // A stored ApproachSector of zero or more takes precedence, and a negative value falls
        // back to the enemy's current angle.
        return enemy.ApproachSector >= 0 ? enemy.ApproachSector : WallSectorForPosition(enemy.Position);
    }

    /// <summary>
    /// Gives the distance between two sectors going around the circle. With 8 sectors, sectors 1
    /// and 7 differ by 6 in a straight line, so the result is min(6, 2) = 2.
    /// </summary>
    private static int WallSectorDistance(int a, int b)
    {
        const int sectors = WallSectorCount;
        int diff = Math.Abs(a - b) % sectors;
        return Math.Min(diff, sectors - diff);
    }

    private void DamageWallSegment(WallSegmentState segment, EnemyState attacker, float damage)
    {
        // Dead segments and hits of zero or less are ignored, so none of the retaliation below
        // fires for them either.
        if (segment.Hp <= 0f || damage <= 0f)
            return;

        float previousHp = segment.Hp;
        // The boss check comes first, so a boss that is also a wall breaker uses 1.35.
        float attackBonus = attacker.IsBoss ? 1.35f : IsWallBreakerEnemy(attacker) ? 2.35f : 1f;
        int blackthornGroveWound = _upgradeLevels.GetValueOrDefault("realm_echo_blackthorn_grove_remembered_wound");
        int fomorianShoreSurf = _upgradeLevels.GetValueOrDefault("realm_echo_fomorian_shore_broken_surf");
        // Each realm echo level lowers the multiplier, with a floor of 0.78. Levels 2 and 1 give 1
        // - 0.09 - 0.04 = 0.87.
        attackBonus *= Math.Max(0.78f, 1f - blackthornGroveWound * 0.045f - fomorianShoreSurf * 0.04f);
        segment.Hp = Math.Max(0, segment.Hp - damage * attackBonus);
        // Every hit restarts the repair delay, which is never shorter than 1.4 s. For example,
        // repair_crews 3 and great_forge 2 give 2.35 - 0.54 - 0.2 = 1.61 s.
        segment.RepairCooldown = Math.Max(
            1.4,
            2.35 - _upgradeLevels["repair_crews"] * 0.18 - _upgradeLevels["great_forge"] * 0.1);
        // The retaliation effects from here on hit the attacker once per wall hit, whether or not
        // the segment breaks.
        int thornDebt = _upgradeLevels.GetValueOrDefault("realm_echo_blackthorn_grove_thorn_debt");
        if (thornDebt > 0)
        {
            DealDamage(attacker, 5 + thornDebt * 4, FortDefenseDamageSources.ThornDebt, false, true, true, true);
            ApplyBleed(attacker, 6 + thornDebt * 4, 2.6, FortDefenseDamageSources.ThornDebt);
        }
        if (_upgradeLevels["thorn_woven_walls"] > 0)
        {
            DealDamage(attacker, 4 + _upgradeLevels["thorn_woven_walls"] * 3, FortDefenseDamageSources.ThornWovenWalls, false, true, true, true);
            ApplyBleed(attacker, 5 + _upgradeLevels["thorn_woven_walls"] * 3, 2.4, FortDefenseDamageSources.ThornWovenWalls);
        }
        // Only the part of the vow multiplier above 1 drives thorn damage and fracture.
        float vowThorns = BossVowWallThornsMultiplier() - 1f;
        if (vowThorns > 0f)
        {
            DealDamage(attacker, (10f + _wave * 0.32f) * vowThorns, FortDefenseDamageSources.BossVowWallThorns, false, true, true, true);
            ApplyFracture(attacker, 0.55 + vowThorns);
        }
        if (_upgradeLevels["black_ice_barricades"] > 0)
        {
            ApplyChill(attacker, 0.7 + _upgradeLevels["black_ice_barricades"] * 0.18);
            ApplySlowIndicator(attacker, 0.45);
            // A freeze can only happen to non-boss attackers already chilled for more than 1.4 s,
            // with a chance of 4% plus 2% per level.
            if (!attacker.IsBoss && attacker.ChillSeconds > 1.4 && _random.Next(100) < 4 + _upgradeLevels["black_ice_barricades"] * 2)
                ApplyFreeze(attacker, 0.25 + _upgradeLevels["black_ice_barricades"] * 0.05);
        }
        if (_upgradeLevels["murder_holes"] > 0)
            DealDamage(attacker, 8 + _upgradeLevels["murder_holes"] * 6, FortDefenseDamageSources.MurderHoles, false, true, true, true);
        if (_upgradeLevels["kill_gate"] > 0)
            DealDamage(attacker, 12 + _upgradeLevels["kill_gate"] * 9, FortDefenseDamageSources.KillGate, false, true, true, true);
        if (_upgradeLevels["frost_gate"] > 0)
        {
            ApplyChill(attacker, 0.8 + _upgradeLevels["frost_gate"] * 0.22);
            if (!attacker.IsBoss && attacker.ChillSeconds > 1.4 && _random.Next(100) < 5 + _upgradeLevels["frost_gate"] * 3)
                ApplyFreeze(attacker, 0.28 + _upgradeLevels["frost_gate"] * 0.06);
        }
        if (_upgradeLevels["spike_ditch"] > 0)
        {
            DealDamage(attacker, 5 + _upgradeLevels["spike_ditch"] * 4, FortDefenseDamageSources.SpikeDitch, false, true, true, true);
            ApplySlowIndicator(attacker, 0.55 + _upgradeLevels["spike_ditch"] * 0.08);
        }

        // The previousHp test makes the break run only on the hit that crosses to zero. Other hits
        // sometimes play a hit sound instead, with a 12% chance.
        if (previousHp > 0 && segment.Hp <= 0)
        {
            BreakWallSegment(segment);
        }
        else if (_random.Next(100) < 12)
        {
            PlaySfx("wall.hit", 0.95f + _random.NextSingle() * 0.1f, 0.12);
        }
    }

    /// <summary>
    /// The breach is counted and boss vows are broken before TryGateRefusesDeath runs. Both
    /// therefore happen even when the gate stops the rest of the break sequence.
    /// </summary>
    private void BreakWallSegment(WallSegmentState segment)
    {
        _wallBreachesThisRun++;
        BreakBossVows(BossVowBreachCondition.WallBreached, "a wall segment was breached");
        if (TryGateRefusesDeath(segment))
        {
            return;
        }
        AddVfx("vfx.wall_break_pulse", segment.Position, 145 + _upgradeLevels["ogham_sealed_outworks"] * 18, 0.62);
        AddVfx("vfx.wall_breach_alert", segment.Position, 180f, 0.9);
        PlaySfx("wall.break", 1.0f, 0.18);
        PlaySfx("wall.breach_alert", 1.0f, 0.35);
        _wallBreachAlertText = WallDirectionName(segment.Position) + " wall breached";
        // The breach alert text names the direction of the broken segment and stays up for 4.5
        // seconds.
        _wallBreachAlertTimer = 4.5;
        if (_upgradeLevels["ogham_sealed_outworks"] > 0)
        {
            PlaySfx("wall.ogham_pulse", 1.0f, 0.2);
            int oathGateBonus = _upgradeLevels["oath_gate"];
            // Damage and fracture use different radii, and each oath_gate level widens both and
            // strengthens the effects.
            DamageEnemiesNear(segment.Position, 150 + _upgradeLevels["ogham_sealed_outworks"] * 24 + oathGateBonus * 24, 22 + _upgradeLevels["ogham_sealed_outworks"] * 12 + oathGateBonus * 10, FortDefenseDamageSources.OghamSealedOutworks, true);
            // Fracture reaches at most 12 enemies plus 2 per oath_gate level, taken in the order
            // of the enemy list rather than by distance.
            foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(segment.Position) <= AreaRadius(180 + _upgradeLevels["ogham_sealed_outworks"] * 24 + oathGateBonus * 20)).Take(12 + oathGateBonus * 2))
            {
                ApplyFracture(enemy, 0.7 + _upgradeLevels["ogham_sealed_outworks"] * 0.12 + oathGateBonus * 0.12);
            }
        }
        if (_upgradeLevels["mercy_gate"] > 0)
        {
            RepairFort(35 + _upgradeLevels["mercy_gate"] * 22);
            // Mercy gate heals the fort by a flat amount and repairs walls near the breach by a
            // share of the broken segment's MaxHp.
            RepairNearbyWalls(segment.Position, segment.MaxHp * (0.08f + _upgradeLevels["mercy_gate"] * 0.04f), false);
            PlaySfx("wall.patch", 1.0f, 0.28);
        }
        if (_majorUpgradeLevels["wall_has_names"] > 0)
        {
            // Each breach with wall_has_names adds 3 memory stacks, capped at 60.
            _wallMemoryStacks = Math.Min(60, _wallMemoryStacks + 3);
            RepairFort(25 + _majorUpgradeLevels["wall_has_names"] * 10);
            AddVfx("upgrade.wall_has_names", segment.Position, 170f, 0.65);
        }
    }
}
