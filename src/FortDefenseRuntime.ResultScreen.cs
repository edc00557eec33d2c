using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Ends the run on the result screen. The run's checkpoint is discarded, its XP, deeds and
    /// unlock progress are banked once per run id and saved, its community record is queued, and
    /// the reward ceremony starts over the recap.
    /// </summary>
    private void ShowResult(bool victory)
    {
        _phase = victory ? GamePhase.Victory : GamePhase.Defeat;
        _endRunConfirmPending = false;
        _pendingRebind = null;
        _hudLayer.Visible = false;
        _upgradeLayer.Visible = false;
        _menuLayer.Visible = false;
        if (_automationToggleRow is not null)
        {
            _automationToggleRow.Visible = false;
        }

        if (_oghamGridLayer is not null)
        {
            _oghamGridLayer.Visible = false;
        }

        HideRunMenu();
        HideHoverInfo();
        // Both panels hide themselves outside the Playing phase.
        UpdateDamageMeter();
        UpdateBossVowTracker();

        // The saved next encounter belongs to a run that has now ended and cannot be resumed.
        DeleteRunCheckpoint("run_ended");
        BankRunRewards();
        var communityText = QueueCommunityRunRecord();
        var recap = BuildResultRecapText(communityText);

        _resultTitle.Text = victory
            ? $"Victory - {_clan.FortName} holds through Wave {_wave}"
            : _runEndedByChoice
                ? $"Run Ended by Oath at Wave {_wave}"
                : $"{_clan.FortName} Has Fallen at Wave {_wave}";
        _resultEmblem.Texture = Sprite(victory ? "ui.result.victory" : _runEndedByChoice ? "ui.result.oath_end" : "ui.result.defeat");
        _resultBody.Text = recap;
        _resultLayer.Visible = true;
        StartResultCeremony(recap, victory, _runEndedByChoice);
        AppendDiagnosticLog(victory ? "run_result:victory" : _runEndedByChoice ? "run_result:ended" : "run_result:defeat");
    }

    /// <summary>
    /// Adds the run's XP to the played clan, shares a spillover with recruited clans, advances
    /// deeds and unlocks, and remembers the run id so the same run never pays twice. The before
    /// and after values feed the ceremony. Saving is retried on a later result if it failed.
    /// </summary>
    private void BankRunRewards()
    {
        if (!_runRewardsGranted && !RunRewardsAlreadyApplied())
        {
            var clanId = _clan.Id;
            var calculation = CalculateRunXpBreakdown();
            var beforeLevel = ClanLevel(clanId);
            var beforeGlobal = EarnedGlobalOathPoints();
            var beforeMemory = EarnedClanMemoryPoints(clanId);
            _lastRunBeforeClanXp = _clanXpByClan.GetValueOrDefault(clanId);
            _clanXpByClan[clanId] = _lastRunBeforeClanXp + calculation.Total;
            _lastRunAlliedClanXp = ShareRunXpWithRecruitedClans(calculation.Total);
            ProgressPersistentObjectivesFromRun();
            RememberRewardedRun();

            var afterLevel = ClanLevel(clanId);
            var afterGlobal = EarnedGlobalOathPoints();
            var afterMemory = EarnedClanMemoryPoints(clanId);
            _lastRunXpCalculation = calculation;
            _lastRunXpGained = calculation.Total;
            _lastRunSelectedClanXp = calculation.Total;
            _lastRunDeedXp = calculation.DeedXp;
            _lastRunBestWaveXp = calculation.BestWaveXp;
            _lastRunAfterClanXp = _clanXpByClan[clanId];
            _lastRunBeforeClanLevel = beforeLevel;
            _lastRunAfterClanLevel = afterLevel;
            _lastRunLevelsGained = Math.Max(0, afterLevel - beforeLevel);
            _lastRunGlobalOathPointsGained = Math.Max(0, afterGlobal - beforeGlobal);
            _lastRunClanMemoryPointsGained = Math.Max(0, afterMemory - beforeMemory);
            _lastRunTalentPointsGained = _lastRunGlobalOathPointsGained + _lastRunClanMemoryPointsGained;
            _lastRunXpBreakdown = BuildRunXpBreakdown(calculation, _clan.DisplayName, beforeLevel, afterLevel, beforeGlobal, afterGlobal, beforeMemory, afterMemory);
            _runRewardsGranted = true;
        }

        if (!_runRewardsPersisted)
        {
            _runRewardsPersisted = SaveBestWaves() == Error.Ok;
        }
    }

    /// <summary>
    /// Recruited rival clans share a fifth of the run XP, more with Memory Ledger (+6%) and Major
    /// Oath Memory (+3% per rank), split evenly. Only clans already unlocked receive it, so the
    /// spillover never bypasses a clan's unlock objective.
    /// </summary>
    private int ShareRunXpWithRecruitedClans(int runXp)
    {
        var allies = _recruitedClanIds
            .Where(id => id != _clan.Id && IsClanUnlocked(id) && Clans.Any(clan => clan.Id == id))
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        if (allies.Count == 0 || runXp <= 0)
        {
            return 0;
        }

        var share = 0.2f + TalentRank("memory_ledger") * 0.06f + TalentRank("major_oath_memory") * 0.03f;
        var each = (int)MathF.Round(runXp * share / allies.Count);
        foreach (var id in allies)
        {
            _clanXpByClan[id] = _clanXpByClan.GetValueOrDefault(id) + each;
        }

        return each * allies.Count;
    }

    /// <summary>
    /// The recap is split into cards by its [b]Build[/b], [b]Damage[/b] and [b]Oaths &amp;
    /// Allies[/b] headers, in that order; the progression lines ride on the last card.
    /// </summary>
    private string BuildResultRecapText(string communityText)
    {
        var elapsed = TimeSpan.FromSeconds(Math.Max(0f, _runElapsedSeconds));
        var text = new StringBuilder();
        text.AppendLine($"[b]{EscapeBbcode(_clan.DisplayName)}[/b] - {EscapeBbcode(_clan.FortName)} | Wave {_wave} | Best {BestWaveForClan(_clan.Id)} | Kills {_kills} | {(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}");
        text.AppendLine();

        text.AppendLine("[b]Build[/b]");
        text.AppendLine($"Build: [color=#d8c38a]{EscapeBbcode(BuildIdentity())}[/color]");
        text.AppendLine($"Fort: {OwnedUpgradeRecap(OwnedFortUpgradeItems())}");
        text.AppendLine($"Champion: {OwnedUpgradeRecap(OwnedChampionUpgradeItems())}");
        text.AppendLine($"Passives: {OwnedUpgradeRecap(OwnedPassiveUpgradeItems())}");
        text.AppendLine($"Oath Embers spent {_embersSpentThisRun} | Rerolls used {_rerollsUsedThisRun}");
        text.AppendLine();

        text.AppendLine("[b]Damage[/b]");
        text.AppendLine($"Total damage {FormatCompactNumber(_totalDamageDealt)} | Critical hits {_criticalHits} | Largest kill burst {_largestKillBurst}");
        var denominator = Math.Max(1f, _totalDamageDealt);
        var sources = _damageBySource.Where(item => item.Value > 0f).OrderByDescending(item => item.Value).Take(5).ToList();
        text.AppendLine(sources.Count == 0
            ? "[color=#8ea0a8]No damage was recorded.[/color]"
            : "Top sources: " + string.Join(", ", sources.Select(item => $"{EscapeBbcode(item.Key)} {FormatCompactNumber(item.Value)} ({DamageMeterShare(item.Value / denominator)})")));
        var types = _damageByType.Where(item => item.Key != FortDamageType.Auto && item.Value > 0f).OrderByDescending(item => item.Value).Take(3).ToList();
        if (types.Count > 0)
        {
            text.AppendLine("Top types: " + string.Join(", ", types.Select(item => $"[color={ColorHex(DamageNumberColor(item.Key))}]{FortDamageTypeName(item.Key)}[/color] {DamageMeterShare(item.Value / denominator)}")));
        }

        if (_largestHitDamage > 0f)
        {
            text.AppendLine($"Largest hit: {FormatCompactNumber(_largestHitDamage)} from {EscapeBbcode(_largestHitSource)} ({FortDamageCategoryName(_largestHitCategory)} / {FortDamageTypeName(_largestHitType)})");
        }

        text.AppendLine();
        text.AppendLine("[b]Oaths & Allies[/b]");
        text.AppendLine($"Starting Vow: {EscapeBbcode(CurrentVow().Name)} | Bosses defeated {_bossesDefeated}");
        text.AppendLine(EscapeBbcode(BossVowRunSummary()));
        text.AppendLine(EscapeBbcode(OghamRunSummary()));
        text.AppendLine(_alliedChampions.Count == 0
            ? "Allied champions: none"
            : "Allied champions: " + EscapeBbcode(string.Join(", ", _alliedChampions.Select(ally => ally.Clan.Champion.Name))));
        text.AppendLine($"Named enemies slain {_namedEnemiesSlainThisRun}, spared {_namedEnemiesSparedThisRun} | Events {_completedEventIds.Count} | Realm Shifts {_completedRealmShiftIds.Count} | Wall breaches {_wallBreachesThisRun}");
        if (!string.IsNullOrEmpty(_lastRunXpBreakdown))
        {
            text.AppendLine();
            text.AppendLine(_lastRunXpBreakdown);
        }

        if (!string.IsNullOrWhiteSpace(communityText))
        {
            text.AppendLine(EscapeBbcode(communityText));
        }

        return text.ToString().TrimEnd();
    }

    private string OwnedUpgradeRecap(IEnumerable<(string Id, int Level)> owned)
    {
        var items = owned.Where(item => item.Level > 0).OrderByDescending(item => item.Level).ThenBy(item => UpgradeName(item.Id), StringComparer.Ordinal).ToList();
        if (items.Count == 0)
        {
            return "none";
        }

        // The longest builds are cut after eight entries so one card stays readable.
        var shown = string.Join(", ", items.Take(8).Select(item => $"{EscapeBbcode(UpgradeName(item.Id))} {item.Level}"));
        return items.Count > 8 ? $"{shown} +{items.Count - 8} more" : shown;
    }
}
