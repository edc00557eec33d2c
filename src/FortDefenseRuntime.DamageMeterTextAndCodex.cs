/*
 * Supplies the fort-defense runtime with enemy codex names and descriptions, starting-vow
 * selection, BBCode text for the damage meter, and small formatting helpers. The three
 * damage-meter builders take running totals keyed by source, by damage type, and by source paired
 * with type or category, along with elapsed time and an overall total. Each builder picks the
 * largest positive entries and formats them through shared row helpers, showing raw damage or
 * damage per second according to _damageMeterShowsDps. The control-binding helpers read the static
 * ControlDefinitions table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Ids shown in the enemy codex. Every id here has a matching case in EnemyCodexName, so a new
    /// enemy should be added to both.
    /// </summary>
    private static IReadOnlyList<string> EnemyCodexEntries() =>
    [
        "enemy.bog_blight_walker",
        "enemy.dead_eye",
        "enemy.cu_sidhe_hound",
        "enemy.battle_dullahan",
        "enemy.event_wolf",
        "enemy.event_dire_wolf",
        "enemy.wild_boar",
        "enemy.raven_swarm",
        "enemy.redcap",
        "enemy.will_o_wisp",
        "enemy.sluagh_spirit",
        "enemy.oathbreaker_wraith",
        "enemy.fomorian_brute",
        "enemy.restless_warrior",
        "enemy.hostile_druid",
        "enemy.banshee",
        "enemy.barrow_spirit",
        "enemy.puca",
        "enemy.cursed_tree",
        "enemy.living_mist",
        "enemy.kelpie",
        "enemy.drowned_dead",
        "enemy.sea_serpent",
        "enemy.boss_bog_titan",
        "enemy.boss_crowned_dullahan",
        "enemy.boss_banshee_matron",
        "enemy.boss_cursed_oak_king",
        "enemy.boss_kelpie_lord",
        "enemy.boss_name_eater_wyrm"
    ];

    /// <summary>
    /// Ids not matched here fall through to PlayerFacingIdentifier, so a missing entry still gets a
    /// readable name instead of the raw id.
    /// </summary>
    private static string EnemyCodexName(string id) => id switch
    {
        "enemy.bog_blight_walker" => "Bog Blight-Walker",
        "enemy.dead_eye" => "Dead Eye",
        "enemy.cu_sidhe_hound" => "Cú Sídhe Hound",
        "enemy.battle_dullahan" => "Battle Dullahan",
        "enemy.event_wolf" => "Ravenous Wolf",
        "enemy.event_dire_wolf" => "Dire Wolf Alpha",
        "enemy.wild_boar" => "Wild Boar",
        "enemy.raven_swarm" => "Raven Swarm",
        "enemy.redcap" => "Redcap Raider",
        "enemy.will_o_wisp" => "Will-o'-the-Wisp",
        "enemy.sluagh_spirit" => "Sluagh Spirit",
        "enemy.oathbreaker_wraith" => "Oathbreaker Wraith",
        "enemy.fomorian_brute" => "Fomorian Brute",
        "enemy.restless_warrior" => "Restless Warrior",
        "enemy.hostile_druid" => "Hostile Druid",
        "enemy.banshee" => "Banshee",
        "enemy.barrow_spirit" => "Barrow Spirit",
        "enemy.puca" => "Púca Trickster",
        "enemy.cursed_tree" => "Cursed Tree",
        "enemy.living_mist" => "Living Mist",
        "enemy.kelpie" => "Kelpie",
        "enemy.drowned_dead" => "Drowned Dead",
        "enemy.sea_serpent" => "Sea Serpent",
        "enemy.boss_bog_titan" => "Bog Titan",
        "enemy.boss_crowned_dullahan" => "Crowned Dullahan",
        "enemy.boss_banshee_matron" => "Banshee Matron",
        "enemy.boss_cursed_oak_king" => "Cursed Oak King",
        "enemy.boss_kelpie_lord" => "Kelpie Lord",
        "enemy.boss_name_eater_wyrm" => "Name-Eater Wyrm",
        _ => PlayerFacingIdentifier(id)
    };

    /// <summary>
    /// Only the boss ids get a specific description. Every other discovered id gets the generic
    /// text headed by its codex name.
    /// </summary>
    private static string EnemyCodexText(string id, bool discovered)
    {
        // Undiscovered enemies get the same placeholder whatever the id, so nothing about them is
        // revealed.
        if (!discovered)
        {
            return "Unknown enemy. Discover it in a run to reveal its record.";
        }

        return id switch
        {
            "enemy.boss_bog_titan" => "Bog Titan\nCreates targetable Root Hearts that restore it and hasten nearby enemies, then telegraphs erupting root lanes. Automated attacks prioritize the hearts and automated movement leaves marked lanes.",
            "enemy.boss_crowned_dullahan" => "Crowned Dullahan\nManifests a targetable Spectral Head before charging a wall lane. Destroying the head cancels the charge and briefly staggers the Dullahan.",
            "enemy.boss_banshee_matron" => "Banshee Matron\nSummons targetable Lament Echoes before a fort-wide keening pulse. Automated movement seeks the quiet circle; each surviving echo strengthens the pulse.",
            "enemy.boss_cursed_oak_king" => "Cursed Oak King\nRoots into damaged wall segments, draining them to restore itself. Automated attacks prioritize the targetable draining roots; Fire removes them faster, but every damage type remains viable.",
            "enemy.boss_kelpie_lord" => "Kelpie Lord\nBinds the battlefield with targetable Foam Fetters before an Undertow. Each surviving fetter strengthens the pull and fort damage.",
            "enemy.boss_name_eater_wyrm" => "Name-Eater Wyrm\nSuppresses the run's leading damage type while a targetable Name Fragment survives. Destroying the fragment restores the damage immediately.",
            _ => $"{EnemyCodexName(id)}\nKnown from the defense records. Watch its speed, health, resistance, and status interactions as waves scale."
        };
    }

    /// <summary>
    /// Falls back to the first vow when no vow has the selected id, so StartingVows must not be
    /// empty or the indexer throws.
    /// </summary>
    private StartingVowDefinition CurrentVow() =>
        StartingVows.FirstOrDefault(vow => vow.Id == _selectedVowId) ?? StartingVows[0];

    private void SelectStartingVow(string id)
    {
        // An unknown id is stored as "none". CurrentVow resolves that like any other id and
        // returns the first vow if none carries it.
        _selectedVowId = StartingVows.Any(vow => vow.Id == id) ? id : "none";
        PlaySfx("ui.confirm", 1f, 0.05);
        ShowClanSelect();
    }

    private static void StripDamageMeterButtonIcon(Button button)
    {
        button.Icon = null;
        button.AddThemeConstantOverride("icon_max_width", 0);
    }

    /// <summary>
    /// The button is styled, has its Pressed handler attached, and is added to root before it is
    /// returned, so callers only need the returned reference for later changes.
    /// </summary>
    private Button AddUpgradeButton(Container root, string name, string text, Action action)
    {
        var button = new Button
        {
            Name = name,
            Text = text,
            CustomMinimumSize = new Vector2(320, 38),
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        button.AddThemeFontSizeOverride("font_size", 11);
        StyleButton(button);
        button.Pressed += action;
        root.AddChild(button);
        return button;
    }

    /// <summary>
    /// Lists the four largest positive sources and folds the rest into one "Other sources" row.
    /// Shares are divided by total, not by the sum of the rows. For example, with sources 600, 300,
    /// 50, 30, 15 and 5 and a total of 1000, the rows show 0.6, 0.3, 0.05 and 0.03, and the
    /// remaining 20 becomes an Other row with share 0.02. In DPS mode each shown value is divided
    /// by elapsed.
    /// </summary>
    private string BuildDamageMeterSourcesText(
        string title,
        IReadOnlyDictionary<string, float> sourceTotals,
        IReadOnlyDictionary<(string Source, FortDamageType Type), float> sourceTypeTotals,
        IReadOnlyDictionary<(string Source, FortDamageCategory Category), float> sourceCategoryTotals,
        float elapsed,
        float total)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"[b]{title}[/b]");
        builder.AppendLine("[color=#d8c38a]Sources[/color]");
        var rows = sourceTotals
            .Where(item => item.Value > 0.0f)
            .OrderByDescending(item => item.Value)
            .Take(4)
            .ToList();
        var rowTotal = Math.Max(0.0f, sourceTotals.Where(item => item.Value > 0.0f).Sum(item => item.Value));
        // A floor of 1 keeps the shares finite when total is zero or tiny.
        var denominator = Math.Max(1.0f, total);

        foreach (var row in rows)
        {
            var value = _damageMeterShowsDps ? row.Value / elapsed : row.Value;
            // Each row is tagged with the type and category that contributed most to that source,
            // or Auto when the source has no positive split.
            var type = DominantDamageTypeForSource(row.Key, sourceTypeTotals);
            var category = DominantDamageCategoryForSource(row.Key, sourceCategoryTotals);
            builder.AppendLine(DamageMeterSourceLine(row.Key, category, type, value, row.Value / denominator, _damageMeterShowsDps));
        }

        // This is the positive damage from sources beyond the top four. The 0.5 threshold hides
        // leftovers too small to matter.
        var remainder = Math.Max(0.0f, rowTotal - rows.Sum(item => item.Value));
        if (remainder > 0.5f)
        {
            var value = _damageMeterShowsDps ? remainder / elapsed : remainder;
            builder.AppendLine(DamageMeterSourceLine("Other sources", FortDamageCategory.Auto, FortDamageType.Auto, value, remainder / denominator, _damageMeterShowsDps));
        }

        // TrimEnd removes the newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    private string BuildDamageMeterTypesText(
        string title,
        IReadOnlyDictionary<FortDamageType, float> typeTotals,
        IReadOnlyDictionary<(string Source, FortDamageType Type), float> sourceTypeTotals,
        float elapsed,
        float total)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"[b]{title}[/b]");
        builder.AppendLine("[color=#d8c38a]Damage Types[/color]");
        // Auto is excluded here because this builder uses Auto for its own remainder row below.
        var rows = typeTotals
            .Where(item => item.Key != FortDamageType.Auto && item.Value > 0.0f)
            .OrderByDescending(item => item.Value)
            .Take(5)
            .ToList();

        // When nothing is recorded, the method returns a single placeholder line and skips the
        // share calculation entirely.
        if (rows.Count == 0)
        {
            builder.Append("[color=#8ea0a8]No typed damage recorded yet.[/color]");
            return builder.ToString();
        }

        var rowTotal = Math.Max(0.0f, typeTotals.Where(item => item.Key != FortDamageType.Auto && item.Value > 0.0f).Sum(item => item.Value));
        var denominator = Math.Max(1.0f, total);
        foreach (var row in rows)
        {
            var value = _damageMeterShowsDps ? row.Value / elapsed : row.Value;
            // The detail shows up to two source names that dealt this type, each cut to 12
            // characters.
            var detail = TopSourceLabelsForType(row.Key, sourceTypeTotals, 2);
            builder.AppendLine(DamageMeterTypeLine(row.Key, value, row.Value / denominator, detail, _damageMeterShowsDps));
        }

        var remainder = Math.Max(0.0f, rowTotal - rows.Sum(item => item.Value));
        if (remainder > 0.5f)
        {
            var value = _damageMeterShowsDps ? remainder / elapsed : remainder;
            builder.AppendLine(DamageMeterTypeLine(FortDamageType.Auto, value, remainder / denominator, "Other sources", _damageMeterShowsDps));
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Produces a single summary line: the top source with its share, and the top type with its
    /// damage or DPS value.
    /// </summary>
    private string BuildDamageMeterCompactText(
        string title,
        IReadOnlyDictionary<string, float> sourceTotals,
        IReadOnlyDictionary<FortDamageType, float> typeTotals,
        IReadOnlyDictionary<(string Source, FortDamageType Type), float> sourceTypeTotals,
        IReadOnlyDictionary<(string Source, FortDamageCategory Category), float> sourceCategoryTotals,
        float elapsed,
        float total)
    {
        var topSource = sourceTotals
            .Where(item => item.Value > 0.0f)
            .OrderByDescending(item => item.Value)
            .FirstOrDefault();
        var topType = typeTotals
            .Where(item => item.Key != FortDamageType.Auto && item.Value > 0.0f)
            .OrderByDescending(item => item.Value)
            .FirstOrDefault();
        // On an empty sequence FirstOrDefault yields a default pair with Value 0 and a null key,
        // so this check also catches dictionaries with no positive entries.
        if (topSource.Value <= 0.0f && topType.Value <= 0.0f)
        {
            return $"[b]{title}[/b]\n[color=#8ea0a8]No damage recorded yet.[/color]";
        }

        var denominator = Math.Max(1.0f, total);
        var sourceType = topSource.Value > 0.0f ? DominantDamageTypeForSource(topSource.Key, sourceTypeTotals) : FortDamageType.Auto;
        var sourceCategory = topSource.Value > 0.0f ? DominantDamageCategoryForSource(topSource.Key, sourceCategoryTotals) : FortDamageCategory.Auto;
        // The label is truncated before escaping, so the 18-character limit counts the raw name
        // and not the added escape characters.
        var sourceText = topSource.Value > 0.0f
            ? $"{DamageMeterProfileChipName(sourceCategory, sourceType)} {EscapeBbcode(CompactMeterLabel(topSource.Key, 18))} {DamageMeterShare(topSource.Value / denominator)}"
            : "Source none";
        var typeText = topType.Value > 0.0f
            ? $"{DamageMeterTypeChipName(topType.Key)} {DamageMeterValue(_damageMeterShowsDps ? topType.Value / elapsed : topType.Value, _damageMeterShowsDps)}"
            : "Type none";
        return $"[b]{title}[/b]\n[color=#d8c38a]Top[/color] {sourceText} | {typeText}";
    }

    /// <summary>
    /// Returns the type with the largest positive total for the source, or Auto if there is none.
    /// OrderByDescending is stable, so on a tie the entry enumerated first wins.
    /// </summary>
    private static FortDamageType DominantDamageTypeForSource(
        string source,
        IReadOnlyDictionary<(string Source, FortDamageType Type), float> sourceTypeTotals)
    {
        var row = sourceTypeTotals
            .Where(item => item.Key.Source == source && item.Value > 0.0f)
            .OrderByDescending(item => item.Value)
            .FirstOrDefault();
        return row.Value > 0.0f ? row.Key.Type : FortDamageType.Auto;
    }

    private static FortDamageCategory DominantDamageCategoryForSource(
        string source,
        IReadOnlyDictionary<(string Source, FortDamageCategory Category), float> sourceCategoryTotals)
    {
        var row = sourceCategoryTotals
            .Where(item => item.Key.Source == source && item.Value > 0.0f)
            .OrderByDescending(item => item.Value)
            .FirstOrDefault();
        return row.Value > 0.0f ? row.Key.Category : FortDamageCategory.Auto;
    }

    /// <summary>
    /// Returns "No source split" when no source recorded positive damage of this type.
    /// </summary>
    private static string TopSourceLabelsForType(
        FortDamageType type,
        IReadOnlyDictionary<(string Source, FortDamageType Type), float> sourceTypeTotals,
        int count)
    {
        var labels = sourceTypeTotals
            .Where(item => item.Key.Type == type && item.Value > 0.0f)
            .OrderByDescending(item => item.Value)
            .Take(count)
            .Select(item => CompactMeterLabel(item.Key.Source, 12))
            .ToList();
        return labels.Count > 0 ? string.Join(", ", labels) : "No source split";
    }

    /// <summary>
    /// The result never exceeds maxChars. For example, "Oathbreaker Wraith" with a limit of 12
    /// becomes its first 9 characters plus "...", giving "Oathbreak...". Limits of 3 or less are
    /// cut plainly with no ellipsis.
    /// </summary>
    private static string CompactMeterLabel(string label, int maxChars)
    {
        if (label.Length <= maxChars)
        {
            return label;
        }

        return maxChars <= 3 ? label[..maxChars] : label[..(maxChars - 3)] + "...";
    }

    /// <summary>
    /// Alpha is ignored. Each channel is clamped to 0..1, scaled and rounded. For example, R 0.5
    /// gives 127.5, which MathF.Round takes to the even 128 and prints as "80".
    /// </summary>
    private static string ColorHex(Color color)
    {
        var red = (int)MathF.Round(Math.Clamp(color.R, 0.0f, 1.0f) * 255.0f);
        var green = (int)MathF.Round(Math.Clamp(color.G, 0.0f, 1.0f) * 255.0f);
        var blue = (int)MathF.Round(Math.Clamp(color.B, 0.0f, 1.0f) * 255.0f);
        return $"#{red:X2}{green:X2}{blue:X2}";
    }

    /// <summary>
    /// Applied to source names before they are placed inside the meter's BBCode strings.
    /// </summary>
    private static string EscapeBbcode(string text) =>
        text.Replace("[", "\\[", StringComparison.Ordinal)
            .Replace("]", "\\]", StringComparison.Ordinal);

    /// <summary>
    /// Values whose rounded magnitude is under 10000 print as whole numbers, for example 9999.4
    /// gives "9999". Larger values are scaled to K or M. For example, 25000 gives "25.00K" and
    /// 1500000 gives "1.500M". The branch is chosen from the rounded value, but the scaled figure
    /// uses the unrounded value. Abs lets negative values take the same branches. ToString uses the
    /// current culture, so the decimal separator can vary.
    /// </summary>
    private static string FormatCompactNumber(float value)
    {
        var rounded = MathF.Round(value);
        var magnitude = Math.Abs(rounded);
        if (magnitude < 10000.0f)
        {
            return rounded.ToString("0");
        }

        if (magnitude >= 1000000.0f)
        {
            return FormatFourSignificantDigits(value / 1000000.0f) + "M";
        }

        return FormatFourSignificantDigits(value / 1000.0f) + "K";
    }

    /// <summary>
    /// The decimal count shrinks as the integer part grows, so values from 1 to just under 1000
    /// show four significant digits, for example 1.500, 25.00 or 312.5.
    /// </summary>
    private static string FormatFourSignificantDigits(float value)
    {
        return Math.Abs(value) switch
        {
            >= 100.0f => value.ToString("0.0"),
            >= 10.0f => value.ToString("0.00"),
            _ => value.ToString("0.000")
        };
    }

    /// <summary>
    /// ToDictionary throws if two definitions share an action, so each action may appear only once
    /// in ControlDefinitions.
    /// </summary>
    private static Dictionary<ControlAction, Key> DefaultControlBindings() =>
        ControlDefinitions.ToDictionary(definition => definition.Action, definition => definition.DefaultKey);

    /// <summary>
    /// First throws when no definition matches, so every ControlAction passed here needs an entry
    /// in ControlDefinitions.
    /// </summary>
    private static ControlDefinition ControlDefinitionFor(ControlAction action) =>
        ControlDefinitions.First(definition => definition.Action == action);
}
