/*
 * Builds the in-run HUD text and button states: the phase-dependent status and lore lines, the
 * champion line, ability and technique buttons, the run-menu controls and a damage meter rendered
 * as BBCode. UpdateHud fills the labels and then, unless told not to, calls
 * UpdateAutomationButtons, which refreshes counters and menu buttons and ends with
 * UpdateDamageMeter and UpdateBossVowTracker. The meter reads either the wave dictionaries or the
 * run dictionaries, picked by _damageMeterCurrentWave, and draws one of three layouts: empty,
 * minimized, or the sources or types list. Each toggle flips one flag and redraws the meter at
 * once, so the meter's look is driven by those shared fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Godot.Control
{
    /// <summary>
    /// Flips between DPS and total values and redraws right away, so the button text and the
    /// numbers change together without waiting for the next HUD refresh.
    /// </summary>
    private void ToggleDamageMeterMode()
    {
        _damageMeterShowsDps = !_damageMeterShowsDps;
        PlaySfx("ui.menu.tab", 1f, .04);
        UpdateDamageMeter();
    }

    /// <summary>
    /// Switches the meter between current-wave and whole-run dictionaries; the redraw re-selects
    /// all four dictionaries, the elapsed time and the total from this one flag.
    /// </summary>
    private void ToggleDamageMeterScope()
    {
        _damageMeterCurrentWave = !_damageMeterCurrentWave;
        PlaySfx("ui.menu.tab", 1f, .04);
        UpdateDamageMeter();
    }

    /// <summary>
    /// Unlike the other two meter toggles, this one plays no sound; it only changes the flag and
    /// redraws.
    /// </summary>
    private void ToggleDamageMeterMinimized()
    {
        _damageMeterMinimized = !_damageMeterMinimized;
        UpdateDamageMeter();
    }

    /// <summary>
    /// Looks buttons up by node name anywhere under root, so the same method serves any options
    /// screen; a button that is missing or is not a Button is skipped without error.
    /// </summary>
    private void UpdateDisplayOptionButtons(Godot.Node root)
    {
        SetToggleButton(root, "DamageNumbersToggleButton", "Damage Numbers", _showDamageNumbers);
        SetToggleButton(root, "CombatClarityToggleButton", "Combat Clarity", _combatClarityMode);
        SetToggleButton(root, "ColorblindStatusButton", "Status Shape Markers", _colorblindStatusMode);
        SetToggleButton(root, "SkipRewardAnimationsButton", "Skip Reward Animations", _skipRewardAnimationsByDefault);

        // The recursive search with owned set to false also finds buttons that were created in
        // code and have no owner.
        if (root.FindChild("GameSpeedOptionButton", true, false) is Godot.Button speedButton)
        {
            speedButton.Text = $"Game Speed: {GameSpeedText()}";
        }
    }

    /// <summary>
    /// Nothing is refreshed until _automationToggleRow exists. That includes the damage meter and
    /// boss vow tracker, because their calls sit at the end of this method.
    /// </summary>
    private void UpdateAutomationButtons()
    {
        if (_automationToggleRow == null)
        {
            return;
        }

        ApplyResponsiveCombatHud();

        if (_damageCounterLabel != null)
        {
            _damageCounterLabel.Text = $"Damage {FormatCompactNumber(_totalDamageDealt)}";
        }

        if (_killCounterLabel != null)
        {
            _killCounterLabel.Text = $"Kills {FormatCompactNumber(_kills)}";
        }

        // The pressed state and label follow IsRunMenuOpen, so the same button reads "Menu" while
        // fighting and "Resume" while the menu is open.
        if (_runMenuButton != null)
        {
            _runMenuButton.ButtonPressed = IsRunMenuOpen();
            _runMenuButton.Text = IsRunMenuOpen() ? "Resume" : "Menu";
            ApplyButtonVisual(_runMenuButton, "talent.core", IsRunMenuOpen() ? "Resume the battle." : "Open the run menu. The battle pauses while this menu is open.", true);
        }

        UpdateSpeedButton(_speedButton);
        UpdateSpeedButton(_pauseSpeedButton);
        if (_pauseMenuLayer != null)
        {
            SetToggleButton(_pauseMenuLayer, "RunDamageNumbersToggleButton", "Damage Numbers", _showDamageNumbers);
            SetToggleButton(_pauseMenuLayer, "CombatClarityToggleButton", "Combat Clarity", _combatClarityMode);
        }
        if (_runMenuStatsText != null)
        {
            _runMenuStatsText.Text = RunMenuStatsText();
        }
        // Ending a run takes two presses. _endRunConfirmPending marks the armed state, and the
        // button shows it through its pressed look and its "Confirm End Run" text.
        if (_endRunButton != null)
        {
            _endRunButton.ButtonPressed = _endRunConfirmPending;
            _endRunButton.Text = _endRunConfirmPending ? "Confirm End Run" : "End Run";
            ApplyButtonVisual(_endRunButton, "talent.end_run", "End Run: press once to arm, press Confirm End Run to finish the run and bank clan XP. This always requires double confirmation.", true);
        }

        UpdateDamageMeter();
        UpdateBossVowTracker();
    }

    /// <summary>
    /// Builds the run menu summary. Before the pick, Auto entries and entries that are not positive
    /// are dropped; the largest remaining value wins. For example, {Projectile: 300, another type:
    /// 120} gives Projectile 300. When nothing is left, FirstOrDefault returns a default pair whose
    /// Value is 0.
    /// </summary>
    private string RunMenuStatsText()
    {
        KeyValuePair<FortDamageCategory, float> topCategory = _waveDamageByCategory
            .Where(item => item.Key != FortDamageCategory.Auto && item.Value > 0f)
            .OrderByDescending(item => item.Value)
            .FirstOrDefault();
        KeyValuePair<FortDamageType, float> topType = _waveDamageByType
            .Where(item => item.Key != FortDamageType.Auto && item.Value > 0f)
            .OrderByDescending(item => item.Value)
            .FirstOrDefault();
        // The check on Value rather than on the key catches the empty case, because the default
        // pair carries whatever the enum's default key is, alongside a value of 0.
        string topTypeText = topType.Value <= 0f
            ? "[color=#8ea0a8]none yet[/color]"
            : $"[color={ColorHex(DamageNumberColor(topType.Key))}]{FortDamageTypeName(topType.Key)}[/color] {FormatCompactNumber(topType.Value)}";
        string topCategoryText = topCategory.Value <= 0f
            ? "none yet"
            : $"{FortDamageCategoryName(topCategory.Key)} {FormatCompactNumber(topCategory.Value)}";
        // Fort HP is rounded up, so 0.4 HP shows as 1 rather than 0. Text that comes from vows and
        // summaries is escaped because the label parses BBCode, while the fixed color tags are
        // left as markup.
        return $"[b]Wave {_wave}[/b]  Fort {Math.Ceiling(_fortHp)}/{Math.Ceiling(_fortMaxHp)}\n" +
               $"Build: [color=#d8c38a]{BuildIdentity()}[/color]\n" +
               $"Top category: {topCategoryText} | Top type: {topTypeText}\n" +
               $"Starting Vow: {EscapeBbcode(CurrentVow().Name)} | Rerolls {_rerolls}\n" +
               $"{EscapeBbcode(BossVowRunSummary())}\n" +
               $"{EscapeBbcode(OghamRunSummary())}";
    }

    /// <summary>
    /// Shows the meter only during Playing with the run menu closed. When hidden, it returns before
    /// touching the text, so the old text stays until the meter is shown again.
    /// </summary>
    private void UpdateDamageMeter()
    {
        if (_damageMeterLayer == null)
        {
            return;
        }

        _damageMeterLayer.Visible = _phase == GamePhase.Playing && !IsRunMenuOpen();
        if (!_damageMeterLayer.Visible)
        {
            return;
        }

        // Outside the scene tree there is no live viewport, so the stored ViewportSize is used
        // instead.
        Vector2 viewport = IsInsideTree() ? GetViewportRect().Size : ViewportSize;
        // The compact layout needs both a small screen and a minimized meter. For example,
        // 1024x768 with the meter minimized gives compact, but 1280x720 minimized does not,
        // because 720 is above 620 and 1280 is above 1100; that case uses the wider minimized
        // layout.
        bool compactMinimized = viewport.X <= 1100f || viewport.Y <= 620f ? _damageMeterMinimized : false;
        if (_damageMeterViewButton != null)
        {
            // In compact mode the view, mode and scope buttons hide, leaving only the minimize
            // button.
            _damageMeterViewButton.Visible = !compactMinimized;
            _damageMeterViewButton.Text = _damageMeterShowsSources ? "Sources" : "Types";
            _damageMeterViewButton.ButtonPressed = _damageMeterShowsSources;
            ApplyButtonVisual(_damageMeterViewButton, "upgrade.passive_oath_damage", "Toggle between damage source rows and damage type rows.", true);
            StripDamageMeterButtonIcon(_damageMeterViewButton);
        }
        if (_damageMeterModeButton != null)
        {
            _damageMeterModeButton.Visible = !compactMinimized;
            _damageMeterModeButton.Text = _damageMeterShowsDps ? "DPS" : "Total";
            _damageMeterModeButton.ButtonPressed = _damageMeterShowsDps;
            ApplyButtonVisual(_damageMeterModeButton, "upgrade.passive_oath_damage", "Toggle between damage per second and total damage.", true);
            StripDamageMeterButtonIcon(_damageMeterModeButton);
        }
        if (_damageMeterScopeButton != null)
        {
            _damageMeterScopeButton.Visible = !compactMinimized;
            _damageMeterScopeButton.Text = _damageMeterCurrentWave ? "Wave" : "Run";
            _damageMeterScopeButton.ButtonPressed = _damageMeterCurrentWave;
            ApplyButtonVisual(_damageMeterScopeButton, "talent.tree", "Toggle between current wave and full run damage.", true);
            StripDamageMeterButtonIcon(_damageMeterScopeButton);
        }
        if (_damageMeterMinimizeButton != null)
        {
            // The minimize button stays visible in every layout, so a minimized meter can always
            // be expanded again.
            _damageMeterMinimizeButton.Visible = true;
            _damageMeterMinimizeButton.Text = _damageMeterMinimized ? "+" : "-";
            _damageMeterMinimizeButton.ButtonPressed = _damageMeterMinimized;
            ApplyButtonVisual(_damageMeterMinimizeButton, "ui.confirm", _damageMeterMinimized ? "Expand the damage meter." : "Minimize the damage meter.", true);
            StripDamageMeterButtonIcon(_damageMeterMinimizeButton);
        }

        if (_damageMeterText == null)
        {
            return;
        }

        _damageMeterText.Visible = true;
        // Horizontal offsets give a panel 224 units wide in compact mode (-236 to -12) and 328
        // wide otherwise (-346 to -18). The compact panel also starts higher, at top 76 instead of
        // 292.
        _damageMeterLayer.OffsetLeft = compactMinimized ? -236f : -346f;
        _damageMeterLayer.OffsetRight = compactMinimized ? -12f : -18f;
        _damageMeterLayer.OffsetTop = compactMinimized ? 76f : 292f;
        _damageMeterText.CustomMinimumSize = compactMinimized
            ? new Vector2(196f, 36f)
            : _damageMeterMinimized
                ? new Vector2(290f, 36f)
                : new Vector2(290f, 112f);
        // Panel heights follow from top and bottom: compact 166-76=90, minimized 424-292=132, full
        // 534-292=242. These match the taller minimum text size used only when the meter is fully
        // expanded.
        _damageMeterLayer.OffsetBottom = compactMinimized ? 166f : _damageMeterMinimized ? 424f : 534f;
        // All four dictionaries are chosen from the same flag, so rows, shares and the heading
        // never mix wave data with run data.
        Dictionary<string, float> sourceValues = _damageMeterCurrentWave ? _waveDamageBySource : _damageBySource;
        Dictionary<FortDamageType, float> typeValues = _damageMeterCurrentWave ? _waveDamageByType : _damageByType;
        Dictionary<(string Source, FortDamageType Type), float> sourceTypeValues = _damageMeterCurrentWave
            ? _waveDamageBySourceType
            : _damageBySourceType;
        Dictionary<(string Source, FortDamageCategory Category), float> sourceCategoryValues = _damageMeterCurrentWave
            ? _waveDamageBySourceCategory
            : _damageBySourceCategory;
        // Elapsed time is held at 1 second or more, so early DPS never divides by zero or a tiny
        // number. For example, 50 damage after 0.2 s shows 50/s, not 250/s.
        float elapsed = Math.Max(1f, _damageMeterCurrentWave ? _waveElapsedSeconds : _runElapsedSeconds);
        float total = _damageMeterCurrentWave ? _waveDamageDealt : _totalDamageDealt;
        // In wave scope during a realm shift fight, the heading says "Realm Shift" instead of
        // "Wave".
        string scopeLabel = _damageMeterCurrentWave ? (_realmShiftFightActive ? "Realm Shift" : "Wave") : "Run";
        string heading = $"{scopeLabel} {(_damageMeterShowsDps ? "DPS" : "Damage")}: {FormatCompactNumber(_damageMeterShowsDps ? total / elapsed : total)}";
        // Counts as empty when no source has positive damage and no non-Auto type does. Damage
        // recorded only under the Auto type, with no source, still shows "No damage recorded yet."
        if (!sourceValues.Any(item => item.Value > 0f) && !typeValues.Any(item => item.Key != FortDamageType.Auto && item.Value > 0f))
        {
            _damageMeterText.Text = $"[b]{heading}[/b]\n[color=#8ea0a8]No damage recorded yet.[/color]";
            return;
        }

        // Minimized takes priority over the Sources/Types choice; that choice is only read when
        // the meter is expanded.
        if (_damageMeterMinimized)
        {
            _damageMeterText.Text = BuildDamageMeterCompactText(heading, sourceValues, typeValues, sourceTypeValues, sourceCategoryValues, elapsed, total);
            return;
        }

        _damageMeterText.Text = _damageMeterShowsSources
            ? BuildDamageMeterSourcesText(heading, sourceValues, sourceTypeValues, sourceCategoryValues, elapsed, total)
            : BuildDamageMeterTypesText(heading, typeValues, sourceTypeValues, elapsed, total);
    }

    /// <summary>
    /// One source row: a colored profile chip, the label passed through CompactMeterLabel with a
    /// limit of 18, the value, and a gray share. The label is escaped after shortening, because it
    /// can hold text that BBCode would otherwise parse.
    /// </summary>
    private static string DamageMeterSourceLine(string label, FortDamageCategory category, FortDamageType type, float value, float share, bool showsDps)
    {
        string typeColor = type == FortDamageType.Auto ? "#8ea0a8" : ColorHex(DamageNumberColor(type));
        return $"[color={typeColor}]{DamageMeterProfileChipName(category, type)}[/color] {EscapeBbcode(CompactMeterLabel(label, 18))} {DamageMeterValue(value, showsDps)} [color=#8ea0a8]{DamageMeterShare(share)}[/color]";
    }

    /// <summary>
    /// One type row. Auto is shown as gray "Other", and the list of contributing sources goes last
    /// with a limit of 25.
    /// </summary>
    private static string DamageMeterTypeLine(FortDamageType type, float value, float share, string sources, bool showsDps)
    {
        string typeColor = type == FortDamageType.Auto ? "#8ea0a8" : ColorHex(DamageNumberColor(type));
        string label = type == FortDamageType.Auto ? "Other" : DamageMeterTypeChipName(type);
        return $"[color={typeColor}]{label}[/color] {DamageMeterValue(value, showsDps)} [color=#8ea0a8]{DamageMeterShare(share)}[/color] {EscapeBbcode(CompactMeterLabel(sources, 25))}";
    }

    /// <summary>
    /// Shortens the two long names to fit the chip; every other type uses its full display name.
    /// </summary>
    private static string DamageMeterTypeChipName(FortDamageType type)
    {
        return type switch
        {
            FortDamageType.Auto => "Other",
            FortDamageType.Projectile => "Proj",
            _ => FortDamageTypeName(type)
        };
    }

    private static string DamageMeterCategoryChipName(FortDamageCategory category)
    {
        return category switch
        {
            FortDamageCategory.Auto => "Other",
            FortDamageCategory.Projectile => "Proj",
            _ => FortDamageCategoryName(category)
        };
    }

    /// <summary>
    /// A category of Auto falls back to the type chip alone, which is "Other" when both are Auto. A
    /// type of Auto shows the category chip alone. Otherwise both appear as "Category/Type", for
    /// example "Proj/Proj" when both are Projectile.
    /// </summary>
    private static string DamageMeterProfileChipName(FortDamageCategory category, FortDamageType type)
    {
        if (category == FortDamageCategory.Auto)
        {
            return DamageMeterTypeChipName(type);
        }

        return type == FortDamageType.Auto
            ? DamageMeterCategoryChipName(category)
            : $"{DamageMeterCategoryChipName(category)}/{DamageMeterTypeChipName(type)}";
    }

    /// <summary>
    /// The DPS form adds "/s" to the same compact number, so both modes share one number format.
    /// </summary>
    private static string DamageMeterValue(float value, bool showsDps)
    {
        return showsDps ? $"{FormatCompactNumber(value)}/s" : FormatCompactNumber(value);
    }

    /// <summary>
    /// Share is clamped to 0–9.99, so the widest value is 999%. MathF.Round defaults to rounding
    /// halves to even, so 0.456 gives 46% and 0.125 gives 12%.
    /// </summary>
    private static string DamageMeterShare(float share)
    {
        return $"{MathF.Round(Math.Clamp(share, 0f, 9.99f) * 100f)}%";
    }

    /// <summary>
    /// Sets the pressed state and the "Label: On/Off" text together, so the two always agree; names
    /// that do not match a Button are ignored.
    /// </summary>
    private static void SetToggleButton(Godot.Node root, string name, string label, bool enabled)
    {
        if (root.FindChild(name, true, false) is not Godot.Button button)
        {
            return;
        }

        button.ButtonPressed = enabled;
        button.Text = $"{label}: {OnOff(enabled)}";
    }

    private static string OnOff(bool enabled)
    {
        return enabled ? "On" : "Off";
    }

    /// <summary>
    /// The id match ignores case; it returns null when no definition matches.
    /// </summary>
    private static ControlDefinition? ControlDefinitionById(string id)
    {
        return ControlDefinitions.FirstOrDefault(definition => definition.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An unassigned key shows as "Unbound" rather than the enum name "None".
    /// </summary>
    private static string KeyDisplay(Key key)
    {
        return key == Key.None ? "Unbound" : key.ToString();
    }

    /// <summary>
    /// Styles the button before it joins the container and subscribes the given action once, so
    /// every call adds one new button with one handler.
    /// </summary>
    private Godot.Button AddHudAbilityButton(Godot.HBoxContainer root, string name, Action action)
    {
        Godot.Button button = new Godot.Button
        {
            Name = name,
            CustomMinimumSize = new Vector2(160f, 36f),
            AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart
        };
        StyleButton(button);
        button.Pressed += action;
        root.AddChild(button, false, Godot.Node.InternalMode.Disabled);
        return button;
    }

    /// <summary>
    /// The cooldown is rounded up, so 2.1 seconds shows "(3)". A zero or negative cooldown shows
    /// the bare name.
    /// </summary>
    private static string AbilityButtonText(string name, double cooldown)
    {
        return cooldown <= 0d ? name : $"{name} ({Math.Ceiling(cooldown):0})";
    }

    /// <summary>
    /// Passing false refreshes only the labels and ability buttons and skips
    /// UpdateAutomationButtons, which also skips the damage meter and boss vow tracker.
    /// </summary>
    private void UpdateHud(bool refreshAutomation = true)
    {
        if (_hudLabel == null || _loreLabel == null)
        {
            return;
        }

        // The first matching arm wins. The guarded Upgrade arms (opening oath, fortification,
        // realm echo) must come before the plain Upgrade arm. The `_ when` arms cover every phase
        // not listed above, including Playing, in this priority: realm shift, event, rival,
        // several bosses, single boss, then the endless wave line.
        _hudLabel.Text = _phase switch
        {
            GamePhase.Victory => $"VICTORY - {_clan.FortName} held through wave {_wave}",
            GamePhase.Defeat => _runEndedByChoice ? $"END RUN - {_clan.FortName} stands down by oath" : $"DEFEAT - {_clan.FortName} has fallen",
            GamePhase.Upgrade when _preWaveUpgradeActive =>
                $"OPENING OATH before Wave 1 | Choose 1 upgrade | Starting Embers next: {_pendingStartingEmbers} | {LuckText()}",
            GamePhase.Upgrade when _fortDefenseRewardActive =>
                $"FORTIFICATION after Wave {_wave} | Wall Segments {WallSegmentCountForSmoke} | Oath Embers {_embers} | {LuckText()}",
            GamePhase.Upgrade when _realmShiftRewardActive =>
                $"REALM ECHO after Wave {_wave} | Choose 1 echo | Oath Embers {_embers} | {LuckText()}",
            GamePhase.Upgrade =>
                $"Upgrade after Wave {_wave} | Fort {Math.Ceiling(_fortHp)}/{Math.Ceiling(_fortMaxHp)}{WallHudText()} | Oath Embers {_embers} | {LuckText()}{BossVowHudText()}",
            GamePhase.PreWaveScouting =>
                $"SCOUTING before Wave {_scoutedWave} | Choose preparation | Fort {Math.Ceiling(_fortHp)}/{Math.Ceiling(_fortMaxHp)}{WallHudText()} | {LuckText()}",
            GamePhase.MajorUpgrade =>
                $"MAJOR OATH - {BossNameForWave(_wave)} defeated | Fort {Math.Ceiling(_fortHp)}/{Math.Ceiling(_fortMaxHp)} | {LuckText()}{BossVowHudText()}",
            GamePhase.BossVow =>
                $"BOSS VOW - choose 1 after Wave {_wave} | Fort {Math.Ceiling(_fortHp)}/{Math.Ceiling(_fortMaxHp)} | {LuckText()}{BossVowHudText()}",
            GamePhase.NamedEnemyFate =>
                $"NAMED ENEMY - choose fate after Wave {_wave} | Fort {Math.Ceiling(_fortHp)}/{Math.Ceiling(_fortMaxHp)} | {LuckText()}{BossVowHudText()}",
            _ when _realmShiftFightActive =>
                $"REALM SHIFT - {FortDefenseRealmShiftCatalog.GetRealm(_currentRealmShiftId).DisplayName} after Wave {_wave} | Enemies {_spawnedThisWave}/{CurrentRealmShiftEnemyTarget()} | Fort {Math.Ceiling(_fortHp)}/{Math.Ceiling(_fortMaxHp)}{WallHudText()}{BossVowHudText()}",
            _ when _eventFightActive =>
                $"EVENT - {EventName(_currentEventId)} after Wave {_wave} | Enemies {_spawnedThisWave}/{EventEnemiesForWave(_wave)} | {LuckText()} | Fort {Math.Ceiling(_fortHp)}/{Math.Ceiling(_fortMaxHp)}{WallHudText()}{BossVowHudText()}",
            _ when _rivalFightActive && _currentRivalChampion != null =>
                $"RIVAL OATH Wave {_wave}: {_currentRivalChampion.DisplayName} {Math.Ceiling(Math.Max(0f, _currentRivalChampion.Hp))}/{Math.Ceiling(_currentRivalChampion.MaxHp)} | Allies {_alliedChampions.Count} | {LuckText()} | Fort {Math.Ceiling(_fortHp)}/{Math.Ceiling(_fortMaxHp)}{WallHudText()}{BossVowHudText()}",
            _ when _bossFightActive && _activeBosses.Count > 1 =>
                $"BOSS Wave {_wave}: {_activeBosses.Count} bosses remain | Adds {_enemies.Count(enemy => !enemy.IsBoss && !enemy.IsBossObjective)} | {LuckText()} | Fort {Math.Ceiling(_fortHp)}/{Math.Ceiling(_fortMaxHp)}{BossMechanicHudText()}{WallHudText()}{BossVowHudText()}",
            _ when _bossFightActive && _currentBoss != null =>
                $"BOSS Wave {_wave}: {_currentBoss.DisplayName} {Math.Ceiling(Math.Max(0f, _currentBoss.Hp))}/{Math.Ceiling(_currentBoss.MaxHp)} | Adds {_enemies.Count(enemy => !enemy.IsBoss && !enemy.IsBossObjective)} | {LuckText()} | Fort {Math.Ceiling(_fortHp)}/{Math.Ceiling(_fortMaxHp)}{BossMechanicHudText()}{WallHudText()}{BossVowHudText()}",
            _ =>
                $"Wave {_wave} (Endless) · {CurrentChapterDisplayName()} | Best {BestWaveForClan(_clan.Id)} | {LuckText()} | Fort {Math.Ceiling(_fortHp)}/{Math.Ceiling(_fortMaxHp)}{WallHudText()} | Oath Embers {_embers} | Enemies {_enemies.Count} | Allies {_alliedChampions.Count}{(IsRaidActive ? " | Raid" : string.Empty)}{BossVowHudText()}"
        };
        // During Playing, a live boss vow alert outranks every fight-specific lore line, while a
        // wall breach alert only shows when no realm shift, event, rival, boss or raid is active.
        _loreLabel.Text = _phase switch
        {
            GamePhase.Playing when _bossVowAlertTimer > 0d => _bossVowAlertText,
            GamePhase.Playing when _realmShiftFightActive => FortDefenseRealmShiftCatalog.GetRealm(_currentRealmShiftId).Lore,
            GamePhase.Playing when _eventFightActive => EventLore(_currentEventId),
            GamePhase.Playing when _rivalFightActive && _rivalClan != null => $"{_rivalClan.DisplayName} challenges the fort by oath. Defeat {_rivalClan.Champion.Name} and they may join the Fifth Peace.",
            GamePhase.Playing when _bossFightActive => $"{BossNameForWave(_wave)} batters Dún Críoch. Lesser enemies will keep coming until the boss falls.",
            GamePhase.Playing when IsRaidActive => $"{_currentRaidName} test the border under a disputed oath; drive them off without making them simple villains.",
            GamePhase.Playing when _wallBreachAlertTimer > 0d => _wallBreachAlertText,
            GamePhase.Playing when _activeScoutingWave == _wave && !string.IsNullOrEmpty(_lastScoutingChoiceText) => _lastScoutingChoiceText,
            GamePhase.Playing => CurrentChapterContext(),
            GamePhase.Upgrade when _preWaveUpgradeActive => "Choose one opening upgrade before the first enemy wave. Your clan's normal starting embers are granted after this choice.",
            GamePhase.Upgrade when _fortDefenseRewardActive => "Every fourth held wave becomes a fortification phase: build walls, outworks, traps, and repair systems before the next assault.",
            GamePhase.Upgrade when _realmShiftRewardActive => "The fort held inside a liminal realm. Choose a Realm Echo before the next counted wave.",
            GamePhase.Upgrade when !string.IsNullOrEmpty(_lastScoutingChoiceText) => _lastScoutingChoiceText,
            GamePhase.Upgrade when !string.IsNullOrEmpty(_lastEventRewardText) => $"{_lastEventRewardText}. {EventRewardFollowup()}",
            GamePhase.Upgrade when !string.IsNullOrEmpty(_lastRecruitmentText) => $"{_lastRecruitmentText}. Champion upgrades now strengthen every allied champion.",
            GamePhase.Upgrade => "Spend Oath Embers on defenses. Mercy and memory are defenses, too.",
            GamePhase.PreWaveScouting => _currentScoutingReport?.Summary ?? "The watch-stone shows the next wave. Choose how the fort answers before the horns sound.",
            GamePhase.MajorUpgrade => "A boss oath breaks. Choose one major fort or champion power before the next chapter begins.",
            GamePhase.BossVow => "The boss is defeated, but victory asks a price. Swear one vow: its boon lasts while unbroken, and its burden remains even if the vow breaks.",
            GamePhase.NamedEnemyFate => "A true-name enemy lies beaten. Slaying them grants passive power; sparing them lets them fight beside the fort until enemies kill them.",
            GamePhase.Victory => "The fort holds. The Fifth Peace has one more dawn, and old oaths bend toward mercy.",
            GamePhase.Defeat => _runEndedByChoice ? "The banner lowers by choice. Lessons, names, and earned XP return to the clan." : "The palisade breaks. In Tír Idir, a lost name is never merely a statistic.",
            _ => _clan.PassiveText
        };
        // With allies present, their champion names are added after the fort signature, in the
        // order of _alliedChampions.
        if (_championLabel != null)
        {
            _championLabel.Text = _alliedChampions.Count == 0
                ? $"{ChampionName} - {ChampionRole} | Fort: {FortSignatureHudText()}"
                : $"{ChampionName} - {ChampionRole} | Fort: {FortSignatureHudText()} | Allied champions: {string.Join(", ", _alliedChampions.Select(ally => ally.Clan.Champion.Name))}";
        }

        // Both buttons must exist before either is updated, so a HUD with only one of them leaves
        // both untouched.
        if (_abilityOneButton != null && _abilityTwoButton != null)
        {
            _abilityOneButton.Text = ControllerHudHint(ControlAction.AbilityOne) + AbilityButtonText(_clan.Champion.AbilityOneName, _abilityOneCooldown);
            _abilityTwoButton.Text = ControllerHudHint(ControlAction.AbilityTwo) + AbilityButtonText(_clan.Champion.AbilityTwoName, _abilityTwoCooldown);
            ApplyButtonVisual(_abilityOneButton, AbilityIconKey(1), AbilityDescription(1), true);
            ApplyButtonVisual(_abilityTwoButton, AbilityIconKey(2), AbilityDescription(2), true);
            // Outside Playing, or while its cooldown runs, each button is disabled, even though
            // its text still shows the remaining seconds.
            _abilityOneButton.Disabled = _phase != GamePhase.Playing || _abilityOneCooldown > 0d;
            _abilityTwoButton.Disabled = _phase != GamePhase.Playing || _abilityTwoCooldown > 0d;
        }

        if (_abilityThreeButton != null)
        {
            // The third ability stays hidden and disabled until the "third_skill" major upgrade
            // has at least one level.
            _abilityThreeButton.Visible = _majorUpgradeLevels["third_skill"] > 0;
            _abilityThreeButton.Text = ControllerHudHint(ControlAction.AbilityThree) + AbilityButtonText("Fifth Peace", _abilityThreeCooldown);
            ApplyButtonVisual(_abilityThreeButton, AbilityIconKey(3), AbilityDescription(3), true);
            _abilityThreeButton.Disabled = _phase != GamePhase.Playing || _abilityThreeCooldown > 0d || _majorUpgradeLevels["third_skill"] <= 0;
        }

        UpdateTechniqueButton(_techniqueOneButton, 1);
        UpdateTechniqueButton(_techniqueTwoButton, 2);
        UpdateTechniqueButton(_techniqueThreeButton, 3);

        if (refreshAutomation)
        {
            UpdateAutomationButtons();
        }
    }

    /// <summary>
    /// Technique slots appear only once the clan's matching upgrade has a level. An empty upgrade
    /// id counts as level 0, which hides the button.
    /// </summary>
    private void UpdateTechniqueButton(Godot.Button button, int slot)
    {
        if (button == null)
        {
            return;
        }

        string upgradeId = ClanAbilityId(_clan.Id, slot);
        int level = string.IsNullOrEmpty(upgradeId) ? 0 : _championUpgradeLevels.GetValueOrDefault(upgradeId);
        button.Visible = level > 0;
        if (level <= 0)
        {
            return;
        }

        // A missing timer reads as 0, so a newly unlocked technique is ready at once.
        double cooldown = _clanAbilityTimers.GetValueOrDefault(upgradeId);
        // Any slot other than 1 or 2 maps to the third technique's controller hint.
        ControlAction action = slot switch
        {
            1 => ControlAction.TechniqueOne,
            2 => ControlAction.TechniqueTwo,
            _ => ControlAction.TechniqueThree
        };
        button.Text = ControllerHudHint(action) + AbilityButtonText($"{slot}: {UpgradeName(upgradeId)}", cooldown);
        button.Disabled = _phase != GamePhase.Playing || cooldown > 0d;
        ApplyButtonVisual(button, UpgradeIcon(upgradeId), UpgradeTooltipText(upgradeId), true);
    }

    /// <summary>
    /// Clears all pre-wave scouting state and hides the panel. _activeScoutingWave becomes -1, so
    /// the lore line's scouting test stops matching any non-negative wave and the old choice text
    /// is no longer shown.
    /// </summary>
    private void ResetPreWaveScoutingRunState()
    {
        _preWaveScoutingActive = false;
        _scoutedWave = 0;
        _activeScoutingWave = -1;
        _activeScoutingChoiceId = string.Empty;
        _activeScoutingThreat = PreWaveScoutingThreatKind.None;
        _lastScoutingChoiceText = string.Empty;
        _currentScoutingReport = null;
        _currentScoutingChoices.Clear();
        HidePreWaveScoutingPanel();
    }
}
