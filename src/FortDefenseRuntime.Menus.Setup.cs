/*
 * Builds the clan-selection screen and the codex lists, and holds shared helpers for the menu
 * layer. ShowClanSelect sets the phase and hides the gameplay layers. It then clears the menu
 * layer, loads a packed scene, fills in that scene's labels and starting-vow toggles, and inserts
 * the carousel from BuildClanCarousel just above the footer. The carousel shows only the clan at
 * _selectedClanCarouselIndex. Its arrow buttons call MoveClanCarousel, which wraps the index and
 * rebuilds the whole screen by calling ShowClanSelect again. PlayPanelOpenPolish remembers the
 * last transition key, so a repeat call with the same key plays no sound and no fade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Fills one codex column from at most the first 60 ids. The title string decides both the data
    /// source and whether an entry counts as discovered. The damage categories, damage types and
    /// status effects are always discovered. "Enemies" checks _discoveredEnemyIds, and any other
    /// title checks _discoveredUpgradeIds.
    /// </summary>
    private void AddCodexSection(Container root, string title, IEnumerable<string> ids)
    {
        VBoxContainer section = new VBoxContainer
        {
            Name = "Codex" + title + "Section",
            CustomMinimumSize = new Vector2(506f, 340f),
        };
        root.AddChild(section);

        Label label = new Label
        {
            Name = "Codex" + SafeName(title) + "Label",
            Text = title,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        label.AddThemeFontSizeOverride("font_size", 18);
        label.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.62f));
        section.AddChild(label);

        VBoxContainer list = new VBoxContainer { CustomMinimumSize = new Vector2(496f, 306f) };
        section.AddChild(list);
        foreach (string id in ids.Take(60))
        {
            // These flags depend on exact title matches. A title that matches none of them and is
            // not "Enemies" falls through to the upgrade lookups for name, icon, tooltip and tags.
            bool categorySource = title == "Damage Categories";
            bool sourceSource = title == "Damage Types";
            bool effectSource = title == "Status Effects";
            // Example: under "Enemies", an id missing from _discoveredEnemyIds gives discovered =
            // false. The button then reads "? " plus the name and is disabled.
            bool discovered = categorySource || sourceSource || effectSource || (title == "Enemies" ? _discoveredEnemyIds.Contains(id) : _discoveredUpgradeIds.Contains(id));
            string name = categorySource ? DamageCategoryCodexName(id) : sourceSource ? DamageTypeCodexName(id) : effectSource ? StatusEffectCodexName(id) : title == "Enemies" ? EnemyCodexName(id) : UpgradeName(id);
            string text = (discovered ? "✓" : "?") + " " + name;
            // Only upgrade entries get their tags appended, for example "✓ Name | tagA, tagB".
            if (!categorySource && !sourceSource && !effectSource && title != "Enemies") text += " | " + string.Join(", ", UpgradeTags(id));
            Button button = new Button { Text = text, CustomMinimumSize = new Vector2(480f, 34f), Disabled = !discovered };
            StyleButton(button);
            // For enemies the id itself is passed as the icon key. Only the enemy tooltip lookup
            // receives the discovered flag, so it can vary its text for unseen enemies.
            ApplyButtonVisual(
                button,
                categorySource ? DamageCategoryCodexIcon(id) : sourceSource ? DamageTypeCodexIcon(id) : effectSource ? StatusEffectCodexIcon(id) : title == "Enemies" ? id : UpgradeIcon(id),
                categorySource ? DamageCategoryCodexText(id) : sourceSource ? DamageTypeCodexText(id) : effectSource ? StatusEffectCodexText(id) : title == "Enemies" ? EnemyCodexText(id, discovered) : UpgradeTooltipText(id), true);
            list.AddChild(button);
        }
    }

    private void ShowClanSelect()
    {
        // If the access check fails, the method returns before any state or layer changes.
        if (!EnsureSelectedPlayModeAccess()) return;

        // Switches to the clan-select phase and hides the HUD, upgrade, automation-row, run-menu,
        // result and hover layers. It also drops any pending rebind, so only the menu stays on
        // screen.
        _phase = GamePhase.ClanSelect;
        _pendingRebind = null;
        _hudLayer.Visible = false;
        _upgradeLayer.Visible = false;
        if (_automationToggleRow is not null) _automationToggleRow.Visible = false;
        HideRunMenu();
        if (_resultLayer is not null) _resultLayer.Visible = false;
        HideHoverInfo();
        // The layer is cleared before the new scene is added, so the old menu is removed and only
        // the background overlay remains under the new scene.
        ClearMenuLayer();

        // Every GetNode path below must match the node tree of this scene file exactly.
        Control scene = InstantiateMenuScene("res://Scenes/UI/ClanSelectMenu.tscn");
        Control frame = scene.GetNode<Control>("ClanSelectCenter/ClanSelectFrame");
        ApplyCenteredFrameFit(frame, new Vector2(1180f, 680f));
        ApplyMenuPanelStyle(frame);
        ApplyMenuInsetPanelStyle(scene.GetNode<Control>("ClanSelectCenter/ClanSelectFrame/ClanSelectRoot/StartingVowPanel"), 0.66f);
        SetTextureRect(scene.GetNode<TextureRect>("ClanSelectCenter/ClanSelectFrame/ClanSelectRoot/ClanHeader/TitleCrest"), "ui.menu.title_crest", Colors.White);
        SetTextureRect(scene.GetNode<TextureRect>("ClanSelectCenter/ClanSelectFrame/ClanSelectRoot/ClanHeader/ClanCardAccent"), "ui.menu.clan_card_accent", new Color(1f, 1f, 1f, 0.38f));
        // _titleLabel and _statusLabel are fields, so they now point at this scene's labels until
        // another menu reassigns them.
        _titleLabel = scene.GetNode<Label>("ClanSelectCenter/ClanSelectFrame/ClanSelectRoot/ClanHeader/HeaderText/TitleLabel");
        _statusLabel = scene.GetNode<Label>("ClanSelectCenter/ClanSelectFrame/ClanSelectRoot/ClanHeader/HeaderText/StatusLabel");
        Label startingVowLabel = scene.GetNode<Label>("ClanSelectCenter/ClanSelectFrame/ClanSelectRoot/StartingVowPanel/StartingVowRoot/StartingVowLabel");
        VBoxContainer dividerSlot = scene.GetNode<VBoxContainer>("ClanSelectCenter/ClanSelectFrame/ClanSelectRoot/StartingVowPanel/StartingVowRoot/StartingVowDividerSlot");
        HBoxContainer startingVows = scene.GetNode<HBoxContainer>("ClanSelectCenter/ClanSelectFrame/ClanSelectRoot/StartingVowPanel/StartingVowRoot/StartingVowRow");
        ScrollContainer gallery = scene.GetNode<ScrollContainer>("ClanSelectCenter/ClanSelectFrame/ClanSelectRoot/ClanSelectScroll");
        VBoxContainer footer = scene.GetNode<VBoxContainer>("ClanSelectCenter/ClanSelectFrame/ClanSelectRoot/FooterButtons");
        _titleLabel.Text = "Tír Idir: Fort of the Fifth Peace";
        _statusLabel.Text = "Choose the clan whose fort will hold Dún Críoch against the name-hungry dark.";
        startingVowLabel.Text = "Starting Vow";
        // Whatever the scene holds in these containers is removed and rebuilt in code. This keeps
        // a single divider and one toggle per vow on every rebuild.
        ClearChildren(dividerSlot);
        AddMenuDivider(dividerSlot);
        ClearChildren(startingVows);
        // Creates one toggle per starting vow. The currently selected vow is pre-pressed and its
        // label gets a trailing ✓.
        foreach (StartingVowDefinition vow in StartingVows)
        {
            Button button = new Button
            {
                Name = "StartingVow_" + SafeName(vow.Id) + "Button",
                Text = vow.Name + (vow.Id == _selectedVowId ? " ✓" : string.Empty),
                CustomMinimumSize = new Vector2(246f, 42f),
                ToggleMode = true,
                ButtonPressed = vow.Id == _selectedVowId,
            };
            StyleButton(button);
            ApplyButtonVisual(button, vow.IconKey, vow.Name + "\n" + vow.Description, true);
            // The foreach variable is a fresh variable on each iteration, so each button's handler
            // captures its own vow id.
            button.Pressed += () => SelectStartingVow(vow.Id);
            startingVows.AddChild(button);
        }

        // The scrolling gallery from the scene is hidden, and the carousel built below takes its
        // place.
        gallery.Visible = false;
        VBoxContainer clanSelectRoot = scene.GetNode<VBoxContainer>("ClanSelectCenter/ClanSelectFrame/ClanSelectRoot");
        Control carousel = BuildClanCarousel();
        clanSelectRoot.AddChild(carousel);
        // Moving the carousel to the footer's current index places it directly before the footer,
        // which shifts down one slot.
        clanSelectRoot.MoveChild(carousel, footer.GetIndex());
        ClearChildren(footer);
        AddMenuButton(footer, "ClanSelectBackButton", "Back to Main Menu", ShowMainMenu);
        PlayPanelOpenPolish(frame, "clan-select");
    }

    private Control BuildClanCarousel()
    {
        // Clamping keeps the stored index inside the array. Math.Clamp needs min ≤ max, so Clans
        // must hold at least one clan.
        _selectedClanCarouselIndex = Math.Clamp(_selectedClanCarouselIndex, 0, Clans.Length - 1);
        ClanDefinition clan = Clans[_selectedClanCarouselIndex];
        bool unlocked = IsClanUnlocked(clan.Id);
        bool claimable = CanClaimClanUnlock(clan.Id);
        // A clan counts as mastered only when it is unlocked and its level is at or above
        // ClanLevelCap.
        bool mastered = unlocked && ClanLevel(clan.Id) >= ClanLevelCap;
        // Status text order: an unlocked clan reads "Mastered" or "Unlocked"; a locked clan reads
        // "Objective Ready" if it can be claimed now, otherwise "Locked".
        string statusText = unlocked ? mastered ? "Mastered" : "Unlocked" : claimable ? "Objective Ready" : "Locked";
        string unlockText = unlocked ? "Ready to defend." : ClanUnlockStatusText(clan.Id);

        VBoxContainer root = new VBoxContainer
        {
            Name = "ClanCarouselRoot",
            CustomMinimumSize = new Vector2(1080f, 410f),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        root.AddThemeConstantOverride("separation", 6);

        // The indicator shows a 1-based position. With index 2 of 5 clans and a locked clan, it
        // reads "Clan 3 of 5 - Locked".
        Label indicator = new Label
        {
            Name = "ClanCarouselIndicatorLabel",
            Text = $"Clan {_selectedClanCarouselIndex + 1} of {Clans.Length} - {statusText}",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        indicator.AddThemeFontSizeOverride("font_size", 15);
        indicator.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.62f));
        root.AddChild(indicator);

        HBoxContainer row = new HBoxContainer
        {
            Name = "ClanCarouselRow",
            CustomMinimumSize = new Vector2(1080f, 304f),
        };
        row.AddThemeConstantOverride("separation", 12);
        root.AddChild(row);

        Button previous = new Button
        {
            Name = "ClanCarouselPreviousButton",
            Text = "<",
            CustomMinimumSize = new Vector2(92f, 284f),
            AutowrapMode = TextServer.AutowrapMode.Off,
        };
        StyleButton(previous);
        ApplyButtonVisual(previous, "ui.clan_carousel.previous", "Show the previous clan.", true);
        previous.AddThemeConstantOverride("icon_max_width", 54);
        previous.AddThemeFontSizeOverride("font_size", 20);
        previous.Pressed += () => MoveClanCarousel(-1);
        row.AddChild(previous);

        PanelContainer focusedCard = new PanelContainer
        {
            Name = "ClanCarouselFocusedCard",
            CustomMinimumSize = new Vector2(860f, 284f),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        ApplyMenuInsetPanelStyle(focusedCard, 0.62f, false);
        row.AddChild(focusedCard);

        HBoxContainer focusedCardRoot = new HBoxContainer { Name = "ClanCarouselFocusedCardRoot" };
        focusedCardRoot.AddThemeConstantOverride("separation", 16);
        focusedCard.AddChild(focusedCardRoot);

        // A clan that is neither unlocked nor claimable shows the locked-clan sprite in place of
        // its champion's sprite.
        TextureRect icon = new TextureRect
        {
            Name = "ClanCarouselFocusedIcon",
            Texture = Sprite(unlocked || claimable ? clan.Champion.SpriteKey : "ui.progression.locked_clan"),
            CustomMinimumSize = new Vector2(156f, 156f),
            ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        focusedCardRoot.AddChild(icon);

        VBoxContainer focusedText = new VBoxContainer
        {
            Name = "ClanCarouselFocusedText",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        focusedText.AddThemeConstantOverride("separation", 5);
        focusedCardRoot.AddChild(focusedText);

        Label name = new Label
        {
            Name = "ClanCarouselFocusedTitle",
            Text = clan.DisplayName + " - " + clan.FortName,
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        name.AddThemeFontSizeOverride("font_size", 22);
        name.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.62f));
        focusedText.AddChild(name);

        // Best wave, level and unspent memory points are read again on every rebuild, so the card
        // reflects current progression.
        Label stats = new Label
        {
            Name = "ClanCarouselFocusedStats",
            Text = $"{statusText} | Best Wave {BestWaveForClan(clan.Id)} | Level {ClanLevel(clan.Id)}/{ClanLevelCap} | Memory {AvailableClanMemoryPoints(clan.Id)} unspent",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        stats.AddThemeFontSizeOverride("font_size", 14);
        stats.AddThemeColorOverride("font_color", new Color(0.86f, 0.94f, 0.96f));
        focusedText.AddChild(stats);

        Label champion = new Label
        {
            Name = "ClanCarouselFocusedChampion",
            Text = $"{clan.Champion.Name}, {clan.Champion.Role} | {clan.Champion.AttackStyle} | {clan.Champion.AbilityOneName} / {clan.Champion.AbilityTwoName}",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        champion.AddThemeFontSizeOverride("font_size", 14);
        champion.AddThemeColorOverride("font_color", new Color(0.78f, 0.92f, 1f));
        focusedText.AddChild(champion);

        // The catalog entry supplies the fort's two signature abilities, repair and volley, each
        // shown as an icon followed by its name. It also supplies the garrison count.
        ClanContentDefinition signature = FortDefenseClanCatalog.Get(clan.Id);
        HBoxContainer signaturePreview = new HBoxContainer
        {
            Name = "ClanCarouselFortSignatures",
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        signaturePreview.AddThemeConstantOverride("separation", 12);
        foreach (CanonAbilityDefinition ability in new[] { signature.FortSignature.RepairAbility, signature.FortSignature.VolleyAbility })
        {
            signaturePreview.AddChild(new TextureRect { Texture = Sprite(ability.IconKey), CustomMinimumSize = new Vector2(28f, 28f), ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered });
            Label signatureName = new Label { Text = ability.Name };
            signatureName.AddThemeFontSizeOverride("font_size", 12);
            signatureName.AddThemeColorOverride("font_color", new Color(0.9f, 0.82f, 0.58f));
            signaturePreview.AddChild(signatureName);
        }
        focusedText.AddChild(signaturePreview);

        Label garrison = new Label
        {
            Name = "ClanCarouselGarrison",
            Text = $"Garrison: {signature.GarrisonUnits.Count} distinct companies from the Trials roster",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        garrison.AddThemeFontSizeOverride("font_size", 11);
        garrison.AddThemeColorOverride("font_color", new Color(0.76f, 0.86f, 0.78f));
        focusedText.AddChild(garrison);

        Label unlock = new Label
        {
            Name = "ClanCarouselFocusedUnlock",
            Text = unlockText,
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        unlock.AddThemeFontSizeOverride("font_size", 12);
        // Claimable is tested before unlocked, so a claimable clan gets the green tint. Unlocked
        // clans get the pale tint, and locked ones get the amber tint.
        unlock.AddThemeColorOverride("font_color", claimable ? new Color(0.78f, 1f, 0.72f) : unlocked ? new Color(0.82f, 0.9f, 0.84f) : new Color(0.92f, 0.74f, 0.56f));
        focusedText.AddChild(unlock);

        Label passive = new Label
        {
            Name = "ClanCarouselFocusedPassive",
            Text = "Passive: " + clan.PassiveText,
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        passive.AddThemeFontSizeOverride("font_size", 13);
        passive.AddThemeColorOverride("font_color", new Color(0.92f, 0.86f, 0.68f));
        focusedText.AddChild(passive);

        // The action button is disabled when the clan is neither unlocked nor claimable. Its text
        // comes from ClanCarouselActionText, which uses the same precedence.
        Button action = new Button
        {
            Name = "ClanButton_" + SafeName(clan.Id),
            Text = ClanCarouselActionText(clan),
            CustomMinimumSize = new Vector2(260.0f, 46f),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Disabled = !unlocked && !claimable,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        StyleButton(action);
        ApplyButtonVisual(action, unlocked || claimable ? clan.Champion.SpriteKey : "ui.progression.locked_clan", ClanTooltip(clan), true);
        action.AddThemeConstantOverride("icon_max_width", 34);
        // The handler checks IsClanUnlocked again when pressed instead of using the captured flag.
        // An unlocked clan starts a run; otherwise the handler attempts the claim.
        action.Pressed += () =>
        {
            if (IsClanUnlocked(clan.Id)) StartRun(clan, true);
            else TryClaimClanUnlock(clan.Id);
        };
        focusedText.AddChild(action);

        Button next = new Button
        {
            Name = "ClanCarouselNextButton",
            Text = ">",
            CustomMinimumSize = new Vector2(92f, 284f),
            AutowrapMode = TextServer.AutowrapMode.Off,
        };
        StyleButton(next);
        ApplyButtonVisual(next, "ui.clan_carousel.next", "Show the next clan.", true);
        next.AddThemeConstantOverride("icon_max_width", 54);
        next.AddThemeFontSizeOverride("font_size", 20);
        next.Pressed += () => MoveClanCarousel(1);
        row.AddChild(next);

        // Builds one dot per clan and fills the one at the current index. For example, 4 clans at
        // index 1 give "○ ● ○ ○".
        Label dots = new Label
        {
            Name = "ClanCarouselDotsLabel",
            Text = string.Join(" ", Clans.Select((_, index) => index == _selectedClanCarouselIndex ? "●" : "○")),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        dots.AddThemeFontSizeOverride("font_size", 18);
        dots.AddThemeColorOverride("font_color", new Color(0.78f, 0.92f, 1f));
        root.AddChild(dots);

        return root;
    }

    /// <summary>
    /// Mirrors the status precedence: unlocked, then claimable, then locked. There is no separate
    /// mastered label here.
    /// </summary>
    private string ClanCarouselActionText(ClanDefinition clan)
    {
        if (IsClanUnlocked(clan.Id)) return "Start Defense";
        if (CanClaimClanUnlock(clan.Id)) return "Claim Unlock";
        return "Locked";
    }

    /// <summary>
    /// Steps the carousel by delta with wrap-around, plays the carousel sound, and rebuilds the
    /// screen so the new clan is shown.
    /// </summary>
    private void MoveClanCarousel(int delta)
    {
        // In C#, % keeps the sign of the left operand, so a negative result is fixed up on the
        // next line. Example with 4 clans: 0 + (-1) gives -1 % 4 = -1, then -1 + 4 = 3. Likewise 3
        // + 1 gives 4 % 4 = 0.
        _selectedClanCarouselIndex = (_selectedClanCarouselIndex + delta) % Clans.Length;
        if (_selectedClanCarouselIndex < 0) _selectedClanCarouselIndex += Clans.Length;
        PlaySfx("ui.clan_carousel", 1f, 0.08);
        ShowClanSelect();
    }

    /// <summary>
    /// Looks up the clan by id. If the id is not found it returns false and leaves the index
    /// unchanged; otherwise it stores the index and returns true. It does not rebuild the screen.
    /// </summary>
    private bool SetClanCarouselSelection(string clanId)
    {
        int index = Array.FindIndex(Clans, clan => clan.Id == clanId);
        if (index < 0) return false;
        _selectedClanCarouselIndex = index;
        return true;
    }

    /// <summary>
    /// Makes the menu layer visible, stretches it to the full viewport, and removes every child.
    /// </summary>
    private void ClearMenuLayer()
    {
        _menuLayer.Visible = true;
        ForceFullViewportRect(_menuLayer);
        foreach (Node child in _menuLayer.GetChildren())
        {
            // Each child is detached before QueueFree, which only frees it at the end of the
            // frame. Detaching takes it out of the layer at once, so later additions this frame do
            // not sit beside it.
            _menuLayer.RemoveChild(child);
            child.QueueFree();
        }

        // The background overlay is removed along with everything else, so it is added back after
        // each clear.
        AddMenuBackgroundOverlay();
    }

    /// <summary>
    /// Loads and instantiates the packed scene as a Control and anchors it to fill its parent. It
    /// then adds it to the menu layer and returns it, so callers should clear the layer first.
    /// </summary>
    private Control InstantiateMenuScene(string path)
    {
        PackedScene scene = GD.Load<PackedScene>(path);
        Control instance = scene.Instantiate<Control>();
        instance.SetAnchorsPreset(LayoutPreset.FullRect);
        _menuLayer.AddChild(instance);
        return instance;
    }

    /// <summary>
    /// Uses the same detach-then-free pattern as ClearMenuLayer, for any node.
    /// </summary>
    private static void ClearChildren(Node root)
    {
        foreach (Node child in root.GetChildren())
        {
            root.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// The button fills a fixed-size shell control, and the shell sets the 350 by 52 minimum size.
    /// The shell is added to root, and the button is returned so callers can adjust it.
    /// </summary>
    private Button AddMenuButton(VBoxContainer root, string name, string text, Action action)
    {
        Control shell = new Control
        {
            Name = name + "Shell",
            CustomMinimumSize = new Vector2(350f, 52f),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        Button button = new Button
        {
            Name = name,
            Text = text,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        button.SetAnchorsPreset(LayoutPreset.FullRect);
        StyleMenuButton(button);
        button.Pressed += () =>
        {
            // The sound is chosen from the node name: any name containing "Back", in any letter
            // case, plays the back sound, and all others play the confirm sound. The sound plays
            // before the action runs.
            PlaySfx(name.Contains("Back", StringComparison.OrdinalIgnoreCase) ? "ui.menu.back" : "ui.menu.confirm", 1f, 0.03);
            action();
        };
        // The icon is added only when MenuButtonIconKey returns a non-empty key. Otherwise the
        // button shows text alone.
        string? iconKey = MenuButtonIconKey(name);
        if (!string.IsNullOrEmpty(iconKey))
        {
            button.Icon = ButtonIcon(iconKey);
            button.IconAlignment = HorizontalAlignment.Left;
            button.AddThemeConstantOverride("icon_max_width", 34);
        }

        shell.AddChild(button);
        root.AddChild(shell);
        return button;
    }

    /// <summary>
    /// The Panel ignores mouse input, so it acts only as a decorative, styled backdrop. The fill
    /// and chrome scale options are passed through to ApplyMenuPanelStyle.
    /// </summary>
    private Control CreateMenuAssetFrame(string name, Vector2 minimumSize, bool includeReadableFill = true, float chromeScale = 1f)
    {
        Panel frame = new Panel
        {
            Name = name,
            CustomMinimumSize = minimumSize,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        ApplyMenuPanelStyle(frame, includeReadableFill, chromeScale);
        return frame;
    }

    /// <summary>
    /// Pins the frame at the top-left of a shell whose minimum size is the design size, then lets
    /// ApplyFitMenuFrame scale it. The shell, not the frame, is returned.
    /// </summary>
    private Control AddFitMenuFrame(Container parent, Control frame, Vector2 designSize, float minimumScale = 0.72f)
    {
        Control shell = new Control
        {
            Name = frame.Name + "FitShell",
            CustomMinimumSize = designSize,
        };
        frame.SetAnchorsPreset(LayoutPreset.TopLeft);
        frame.Position = Vector2.Zero;
        frame.Size = designSize;
        frame.CustomMinimumSize = designSize;
        shell.AddChild(frame);
        parent.AddChild(shell);
        ApplyFitMenuFrame(shell, frame, designSize, minimumScale);
        return shell;
    }

    /// <summary>
    /// UiFitScale supplies the scale for the design size, bounded by minimumScale. The pivot is set
    /// to the frame's center, so scaling shrinks or grows it around its middle.
    /// </summary>
    private void ApplyCenteredFrameFit(Control frame, Vector2 designSize, float minimumScale = 0.72f)
    {
        float scale = UiFitScale(designSize, minimumScale, 32f);
        frame.CustomMinimumSize = designSize;
        frame.Size = designSize;
        frame.PivotOffset = designSize / 2f;
        frame.Scale = new Vector2(scale, scale);
    }

    /// <summary>
    /// Does nothing when the panel is null or the simulation is fast-forwarding. It also does
    /// nothing when the key matches the last one recorded, so rebuilding the same screen does not
    /// replay the effect.
    /// </summary>
    private void PlayPanelOpenPolish(Control panel, string transitionKey)
    {
        if (panel is null || _simulationFastForward) return;
        if (_lastPanelTransitionKey == transitionKey) return;
        _lastPanelTransitionKey = transitionKey;
        // The key is recorded and the sound plays even when this node is outside the tree. Only
        // the fade needs the tree.
        PlaySfx("ui.panel_transition", 1f, 0.08);
        if (!IsInsideTree()) return;
        // Starts the panel at 34% opacity and tweens its modulate to opaque white over 0.08
        // seconds.
        panel.Modulate = new Color(1f, 1f, 1f, 0.34f);
        CreateTween().TweenProperty(panel, "modulate", Colors.White, 0.08);
    }
}
