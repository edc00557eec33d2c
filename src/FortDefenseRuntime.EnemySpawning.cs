using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Base stats of one wave enemy type before wave scaling: health and damage are multiples of
    /// the wave baseline, speed, reach and body radius are in world units.
    /// </summary>
    private readonly record struct WaveEnemyStats(float HealthScale, float Speed, float DamageScale, float AttackRange, float Radius, Color Color, bool Large = false);

    /// <summary>
    /// Ranged kinds reach from afar, swift kinds are light, and the siege bodies (brute, tree,
    /// serpent, ram) are large. Unlisted ids use the Bog Blight-Walker's line.
    /// </summary>
    private static WaveEnemyStats WaveEnemyStatsFor(string id) => id switch
    {
        "enemy.dead_eye" => new(0.75f, 44f, 0.9f, 76f, 17f, new Color(0.78f, 0.74f, 0.62f)),
        "enemy.dead_eye_oathbow" => new(0.9f, 40f, 1.0f, 98f, 18f, new Color(0.70f, 0.66f, 0.52f)),
        "enemy.cu_sidhe_hound" => new(0.7f, 82f, 0.85f, 40f, 18f, new Color(0.55f, 0.85f, 0.62f)),
        "enemy.battle_dullahan" => new(1.6f, 46f, 1.35f, 52f, 24f, new Color(0.45f, 0.20f, 0.20f)),
        "enemy.event_wolf" => new(0.6f, 96f, 0.8f, 38f, 17f, new Color(0.62f, 0.62f, 0.66f)),
        "enemy.event_dire_wolf" => new(1.5f, 88f, 1.3f, 44f, 24f, new Color(0.45f, 0.45f, 0.50f)),
        "enemy.wild_boar" => new(1.2f, 74f, 1.1f, 40f, 22f, new Color(0.50f, 0.36f, 0.24f)),
        "enemy.raven_swarm" => new(0.5f, 92f, 0.7f, 60f, 16f, new Color(0.12f, 0.12f, 0.16f)),
        "enemy.redcap" => new(0.9f, 70f, 1.2f, 40f, 18f, new Color(0.75f, 0.15f, 0.12f)),
        "enemy.will_o_wisp" => new(0.55f, 80f, 0.75f, 76f, 15f, new Color(0.62f, 0.92f, 1.0f)),
        "enemy.sluagh_spirit" => new(0.8f, 64f, 0.95f, 50f, 19f, new Color(0.55f, 0.60f, 0.78f)),
        "enemy.oathbreaker_wraith" => new(1.4f, 52f, 1.2f, 56f, 23f, new Color(0.42f, 0.38f, 0.62f)),
        "enemy.fomorian_brute" => new(3.2f, 36f, 2.0f, 60f, 34f, new Color(0.52f, 0.38f, 0.30f), true),
        "enemy.restless_warrior" => new(1.15f, 50f, 1.1f, 46f, 21f, new Color(0.60f, 0.60f, 0.55f)),
        "enemy.hostile_druid" => new(0.95f, 44f, 1.0f, 86f, 20f, new Color(0.35f, 0.60f, 0.30f)),
        "enemy.banshee" => new(0.9f, 58f, 1.15f, 82f, 20f, new Color(0.80f, 0.88f, 1.0f)),
        "enemy.barrow_spirit" => new(1.0f, 50f, 1.0f, 60f, 21f, new Color(0.50f, 0.55f, 0.65f)),
        "enemy.puca" => new(0.85f, 86f, 0.9f, 44f, 19f, new Color(0.20f, 0.20f, 0.25f)),
        "enemy.cursed_tree" => new(2.6f, 30f, 1.6f, 64f, 32f, new Color(0.30f, 0.42f, 0.20f), true),
        "enemy.living_mist" => new(0.9f, 60f, 0.9f, 54f, 22f, new Color(0.72f, 0.82f, 0.88f)),
        "enemy.kelpie" => new(1.1f, 72f, 1.1f, 48f, 22f, new Color(0.20f, 0.45f, 0.50f)),
        "enemy.drowned_dead" => new(1.0f, 42f, 1.0f, 44f, 20f, new Color(0.30f, 0.45f, 0.50f)),
        "enemy.sea_serpent" => new(2.4f, 54f, 1.5f, 70f, 30f, new Color(0.15f, 0.45f, 0.55f), true),
        "enemy.siege_ram" => new(3.0f, 34f, 1.8f, 56f, 32f, new Color(0.45f, 0.30f, 0.20f), true),
        _ => new(1.0f, 48f, 1.0f, 46f, 20f, new Color(0.42f, 0.55f, 0.30f))
    };

    /// <summary>
    /// Builds a wave enemy of the given type at a position. Health grows with the wave and chapter
    /// (the baseline the aggregate simulation also uses) and the post-50 health rule; damage grows
    /// the same way; speed stays the type's own, since WaveSpeedMultiplier scales movement. Smoke
    /// assist thins the enemy as realm enemies are thinned. A discovered type enters the codex;
    /// profile previews pass false.
    /// </summary>
    private EnemyState CreateEnemy(string type, Vector2 position, int wave, bool discover = true)
    {
        var stats = WaveEnemyStatsFor(type);
        int scaledWave = Math.Max(1, wave);
        int chapter = FortDefenseWaveRules.BossChapterForWave(scaledWave);
        float health = (42f + scaledWave * 9.5f + chapter * 18f) * stats.HealthScale * FortDefenseWaveRules.Post50EnemyHealthMultiplier(scaledWave) * (_smokeAssist ? 0.58f : 1f);
        float damage = (8f + scaledWave * 0.6f + chapter * 1.1f) * stats.DamageScale * (_smokeAssist ? 0.72f : 1f);
        var enemy = new EnemyState(type, EnemyCodexName(type), position, health, stats.Speed, damage, stats.AttackRange, stats.Radius, stats.Color, false, false, BossObjectiveKind.None)
        {
            IsLarge = stats.Large,
            ApproachSector = WallSectorForPosition(position)
        };
        if (enemy.IsLarge) enemy.KnockbackResistance = Math.Min(KnockbackResistanceCap(enemy), 0.34f);
        var attackProfile = EnemyAttackDamageProfileForId(type);
        enemy.AttackDamageCategory = attackProfile.Category;
        enemy.AttackDamageType = attackProfile.Type;
        ApplyBossVowEnemyModifiers(enemy);
        if (discover)
        {
            _discoveredEnemyIds.Add(type);
        }
        return enemy;
    }

    private static int EnemiesForWave(int wave) => FortDefenseWaveRules.EnemiesForWave(wave);

    /// <summary>
    /// Bodies the current counted wave spawns: the wave rules' count scaled by the starting vow's
    /// enemy multiplier and the boss-vow enemy-count burden, within the body cap. Fast-forward
    /// simulation spawns a sample, as for events and realm shifts.
    /// </summary>
    private int CurrentWaveEnemyTarget()
    {
        int baseTarget = Math.Min(
            FortDefenseWaveRules.MaxTotalBodiesForWave(_wave),
            (int)MathF.Round(EnemiesForWave(_wave) * CurrentVow().EnemyMultiplier * BossVowEnemyCountMultiplier()));
        if (_simulationFastForward)
        {
            int sample = (int)MathF.Ceiling(baseTarget * BalanceSimulationEnemySampleScale);
            return Math.Min(Math.Min(baseTarget, BalanceSimulationMaxWaveEnemies), Math.Max(Math.Min(baseTarget, 18 + _wave), sample));
        }
        return baseTarget;
    }

    /// <summary>
    /// True for the enemy types the running event spawns.
    /// </summary>
    private bool IsEventEnemy(string id)
    {
        if (!_eventFightActive || string.IsNullOrEmpty(_currentEventId))
            return false;
        // Event rosters repeat within seven spawn indices.
        for (int index = 0; index < 7; index++)
        {
            if (EventEnemyType(_currentEventId, index) == id)
                return true;
        }
        return false;
    }

    private void QueueDefeatedEnemyCull()
    {
        _defeatedEnemiesPending = true;
    }

    /// <summary>
    /// Removes the defeated enemies once a cull was queued and resolves each defeat. Deaths caused
    /// by the defeat effects queue another pass, up to eight passes per call; any rest waits for
    /// the next call.
    /// </summary>
    private void CullDefeatedEnemies()
    {
        int passes = 0;
        int killedThisCall = 0;
        var defeated = new List<EnemyState>();
        while (_defeatedEnemiesPending && passes++ < 8)
        {
            _defeatedEnemiesPending = false;
            defeated.Clear();
            _enemies.RemoveAll(enemy =>
            {
                if (enemy.Hp > 0f) return false;
                defeated.Add(enemy);
                return true;
            });
            foreach (var enemy in defeated)
            {
                if (ResolveEnemyDefeat(enemy))
                    killedThisCall++;
            }
        }
        _largestKillBurst = Math.Max(_largestKillBurst, killedThisCall);
    }

    /// <summary>
    /// Counts the kill, settles boss and rival defeats, queues a named fate and fires the kill
    /// effects. Boss objectives are only removed; the boss mechanics read their state.
    /// </summary>
    private bool ResolveEnemyDefeat(EnemyState enemy)
    {
        if (enemy.IsBossObjective)
            return false;
        _kills++;
        if (enemy.IsBoss && _activeBosses.Remove(enemy))
        {
            _bossesDefeatedThisWave++;
            if (ReferenceEquals(_currentBoss, enemy))
                _currentBoss = _activeBosses.FirstOrDefault();
            if (_bossFightActive && _activeBosses.Count == 0)
                _bossDefeatedPending = true;
        }
        if (enemy.IsRivalChampion && ReferenceEquals(enemy, _currentRivalChampion))
            _rivalDefeatedPending = true;
        RecordNamedEnemyDefeat(enemy);
        HandleStatusDeathEffects(enemy);
        HandleNonDruidAoeKillEffects(enemy);
        HandleFrostMistKillEffects(enemy);
        HandleTalentKillEffects(enemy);
        TrySpawnGraveChoirEcho(enemy);
        return true;
    }

    private bool ScoutingChoiceActive(string choiceId) => _activeScoutingWave == _wave && _activeScoutingChoiceId == choiceId;

    /// <summary>
    /// Whether an enemy belongs to the threat the watch-stone report named.
    /// </summary>
    private bool MatchesScoutedThreat(EnemyState enemy)
    {
        var profile = EnemyAttackDamageProfile(enemy);
        return _activeScoutingThreat switch
        {
            PreWaveScoutingThreatKind.Horde => !enemy.IsLarge && !enemy.IsBoss && !enemy.IsRivalChampion,
            PreWaveScoutingThreatKind.Siege => profile.Category == FortDamageCategory.Siege || IsWallBreakerEnemy(enemy),
            PreWaveScoutingThreatKind.Glamour => profile.Type == FortDamageType.Spirit,
            PreWaveScoutingThreatKind.Ranged => profile.Category == FortDamageCategory.Projectile || ChapterEnemyUsesRangedAttack(enemy),
            PreWaveScoutingThreatKind.Frost => profile.Type == FortDamageType.Frost,
            PreWaveScoutingThreatKind.Bleed => profile.Type == FortDamageType.Bleed,
            PreWaveScoutingThreatKind.Boss => enemy.IsBoss || enemy.IsLarge,
            PreWaveScoutingThreatKind.Rival => enemy.IsRivalChampion || !enemy.IsBoss,
            _ => false
        };
    }

    private bool MatchesScoutedThreat(FortDamageProfile incomingProfile)
    {
        return _activeScoutingThreat switch
        {
            PreWaveScoutingThreatKind.Siege => incomingProfile.Category == FortDamageCategory.Siege,
            PreWaveScoutingThreatKind.Ranged => incomingProfile.Category == FortDamageCategory.Projectile,
            PreWaveScoutingThreatKind.Glamour => incomingProfile.Type == FortDamageType.Spirit,
            PreWaveScoutingThreatKind.Frost => incomingProfile.Type == FortDamageType.Frost,
            PreWaveScoutingThreatKind.Bleed => incomingProfile.Type == FortDamageType.Bleed,
            PreWaveScoutingThreatKind.None => false,
            _ => true
        };
    }

    /// <summary>
    /// Spawn-time effect of the scouting choice for this wave: through the open gate enemies pour
    /// in unformed with 10% less health; hunter marks leave the scouted threat Exposed as it
    /// arrives.
    /// </summary>
    private void ApplyPreWaveScoutingEnemyModifiers(EnemyState enemy)
    {
        if (_activeScoutingWave != _wave)
            return;
        if (ScoutingChoiceActive(ScoutingChoiceOpenGate) && !enemy.IsBoss && !enemy.IsRivalChampion)
        {
            enemy.MaxHp *= 0.9f;
            enemy.Hp = Math.Min(enemy.Hp, enemy.MaxHp);
        }
        else if (ScoutingChoiceActive(ScoutingChoiceHunterMarks) && MatchesScoutedThreat(enemy))
        {
            enemy.ExposedSeconds = Math.Max(enemy.ExposedSeconds, 3.0);
        }
    }

    /// <summary>
    /// Hunter marks: the scouted threat takes 18% more damage this wave.
    /// </summary>
    private float PreWaveScoutingDamageTakenMultiplier(EnemyState enemy)
    {
        return ScoutingChoiceActive(ScoutingChoiceHunterMarks) && MatchesScoutedThreat(enemy) ? 1.18f : 1f;
    }

    /// <summary>
    /// Open gate: enemies rush in 12% faster this wave.
    /// </summary>
    private float PreWaveScoutingEnemySpeedMultiplier(EnemyState enemy)
    {
        return ScoutingChoiceActive(ScoutingChoiceOpenGate) && !enemy.IsBoss ? 1.12f : 1f;
    }

    /// <summary>
    /// Wall watch: the fort takes 20% less from the scouted threat and 8% less from the rest.
    /// </summary>
    private float PreWaveScoutingFortDamageMultiplier(FortDamageProfile incomingProfile)
    {
        if (!ScoutingChoiceActive(ScoutingChoiceWallWatch))
            return 1f;
        return MatchesScoutedThreat(incomingProfile) ? 0.80f : 0.92f;
    }

    /// <summary>
    /// Scales an area radius by aoe_reach (2% per level), the vow area boon and, while a bard song
    /// plays, Resonant Refrain.
    /// </summary>
    private float AreaRadius(float radius)
    {
        float scale = 1f + PassiveLevel("aoe_reach") * AoeReachRadiusPerLevel;
        if (BardSongActive)
            scale += _upgradeLevels["bard_resonant_refrain"] * 0.03f;
        return radius * scale * BossVowAoeRadiusMultiplier();
    }

    private static float RadiusSquared(float radius) => radius * radius;

    /// <summary>
    /// Distance from a point to the closest point of the segment; a zero-length segment is a point.
    /// </summary>
    private static float DistanceToSegment(Vector2 point, Vector2 start, Vector2 end)
    {
        Vector2 segment = end - start;
        float lengthSquared = segment.LengthSquared();
        if (lengthSquared <= 0.0001f)
            return point.DistanceTo(start);
        float t = Math.Clamp((point - start).Dot(segment) / lengthSquared, 0f, 1f);
        return point.DistanceTo(start + segment * t);
    }

    /// <summary>
    /// A beam runs from the origin along the direction for range units and is 42 area-scaled units
    /// to either side of its line.
    /// </summary>
    private bool IsInBeam(Vector2 position, Vector2 origin, Vector2 direction, float range)
    {
        Vector2 axis = direction.LengthSquared() <= 0f ? Vector2.Up : direction.Normalized();
        float along = (position - origin).Dot(axis);
        if (along < 0f || along > range)
            return false;
        return DistanceToSegment(position, origin, origin + axis * range) <= AreaRadius(42f);
    }
}
