/*
 * Picks the enemy type for each spawn index of a wave and where that enemy appears outside the
 * arena, and sizes the fast-forward enemy sample. It also builds the hover info panel, the button
 * and choice styles, and the cached textures the menus use. ApplyButtonVisual stores a button's
 * hover text as node metadata and hooks mouse and focus events to ShowHoverInfo. ShowHoverInfo
 * reads that text, resets scrolling and lets ResizeHoverInfoPanel place the panel next to the
 * source control. Sprite resolves a key to a texture through several path tables and caches it per
 * key, and ButtonIcon keeps its own cache of resized copies. Terrain and wall helpers read the
 * shared _upgradeLevels dictionary by fixed keys.
 */
using System;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Returns how many event enemies the current wave should produce, and shrinks that number to a
    /// sample while fast-forward simulation is on.
    /// </summary>
    private int CurrentEventEnemyTarget()
    {
        // Taking the minimum keeps event enemies within the wave's body limit; for example, 40
        // event enemies against a limit of 30 gives 30.
        var cadenceTarget = Math.Min(
            EventEnemiesForWave(_wave),
            FortDefenseWaveRules.MaxTotalBodiesForWave(_wave));
        // In fast-forward only a scaled sample is spawned. The floor of 18 + wave keeps the sample
        // from getting too small, and both bounds are capped by the cadence target and the sample
        // cap, so the sample never exceeds the real count.
        if (_simulationFastForward)
        {
            // The lower bound is min(cadence, min(18 + wave, cap)) and can never exceed the upper
            // bound min(cadence, cap), so Math.Clamp always gets a valid range. Example with a
            // cadence target of 60 at wave 10, a sample scale of 0.5 and a cap of 40: ceil(30) =
            // 30, clamped to [28, 40], gives 30.
            return Math.Clamp(
                (int)MathF.Ceiling(cadenceTarget * BalanceSimulationEnemySampleScale),
                Math.Min(cadenceTarget, Math.Min(18 + _wave, BalanceSimulationMaxWaveEnemies)),
                Math.Min(cadenceTarget, BalanceSimulationMaxWaveEnemies));
        }
        return cadenceTarget;
    }

    /// <summary>
    /// Some raid names override the wave theme for certain indices. The checks run in order and the
    /// first match wins, so a name containing two of these substrings only uses the later rule for
    /// indices the earlier one skips.
    /// </summary>
    private static string EnemyTypeForWave(int wave, int index, string raidName)
    {
        if (!string.IsNullOrEmpty(raidName))
        {
            // Example: a name containing "Dorcha" turns indices 0, 4, 8 and so on into this type,
            // while indices 1 to 3 fall through to the later checks and then to the theme.
            if (raidName.Contains("Dorcha", StringComparison.Ordinal) && index % 4 == 0)
            {
                return "enemy.dead_eye";
            }

            if (raidName.Contains("Farraige", StringComparison.Ordinal) && index % 3 == 1)
            {
                return "enemy.cu_sidhe_hound";
            }

            // Ordinal comparison matches the accented character exactly, so a raid name spelled
            // without the accent does not hit this rule.
            if (raidName.Contains("Ceardaí", StringComparison.Ordinal) && index % 7 == 2)
            {
                return "enemy.battle_dullahan";
            }

            if (raidName.Contains("Luatha", StringComparison.Ordinal) && index % 2 == 0)
            {
                return "enemy.cu_sidhe_hound";
            }
        }

        // This path is used for a null or empty raid name, or when no raid rule matches the index.
        return FortDefenseWaveRules.EnemyTypeForTheme(
            FortDefenseWaveRules.ThemeForWave(wave),
            wave,
            index);
    }

    private string EnemyTypeForCurrentWave(int index)
    {
        // The wall-breaker check runs before the raid and theme rules, so a siege ram replaces
        // whatever type they would have chosen at that index.
        if (ShouldSpawnWallBreaker(index))
        {
            return "enemy.siege_ram";
        }

        return EnemyTypeForWave(_wave, index, _currentRaidName);
    }

    /// <summary>
    /// Wall breakers need the outer palisade upgrade, wave 6 or later and no boss or rival fight.
    /// The spacing tightens as waves rise: integer division gives every 28th index at wave 6 and
    /// every 20th at wave 30, and it stops at every 12th from wave 54 onward. index &gt; 0 is
    /// needed because 0 % n is 0, which would otherwise make the first enemy a ram.
    /// </summary>
    private bool ShouldSpawnWallBreaker(int index)
    {
        return _upgradeLevels["outer_palisade_ring"] > 0
               && _wave >= 6
               && !_bossFightActive
               && !_rivalFightActive
               && index > 0
               && index % Math.Max(12, 30 - (_wave / 3)) == 0;
    }

    /// <summary>
    /// This uses the same id that EnemyTypeForCurrentWave returns, so the two must change together.
    /// </summary>
    private static bool IsWallBreakerEnemy(EnemyState enemy)
    {
        return enemy.Id == "enemy.siege_ram";
    }

    /// <summary>
    /// side = index % 4 cycles left, right, top and bottom, so consecutive indices spread around
    /// all four edges. jitter is drawn on every call, so each spawn advances _random once.
    /// </summary>
    private Vector2 SpawnPosition(int index)
    {
        var side = index % 4;
        var jitter = _random.NextSingle();
        var min = CurrentArenaMin();
        var max = CurrentArenaMax();
        // Spawn distance grows by 2.4 per wave and stops growing at 352 from wave 109 onward; at
        // wave 10 it is 116.
        var distance = 92f + Math.Min(260f, _wave * 2.4f);

        return side switch
        {
            0 => new Vector2(min.X - distance, min.Y + 190f + jitter * (CurrentArenaSize().Y - 380f)),
            1 => new Vector2(max.X + distance, min.Y + 190f + jitter * (CurrentArenaSize().Y - 380f)),
            2 => new Vector2(min.X + 210f + jitter * (CurrentArenaSize().X - 420f), min.Y - distance),
            _ => new Vector2(min.X + 210f + jitter * (CurrentArenaSize().X - 420f), max.Y + distance)
        };
    }

    /// <summary>
    /// Grows by 3.2 per wave up to an extra 360, so the margin is 182 at wave 10 and stays at 510
    /// from wave 113, rising with the wave much as the spawn distance does.
    /// </summary>
    private float ProjectileCullMargin()
    {
        return 150f + Math.Min(360f, _wave * 3.2f);
    }

    private float PlayerDamage()
    {
        return ChampionDamage(_clan, 1f);
    }

    /// <summary>
    /// A null button is ignored. The icon can be null when ButtonIcon finds no sprite.
    /// </summary>
    private void ApplyButtonVisual(Button button, string iconKey, string tooltip, bool connectHover = true)
    {
        if (button is null)
        {
            return;
        }

        button.Icon = ButtonIcon(iconKey);
        button.IconAlignment = HorizontalAlignment.Left;
        button.ExpandIcon = false;
        button.AddThemeConstantOverride("icon_max_width", 42);
        // The text lives only in the "hover_text" metadata that ShowHoverInfo reads. Clearing the
        // built-in tooltip keeps it from appearing alongside the custom panel.
        button.TooltipText = string.Empty;
        button.SetMeta("hover_text", tooltip);
        // The "hover_connected" marker lets callers run this method again to refresh the icon and
        // text without stacking a second set of handlers. With connectHover false, only the
        // metadata is set here.
        if (connectHover && !button.HasMeta("hover_connected"))
        {
            button.MouseEntered += () => ShowHoverInfo(button);
            button.MouseExited += HideHoverInfo;
            button.FocusEntered += () => ShowHoverInfo(button);
            button.FocusExited += HideHoverInfo;
            button.SetMeta("hover_connected", true);
        }
    }

    /// <summary>
    /// Returns without touching the panel when it has not been built or when the source has no
    /// non-blank hover text, so the panel keeps its previous visibility.
    /// </summary>
    private void ShowHoverInfo(Control source)
    {
        if (_hoverPanel is null || _hoverText is null)
        {
            return;
        }

        var text = source.HasMeta("hover_text") ? source.GetMeta("hover_text").AsString() : string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        _hoverText.Text = text;
        // Scrolling is reset before resizing so a long earlier text does not leave the new one
        // scrolled partway down.
        _hoverText.GetVScrollBar().Value = 0;
        ResizeHoverInfoPanel(text, source);
        _hoverPanel.Visible = true;
    }

    /// <summary>
    /// Returns true only when a wheel press was used to scroll a visible, scroll-enabled hover
    /// panel. Releases and other buttons return false.
    /// </summary>
    private bool TryScrollHoverInfo(InputEvent @event)
    {
        if (_hoverPanel is null || !_hoverPanel.Visible || _hoverText is null || !_hoverText.ScrollActive)
        {
            return false;
        }

        if (@event is not InputEventMouseButton mouse
            || !mouse.Pressed
            || mouse.ButtonIndex is not (MouseButton.WheelDown or MouseButton.WheelUp))
        {
            return false;
        }

        var bar = _hoverText.GetVScrollBar();
        // When the content fits in one page there is nothing to scroll, so the event is left
        // unconsumed.
        if (bar.MaxValue <= bar.Page)
        {
            return false;
        }

        var direction = mouse.ButtonIndex == MouseButton.WheelDown ? 1d : -1d;
        // The step is 28% of a page but at least 24. For example, a page of 100 moves 28 per notch
        // and a page of 50 moves 24. The result is clamped to [0, MaxValue - Page].
        bar.Value = Math.Clamp(
            bar.Value + direction * Math.Max(24d, bar.Page * 0.28d),
            0d,
            Math.Max(0d, bar.MaxValue - bar.Page));
        return true;
    }

    /// <summary>
    /// Size comes from an estimate based on character count instead of measured text. During play
    /// with no run menu open, the panel uses a smaller "runtime card" and sits below the source.
    /// </summary>
    private void ResizeHoverInfoPanel(string text, Control source)
    {
        if (_hoverPanel is null || _hoverText is null)
        {
            return;
        }

        // Falls back to ViewportSize when the node is not in the scene tree and has no viewport
        // rect to read.
        var viewport = IsInsideTree() ? GetViewportRect().Size : ViewportSize;
        var runtimeCard = _phase == GamePhase.Playing && !IsRunMenuOpen();
        const float detailMinWidth = 340f;
        const float runtimeMinWidth = 300f;
        var minWidth = runtimeCard ? runtimeMinWidth : detailMinWidth;
        var maxWidth = Math.Max(
            minWidth,
            Math.Min(runtimeCard ? 420f : 480f, viewport.X * (runtimeCard ? 0.38f : 0.44f)));
        // Example for a 500-character runtime card on a 1920x1080 viewport: maxWidth = max(300,
        // min(420, 729.6)) = 420 and width = clamp(400, 300, 420) = 400.
        var width = Math.Clamp(280f + (text.Length * 0.24f), minWidth, maxWidth);
        const float paddingX = 48f;
        var textWidth = Math.Max(180f, width - paddingX);
        // Takes the larger of the explicit line count and a wrap estimate at 7.2 pixels per
        // character, with at least 24 characters per line. Continuing the example: textWidth 352
        // gives about 48.9 characters per line, so 500 characters need 11 lines, contentHeight is
        // 216 and height clamps to 190.
        var lineCount = Math.Max(
            Math.Max(1, text.Count(character => character == '\n') + 1),
            (int)MathF.Ceiling(text.Length / Math.Max(24f, textWidth / 7.2f)));
        var contentHeight = lineCount * 18f + 18f;
        var maxHeight = Math.Max(
            140f,
            Math.Min(runtimeCard ? 190f : 300f, viewport.Y * (runtimeCard ? 0.34f : 0.48f)));
        // The 44 pixels are reserved for the panel's vertical padding. The same offset is
        // subtracted again for the text's minimum size and for the scroll decision.
        var height = Math.Clamp(contentHeight + 44f, runtimeCard ? 112f : 128f, maxHeight);
        var sourceRect = source.GetGlobalRect();
        // Tries the right side of the source first, then the left. If the panel still falls past
        // the 14-pixel left margin, it is pinned to the right edge.
        var x = sourceRect.End.X + 10f;
        if (x + width > viewport.X - 14f)
        {
            x = sourceRect.Position.X - width - 10f;
        }
        if (x < 14f)
        {
            x = viewport.X - width - 14f;
        }

        // Math.Max(14, ...) keeps the clamp range valid when the panel is wider than the viewport;
        // the panel then sits at 14.
        x = Math.Clamp(x, 14f, Math.Max(14f, viewport.X - width - 14f));
        // If the panel would cross the bottom margin it moves above the source. The final clamp
        // keeps it on screen even when that is not enough.
        var y = runtimeCard ? sourceRect.End.Y + 10f : sourceRect.Position.Y;
        if (y + height > viewport.Y - 14f)
        {
            y = Math.Max(14f, sourceRect.Position.Y - height - 10f);
        }

        y = Math.Clamp(y, 14f, Math.Max(14f, viewport.Y - height - 14f));
        // Top-left anchors make the four offsets act as absolute edges from the parent's top-left
        // corner.
        _hoverPanel.SetAnchorsPreset(LayoutPreset.TopLeft);
        _hoverPanel.OffsetLeft = x;
        _hoverPanel.OffsetTop = y;
        _hoverPanel.OffsetRight = x + width;
        _hoverPanel.OffsetBottom = y + height;
        _hoverText.CustomMinimumSize = new Vector2(width - paddingX, height - 44f);
        // In the example above, 216 > 146, so scrolling is on. TryScrollHoverInfo acts only while
        // this flag is set.
        _hoverText.ScrollActive = contentHeight > height - 44f;
        _hoverText.ClipContents = true;
    }

    private void HideHoverInfo()
    {
        if (_hoverPanel is not null)
        {
            _hoverPanel.Visible = false;
        }
    }

    /// <summary>
    /// Only resized textures are cached. A missing sprite returns null and a sprite without image
    /// data returns the original texture, and neither is cached, so both are looked up again on
    /// every call.
    /// </summary>
    private Texture2D ButtonIcon(string key)
    {
        if (_buttonIconCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var source = Sprite(key);
        if (source is null)
        {
            return null;
        }

        var image = source.GetImage();
        if (image is null)
        {
            return source;
        }

        // The icon is resized to 52x52, while ApplyButtonVisual caps its display width at 42.
        image.Resize(52, 52, Image.Interpolation.Lanczos);
        var texture = ImageTexture.CreateFromImage(image);
        _buttonIconCache[key] = texture;
        return texture;
    }

    /// <summary>
    /// Builds the clan tooltip as newline-separated lines, one per topic, which
    /// ResizeHoverInfoPanel counts as explicit lines when sizing the panel.
    /// </summary>
    private string ClanTooltip(ClanDefinition clan)
    {
        var content = FortDefenseClanCatalog.Get(clan.Id);
        return $"{clan.DisplayName} - {clan.FortName}\n{clan.PassiveText}\n" +
               $"Champion: {clan.Champion.Name}, {clan.Champion.Role}\n" +
               $"Skills: {clan.Champion.AbilityOneName} / {clan.Champion.AbilityTwoName}\n" +
               $"Fort: {content.FortSignature.RepairAbility.Name} / {content.FortSignature.VolleyAbility.Name}\n" +
               $"Progress: best wave {BestWaveForClan(clan.Id)}, level {ClanLevel(clan.Id)}, {AvailableClanMemoryPoints(clan.Id)} Memory available\n" +
               $"{ClanUnlockStatusText(clan.Id)}";
    }

    /// <summary>
    /// Slot 3 always uses a fixed key. Slots 1 and 2 map to ChampionAbilities[0] and [1]. Any index
    /// outside the list falls back to the champion sprite; for example, slot 2 with only one
    /// ability defined gives the champion sprite.
    /// </summary>
    private string AbilityIconKey(int slot)
    {
        if (slot == 3)
        {
            return "upgrade.major_third_skill";
        }

        var index = slot - 1;
        if (index < 0 || index >= CurrentClanContent.ChampionAbilities.Count)
        {
            return _clan.Champion.SpriteKey;
        }

        return CurrentClanContent.ChampionAbilities[index].IconKey;
    }

    /// <summary>
    /// Slot 3 has the same text for every clan. Slots 1 and 2 are fixed strings per clan id, not
    /// read from CurrentClanContent the way AbilityIconKey reads icons. An unknown clan or slot
    /// gets the generic text.
    /// </summary>
    private string AbilityDescription(int slot)
    {
        if (slot == 3)
        {
            return "Fifth Peace: Repairs the fort, knocks enemies back, and Exposes enemies so they take more damage.";
        }

        return _clan.Id switch
        {
            "clan.ri" when slot == 1 => "Shield Wall: Reduces fort damage for a short time and hits nearby enemies.",
            "clan.ri" when slot == 2 => "Rallying Oath: Repairs the fort and knocks nearby enemies back.",
            "clan.dorcha" when slot == 1 => "Blackthorn Snare: Creates a thorn field near the fort that slows enemies and deals Bleed damage.",
            "clan.dorcha" when slot == 2 => "Expose False Blame: Exposes enemies so they take more damage.",
            "clan.darach" when slot == 1 => "Oak Ward: Repairs the fort over time and reduces incoming fort damage.",
            "clan.darach" when slot == 2 => "Rootbind: Creates a root field near the fort that slows enemies and deals light Spirit damage.",
            "clan.farraige" when slot == 1 => "Tide Channel: Knocks enemies back, then opens a tide field that slows them while they cross it.",
            "clan.farraige" when slot == 2 => "Sea Volley: Fires a fan of tide arrows that deal Projectile damage.",
            "clan.luatha" when slot == 1 => "Swift Rush: Greatly increases attack speed for a short time.",
            "clan.luatha" when slot == 2 => "Name-Thread Execute: Hits several wounded enemies.",
            "clan.solais" when slot == 1 => "Truth Beacon: Exposes enemies and increases Spirit/Truth damage.",
            "clan.solais" when slot == 2 => "Piercing Revelation: Fires a beam through your aim direction.",
            "clan.ceardai" when slot == 1 => "Forge Overdrive: Increases champion damage and makes watchtowers fire faster.",
            "clan.ceardai" when slot == 2 => "Emergency Rivets: Repairs the fort and guarantees Palisade reinforcement.",
            "clan.siocain" when slot == 1 => "White Fog Veil: Covers a large area in Mist and Chill, slowing enemy attacks and movement.",
            "clan.siocain" when slot == 2 => "Black Ice Seal: Freezes Chilled enemies in an area; bosses are Fractured instead.",
            _ => "Champion skill."
        };
    }

    private void AddSectionLabel(VBoxContainer root, string text)
    {
        var label = new Label
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        label.AddThemeFontSizeOverride("font_size", 16);
        label.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.62f, 1f));
        root.AddChild(label);
        AddMenuDivider(root);
    }

    /// <summary>
    /// Adds the label, scroll container and grid to root in that order and returns the empty grid
    /// for the caller to fill. The node names derive from name, so they can be found later as name,
    /// name + "Label" and name + "Scroll".
    /// </summary>
    private static GridContainer AddOwnedUpgradeGrid(VBoxContainer root, string name)
    {
        var progressLabel = new Label
        {
            Name = $"{name}Label",
            Text = "Owned",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        progressLabel.AddThemeFontSizeOverride("font_size", 12);
        progressLabel.AddThemeColorOverride("font_color", new Color(0.76f, 0.86f, 0.92f, 1f));
        root.AddChild(progressLabel);

        var scroll = new ScrollContainer
        {
            Name = $"{name}Scroll",
            FollowFocus = true,
            CustomMinimumSize = new Vector2(290f, OwnedUpgradeGridScrollHeight),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsHorizontal = Control.SizeFlags.Fill
        };
        root.AddChild(scroll);

        var grid = new GridContainer
        {
            Name = name,
            Columns = OwnedUpgradeGridColumns,
            CustomMinimumSize = new Vector2(285f, 0f),
            SizeFlagsHorizontal = Control.SizeFlags.Fill
        };
        // Placing the grid inside the scroll container lets rows beyond
        // OwnedUpgradeGridScrollHeight scroll instead of growing the menu.
        scroll.AddChild(grid);
        return grid;
    }

    /// <summary>
    /// Scales the arena corner's offset from FortPosition by parallax. A factor of 1 returns
    /// arenaMin, 0 returns FortPosition, and 0.5 lands halfway between them.
    /// </summary>
    private static Vector2 TerrainParallaxMin(Vector2 arenaMin, float parallax)
    {
        return FortPosition + (arenaMin - FortPosition) * parallax;
    }

    /// <summary>
    /// All four edges are inclusive, so a point exactly on the border counts as inside.
    /// </summary>
    private static bool IsInsideArena(Vector2 point, Vector2 arenaMin, Vector2 arenaSize)
    {
        return point.X >= arenaMin.X
               && point.Y >= arenaMin.Y
               && point.X <= arenaMin.X + arenaSize.X
               && point.Y <= arenaMin.Y + arenaSize.Y;
    }

    /// <summary>
    /// Returns 0 when the field sprite is missing. Each axis gets ceil(view / tile) + 1 tiles, the
    /// extra one covering partial tiles at both edges; for example, a 1920-wide view with 512-wide
    /// tiles gives ceil(3.75) + 1 = 5 columns.
    /// </summary>
    private int TerrainTileDrawCount()
    {
        var field = Sprite("background.field");
        if (field is null)
        {
            return 0;
        }

        var fieldSize = field.GetSize();
        var viewport = VisibleWorldSize();
        var xCount = Math.Max(1, (int)MathF.Ceiling(viewport.X / fieldSize.X) + 1);
        var yCount = Math.Max(1, (int)MathF.Ceiling(viewport.Y / fieldSize.Y) + 1);
        return xCount * yCount;
    }

    /// <summary>
    /// Allows one detail per 26000 square units, truncated; a 1920x1080 view gives 2,073,600 /
    /// 26000 = 79.
    /// </summary>
    private int TerrainDetailCount()
    {
        var viewport = VisibleWorldSize();
        return (int)((viewport.X * viewport.Y) / 26000f);
    }

    /// <summary>
    /// Each owned terrain upgrade adds one visual, and stone walls add one per level up to three.
    /// With all six owned and stone walls at level 5, the total is 8, which is the maximum.
    /// </summary>
    private int TerrainUpgradeVisualCount()
    {
        var count = 0;
        if (_upgradeLevels["terrain_works"] > 0)
        {
            count++;
        }

        if (_upgradeLevels["stone_walls"] > 0)
        {
            count += Math.Min(3, _upgradeLevels["stone_walls"]);
        }

        if (_upgradeLevels["sacred_grove"] > 0)
        {
            count++;
        }

        if (_upgradeLevels["marshland"] > 0)
        {
            count++;
        }

        if (_upgradeLevels["rocky_outcrop"] > 0)
        {
            count++;
        }

        if (_upgradeLevels["hill_fort"] > 0)
        {
            count++;
        }

        return count;
    }

    private int StrategicUpgradeVisualCount()
    {
        return StrategicUpgradeMarkers().Count()
               + (_majorUpgradeLevels["living_bulwark"] > 0 ? 1 : 0)
               + (_majorUpgradeLevels["mustering_grounds"] > 0 ? 1 : 0);
    }

    /// <summary>
    /// Only one key is returned. Black ice wins over thorn, thorn wins over stone outworks, and the
    /// outer palisade is the default when none of them is owned.
    /// </summary>
    private string WallSegmentSpriteKey()
    {
        if (_upgradeLevels["black_ice_barricades"] > 0)
        {
            return "wall.black_ice";
        }

        if (_upgradeLevels["thorn_woven_walls"] > 0)
        {
            return "wall.thorn";
        }

        return _upgradeLevels["stone_outworks"] > 0 ? "wall.stone_outwork" : "wall.outer_palisade";
    }

    /// <summary>
    /// Path lookup order is SpritePaths, then the clan catalog, then the chapter catalog (only if
    /// the clan lookup fails), then the talent-node mapping. An empty talent path means no sprite.
    /// </summary>
    private Texture2D Sprite(string key)
    {
        if (_spriteCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var orcNativeSprite = false;
        if (!SpritePaths.TryGetValue(key, out var path))
        {
            orcNativeSprite = FortDefenseClanCatalog.TryGetSpritePath(key, out path)
                              || FortDefenseChapterCatalog.TryGetSpritePath(key, out path);
            if (!orcNativeSprite)
            {
                path = TalentNodeSpritePath(key);
                if (string.IsNullOrEmpty(path))
                {
                    return null;
                }
            }
        }

        // Paths from either catalog are always read straight from disk first. SpritePaths and
        // talent paths are read that way only when ShouldDirectLoadGeneratedPng matches. The
        // engine resource loader comes next, and a disk read is the last fallback.
        var texture = orcNativeSprite || ShouldDirectLoadGeneratedPng(path)
            ? LoadPngTextureFromFile(path)
            : null;
        texture ??= GD.Load<Texture2D>(path);
        texture ??= LoadPngTextureFromFile(path);
        // A failed load is not cached, so the whole lookup repeats on the next call for that key.
        if (texture is not null)
        {
            _spriteCache[key] = texture;
        }
        return texture;
    }

    /// <summary>
    /// Case-insensitive substring and suffix checks select the generated PNGs that Sprite reads
    /// straight from disk instead of through the resource loader.
    /// </summary>
    private static bool ShouldDirectLoadGeneratedPng(string path)
    {
        return path.Contains("res://Assets/AI/Sprites/ui_menu_", StringComparison.OrdinalIgnoreCase)
               || path.Contains("res://Assets/AI/Sprites/ui_clan_carousel_", StringComparison.OrdinalIgnoreCase)
               || path.Contains("res://Assets/AI/Sprites/ui_status_", StringComparison.OrdinalIgnoreCase)
               || path.Contains("res://Assets/AI/Sprites/ui_hover_", StringComparison.OrdinalIgnoreCase)
               || path.Contains("res://Assets/AI/Sprites/ui_option_", StringComparison.OrdinalIgnoreCase)
               || path.Contains("res://Assets/AI/Sprites/ui_result_", StringComparison.OrdinalIgnoreCase)
               || path.Contains("res://Assets/AI/Sprites/ui_talent_node_", StringComparison.OrdinalIgnoreCase)
               || path.Contains("res://Assets/AI/Sprites/talent_node_", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith("enemy_dead_eye_oathbow_topdown.png", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith("vfx_enemy_oathbow_mark.png", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith("vfx_enemy_tar_hurler_impact.png", StringComparison.OrdinalIgnoreCase)
               || path.EndsWith("vfx_enemy_name_lantern_pulse.png", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keys without the "talent.node." prefix return an empty string. Six named families map to
    /// fixed icons, and any other family builds a talent_node_ path that may not exist, in which
    /// case Sprite's loads return null.
    /// </summary>
    private static string TalentNodeSpritePath(string key)
    {
        if (!key.StartsWith("talent.node.", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        var family = key["talent.node.".Length..];
        return family switch
        {
            "root" => "res://Assets/AI/Sprites/ui_talent_node_root_icon.png",
            "choice" => "res://Assets/AI/Sprites/ui_talent_node_choice_icon.png",
            "keystone" => "res://Assets/AI/Sprites/ui_talent_node_keystone_icon.png",
            "capstone" => "res://Assets/AI/Sprites/ui_talent_node_capstone_icon.png",
            "bridge" => "res://Assets/AI/Sprites/ui_talent_node_bridge_icon.png",
            "locked" => "res://Assets/AI/Sprites/ui_talent_node_locked_icon.png",
            _ => $"res://Assets/AI/Sprites/talent_node_{family}_icon.png"
        };
    }

    /// <summary>
    /// Returns null for non-PNG paths, missing files or empty images. Each call builds a new
    /// texture, so callers rely on Sprite's cache to avoid repeated disk reads.
    /// </summary>
    private static Texture2D LoadPngTextureFromFile(string path)
    {
        if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var globalPath = ProjectSettings.GlobalizePath(path);
        if (!System.IO.File.Exists(globalPath))
        {
            return null;
        }

        var image = Image.LoadFromFile(globalPath);
        if (image is null || image.IsEmpty())
        {
            return null;
        }

        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Overrides the normal, hover, pressed and focus styleboxes. Focus gets a blue border of width
    /// 3 so keyboard focus stands out from the gold mouse states.
    /// </summary>
    private static void StyleButton(Button button)
    {
        button.AddThemeStyleboxOverride("normal", ButtonStyle(
            new Color(0.065f, 0.052f, 0.035f, 0.9f),
            new Color(0.82f, 0.66f, 0.35f, 0.72f)));
        button.AddThemeStyleboxOverride("hover", ButtonStyle(
            new Color(0.15f, 0.11f, 0.052f, 0.96f),
            new Color(0.98f, 0.78f, 0.38f, 0.95f)));
        button.AddThemeStyleboxOverride("pressed", ButtonStyle(
            new Color(0.22f, 0.15f, 0.06f, 0.98f),
            new Color(1f, 0.88f, 0.5f, 1f)));
        button.AddThemeStyleboxOverride("focus", ButtonStyle(
            new Color(0.08f, 0.12f, 0.14f, 0.98f),
            new Color(0.62f, 0.92f, 1f, 1f),
            3));
        button.AddThemeColorOverride("font_color", new Color(0.96f, 0.88f, 0.68f, 1f));
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_focus_color", Colors.White);
        button.AddThemeFontSizeOverride("font_size", 15);
    }

    /// <summary>
    /// Border width rises from 1 when normal to 2 on hover and press and 3 on focus. The margin
    /// arguments are identical in every state.
    /// </summary>
    private static void StyleMenuButton(Button button)
    {
        button.AddThemeStyleboxOverride("normal", MenuActionButtonStyle(
            new Color(0.04f, 0.044f, 0.038f, 0.94f),
            new Color(0.62f, 0.48f, 0.24f, 0.72f),
            borderWidth: 1,
            textMarginX: 10,
            textMarginY: 8));
        button.AddThemeStyleboxOverride("hover", MenuActionButtonStyle(
            new Color(0.082f, 0.074f, 0.042f, 0.98f),
            new Color(0.96f, 0.74f, 0.34f, 0.95f),
            borderWidth: 2,
            textMarginX: 10,
            textMarginY: 8));
        button.AddThemeStyleboxOverride("pressed", MenuActionButtonStyle(
            new Color(0.13f, 0.095f, 0.042f, 1f),
            new Color(1f, 0.86f, 0.48f, 1f),
            borderWidth: 2,
            textMarginX: 10,
            textMarginY: 8));
        button.AddThemeStyleboxOverride("focus", MenuActionButtonStyle(
            new Color(0.06f, 0.11f, 0.13f, 1f),
            new Color(0.62f, 0.92f, 1f, 1f),
            borderWidth: 3,
            textMarginX: 10,
            textMarginY: 8));
        button.AddThemeColorOverride("font_color", new Color(0.96f, 0.88f, 0.68f, 1f));
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_focus_color", Colors.White);
        button.AddThemeFontSizeOverride("font_size", 16);
        button.AddThemeConstantOverride("h_separation", 12);
    }

    /// <summary>
    /// Follows the same state pattern as StyleMenuButton, with larger margins and a smaller font
    /// for clan cards.
    /// </summary>
    private static void StyleClanCardButton(Button button)
    {
        button.AddThemeStyleboxOverride("normal", MenuActionButtonStyle(
            new Color(0.032f, 0.03f, 0.024f, 0.96f),
            new Color(0.64f, 0.49f, 0.22f, 0.76f),
            borderWidth: 1,
            textMarginX: 13,
            textMarginY: 14));
        button.AddThemeStyleboxOverride("hover", MenuActionButtonStyle(
            new Color(0.058f, 0.052f, 0.035f, 1f),
            new Color(0.98f, 0.78f, 0.38f, 0.98f),
            borderWidth: 2,
            textMarginX: 13,
            textMarginY: 14));
        button.AddThemeStyleboxOverride("pressed", MenuActionButtonStyle(
            new Color(0.095f, 0.07f, 0.035f, 1f),
            new Color(1f, 0.88f, 0.52f, 1f),
            borderWidth: 2,
            textMarginX: 13,
            textMarginY: 14));
        button.AddThemeStyleboxOverride("focus", MenuActionButtonStyle(
            new Color(0.05f, 0.1f, 0.12f, 1f),
            new Color(0.62f, 0.92f, 1f, 1f),
            borderWidth: 3,
            textMarginX: 13,
            textMarginY: 14));
        button.AddThemeFontSizeOverride("font_size", 13);
        button.AddThemeColorOverride("font_color", new Color(0.94f, 0.86f, 0.66f, 1f));
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_focus_color", Colors.White);
        button.AddThemeConstantOverride("h_separation", 14);
    }

    /// <summary>
    /// Default rarity falls back to the plain button style. Every other rarity gets its colour from
    /// PassiveRarityColors as a width-3 border.
    /// </summary>
    private static void ApplyPassiveRarityVisual(Button button, PassiveRarity rarity)
    {
        if (rarity == PassiveRarity.Default)
        {
            StyleButton(button);
            return;
        }

        ApplyChoiceBorderVisual(button, PassiveRarityColors[rarity], borderWidth: 3);
    }

    /// <summary>
    /// A mythic oath is always red with width 3 whatever its level. Other ids take their colour
    /// from the level and use width 3 above level 1; for example, level 3 gives blue at width 3.
    /// </summary>
    private static void ApplyUpgradeLevelVisual(Button button, string id, int offerLevel)
    {
        var border = IsMythicOath(id)
            ? PassiveRarityColors[PassiveRarity.Red]
            : UpgradeLevelBorderColor(offerLevel);
        var borderWidth = IsMythicOath(id) || offerLevel > 1 ? 3 : 1;
        ApplyChoiceBorderVisual(button, border, borderWidth);
    }

    /// <summary>
    /// Level 1 and below, including 0 and negatives, gets the default colour. Level 5 and above
    /// gets red.
    /// </summary>
    private static Color UpgradeLevelBorderColor(int level)
    {
        return level switch
        {
            <= 1 => PassiveRarityColors[PassiveRarity.Default],
            2 => PassiveRarityColors[PassiveRarity.Green],
            3 => PassiveRarityColors[PassiveRarity.Blue],
            4 => PassiveRarityColors[PassiveRarity.Purple],
            _ => PassiveRarityColors[PassiveRarity.Red]
        };
    }

    /// <summary>
    /// Hover lightens the border by 0.12 and widens it by one. Pressed widens it but keeps the
    /// colour. Both are capped at 4, so a width of 3 becomes 4 and a width of 4 stays 4.
    /// </summary>
    private static void ApplyChoiceBorderVisual(Button button, Color border, int borderWidth)
    {
        button.AddThemeStyleboxOverride("normal", ButtonStyle(
            new Color(0.045f, 0.048f, 0.04f, 0.94f),
            border,
            borderWidth));
        button.AddThemeStyleboxOverride("hover", ButtonStyle(
            new Color(0.075f, 0.075f, 0.052f, 0.98f),
            Lighten(border, 0.12f),
            Math.Min(borderWidth + 1, 4)));
        button.AddThemeStyleboxOverride("pressed", ButtonStyle(
            new Color(0.1f, 0.085f, 0.045f, 1f),
            border,
            Math.Min(borderWidth + 1, 4)));
        button.AddThemeColorOverride("font_color", new Color(0.96f, 0.88f, 0.68f, 1f));
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeFontSizeOverride("font_size", 15);
    }
}
