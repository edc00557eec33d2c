/*
 * Handles clan technique damage and echo effects, ally movement, rival chapter order and chapter
 * enemy creation, a self-check of the chapter roster, and checkpoint loading. Technique hits from
 * the echo and area helpers all pass through DealClanTechniqueDamage, which picks melee,
 * projectile, spell or plain handling from the ability id. Chapter lookups read _chapterOrder,
 * which InitializeChapterOrderForRun fills, and _recruitedClanIds, which hides a rival once its
 * clan is recruited. RunChapterRosterSmoke rewrites both collections and leaves them changed. The
 * checkpoint store is created on first use and then reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

#nullable enable

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    private void ApplySiocainMirrorEcho(Vector2 origin, Vector2 direction, float damage, int level)
    {
        // The mirror point is measured from FortPosition, not from origin, at 105 + 15·level along
        // the normalized direction. At level 2 that is 135 units out, and the 6 nearest living
        // enemies each take 65% damage plus mist and chill.
        var mirrorOrigin = FortPosition + direction.Normalized() * (105.0f + level * 15.0f);
        foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0.0f)
                     .OrderBy(enemy => enemy.Position.DistanceTo(mirrorOrigin))
                     .Take(4 + level))
        {
            DealClanTechniqueDamage(enemy, mirrorOrigin, damage * 0.65f,
                FortDefenseDamageSources.MirrorDrownedMoon, "siocain_mist_needle");
            ApplyMist(enemy, 1.4 + level * 0.18);
            ApplyChill(enemy, 1.1 + level * 0.15);
        }

        // This query runs after the damage pass, so enemies killed there are left out. Each frozen
        // survivor shatters in a radius of 135 + 16·level, and its shatter damage is 2.5% of that
        // enemy's own MaxHp.
        foreach (var frozen in _enemies
                     .Where(enemy => enemy.Hp > 0.0f && enemy.FreezeSeconds > 0.0)
                     .OrderBy(enemy => enemy.Position.DistanceTo(mirrorOrigin))
                     .Take(3 + level))
        {
            ApplyFrostShatter(frozen.Position, 135.0f + level * 16.0f,
                frozen.MaxHp * 0.025f, FortDefenseDamageSources.MirrorDrownedMoon);
        }
        AddVfx("vfx.oath_echo", mirrorOrigin, 240.0f + level * 24.0f, 0.55);
    }

    private void ApplyClanTechniqueBranchEcho(string abilityId, Vector2 origin, Vector2 direction,
        float damage, int abilityLevel)
    {
        // Both branch levels are read up front, but the chain branch wins. When chainLevel is
        // positive, the early return skips the split branch even if splitLevel is also positive.
        var chainLevel = EffectiveClanTechniqueBranchLevel(abilityId, chain: true);
        var splitLevel = EffectiveClanTechniqueBranchLevel(abilityId, chain: false);
        if (chainLevel > 0)
        {
            foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0.0f)
                         .OrderBy(enemy => enemy.Position.DistanceTo(origin))
                         .Take(1 + chainLevel))
            {
                // At chainLevel 2, the 3 nearest living enemies to origin each take 68% of damage.
                DealClanTechniqueDamage(enemy, origin, damage * (0.48f + chainLevel * 0.10f),
                    "Technique Chain", abilityId);
            }
            AddVfx("vfx.technique_chain_echo", origin, 170.0f + chainLevel * 24.0f, 0.38);
            // Pitch varies within 0.96 to 1.04 so that repeated echoes don't sound identical.
            PlaySfx("technique.chain_echo", 0.96f + _random.NextSingle() * 0.08f);
            return;
        }

        if (splitLevel <= 0)
        {
            return;
        }
        // The split fires two area hits offset by ±0.55 rad from direction. Direction isn't
        // normalized here, so its length scales the offset. At splitLevel 1 with a unit direction,
        // each center is 92 units out, with radius 134 before AreaRadius scaling and 36.5% damage.
        // An enemy inside both circles is hit twice.
        var left = direction.Rotated(0.55f);
        var right = direction.Rotated(-0.55f);
        DamageClanTechniqueArea(origin + left * (80.0f + splitLevel * 12.0f), 112.0f + splitLevel * 22.0f,
            damage * (0.30f + splitLevel * 0.065f), "Technique Split", abilityId, 24);
        DamageClanTechniqueArea(origin + right * (80.0f + splitLevel * 12.0f), 112.0f + splitLevel * 22.0f,
            damage * (0.30f + splitLevel * 0.065f), "Technique Split", abilityId, 24);
        AddVfx("vfx.technique_split_echo", origin, 145.0f + splitLevel * 22.0f, 0.38);
        PlaySfx("technique.split_echo", 0.96f + _random.NextSingle() * 0.08f);
    }

    private void DealClanTechniqueDamage(EnemyState enemy, Vector2 origin, float damage,
        string source, string abilityId, float statusScale = 0.55f)
    {
        // Dead targets and zero or negative damage are skipped before any multiplier, trail or
        // status is applied.
        if (enemy.Hp <= 0.0f || damage <= 0.0f)
        {
            return;
        }

        var damageType = ClanAbilityDamageType(abilityId);
        // The melee check comes first and returns early, so the projectile and spell multipliers
        // never apply to melee ids. statusScale reaches only this melee path.
        if (IsMeleeClanTechnique(abilityId))
        {
            DamageEnemyWithMelee(enemy, damage * PassiveMeleeDamageMultiplier(), source,
                statusScale, false, damageType);
            return;
        }

        // Ids that are neither projectile nor spell get multiplier 1.0 and the Auto category. This
        // includes ids that IsClanAbilityUpgrade doesn't recognize.
        var branchDamage = IsProjectileClanTechnique(abilityId)
            ? ProjectileDamageMultiplier(ProjectileKind.Visual)
            : IsSpellClanTechnique(abilityId)
                ? PassiveSpellPotencyMultiplier()
                : 1.0f;
        var adjustedDamage = damage * branchDamage;
        var damageCategory = IsProjectileClanTechnique(abilityId)
            ? FortDamageCategory.Projectile
            : IsSpellClanTechnique(abilityId)
                ? FortDamageCategory.Spell
                : FortDamageCategory.Auto;
        DealDamage(enemy, adjustedDamage, source, false, damageType, true, true, damageCategory, true);
        if (IsProjectileClanTechnique(abilityId))
        {
            // The trail runs from the technique origin to the target's position after the damage,
            // and it carries the adjusted damage value.
            AddProjectileTrail(origin, enemy.Position, adjustedDamage, ProjectileKind.Visual);
        }
    }

    private void DamageClanTechniqueArea(Vector2 origin, float radius, float damage, string source,
        string abilityId, int targetCap = 24, float statusScale = 0.55f)
    {
        // The radius goes through AreaRadius before the distance filter. Targets are sorted
        // nearest first, so when more than targetCap enemies are in range, the farthest ones are
        // dropped.
        var scaledRadius = AreaRadius(radius);
        foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0.0f
                         && enemy.Position.DistanceTo(origin) <= scaledRadius)
                     .OrderBy(enemy => enemy.Position.DistanceTo(origin)).Take(targetCap))
        {
            DealClanTechniqueDamage(enemy, origin, damage, source, abilityId, statusScale);
        }
    }

    private static bool IsProjectileClanTechnique(string id) => id is "ri_shield_throw"
        or "dorcha_raven_knives" or "ceardai_rivet_storm" or "siocain_mist_needle"
        or "farraige_harpoon_tide" or "farraige_frozen_volley" or "solais_lantern_lance"
        or "ceardai_spark_turret";

    private static bool IsMeleeClanTechnique(string id) => id is "ri_oath_taunt" or "ri_stone_guard"
        or "luatha_dash_strike" or "luatha_afterimage" or "luatha_ember_feint";

    /// <summary>
    /// Spell means any id that IsClanAbilityUpgrade accepts and that is on neither the projectile
    /// list nor the melee list.
    /// </summary>
    private static bool IsSpellClanTechnique(string id)
        => !IsProjectileClanTechnique(id) && !IsMeleeClanTechnique(id) && IsClanAbilityUpgrade(id);

    private static string ClanAbilityPrefix(string id)
    {
        // A prefix matches only when an underscore follows it, compared ordinally. Ids such as
        // "rival_x" therefore don't match "ri". With no match, the result is an empty string.
        foreach (var prefix in new[] { "ri", "dorcha", "darach", "farraige", "luatha", "solais", "ceardai", "siocain" })
        {
            if (id.StartsWith(prefix + "_", StringComparison.Ordinal)) return prefix;
        }
        return string.Empty;
    }


    private void MoveAllyToward(AiChampionState ally, Vector2 destination, double delta)
    {
        var toTarget = destination - ally.Position;
        // Within 2 units of the destination (squared length ≤ 4), the ally doesn't move.
        if (toTarget.LengthSquared() <= 4.0f)
        {
            return;
        }
        // Base speed is divided by the cadence multiplier. The step is the smaller of the
        // remaining distance and speed·delta, so the ally never overshoots, and the result is then
        // clamped into the arena.
        var speed = ChampionMovementSpeed(220f, 20.0f) / PassiveCadenceMultiplier();
        ally.Position += toTarget.Normalized() * Math.Min(toTarget.Length(), speed * (float)delta);
        ally.Position = ClampToCurrentArena(ally.Position, 150.0f, 155.0f, 135.0f);
    }

    private void InitializeChapterOrderForRun(int runSeed)
    {
        // The list is cleared first, so calling this again replaces the order instead of appending
        // to it.
        _chapterOrder.Clear();
        // The run seed is XORed with a hash of the clan id. The same run seed and clan therefore
        // always give the same order, while different clans get different shuffles.
        var shuffled = new Random(runSeed ^ StableChoiceHash("chapter-order:" + _clan.Id));
        _chapterOrder.AddRange(FortDefenseChapterCatalog.CreateRunOrder(_clan.Id, shuffled));
    }

    private bool TryGetChapterForWave(int wave, out FortDefenseChapterDefinition chapter)
    {
        // The wave maps to its boss chapter, and that maps to a rival slot. An index outside
        // _chapterOrder, or a rival whose clan is already recruited, gives false with a null
        // chapter, which callers must not use.
        var chapterIndex = FortDefenseWaveRules.RivalChapterIndex(FortDefenseWaveRules.BossChapterForWave(wave));
        if (chapterIndex >= 0 && chapterIndex < _chapterOrder.Count)
        {
            var candidate = _chapterOrder[chapterIndex];
            if (!_recruitedClanIds.Contains(candidate.ClanId))
            {
                chapter = candidate;
                return true;
            }
        }
        chapter = null!;
        return false;
    }

    private bool TryCreateChapterEnemy(int index, Vector2 position, int wave, out EnemyState enemy)
    {
        // Every index divisible by 3 (0, 3, 6 and so on) gives no chapter enemy. So does any wave
        // without an active rival chapter.
        if (index % 3 == 0 || !TryGetChapterForWave(wave, out var chapter))
        {
            enemy = null!;
            return false;
        }

        // The profile rotates with index + wave. For example, index 4 at wave 2 in a six-enemy
        // chapter picks profile 0.
        var profile = chapter.Enemies[(index + wave) % chapter.Enemies.Count];
        // Any role not listed, including Elite, takes the default arm with the highest hp and
        // damage scales.
        var (hpScale, speedScale, damageScale, radius, mass) = profile.Role switch
        {
            ChapterEnemyRole.Swarm => (0.68f, 1.16f, 0.72f, 44.0f, 14.0f),
            ChapterEnemyRole.Line => (1.12f, 0.88f, 1.02f, 52.0f, 20.0f),
            ChapterEnemyRole.Ranged => (0.76f, 0.90f, 0.92f, 132.0f, 16.0f),
            ChapterEnemyRole.Support => (0.86f, 0.84f, 0.82f, 112.0f, 18.0f),
            ChapterEnemyRole.Skirmisher => (0.92f, 1.18f, 0.96f, 64.0f, 17.0f),
            _ => (1.72f, 0.78f, 1.42f, 66.0f, 28.0f)
        };
        // For a Swarm enemy at wave 5, hp is (56 + 50)·0.68 = 72.08, speed is 52·1.16 = 60.32, and
        // damage is (9 + 3.6)·0.72 = 9.072.
        enemy = new EnemyState(profile.EnemyId, profile.DisplayName, position,
            (56.0f + wave * 10.0f) * hpScale, 52.0f * speedScale, (9.0f + wave * 0.72f) * damageScale,
            radius, mass, chapter.Color, false, false, BossObjectiveKind.None)
        {
            AttackDamageCategory = profile.DamageProfile.Category,
            AttackDamageType = profile.DamageProfile.Type,
            ApproachSector = WallSectorForPosition(position),
            IsLarge = profile.Role == ChapterEnemyRole.Elite
        };
        if (enemy.IsLarge) enemy.KnockbackResistance = 0.34f;
        ApplyBossVowEnemyModifiers(enemy);
        return true;
    }

    /// <summary>
    /// A wave of 0 or less is treated as wave 1. Without an active rival, boss chapters above 10
    /// are labelled as endless and the rest as the peace muster.
    /// </summary>
    private string CurrentChapterDisplayName()
        => TryGetChapterForWave(Math.Max(1, _wave), out var chapter)
        ? chapter.DisplayName
        : FortDefenseWaveRules.BossChapterForWave(Math.Max(1, _wave)) > 10
            ? "Endless Muster"
            : "Fifth Peace Muster";

    private string CurrentChapterContext()
        => TryGetChapterForWave(Math.Max(1, _wave), out var chapter)
        ? chapter.Context
        : FortDefenseWaveRules.BossChapterForWave(Math.Max(1, _wave)) > 10
            ? "The rival companies have withdrawn; bog-born, oath-broken, and threshold threats continue to test the fort."
            : "No rival banner commands this chapter; bog-born, oath-broken, and threshold threats gather against the fort.";

    /// <summary>
    /// Support enemies count as ranged attackers here. Enemy ids missing from the catalog give
    /// false.
    /// </summary>
    private static bool ChapterEnemyUsesRangedAttack(EnemyState enemy)
        => FortDefenseChapterCatalog.TryGetEnemy(enemy.Id, out var profile)
        && profile.Role is ChapterEnemyRole.Ranged or ChapterEnemyRole.Support;

    private static bool ChapterEnemyUsesBreachLanes(EnemyState enemy)
        => FortDefenseChapterCatalog.TryGetEnemy(enemy.Id, out var profile)
        && profile.Role is ChapterEnemyRole.Swarm or ChapterEnemyRole.Ranged or ChapterEnemyRole.Support
            or ChapterEnemyRole.Skirmisher;

    /// <summary>
    /// Each chapter must have exactly 6 enemies. Enemy ids and sprite keys must be unique across
    /// all chapters, and every sprite path must exist as a file, for 48 of each in total. Then 12
    /// seeds must give more than one distinct order, and seed 42 must give the same order twice.
    /// </summary>
    public bool RunChapterRosterSmoke()
    {
        var allEnemies = new HashSet<string>(StringComparer.Ordinal);
        var allSprites = new HashSet<string>(StringComparer.Ordinal);
        foreach (var chapter in FortDefenseChapterCatalog.Chapters)
        {
            if (chapter.Enemies.Count != 6) return false;
            foreach (var profile in chapter.Enemies)
            {
                if (!allEnemies.Add(profile.EnemyId) || !allSprites.Add(profile.SpriteKey)
                    || !FortDefenseChapterCatalog.TryGetSpritePath(profile.SpriteKey, out var path)
                    || !Godot.FileAccess.FileExists(path)) return false;
            }
        }
        if (allEnemies.Count != 48 || allSprites.Count != 48) return false;
        var sampledOpeningChapters = Enumerable.Range(0, 12)
            .Select(seed => string.Join("|", FortDefenseChapterCatalog.CreateRunOrder(_clan.Id, new Random(seed))
                .Select(chapter => chapter.ClanId)))
            .ToHashSet(StringComparer.Ordinal);
        var firstOrder = string.Join("|", FortDefenseChapterCatalog.CreateRunOrder(_clan.Id, new Random(42))
            .Select(chapter => chapter.ClanId));
        var repeatedOrder = string.Join("|", FortDefenseChapterCatalog.CreateRunOrder(_clan.Id, new Random(42))
            .Select(chapter => chapter.ClanId));
        if (sampledOpeningChapters.Count <= 1 || firstOrder != repeatedOrder) return false;
        // From here on the run state is rewritten. _recruitedClanIds is cleared and _chapterOrder
        // is reseeded with 1776, and both stay that way after the check returns.
        _recruitedClanIds.Clear();
        InitializeChapterOrderForRun(1776);
        var chapters = new HashSet<string>(StringComparer.Ordinal);
        // Each chapter spans 8 waves: chapter c starts at wave 8(c−1)+1, its seventh wave is a
        // rival wave only in rival chapters, and wave 8c must be a boss wave.
        for (var chapter = 1; chapter <= 10; chapter++)
        {
            var firstWave = (chapter - 1) * 8 + 1;
            var rival = FortDefenseWaveRules.IsRivalChapter(chapter);
            if (TryGetChapterForWave(firstWave, out var active) != rival) return false;
            // A rival chapter must never belong to the player's own clan, and no clan may appear
            // in two chapters.
            if (rival
                && (active.ClanId == _clan.Id || !chapters.Add(active.ClanId)))
            {
                return false;
            }
            var rivalWave = (chapter - 1) * 8 + 7;
            if (FortDefenseWaveRules.IsRivalWave(rivalWave) != rival
                || !FortDefenseWaveRules.IsBossWave(chapter * 8)) return false;
        }
        // Chapters 1 to 10 must hold exactly 7 distinct rivals. Wave 24 must be a non-rival boss
        // wave with the stated boss id, and wave 81 (chapter 11) must resolve no chapter.
        if (chapters.Count != 7
            || FortDefenseWaveRules.IsRivalWave(24)
            || !FortDefenseWaveRules.IsBossWave(24)
            || FortDefenseWaveRules.BossIdForWave(24) != "enemy.boss_banshee_matron"
            || TryGetChapterForWave(81, out _)) return false;
        _recruitedClanIds.Clear();
        InitializeChapterOrderForRun(1776);
        var firstRival = _chapterOrder[0].ClanId;
        _recruitedClanIds.Add(firstRival);
        // Recruitment removes only the active rival, promoting the next queued company.
        return !TryGetChapterForWave(1, out _) && TryGetChapterForWave(9, out var promoted)
            && promoted.ClanId == _chapterOrder[1].ClanId;
    }

/// <summary>
/// The store is built once from the globalized CheckpointPath and then cached in _checkpointStore.
/// </summary>
private FortDefenseCheckpointStore CheckpointStore
        => _checkpointStore ??= new FortDefenseCheckpointStore(
            ProjectSettings.GlobalizePath(CheckpointPath));

    /// <summary>
    /// Either the normal persistence flag or the smoke-test override turns checkpoints on.
    /// </summary>
    private bool CheckpointPersistenceEnabled => _persistenceEnabled
        || _checkpointPersistenceOverrideForSmoke;

    /// <summary>
    /// The configured application version is read with "0.0.0" as the fallback and is passed to the
    /// store's Read.
    /// </summary>
    private static string CheckpointGameVersion()
        => (string)ProjectSettings.GetSetting("application/config/version", "0.0.0");

    private void RefreshAvailableCheckpoint()
    {
        // When persistence is off, _availableCheckpoint and the status message are left as they
        // were.
        if (!CheckpointPersistenceEnabled)
        {
            return;
        }
        var result = CheckpointStore.Read(CheckpointGameVersion());
        _availableCheckpoint = result.Checkpoint;
        // The store may return an error alongside a checkpoint, and that checkpoint is then not
        // kept as available; the player is shown a neutral message and the detail goes only to the
        // warning log.
        if (!string.IsNullOrWhiteSpace(result.Error))
        {
            _availableCheckpoint = null;
            _checkpointStatusMessage
                = "A saved defense could not be resumed and was set aside. You can start a new defense.";
            GD.PushWarning($"Saved defense rejected: {result.Error}");
            AppendDiagnosticLog("checkpoint_load_rejected");
        }
    }
}
