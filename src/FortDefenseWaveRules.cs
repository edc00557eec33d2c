/*
 * Computes the wave schedule as stateless functions of a 1-based wave number: chapters of eight
 * waves, a boss on every eighth wave, a rival on the seventh wave of seven chosen chapters, and
 * which bosses and add types appear. Normal-wave body counts grow with the chapter and are capped
 * from wave 50. The share of bodies the cap removes comes back as extra health, damage and speed.
 * Post-50 and late (70+) chapter counters drive further multipliers for bodies, health, size,
 * spawn pace and speed.
 */
using System;

namespace MelreDex.Runtime;

internal static class FortDefenseWaveRules
{
    public const int WavesPerChapter = 8;
    public const int RivalChapterCount = 7;
    public const int ScheduledChapterCount = 10;
    public const int NormalChapterInterval = 3;
    public const int RivalEncounterWaveInChapter = 7;
    /// <summary>
    /// These literals match what IsRivalWave gives for chapters 1 and 10 but are not derived from
    /// the other constants, so they do not follow changes to them.
    /// </summary>
    public const int FirstRivalWave = 7;
    public const int LastRivalWave = 79;
    public const int MythicRewardInterval = 24;
    public const float BossAddSpawnBase = 1.45f;

    public static bool IsRivalChapter(int chapterNumber)
    {
        return RivalChapterIndex(chapterNumber) >= 0;
    }

    /// <summary>
    /// Gives a zero-based rival slot or -1. Chapters divisible by 3 are skipped and the rest are
    /// numbered in order: chapters 1, 2, 4, 5, 7, 8 and 10 get slots 0 to 6. Chapter 11 would get
    /// slot 7, which reaches RivalChapterCount, so those seven chapters are the only rivals.
    /// </summary>
    public static int RivalChapterIndex(int chapterNumber)
    {
        if (chapterNumber <= 0 || chapterNumber % NormalChapterInterval == 0)
            return -1;
        int index = chapterNumber - 1 - (chapterNumber - 1) / NormalChapterInterval;
        return index < RivalChapterCount ? index : -1;
    }

    /// <summary>
    /// Rival waves are 7, 15, 31, 39, 55, 63 and 79; wave 23 falls in chapter 3 and is skipped.
    /// </summary>
    public static bool IsRivalWave(int wave)
    {
        return wave > 0
            && (wave - 1) % WavesPerChapter + 1 == RivalEncounterWaveInChapter
            && IsRivalChapter(BossChapterForWave(wave));
    }

    /// <summary>
    /// Looks only at the chapter, so every wave of a rival chapter returns that chapter's 1-based
    /// encounter number; other chapters give 0.
    /// </summary>
    public static int RivalEncounterNumberForWave(int wave)
    {
        int index = RivalChapterIndex(BossChapterForWave(wave));
        return index >= 0 ? index + 1 : 0;
    }

    public static bool IsBossWave(int wave)
    {
        return wave > 0 && wave % WavesPerChapter == 0;
    }

    /// <summary>
    /// Waves 1–8 are chapter 1 and waves 9–16 are chapter 2; zero and negative waves clamp to
    /// chapter 1.
    /// </summary>
    public static int BossChapterForWave(int wave)
        => Math.Max(1, (wave - 1) / WavesPerChapter + 1);

    /// <summary>
    /// Chapters 7–8 give 2 bosses, 9–10 give 3 and 11–12 give 4; from chapter 13 the count stays at
    /// 5.
    /// </summary>
    public static int BossCountForWave(int wave)
    {
        int chapter = BossChapterForWave(wave);
        if (chapter <= 6)
            return 1;
        return Math.Clamp(2 + (chapter - 7) / 2, 2, 5);
    }

    public static string BossNameForWave(int wave)
    {
        return BossChapterForWave(wave) switch
        {
            1 => "Bog Titan",
            2 => "Crowned Dullahan",
            3 => "Banshee Matron",
            4 => "Cursed Oak King",
            5 => "Kelpie Lord",
            _ => "Name-Eater Wyrm",
        };
    }

    public static string BossIdForWave(int wave)
    {
        return BossChapterForWave(wave) switch
        {
            1 => "enemy.boss_bog_titan",
            2 => "enemy.boss_crowned_dullahan",
            3 => "enemy.boss_banshee_matron",
            4 => "enemy.boss_cursed_oak_king",
            5 => "enemy.boss_kelpie_lord",
            _ => "enemy.boss_name_eater_wyrm",
        };
    }

