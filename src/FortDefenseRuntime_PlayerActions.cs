/*
 * Builds, styles and wires the menu and options UI for the fort defense runtime, and carries out
 * the player's settings and run-menu actions. Menu frames are sized by a fit scale taken from the
 * viewport and the saved UI scale preference. They are then styled with generated StyleBoxFlat
 * panels and dressed with sprite headers, dividers and backdrops. Option buttons and sliders hook
 * their signals to handlers that flip a runtime flag, play a sound and persist through
 * SaveBestWaves. The handlers then redraw the options menu or refresh the in-run buttons,
 * depending on the current phase. The run menu, its backdrop, the End Run confirmation flag and
 * the combat HUD visibility all read and write the same shared fields.
 */
using System;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// The shell reserves layout space at the scaled size, while the frame keeps its design size
    /// and is only drawn scaled, so its children still lay out in design coordinates. Example: a
    /// 1000x700 design at scale 0.8 gives the shell a minimum of 800x560, and the frame stays
    /// 1000x700 but draws at 0.8.
    /// </summary>
    private void ApplyFitMenuFrame(Control shell, Control frame, Vector2 designSize, float minimumScale = 0.72f)
    {
        var scale = UiFitScale(designSize, minimumScale);
        shell.CustomMinimumSize = designSize * scale;
        frame.Size = designSize;
        frame.Scale = new Vector2(scale, scale);
    }

    /// <summary>
    /// Fits designSize inside the viewport minus padding on every side, with minimumScale as the
    /// floor and the preference as the ceiling. Example: a 1280x720 viewport leaves 1216x656
    /// usable; a 1000x800 design gives min(1.216, 0.82) = 0.82, which a 1.0 preference leaves
    /// unchanged. On a tiny viewport the fit falls below the floor and 0.72 is returned, so the
    /// frame can overflow.
    /// </summary>
    private float UiFitScale(Vector2 designSize, float minimumScale = 0.72f, float viewportPadding = 32.0f)
    {
        // Outside the scene tree the control's own Size is used instead, and a zero size falls
        // back to ViewportSize.
        var viewport = IsInsideTree() ? GetViewportRect().Size : Size;
        if (viewport == Vector2.Zero)
        {
            viewport = ViewportSize;
        }

        // The floors of 1 keep the usable area positive when the viewport is smaller than the
        // padding, and they stop a zero design dimension from causing a division by zero.
        var usable = new Vector2(Math.Max(1, viewport.X - viewportPadding * 2.0f), Math.Max(1, viewport.Y - viewportPadding * 2.0f));
        var fit = Math.Min(usable.X / Math.Max(1, designSize.X), usable.Y / Math.Max(1, designSize.Y));
        var preference = Math.Clamp(_uiScalePreference, 0.85f, 1.15f);
        // Math.Clamp throws when min exceeds max, so the ceiling is raised to at least
        // minimumScale for callers passing a minimum above the preference.
        return Math.Clamp(fit, minimumScale, Math.Max(minimumScale, preference));
    }

    private static void ApplyMenuPanelStyle(Control frame, bool includeReadableFill = true, float chromeScale = 1.0f)
    {
        // Panels also get MouseFilter Ignore, so the decorative frame does not swallow clicks
        // meant for the controls behind or inside it.
        if (frame is Panel panel)
        {
            panel.MouseFilter = MouseFilterEnum.Ignore;
            panel.AddThemeStyleboxOverride("panel", MenuPanelStyle(includeReadableFill, chromeScale));
            return;
        }

        frame.AddThemeStyleboxOverride("panel", MenuPanelStyle(includeReadableFill, chromeScale));
    }

    /// <summary>
    /// Compact mode picks 10 instead of 18 margins, a 9 instead of 14 corner radius and a fainter
    /// border. The alpha is clamped to 0..1 before use.
    /// </summary>
    private static void ApplyMenuInsetPanelStyle(Control frame, float alpha, bool compact = false)
    {
        var margins = compact ? 10 : 18;
        frame.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.016f, 0.021f, 0.024f, Math.Clamp(alpha, 0.0f, 1.0f)),
            BorderColor = new Color(0.45f, 0.56f, 0.52f, compact ? 0.36f : 0.48f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = compact ? 9 : 14,
            CornerRadiusTopRight = compact ? 9 : 14,
            CornerRadiusBottomRight = compact ? 9 : 14,
            CornerRadiusBottomLeft = compact ? 9 : 14,
            ContentMarginLeft = margins,
            ContentMarginTop = margins,
            ContentMarginRight = margins,
            ContentMarginBottom = margins,
        });
    }

    /// <summary>
    /// Each measurement scales with scale but has a floor. At scale 1 the values are border 3,
    /// radius 18, margin 24, shadow 8 and offset 2. At scale 0.5 the border rounds 1.5 up to 2, the
    /// radius is 9, and the margin is held at its floor of 12. includeReadableFill only changes the
    /// fill alpha, 0.94 versus 0.84.
    /// </summary>
    private static StyleBoxFlat MenuPanelStyle(bool includeReadableFill, float scale)
    {
        var borderWidth = Math.Max(2, (int)MathF.Round(3.0f * scale));
        var cornerRadius = Math.Max(8, (int)MathF.Round(18.0f * scale));
        var contentMargin = Math.Max(12, (int)MathF.Round(24.0f * scale));
        return new StyleBoxFlat
        {
            BgColor = includeReadableFill
                ? new Color(0.006f, 0.009f, 0.013f, 0.94f)
                : new Color(0.006f, 0.009f, 0.013f, 0.84f),
            BorderColor = new Color(0.70f, 0.52f, 0.24f, 0.92f),
            BorderWidthLeft = borderWidth,
            BorderWidthTop = borderWidth,
            BorderWidthRight = borderWidth,
            BorderWidthBottom = borderWidth,
            CornerRadiusTopLeft = cornerRadius,
            CornerRadiusTopRight = cornerRadius,
            CornerRadiusBottomRight = cornerRadius,
            CornerRadiusBottomLeft = cornerRadius,
            ContentMarginLeft = contentMargin,
            ContentMarginTop = contentMargin,
            ContentMarginRight = contentMargin,
            ContentMarginBottom = contentMargin,
            ShadowColor = new Color(0.0f, 0.0f, 0.0f, 0.42f),
            ShadowSize = Math.Max(2, (int)MathF.Round(8.0f * scale)),
            ShadowOffset = new Vector2(0.0f, Math.Max(1.0f, 2.0f * scale)),
        };
    }

    private void SetTextureRect(TextureRect rect, string spriteKey, Color modulate)
    {
        rect.Texture = Sprite(spriteKey);
        rect.Modulate = modulate;
    }

    /// <summary>
    /// Anchors the control to the full rect with zero offsets. It also pins the minimum size to the
    /// viewport size read now, so the control still covers the screen when the parent gives it no
    /// size. That minimum is not updated here if the viewport later resizes.
    /// </summary>
    private void ForceFullViewportRect(Control control)
    {
        var viewport = IsInsideTree() ? GetViewportRect().Size : Size;
        if (viewport == Vector2.Zero)
        {
            viewport = ViewportSize;
        }

        control.SetAnchorsPreset(LayoutPreset.FullRect);
        control.OffsetLeft = 0;
        control.OffsetTop = 0;
        control.OffsetRight = 0;
        control.OffsetBottom = 0;
        control.CustomMinimumSize = viewport;
    }

    /// <summary>
    /// The Rect2 is read as four insets: Position holds left and top, Size holds right and bottom.
    /// Right and bottom are negated because those offsets are measured from the far anchors.
    /// Example: margins (20, 30, 40, 50) give offsets 20, 30, -40 and -50.
    /// </summary>
    private static VBoxContainer AddMenuFrameRoot(Control frame, string name, Rect2 margins)
    {
        var root = new VBoxContainer
        {
            Name = name,
        };
        root.AddThemeConstantOverride("separation", 2);
        root.SetAnchorsPreset(LayoutPreset.FullRect);
        root.OffsetLeft = margins.Position.X;
        root.OffsetTop = margins.Position.Y;
        root.OffsetRight = -margins.Size.X;
        root.OffsetBottom = -margins.Size.Y;
        frame.AddChild(root);
        return root;
    }

    /// <summary>
    /// Returns null when the icon sprite is missing. The divider is still attempted either way and
    /// skips itself when its own sprite is absent.
    /// </summary>
    private TextureRect? AddMenuArtHeader(VBoxContainer root, string iconKey)
    {
        TextureRect? icon = null;
        var iconTexture = Sprite(iconKey);
        if (iconTexture is not null)
        {
            icon = new TextureRect
            {
                Texture = iconTexture,
                CustomMinimumSize = new Vector2(58, 58),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            };
            root.AddChild(icon);
        }

        AddMenuDivider(root);
        return icon;
    }

    private void AddMenuDivider(VBoxContainer root)
    {
        var divider = Sprite("ui.menu.divider");
        if (divider is null)
        {
            return;
        }

        var dividerRect = new TextureRect
        {
            Texture = divider,
            CustomMinimumSize = new Vector2(360.0f, 12.0f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        };
        root.AddChild(dividerRect);
    }

    private void AddCompactMenuHeader(VBoxContainer root, string iconKey, string title)
    {
        // The node name comes from SafeName(title). Pass filters on the row, icon and label let
        // hover and click events continue up to the parents.
        var row = new HBoxContainer
        {
            Name = SafeName(title) + "Header",
            CustomMinimumSize = new Vector2(1, 28),
            MouseFilter = MouseFilterEnum.Pass,
        };
        row.AddThemeConstantOverride("separation", 6);

        var iconTexture = Sprite(iconKey);
        if (iconTexture is not null)
        {
            row.AddChild(new TextureRect
            {
                Texture = iconTexture,
                CustomMinimumSize = new Vector2(24, 24),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Pass,
            });
        }

        var label = new Label
        {
            Text = title,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Pass,
        };
        label.AddThemeFontSizeOverride("font_size", 13);
        label.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.62f, 1.0f));
        row.AddChild(label);
        root.AddChild(row);
    }

    private void AddMenuBackgroundOverlay()
    {
        AddFullViewportBackdrop(_menuLayer, "Menu", 1.0f);
    }

    /// <summary>
    /// The opaque ColorRect is added first, so the menu hides the game even without art. The art
    /// overlay is added after it, so it draws on top at artAlpha clamped to 0..1.
    /// </summary>
    private void AddFullViewportBackdrop(Control parent, string namePrefix, float artAlpha)
    {
        var opaque = new ColorRect
        {
            Name = namePrefix + "OpaqueBackdrop",
            Color = new Color(0.006f, 0.008f, 0.011f, 1.0f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        ForceFullViewportRect(opaque);
        parent.AddChild(opaque);

        var fullScreen = Sprite("ui.menu.opaque_backdrop");
        if (fullScreen is null)
        {
            return;
        }

        var overlay = new TextureRect
        {
            Name = namePrefix + "BackgroundOverlay",
            Texture = fullScreen,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = MouseFilterEnum.Ignore,
            Modulate = new Color(1.0f, 1.0f, 1.0f, Math.Clamp(artAlpha, 0.0f, 1.0f)),
        };
        ForceFullViewportRect(overlay);
        parent.AddChild(overlay);
    }

    /// <summary>
    /// Does nothing before the header icon exists, and keeps the previous texture when the new
    /// sprite key resolves to nothing.
    /// </summary>
    private void SetUpgradeHeaderIcon(string iconKey)
    {
        if (_upgradeHeaderIcon is null)
        {
            return;
        }

        var texture = Sprite(iconKey);
        if (texture is not null)
        {
            _upgradeHeaderIcon.Texture = texture;
        }
    }

    /// <summary>
    /// Keys off the scene node name, so renaming a button node silently drops its icon. Unmatched
    /// names yield an empty string, which ApplySceneButtonIcon treats as no icon.
    /// </summary>
    private static string MenuButtonIconKey(string name)
    {
        return name switch
        {
            "MainMenuResumeButton" or "CheckpointKeepButton" => "ui.checkpoint.resume",
            "MainMenuNewDefenseButton" or "CheckpointConfirmNewButton" => "ui.icon.clan",
            "MainMenuStartButton" => "ui.icon.clan",
            "MainMenuTalentTreeButton" or "ResultTalentTreeButton" => "ui.icon.talent",
            "MainMenuCodexButton" => "ui.icon.codex",
            "ResetControlsButton" or "MainMenuControlsButton" => "ui.icon.controls",
            "ClanSelectBackButton" or "TalentTreeBackButton" or "OptionsBackButton" or "CodexBackButton" => "ui.icon.progression",
            "RetryRunButton" => "ui.icon.build",
            "ClanSelectReturnButton" => "ui.icon.clan",
            _ => string.Empty,
        };
    }

    private void ApplySceneButtonIcon(Button button)
    {
        var iconKey = MenuButtonIconKey(button.Name);
        if (string.IsNullOrEmpty(iconKey))
        {
            return;
        }

        button.Icon = ButtonIcon(iconKey);
        button.IconAlignment = HorizontalAlignment.Left;
        button.AddThemeConstantOverride("icon_max_width", 34);
    }

    /// <summary>
    /// The icon and tooltip are looked up by node name. A name with no icon key gets neither, since
    /// ApplyButtonVisual is skipped for it. The click sound plays before the action runs.
    /// </summary>
    private Button AddOptionToggleButton(HBoxContainer root, string name, Action action)
    {
        var button = new Button
        {
            Name = name,
            CustomMinimumSize = new Vector2(250.0f, 42.0f),
            ToggleMode = true,
        };
        StyleButton(button);
        var iconKey = OptionButtonIconKey(name);
        if (!string.IsNullOrEmpty(iconKey))
        {
            ApplyButtonVisual(button, iconKey, OptionButtonTooltip(name), true);
            button.AddThemeConstantOverride("icon_max_width", 26);
        }

        button.Pressed += () =>
        {
            PlaySfx("ui.click", 1.0f, 0.03);
            action();
        };
        root.AddChild(button);
        return button;
    }

    /// <summary>
    /// Always uses the controls icon and the game speed tooltip, whatever the name passed in.
    /// </summary>
    private Button AddOptionCycleButton(HBoxContainer root, string name, Action action)
    {
        var button = new Button
        {
            Name = name,
            CustomMinimumSize = new Vector2(250.0f, 42.0f),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        StyleButton(button);
        ApplyButtonVisual(button, "ui.icon.controls", "Cycles gameplay speed through 1x, 2x, 4x, 6x, and 8x. Menus and pause screens do not run faster.", true);
        button.AddThemeConstantOverride("icon_max_width", 26);
        button.Pressed += () =>
        {
            PlaySfx("ui.click", 1.0f, 0.03);
            action();
        };
        root.AddChild(button);
        return button;
    }

    private static string OptionButtonIconKey(string name)
    {
        return name switch
        {
            "ColorblindStatusButton" => "ui.option.colorblind_status",
            "SkipRewardAnimationsButton" => "ui.option.skip_animation",
            "DamageNumbersToggleButton" or "CombatClarityToggleButton" => "ui.icon.damage",
            _ => string.Empty,
        };
    }

    private static string OptionButtonTooltip(string name)
    {
        return name switch
        {
            "ColorblindStatusButton" => "Adds shape/letter markers to status icons so status effects are readable without relying on color.",
            "SkipRewardAnimationsButton" => "When enabled, reward ceremonies open fully revealed instead of playing the count-up animation.",
            "DamageNumbersToggleButton" => "Show or hide floating damage numbers during combat.",
            "CombatClarityToggleButton" => "Reduce low-priority VFX and repeated non-critical damage numbers for cleaner combat readability.",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The icon set by ApplyButtonVisual is cleared right after, and the icon width is zeroed, so
    /// the narrow speed button gives all its width to the text.
    /// </summary>
    private void ConfigureSpeedButton(Button button, float width)
    {
        button.CustomMinimumSize = new Vector2(width, 36.0f);
        button.AddThemeFontSizeOverride("font_size", 12);
        button.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        ApplyButtonVisual(button, "ui.icon.controls", "Cycle gameplay speed through 1x, 2x, 4x, 6x, and 8x. The battle simulates in capped substeps for stability.", true);
        button.Icon = null;
        button.AddThemeConstantOverride("icon_max_width", 0);
    }

    private void UpdateSpeedButton(Button? button)
    {
        if (button is null)
        {
            return;
        }

        button.ButtonPressed = _gameSpeedMultiplier > 1;
        // The button shows as pressed whenever speed is above 1x. Only the HUD's _speedButton
        // shows the bare speed text; any other button gets a "Speed " prefix.
        button.Text = ReferenceEquals(button, _speedButton) ? GameSpeedText() : "Speed " + GameSpeedText();
    }

    /// <summary>
    /// The slider works in whole percent from 85 to 115 in steps of 5, the same range UiFitScale
    /// clamps the preference to. Existing frames are not rescaled here; the next UiFitScale call
    /// reads the new value.
    /// </summary>
    private void AddUiScaleSlider(VBoxContainer root)
    {
        var row = new HBoxContainer
        {
            Name = "UiScaleRow",
            CustomMinimumSize = new Vector2(780.0f, 36.0f),
        };
        root.AddChild(row);
        var icon = Sprite("ui.option.ui_scale");
        if (icon is not null)
        {
            row.AddChild(new TextureRect
            {
                Texture = icon,
                CustomMinimumSize = new Vector2(30.0f, 30.0f),
                ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            });
        }

        var label = new Label
        {
            Name = "UiScaleLabel",
            Text = $"UI Scale {_uiScalePreference:P0}",
            CustomMinimumSize = new Vector2(150.0f, 28.0f),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        label.AddThemeColorOverride("font_color", new Color(0.86f, 0.92f, 0.92f, 1.0f));
        row.AddChild(label);

        var slider = new HSlider
        {
            Name = "UiScaleSlider",
            MinValue = 85.0,
            MaxValue = 115.0,
            Step = 5.0,
            Value = Math.Round(_uiScalePreference * 100.0f),
            CustomMinimumSize = new Vector2(520.0f, 28.0f),
        };
        slider.ValueChanged += raw =>
        {
            // The value is converted back to a fraction and clamped, the label is refreshed, and
            // the preference is persisted through SaveBestWaves on every step change.
            _uiScalePreference = Math.Clamp((float)raw / 100.0f, 0.85f, 1.15f);
            label.Text = $"UI Scale {_uiScalePreference:P0}";
            PlaySfx("ui.option_apply", 1.0f, 0.1);
            SaveBestWaves();
        };
        row.AddChild(slider);
    }

    /// <summary>
    /// The setter receives a fraction in 0..1. This handler only updates the label, with no sound
    /// and no saving, so any persistence is left to the setter.
    /// </summary>
    private void AddVolumeSlider(VBoxContainer root, string name, string label, float value, Action<float> setter)
    {
        var row = new HBoxContainer
        {
            Name = name + "Row",
            CustomMinimumSize = new Vector2(780.0f, 32.0f),
        };
        root.AddChild(row);
        var text = new Label
        {
            Name = name + "Label",
            Text = $"{label} {value:P0}",
            CustomMinimumSize = new Vector2(150.0f, 28.0f),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        text.AddThemeColorOverride("font_color", new Color(0.86f, 0.92f, 0.92f, 1.0f));
        row.AddChild(text);
        var slider = new HSlider
        {
            Name = name,
            MinValue = 0.0,
            MaxValue = 100.0,
            Step = 5.0,
            Value = Math.Round(value * 100.0f),
            CustomMinimumSize = new Vector2(520.0f, 28.0f),
        };
        slider.ValueChanged += raw =>
        {
            var volume = Math.Clamp((float)raw / 100.0f, 0.0f, 1.0f);
            text.Text = $"{label} {volume:P0}";
            setter(volume);
        };
        row.AddChild(slider);
    }

    private Button AddAutomationToggleButton(Container root, string name, Action action)
    {
        var automationToggle = new Button
        {
            Name = name,
            CustomMinimumSize = new Vector2(166.0f, 36.0f),
            ToggleMode = true,
        };
        StyleButton(automationToggle);
        automationToggle.Pressed += () =>
        {
            PlaySfx("ui.click", 1.0f, 0.03);
            action();
        };
        root.AddChild(automationToggle);
        return automationToggle;
    }

    private static void ConfigureDamageMeterButton(Button button, float width)
    {
        button.CustomMinimumSize = new Vector2(width, 36.0f);
        button.AddThemeFontSizeOverride("font_size", 12);
        button.AddThemeConstantOverride("icon_max_width", 0);
        button.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
    }

    private void BeginControlRebind(ControlAction action)
    {
        // _pendingRebind marks which action the next key will go to. ApplyControlBinding and
        // ResetControlBindings clear it.
        _pendingRebind = action;
        ShowOptionsMenu($"Press a new keyboard key for {ControlDefinitionFor(action).Label}. Esc cancels.");
    }

    private void ApplyControlBinding(ControlAction action, Key key)
    {
        // Key.None is rejected before _pendingRebind is cleared, so the prompt stays armed for
        // another key press.
        if (key == Key.None)
        {
            ShowOptionsMenu("That key cannot be used. Choose a control and press another key.");
            return;
        }

        // The action must already have a binding, because its old key is read here to hand to any
        // displaced action.
        var oldKey = _controlBindings[action];
        ControlAction? swappedAction = null;
        // Rebinding to a key already owned by another action intentionally performs
        // a swap, so every intent keeps a distinct key while preserving the displaced binding.
        foreach (var (candidateAction, candidateKey) in _controlBindings)
        {
            if (candidateAction != action && candidateKey == key)
            {
                swappedAction = candidateAction;
                // Only the first action found holding the key is swapped. Example: with A on Q and
                // B on E, binding A to E moves B to Q. Rebinding an action to its own key finds no
                // other owner, so nothing swaps.
                break;
            }
        }

        if (swappedAction is { } otherAction)
        {
            _controlBindings[otherAction] = oldKey;
        }

        _controlBindings[action] = key;
        _pendingRebind = null;
        var message = $"{ControlDefinitionFor(action).Label} set to {KeyDisplay(key)}.";
        if (swappedAction is { } swapped)
        {
            message += $" {ControlDefinitionFor(swapped).Label} moved to {KeyDisplay(oldKey)}.";
        }

        ShowOptionsMenu(message);
    }

    /// <summary>
    /// Clearing before refilling means any action missing from the defaults ends up with no binding
    /// at all.
    /// </summary>
    private void ResetControlBindings()
    {
        _pendingRebind = null;
        _controlBindings.Clear();
        foreach (var (action, key) in DefaultControlBindings())
        {
            _controlBindings[action] = key;
        }

        ShowOptionsMenu("Keyboard controls reset to defaults.");
    }

    private void ToggleDamageNumbers()
    {
        _showDamageNumbers = !_showDamageNumbers;
        // Switching numbers off also clears the ones already on screen, so they vanish at once
        // instead of fading out.
        if (!_showDamageNumbers)
        {
            _damageNumbers.Clear();
        }

        PlaySfx("ui.option_apply", 1.0f, 0.08);
        SaveBestWaves();
        ShowOptionsMenu($"Damage Numbers {OnOff(_showDamageNumbers)}.");
    }

    private void ToggleCombatClarityMode()
    {
        _combatClarityMode = !_combatClarityMode;
        if (_combatClarityMode)
        {
            // Clarity mode keeps critical hits and direct-hit numbers and drops the rest of what
            // is already on screen, so switching it on takes effect at once.
            _damageNumbers.RemoveAll(number => !number.IsCritical && number.Kind != DamageNumberKind.Direct);
            // Keeps only the last 300 effects by removing from the front of the list. Example: 450
            // entries drop the first 150.
            if (_vfx.Count > 300)
            {
                _vfx.RemoveRange(0, _vfx.Count - 300);
            }
        }

        PlaySfx("ui.option_apply", 1.0f, 0.08);
        SaveBestWaves();
        // The same toggle is reachable from the options screen and during a run. Outside Options
        // only the in-run buttons are refreshed, so the options menu is not reopened over the
        // battle.
        if (_phase == GamePhase.Options)
        {
            ShowOptionsMenu($"Combat Clarity {OnOff(_combatClarityMode)}.");
        }
        else
        {
            UpdateAutomationButtons();
        }
    }

    private void ToggleColorblindStatusMode()
    {
        _colorblindStatusMode = !_colorblindStatusMode;
        PlaySfx("ui.option_apply", 1.0f, 0.08);
        SaveBestWaves();
        ShowOptionsMenu($"Status Shape Markers {OnOff(_colorblindStatusMode)}.");
    }

    private void ToggleSkipRewardAnimationsDefault()
    {
        _skipRewardAnimationsByDefault = !_skipRewardAnimationsByDefault;
        PlaySfx("ui.option_apply", 1.0f, 0.08);
        SaveBestWaves();
        ShowOptionsMenu($"Skip Reward Animations {OnOff(_skipRewardAnimationsByDefault)}.");
    }

    private void CycleGameSpeed()
    {
        // NextGameSpeedMultiplier decides the order of speeds and the wrap-around.
        _gameSpeedMultiplier = NextGameSpeedMultiplier(_gameSpeedMultiplier);
        PlaySfx("ui.option_apply", 1.0f, 0.08);
        SaveBestWaves();
        if (_phase == GamePhase.Options)
        {
            ShowOptionsMenu($"Game Speed set to {GameSpeedText()}.");
        }
        else
        {
            UpdateAutomationButtons();
        }
    }

    /// <summary>
    /// The run-menu variant of ToggleDamageNumbers plays no sound and does not open the options
    /// menu; it only persists the setting and refreshes the in-run buttons.
    /// </summary>
    private void ToggleDamageNumbersInRunMenu()
    {
        _showDamageNumbers = !_showDamageNumbers;
        if (!_showDamageNumbers)
        {
            _damageNumbers.Clear();
        }

        SaveBestWaves();
        UpdateAutomationButtons();
    }

    private bool IsRunMenuOpen()
    {
        return _pauseMenuLayer is {} && _pauseMenuLayer.Visible;
    }

    /// <summary>
    /// HUD visibility is recomputed only while playing, so closing the menu restores the combat HUD
    /// that ApplyResponsiveCombatHud hid.
    /// </summary>
    private void HideRunMenu()
    {
        if (_pauseMenuLayer is not null)
        {
            _pauseMenuLayer.Visible = false;
        }

        if (_pauseBackdrop is not null)
        {
            _pauseBackdrop.Visible = false;
        }

        // A closed run menu disarms End Run, so a reopened menu asks for both presses again.
        _endRunConfirmPending = false;
        if (_phase == GamePhase.Playing)
        {
            ApplyResponsiveCombatHud();
        }
    }

    private void ToggleRunMenu()
    {
        // Only works during play and once the run menu layer exists. The backdrop mirrors the
        // layer, and closing disarms the End Run confirmation.
        if (_phase != GamePhase.Playing || _pauseMenuLayer is null)
        {
            return;
        }

        _pauseMenuLayer.Visible = !_pauseMenuLayer.Visible;
        if (_pauseBackdrop is not null)
        {
            _pauseBackdrop.Visible = _pauseMenuLayer.Visible;
        }

        if (!_pauseMenuLayer.Visible)
        {
            _endRunConfirmPending = false;
        }

        // Hover info is hidden on both opening and closing, so a tooltip is not left over the menu
        // or the battle.
        HideHoverInfo();
        PlaySfx(_pauseMenuLayer.Visible ? "ui.menu.panel_open" : "ui.menu.back", 1.0f, 0.08);
        UpdateAutomationButtons();
    }

    private void ApplyResponsiveCombatHud()
    {
        // Unlike UiFitScale, the fallback outside the scene tree is ViewportSize directly.
        var viewport = IsInsideTree() ? GetViewportRect().Size : ViewportSize;
        // A screen counts as compact when either dimension is small. Example: 1280x600 is compact
        // because its height is at most 620.
        var compact = viewport.X <= 1100.0f || viewport.Y <= 620.0f;
        // The meter and tracker are minimized once each time the screen enters compact size. The
        // player can expand them again without them being re-minimized, and leaving compact
        // re-arms the defaults.
        if (compact && !_compactHudDefaultsApplied)
        {
            _damageMeterMinimized = true;
            _bossVowTrackerMinimized = true;
            _compactHudDefaultsApplied = true;
        }
        else if (!compact)
        {
            _compactHudDefaultsApplied = false;
        }

        var runMenuOpen = IsRunMenuOpen();
        // The whole combat HUD is hidden while the run menu is open, and also in any phase other
        // than Playing.
        var combatVisible = _phase == GamePhase.Playing && !runMenuOpen;
        if (_hudLayer is not null)
        {
            _hudLayer.Visible = combatVisible;
            _hudLayer.OffsetRight = compact ? 430.0f : 520.0f;
        }

        if (_hudLabel is not null)
        {
            _hudLabel.AddThemeFontSizeOverride("font_size", compact ? 16 : 18);
        }

        if (_loreLabel is not null)
        {
            _loreLabel.Visible = combatVisible && !compact;
        }

        if (_championLabel is not null)
        {
            _championLabel.Visible = combatVisible && !compact;
        }

        if (_abilityRow is not null)
        {
            _abilityRow.Visible = combatVisible;
        }

        if (_automationToggleRow is not null)
        {
            _automationToggleRow.Visible = combatVisible;
            _automationToggleRow.OffsetLeft = compact ? -250.0f : -570.0f;
        }

        if (_damageCounterLabel is not null)
        {
            _damageCounterLabel.Visible = combatVisible && !compact;
        }

        if (_killCounterLabel is not null)
        {
            _killCounterLabel.Visible = combatVisible && !compact;
        }

        if (_speedButton is not null)
        {
            _speedButton.CustomMinimumSize = new Vector2(compact ? 76.0f : 92.0f, 36.0f);
        }

        if (_runMenuButton is not null)
        {
            _runMenuButton.CustomMinimumSize = new Vector2(compact ? 142.0f : 166.0f, 36.0f);
        }

        if (_pauseBackdrop is not null)
        {
            // The pause backdrop follows the run menu's visibility rather than the phase.
            _pauseBackdrop.Visible = runMenuOpen;
        }
    }

    private void ToggleDamageMeterView()
    {
        // Flips what the damage meter lists, plays the tab sound and redraws the meter at once.
        _damageMeterShowsSources = !_damageMeterShowsSources;
        PlaySfx("ui.menu.tab", 1.0f, 0.04);
        UpdateDamageMeter();
    }
}
