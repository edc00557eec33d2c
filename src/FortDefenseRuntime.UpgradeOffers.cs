/*
 * Builds and handles the between-wave reward screens: the fort, champion and passive upgrade
 * choice buttons, the grids of owned upgrades, rerolls, passive rarity rolls and boss vow offers.
 * Offers are picked by sorting candidates on a seeded hash score. `_upgradeOfferSeed` is reset by
 * `AdvanceUpgradeOfferSeed` or a reroll, and the score also depends on wave, track and id. Two
 * sets record offered and skipped ids, and later selections push skipped ids behind unseen ones. A
 * picked choice is routed by `_phase` through `ApplyPresentedUpgrade`. Swearing a boss vow and
 * pressing continue both end in `BeginNextWave`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime
{
    public partial class FortDefenseRuntime : Control
    {
        /// <summary>
        /// Fills buttons in order from choices. Buttons past the end of choices are hidden, and
        /// choices past the button count are never shown. In the major phase a button is disabled
        /// only by `CanApplyMajorUpgrade`. Otherwise it is disabled when `CanApplyNormalUpgrade`
        /// fails, or when no embers are left and the id is not a realm shift reward.
        /// </summary>
        private void RenderChoiceButtons(IReadOnlyList<Button> buttons, IReadOnlyList<string> choices, string trackLabel)
        {
            for (var i = 0; i < buttons.Count; i++)
            {
                var button = buttons[i];
                if (i >= choices.Count)
                {
                    button.Visible = false;
                    continue;
                }

                var id = choices[i];
                var major = _phase == GamePhase.MajorUpgrade;
                var realmShift = FortDefenseRealmShiftRewards.IsReward(id);
                var passive = _passiveUpgradeLevels.ContainsKey(id);
                // Rarity only matters for passives and comes from the rarities stored for the
                // current offer.
                var rarity = passive ? CurrentPassiveRarity(id) : PassiveRarity.Default;
                var nextLevel = UpgradeLevelFor(id) + 1;
                var tags = $"Works with: {string.Join(", ", UpgradeTags(id))}";
                button.Visible = true;
                button.Disabled = major ? !CanApplyMajorUpgrade(id) : (!realmShift && _embers <= 0) || !CanApplyNormalUpgrade(id);
                // A passive shows current level and level after taking it, e.g. a Blue offer at
                // level 3 reads "Lv 3>6" since Blue weighs 3. A major shows next level over its
                // cap, except "renewed_oath", which shows no cap.
                button.Text = passive
                    ? $"{UpgradeName(id)} Lv {UpgradeLevelFor(id)}>{UpgradeLevelFor(id) + PassiveRarityWeight(rarity)}: {PassiveIncrementText(id, rarity)}\n{tags}"
                    : major
                        ? $"{UpgradeName(id)} Lv {nextLevel}{(id == "renewed_oath" ? string.Empty : $"/{MaxMajorUpgradeLevel(id)}")}: {UpgradeShortText(id)}\n{tags}"
                        : $"{UpgradeName(id)} Lv {nextLevel}: {UpgradeShortText(id)}\n{tags}";
                ApplyButtonVisual(button, UpgradeIcon(id), UpgradeTooltipText(id, trackLabel, passive, rarity, major, 0), true);
                // Passives are tinted by offer rarity, other upgrades by the level they would
                // reach.
                if (passive)
                    ApplyPassiveRarityVisual(button, rarity);
                else
                    ApplyUpgradeLevelVisual(button, id, nextLevel);
            }
        }

        private void RenderOwnedUpgradeGrids()
        {
            RenderOwnedUpgradeGrid(_ownedFortUpgradeGrid, OwnedFortUpgradeItems(), "OwnedFortUpgrade");
            RenderOwnedUpgradeGrid(_ownedChampionUpgradeGrid, OwnedChampionUpgradeItems(), "OwnedChampionUpgrade");
            RenderOwnedUpgradeGrid(_ownedPassiveUpgradeGrid, OwnedPassiveUpgradeItems(), "OwnedPassiveUpgrade");
        }

        /// <summary>
        /// Rebuilds a grid from scratch. Children are removed before QueueFree so the grid is empty
        /// at once, because QueueFree only frees at the end of the frame. The grid, its parent
        /// wrapper and a sibling label named after the grid share one visibility. That visibility
        /// is off while the grids are suppressed or nothing is owned.
        /// </summary>
        private void RenderOwnedUpgradeGrid(GridContainer? grid, IEnumerable<(string Id, int Level)> ownedItems, string namePrefix)
        {
            if (grid == null)
                return;
            foreach (var child in grid.GetChildren())
            {
                grid.RemoveChild(child);
                child.QueueFree();
            }

            // Sorted first by upgrade group (see `OwnedUpgradeSortOrder`), then by display name
            // with ordinal comparison, so the order is stable between renders.
            var visibleItems = ownedItems
                .Where(item => item.Level > 0)
                .OrderBy(item => OwnedUpgradeSortOrder(item.Id))
                .ThenBy(item => UpgradeName(item.Id), StringComparer.Ordinal)
                .ToList();
            var visible = !_ownedUpgradeGridsSuppressed && visibleItems.Count > 0;
            grid.Visible = visible;
            if (grid.GetParent() is CanvasItem wrapper)
                wrapper.Visible = visible;
            // Looks for the label only among the direct children of the grid's grandparent; a
            // missing label is skipped.
            var diagnosticsLabel = grid.GetParent()?.GetParent()?.FindChild($"{grid.Name}Label", false, false) as CanvasItem;
            if (diagnosticsLabel != null)
                diagnosticsLabel.Visible = visible;
            foreach (var (id, level) in visibleItems)
            {
                var button = new Button
                {
                    Name = $"{namePrefix}_{SafeName(id)}Button",
                    Text = level.ToString(),
                    CustomMinimumSize = new Vector2(52, 42),
                    FocusMode = Control.FocusModeEnum.None,
                };
                // A smaller font is used once the level reaches 100, so
                // larger numbers fit the 52x42 button.
                button.AddThemeFontSizeOverride("font_size", level >= 100 ? 9 : 11);
                // Tooltip gets the owned level and no track label, unlike the offer buttons, which
                // pass level 0.
                ApplyButtonVisual(button, UpgradeIcon(id), UpgradeTooltipText(id, null, false, PassiveRarity.Default, false, level), true);
                button.AddThemeConstantOverride("icon_max_width", 30);
                StyleButton(button);
                grid.AddChild(button);
            }
        }

        /// <summary>
        /// Yields owned fort items in three passes: normal fort ids, then realm shift rewards (both
        /// read from `_upgradeLevels`), then major fort and mythic oath ids from
        /// `_majorUpgradeLevels`. Ids missing from a dictionary count as level 0 and are skipped.
        /// </summary>
        private IEnumerable<(string Id, int Level)> OwnedFortUpgradeItems()
        {
            foreach (var id in FortUpgradeIds())
            {
                var level = _upgradeLevels.GetValueOrDefault(id, 0);
                if (level > 0)
                    yield return (id, level);
            }

            foreach (var id in FortDefenseRealmShiftRewards.RewardIds)
            {
                var level = _upgradeLevels.GetValueOrDefault(id, 0);
                if (level > 0)
                    yield return (id, level);
            }

            foreach (var id in MajorFortUpgradeIds().Concat(MythicOathIds()))
            {
                var level = _majorUpgradeLevels.GetValueOrDefault(id, 0);
                if (level > 0)
                    yield return (id, level);
            }
        }

        /// <summary>
        /// Normal champion levels come from `_championUpgradeLevels`, major champion levels from
        /// `_majorUpgradeLevels`.
        /// </summary>
        private IEnumerable<(string Id, int Level)> OwnedChampionUpgradeItems()
        {
            foreach (var id in ChampionUpgradeIds())
            {
                var level = _championUpgradeLevels.GetValueOrDefault(id, 0);
                if (level > 0)
                    yield return (id, level);
            }

            foreach (var id in MajorChampionUpgradeIds())
            {
                var level = _majorUpgradeLevels.GetValueOrDefault(id, 0);
                if (level > 0)
                    yield return (id, level);
            }
        }

        private IEnumerable<(string Id, int Level)> OwnedPassiveUpgradeItems()
        {
            foreach (var id in PassiveUpgradeIds())
            {
                var level = _passiveUpgradeLevels.GetValueOrDefault(id, 0);
                if (level > 0)
                    yield return (id, level);
            }
        }

        /// <summary>
        /// Ranks an id by the first list that contains it: fort 0, champion 1, passive 2, major
        /// fort 3, major champion 4, mythic oath 5. Ids in none of these lists get 9 and sort last.
        /// </summary>
        private static int OwnedUpgradeSortOrder(string id)
        {
            if (FortUpgradeIds().Contains(id, StringComparer.Ordinal))
                return 0;
            if (ChampionUpgradeIds().Contains(id, StringComparer.Ordinal))
                return 1;
            if (PassiveUpgradeIds().Contains(id, StringComparer.Ordinal))
                return 2;
            if (MajorFortUpgradeIds().Contains(id, StringComparer.Ordinal))
                return 3;
            if (MajorChampionUpgradeIds().Contains(id, StringComparer.Ordinal))
                return 4;
            return MythicOathIds().Contains(id, StringComparer.Ordinal) ? 5 : 9;
        }

        /// <summary>
        /// Checks run in priority order, so a boss vow or named enemy fate phase wins over any
        /// active reward flag. Plain progression is the fallback when no flag is set.
        /// </summary>
        private string UpgradePanelHeaderIconKey()
        {
            if (_phase == GamePhase.BossVow)
                return "ui.icon.oaths";
            if (_phase == GamePhase.NamedEnemyFate)
                return "ui.icon.allies";
            if (_phase == GamePhase.MajorUpgrade || _conversionOathRewardActive || _damageConversionOathRewardActive)
                return "ui.icon.oaths";
            if (_realmShiftRewardActive)
                return "ui.icon.scouting";
            return _fortDefenseRewardActive ? "ui.icon.build" : "ui.icon.progression";
        }

        /// <summary>
        /// Indexes outside the list are ignored. For a named enemy fate, "named_fate_spare" maps to
        /// option 1 and every other id to 0.
        /// </summary>
        private void ApplyPresentedUpgrade(IReadOnlyList<string> choices, int index)
        {
            if (index < 0 || index >= choices.Count)
                return;
            if (_phase == GamePhase.NamedEnemyFate)
            {
                ApplyNamedEnemyFateChoice(choices[index] == "named_fate_spare" ? 1 : 0);
                return;
            }
            if (_phase == GamePhase.BossVow)
            {
                ApplyBossVowChoice(choices[index]);
                return;
            }
            if (_phase == GamePhase.MajorUpgrade)
                ApplyMajorUpgrade(choices[index]);
            else
                ApplyUpgrade(choices[index]);
        }

        /// <summary>
        /// Removes duplicate ids (ordinal), then takes the `count` lowest scores. The deduplicated
        /// list is passed to the scorer so the skipped-offer check sees the same pool.
        /// </summary>
        private IEnumerable<string> SelectUpgradeChoices(IEnumerable<string> eligible, int wave, bool? champion = null, int count = 1)
        {
            var candidates = eligible.Distinct(StringComparer.Ordinal).ToList();
            return candidates
                .OrderBy(id => UpgradeOfferScore(id, wave, champion, candidates))
                .Take(count);
        }

        /// <summary>
        /// The realm's stone cache, when it passes `CanApplyRealmEchoReward`, always takes the
        /// first slot. Scored picks fill the rest up to three. If the stone is eligible, 2 more are
        /// picked; if not, 3. A small pool yields fewer.
        /// </summary>
        private IEnumerable<string> SelectRealmEchoChoices(string realmId, int wave)
        {
            var candidates = FortDefenseRealmShiftRewards.ChoicesForRealm(realmId)
                .Where(CanApplyRealmEchoReward)
                .ToList();
            var stone = FortDefenseRealmShiftRewards.StoneCacheForRealm(realmId);
            var choices = new List<string>(3);
            if (candidates.Remove(stone))
                choices.Add(stone);
            choices.AddRange(SelectUpgradeChoices(candidates, wave, false, 3 - choices.Count));
            return choices;
        }

        private void AdvanceUpgradeOfferSeed(int salt = 0)
        {
            // `_random.Next(0, int.MaxValue)` is non-negative and the mask clears the hash sign
            // bit, so the XOR is never negative. The salt lets callers in the same game state get
            // different seeds.
            _upgradeOfferSeed = _random.Next(0, int.MaxValue) ^ (StableChoiceHash($"{_clan.Id}:offers:{_wave}:{_kills}:{_bossesDefeated}:{_luck}:{salt}") & 0x7fffffff);
        }

        /// <summary>
        /// Current choices are marked skipped before the new seed is drawn, so the re-render pushes
        /// them behind unseen candidates. The hash uses the reroll count after the decrement.
        /// </summary>
        private void RerollUpgradeChoices()
        {
            if (!CanRerollUpgradeChoices())
                return;

            MarkCurrentUpgradeChoicesSkipped();
            SetRerolls(_rerolls - 1);
            _rerollsUsedThisRun += 1;
            // Uses the same non-negative XOR as `AdvanceUpgradeOfferSeed`, with a "reroll" key
            // instead of "offers".
            _upgradeOfferSeed = _random.Next(0, int.MaxValue) ^ (StableChoiceHash($"{_clan.Id}:reroll:{_wave}:{_rerolls}:{_kills}") & 0x7fffffff);
            PlaySfx("upgrade.reroll", 1.0f, 0.12);
            RenderUpgradePanel();
        }

        /// <summary>
        /// Scouting, named enemy fate and boss vow phases cannot be left from here; those screens
        /// move on through their own choices. Leaving a normal upgrade screen with embers unspent
        /// counts the shown choices as skipped.
        /// </summary>
        private void ContinueUpgradeScreen()
        {
            if (_phase == GamePhase.PreWaveScouting)
                return;
            if (_phase == GamePhase.NamedEnemyFate || _phase == GamePhase.BossVow)
                return;
            if (_phase == GamePhase.Upgrade && _embers > 0)
                MarkCurrentUpgradeChoicesSkipped();
            // A pre-wave upgrade screen ends by restoring embers to the pending starting amount
            // before the wave begins.
            if (_preWaveUpgradeActive)
            {
                _preWaveUpgradeActive = false;
                _embers = _pendingStartingEmbers;
            }
            BeginNextWave();
        }

        /// <summary>
        /// Records ids as seen without marking them skipped, so they don't count as unseen
        /// candidates later.
        /// </summary>
        private void RememberOfferedUpgradeChoices()
        {
            foreach (var id in _currentFortChoices.Concat(_currentChampionChoices).Concat(_currentPassiveChoices))
                _offeredUpgradeIds.Add(id);
        }

        /// <summary>
        /// A skipped id is also recorded as offered, so `ShouldDeprioritizeSkippedUpgrade` never
        /// treats it as an unseen alternative.
        /// </summary>
        private void MarkCurrentUpgradeChoicesSkipped()
        {
            foreach (var id in _currentFortChoices.Concat(_currentChampionChoices).Concat(_currentPassiveChoices))
            {
                _skippedUpgradeOfferIds.Add(id);
                _offeredUpgradeIds.Add(id);
            }
        }

        private void AddRerolls(int amount)
        {
            SetRerolls(_rerolls + amount);
        }

        /// <summary>
        /// Every change goes through this clamp, so `AddRerolls` with a large or negative amount
        /// keeps the count in 0 to `MaxRerolls`.
        /// </summary>
        private void SetRerolls(int amount)
        {
            _rerolls = Math.Clamp(amount, 0, MaxRerolls);
        }

        private void ClampRerolls()
        {
            SetRerolls(_rerolls);
        }

        /// <summary>
        /// Clamps first so the count check uses a valid value. Normal upgrade screens also need
        /// embers; major screens do not. At least one choice must be on screen.
        /// </summary>
        private bool CanRerollUpgradeChoices()
        {
            ClampRerolls();
            return _rerolls > 0
                && !_realmShiftRewardActive
                && (_phase == GamePhase.Upgrade || _phase == GamePhase.MajorUpgrade)
                && (_phase == GamePhase.MajorUpgrade || _embers > 0)
                && (_currentFortChoices.Count > 0 || _currentChampionChoices.Count > 0 || _currentPassiveChoices.Count > 0);
        }

        /// <summary>
        /// Visibility and enablement are separate: the button stays visible with zero rerolls but
        /// is disabled. It is hidden during the upgrade summary, realm shift rewards and any phase
        /// other than the two upgrade phases.
        /// </summary>
        private void UpdateRerollButton()
        {
            if (_rerollButton == null)
                return;
            ClampRerolls();
            _rerollButton.Visible = !_upgradeSummaryActive && (_phase == GamePhase.Upgrade || _phase == GamePhase.MajorUpgrade) && !_realmShiftRewardActive;
            _rerollButton.Disabled = !CanRerollUpgradeChoices();
            _rerollButton.Text = $"Reroll Options ({_rerolls})";
            UpdateOghamGridButton();
            ApplyUpgradeChoiceLayout();
        }

        /// <summary>
        /// The column is taken to be the parent of the first button. Nothing happens without
        /// buttons or when that parent is not a CanvasItem.
        /// </summary>
        private void SetPassiveColumnVisible(bool visible)
        {
            if (_passiveUpgradeButtons.Count == 0)
                return;
            if (_passiveUpgradeButtons[0].GetParent() is CanvasItem column)
                column.Visible = visible;
        }

        private void SetFortColumnVisible(bool visible)
        {
            if (_fortUpgradeButtons.Count == 0)
                return;
            if (_fortUpgradeButtons[0].GetParent() is CanvasItem column)
                column.Visible = visible;
        }

        private void SetChampionColumnVisible(bool visible)
        {
            if (_championUpgradeButtons.Count == 0)
                return;
            if (_championUpgradeButtons[0].GetParent() is CanvasItem column)
                column.Visible = visible;
        }

        /// <summary>
        /// Negative values move an upgrade up the offer order while its prerequisite is owned.
        /// `blood_axe` and `flaming_axe` only get the boost while the other one is unowned.
        /// `wolf_sidhe_bond` is boosted by owning either `wolf_alpha` or `wolf_moon_howl`.
        /// </summary>
        private int ConditionalPriority(string id)
        {
            return id switch
            {
                "druid_focus" when _upgradeLevels["druid_circle"] > 0 => -10,
                "druid_stormcall" when _upgradeLevels["druid_circle"] > 0 => -10,
                "druid_menders" when _upgradeLevels["druid_circle"] > 0 => -7,
                "warrior_veterans" when _upgradeLevels["warrior_patrol"] > 0 => -8,
                "warrior_company" when _upgradeLevels["warrior_patrol"] > 0 => -7,
                "warrior_roving_patrol" when _upgradeLevels["warrior_patrol"] > 0 => -6,
                "wolf_alpha" when _upgradeLevels["wolf_pack"] > 0 => -9,
                "wolf_hunters" when _upgradeLevels["wolf_pack"] > 0 => -8,
                "wolf_moon_howl" when _upgradeLevels["wolf_pack"] > 0 => -7,
                "wolf_sidhe_bond" when _upgradeLevels["wolf_alpha"] > 0 || _upgradeLevels["wolf_moon_howl"] > 0 => -6,
                "drunken_whirl" when _upgradeLevels["drunken_warrior"] > 0 => -8,
                "blood_axe" when _upgradeLevels["drunken_warrior"] > 0 && _upgradeLevels["flaming_axe"] <= 0 => -7,
                "flaming_axe" when _upgradeLevels["drunken_warrior"] > 0 && _upgradeLevels["blood_axe"] <= 0 => -7,
                "bard_song" when _upgradeLevels["drunken_bard"] > 0 => -8,
                "bard_battle_hymn" when _upgradeLevels["bard_song"] > 0 => -7,
                "bard_resonant_refrain" when _upgradeLevels["bard_song"] > 0 => -7,
                _ => 0,
            };
        }

        /// <summary>
        /// Lower scores are offered first. The hash part is 0 to 999999. The conditional part is up
        /// to -320000 (priority -10 × 32000). A skipped id adds 2000000, so it scores at least
        /// 1680000 and lands behind every unpenalized id. Example: `druid_focus` with the circle
        /// owned and hash 400000 scores 80000, ahead of a plain id whose hash is 100000.
        /// </summary>
        private int UpgradeOfferScore(string id, int wave, bool? champion, IReadOnlyCollection<string> candidates)
        {
            // Casting to uint before the modulo keeps the hash part non-negative.
            var random = (uint)StableChoiceHash($"{wave}:{champion}:{_upgradeOfferSeed}:{id}") % 1000000;
            var conditional = ConditionalPriority(id) * 32000;
            var alreadySeenPenalty = ShouldDeprioritizeSkippedUpgrade(id, candidates) ? 2000000 : 0;
            return (int)random + conditional + alreadySeenPenalty;
        }

        /// <summary>
        /// The penalty applies only if another candidate has never been offered. Once every
        /// candidate has been seen, skipped ids compete normally again.
        /// </summary>
        private bool ShouldDeprioritizeSkippedUpgrade(string id, IReadOnlyCollection<string> candidates)
        {
            return _skippedUpgradeOfferIds.Contains(id)
                && candidates.Any(candidate => candidate != id && !_offeredUpgradeIds.Contains(candidate));
        }

        private PassiveRarity CurrentPassiveRarity(string id)
        {
            return _currentPassiveRarities.GetValueOrDefault(id, PassiveRarity.Default);
        }

        /// <summary>
        /// The roll comes from a hash of wave and id only, so rerolling or reseeding does not
        /// change an offer's rarity. Luck and talents subtract up to 85 from the roll, and lower
        /// values are rarer. With no bonus, the 100 roll values split 4 Red, 8 Purple, 16 Blue, 27
        /// Green and 45 Default. Example: luck 5 gives a bonus of 20, so a roll of 40 becomes 20,
        /// which is Blue.
        /// </summary>
        private PassiveRarity PassiveRarityForOffer(string id, int wave)
        {
            var roll = Math.Abs(StableChoiceHash($"passive-rarity:{wave}:{id}")) % 100;
            var shifted = Math.Max(0, roll - Math.Min(85, EffectiveLuck() * 4 + TalentRank("lucky_omens") * 3 + TalentRank("dorcha_raven_scouts") * 2 + TalentRank("dorcha_raven_court") * 4 + TalentRank("fifth_peace_crown") * 2));
            return shifted switch
            {
                < 4 => PassiveRarity.Red,
                < 12 => PassiveRarity.Purple,
                < 28 => PassiveRarity.Blue,
                < 55 => PassiveRarity.Green,
                _ => PassiveRarity.Default,
            };
        }

        /// <summary>
        /// The weight is both the number of levels a passive offer adds and the multiplier in its
        /// increment text.
        /// </summary>
        private static int PassiveRarityWeight(PassiveRarity rarity)
        {
            return rarity switch
            {
                PassiveRarity.Green => 2,
                PassiveRarity.Blue => 3,
                PassiveRarity.Purple => 4,
                PassiveRarity.Red => 5,
                _ => 1,
            };
        }

        private static string PassiveRarityName(PassiveRarity rarity)
        {
            return rarity switch
            {
                PassiveRarity.Green => "Green",
                PassiveRarity.Blue => "Blue",
                PassiveRarity.Purple => "Purple",
                PassiveRarity.Red => "Red",
                _ => "Default",
            };
        }

        /// <summary>
        /// Each line is the per-level value times the rarity weight. Example: `oath_damage` at Blue
        /// is 3 × 3 = "+9%", and `aoe_reach` at Green is 2 × 2 = "+4%". Unlisted ids show only the
        /// multiplier.
        /// </summary>
        private static string PassiveIncrementText(string id, PassiveRarity rarity)
        {
            var total = PassiveRarityWeight(rarity);
            return id switch
            {
                "aoe_reach" => $"+{2f * total:0.#}% all area-attack radius",
                "oath_damage" => $"+{3 * total}% fort/champion damage",
                "oath_recovery" => $"+{4 * total}% repairs and heal",
                "champion_cadence" => $"+{2 * total}% champion attack speed",
                "projectile_force" => $"+{4 * total}% projectile speed/reach",
                "melee_pressure" => $"+{3.5f * total:0.#}% melee damage",
                "projectile_focus" => $"+{3 * total}% projectile damage",
                "siege_focus" => $"+{3 * total}% siege damage",
                "spellcraft" => $"+{3 * total}% spell damage",
                "status_weaving" => $"+{3 * total}% status damage",
                "physical_potency" => $"+{5 * total}% Physical damage",
                "fire_potency" => $"+{5 * total}% Fire damage",
                "frost_potency" => $"+{5 * total}% Frost damage",
                "spirit_potency" => $"+{5 * total}% Spirit damage",
                "bleed_potency" => $"+{5 * total}% Bleed damage",
                "critical_chance" => $"+{1.2f * total:0.#}% critical chance",
                "critical_damage" => $"+{3.5f * total:0.#}% critical damage",
                _ => $"{total}x passive",
            };
        }

        /// <summary>
        /// Counts of sworn vows and of those whose Broken flag is set.
        /// </summary>
        public int BossVowCountForSmoke => _bossVows.Count;
        public int BrokenBossVowCountForSmoke => _bossVows.Count(vow => vow.Broken);

        /// <summary>
        /// Clears all vow state, including a pending offer and any alert, so nothing carries into a
        /// new run.
        /// </summary>
        private void ResetBossVowsForRun()
        {
            _bossVows.Clear();
            _currentBossVowChoices.Clear();
            _bossVowRewardActive = false;
            _pendingBossVowReward = false;
            _bossVowAlertText = string.Empty;
            _bossVowAlertTimer = 0;
        }

        /// <summary>
        /// Does nothing unless an offer is pending. Otherwise it switches to the boss vow phase,
        /// shows the upgrade layer and renders the panel. A true result tells the caller this
        /// screen has taken over.
        /// </summary>
        private bool TryStartBossVowReward()
        {
            if (!_pendingBossVowReward)
                return false;
            _bossVowRewardActive = true;
            _phase = GamePhase.BossVow;
            _upgradeLayer.Visible = true;
            PlaySfx("vow.offer", 1.0f, 0.25);
            RenderUpgradePanel();
            AppendDiagnosticLog("boss_vow_offer");
            return true;
        }

        /// <summary>
        /// Vow ids are placed in the fort choice list so the fort column carries them. The champion
        /// and passive lists are cleared, so rendering them hides every one of their buttons.
        /// Continue is disabled, so swearing a vow is the only way forward. The reroll button hides
        /// itself because the phase is not an upgrade phase.
        /// </summary>
        private void RenderBossVowPanel()
        {
            _currentFortChoices.Clear();
            _currentChampionChoices.Clear();
            _currentPassiveChoices.Clear();
            _currentPassiveRarities.Clear();
            _currentBossVowChoices.Clear();
            _currentBossVowChoices.AddRange(SelectBossVowChoices());
            _currentFortChoices.AddRange(_currentBossVowChoices);
            _upgradeTitle.Text = $"Wave {_wave} Boss Vow - choose one boon and burden";
            SetChampionColumnVisible(false);
            SetPassiveColumnVisible(false);
            RenderBossVowChoiceButtons();
            RenderChoiceButtons(_championUpgradeButtons, _currentChampionChoices, "Champion");
            RenderChoiceButtons(_passiveUpgradeButtons, _currentPassiveChoices, "Passive");
            RenderOwnedUpgradeGrids();
            SetOwnedUpgradeGridsVisible(false);
            UpdateRerollButton();
            _continueButton.Disabled = true;
            _continueButton.Text = "Swear a Vow";
            UpdateHud(true);
        }

        /// <summary>
        /// Vows already sworn are left out. If fewer than three remain, the whole catalog is used,
        /// so a sworn vow can be offered again. The hash includes the offer seed, wave and bosses
        /// defeated, and the three lowest values are taken.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<string> SelectBossVowChoices()
        {
            var activeIds = _bossVows.Select(vow => vow.Definition.Id).ToHashSet(StringComparer.Ordinal);
            var unused = FortDefenseBossVowCatalog.Vows.Select(vow => vow.Id).Where(id => !activeIds.Contains(id)).ToList();
            if (unused.Count < 3)
                unused = FortDefenseBossVowCatalog.Vows.Select(vow => vow.Id).ToList();
            return unused
                .OrderBy(id => StableChoiceHash($"{_clan.Id}:boss-vow:{_wave}:{_bossesDefeated}:{_upgradeOfferSeed}:{id}"))
                .Take(3)
                .ToList();
        }

        /// <summary>
        /// Vow buttons are always enabled; there is no cost or requirement to check.
        /// </summary>
        private void RenderBossVowChoiceButtons()
        {
            for (var i = 0; i < _fortUpgradeButtons.Count; i++)
            {
                var button = _fortUpgradeButtons[i];
                if (i >= _currentBossVowChoices.Count)
                {
                    button.Visible = false;
                    continue;
                }
                var vow = FortDefenseBossVowCatalog.Get(_currentBossVowChoices[i]);
                button.Visible = true;
                button.Disabled = false;
                button.Text = $"{vow.Name}\nBoon: {vow.BoonText}\nBurden: {vow.EnemyText}";
                ApplyButtonVisual(button, vow.IconKey, BossVowTooltipText(vow), true);
                StyleButton(button);
            }
        }

        private static string BossVowTooltipText(BossVowDefinition vow)
        {
            return $"{vow.Name}\n{vow.FlavorText}\n\nBoon while unbroken: {vow.BoonText}\nBurden: {vow.EnemyText}\nBreak condition: {vow.ConditionText}\n{vow.BrokenText}\n\nIf broken, your boon is lost and the burden gets stronger. Boss Vows cannot be rerolled.";
        }

        /// <summary>
        /// Returns false outside an active boss vow offer. The vow is stored with the wave it was
        /// sworn on and its immediate boon is applied. Pending and active flags are then cleared,
        /// so the same offer cannot be taken twice before the next wave begins.
        /// </summary>
        private bool ApplyBossVowChoice(string id)
        {
            if (_phase != GamePhase.BossVow || !_bossVowRewardActive)
                return false;
            var def = FortDefenseBossVowCatalog.Get(id);
            _bossVows.Add(new BossVowState(def, _wave));
            ApplyBossVowImmediateBoon(def);
            _pendingBossVowReward = false;
            _bossVowRewardActive = false;
            _currentBossVowChoices.Clear();
            PlaySfx("vow.swear", 1.0f, 0.25);
            AddVfx(def.IconKey, FortPosition, 360, 0.9);
            AppendDiagnosticLog("boss_vow_sworn:" + def.Id);
            BeginNextWave();
            return true;
        }
    }
}
