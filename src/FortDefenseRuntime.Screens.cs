/*
 * Builds the runtime's screen controls in code: the combat HUD and its top-right strip, the damage
 * meter, the boss vow tracker, the between-wave upgrade screen, the pause menu, the result screen,
 * the menu layer and the hover card. BuildUi runs the builders in sequence, and each AddChild
 * appends to the runtime, so the call order sets sibling order. Builders keep the controls that
 * later code updates in fields, start most layers hidden, and wire button presses to runtime
 * handlers such as ApplyPresentedUpgrade, CycleGameSpeed and HandleEndRunButton. GetUiText reads
 * control text back by node name. HandleEndRunButton changes game state through a two-press flag
 * and then routes the run to the result screen.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Creates every persistent layer once, in draw order: combat HUD, top-right controls, damage
    /// meter, boss vow tracker, upgrade screen, run menu, result screen, menu layer, Ogham grid,
    /// hover card and controller prompt. Menus fill the menu layer later; everything else is only
    /// shown and hidden.
    /// </summary>
    private void BuildUi()
    {
        // The HUD and the top-right strip are added first, so every layer built after them is a
        // later sibling of the runtime.
        BuildHudUi();
        BuildDamageMeterUi();
        BuildBossVowTrackerUi();
        BuildUpgradeUi();
        BuildRunMenuUi();
        BuildResultUi();

        // With MouseFilter Ignore the empty menu layer takes no mouse events, so clicks on bare
        // areas reach controls beneath it. Only the controls placed inside it later catch input.
        _menuLayer = new Control { Name = "MenuLayer", MouseFilter = MouseFilterEnum.Ignore };
        ForceFullViewportRect(_menuLayer);
        AddChild(_menuLayer);

        // These three builders run after the menu layer is added, so anything they attach to the
        // runtime comes after menu content in sibling order.
        BuildOghamInscriptionUi();
        BuildHoverUi();
        BuildControllerPromptUi();
    }

    /// <summary>
    /// Reads the text of the first control with this node name anywhere under the runtime. Missing
    /// or text-less nodes give an empty string, so callers can test it with Contains.
    /// </summary>
    private string GetUiText(string nodeName)
    {
        // owned: false is needed because every node here is created in code with no Owner set, and
        // FindChild with owned true skips unowned nodes. The name is a FindChild pattern, and a
        // missing node returns null, which falls to the default arm. For example,
        // GetUiText("HudLabel") returns _hudLabel.Text.
        return FindChild(nodeName, recursive: true, owned: false) switch
        {
            Button button => button.Text,
            Label label => label.Text,
            RichTextLabel richText => richText.Text,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Builds two separate children of the runtime, the top-left status column and the top-right
    /// strip. Both start hidden.
    /// </summary>
    private void BuildHudUi()
    {
        // Top-left status column. ApplyResponsiveCombatHud sets its right edge for the layout.
        _hudLayer = new Control { Name = "HudLayer", Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        // With top-left anchors the offsets are measured from the viewport's top-left corner. Here
        // that gives a box from (18, 14) to (520, 210), which is 502 by 196 pixels.
        _hudLayer.SetAnchorsPreset(LayoutPreset.TopLeft);
        _hudLayer.OffsetLeft = 18f;
        _hudLayer.OffsetTop = 14f;
        _hudLayer.OffsetRight = 520f;
        _hudLayer.OffsetBottom = 210f;
        AddChild(_hudLayer);

        var root = new VBoxContainer { Name = "HudRoot", MouseFilter = MouseFilterEnum.Ignore };
        root.SetAnchorsPreset(LayoutPreset.FullRect);
        root.AddThemeConstantOverride("separation", 4);
        _hudLayer.AddChild(root);

        // The status line is larger (18) than the lore and champion lines (13). All three stack in
        // the VBox in this order.
        _hudLabel = AddHudLabel(root, "HudLabel", 18, new Color(0.96f, 0.9f, 0.72f));
        _loreLabel = AddHudLabel(root, "LoreLabel", 13, new Color(0.82f, 0.9f, 0.9f));
        _championLabel = AddHudLabel(root, "ChampionLabel", 13, new Color(0.78f, 0.92f, 1f));

        _abilityRow = new HBoxContainer { Name = "AbilityRow" };
        _abilityRow.AddThemeConstantOverride("separation", 6);
        root.AddChild(_abilityRow);
        // Six buttons run left to right: three abilities, then three clan techniques. The
        // techniques share UseClanTechnique and differ only by the index 1, 2 or 3 passed to it.
        _abilityOneButton = AddHudAbilityButton(_abilityRow, "AbilityOneButton", () => UseAbilityOne());
        _abilityTwoButton = AddHudAbilityButton(_abilityRow, "AbilityTwoButton", () => UseAbilityTwo());
        _abilityThreeButton = AddHudAbilityButton(_abilityRow, "AbilityThreeButton", () => UseAbilityThree());
        _techniqueOneButton = AddHudAbilityButton(_abilityRow, "TechniqueOneButton", () => UseClanTechnique(1));
        _techniqueTwoButton = AddHudAbilityButton(_abilityRow, "TechniqueTwoButton", () => UseClanTechnique(2));
        _techniqueThreeButton = AddHudAbilityButton(_abilityRow, "TechniqueThreeButton", () => UseClanTechnique(3));

        // Top-right strip: run counters, speed and the run menu. ApplyResponsiveCombatHud moves its
        // left edge between the compact and wide layouts.
        _automationToggleRow = new HBoxContainer
        {
            Name = "AutomationToggleRow",
            Visible = false,
            Alignment = BoxContainer.AlignmentMode.End,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // Top-right anchors make the offsets relative to the right edge. The strip spans from 570
        // to 18 pixels left of that edge, 552 wide, and from y 14 to 50, 36 tall.
        _automationToggleRow.SetAnchorsPreset(LayoutPreset.TopRight);
        _automationToggleRow.OffsetLeft = -570f;
        _automationToggleRow.OffsetRight = -18f;
        _automationToggleRow.OffsetTop = 14f;
        _automationToggleRow.OffsetBottom = 50f;
        // End alignment packs the counters and buttons against the right end of the strip.
        _automationToggleRow.AddThemeConstantOverride("separation", 8);
        AddChild(_automationToggleRow);

        _damageCounterLabel = AddHudLabel(_automationToggleRow, "DamageCounterLabel", 13, new Color(0.96f, 0.86f, 0.62f));
        _killCounterLabel = AddHudLabel(_automationToggleRow, "KillCounterLabel", 13, new Color(0.96f, 0.86f, 0.62f));
        // AddHudLabel sets WordSmart wrapping, so it is switched off here afterward. This keeps
        // each counter on a single line inside the row.
        _damageCounterLabel.AutowrapMode = TextServer.AutowrapMode.Off;
        _killCounterLabel.AutowrapMode = TextServer.AutowrapMode.Off;
        // CycleGameSpeed is also wired to _pauseSpeedButton in the run menu, so both speed buttons
        // call the same handler.
        _speedButton = AddAutomationToggleButton(_automationToggleRow, "GameSpeedButton", CycleGameSpeed);
        ConfigureSpeedButton(_speedButton, 92f);
        _runMenuButton = AddAutomationToggleButton(_automationToggleRow, "RunMenuButton", ToggleRunMenu);
    }

    /// <summary>
    /// Creates a word-wrapping, mouse-transparent label with the given font size and color and a
    /// 4-pixel near-black outline. It appends the label to the container and returns it so callers
    /// can adjust it further.
    /// </summary>
    private static Label AddHudLabel(Container root, string name, int fontSize, Color color)
    {
        var label = new Label
        {
            Name = name,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // These are Label theme item names; an override wins over the inherited theme for this one
        // label only.
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", color);
        label.AddThemeColorOverride("font_outline_color", new Color(0.01f, 0.015f, 0.025f, 0.96f));
        label.AddThemeConstantOverride("outline_size", 4);
        root.AddChild(label);
        return label;
    }

    /// <summary>
    /// A top-right panel holding a row of four buttons (view, mode, scope, minimize) above the
    /// meter text.
    /// </summary>
    private void BuildDamageMeterUi()
    {
        // UpdateDamageMeter owns the offsets and visibility once a run starts.
        var layer = new PanelContainer { Name = "DamageMeterLayer", Visible = false };
        layer.SetAnchorsPreset(LayoutPreset.TopRight);
        ApplyMenuInsetPanelStyle(layer, 0.72f, true);
        _damageMeterLayer = layer;
        AddChild(_damageMeterLayer);

        var root = new VBoxContainer { Name = "DamageMeterRoot" };
        root.AddThemeConstantOverride("separation", 4);
        layer.AddChild(root);
        // End alignment pushes the four meter buttons to the right side of the panel.
        var buttons = new HBoxContainer { Name = "DamageMeterButtons", Alignment = BoxContainer.AlignmentMode.End };
        buttons.AddThemeConstantOverride("separation", 4);
        root.AddChild(buttons);
        _damageMeterViewButton = AddAutomationToggleButton(buttons, "DamageMeterViewButton", ToggleDamageMeterView);
        ConfigureDamageMeterButton(_damageMeterViewButton, 78f);
        _damageMeterModeButton = AddAutomationToggleButton(buttons, "DamageMeterModeButton", ToggleDamageMeterMode);
        ConfigureDamageMeterButton(_damageMeterModeButton, 66f);
        _damageMeterScopeButton = AddAutomationToggleButton(buttons, "DamageMeterScopeButton", ToggleDamageMeterScope);
        ConfigureDamageMeterButton(_damageMeterScopeButton, 66f);
        _damageMeterMinimizeButton = AddAutomationToggleButton(buttons, "DamageMeterMinimizeButton", ToggleDamageMeterMinimized);
        ConfigureDamageMeterButton(_damageMeterMinimizeButton, 40f);

        // FitContent and ScrollActive are both off, so the text neither grows the panel nor shows
        // a scrollbar. The minimum size of 290 by 112 sets the space it is given.
        _damageMeterText = new RichTextLabel
        {
            Name = "DamageMeterText",
            BbcodeEnabled = true,
            FitContent = false,
            ScrollActive = false,
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(290f, 112f),
        };
        // Normal and bold text share size 12, so bold entries keep the same line height.
        _damageMeterText.AddThemeFontSizeOverride("normal_font_size", 12);
        _damageMeterText.AddThemeFontSizeOverride("bold_font_size", 12);
        root.AddChild(_damageMeterText);
    }

    private void BuildBossVowTrackerUi()
    {
        // ApplyBossVowTrackerLayout owns the offsets; UpdateBossVowTracker owns visibility.
        var layer = new PanelContainer { Name = "BossVowTrackerLayer", Visible = false };
        layer.SetAnchorsPreset(LayoutPreset.TopLeft);
        ApplyMenuInsetPanelStyle(layer, 0.72f, true);
        _bossVowTrackerLayer = layer;
        AddChild(_bossVowTrackerLayer);

        var root = new VBoxContainer { Name = "BossVowTrackerRoot" };
        root.AddThemeConstantOverride("separation", 4);
        layer.AddChild(root);
        // The 334-pixel minimum width matches the text below it. TrimEllipsis cuts a long label
        // short instead of widening the panel.
        _bossVowTrackerMinimizeButton = new Button
        {
            Name = "BossVowTrackerMinimizeButton",
            CustomMinimumSize = new Vector2(334f, 34f),
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
        };
        StyleButton(_bossVowTrackerMinimizeButton);
        _bossVowTrackerMinimizeButton.AddThemeFontSizeOverride("font_size", 12);
        // The handler is wired directly, so pressing this button plays no sound, unlike the result
        // buttons.
        _bossVowTrackerMinimizeButton.Pressed += ToggleBossVowTrackerMinimized;
        root.AddChild(_bossVowTrackerMinimizeButton);

        // Unlike the damage meter, scrolling is active here. Content longer than the fixed 334 by
        // 242 area scrolls inside the panel.
        _bossVowTrackerText = new RichTextLabel
        {
            Name = "BossVowTrackerText",
            BbcodeEnabled = true,
            FitContent = false,
            ScrollActive = true,
            CustomMinimumSize = new Vector2(334f, 242f),
        };
        _bossVowTrackerText.AddThemeFontSizeOverride("normal_font_size", 11);
        _bossVowTrackerText.AddThemeFontSizeOverride("bold_font_size", 12);
        root.AddChild(_bossVowTrackerText);
    }

    /// <summary>
    /// The between-wave screen: header, summary card, named-enemy preview, scouting report, three
    /// choice columns with their owned grids, and the Ogham / reroll / continue row. The columns
    /// keep their label first and their buttons next, which the column helpers in
    /// RenderUpgradePanel rely on.
    /// </summary>
    private void BuildUpgradeUi()
    {
        // The layer itself ignores the mouse, but the backdrop ColorRect keeps the Control default
        // of Stop. It therefore catches clicks across the viewport before they reach the battle.
        _upgradeLayer = new Control { Name = "UpgradeLayer", Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        ForceFullViewportRect(_upgradeLayer);
        AddChild(_upgradeLayer);

        var backdrop = new ColorRect { Name = "UpgradeBackdrop", Color = new Color(0.005f, 0.008f, 0.011f, 0.62f) };
        ForceFullViewportRect(backdrop);
        _upgradeLayer.AddChild(backdrop);

        // The centering container ignores the mouse, so only the frame and its contents take input
        // over the backdrop.
        var center = new CenterContainer { Name = "UpgradeCenter", MouseFilter = MouseFilterEnum.Ignore };
        ForceFullViewportRect(center);
        _upgradeLayer.AddChild(center);

        _upgradeFrame = CreateMenuAssetFrame("UpgradeFrame", UpgradeFrameDesignSize, true);
        _upgradeFrameFitShell = AddFitMenuFrame(center, _upgradeFrame, UpgradeFrameDesignSize, 0.72f);

        // FollowFocus scrolls to the focused control, so a choice reached by keyboard or
        // controller comes into view. Disabling horizontal scrolling leaves vertical scrolling
        // only.
        _upgradeScroll = new ScrollContainer
        {
            Name = "UpgradeScroll",
            FollowFocus = true,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _upgradeScroll.SetAnchorsPreset(LayoutPreset.FullRect);
        _upgradeFrame.AddChild(_upgradeScroll);

        _upgradeRoot = new VBoxContainer { Name = "UpgradeRoot", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _upgradeScroll.AddChild(_upgradeRoot);

        var header = new HBoxContainer { Name = "UpgradeHeader", Alignment = BoxContainer.AlignmentMode.Center };
        header.AddThemeConstantOverride("separation", 10);
        _upgradeRoot.AddChild(header);
        _upgradeHeaderIcon = new TextureRect
        {
            Name = "UpgradeHeaderIcon",
            CustomMinimumSize = new Vector2(48f, 48f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        header.AddChild(_upgradeHeaderIcon);
        _upgradeTitle = new Label
        {
            Name = "UpgradeTitleLabel",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _upgradeTitle.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.62f));
        header.AddChild(_upgradeTitle);
        AddMenuDivider(_upgradeRoot);

        // The summary panel stays hidden until content is rendered into it; the same applies to
        // the preview and the scouting report below.
        var summary = new PanelContainer { Name = "UpgradeSummaryPanel", Visible = false };
        ApplyMenuInsetPanelStyle(summary, 0.7f);
        _upgradeSummaryPanel = summary;
        _upgradeRoot.AddChild(summary);
        var summaryRow = new HBoxContainer { Name = "UpgradeSummaryRow" };
        summaryRow.AddThemeConstantOverride("separation", 12);
        summary.AddChild(summaryRow);
        _upgradeSummaryIcon = new TextureRect
        {
            Name = "UpgradeSummaryIcon",
            CustomMinimumSize = new Vector2(72f, 72f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        summaryRow.AddChild(_upgradeSummaryIcon);
        _upgradeSummaryText = new RichTextLabel
        {
            Name = "UpgradeSummaryText",
            BbcodeEnabled = true,
            FitContent = true,
            CustomMinimumSize = new Vector2(620f, 80f),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        summaryRow.AddChild(_upgradeSummaryText);

        var preview = new PanelContainer { Name = "NamedEnemyFatePreview", Visible = false };
        ApplyMenuInsetPanelStyle(preview, 0.7f, true);
        _namedEnemyFatePreviewLayer = preview;
        _upgradeRoot.AddChild(preview);
        var previewRow = new HBoxContainer { Name = "NamedEnemyFatePreviewRow" };
        previewRow.AddThemeConstantOverride("separation", 12);
        preview.AddChild(previewRow);
        // FocusMode None keeps focus navigation from ever landing on the sprite button. It also
        // has no Pressed handler here.
        _namedEnemyFateSpriteButton = new Button
        {
            Name = "NamedEnemyFateSpriteButton",
            CustomMinimumSize = new Vector2(108f, 98f),
            FocusMode = FocusModeEnum.None,
        };
        StyleButton(_namedEnemyFateSpriteButton);
        previewRow.AddChild(_namedEnemyFateSpriteButton);
        _namedEnemyFatePreviewText = new RichTextLabel
        {
            Name = "NamedEnemyFatePreviewText",
            BbcodeEnabled = true,
            FitContent = false,
            ScrollActive = false,
            CustomMinimumSize = new Vector2(650f, 98f),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        previewRow.AddChild(_namedEnemyFatePreviewText);

        // FitContent lets the report grow with its text. The surrounding ScrollContainer then
        // handles overflow.
        _scoutingReportText = new RichTextLabel
        {
            Name = "ScoutingReportText",
            Visible = false,
            BbcodeEnabled = true,
            FitContent = true,
            CustomMinimumSize = new Vector2(1000f, 180f),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _scoutingReportText.AddThemeFontSizeOverride("normal_font_size", 14);
        _upgradeRoot.AddChild(_scoutingReportText);
        var scoutingRow = new HBoxContainer { Name = "ScoutingChoiceRow", Visible = false, Alignment = BoxContainer.AlignmentMode.Center };
        scoutingRow.AddThemeConstantOverride("separation", 10);
        _upgradeRoot.AddChild(scoutingRow);
        // Exactly three scouting slots, 0 to 2. Buttons are appended in slot order, so with the
        // list starting empty, list index equals slot.
        for (var index = 0; index < 3; index++)
        {
            // Each handler keeps its own slot through this copy of the loop variable.
            var slot = index;
            var button = AddUpgradeButton(scoutingRow, $"ScoutingChoice{slot}Button", string.Empty, () => ApplyPreWaveScoutingChoice(slot));
            button.CustomMinimumSize = new Vector2(330f, 96f);
            _scoutingChoiceButtons.Add(button);
        }

        _upgradeColumns = new HBoxContainer { Name = "UpgradeColumns", Alignment = BoxContainer.AlignmentMode.Center };
        _upgradeColumns.AddThemeConstantOverride("separation", 10);
        _upgradeRoot.AddChild(_upgradeColumns);
        // The columns are placed left to right as fort, champion, passive. Each choice list object
        // is captured by its buttons' lambdas, so offers must be refilled in that same list:
        // assigning a new list to the field would leave the buttons reading the old one.
        _fortUpgradeColumn = AddUpgradeChoiceColumn("FortUpgrade", "Fort Upgrades", _fortUpgradeButtons, _currentFortChoices, out _ownedFortUpgradeGrid);
        _championUpgradeColumn = AddUpgradeChoiceColumn("ChampionUpgrade", "Champion Upgrades", _championUpgradeButtons, _currentChampionChoices, out _ownedChampionUpgradeGrid);
        _passiveUpgradeColumn = AddUpgradeChoiceColumn("PassiveUpgrade", "Passives", _passiveUpgradeButtons, _currentPassiveChoices, out _ownedPassiveUpgradeGrid);

        var actions = new HBoxContainer { Name = "UpgradeActionRow", Alignment = BoxContainer.AlignmentMode.Center };
        actions.AddThemeConstantOverride("separation", 8);
        _upgradeRoot.AddChild(actions);
        // Its text is empty here and is filled in elsewhere.
        _oghamGridOpenButton = AddUpgradeButton(actions, "OghamGridOpenButton", string.Empty, OpenOghamInscriptionGrid);
        _rerollButton = AddUpgradeButton(actions, "RerollUpgradeButton", "Reroll Options", RerollUpgradeChoices);
        ApplyButtonVisual(_rerollButton, "talent.point", "Spend one reroll to replace the offered choices. Boss Vows, named fates and Realm Echoes cannot be rerolled.", true);
        _continueButton = AddUpgradeButton(actions, "ContinueWaveButton", "Continue", ContinueUpgradeScreen);
        ApplyButtonVisual(_continueButton, "ui.confirm", "Leave the choices and begin the next wave.", true);
    }

    /// <summary>
    /// One choice column: its label first, five choice buttons, then the owned-upgrade grid. Five
    /// covers the largest offer, the major oath screen.
    /// </summary>
    private VBoxContainer AddUpgradeChoiceColumn(string track, string title, List<Button> buttons, List<string> choices, out GridContainer ownedGrid)
    {
        // For track "FortUpgrade" this yields FortUpgradeColumn, FortUpgradeChoice0Button through
        // FortUpgradeChoice4Button, and OwnedFortUpgradeGrid.
        var column = new VBoxContainer { Name = track + "Column" };
        column.AddThemeConstantOverride("separation", 4);
        _upgradeColumns.AddChild(column);
        AddSectionLabel(column, title);
        for (var index = 0; index < 5; index++)
        {
            // Per-iteration copy: the third button calls ApplyPresentedUpgrade(choices, 2),
            // whatever that list holds at press time.
            var slot = index;
            var button = AddUpgradeButton(column, $"{track}Choice{slot}Button", string.Empty, () => ApplyPresentedUpgrade(choices, slot));
            // All five start hidden, so a screen shows only as many slots as it reveals.
            button.Visible = false;
            buttons.Add(button);
        }

        ownedGrid = AddOwnedUpgradeGrid(column, $"Owned{track}Grid");
        return column;
    }

    /// <summary>
    /// The pause overlay. The backdrop dims the frozen battle; the panel shows run stats, the
    /// in-run toggles, speed, the two-press End Run and Resume.
    /// </summary>
    private void BuildRunMenuUi()
    {
        // The backdrop is a separate child of the runtime from the frame, so opening and closing
        // the menu must toggle both. As a ColorRect with the default Stop filter, it blocks clicks
        // to the battle.
        _pauseBackdrop = new ColorRect { Name = "RunMenuBackdrop", Visible = false, Color = new Color(0.004f, 0.006f, 0.01f, 0.6f) };
        ForceFullViewportRect(_pauseBackdrop);
        AddChild(_pauseBackdrop);

        var frameSize = new Vector2(760f, 470f);
        var frame = CreateMenuAssetFrame("RunMenuFrame", frameSize, true);
        frame.Visible = false;
        frame.MouseFilter = MouseFilterEnum.Stop;
        // Center anchors with half-size offsets give a fixed 760 by 470 box centered on the
        // viewport: x from -380 to 380 and y from -235 to 235. Unlike the upgrade and result
        // frames, it is not passed through AddFitMenuFrame.
        frame.SetAnchorsPreset(LayoutPreset.Center);
        frame.OffsetLeft = -frameSize.X / 2f;
        frame.OffsetRight = frameSize.X / 2f;
        frame.OffsetTop = -frameSize.Y / 2f;
        frame.OffsetBottom = frameSize.Y / 2f;
        _pauseMenuLayer = frame;
        AddChild(_pauseMenuLayer);

        var root = AddMenuFrameRoot(frame, "RunMenuRoot", new Rect2(40f, 30f, 40f, 30f));
        root.AddThemeConstantOverride("separation", 8);
        var title = new Label { Name = "RunMenuTitleLabel", Text = "Run Menu - the battle is paused", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 24);
        title.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.62f));
        root.AddChild(title);
        AddMenuDivider(root);

        _runMenuStatsText = new RichTextLabel
        {
            Name = "RunMenuStatsText",
            BbcodeEnabled = true,
            FitContent = false,
            ScrollActive = true,
            CustomMinimumSize = new Vector2(680f, 150f),
        };
        _runMenuStatsText.AddThemeFontSizeOverride("normal_font_size", 13);
        root.AddChild(_runMenuStatsText);

        var toggles = new HBoxContainer { Name = "RunMenuToggleRow", Alignment = BoxContainer.AlignmentMode.Center };
        toggles.AddThemeConstantOverride("separation", 8);
        root.AddChild(toggles);
        // Its tooltip is looked up under the key DamageNumbersToggleButton, not this node's own
        // name.
        var damageNumbers = AddAutomationToggleButton(toggles, "RunDamageNumbersToggleButton", ToggleDamageNumbersInRunMenu);
        ApplyButtonVisual(damageNumbers, "ui.icon.damage", OptionButtonTooltip("DamageNumbersToggleButton"), true);
        var clarity = AddAutomationToggleButton(toggles, "CombatClarityToggleButton", ToggleCombatClarityMode);
        ApplyButtonVisual(clarity, "ui.icon.damage", OptionButtonTooltip("CombatClarityToggleButton"), true);
        _pauseSpeedButton = AddAutomationToggleButton(toggles, "RunMenuSpeedButton", CycleGameSpeed);
        ConfigureSpeedButton(_pauseSpeedButton, 166f);

        var actions = new HBoxContainer { Name = "RunMenuActionRow", Alignment = BoxContainer.AlignmentMode.Center };
        actions.AddThemeConstantOverride("separation", 8);
        root.AddChild(actions);
        // Built as an automation toggle button at 220 by 40, and its press goes through the
        // two-step HandleEndRunButton.
        _endRunButton = AddAutomationToggleButton(actions, "EndRunButton", HandleEndRunButton);
        _endRunButton.CustomMinimumSize = new Vector2(220f, 40f);
        // Resume Battle calls ToggleRunMenu, the same handler as the top-right RunMenuButton.
        AddMenuButton(root, "CloseRunMenuButton", "Resume Battle", ToggleRunMenu);
    }

    /// <summary>
    /// End Run needs two presses during play: the first arms it, the second ends the run by choice
    /// and opens the result screen, which banks the run's XP.
    /// </summary>
    private void HandleEndRunButton()
    {
        // Presses outside the Playing phase do nothing and leave any pending confirmation as it
        // was.
        if (_phase != GamePhase.Playing)
        {
            return;
        }

        // The first press only arms the flag and refreshes the automation buttons so they reflect
        // the armed state.
        if (!_endRunConfirmPending)
        {
            _endRunConfirmPending = true;
            UpdateAutomationButtons();
            return;
        }

        // The flag is cleared before ending, so End Run is not left armed.
        _endRunConfirmPending = false;
        _runEndedByChoice = true;
        // Ending by choice takes the Defeat phase. _runEndedByChoice is what tells it apart from a
        // loss in combat.
        _phase = GamePhase.Defeat;
        PlaySfx("end.run", 1f, 0.25);
        AppendDiagnosticLog("run_ended_by_choice");
        // The run menu is hidden before ShowResult, so it does not remain over the result screen.
        HideRunMenu();
        ShowResult(false);
    }

    /// <summary>
    /// The result screen: emblem and title first, then the ceremony that
    /// BuildResultCeremonyControls inserts at index 2, the hidden recap body and the button row.
    /// </summary>
    private void BuildResultUi()
    {
        _resultLayer = new Control { Name = "ResultLayer", Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        ForceFullViewportRect(_resultLayer);
        AddChild(_resultLayer);
        // The backdrop is added before the centering container, so it sits below the frame.
        AddFullViewportBackdrop(_resultLayer, "Result", 0.82f);

        var center = new CenterContainer { Name = "ResultCenter", MouseFilter = MouseFilterEnum.Ignore };
        ForceFullViewportRect(center);
        _resultLayer.AddChild(center);
        // A 760 by 640 frame, fitted through AddFitMenuFrame like the upgrade frame.
        var frameSize = new Vector2(760f, 640f);
        var frame = CreateMenuAssetFrame("ResultFrame", frameSize, true);
        AddFitMenuFrame(center, frame, frameSize, 0.72f);
        var root = AddMenuFrameRoot(frame, "ResultRoot", new Rect2(36f, 26f, 36f, 26f));
        root.AddThemeConstantOverride("separation", 6);

        _resultEmblem = new TextureRect
        {
            Name = "ResultEmblem",
            CustomMinimumSize = new Vector2(64f, 64f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        };
        root.AddChild(_resultEmblem);
        _resultTitle = new Label { Name = "ResultTitleLabel", HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _resultTitle.AddThemeFontSizeOverride("font_size", 26);
        _resultTitle.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.62f));
        root.AddChild(_resultTitle);
        // The body has no minimum size, and ScrollActive lets a long recap scroll within whatever
        // height it gets.
        _resultBody = new RichTextLabel { Name = "ResultBodyText", BbcodeEnabled = true, FitContent = false, ScrollActive = true };
        root.AddChild(_resultBody);

        var buttons = new HBoxContainer { Name = "ResultButtons", Alignment = BoxContainer.AlignmentMode.Center };
        buttons.AddThemeConstantOverride("separation", 8);
        root.AddChild(buttons);
        _retryButton = AddResultButton(buttons, "RetryRunButton", "Retry Clan", RetryCurrentFort);
        _clanSelectButton = AddResultButton(buttons, "ClanSelectReturnButton", "Choose Clan", ShowClanSelect);
        // With no clan selected, _clan?.Id is null, and that null is what FirstTalentIdForTree
        // receives.
        AddResultButton(buttons, "ResultTalentTreeButton", "Talent Tree", () => RefreshTalentTree(FirstTalentIdForTree(_clan?.Id)));
        // Called last, after the emblem and title fill indexes 0 and 1, so a control inserted at
        // index 2 lands between the title and the body.
        BuildResultCeremonyControls(root);
    }

    /// <summary>
    /// Makes a 170 by 40 word-wrapping result button. A press plays the confirm sound and then runs
    /// the action.
    /// </summary>
    private Button AddResultButton(HBoxContainer root, string name, string text, Action action)
    {
        var button = new Button { Name = name, Text = text, CustomMinimumSize = new Vector2(170f, 40f), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        StyleButton(button);
        ApplySceneButtonIcon(button);
        button.Pressed += () =>
        {
            // The sound plays before the action, so it still plays when the action switches
            // screens.
            PlaySfx("ui.menu.confirm", 1f, 0.03);
            action();
        };
        root.AddChild(button);
        return button;
    }

    /// <summary>
    /// ZIndex 200 draws the card above siblings with lower z regardless of sibling order.
    /// MouseFilter Ignore keeps the card from taking mouse events from whatever lies under the
    /// cursor.
    /// </summary>
    private void BuildHoverUi()
    {
        // ResizeHoverInfoPanel places the card with top-left offsets, so it hangs off the runtime
        // itself rather than any layer.
        var panel = new PanelContainer { Name = "HoverInfoPanel", Visible = false, MouseFilter = MouseFilterEnum.Ignore, ZIndex = 200 };
        ApplyMenuInsetPanelStyle(panel, 0.95f, true);
        _hoverPanel = panel;
        AddChild(_hoverPanel);
        // With BBCode off, the hover text is shown literally, so square brackets in it are not
        // parsed as tags.
        _hoverText = new RichTextLabel
        {
            Name = "HoverInfoText",
            BbcodeEnabled = false,
            FitContent = false,
            ScrollActive = false,
            MouseFilter = MouseFilterEnum.Ignore,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _hoverText.AddThemeFontSizeOverride("normal_font_size", 13);
        panel.AddChild(_hoverText);
    }
}
