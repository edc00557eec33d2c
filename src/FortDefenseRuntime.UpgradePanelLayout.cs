/*
 * Builds the between-wave upgrade screen: RenderUpgradePanel clears the offer lists, then branches
 * on the phase and the reward flags to set a title, fill the fort, champion and passive offer
 * lists through SelectUpgradeChoices, and set which columns show and what the continue button
 * says. PopulateSimulationUpgradeChoices repeats the same selection rules without touching any
 * widget, for fast-forwarded runs. SetUpgradePanelCompactMode and the static helpers size columns,
 * buttons and owned-upgrade grids from a fit scale. ApplyUpgradeChoiceLayout then reads which
 * columns ended up visible, and the _upgradeSummaryActive flag, to pick column sizes and the frame
 * height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Each non-simulation branch that offers choices ends the same way: remember the offers,
    /// render all three button sets, render the owned grids, update reroll, set continue and update
    /// the HUD. A new branch needs all of those steps, or buttons from the previous render stay on
    /// screen.
    /// </summary>
    private void RenderUpgradePanel()
    {
        // The key given to PlayPanelOpenPolish joins the phase, the wave and three reward flags,
        // so it differs whenever any of those values differ.
        if (_upgradeFrameFitShell != null && _upgradeFrame != null)
        {
            ApplyFitMenuFrame(_upgradeFrameFitShell, _upgradeFrame, UpgradeFrameDesignSize, 0.72f);
            PlayPanelOpenPolish(_upgradeFrame, $"upgrade:{_phase}:{_wave}:{_fortDefenseRewardActive}:{_realmShiftRewardActive}:{_bossVowRewardActive}");
        }
        // All four collections are cleared before any branch, so early returns such as simulation
        // and scouting never carry offers over from the previous render. Passive rarities are
        // keyed by offer, so they are cleared with the offers.
        _currentFortChoices.Clear();
        _currentChampionChoices.Clear();
        _currentPassiveChoices.Clear();
        _currentPassiveRarities.Clear();
        // In fast-forward the offer lists are filled by the same rules, but the method returns
        // before any widget changes.
        if (_simulationFastForward)
        {
            PopulateSimulationUpgradeChoices();
            return;
        }
        // The named-enemy preview is hidden for every phase except NamedEnemyFate, which renders
        // it itself further down.
        if (_phase != GamePhase.NamedEnemyFate)
        {
            HideNamedEnemyFatePreview();
        }
        HideUpgradeSummary();
        // Labels are reset to the default names on every render because the realm-echo branch
        // renames the fort column and blanks the other two.
        SetUpgradePanelCompactMode(IsSpecialUpgradeLayout());
        SetUpgradeColumnLabels("Fort Upgrades", "Champion Upgrades", "Passives");
        SetOwnedUpgradeGridsVisible(true);

        // Scouting uses its own panel and returns before the continue button and fort column are
        // set, leaving those to RenderPreWaveScoutingPanel.
        if (_phase == GamePhase.PreWaveScouting)
        {
            SetUpgradeHeaderIcon("ui.icon.scouting");
            RenderPreWaveScoutingPanel();
            return;
        }
        HidePreWaveScoutingPanel();
        SetUpgradeHeaderIcon(UpgradePanelHeaderIconKey());
        // From here on every phase starts with Continue visible and the fort column shown; later
        // branches hide columns as needed.
        if (_continueButton != null)
        {
            _continueButton.Visible = true;
        }
        SetFortColumnVisible(true);
        if (_phase == GamePhase.BossVow)
        {
            RenderBossVowPanel();
            return;
        }
        if (_phase == GamePhase.NamedEnemyFate)
        {
            RenderNamedEnemyFatePanel();
            return;
        }
        // All Major Oath variants hide the owned-upgrade grids. The status conversion flag is
        // checked before the damage conversion flag, so if both are set only the status conversion
        // is offered.
        if (_phase == GamePhase.MajorUpgrade)
        {
            SetOwnedUpgradeGridsVisible(false);
            if (_conversionOathRewardActive)
            {
                _upgradeTitle.Text = $"Wave {_wave} Conversion Oath - choose one status conversion";
                // Only ids that pass CanApplyMajorUpgrade are offered. The integer passed in is
                // the wave plus ConversionOathGuaranteeWave plus the bosses defeated.
                _currentFortChoices.AddRange(SelectUpgradeChoices(
                    StatusConversionOathIds().Where(CanApplyMajorUpgrade),
                    _wave + ConversionOathGuaranteeWave + _bossesDefeated,
                    false,
                    3));
                RememberOfferedUpgradeChoices();
                SetChampionColumnVisible(false);
                SetPassiveColumnVisible(false);
                SetOwnedUpgradeGridsVisible(false);
                RenderChoiceButtons(_fortUpgradeButtons, _currentFortChoices, "Conversion");
                // The champion and passive lists are still empty here; rendering them anyway
                // refreshes every button set from this render's state.
                RenderChoiceButtons(_championUpgradeButtons, _currentChampionChoices, "Champion");
                RenderChoiceButtons(_passiveUpgradeButtons, _currentPassiveChoices, "Passive");
                RenderOwnedUpgradeGrids();
                UpdateRerollButton();
                // Continue stays disabled with a prompt, so the screen cannot be left with
                // Continue; the player is expected to take one of the offered conversions.
                _continueButton.Disabled = true;
                _continueButton.Text = "Choose a Conversion Oath";
                UpdateHud();
                return;
            }
            if (_damageConversionOathRewardActive)
            {
                _upgradeTitle.Text = $"Wave {_wave} Damage Conversion Oath - choose one Mythic conversion";
                _currentFortChoices.AddRange(SelectUpgradeChoices(
                    DamageConversionOathIds().Where(CanApplyMajorUpgrade),
                    _wave + DamageConversionOathGuaranteeWave + _bossesDefeated,
                    false,
                    3));
                RememberOfferedUpgradeChoices();
                SetChampionColumnVisible(false);
                SetPassiveColumnVisible(false);
                SetOwnedUpgradeGridsVisible(false);
                RenderChoiceButtons(_fortUpgradeButtons, _currentFortChoices, "Damage Conversion");
                RenderChoiceButtons(_championUpgradeButtons, _currentChampionChoices, "Champion");
                RenderChoiceButtons(_passiveUpgradeButtons, _currentPassiveChoices, "Passive");
                RenderOwnedUpgradeGrids();
                UpdateRerollButton();
                _continueButton.Disabled = true;
                _continueButton.Text = "Choose a Damage Conversion";
                UpdateHud();
                return;
            }

            // Mythic waves get their own title. Otherwise the title uses the last recruitment text
            // if there is one, and the boss name for the wave if not.
            var mythicRewardWave = IsMythicRewardWave(_wave);
            _upgradeTitle.Text = mythicRewardWave
                ? $"Wave {_wave} Mythic Oath - choose one Mythic power"
                : string.IsNullOrEmpty(_lastRecruitmentText)
                    ? $"{BossNameForWave(_wave)} defeated - choose one Major Oath"
                    : $"{_lastRecruitmentText} - choose one Major Oath";
            if (mythicRewardWave)
            {
                // The integer is offset by 24 from the Major Oath value; for example wave 10 with
                // 2 bosses defeated gives 36 here and 12 for Major Oaths.
                var mythicChoices = SelectUpgradeChoices(
                    MythicOathIds().Where(CanApplyMajorUpgrade),
                    _wave + _bossesDefeated + 24,
                    false,
                    3).ToList();
                _currentFortChoices.AddRange(mythicChoices);
                SetOwnedUpgradeGridsVisible(false);
            }
            else
            {
                // Fort and champion Major Oaths get the same integer and differ only in the
                // boolean argument, which is true for champions.
                _currentFortChoices.AddRange(SelectUpgradeChoices(
                    MajorFortUpgradeIds().Where(CanApplyMajorUpgrade),
                    _wave + _bossesDefeated,
                    false,
                    5));
                _currentChampionChoices.AddRange(SelectUpgradeChoices(
                    MajorChampionUpgradeIds().Where(CanApplyMajorUpgrade),
                    _wave + _bossesDefeated,
                    true,
                    5));
            }
            RememberOfferedUpgradeChoices();
            // The champion column is shown on mythic waves too, but there it renders the empty
            // champion list.
            SetChampionColumnVisible(true);
            SetPassiveColumnVisible(false);
            RenderChoiceButtons(_fortUpgradeButtons, _currentFortChoices, "Fort");
            RenderChoiceButtons(_championUpgradeButtons, _currentChampionChoices, "Champion");
            RenderChoiceButtons(_passiveUpgradeButtons, _currentPassiveChoices, "Passive");
            RenderOwnedUpgradeGrids();
            UpdateRerollButton();
            _continueButton.Disabled = true;
            _continueButton.Text = mythicRewardWave ? "Choose a Mythic Oath" : "Choose a Major Oath";
            UpdateHud();
            return;
        }
        // Title precedence: the opening oath before Wave 1 wins; then event reward text; then
        // recruitment text; then the plain wave-held message. The ember word is pluralised, so 1
        // gives "1 Oath Ember" and 3 gives "3 Oath Embers".
        _upgradeTitle.Text = !_preWaveUpgradeActive
            ? !string.IsNullOrEmpty(_lastEventRewardText)
                ? $"{_lastEventRewardText} - Wave {_wave} unchanged"
                : !string.IsNullOrEmpty(_lastRecruitmentText)
                    ? $"{_lastRecruitmentText} - {_embers} Oath Ember{(_embers == 1 ? string.Empty : "s")} ready"
                    : $"Wave {_wave} held - {_embers} Oath Ember{(_embers == 1 ? string.Empty : "s")} earned"
            : "Opening Oath - choose one upgrade before Wave 1";
        // With no embers and no realm reward there is nothing to buy. Event reward text turns the
        // panel into a summary card; without it the columns render empty and Continue is enabled.
        if (_embers <= 0 && !_realmShiftRewardActive)
        {
            if (!string.IsNullOrEmpty(_lastEventRewardText))
            {
                SetFortColumnVisible(false);
                SetChampionColumnVisible(false);
                SetPassiveColumnVisible(false);
                SetOwnedUpgradeGridsVisible(false);
                ShowUpgradeSummary("Reward received", $"{_lastEventRewardText}\nNo wave was consumed. Continue when you are ready.", EventRewardSummaryIconKey());
                UpdateRerollButton();
                _continueButton.Disabled = false;
                _continueButton.Text = "Continue";
                UpdateHud();
                return;
            }
            // No offers are added on this path, so the columns show only their owned grids, which
            // stay visible from the earlier call.
            SetPassiveColumnVisible(true);

            SetChampionColumnVisible(true);
            RenderChoiceButtons(_fortUpgradeButtons, _currentFortChoices, "Fort");
            RenderChoiceButtons(_championUpgradeButtons, _currentChampionChoices, "Champion");
            RenderChoiceButtons(_passiveUpgradeButtons, _currentPassiveChoices, "Passive");
            RenderOwnedUpgradeGrids();
            UpdateRerollButton();
            _continueButton.Disabled = false;
            _continueButton.Text = "Continue";
            UpdateHud();
            return;
        }
        if (_fortDefenseRewardActive)
        {
            _upgradeTitle.Text = $"Wave {_wave} Fortification - choose an outer defense";
            // Fortification offers must pass both the fort eligibility check and
            // CanApplyNormalUpgrade; the integer passed is the wave plus 4.
            _currentFortChoices.AddRange(SelectUpgradeChoices(
                FortDefenseUpgradeIds().Where(id => IsFortUpgradeEligible(id) && CanApplyNormalUpgrade(id)),
                _wave + 4,
                false,
                3));
            SetChampionColumnVisible(false);
            SetPassiveColumnVisible(false);
            SetOwnedUpgradeGridsVisible(false);
        }
        else if (_realmShiftRewardActive)
        {
            var realm = FortDefenseRealmShiftCatalog.GetRealm(_currentRealmShiftId);
            _upgradeTitle.Text = $"{realm.DisplayName} Realm Echo - choose one liminal reward";
            // The champion and passive labels get empty text, which SetUpgradeColumnLabel treats
            // as a reason to hide them.
            SetUpgradeColumnLabels("Realm Echoes", string.Empty, string.Empty);
            // The realm id is turned into a number by StableChoiceHash and added to the wave, so
            // the echoes depend on both the realm and the wave.
            _currentFortChoices.AddRange(SelectRealmEchoChoices(_currentRealmShiftId, _wave + StableChoiceHash(_currentRealmShiftId)));
            SetChampionColumnVisible(false);
            SetPassiveColumnVisible(false);
            SetOwnedUpgradeGridsVisible(false);
        }
        else
        {
            // Standard ember spend fills all three columns; the passive call passes no boolean and
            // no count.
            _currentFortChoices.AddRange(SelectUpgradeChoices(FortUpgradeIds().Where(id => IsFortUpgradeEligible(id) && CanApplyNormalUpgrade(id)), _wave, false));
            _currentChampionChoices.AddRange(SelectUpgradeChoices(ChampionUpgradeIds().Where(id => IsChampionUpgradeEligible(id) && CanApplyNormalUpgrade(id)), _wave, true));
            _currentPassiveChoices.AddRange(SelectUpgradeChoices(PassiveUpgradeIds().Where(CanApplyNormalUpgrade), _wave));
            SetChampionColumnVisible(true);
            SetPassiveColumnVisible(true);
        }
        // Rarity is worked out per offered passive from the wave. Only the standard branch fills
        // passives, so for fortification and realm echoes this loop does nothing.
        foreach (var offer in _currentPassiveChoices)
        {
            _currentPassiveRarities[offer] = PassiveRarityForOffer(offer, _wave);
        }
        RememberOfferedUpgradeChoices();
        RenderChoiceButtons(_fortUpgradeButtons, _currentFortChoices, "Fort");
        RenderChoiceButtons(_championUpgradeButtons, _currentChampionChoices, "Champion");
        RenderChoiceButtons(_passiveUpgradeButtons, _currentPassiveChoices, "Passive");
        RenderOwnedUpgradeGrids();
        UpdateRerollButton();
        // Continue is blocked only when at least one realm echo is on offer; with zero echoes it
        // stays enabled, so the player cannot get stuck.
        var chooseRealmEcho = _realmShiftRewardActive && _currentFortChoices.Count > 0;
        _continueButton.Disabled = chooseRealmEcho;
        // Label precedence: realm reward, then fortification ("Skip Fortification"), then any
        // embers left ("Skip"), else "Continue".
        _continueButton.Text = _realmShiftRewardActive ? (chooseRealmEcho ? "Choose a Realm Echo" : "Continue") : _fortDefenseRewardActive ? "Skip Fortification" : _embers > 0 ? "Skip" : "Continue";
        UpdateHud();
    }

    /// <summary>
    /// Every size here is multiplied by _upgradePanelFitScale, which UiFitScale computes for a 1240
    /// by 660 design. The header icon is hidden when the scale drops below 0.76.
    /// </summary>
    private void SetUpgradePanelCompactMode(bool compact)
    {
        _upgradePanelFitScale = UiFitScale(new Vector2(1240f, 660f), 0.82f, 24f);
        if (_upgradeHeaderIcon != null)
        {
            _upgradeHeaderIcon.Visible = _upgradePanelFitScale >= 0.76f;
            var iconSize = compact ? 40f : 48f;
            _upgradeHeaderIcon.CustomMinimumSize = new Vector2(iconSize, iconSize);
        }
        if (_upgradeTitle != null)
        {
            // The title font floor is 15: at scale 0.8, 18 times 0.8 is 14.4, which rounds to 14
            // and is raised to 15.
            _upgradeTitle.AddThemeFontSizeOverride("font_size", Math.Max(15, Mathf.RoundToInt(18f * _upgradePanelFitScale)));
        }
        if (_upgradeRoot != null)
        {
            _upgradeRoot.AddThemeConstantOverride("separation", Math.Max(2, Mathf.RoundToInt(3f * _upgradePanelFitScale)));
            // The root keeps a minimum width of 940: at scale 0.8, 1140 times 0.8 is 912, so 940
            // is used.
            _upgradeRoot.CustomMinimumSize = new Vector2(Math.Max(940f, 1140f * _upgradePanelFitScale), 0f);
        }
        if (_upgradeScroll != null)
        {
            _upgradeScroll.OffsetLeft = 42f * _upgradePanelFitScale;
            _upgradeScroll.OffsetRight = -42f * _upgradePanelFitScale;
            _upgradeScroll.OffsetTop = 46f * _upgradePanelFitScale;
            _upgradeScroll.OffsetBottom = -48f * _upgradePanelFitScale;
        }
        // Compact layouts use shorter columns (230 instead of 290 before scaling). Column width
        // never goes below 280, so at scale 0.9 it is 306 and at 0.7 it is 280.
        var columnHeight = (compact ? 230f : 290f) * _upgradePanelFitScale;
        var columnWidth = Math.Max(280f, 340f * _upgradePanelFitScale);
        SetUpgradeColumnMinimumSize(_fortUpgradeButtons, columnWidth, columnHeight);
        SetUpgradeColumnMinimumSize(_championUpgradeButtons, columnWidth, columnHeight);
        SetUpgradeColumnMinimumSize(_passiveUpgradeButtons, columnWidth, columnHeight);
        SetUpgradeButtonMetrics(_fortUpgradeButtons, _upgradePanelFitScale);
        SetUpgradeButtonMetrics(_championUpgradeButtons, _upgradePanelFitScale);
        SetUpgradeButtonMetrics(_passiveUpgradeButtons, _upgradePanelFitScale);
        // Owned grids get 72 or 96 scaled here; ApplyUpgradeChoiceLayout later sets its own grid
        // heights, and whichever runs last wins.
        var gridHeight = (compact ? 72f : 96f) * _upgradePanelFitScale;
        SetOwnedUpgradeGridScrollHeight(_ownedFortUpgradeGrid, gridHeight);
        SetOwnedUpgradeGridScrollHeight(_ownedChampionUpgradeGrid, gridHeight);
        SetOwnedUpgradeGridScrollHeight(_ownedPassiveUpgradeGrid, gridHeight);
        if (_namedEnemyFatePreviewLayer != null)
        {
            // The fate preview scales only its width; its height stays at the fixed 126 or 142.
            _namedEnemyFatePreviewLayer.CustomMinimumSize = new Vector2(820f * _upgradePanelFitScale, compact ? 126 : 142);
        }
        if (_namedEnemyFateSpriteButton != null)
        {
            _namedEnemyFateSpriteButton.CustomMinimumSize = new Vector2(108f * _upgradePanelFitScale, compact ? 86 : 98);
            _namedEnemyFateSpriteButton.AddThemeConstantOverride("icon_max_width", Math.Max(72, Mathf.RoundToInt(84f * _upgradePanelFitScale)));
        }
        if (_namedEnemyFatePreviewText != null)
        {
            _namedEnemyFatePreviewText.CustomMinimumSize = new Vector2(650f * _upgradePanelFitScale, compact ? 86 : 98);
            _namedEnemyFatePreviewText.AddThemeFontSizeOverride("normal_font_size", Math.Max(10, Mathf.RoundToInt(12f * _upgradePanelFitScale)));
        }
    }

    /// <summary>
    /// The column is taken to be the parent of the first button. With no buttons, or a parent that
    /// is not a Control, nothing is resized.
    /// </summary>
    private static void SetUpgradeColumnMinimumSize(IReadOnlyList<Button> buttons, float width, float height)
    {
        if (buttons.Count == 0 || buttons[0].GetParent() is not Control column)
        {
            return;
        }
        column.CustomMinimumSize = new Vector2(width, height);
    }

    private static void SetUpgradeButtonMetrics(IReadOnlyList<Button> buttons, float scale)
    {
        foreach (var button in buttons)
        {
            // Buttons keep at least 280 by 36, so a scale below 1 never shrinks their height. The
            // font is 11 times the scale, rounded, with a floor of 10.
            button.CustomMinimumSize = new Vector2(Math.Max(280f, 320f * scale), Math.Max(36f, 36f * scale));
            button.AddThemeFontSizeOverride("font_size", Math.Max(10, Mathf.RoundToInt(11f * scale)));
        }
    }

    /// <summary>
    /// The grid's parent is treated as its scroll container. Only the height is set and the
    /// existing width is kept; a null grid falls through the null-conditional and returns.
    /// </summary>
    private static void SetOwnedUpgradeGridScrollHeight(GridContainer grid, float height)
    {
        if (grid?.GetParent() is not Control scroll)
        {
            return;
        }
        scroll.CustomMinimumSize = new Vector2(scroll.CustomMinimumSize.X, height);
    }

    private void SetOwnedUpgradeGridsVisible(bool visible)
    {
        // The suppressed flag is recorded before the widgets change, so it holds the requested
        // state even when a grid is missing.
        _ownedUpgradeGridsSuppressed = !visible;
        SetOwnedUpgradeGridVisible(_ownedFortUpgradeGrid, visible);
        SetOwnedUpgradeGridVisible(_ownedChampionUpgradeGrid, visible);
        SetOwnedUpgradeGridVisible(_ownedPassiveUpgradeGrid, visible);
    }

    /// <summary>
    /// The grid's parent is toggled, not the grid itself. The label is looked up only among the
    /// direct children of the grandparent, by the grid's name plus "Label"; a grid named X pairs
    /// with a label named XLabel.
    /// </summary>
    private static void SetOwnedUpgradeGridVisible(GridContainer grid, bool visible)
    {
        var parent = grid?.GetParent();
        if (parent == null)
        {
            return;
        }
        if (parent is CanvasItem ownedItem)
        {
            ownedItem.Visible = visible;
        }
        var column = parent.GetParent();
        if (column != null && column.FindChild($"{grid.Name}Label", false, false) is CanvasItem labelItem)
        {
            labelItem.Visible = visible;
        }
    }

    private void SetUpgradeColumnLabels(string fort, string champion, string passive)
    {
        SetUpgradeColumnLabel(_fortUpgradeButtons, fort);
        SetUpgradeColumnLabel(_championUpgradeButtons, champion);
        SetUpgradeColumnLabel(_passiveUpgradeButtons, passive);
    }

    /// <summary>
    /// The label must be the column's first child. Empty or whitespace text hides it, and any other
    /// text shows it.
    /// </summary>
    private static void SetUpgradeColumnLabel(IReadOnlyList<Button> buttons, string text)
    {
        if (buttons.Count == 0 || buttons[0].GetParent() is not { } column || column.GetChildCount() == 0)
        {
            return;
        }
        if (column.GetChild(0) is not Label label)
        {
            return;
        }
        label.Text = text;
        label.Visible = !string.IsNullOrWhiteSpace(text);
    }

    /// <summary>
    /// The last condition matches the event-reward summary branch in RenderUpgradePanel, so that
    /// screen is also laid out compactly.
    /// </summary>
    private bool IsSpecialUpgradeLayout()
    {
        return _phase == GamePhase.PreWaveScouting ||
               _phase == GamePhase.NamedEnemyFate ||
               _fortDefenseRewardActive ||
               _realmShiftRewardActive ||
               (_embers <= 0 && !string.IsNullOrEmpty(_lastEventRewardText));
    }

    /// <summary>
    /// Title and body both pass through EscapeBbcode before being wrapped in the centred, bold,
    /// coloured markup. If the requested sprite is missing, the ember icon is used instead.
    /// </summary>
    private void ShowUpgradeSummary(string title, string body, string iconKey = "ui.result.xp_ember")
    {
        _upgradeSummaryActive = true;
        if (_upgradeSummaryPanel != null)
        {
            _upgradeSummaryPanel.Visible = true;
        }
        if (_upgradeSummaryText != null)
        {
            _upgradeSummaryText.Text = $"[center][b][color=#f0d88f]{EscapeBbcode(title)}[/color][/b]\n{EscapeBbcode(body)}[/center]";
        }
        if (_upgradeSummaryIcon != null)
        {
            _upgradeSummaryIcon.Texture = Sprite(iconKey) ?? Sprite("ui.result.xp_ember");
        }
    }

    private void HideUpgradeSummary()
    {
        // The flag is read by ApplyUpgradeChoiceLayout to pick the frame height when no column is
        // visible.
        _upgradeSummaryActive = false;
        if (_upgradeSummaryPanel != null)
        {
            _upgradeSummaryPanel.Visible = false;
        }
    }

    /// <summary>
    /// All four containers must exist, or nothing is laid out. With no visible columns the frame
    /// height is 620 for scouting, 460 when a summary is showing, and 380 otherwise.
    /// </summary>
    private void ApplyUpgradeChoiceLayout()
    {
        if (_upgradeColumns == null || _fortUpgradeColumn == null || _championUpgradeColumn == null || _passiveUpgradeColumn == null)
        {
            return;
        }
        var visibleColumns = (_fortUpgradeColumn.Visible ? 1 : 0) +
                             (_championUpgradeColumn.Visible ? 1 : 0) +
                             (_passiveUpgradeColumn.Visible ? 1 : 0);
        _upgradeColumns.Visible = visibleColumns > 0;
        if (visibleColumns == 0)
        {
            ApplyUpgradeActionLayout(680f);
            ApplyUpgradeFrameHeight(_phase == GamePhase.PreWaveScouting ? 620f : _upgradeSummaryActive ? 460f : 380f);
            return;
        }
        // Special layouts and Major Oaths use taller choice rows. A lone column is widened to 1020
        // only for special layouts.
        var specialChoices = IsSpecialUpgradeLayout();
        var tallChoices = specialChoices || _phase == GamePhase.MajorUpgrade;
        var columnWidth = visibleColumns switch
        {
            1 => specialChoices ? 1020f : 680f,
            2 => 500f,
            _ => 330f
        };
        var maxChoices = Math.Max(
            VisibleChoiceCount(_fortUpgradeButtons),
            Math.Max(VisibleChoiceCount(_championUpgradeButtons), VisibleChoiceCount(_passiveUpgradeButtons)));
        var hasOwnedGrid = IsOwnedGridVisible(_ownedFortUpgradeGrid) ||
                           IsOwnedGridVisible(_ownedChampionUpgradeGrid) ||
                           IsOwnedGridVisible(_ownedPassiveUpgradeGrid);
        var choiceHeight = tallChoices ? 64f : 42f;
        // For example, a standard screen with 5 visible choices and an owned grid showing gives 30
        // + 5 * 42 + 84 = 324, inside the 150 to 330 range. A Major Oath with 5 choices and no
        // grid gives 30 + 5 * 64 = 350, under its 430 cap.
        var columnHeight = Mathf.Clamp(
            30f + maxChoices * choiceHeight + (hasOwnedGrid ? 84f : 0f),
            tallChoices ? 150f : 150f,
            _phase == GamePhase.MajorUpgrade ? 430f : specialChoices ? 310f : 330f);
        ApplyUpgradeColumnLayout(_fortUpgradeColumn, _fortUpgradeButtons, columnWidth, columnHeight, tallChoices);
        ApplyUpgradeColumnLayout(_championUpgradeColumn, _championUpgradeButtons, columnWidth, columnHeight, tallChoices);
        ApplyUpgradeColumnLayout(_passiveUpgradeColumn, _passiveUpgradeButtons, columnWidth, columnHeight, tallChoices);
        // These grid heights replace the scaled ones set by SetUpgradePanelCompactMode: 68 on a
        // compact viewport, 78 otherwise.
        var ownedGridHeight = IsCompactViewport() ? 68f : 78f;
        SetOwnedUpgradeGridScrollHeight(_ownedFortUpgradeGrid, ownedGridHeight);
        SetOwnedUpgradeGridScrollHeight(_ownedChampionUpgradeGrid, ownedGridHeight);
        SetOwnedUpgradeGridScrollHeight(_ownedPassiveUpgradeGrid, ownedGridHeight);
        ApplyUpgradeActionLayout(visibleColumns == 3 ? 920f : 760f);
        var frameChrome = _phase == GamePhase.NamedEnemyFate ? 410f : 270f;
        // The frame height is the chrome plus the column height, clamped to 460 to 620. The 324
        // example gives 594; the 350 Major Oath example gives 620 after clamping.
        ApplyUpgradeFrameHeight(Mathf.Clamp(frameChrome + columnHeight, 460f, 620f));
    }

    private static void ApplyUpgradeColumnLayout(VBoxContainer column, IReadOnlyList<Button> buttons, float width, float height, bool tallChoices)
    {
        column.CustomMinimumSize = new Vector2(width, height);
        foreach (var button in buttons)
        {
            // Buttons are 12 narrower than their column so they fit inside it; tall rows are 54
            // high with font 12, others 38 with font 11.
            button.CustomMinimumSize = new Vector2(width - 12f, tallChoices ? 54f : 38f);
            button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            button.AddThemeFontSizeOverride("font_size", tallChoices ? 12 : 11);
        }
    }

    /// <summary>
    /// When Continue sits in an HBoxContainer, the three action buttons share the row: (760 - 16) /
    /// 3 = 248. At width 680 that is about 221, and the 200 floor only applies to narrower widths.
    /// Otherwise each button gets the full width and is centred.
    /// </summary>
    private void ApplyUpgradeActionLayout(float width)
    {
        var continueInActionRow = _continueButton?.GetParent() is HBoxContainer;
        var actionButtonWidth = continueInActionRow ? Math.Max(200f, (width - 16f) / 3f) : width;
        foreach (var button in new[] { _oghamGridOpenButton, _rerollButton, _continueButton })
        {
            if (button == null)
            {
                continue;
            }
            button.CustomMinimumSize = new Vector2(actionButtonWidth, 36f);
            button.SizeFlagsHorizontal = continueInActionRow ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkCenter;
            button.AddThemeFontSizeOverride("font_size", 11);
        }
    }

    /// <summary>
    /// The design width is kept and only the height changes, and the frame is refitted with the
    /// same 0.72 value used when the panel opens.
    /// </summary>
    private void ApplyUpgradeFrameHeight(float height)
    {
        if (_upgradeFrameFitShell == null || _upgradeFrame == null)
        {
            return;
        }
        var size = new Vector2(UpgradeFrameDesignSize.X, height);
        _upgradeFrame.CustomMinimumSize = size;
        ApplyFitMenuFrame(_upgradeFrameFitShell, _upgradeFrame, size, 0.72f);
    }

    /// <summary>
    /// Keywords are tested case-insensitively in a fixed order, and the first match wins: text
    /// mentioning both a wolf and a raven gets the wolf-pack icon.
    /// </summary>
    private string EventRewardSummaryIconKey()
    {
        if (_lastEventRewardText.Contains("wolf", StringComparison.OrdinalIgnoreCase)) { return "upgrade.wolf_pack"; }
        if (_lastEventRewardText.Contains("raven", StringComparison.OrdinalIgnoreCase)) { return "upgrade.raven_flock"; }
        if (_lastEventRewardText.Contains("wisp", StringComparison.OrdinalIgnoreCase)) { return "enemy.will_o_wisp"; }
        if (_lastEventRewardText.Contains("boar", StringComparison.OrdinalIgnoreCase)) { return "enemy.wild_boar"; }
        return "ui.result.xp_ember";
    }

    private static int VisibleChoiceCount(IReadOnlyList<Button> buttons)
    {
        // Only visible buttons are counted, so hidden buttons do not add to the column height.
        return buttons.Count(button => button.Visible);
    }

    private static bool IsOwnedGridVisible(GridContainer grid)
    {
        // Visibility is read from the grid's parent, the same node SetOwnedUpgradeGridVisible
        // toggles.
        return grid?.GetParent() is CanvasItem item && item.Visible;
    }

    private bool IsCompactViewport()
    {
        // The live viewport rect is used inside the scene tree, and ViewportSize otherwise. Either
        // dimension at or below its threshold counts as compact, so 1280 by 600 is compact.
        var viewport = IsInsideTree() ? GetViewportRect().Size : ViewportSize;
        return viewport.X <= 1100f || viewport.Y <= 620f;
    }

    /// <summary>
    /// This follows the render branches without building UI. Boss vow choices are also copied into
    /// the fort list, and phases not handled here return with every list empty.
    /// </summary>
    private void PopulateSimulationUpgradeChoices()
    {
        if (_phase == GamePhase.BossVow)
        {
            _currentBossVowChoices.Clear();
            _currentBossVowChoices.AddRange(SelectBossVowChoices());
            _currentFortChoices.AddRange(_currentBossVowChoices);
            return;
        }
        if (_phase == GamePhase.MajorUpgrade)
        {
            if (_conversionOathRewardActive)
            {
                _currentFortChoices.AddRange(SelectUpgradeChoices(
                    StatusConversionOathIds().Where(CanApplyMajorUpgrade),
                    _wave + ConversionOathGuaranteeWave + _bossesDefeated,
                    false,
                    3));
                RememberOfferedUpgradeChoices();
                return;
            }
            if (_damageConversionOathRewardActive)
            {
                _currentFortChoices.AddRange(SelectUpgradeChoices(
                    DamageConversionOathIds().Where(CanApplyMajorUpgrade),
                    _wave + DamageConversionOathGuaranteeWave + _bossesDefeated,
                    false,
                    3));
                RememberOfferedUpgradeChoices();
                return;
            }
            if (IsMythicRewardWave(_wave))
            {
                _currentFortChoices.AddRange(SelectUpgradeChoices(
                    MythicOathIds().Where(CanApplyMajorUpgrade),
                    _wave + _bossesDefeated + 24,
                    false,
                    3));
                RememberOfferedUpgradeChoices();
                return;
            }
            _currentFortChoices.AddRange(SelectUpgradeChoices(
                MajorFortUpgradeIds().Where(CanApplyMajorUpgrade),
                _wave + _bossesDefeated,
                false,
                5));
            _currentChampionChoices.AddRange(SelectUpgradeChoices(
                MajorChampionUpgradeIds().Where(CanApplyMajorUpgrade),
                _wave + _bossesDefeated,
                true,
                5));
            RememberOfferedUpgradeChoices();
            return;
        }
        // Unlike the rendered panel, spending no embers here, even with event reward text, simply
        // offers nothing.
        if (_phase != GamePhase.Upgrade || (_embers <= 0 && !_realmShiftRewardActive))
        {
            return;
        }
        if (_fortDefenseRewardActive)
        {
            _currentFortChoices.AddRange(SelectUpgradeChoices(
                FortDefenseUpgradeIds().Where(id => IsFortUpgradeEligible(id) && CanApplyNormalUpgrade(id)),
                _wave + 4,
                false,
                3));
        }
        else if (_realmShiftRewardActive)
        {
            _currentFortChoices.AddRange(SelectRealmEchoChoices(_currentRealmShiftId, _wave + StableChoiceHash(_currentRealmShiftId)));
        }
        else
        {
            _currentFortChoices.AddRange(SelectUpgradeChoices(FortUpgradeIds().Where(id => IsFortUpgradeEligible(id) && CanApplyNormalUpgrade(id)), _wave, false));
            _currentChampionChoices.AddRange(SelectUpgradeChoices(ChampionUpgradeIds().Where(id => IsChampionUpgradeEligible(id) && CanApplyNormalUpgrade(id)), _wave, true));
            _currentPassiveChoices.AddRange(SelectUpgradeChoices(PassiveUpgradeIds().Where(CanApplyNormalUpgrade), _wave));
            // Rarities are filled only for standard passive offers, just as in RenderUpgradePanel.
            foreach (var offer in _currentPassiveChoices)
            {
                _currentPassiveRarities[offer] = PassiveRarityForOffer(offer, _wave);
            }
        }
        // The offers are remembered only after all lists are filled, the same order the rendered
        // path uses.
        RememberOfferedUpgradeChoices();
    }

}
