/*
 * Resolves garrison troop traits against enemies and runs the Ogham inscription grid that
 * surrounds the fort. ApplyGarrisonTraitToEnemy turns one trait into healing, repair, status
 * effects, displacement or a chained hit, and each effect scales linearly with strength. The Ogham
 * grid is a ring of sockets: stones move from _oghamStoneInventory into _oghamInscriptions through
 * InscribeOghamSocket, and UpdateOghamInscriptionGrid ticks two timers that fire per-stone pulses,
 * word pulses between neighbouring sockets, and a fort repair pulse.
 * ResetOghamInscriptionGridForRun sets that shared state for a new run, and the UI can only be
 * opened during a plain upgrade phase.
 */
using Godot;
using System;
using System.Linq;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Applies one trait's effect for a troop's hit. The troop may be null, and the target may
    /// already be dead. When a case's guard fails, no other case matches, so default runs and
    /// nothing happens. Example for Bleed with sourceDamage 100 and strength 2: 100 * (0.16 + 0.14)
    /// = 30 bleed damage over 3.2 + 1.2 = 4.4 seconds.
    /// </summary>
    private void ApplyGarrisonTraitToEnemy(
        TroopState troop,
        GarrisonTrait trait,
        EnemyState target,
        float sourceDamage,
        float strength,
        FortDamageSourceDefinition source)
    {
        // Cases that touch the target are guarded by this flag. Chain, Volley, Heal, Repair and
        // Ward have no such guard and still run after the target has died.
        var hasTarget = target.Hp > 0f;
        // Declared outside the switch because C# case sections share one scope; only Evade assigns
        // it.
        Vector2 push;
        switch (trait)
        {
            case GarrisonTrait.Bleed when hasTarget:
                ApplyBleed(target, sourceDamage * (0.16f + strength * 0.07f), 3.2 + strength * 0.6, FortDefenseDamageSources.Bleed);
                AddVfx("trials_vfx_damage_bleed", target.Position, 78f, 0.28);
                break;
            case GarrisonTrait.Bulwark when troop is not null:
                // Heals a fraction of max HP, capped at MaxHp. With MaxHp 200 and strength 1 this
                // gives 200 * 0.026 = 5.2 HP.
                troop.Hp = Math.Min(troop.MaxHp, troop.Hp + troop.MaxHp * (0.018f + strength * 0.008f));
                break;
            case GarrisonTrait.Burn when hasTarget:
                // Burn damage has a floor of 2, so a weak source hit still burns.
                ApplyBurn(target, Math.Max(2f, sourceDamage * (0.035f + strength * 0.012f)), 2.8 + strength * 0.5, FortDefenseDamageSources.Burn);
                AddVfx("trials_vfx_damage_fire", target.Position, 82f, 0.3);
                break;
            // Chain and Volley share one effect. The primary target is used only as the centre of
            // the search, so a dead primary can still pass damage on.
            case GarrisonTrait.Chain:
            case GarrisonTrait.Volley:
                ApplyGarrisonChainHit(target, sourceDamage * (0.16f + strength * 0.05f), source);
                break;
            case GarrisonTrait.Chill when hasTarget:
                ApplyChill(target, 0.7 + strength * 0.38);
                AddVfx("trials_vfx_damage_frost", target.Position, 84f, 0.28);
                break;
            case GarrisonTrait.Execute when hasTarget:
                // Execute only plays the effect that matches the source's damage profile here.
                AddVfx(DamageProfileVfxKey(source), target.Position, 88f, 0.3);
                break;
            case GarrisonTrait.Expose when hasTarget:
                // Math.Max keeps a longer existing exposure from being shortened by a weaker hit.
                target.ExposedSeconds = Math.Max(target.ExposedSeconds, 1.2 + strength * 0.65);
                AddVfx("trials_vfx_reveal", target.Position, 92f, 0.32);
                break;
            case GarrisonTrait.Fracture when hasTarget:
                ApplyFracture(target, 0.55 + strength * 0.32);
                AddVfx("trials_vfx_damage_siege", target.Position, 86f, 0.3);
                break;
            // Guard is gated by the troop's trait cooldown. The cooldown shrinks with strength but
            // has a floor of 1.2: strength 4 gives 2.4 - 1.4 = 1.0, which is clamped up to 1.2.
            case GarrisonTrait.Guard when troop is not null && troop.TraitCooldown <= 0d:
                troop.Hp = Math.Min(troop.MaxHp, troop.Hp + troop.MaxHp * (0.022f + strength * 0.009f));
                troop.TraitCooldown = Math.Max(1.2, 2.4 - strength * 0.35);
                AddVfx("trials_vfx_ward", troop.Position, 82f, 0.24);
                break;
            case GarrisonTrait.Heal:
                // Without a troop, the heal and its effect are centred on the fort.
                HealGarrisonNear(troop?.Position ?? FortPosition, 4f + strength * 4f);
                RepairFort(1.5f + strength);
                AddVfx("trials_vfx_heal", troop?.Position ?? FortPosition, 96f, 0.3);
                break;
            case GarrisonTrait.Knockback when hasTarget:
                KnockEnemiesBack(target.Position, 138f + strength * 18f, 16f + strength * 8f);
                AddVfx("trials_vfx_displace", target.Position, 90f, 0.28);
                break;
            case GarrisonTrait.Mist when hasTarget:
                ApplyMist(target, 0.8 + strength * 0.42);
                ApplyChill(target, 0.35 + strength * 0.18);
                AddVfx("trials_vfx_sidhe_travel", target.Position, 92f, 0.28);
                break;
            case GarrisonTrait.Evade when troop is not null && troop.TraitCooldown <= 0d:
                // Evade moves the troop directly away from the target by 52 + 16 * strength units.
                push = troop.Position - target.Position;
                // When troop and target overlap, the direction would be near zero and could not be
                // normalized usefully, so a fixed upward direction is used instead.
                if (push.LengthSquared() <= 0.01f)
                {
                    push = Vector2.Up;
                }
                troop.Position = ClampToCurrentArena(troop.Position + push.Normalized() * (52f + strength * 16f), 135f, 140f, 125f);
                // The Evade cooldown floor is 1.0 second; strength 4 would otherwise give 2.2 -
                // 1.4 = 0.8.
                troop.TraitCooldown = Math.Max(1.0, 2.2 - strength * 0.35);
                AddVfx("trials_vfx_withdrawal", troop.Position, 88f, 0.24);
                break;
            case GarrisonTrait.Repair:
                RepairFort(2.5f + strength * 1.8f);
                AddVfx("trials_vfx_heal", FortPosition, 96f, 0.28);
                break;
            case GarrisonTrait.Root when hasTarget:
                ApplySlowIndicator(target, 1.0 + strength * 0.55);
                AddVfx("trials_vfx_hazard_contact", target.Position, 90f, 0.28);
                break;
            case GarrisonTrait.Shatter when hasTarget:
                // Shatter works as a two-step combo. A target that is not chilled gets chilled
                // first, and a later Shatter hit on it deals bonus damage and freezes it.
                if (HasChillStatus(target))
                {
                    DealDamage(target, sourceDamage * (0.12f + strength * 0.05f), source, false, false, true, true);
                    ApplyFreeze(target, 0.16 + strength * 0.08);
                }
                else
                {
                    ApplyChill(target, 0.8 + strength * 0.35);
                }
                AddVfx("trials_vfx_damage_frost", target.Position, 96f, 0.32);
                break;
            case GarrisonTrait.Slow when hasTarget:
                ApplySlowIndicator(target, 0.75 + strength * 0.42);
                break;
            case GarrisonTrait.Snare when hasTarget:
                ApplySlowIndicator(target, 1.0 + strength * 0.48);
                ApplyBleed(target, sourceDamage * (0.08f + strength * 0.035f), 2.6 + strength * 0.4, FortDefenseDamageSources.Bleed);
                AddVfx("trials_vfx_hazard_contact", target.Position, 92f, 0.3);
                break;
            case GarrisonTrait.Ward:
                // Ward heals the troop only when there is one, but it repairs the fort either way.
                if (troop is not null)
                {
                    troop.Hp = Math.Min(troop.MaxHp, troop.Hp + troop.MaxHp * (0.02f + strength * 0.01f));
                }
                RepairFort(1f + strength * 0.8f);
                AddVfx("trials_vfx_ward", troop?.Position ?? FortPosition, 92f, 0.28);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Finds the nearest living enemy other than the primary target within 320 units of it and
    /// damages that enemy once. The primary target itself is not damaged here, and nothing happens
    /// when no enemy qualifies.
    /// </summary>
    private void ApplyGarrisonChainHit(EnemyState primaryTarget, float damage, FortDamageSourceDefinition source)
    {
        EnemyState? secondary = null;
        // Starting at MaxValue lets the first enemy in range become the candidate.
        var best = float.MaxValue;
        foreach (var enemy in _enemies)
        {
            if (ReferenceEquals(enemy, primaryTarget) || enemy.Hp <= 0f)
            {
                continue;
            }
            var distance = enemy.Position.DistanceSquaredTo(primaryTarget.Position);
            // Squared distances are compared with 320 * 320 = 102400, which avoids a square root
            // per enemy; the strict < keeps the earlier enemy on ties.
            if (distance < best && distance <= 320f * 320f)
            {
                secondary = enemy;
                best = distance;
            }
        }
        if (secondary is null)
        {
            return;
        }
        DealDamage(secondary, damage, source, false, true, true, true);
        AddVfx("trials_vfx_score_pulse", secondary.Position, 72f, 0.24);
    }

    /// <summary>
    /// Heals at most 8 living troops within 260 units, taking them in list order rather than by
    /// distance. Each heal is capped at the troop's MaxHp.
    /// </summary>
    private void HealGarrisonNear(Vector2 origin, float amount)
    {
        var healed = 0;
        for (var i = 0; i < _troops.Count && healed < 8; i += 1)
        {
            var troop = _troops[i];
            if (troop.Hp <= 0f || troop.Position.DistanceSquaredTo(origin) > 260f * 260f)
            {
                continue;
            }
            troop.Hp = Math.Min(troop.MaxHp, troop.Hp + amount);
            healed += 1;
        }
    }

    /// <summary>
    /// Physical damage picks its effect key by category; other damage types pick by type. Any
    /// unmatched value falls back to the score pulse key.
    /// </summary>
    private static string DamageProfileVfxKey(FortDamageSourceDefinition source)
    {
        if (source.DamageType == FortDamageType.Physical)
        {
            return source.Category switch
            {
                FortDamageCategory.Melee => "trials_vfx_damage_melee",
                FortDamageCategory.Projectile => "trials_vfx_damage_projectile",
                FortDamageCategory.Siege => "trials_vfx_damage_siege",
                _ => "trials_vfx_score_pulse",
            };
        }

        return source.DamageType switch
        {
            FortDamageType.Fire => "trials_vfx_damage_fire",
            FortDamageType.Frost => "trials_vfx_damage_frost",
            FortDamageType.Spirit => "trials_vfx_damage_spirit",
            FortDamageType.Bleed => "trials_vfx_damage_bleed",
            _ => "trials_vfx_score_pulse",
        };
    }

    /// <summary>
    /// Builds the grid's controls hidden inside one layer and fills _oghamKindButtons and
    /// _oghamSocketButtons. Socket buttons get no position here; LayoutOghamSocketButtons places
    /// them when the grid opens.
    /// </summary>
    private void BuildOghamInscriptionUi()
    {
        // The layer uses Pass and a high ZIndex so it draws above the rest. Its full-screen
        // backdrop below uses Stop so that clicks do not reach the controls underneath.
        _oghamGridLayer = new Control
        {
            Name = "OghamInscriptionLayer",
            Visible = false,
            MouseFilter = MouseFilterEnum.Pass,
            ZIndex = 80,
        };
        ForceFullViewportRect(_oghamGridLayer);
        AddChild(_oghamGridLayer);

        var backdrop = new ColorRect
        {
            Name = "OghamInscriptionBackdrop",
            Color = new Color(0.005f, 0.009f, 0.011f, 0.58f),
            MouseFilter = MouseFilterEnum.Stop,
        };
        ForceFullViewportRect(backdrop);
        _oghamGridLayer.AddChild(backdrop);

        // The header is anchored across the top. Its right offset of -300 leaves room for the
        // tools panel, which spans -276 to -18 from the right edge.
        var header = CreateMenuAssetFrame("OghamInscriptionHeader", Vector2.Zero, true, 0.42f);
        header.SetAnchorsPreset(LayoutPreset.TopWide);
        header.OffsetLeft = 72f;
        header.OffsetRight = -300f;
        header.OffsetTop = 14f;
        header.OffsetBottom = 96f;
        header.MouseFilter = MouseFilterEnum.Ignore;
        _oghamGridLayer.AddChild(header);

        var headerRoot = AddMenuFrameRoot(header, "OghamInscriptionHeaderRoot", new Rect2(22f, 16f, 22f, 16f));
        headerRoot.MouseFilter = MouseFilterEnum.Ignore;
        var title = new Label
        {
            Name = "OghamInscriptionTitle",
            Text = "Ogham Inscription Grid",
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        title.AddThemeFontSizeOverride("font_size", 22);
        title.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.62f));
        headerRoot.AddChild(title);
        _oghamGridStatusLabel = new Label
        {
            Name = "OghamInscriptionStatus",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _oghamGridStatusLabel.AddThemeFontSizeOverride("font_size", 13);
        _oghamGridStatusLabel.AddThemeColorOverride("font_color", new Color(0.82f, 0.92f, 0.92f));
        headerRoot.AddChild(_oghamGridStatusLabel);
        _oghamGridWordsLabel = new Label
        {
            Name = "OghamInscriptionWords",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _oghamGridWordsLabel.AddThemeFontSizeOverride("font_size", 12);
        _oghamGridWordsLabel.AddThemeColorOverride("font_color", new Color(0.9f, 0.82f, 0.58f));
        headerRoot.AddChild(_oghamGridWordsLabel);

        var tools = CreateMenuAssetFrame("OghamInscriptionTools", Vector2.Zero, true, 0.42f);
        tools.SetAnchorsPreset(LayoutPreset.CenterRight);
        tools.OffsetLeft = -276f;
        tools.OffsetRight = -18f;
        tools.OffsetTop = -220f;
        tools.OffsetBottom = 220f;
        _oghamGridLayer.AddChild(tools);

        var toolRoot = AddMenuFrameRoot(tools, "OghamInscriptionToolsRoot", new Rect2(22f, 20f, 22f, 20f));
        var toolsTitle = new Label { Text = "Choose a Stone", HorizontalAlignment = HorizontalAlignment.Center };
        toolsTitle.AddThemeFontSizeOverride("font_size", 18);
        toolsTitle.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.62f));
        toolRoot.AddChild(toolsTitle);
        foreach (OghamInscriptionKind kind in Enum.GetValues<OghamInscriptionKind>())
        {
            // The loop value is copied into a local so that each Pressed lambda selects its own
            // kind.
            var selectedKind = kind;
            var button = new Button
            {
                Name = $"OghamKind{kind}Button",
                Text = OghamKindName(kind),
                CustomMinimumSize = new Vector2(214f, 58f),
                ToggleMode = true,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
            };
            StyleButton(button);
            ApplyButtonVisual(button, OghamKindIconKey(kind), OghamKindDescription(kind), connectHover: true);
            button.AddThemeConstantOverride("icon_max_width", 34);
            button.Pressed += () => SelectOghamKind(selectedKind);
            // Keyed by kind, so SelectOghamKind and UpdateOghamInscriptionUi can reach every
            // kind's button.
            _oghamKindButtons[kind] = button;
            toolRoot.AddChild(button);
        }
        var returnButton = new Button
        {
            Name = "OghamInscriptionReturnButton",
            Text = "Return to Upgrade Choices",
            CustomMinimumSize = new Vector2(214f, 52f),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        StyleButton(returnButton);
        ApplyButtonVisual(returnButton, "ui.confirm", "Return to the current between-wave choices.", connectHover: true);
        returnButton.Pressed += CloseOghamInscriptionGrid;
        toolRoot.AddChild(returnButton);

        for (var index = 0; index < OghamSocketCount; index += 1)
        {
            // A for loop variable is shared across iterations. Without this copy, every socket
            // lambda would see the final index, OghamSocketCount.
            var socketIndex = index;
            var socket = new Button
            {
                Name = $"OghamSocket{index}Button",
                CustomMinimumSize = new Vector2(112f, 66f),
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
            };
            StyleButton(socket);
            socket.Pressed += () => InscribeOghamSocket(socketIndex);
            _oghamSocketButtons.Add(socket);
            _oghamGridLayer.AddChild(socket);
        }
    }

    /// <summary>
    /// Clears placed stones, sets every kind's inventory to zero, and selects Ward. The first pulse
    /// timers (0.45 and 1.5 seconds) are shorter than the later intervals (1.2 and 3.5), so the
    /// first effects come soon after stones are placed.
    /// </summary>
    private void ResetOghamInscriptionGridForRun()
    {
        // Array.Clear sets each nullable slot to null, which the rest of the code treats as an
        // empty socket.
        Array.Clear(_oghamInscriptions);
        foreach (var kind in Enum.GetValues<OghamInscriptionKind>())
        {
            _oghamStoneInventory[kind] = 0;
        }
        _selectedOghamKind = OghamInscriptionKind.Ward;
        _oghamInscriptionPulseTimer = 0.45;
        _oghamInscriptionRepairTimer = 1.5;
        if (_oghamGridLayer is not null)
        {
            _oghamGridLayer.Visible = false;
        }
    }

    /// <summary>
    /// The grid may only open during the upgrade phase when no other between-wave overlay (pre-wave
    /// upgrade, reward or summary) is showing.
    /// </summary>
    private bool CanOpenOghamInscriptionGrid()
    {
        return _phase == GamePhase.Upgrade
            && !_preWaveUpgradeActive
            && !_fortDefenseRewardActive
            && !_realmShiftRewardActive
            && !_upgradeSummaryActive;
    }

    private void OpenOghamInscriptionGrid()
    {
        if (!CanOpenOghamInscriptionGrid() || _oghamGridLayer is null || _upgradeLayer is null)
        {
            return;
        }
        HideHoverInfo();
        _upgradeLayer.Visible = false;
        _oghamGridLayer.Visible = true;
        // Re-applies the current selection so that exactly one kind button shows as pressed.
        SelectOghamKind(_selectedOghamKind);
        // Layout runs after the layer is made visible, because LayoutOghamSocketButtons returns
        // early while it is hidden.
        LayoutOghamSocketButtons();
        UpdateOghamInscriptionUi();
        QueueRedraw();
        PlaySfx("ui.menu.panel_open", 1f, 0.08);
    }

    private void CloseOghamInscriptionGrid()
    {
        if (_oghamGridLayer is null || _upgradeLayer is null)
        {
            return;
        }
        _oghamGridLayer.Visible = false;
        _upgradeLayer.Visible = true;
        // Redraws the upgrade panel, since stone placement may have changed what it shows.
        RenderUpgradePanel();
        QueueRedraw();
        PlaySfx("ui.menu.back", 1f, 0.08);
    }

    private void SelectOghamKind(OghamInscriptionKind kind)
    {
        _selectedOghamKind = kind;
        foreach (var entry in _oghamKindButtons)
        {
            // Toggle buttons are not grouped, so exclusivity is kept by hand: only the selected
            // kind stays pressed.
            entry.Value.ButtonPressed = entry.Key == kind;
        }
        UpdateOghamInscriptionUi();
    }

    /// <summary>
    /// Does nothing when the grid is hidden, the index is out of range, no stone of the selected
    /// kind is left, or the socket already holds that kind. Replacing a stone refunds the old one.
    /// For example, a socket holding Mist with one Spear selected ends with Mist +1, Spear 0, and
    /// Spear in the socket.
    /// </summary>
    private void InscribeOghamSocket(int index)
    {
        if (_oghamGridLayer is null
            || !_oghamGridLayer.Visible
            || index < 0
            || index >= _oghamInscriptions.Length
            || OghamStoneInventory(_selectedOghamKind) <= 0
            || _oghamInscriptions[index] == _selectedOghamKind)
        {
            return;
        }

        if (_oghamInscriptions[index] is { } existingKind)
        {
            _oghamStoneInventory[existingKind] += 1;
        }
        _oghamStoneInventory[_selectedOghamKind] -= 1;
        _oghamInscriptions[index] = _selectedOghamKind;
        var position = OghamSocketPosition(index);
        AddVfx("upgrade.sacred_ogham", position, 120f, 0.55);
        PlaySfx("wall.ogham_pulse", 1f, 0.12);
        UpdateOghamInscriptionUi();
        UpdateHud(true);
        QueueRedraw();
    }

    /// <summary>
    /// The button is visible only while the grid can open. It is disabled only when no stones are
    /// gathered and none are placed.
    /// </summary>
    private void UpdateOghamGridButton()
    {
        if (_oghamGridOpenButton is null)
        {
            return;
        }
        var stonesPlaced = OghamStoneCount();
        var stonesAvailable = OghamAvailableStoneCount();
        var canOpen = CanOpenOghamInscriptionGrid();
        _oghamGridOpenButton.Visible = canOpen;
        _oghamGridOpenButton.Disabled = stonesAvailable == 0 && stonesPlaced == 0;
        _oghamGridOpenButton.Text = stonesAvailable == 0 && stonesPlaced == 0
            ? "Ogham Grid - gather stone caches from Realm Echoes"
            : $"Ogham Grid - {stonesPlaced}/{8} placed, {stonesAvailable} gathered";
        ApplyButtonVisual(
            _oghamGridOpenButton,
            "upgrade.sacred_ogham",
            "Place Ogham stones around the fort between waves. Adjacent stones form stronger Ogham words.",
            connectHover: true);
    }

    private void UpdateOghamInscriptionUi()
    {
        if (_oghamGridStatusLabel is not null)
        {
            _oghamGridStatusLabel.Text = $"Selected: {OghamKindName(_selectedOghamKind)} | Available: {OghamAvailableStoneCount()} ({OghamInventorySummary()}) | Placed: {OghamStoneCount()}/{8}";
        }
        if (_oghamGridWordsLabel is not null)
        {
            _oghamGridWordsLabel.Text = OghamWordSummary();
        }
        foreach (var entry in _oghamKindButtons)
        {
            var kind = entry.Key;
            var button = entry.Value;
            button.Text = $"{OghamKindName(kind)} x{OghamStoneInventory(kind)}";
        }
        // Indexes _oghamInscriptions by button index, so this relies on there being no more socket
        // buttons than inscription slots.
        for (var i = 0; i < _oghamSocketButtons.Count; i += 1)
        {
            var button = _oghamSocketButtons[i];
            var kind = _oghamInscriptions[i];
            button.Text = kind is null
                ? $"Empty\nSocket {i + 1}"
                : $"{OghamKindName(kind.Value)}\nSocket {i + 1}";
            // Mirrors InscribeOghamSocket's guards, so a disabled socket is one that a press would
            // not change anyway.
            button.Disabled = OghamStoneInventory(_selectedOghamKind) <= 0 || kind == _selectedOghamKind;
            var iconKey = kind is null ? "upgrade.sacred_ogham" : OghamKindIconKey(kind.Value);
            var action = kind is null ? "Inscribe" : "Replace";
            ApplyButtonVisual(
                button,
                iconKey,
                $"{action} this socket with a gathered {OghamKindName(_selectedOghamKind)}. Available: {OghamStoneInventory(_selectedOghamKind)}.\n{OghamKindDescription(_selectedOghamKind)}",
                connectHover: true);
            button.AddThemeConstantOverride("icon_max_width", 30);
        }
    }

    private void LayoutOghamSocketButtons()
    {
        if (_oghamGridLayer is null || !_oghamGridLayer.Visible)
        {
            return;
        }
        // Falls back to the stored ViewportSize when the node is outside the scene tree and
        // GetViewportRect is not usable.
        var viewport = IsInsideTree() ? GetViewportRect().Size : ViewportSize;
        // Buttons shrink to 96x58 unless the viewport is wider than 1100 and taller than 620.
        var buttonSize = viewport.X > 1100f && viewport.Y > 620f
            ? new Vector2(112f, 66f)
            : new Vector2(96f, 58f);
        for (var index = 0; index < _oghamSocketButtons.Count; index += 1)
        {
            // Converts the socket's world position to screen space using the same offset and scale
            // as the world drawing.
            var center = WorldOffset() + OghamSocketPosition(index) * WorldScale();
            var button = _oghamSocketButtons[index];
            button.CustomMinimumSize = buttonSize;
            button.Size = buttonSize;
            // Positions the button by its top-left corner so that its centre sits on the socket.
            button.Position = center - buttonSize / 2f;
        }
    }

    /// <summary>
    /// Spaces eight sockets 45 degrees apart on a circle around the fort. Index 0 is at angle -π/2,
    /// which is straight above the fort because Godot's y axis points down. Index 2 is at angle 0,
    /// to the right, so the indices run clockwise on screen.
    /// </summary>
    private static Vector2 OghamSocketPosition(int index)
    {
        var angle = -Mathf.Pi * 0.5f + index * Mathf.Tau / 8f;
        return FortPosition + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * OghamSocketRadius;
    }

    /// <summary>
    /// Both timers only count down while at least one stone is placed. When a timer fires it is
    /// reset to the full interval, so any overshoot past zero is dropped.
    /// </summary>
    private void UpdateOghamInscriptionGrid(double delta)
    {
        if (OghamStoneCount() == 0)
        {
            return;
        }
        _oghamInscriptionPulseTimer -= delta;
        _oghamInscriptionRepairTimer -= delta;
        if (_oghamInscriptionPulseTimer <= 0d)
        {
            _oghamInscriptionPulseTimer = 1.2;
            ApplyOghamStonePulses();
            ApplyOghamWordPulses();
        }
        if (_oghamInscriptionRepairTimer <= 0d)
        {
            _oghamInscriptionRepairTimer = 3.5;
            ApplyOghamRepairPulse();
        }
    }

    /// <summary>
    /// Only Spear and Mist stones pulse on their own; other kinds do nothing in this loop.
    /// </summary>
    private void ApplyOghamStonePulses()
    {
        for (var index = 0; index < _oghamInscriptions.Length; index += 1)
        {
            if (_oghamInscriptions[index] is not { } kind)
            {
                continue;
            }
            var origin = OghamSocketPosition(index);
            switch (kind)
            {
                case OghamInscriptionKind.Spear:
                    // At wave 10 a Spear stone deals (9 + 3.4) = 12.4 times the passive multiplier
                    // to up to 3 enemies within 145 units.
                    DamageEnemiesNearOghamPoint(origin, 145f, (9f + _wave * 0.34f) * PassiveDamageMultiplier(), FortDefenseDamageSources.OghamSpearRoad, 3);
                    break;
                case OghamInscriptionKind.Mist:
                    ApplyOghamControlNearPoint(origin, 165f, 0.8, 3);
                    break;
            }
        }
    }

    /// <summary>
    /// Treats the sockets as a ring: each socket pairs with the next one, and the last pairs with
    /// the first. With 8 sockets, socket 7 pairs with socket 0, and each neighbouring pair is
    /// checked once.
    /// </summary>
    private void ApplyOghamWordPulses()
    {
        for (var left = 0; left < _oghamInscriptions.Length; left += 1)
        {
            var right = (left + 1) % _oghamInscriptions.Length;
            // Skips any pair with an empty socket, or any pair that IsActiveOghamWordPair does not
            // accept.
            if (_oghamInscriptions[left] is not { } leftKind || _oghamInscriptions[right] is not { } rightKind || !IsActiveOghamWordPair(leftKind, rightKind))
            {
                continue;
            }
            var start = OghamSocketPosition(left);
            var end = OghamSocketPosition(right);
            if (leftKind == OghamInscriptionKind.Spear && rightKind == OghamInscriptionKind.Spear)
            {
                DamageEnemiesAlongOghamWord(start, end, 48f, (14f + _wave * 0.48f) * PassiveDamageMultiplier(), FortDefenseDamageSources.OghamSpearRoad, 8, false);
            }
            else if (IsOghamPair(leftKind, rightKind, OghamInscriptionKind.Spear, OghamInscriptionKind.Mist))
            {
                // This word also chills the enemies it hits that survive the damage.
                DamageEnemiesAlongOghamWord(start, end, 54f, (11f + _wave * 0.38f) * PassiveDamageMultiplier(), FortDefenseDamageSources.OghamHoarfrostWord, 8, true);
            }
            else if (leftKind == OghamInscriptionKind.Mist && rightKind == OghamInscriptionKind.Mist)
            {
                ApplyOghamControlAlongWord(start, end, 58f, 1.05, 8);
            }
        }
    }

    /// <summary>
    /// Repairs the fort from Hearth stones and Hearth words, and repairs the weakest wall by 45% of
    /// that amount. With hearthCount 2, pairCount 1 and warmWardCount 1: 2 + 3 + 2.5 + 1.25 = 8.75
    /// for the fort and 3.9375 for the wall.
    /// </summary>
    private void ApplyOghamRepairPulse()
    {
        var hearthCount = OghamStoneCount(OghamInscriptionKind.Hearth);
        var pairCount = OghamWordCount(OghamInscriptionKind.Hearth, OghamInscriptionKind.Hearth);
        var warmWardCount = OghamWordCount(OghamInscriptionKind.Ward, OghamInscriptionKind.Hearth);
        if (hearthCount == 0 && pairCount == 0 && warmWardCount == 0)
        {
            return;
        }
        var amount = 2f + hearthCount * 1.5f + pairCount * 2.5f + warmWardCount * 1.25f;
        RepairFort(amount);
        RepairWeakestWallFromSignature(amount * 0.45f);
        // The effect grows by 8 units of size for each Hearth stone.
        AddVfx("upgrade.hearth", FortPosition, 150 + hearthCount * 8, 0.34);
    }

    /// <summary>
    /// Damages the first targetCap living enemies in list order that are within radius, not the
    /// nearest ones. Squared distances avoid a square root.
    /// </summary>
    private void DamageEnemiesNearOghamPoint(Vector2 origin, float radius, float damage, FortDamageSourceDefinition source, int targetCap)
    {
        var squared = radius * radius;
        var hit = 0;
        for (var i = 0; i < _enemies.Count && hit < targetCap; i += 1)
        {
            var enemy = _enemies[i];
            if (enemy.Hp <= 0f || enemy.Position.DistanceSquaredTo(origin) > squared)
            {
                continue;
            }
            DealDamage(enemy, damage, source);
            hit += 1;
        }
    }

    /// <summary>
    /// Same selection as the damage pulse: each enemy hit is chilled for the duration and slowed
    /// for 80% of it, up to targetCap enemies.
    /// </summary>
    private void ApplyOghamControlNearPoint(Vector2 origin, float radius, double duration, int targetCap)
    {
        var squared = radius * radius;
        var hit = 0;
        for (var i = 0; i < _enemies.Count && hit < targetCap; i += 1)
        {
            var enemy = _enemies[i];
            if (enemy.Hp <= 0f || enemy.Position.DistanceSquaredTo(origin) > squared)
            {
                continue;
            }
            ApplyChill(enemy, duration);
            ApplySlowIndicator(enemy, duration * 0.8);
            hit += 1;
        }
    }

    /// <summary>
    /// Hits enemies whose distance to the start-end segment is at most their own radius plus width,
    /// so larger enemies are caught nearer the edge. At most targetCap enemies are hit, in list
    /// order.
    /// </summary>
    private void DamageEnemiesAlongOghamWord(
        Vector2 start,
        Vector2 end,
        float width,
        float damage,
        FortDamageSourceDefinition source,
        int targetCap,
        bool applyChill)
    {
        var hit = 0;
        for (var i = 0; i < _enemies.Count && hit < targetCap; i += 1)
        {
            var enemy = _enemies[i];
            if (enemy.Hp <= 0f || DistanceToSegment(enemy.Position, start, end) > enemy.Radius + width)
            {
                continue;
            }
            DealDamage(enemy, damage, source);
            // Chill is applied only to enemies that survive the damage.
            if (applyChill && enemy.Hp > 0f)
            {
                ApplyChill(enemy, 0.9);
            }
            hit += 1;
        }
    }
}
