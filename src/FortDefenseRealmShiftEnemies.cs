/*
 * Builds per-realm enemy tables once from the catalog. It uses them to pick the enemy id for each
 * spawn index, size a wave, pace its spawns and create scaled enemy states. Both dictionaries are
 * filled by static initializers. Every catalog realm needs at least one Boss definition, and enemy
 * ids must be unique, or type initialization throws. EnemyTypeForRealm reads the per-realm sets,
 * while CreateEnemy looks definitions up by id through DefinitionFor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

internal static class FortDefenseRealmShiftEnemies
{
    private sealed record RealmEnemySet(
        RealmEnemyDefinition[] Normal,
        RealmEnemyDefinition[] Elites,
        RealmEnemyDefinition Boss);

    private static readonly Dictionary<string, RealmEnemyDefinition> EnemyById = FortDefenseRealmShiftCatalog.EnemyDefinitions.ToDictionary(enemy => enemy.Id, StringComparer.Ordinal);
    /// <summary>
    /// Normal gets every role other than Elite and Boss, and only the first Boss found for a realm
    /// is kept.
    /// </summary>
    private static readonly Dictionary<string, RealmEnemySet> EnemySetsByRealm = FortDefenseRealmShiftCatalog.Realms.ToDictionary(
        realm => realm.Id,
        realm =>
        {
            var definitions = FortDefenseRealmShiftCatalog.EnemyDefinitions.Where(enemy => enemy.RealmId == realm.Id).ToArray();
            return new RealmEnemySet(
                definitions.Where(enemy => enemy.Role != RealmEnemyRole.Elite && enemy.Role != RealmEnemyRole.Boss).ToArray(),
                definitions.Where(enemy => enemy.Role == RealmEnemyRole.Elite).ToArray(),
                definitions.First(enemy => enemy.Role == RealmEnemyRole.Boss));
        },
        StringComparer.Ordinal);

    public static bool IsRealmEnemy(string id)
    {
        return id.StartsWith("realm_", StringComparison.Ordinal);
    }

    public static RealmEnemyDefinition DefinitionFor(string id)
    {
        return EnemyById[id];
    }

    public static IEnumerable<RealmEnemyDefinition> EnemiesForRealm(string realmId)
    {
        return FortDefenseRealmShiftCatalog.EnemyDefinitions.Where(enemy => enemy.RealmId == realmId);
    }

    public static string EnemyTypeForRealm(string realmId, int index, int wave)
    {
        var set = EnemySetsByRealm[realmId];
        var profile = FortDefenseRealmShiftCatalog.SpawnProfile(realmId);
        // The boss test runs before the elite test, so it wins on shared indices, and index 0 is
        // never special. Example: with EliteEvery 6 the boss spacing is max(18, 24) = 24, so
        // indices 24 and 48 spawn the boss once the wave reaches the threshold.
        if (wave >= profile.BossWaveThreshold && index > 0 && index % Math.Max(18, (int)(profile.EliteEvery * 4f)) == 0)
        {
            return set.Boss.Id;
        }
        // With EliteEvery 6 the spacing is max(3, 6) = 6, so index 12 takes Elites[2 %
        // Elites.Length], cycling through the elites.
        if (set.Elites.Length > 0 && index > 0 && index % Math.Max(3, (int)profile.EliteEvery) == 0)
        {
            return set.Elites[(index / Math.Max(1, (int)profile.EliteEvery)) % set.Elites.Length].Id;
        }
        return set.Normal[index % set.Normal.Length].Id;
    }

    public static int EnemyTargetForWave(int wave, string realmId)
    {
        var profile = FortDefenseRealmShiftCatalog.SpawnProfile(realmId);
        // Waves below 17 use the wave-17 count, and the scaled result never drops under 28.
        return Math.Max(28, (int)MathF.Round(FortDefenseWaveRules.EventEnemiesForWave(Math.Max(17, wave)) * profile.CountScale));
    }

    public static double SpawnIntervalForWave(int wave, string realmId, double acceleration)
    {
        var target = Math.Max(1, EnemyTargetForWave(wave, realmId));
        var profile = FortDefenseRealmShiftCatalog.SpawnProfile(realmId);
        // The base duration is clamped to 16–36 seconds and spread over the target count.
        // Acceleration below 1 counts as 1, so it can only shorten the interval.
        var targetDuration = Math.Max(16.0, Math.Min(36.0, FortDefenseWaveRules.TargetSpawnDurationSeconds(wave) * profile.TargetDurationMultiplier));
        return Math.Max(0.004, targetDuration / target)
            * FortDefenseWaveRules.Post50SpawnIntervalMultiplier(wave)
            / Math.Max(1.0, acceleration);
    }

    public static EnemyState CreateEnemy(string id, Vector2 position, int wave, bool smokeAssist)
    {
        var definition = DefinitionFor(id);
        var chapter = Math.Max(1, FortDefenseWaveRules.BossChapterForWave(Math.Max(1, wave)));
        // Smoke assist scales health to 58% and damage to 72%.
        var health = (54f + wave * 12.5f + chapter * 18f) * definition.HealthScale * (smokeAssist ? 0.58f : 1f);
        var damage = (definition.DamagePerSecond + wave * 0.55f + chapter * 1.15f) * (smokeAssist ? 0.72f : 1f);
        var enemy = new EnemyState(
            definition.Id,
            definition.DisplayName,
            position,
            health,
            definition.Speed * (1f + FortDefenseWaveRules.Post50Chapter(wave) * 0.045f),
            damage,
            definition.AttackRange,
            definition.Radius,
            definition.Color,
            false,
            false,
            BossObjectiveKind.None);
        if (definition.Role is RealmEnemyRole.WallBreaker or RealmEnemyRole.Elite or RealmEnemyRole.Boss)
        {
            enemy.IsLarge = true;
        }

        // The attack damage fields start out equal to the realm damage profile.
        enemy.RealmId = definition.RealmId;
        enemy.RealmDamageCategory = definition.DamageProfile.Category;
        enemy.RealmDamageType = definition.DamageProfile.Type;
        enemy.AttackDamageCategory = definition.DamageProfile.Category;
        enemy.AttackDamageType = definition.DamageProfile.Type;
        return enemy;
    }
}