    /// <summary>
    /// Index 0, and every index before chapter 7, gets the wave's own boss, which from chapter 7 on
    /// is the wyrm default. Higher indices cycle through the chapter 1–5 bosses: wave 56 (chapter
    /// 7) with index 1 gives 1 + (7+1-2)%5 = 2, so the chapter-2 boss. The chosen chapter is turned
    /// back into a wave (chapter × 8) for the lookup.
    /// </summary>
    public static string BossIdForEncounter(int wave, int index)
    {
        if (index <= 0 || BossChapterForWave(wave) <= 6)
            return BossIdForWave(wave);
        int chapter = 1 + (BossChapterForWave(wave) + index - 2) % 5;
        return BossIdForWave(chapter * WavesPerChapter);
    }

    public static string BossNameForEncounter(int wave, int index)
    {
        return BossIdForEncounter(wave, index) switch
        {
            "enemy.boss_bog_titan" => "Bog Titan",
            "enemy.boss_crowned_dullahan" => "Crowned Dullahan",
            "enemy.boss_banshee_matron" => "Banshee Matron",
            "enemy.boss_cursed_oak_king" => "Cursed Oak King",
            "enemy.boss_kelpie_lord" => "Kelpie Lord",
            _ => "Name-Eater Wyrm",
        };
    }

    /// <summary>
    /// Repeats every five chapters: chapters 1 and 6 give theme 0, chapters 2 and 7 give theme 1.
    /// </summary>
    public static int ThemeForWave(int wave)
        => Math.Max(0, (BossChapterForWave(wave) - 1) % 5);

    public static string BossAddType(int wave, int index)
        => EnemyTypeForTheme(ThemeForWave(wave), wave, index);

    /// <summary>
    /// Rules within each arm are tested top to bottom and the first match wins; in theme 1, index 7
    /// hits %11 first and yields the banshee. Theme 0 and any value outside 1–4 use the last arm,
    /// whose rules also unlock by wave: at wave 12, index 9 passes the 18 and 14 gates and matches
    /// 9 % 12 == 9. Negative indices give negative remainders and fall to each arm's last type.
    /// </summary>
    public static string EnemyTypeForTheme(int theme, int wave, int index)
    {
        return theme switch
        {
            1 => index % 11 == 7 ? "enemy.banshee"
                : index % 8 == 3 ? "enemy.barrow_spirit"
                : wave >= 10 && index % 10 == 4 ? "enemy.dead_eye_oathbow"
                : index % 5 == 2 ? "enemy.restless_warrior"
                : index % 4 == 1 ? "enemy.dead_eye"
                : "enemy.oathbreaker_wraith",
            2 => index % 13 == 8 ? "enemy.cursed_tree"
                : index % 9 == 4 ? "enemy.hostile_druid"
                : index % 7 == 2 ? "enemy.living_mist"
                : index % 5 == 1 ? "enemy.puca"
                : "enemy.sluagh_spirit",
            3 => index % 12 == 5 ? "enemy.sea_serpent"
                : index % 8 == 3 ? "enemy.kelpie"
                : index % 6 == 2 ? "enemy.drowned_dead"
                : index % 4 == 1 ? "enemy.will_o_wisp"
                : "enemy.cu_sidhe_hound",
            4 => index % 14 == 9 ? "enemy.fomorian_brute"
                : index % 10 == 6 ? "enemy.sea_serpent"
                : index % 7 == 4 ? "enemy.redcap"
                : index % 5 == 2 ? "enemy.battle_dullahan"
                : "enemy.bog_blight_walker",
            _ => wave >= 18 && index % 17 == 11 ? "enemy.fomorian_brute"
                : wave >= 14 && index % 13 == 8 ? "enemy.oathbreaker_wraith"
                : wave >= 10 && index % 12 == 9 ? "enemy.dead_eye_oathbow"
                : wave >= 11 && index % 11 == 7 ? "enemy.sluagh_spirit"
                : wave >= 9 && index % 10 == 6 ? "enemy.will_o_wisp"
                : wave >= 6 && index % 9 == 5 ? "enemy.redcap"
                : wave >= 5 && index % 8 == 3 ? "enemy.raven_swarm"
                : wave >= 4 && index % 7 == 6 ? "enemy.wild_boar"
                : wave >= 6 && index % 6 == 4 ? "enemy.battle_dullahan"
                : wave >= 2 && index % 5 == 2 ? "enemy.dead_eye"
                : wave >= 3 && index % 4 == 1 ? "enemy.cu_sidhe_hound"
                : "enemy.bog_blight_walker",
        };
    }

    /// <summary>
    /// This is 0 on boss and rival waves; EnemiesForNormalWave skips that check and sizes any wave
    /// as normal.
    /// </summary>
    public static int EnemiesForWave(int wave)
        => Math.Min(PlannedEnemiesForWave(wave), MaxTotalBodiesForWave(wave));

