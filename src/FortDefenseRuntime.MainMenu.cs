/*
 * Builds the front-end screens: the main menu, whose buttons depend on whether a saved defense
 * exists and whether a discard is awaiting confirmation, and the Options screen with key bindings,
 * display, pacing and audio settings. Each screen is rebuilt whole on every change. A button sets
 * a field such as _newDefenseConfirmPending or _pendingRebind and then calls the Show method
 * again, so labels always reflect the new state. Volume changes take effect at once and are
 * persisted through SaveBestWaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Opens the main menu, or the screen the selected play mode requires first: the mode choice
    /// when none is chosen, the account gate when Online Play is not validated. A saved defense
    /// replaces Start with Resume and New Defense, and New Defense asks before the save is
    /// discarded.
    /// </summary>
    private void ShowMainMenu()
    {
        // When the play-mode check fails, no part of the main menu is built and whatever screen
        // that check opened stays up.
        if (!EnsureSelectedPlayModeAccess())
        {
            return;
        }

        // The checkpoint is refreshed first and read into a local, so the whole build works from
        // one snapshot.
        RefreshAvailableCheckpoint();
        var checkpoint = _availableCheckpoint;
        if (checkpoint is null)
        {
            // With no save there is nothing to discard, so a leftover confirm flag is cleared;
            // otherwise a save made later would open directly on the discard prompt.
            _newDefenseConfirmPending = false;
        }

        var (frame, title, subtitle, heroLore, progress, talents, actionHeader, actions) = BuildLaunchChoiceMenu("MainMenuFrame");
        title.Text = "Tír Idir: Fort of the Fifth Peace";
        subtitle.Text = "Hold Dún Críoch against the name-hungry dark, one wave at a time.";
        heroLore.Text = PlayModeMenuSummary();
        progress.Text = MainMenuBestWavesText();
        // The Clan Memory figure sums the unspent points of every clan, and the lock note appears
        // only while a checkpoint exists.
        talents.Text = $"Talent points unspent: {AvailableGlobalOathPoints()} Global Oath | {Clans.Sum(clan => AvailableClanMemoryPoints(clan.Id))} Clan Memory"
            + (checkpoint is null ? string.Empty : "\nTalents are locked while a saved defense waits.");

        // The confirm branch builds only its two buttons and returns early, so Talent Tree, Codex,
        // Options and Change Play Mode are not offered while the prompt is open.
        if (checkpoint is not null && _newDefenseConfirmPending)
        {
            actionHeader.Text = "Discard the saved defense?";
            AddMenuButton(actions.Buttons, "CheckpointConfirmNewButton", "Discard and Start New Defense", () =>
            {
                _newDefenseConfirmPending = false;
                // The checkpoint is deleted before clan select opens, so the discard has already
                // happened by the time a new run is chosen.
                DeleteRunCheckpoint("new_defense");
                ShowClanSelect();
            });
            AddMenuButton(actions.Buttons, "CheckpointKeepButton", "Keep Saved Defense", () =>
            {
                _newDefenseConfirmPending = false;
                // Keeping the save clears the flag and rebuilds, which shows Resume and New
                // Defense again.
                ShowMainMenu();
            });
            actions.Footer.Text = $"Starting a new defense deletes the saved {ClanDisplayName(checkpoint.ClanId)} defense at Wave {checkpoint.NextWave}.";
            PlayPanelOpenPolish(frame, "main-menu-confirm");
            return;
        }

        if (checkpoint is not null)
        {
            actionHeader.Text = "A saved defense waits";
            AddMenuButton(actions.Buttons, "MainMenuResumeButton", $"Resume Defense - {ClanDisplayName(checkpoint.ClanId)}, Wave {checkpoint.NextWave}", () => ResumeSavedDefense());
            AddMenuButton(actions.Buttons, "MainMenuNewDefenseButton", "New Defense", () =>
            {
                // New Defense only raises the flag and rebuilds; the save stays untouched until
                // the confirm button is pressed.
                _newDefenseConfirmPending = true;
                ShowMainMenu();
            });
        }
        else
        {
            actionHeader.Text = "Choose your path";
            AddMenuButton(actions.Buttons, "MainMenuStartButton", "Start Defense", ShowClanSelect);
        }

        // The tree opens on the last selected talent, or on the first talent of the global tree if
        // none has been selected yet.
        AddMenuButton(actions.Buttons, "MainMenuTalentTreeButton", "Talent Tree", () => RefreshTalentTree(_selectedTalentTreeTalentId ?? FirstTalentIdForTree(GlobalTalentTreeId)));
        AddMenuButton(actions.Buttons, "MainMenuCodexButton", "Codex", ShowCodex);
        AddMenuButton(actions.Buttons, "MainMenuControlsButton", "Options & Controls", () => ShowOptionsMenu());
        // Community records exist only for a linked account in Online Play.
        if (OnlineModeAuthenticated)
        {
            AddMenuButton(actions.Buttons, "MainMenuCommunityRecordsButton", "Community Records", () => ShowCommunityRecords());
        }

        AddMenuButton(actions.Buttons, "MainMenuPlayModeButton", "Change Play Mode", ChangePlayMode);
        // Footer priority is a checkpoint status message first, then the community summary in
        // Online Play, then the community status message, and the play-mode summary only when that
        // message is null.
        actions.Footer.Text = !string.IsNullOrEmpty(_checkpointStatusMessage)
            ? _checkpointStatusMessage
            : _playMode == FortPlayMode.Online ? CommunityMenuSummary() : _communityStatusMessage ?? PlayModeMenuSummary();
        // A status is shown once; the next menu falls back to the play-mode summary.
        _checkpointStatusMessage = string.Empty;
        PlayPanelOpenPolish(frame, "main-menu");
    }

    private string MainMenuBestWavesText()
    {
        // Shows at most three clans with a best wave above zero, highest first. For example, best
        // waves of 12, 0, 30, 7 and 9 show 30, 12 and 9. OrderByDescending is stable, so tied
        // clans keep their order in Clans.
        var played = Clans.Where(clan => BestWaveForClan(clan.Id) > 0)
            .OrderByDescending(clan => BestWaveForClan(clan.Id))
            .Take(3)
            .Select(clan => $"{clan.DisplayName} wave {BestWaveForClan(clan.Id)} (level {ClanLevel(clan.Id)})")
            .ToList();
        return played.Count == 0
            ? "Best waves: no defense recorded yet."
            : "Best waves: " + string.Join(" | ", played);
    }

    /// <summary>
    /// Opens Options with an optional status line; rebind prompts and option toggles rebuild the
    /// screen through here so every label shows the current value. A pending rebind survives the
    /// rebuild, which is how the next key press reaches ApplyControlBinding.
    /// </summary>
    private void ShowOptionsMenu(string message = null)
    {
        _phase = GamePhase.Options;
        var root = OpenMenuScreen("Options", new Rect2(66, 52, 66, 46), out var frame);

        AddMenuArtHeader(root, "ui.icon.controls");
        var title = new Label { Name = "OptionsTitleLabel", Text = "Options & Controls", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 28);
        title.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.62f));
        root.AddChild(title);
        // An explicit message takes precedence. Without one, a pending rebind shows the key
        // prompt, and with neither the general hint is shown.
        _optionsStatusLabel = new Label
        {
            Name = "OptionsStatusLabel",
            Text = message ?? (_pendingRebind is { } pending
                ? $"Press a new keyboard key for {ControlDefinitionFor(pending).Label}. Esc cancels."
                : "Choose a control to rebind it, or adjust display and audio."),
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _optionsStatusLabel.AddThemeColorOverride("font_color", new Color(0.72f, 0.92f, 1f));
        root.AddChild(_optionsStatusLabel);

        var scroll = new ScrollContainer
        {
            Name = "OptionsScroll",
            FollowFocus = true,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(980f, 360f),
        };
        root.AddChild(scroll);
        var sections = new VBoxContainer { Name = "OptionsSections", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        sections.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(sections);

        AddCompactMenuHeader(sections, "ui.icon.controls", "Keyboard Controls");
        var bindings = new GridContainer { Name = "ControlBindingGrid", Columns = 3 };
        bindings.AddThemeConstantOverride("h_separation", 8);
        bindings.AddThemeConstantOverride("v_separation", 6);
        sections.AddChild(bindings);
        foreach (var definition in ControlDefinitions)
        {
            var action = definition.Action;
            // The button for the action waiting for a key shows the prompt and is drawn pressed.
            // Every other button shows its current key, and an unbound action shows the display
            // for the key type's default value.
            var button = new Button
            {
                Name = $"ControlBinding_{definition.Id}Button",
                Text = _pendingRebind == action
                    ? $"{definition.Label}: press a key..."
                    : $"{definition.Label}: {KeyDisplay(_controlBindings.GetValueOrDefault(action))}",
                CustomMinimumSize = new Vector2(310f, 40f),
                ToggleMode = true,
                ButtonPressed = _pendingRebind == action,
            };
            StyleButton(button);
            ApplyButtonVisual(button, "ui.icon.controls", $"{definition.Label}\n{definition.Description}\nDefault: {KeyDisplay(definition.DefaultKey)}", true);
            button.AddThemeConstantOverride("icon_max_width", 24);
            button.Pressed += () =>
            {
                PlaySfx("ui.click", 1f, 0.03);
                // The rebind only starts here. Because the pending action survives the rebuild,
                // the next key press can be applied to it.
                BeginControlRebind(action);
            };
            bindings.AddChild(button);
        }

        AddMenuButton(sections, "ResetControlsButton", "Reset Controls", ResetControlBindings);
        var controllerLayout = new Label
        {
            Name = "ControllerLayoutLabel",
            Text = ControllerLayoutDescription(),
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        controllerLayout.AddThemeFontSizeOverride("font_size", 12);
        controllerLayout.AddThemeColorOverride("font_color", new Color(0.82f, 0.9f, 0.92f));
        sections.AddChild(controllerLayout);

        AddCompactMenuHeader(sections, "ui.icon.damage", "Display");
        var displayRow = new HBoxContainer { Name = "DisplayOptionRow" };
        displayRow.AddThemeConstantOverride("separation", 8);
        sections.AddChild(displayRow);
        AddOptionToggleButton(displayRow, "DamageNumbersToggleButton", ToggleDamageNumbers);
        AddOptionToggleButton(displayRow, "CombatClarityToggleButton", ToggleCombatClarityMode);
        AddOptionToggleButton(displayRow, "ColorblindStatusButton", ToggleColorblindStatusMode);
        var pacingRow = new HBoxContainer { Name = "PacingOptionRow" };
        pacingRow.AddThemeConstantOverride("separation", 8);
        sections.AddChild(pacingRow);
        AddOptionToggleButton(pacingRow, "SkipRewardAnimationsButton", ToggleSkipRewardAnimationsDefault);
        AddOptionCycleButton(pacingRow, "GameSpeedOptionButton", CycleGameSpeed);
        AddUiScaleSlider(sections);

        AddCompactMenuHeader(sections, "ui.icon.controls", "Audio");
        AddVolumeSlider(sections, "MusicVolumeSlider", "Music", _musicVolume, value => SetVolumeOption(ref _musicVolume, value));
        AddVolumeSlider(sections, "UiVolumeSlider", "Interface", _uiVolume, value => SetVolumeOption(ref _uiVolume, value));
        AddVolumeSlider(sections, "CombatVolumeSlider", "Combat", _combatVolume, value => SetVolumeOption(ref _combatVolume, value));
        AddVolumeSlider(sections, "AmbientVolumeSlider", "Ambient", _ambientVolume, value => SetVolumeOption(ref _ambientVolume, value));
        // Runs after all the toggle and cycle buttons exist, so it can give each of them its label
        // from the current option values.
        UpdateDisplayOptionButtons(root);

        AddMenuButton(root, "OptionsBackButton", "Back to Main Menu", () =>
        {
            // Leaving clears the pending rebind, so a key pressed on the main menu is not taken as
            // a new binding.
            _pendingRebind = null;
            ShowMainMenu();
        });
        PlayPanelOpenPolish(frame, "options");
    }

    /// <summary>
    /// Volume sliders apply at once and are saved with the other options.
    /// </summary>
    private void SetVolumeOption(ref float volume, float value)
    {
        // Values outside 0 to 1 are clamped; for example, 1.3 is stored as 1. The audio buses are
        // updated before saving, so the change is heard even if the save is slow.
        volume = Math.Clamp(value, 0f, 1f);
        ApplyAudioVolumes();
        SaveBestWaves();
    }

    /// <summary>
    /// Hides the run's layers and the hover card, clears the menu layer and builds a centered,
    /// fitted menu frame named after the screen, returning the frame and its content root.
    /// </summary>
    private VBoxContainer OpenMenuScreen(string screenName, Rect2 contentInsets, out Control frame)
    {
        // The automation row and the result layer are null-checked before they are hidden; the HUD
        // and upgrade layers are used without a check.
        _hudLayer.Visible = false;
        _upgradeLayer.Visible = false;
        if (_automationToggleRow is not null)
        {
            _automationToggleRow.Visible = false;
        }

        HideRunMenu();
        if (_resultLayer is not null)
        {
            _resultLayer.Visible = false;
        }

        HideHoverInfo();
        // The menu layer is cleared before the new center container is added, so each screen
        // replaces the previous one instead of stacking on top of it.
        ClearMenuLayer();

        var center = new CenterContainer { Name = screenName + "Center" };
        center.SetAnchorsPreset(LayoutPreset.FullRect);
        _menuLayer.AddChild(center);
        var frameSize = new Vector2(1120f, 660f);
        frame = CreateMenuAssetFrame(screenName + "Frame", frameSize, false);
        AddFitMenuFrame(center, frame, frameSize, 0.72f);
        // The caller fills the returned root with content and passes the frame, returned through
        // out, to PlayPanelOpenPolish.
        return AddMenuFrameRoot(frame, screenName + "Root", contentInsets);
    }
}
