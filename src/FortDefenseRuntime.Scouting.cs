using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Rolls the Watch-Stone before a counted wave: each Scout Watch level gives a 10% chance, 50%
    /// at the cap. On success the upgrade layer shows the scouting report for that wave and its
    /// three preparations instead of starting the wave. Fast-forward simulation never scouts.
    /// </summary>
    private bool TryStartPreWaveScouting(int wave)
    {
        var level = _upgradeLevels.GetValueOrDefault("scout_watch");
        if (level <= 0 || _simulationFastForward)
        {
            return false;
        }

        if (_random.Next(100) >= Math.Min(50, level * 10))
        {
            return false;
        }

        _currentScoutingReport = BuildPreWaveScoutingReport(wave);
        _currentScoutingChoices.Clear();
        _currentScoutingChoices.AddRange(PreWaveScoutingChoices(_currentScoutingReport));
        _scoutedWave = wave;
        _preWaveScoutingActive = true;
        _phase = GamePhase.PreWaveScouting;
        _upgradeLayer.Visible = true;
        PlaySfx("scouting.watch_stone", 1f, 0.25);
        RenderUpgradePanel();
        AppendDiagnosticLog($"prewave_scouting:wave={wave}:{_currentScoutingReport.PrimaryThreat}");
        return true;
    }

    /// <summary>
    /// Shows the report and one button per preparation. The choice columns, owned grids and
    /// Continue stay hidden: a preparation must be chosen, and choosing it starts the wave.
    /// </summary>
    private void RenderPreWaveScoutingPanel()
    {
        var report = _currentScoutingReport;
        SetFortColumnVisible(false);
        SetChampionColumnVisible(false);
        SetPassiveColumnVisible(false);
        SetOwnedUpgradeGridsVisible(false);
        if (_continueButton != null)
        {
            _continueButton.Visible = false;
            _continueButton.Disabled = true;
        }

        _upgradeTitle.Text = report == null ? "Watch-Stone Report" : $"Watch-Stone Report - Wave {report.Wave}: {report.Title}";
        if (_scoutingReportText != null)
        {
            _scoutingReportText.Visible = true;
            _scoutingReportText.Text = report == null
                ? "[color=#8ea0a8]The watch-stone is clouded.[/color]"
                : $"[b][color=#f0d88f]{EscapeBbcode(report.Title)}[/color][/b]\n{EscapeBbcode(report.Summary)}\n\n"
                    + string.Join("\n", report.ThreatLines.Select(line => "• " + EscapeBbcode(line)));
        }

        SetScoutingChoiceRowVisible(true);
        for (var index = 0; index < _scoutingChoiceButtons.Count; index++)
        {
            var button = _scoutingChoiceButtons[index];
            if (index >= _currentScoutingChoices.Count)
            {
                button.Visible = false;
                continue;
            }

            var choice = _currentScoutingChoices[index];
            button.Visible = true;
            button.Disabled = false;
            button.Text = $"{choice.Title}\n{choice.Text}";
            ApplyButtonVisual(button, choice.IconKey, choice.Tooltip, true);
        }

        UpdateRerollButton();
        UpdateHud();
    }

    private void HidePreWaveScoutingPanel()
    {
        if (_scoutingReportText != null)
        {
            _scoutingReportText.Visible = false;
        }

        SetScoutingChoiceRowVisible(false);
    }

    private void SetScoutingChoiceRowVisible(bool visible)
    {
        if (_scoutingChoiceButtons.Count > 0 && _scoutingChoiceButtons[0].GetParent() is CanvasItem row)
        {
            row.Visible = visible;
        }
    }

    /// <summary>
    /// Commits a preparation to the scouted wave and starts that wave. The choice, the wave it
    /// applies to and the report's main threat stay active until the wave is cleared.
    /// </summary>
    private void ApplyPreWaveScoutingChoice(int index)
    {
        if (_phase != GamePhase.PreWaveScouting || index < 0 || index >= _currentScoutingChoices.Count)
        {
            return;
        }

        var choice = _currentScoutingChoices[index];
        _activeScoutingWave = _scoutedWave;
        _activeScoutingChoiceId = choice.Id;
        _activeScoutingThreat = _currentScoutingReport?.PrimaryThreat ?? PreWaveScoutingThreatKind.None;
        _lastScoutingChoiceText = $"{choice.Title}: {choice.Text}";
        _preWaveScoutingActive = false;
        PlaySfx("ui.confirm", 1f, 0.08);
        HidePreWaveScoutingPanel();
        AppendDiagnosticLog("prewave_scouting_choice:" + choice.Id);
        // StartNextCountedWave advances to the wave the report was made for.
        StartNextCountedWave();
    }

    /// <summary>
    /// Runs whenever a counted wave, boss or rival fight is cleared. Clearing the scouted wave
    /// through an Open Gate pays one Oath Ember; any preparation then ends. Without a preparation
    /// for this wave, old scouting text is cleared so it does not linger on later screens.
    /// </summary>
    private void GrantPreWaveScoutingClearReward()
    {
        if (_activeScoutingWave != _wave || string.IsNullOrEmpty(_activeScoutingChoiceId))
        {
            _lastScoutingChoiceText = string.Empty;
            return;
        }

        if (_activeScoutingChoiceId == ScoutingChoiceOpenGate)
        {
            _embers += 1;
            _lastScoutingChoiceText = "The open gate held: +1 Oath Ember for clearing the scouted wave.";
        }
        else
        {
            _lastScoutingChoiceText = $"The watch-stone's warning was heeded: Wave {_wave} is cleared.";
        }

        AppendDiagnosticLog("prewave_scouting_cleared:" + _activeScoutingChoiceId);
        _activeScoutingWave = -1;
        _activeScoutingChoiceId = string.Empty;
        _activeScoutingThreat = PreWaveScoutingThreatKind.None;
    }

    /// <summary>
    /// Ordinary enemies are named by their kind: the chapter roster name when the id is a chapter
    /// enemy, otherwise the codex name.
    /// </summary>
    private static string EnemyDisplayNameForScouting(string id)
    {
        return FortDefenseChapterCatalog.TryGetEnemy(id, out var chapterEnemy)
            ? chapterEnemy.DisplayName
            : EnemyCodexName(id);
    }

    /// <summary>
    /// Reads the planned make-up of a wave without spawning it. Rival and boss waves name their
    /// leader; other waves weigh the planned enemy kinds, and the largest attack family of at
    /// least 30% becomes the main threat, or Horde when none leads.
    /// </summary>
    private PreWaveScoutingReport BuildPreWaveScoutingReport(int wave)
    {
        var lines = new List<string>();
        if (TryGetChapterForWave(wave, out var chapter))
        {
            lines.Add($"Chapter: {chapter.DisplayName}");
        }

        if (IsRivalWave(wave))
        {
            var rival = RivalClanForWave(wave);
            var rivalName = rival?.DisplayName ?? "A rival clan";
            lines.Add($"Wave {wave}: {rivalName} sends its champion{(rival == null ? string.Empty : ", " + rival.Champion.Name)}, with a retinue.");
            return new PreWaveScoutingReport(wave, "Rival Oath", $"{rivalName} challenges the fort by oath. Defeat their champion and they may join the Fifth Peace.", "ui.scouting.watch_stone", PreWaveScoutingThreatKind.Rival, lines);
        }

        if (IsBossWave(wave))
        {
            var bosses = BossCountForWave(wave);
            lines.Add($"Wave {wave}: {bosses} boss{(bosses == 1 ? string.Empty : "es")}, with lesser enemies until the boss falls.");
            return new PreWaveScoutingReport(wave, BossNameForWave(wave), $"{BossNameForWave(wave)} comes with the next wave.", "ui.scouting.watch_stone", PreWaveScoutingThreatKind.Boss, lines);
        }

        var planned = FortDefenseWaveRules.EnemiesForNormalWave(wave);
        var kinds = new Dictionary<string, float>(StringComparer.Ordinal);
        var threats = new Dictionary<PreWaveScoutingThreatKind, float>();
        var total = 0f;
        foreach (var (index, weight) in WaveProfileSampleIndices(planned))
        {
            string name;
            FortDamageProfile profile;
            if (index % 3 != 0 && chapter != null)
            {
                // The same roster slot TryCreateChapterEnemy gives this index.
                var chapterEnemy = chapter.Enemies[(index + wave) % chapter.Enemies.Count];
                name = chapterEnemy.DisplayName;
                profile = chapterEnemy.DamageProfile;
            }
            else
            {
                var id = EnemyTypeForWave(wave, index, string.Empty);
                name = EnemyDisplayNameForScouting(id);
                profile = EnemyAttackDamageProfileForId(id);
            }

            total += weight;
            kinds[name] = kinds.GetValueOrDefault(name) + weight;
            var threat = ScoutingThreatForProfile(profile);
            threats[threat] = threats.GetValueOrDefault(threat) + weight;
        }

        var leading = threats.Where(item => item.Key != PreWaveScoutingThreatKind.Horde).OrderByDescending(item => item.Value).FirstOrDefault();
        var primary = total > 0f && leading.Value / total >= 0.3f ? leading.Key : PreWaveScoutingThreatKind.Horde;
        lines.Add($"Wave {wave}: about {planned} enemies.");
        if (total > 0f)
        {
            lines.Add("Most common: " + string.Join(", ", kinds.OrderByDescending(item => item.Value).Take(3).Select(item => $"{item.Key} {MathF.Round(item.Value / total * 100f)}%")));
            lines.Add("Attack families: " + string.Join(", ", threats.OrderByDescending(item => item.Value).Take(3).Select(item => $"{ScoutingThreatName(item.Key)} {MathF.Round(item.Value / total * 100f)}%")));
        }

        return new PreWaveScoutingReport(wave, ScoutingThreatName(primary), ScoutingThreatSummary(primary), ScoutingThreatIconKey(primary), primary, lines);
    }

    private static PreWaveScoutingThreatKind ScoutingThreatForProfile(FortDamageProfile profile)
    {
        if (profile.Category == FortDamageCategory.Siege || profile.Type == FortDamageType.Siege)
        {
            return PreWaveScoutingThreatKind.Siege;
        }

        if (profile.Type == FortDamageType.Frost)
        {
            return PreWaveScoutingThreatKind.Frost;
        }

        if (profile.Type == FortDamageType.Bleed)
        {
            return PreWaveScoutingThreatKind.Bleed;
        }

        if (profile.Type == FortDamageType.Spirit || profile.Category == FortDamageCategory.Spell)
        {
            return PreWaveScoutingThreatKind.Glamour;
        }

        return profile.Category == FortDamageCategory.Projectile ? PreWaveScoutingThreatKind.Ranged : PreWaveScoutingThreatKind.Horde;
    }

    private static string ScoutingThreatName(PreWaveScoutingThreatKind threat) => threat switch
    {
        PreWaveScoutingThreatKind.Siege => "Siege",
        PreWaveScoutingThreatKind.Glamour => "Glamour",
        PreWaveScoutingThreatKind.Ranged => "Ranged",
        PreWaveScoutingThreatKind.Frost => "Frost",
        PreWaveScoutingThreatKind.Bleed => "Bleed",
        PreWaveScoutingThreatKind.Boss => "Boss",
        PreWaveScoutingThreatKind.Rival => "Rival",
        _ => "Horde",
    };

    private static string ScoutingThreatSummary(PreWaveScoutingThreatKind threat) => threat switch
    {
        PreWaveScoutingThreatKind.Siege => "Siege-breakers lead the next wave. They will test the walls and the gate.",
        PreWaveScoutingThreatKind.Glamour => "Spirits and glamour-workers lead the next wave. Their attacks slip past plain armour.",
        PreWaveScoutingThreatKind.Ranged => "Ranged attackers lead the next wave. They will strike from beyond the walls.",
        PreWaveScoutingThreatKind.Frost => "Frost-bringers lead the next wave. Cold will slow the defenders.",
        PreWaveScoutingThreatKind.Bleed => "Blade-hungry raiders lead the next wave. Their wounds keep bleeding.",
        _ => "A broad tide of bodies comes next. Area damage and walls will matter most.",
    };

    private static string ScoutingThreatIconKey(PreWaveScoutingThreatKind threat) => threat switch
    {
        PreWaveScoutingThreatKind.Siege => "ui.scouting.threat_siege",
        PreWaveScoutingThreatKind.Glamour => "ui.scouting.threat_glamour",
        PreWaveScoutingThreatKind.Horde => "ui.scouting.threat_horde",
        _ => "ui.scouting.watch_stone",
    };

    /// <summary>
    /// The three preparations: Man the Walls guards the fort, Hunter's Marks expose the scouted
    /// threat, and Open the Gate lets enemies come faster for an ember when the wave is cleared.
    /// </summary>
    private static IEnumerable<PreWaveScoutingChoice> PreWaveScoutingChoices(PreWaveScoutingReport report)
    {
        var threat = ScoutingThreatName(report.PrimaryThreat);
        yield return new PreWaveScoutingChoice(
            ScoutingChoiceWallWatch,
            "Man the Walls",
            "The fort takes less damage during the scouted wave.",
            "ui.scouting.preparation_wall",
            $"Man the Walls\nDefenders crowd the palisade against the {threat} threat. The fort takes less damage during Wave {report.Wave}.");
        yield return new PreWaveScoutingChoice(
            ScoutingChoiceHunterMarks,
            "Hunter's Marks",
            "Marked enemies of the scouted wave take more damage.",
            "ui.scouting.preparation_hunter",
            $"Hunter's Marks\nScouts mark the {threat} threat before it arrives. Marked enemies take more damage during Wave {report.Wave}.");
        yield return new PreWaveScoutingChoice(
            ScoutingChoiceOpenGate,
            "Open the Gate",
            "Enemies come faster; clearing the wave grants +1 Oath Ember.",
            "ui.scouting.watch_stone",
            $"Open the Gate\nInvite the {threat} threat in early. Enemies move faster during Wave {report.Wave}, and clearing it grants +1 Oath Ember.");
    }
}