    public static int EnemiesForNormalWave(int wave)
        => Math.Min(PlannedNormalEnemiesForWave(wave), MaxTotalBodiesForWave(wave));

    public static int PlannedEnemiesForWave(int wave)
    {
        if (IsBossWave(wave) || IsRivalWave(wave))
            return 0;
        return PlannedNormalEnemiesForWave(wave);
    }

    /// <summary>
    /// The chapter is zero-based here. Chapters 0–2 use the early curve; from chapter 3 the steeper
    /// curve plus 350 per chapter past 2 applies. At wave 10 the curve is 1.73 and the linear part
    /// 66, so 22 × 1.73 + 66 = 104.06, rounded to 104. At wave 25 the curve is 5.44 and the linear
    /// part 315 + 66 + 350 = 731, giving 807.
    /// </summary>
    private static int PlannedNormalEnemiesForWave(int wave)
    {
        int chapter = Math.Max(0, (wave - 1) / WavesPerChapter);
        int waveInChapter = (wave - 1) % WavesPerChapter + 1;
        bool early = chapter <= 2;
        float curve = 1f + chapter * (early ? 0.55f : 0.82f) + (early ? chapter * chapter * 0.18f : chapter * chapter * 0.22f);
        int linearBodies = early
            ? chapter * 48 + waveInChapter * chapter * 9
            : chapter * 105 + waveInChapter * chapter * 22 + Math.Max(0, chapter - 2) * 350;
        int baseBodies = waveInChapter switch
        {
            1 => 14,
            2 => 22,
            3 => 32,
            4 => 46,
            5 => 62,
            6 => 82,
            _ => 140,
        };
        return (int)MathF.Round((baseBodies * curve + linearBodies)
            * Post50BodyCountMultiplier(wave) * LateWaveBodyCountGrowthMultiplier(wave) * LateWaveBodyCountMultiplier(wave));
    }

    /// <summary>
    /// There is no cap below wave 50. From wave 50 it is 2,000 plus 30 a wave, reaching 2,570 at
    /// wave 69. From wave 70 it is 2,600 plus 65 a wave, held at 3,600 from wave 86.
    /// </summary>
    public static int MaxTotalBodiesForWave(int wave)
        => wave < 50 ? int.MaxValue
            : wave < 70 ? 2_000 + (wave - 50) * 30
            : Math.Min(3_600, 2_600 + (wave - 70) * 65);

    public static int MaxConcurrentEnemiesForWave(int wave)
        => wave >= 50 ? (wave >= 70 ? 680 : 760) : 900;

    /// <summary>
    /// At wave 50 the plan is about 2,884 bodies against a cap of 2,000, which gives a fraction of
    /// about 0.31.
    /// </summary>
    public static float ThreatCompressionFraction(int wave)
    {
        int planned = PlannedEnemiesForWave(wave);
        if (planned <= 0)
            return 0f;
        int limited = Math.Min(planned, MaxTotalBodiesForWave(wave));
        return Math.Clamp(1f - limited / (float)planned, 0f, 0.88f);
    }

    /// <summary>
    /// At a fraction of 0.5 the three multipliers give health 1.425, damage 1.225 and speed 1.05;
    /// at the 0.88 ceiling they give 1.748, 1.396 and 1.088.
    /// </summary>
    public static float ThreatCompressionHealthMultiplier(int wave)
        => 1f + ThreatCompressionFraction(wave) * 0.85f;

    public static float ThreatCompressionDamageMultiplier(int wave)
        => 1f + ThreatCompressionFraction(wave) * 0.45f;

    public static float ThreatCompressionSpeedMultiplier(int wave)
        => 1f + ThreatCompressionFraction(wave) * 0.10f;

    /// <summary>
    /// Steps back past boss and rival waves, stopping at wave 1. For wave 8, waves 8 and 7 are
    /// skipped and wave 6 gives 82 bodies, so (82 × 0.82 + 14 + 18) = 99.24, rounded to 99. The
    /// result never drops below 24.
    /// </summary>
    public static int EventEnemiesForWave(int wave)
    {
        int planningWave = Math.Max(1, wave);
        while (planningWave > 1 && (IsBossWave(planningWave) || IsRivalWave(planningWave)))
            planningWave--;
        int baseCount = EnemiesForWave(planningWave);
        int milestone = Math.Max(0, wave / WavesPerChapter);
        float chapterScale = 1f + Post50Chapter(wave) * 0.10f + LateWaveChapter(wave) * 0.08f;
        return Math.Max(24, (int)MathF.Round((baseCount * 0.82f + 14f + milestone * 18) * chapterScale));
    }

