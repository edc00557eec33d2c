/*
 * Builds the short text fragments shown by the boss-vow and enemy trackers, and runs a self-check
 * of the boss-vow tracker UI. The Top*Counts helpers rank tallies, ResistanceTrackerLine turns
 * per-type damage multipliers into weak and resist labels, and the Format* helpers share one
 * compact number style. The smoke routine changes live run state (phase, vow list, minimized
 * flag), drives the HUD through several states and reads the rendered tracker text back. It clears
 * the vows and the minimized flag again before returning its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Ranks by descending count, breaking ties by ordinal key order so the output is stable. Keys
    /// are BBCode-escaped because the result goes into rich text. Example: {a:3, b:3, c:5} with
    /// limit 2 gives "c x5, a x3".
    /// </summary>
    private static string TopTrackerCounts(Dictionary<string, float> counts, int limit)
    {
        if (counts.Count == 0) return "none";
        return string.Join(", ", counts
            .OrderByDescending(item => item.Value)
            .ThenBy(item => item.Key, StringComparer.Ordinal)
            .Take(limit)
            .Select(item => EscapeBbcode(item.Key) + " x" + FormatTrackerCount(item.Value)));
    }

    /// <summary>
    /// Uses the same ranking but has no key tiebreak, so equal counts keep the dictionary's
    /// enumeration order.
    /// </summary>
    private static string TopAttackTypeCounts(Dictionary<FortDamageType, float> counts, int limit)
    {
        if (counts.Count == 0) return "none";
        return string.Join(", ", counts
            .OrderByDescending(item => item.Value)
            .Take(limit)
            .Select(item => FortDamageTypeName(item.Key) + " x" + FormatTrackerCount(item.Value)));
    }

    private static string ResistanceTrackerLine(Dictionary<FortDamageType, float> damageTypeMultipliers, float plannedWeight)
    {
        // Each accumulated multiplier is divided by the planned weight, floored at 1, to get an
        // average; a total of 6.6 over weight 6 gives 1.1.
        List<(FortDamageType Type, float Value)> normalized = damageTypeMultipliers
            .Select(item => (item.Key, item.Value / MathF.Max(1.0f, plannedWeight)))
            .ToList();
        // Only averages above 1.03 count as weaknesses, and the strongest two are kept; 1.1 shows
        // as +10%.
        IEnumerable<string> weak = normalized
            .Where(item => item.Value > 1.03f)
            .OrderByDescending(item => item.Value)
            .Take(2)
            .Select(item => $"{FortDamageTypeName(item.Type)} +{MathF.Round((item.Value - 1.0f) * 100.0f)}%");
        // Averages below 0.97 are resistances, and the lowest two are listed, so 0.8 shows as
        // -20%. Values between the two thresholds appear in neither list.
        IEnumerable<string> resisted = normalized
            .Where(item => item.Value < 0.97f)
            .OrderBy(item => item.Value)
            .Take(2)
            .Select(item => $"{FortDamageTypeName(item.Type)} -{MathF.Round((1.0f - item.Value) * 100.0f)}%");
        string weakText = string.Join(", ", weak);
        string resistText = string.Join(", ", resisted);
        if (string.IsNullOrEmpty(weakText) && string.IsNullOrEmpty(resistText))
        {
            return "Resist: mostly neutral";
        }

        // An empty half is dropped, so the result is Resist-only, Weak-only, or both joined by a
        // bar.
        return string.IsNullOrEmpty(weakText) ? "Resist: " + resistText : string.IsNullOrEmpty(resistText) ? "Weak: " + weakText : "Weak: " + weakText + " | Resist: " + resistText;
    }

    private static string FormatTrackerCount(float value)
    {
        // Rounds to a whole count before formatting, so 2.6 prints as 3.
        return FormatTrackerNumber(MathF.Round(value));
    }

    /// <summary>
    /// Precision shrinks as magnitude grows: 1530 prints as 1.5k, 245.7 as 246, 12.34 as 12.3 and
    /// 3.456 as 3.46.
    /// </summary>
    private static string FormatTrackerNumber(float value)
    {
        float abs = MathF.Abs(value);
        if (abs >= 1000.0f) return $"{value / 1000.0f:0.#}k";
        if (abs >= 100.0f) return value.ToString("0");
        if (abs >= 10.0f) return value.ToString("0.#");
        return value.ToString("0.##");
    }

    private static string FormatTrackerPercent(float value)
    {
        // Takes a fraction, so 0.42 becomes 42%.
        return $"{MathF.Round(value * 100.0f)}%";
    }

    /// <summary>
    /// Counts broken vows across the whole list but names only the last four; with six vows, vows
    /// three to six are named.
    /// </summary>
    private string BossVowRunSummary()
    {
        if (_bossVows.Count == 0) return "Boss Vows: none sworn";
        int broken = _bossVows.Count(vow => vow.Broken);
        IEnumerable<string> names = _bossVows
            .TakeLast(4)
            .Select(vow => vow.Broken ? vow.Definition.Name + " (broken)" : vow.Definition.Name);
        return $"Boss Vows: {_bossVows.Count} sworn, {broken} broken\n{string.Join(" | ", names)}";
    }

    /// <summary>
    /// Returns false at the first failed check. Those early returns skip the cleanup at the end, so
    /// the vow list and minimized flag keep whatever state the check left.
    /// </summary>
    public bool RunBossVowTrackerSmoke()
    {
        StartClanForSmoke("clan.ri");
        _phase = GamePhase.Playing;
        _bossVows.Clear();
        _bossVowTrackerMinimized = false;
        CacheCountedWaveEnemyProfile();
        UpdateHud(true);
        ChapterEnemyDefinition eliteEnemy = FortDefenseChapterCatalog.Chapters
            .SelectMany(chapter => chapter.Enemies)
            .First(enemy => enemy.Role != ChapterEnemyRole.Elite);
        if (_bossVowTrackerLayer?.Visible != true || _bossVowTrackerText?.Visible != true)
        {
            return false;
        }

        // With no vows, the tracker must show the empty-vow notice and the planned current-wave
        // enemy list, and must contain no raw "clan." ids. The tracker display name for a
        // constructed enemy must also equal its catalog display name.
        string normalPlannedText = GetUiText("BossVowTrackerText");
        if (!normalPlannedText.Contains("No boss vows sworn", StringComparison.OrdinalIgnoreCase) ||
            !normalPlannedText.Contains("Current Wave Enemies", StringComparison.OrdinalIgnoreCase) ||
            !normalPlannedText.Contains("Planned", StringComparison.OrdinalIgnoreCase) ||
            normalPlannedText.Contains("clan.", StringComparison.OrdinalIgnoreCase) ||
            EnemyTrackerDisplayName(new EnemyState(eliteEnemy.EnemyId, eliteEnemy.DisplayName, FortPosition, 100.0f, 50.0f, 10.0f, 50.0f, 16.0f, Colors.White)) != eliteEnemy.DisplayName)
        {
            return false;
        }

        // Adds two catalog vows bound to the current wave; the tracker text must then list boon
        // and burden sections and name the seed hoard vow.
        _bossVows.Add(new BossVowState(FortDefenseBossVowCatalog.Get("seed_hoard"), _wave));
        _bossVows.Add(new BossVowState(FortDefenseBossVowCatalog.Get("unbroken_wall"), _wave));
        UpdateHud(true);
        if (_bossVowTrackerLayer?.Visible != true || _bossVowTrackerText?.Visible != true)
        {
            return false;
        }

        string visibleText = GetUiText("BossVowTrackerText");
        if (!visibleText.Contains("Active Boons", StringComparison.OrdinalIgnoreCase) ||
            !visibleText.Contains("Active Burdens", StringComparison.OrdinalIgnoreCase) ||
            !visibleText.Contains("Vow of the Seed Hoard", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Minimizing must hide the text body and set the button label to "+". The second toggle
        // restores the expanded state before the multiplier checks.
        ToggleBossVowTrackerMinimized();
        if (_bossVowTrackerText?.Visible != false || !GetUiText("BossVowTrackerMinimizeButton").Contains("+", StringComparison.Ordinal))
        {
            return false;
        }

        ToggleBossVowTrackerMinimized();

        // Multipliers are sampled before and after breaking the vows with a wall-breach condition.
        // Passing requires repair to fall, enemy damage to rise, and the text to show BROKEN with
        // the +14% damage line.
        float intactRepair = BossVowRepairMultiplier();
        float intactDamage = BossVowEnemyDamageMultiplier();
        BreakBossVows(BossVowBreachCondition.WallBreached, "smoke breach");
        float brokenRepair = BossVowRepairMultiplier();
        float brokenDamage = BossVowEnemyDamageMultiplier();
        UpdateBossVowTracker();
        bool brokenSummaryVisible = GetUiText("BossVowTrackerText").Contains("BROKEN", StringComparison.OrdinalIgnoreCase) &&
            GetUiText("BossVowTrackerText").Contains("+14% damage", StringComparison.OrdinalIgnoreCase);
        bool passed = brokenSummaryVisible && intactRepair > brokenRepair && brokenDamage > intactDamage;

        // This cleanup runs whether or not the final check passed.
        _bossVows.Clear();
        _bossVowTrackerMinimized = false;
        UpdateBossVowTracker();
        return passed;
    }
}