    /// <summary>
    /// Index 0 always qualifies. At wave 50 the interval is 8 - 1 - round(0.61) = 6, so indices 0,
    /// 6 and 12 are chosen; it never goes below 2.
    /// </summary>
    public static bool ShouldEmpowerLargeEnemy(int wave, int index)
        => wave >= 50
           && index % Math.Max(2, 8 - Post50Chapter(wave) - (int)MathF.Round(ThreatCompressionFraction(wave) * 2f)) == 0;

    public static bool ShouldSpawnMiniBoss(int wave, int index)
        => wave >= 60 && index > 0 && index % MiniBossSpawnInterval(wave) == 0;

    /// <summary>
    /// From wave 60 the interval drops by 3 a wave, by 28 per late chapter and by up to 35 for
    /// compression, with a floor of 34; wave 60 without compression gives 260.
    /// </summary>
    public static int MiniBossSpawnInterval(int wave)
    {
        if (wave < 60)
            return int.MaxValue;
        int late = LateWaveChapter(wave);
        return Math.Max(34, 260 - Math.Max(0, wave - 60) * 3 - late * 28 - (int)MathF.Round(ThreatCompressionFraction(wave) * 40f));
    }

    /// <summary>
    /// Eight-wave blocks counted from wave 50 (waves 50–57 give 1), offset from the regular
    /// chapters, which begin at 49 and 57.
    /// </summary>
    public static int Post50Chapter(int wave)
        => wave >= 50 ? (wave - 50) / 8 + 1 : 0;

    public static int LateWaveChapter(int wave)
        => wave >= 70 ? (wave - 70) / WavesPerChapter + 1 : 0;

    /// <summary>
    /// Chapter 1 gives 1.11 and chapter 4 gives 1.37.
    /// </summary>
    public static float Post50BodyCountMultiplier(int wave)
    {
        int chapter = Post50Chapter(wave);
        return chapter > 0 ? 1f + chapter * 0.075f + MathF.Sqrt(chapter) * 0.035f : 1f;
    }

    public static float LateWaveBodyCountGrowthMultiplier(int wave)
    {
        int chapter = LateWaveChapter(wave);
        return chapter > 0 ? 1f + chapter * 0.09f + chapter * chapter * 0.008f : 1f;
    }

    /// <summary>
    /// Wave 70 is post-50 chapter 3 and late chapter 1, so 1 + 0.54 + 0.27 + 0.10 = 1.91.
    /// </summary>
    public static float Post50EnemyHealthMultiplier(int wave)
    {
        int chapter = Post50Chapter(wave);
        if (chapter <= 0)
            return 1f;
        return 1f + chapter * 0.18f + chapter * chapter * 0.03f + LateWaveChapter(wave) * 0.10f;
    }

    /// <summary>
    /// Waves 80–87 give 0.9 and waves 104–111 give 0.6; the value holds at 0.52 from wave 112.
    /// </summary>
    public static float LateWaveBodyCountMultiplier(int wave)
    {
        if (wave < 80)
            return 1f;
        int chapter = (wave - 80) / WavesPerChapter + 1;
        return Math.Max(0.52f, 1f - chapter * 0.10f);
    }

    /// <summary>
    /// Below wave 50 the chapter is 0, so this returns 1; chapter 1 gives 1.68.
    /// </summary>
    public static float Post50LargeEnemyScale(int wave)
    {
        int chapter = Post50Chapter(wave);
        return 1f + chapter * 0.58f + chapter * chapter * 0.10f;
    }

    /// <summary>
    /// Wave 70 gives 1 - 0.30 - 0.06 = 0.64.
    /// </summary>
    public static float Post50SpawnIntervalMultiplier(int wave)
    {
        return Math.Max(0.16f,
            1f - Post50Chapter(wave) * 0.10f - LateWaveChapter(wave) * 0.06f);
    }

    public static float Post50SpeedMultiplier(int wave)
    {
        // The speed bonus is capped at 1.45, so speed is at most 2.45 times the base.
        return 1f + Math.Min(1.45f, Post50Chapter(wave) * 0.13f + LateWaveChapter(wave) * 0.08f);
    }

    /// <summary>
    /// Wave 1 takes 20 + 0.42 + 3.65 = 24.07 s. The early bonus ends after wave 6, so wave 7 drops
    /// to 22.94 s. The 58 s cap first applies at wave 74.
    /// </summary>
    public static float TargetSpawnDurationSeconds(int wave)
    {
        int normalizedWave = Math.Max(1, wave);
        float earlyTempo = normalizedWave <= 6 ? 4.0f - normalizedWave * 0.35f : 0f;
        return Math.Min(58f, 20f + normalizedWave * 0.42f + earlyTempo
            + Post50Chapter(normalizedWave) * 1.8f + LateWaveChapter(normalizedWave) * 1.2f);
    }
}
