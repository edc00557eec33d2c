/*
 * Runs the boss vow system and builds the enemy summary shown beside it. Each sworn vow, held in
 * _bossVows, grants player boons only while unbroken, and always adds enemy burdens that grow by
 * its BrokenThreatMultiplier once broken. Vows break through UpdateBossVows, which checks fort
 * health thresholds each frame, or through BreakBossVowsForDamageType; both go through
 * BreakBossVows, which marks vows, raises an alert and refreshes the HUD. The Oath Ledger tracker
 * renders vow status, boons, burdens and the cached wave enemy profile. CacheWaveEnemyProfile
 * fills that profile by sampling enemies from a factory and storing weighted averages in
 * _currentWaveEnemyProfileText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Grants the one-off parts of a vow when it is chosen, as opposed to the ongoing multipliers
    /// below. FortHealthBonus is a fraction of the current maximum. With max 1000, hp 700 and a
    /// bonus of 0.2, the maximum becomes 1200 and hp becomes 900. Walls gain only the amount by
    /// which their maximum rose. With a previous max of 400, a new max of 460 and hp 300, hp
    /// becomes 360.
    /// </summary>
    private void ApplyBossVowImmediateBoon(BossVowDefinition vow)
    {
        if (vow.FortHealthBonus > 0)
        {
            // Computed from the maximum before it is raised, so the bonus does not compound with
            // itself.
            var bonusHealth = _fortMaxHp * vow.FortHealthBonus;
            _fortMaxHp += bonusHealth;
            _fortHp = Math.Min(_fortMaxHp, _fortHp + bonusHealth);
        }

        if (vow.HealFortPercent > 0)
        {
            // Healing goes through RepairFort after the health bonus, so the percentage applies to
            // the already raised maximum.
            RepairFort(_fortMaxHp * vow.HealFortPercent);
        }

        if (vow.WallHealthBonus > 0 && _wallSegments.Count > 0)
        {
            foreach (var segment in _wallSegments)
            {
                var previousMax = segment.MaxHp;
                // Math.Max keeps a segment's maximum from dropping if the ring value is lower than
                // what it already has.
                segment.MaxHp = Math.Max(segment.MaxHp, WallSegmentMaxHp(segment.Ring));
                segment.Hp = Math.Min(segment.MaxHp, segment.Hp + Math.Max(0, segment.MaxHp - previousMax));
            }
        }
    }

    /// <summary>
    /// Chooses a vow automatically for a simulated run. The highest BossVowSimulationScore wins.
    /// Ties are settled by a stable hash of plan, wave and vow id, so the same plan on the same
    /// wave always picks the same vow. If there are no choices, FirstOrDefault yields null and
    /// nothing is applied. The upgrade panel is rendered before _currentBossVowChoices is read.
    /// </summary>
    private void ApplySimulationBossVow(string plan)
    {
        RenderUpgradePanel();
        var scoredVow = _currentBossVowChoices
            .OrderByDescending(vowId => BossVowSimulationScore(FortDefenseBossVowCatalog.Get(vowId), plan))
            .ThenBy(vowId => StableChoiceHash($"{plan}:boss-vow:{_wave}:{vowId}"))
            .FirstOrDefault();
        if (!string.IsNullOrEmpty(scoredVow))
        {
            ApplyBossVowChoice(scoredVow);
        }
    }

    /// <summary>
    /// Scores a vow for a named plan. General offensive bonuses always count, and plan keywords
    /// (case-sensitive, ordinal substrings) add matching bonuses a second time. For example,
    /// ProjectileDamageBonus counts twice for a plan containing "Projectile". Enemy bonuses are
    /// subtracted at face value, ignoring BrokenThreatMultiplier. Example: DamageBonus 0.1,
    /// RepairBonus 0.2 and EnemyHealthBonus 0.15 score 0.15 for a plan containing "Wall", and -0.05
    /// otherwise.
    /// </summary>
    private static float BossVowSimulationScore(BossVowDefinition vow, string plan)
    {
        var boon = vow.DamageBonus
            + vow.ProjectileDamageBonus
            + vow.MeleeDamageBonus
            + vow.SpellPotencyBonus
            + vow.CriticalChanceBonus
            + vow.EliteDamageBonus
            + vow.StatusDurationBonus;
        if (plan.Contains("Fort", StringComparison.Ordinal) || plan.Contains("Wall", StringComparison.Ordinal))
        {
            boon += vow.RepairBonus + vow.FortHealthBonus + vow.WallHealthBonus + vow.WallThornsBonus;
        }

        if (plan.Contains("Projectile", StringComparison.Ordinal))
        {
            boon += vow.ProjectileDamageBonus + vow.ProjectileSpeedBonus;
        }

        if (plan.Contains("Frost", StringComparison.Ordinal) || plan.Contains("Status", StringComparison.Ordinal))
        {
            boon += vow.SpellPotencyBonus + vow.AoeRadiusBonus;
        }

        if (plan.Contains("Troop", StringComparison.Ordinal) || plan.Contains("Wolf", StringComparison.Ordinal))
        {
            boon += vow.MeleeDamageBonus + vow.CadenceBonus + vow.TroopDamageBonus + vow.TroopHealthBonus;
        }

        if (plan.Contains("Hybrid", StringComparison.Ordinal))
        {
            boon += vow.NamedAllyPowerBonus;
        }

        return boon
            - vow.EnemyCountBonus
            - vow.EnemyHealthBonus
            - vow.EnemyDamageBonus
            - vow.EnemySpeedBonus;
    }

    /// <summary>
    /// The alert timer counts down before the phase check, so it also expires outside active play.
    /// </summary>
    private void UpdateBossVows(double delta)
    {
        _bossVowAlertTimer = Math.Max(0, _bossVowAlertTimer - delta);
        // The _fortMaxHp guard also prevents dividing by zero on the next line.
        if (_phase != GamePhase.Playing || _bossVows.Count == 0 || _fortMaxHp <= 0)
        {
            return;
        }

        var healthRatio = _fortHp / _fortMaxHp;
        // Both thresholds are checked every frame, but BreakBossVows skips vows that are already
        // broken. Each vow therefore breaks and alerts at most once. At 20% health both calls run,
        // breaking half-threshold and quarter-threshold vows in that order.
        if (healthRatio < 0.5f)
        {
            BreakBossVows(BossVowBreachCondition.FortBelowHalf, "the fort fell below half health");
        }

        if (healthRatio < 0.25f)
        {
            BreakBossVows(BossVowBreachCondition.FortBelowQuarter, "the fort fell below a quarter health");
        }
    }

    /// <summary>
    /// Only vows whose breach condition matches and that are not yet broken are affected. Nothing
    /// here clears Broken, so a break is permanent for the run. The alert, sound and effect fire
    /// only when at least one vow newly broke.
    /// </summary>
    private void BreakBossVows(BossVowBreachCondition condition, string reason)
    {
        if (_bossVows.Count == 0)
        {
            return;
        }

        var broken = new List<string>();
        foreach (var state in _bossVows)
        {
            if (state.Broken || state.Definition.BreachCondition != condition)
            {
                continue;
            }

            state.Broken = true;
            state.BrokenReason = reason;
            broken.Add(state.Definition.Name);
            AppendDiagnosticLog($"boss_vow_broken:{state.Definition.Id}:{reason}");
        }

        if (broken.Count == 0)
        {
            return;
        }

        // The alert lists every vow broken by this call and stays up for 5.5 seconds while
        // UpdateBossVows counts it down.
        _bossVowAlertText = $"Broken vow: {string.Join(", ", broken)} - {reason}. Enemy burden increased.";
        _bossVowAlertTimer = 5.5;
        PlaySfx("vow.break", 1f, 0.35);
        AddVfx("vfx.oath_echo", FortPosition, 520, 1);
        // A forced HUD refresh is skipped while a simulation fast-forwards.
        if (!_simulationFastForward)
        {
            UpdateHud(true);
        }
    }

    /// <summary>
    /// Maps a damage type to its breach condition. Types with no matching condition map to null and
    /// break nothing.
    /// </summary>
    private void BreakBossVowsForDamageType(FortDamageType type)
    {
        var condition = type switch
        {
            FortDamageType.Fire => BossVowBreachCondition.FireDamage,
            FortDamageType.Frost => BossVowBreachCondition.FrostDamage,
            FortDamageType.Bleed => BossVowBreachCondition.BleedDamage,
            FortDamageType.Spirit => BossVowBreachCondition.SpiritDamage,
            _ => (BossVowBreachCondition?)null
        };

        if (condition is { } resolvedCondition)
        {
            BreakBossVows(resolvedCondition, $"{FortDamageTypeName(type)} damage was dealt");
        }
    }

    /// <summary>
    /// Scales a newly made enemy by the summed vow burdens, counting broken vows at their increased
    /// weight.
    /// </summary>
    private void ApplyBossVowEnemyModifiers(EnemyState enemy)
    {
        if (_bossVows.Count == 0)
        {
            return;
        }

        var healthMultiplier = BossVowEnemyHealthMultiplier();
        var damageMultiplier = BossVowEnemyDamageMultiplier();
        var speedMultiplier = BossVowEnemySpeedMultiplier();
        // Health is scaled only when the multiplier exceeds 1, and the current-to-max ratio is
        // kept. At 80/100 with a multiplier of 1.3, the enemy ends at 104/130. An enemy with no
        // maximum is treated as full. Hp never drops below 1.
        if (healthMultiplier > 1f)
        {
            var priorRatio = enemy.MaxHp <= 0 ? 1f : enemy.Hp / enemy.MaxHp;
            enemy.MaxHp *= healthMultiplier;
            enemy.Hp = Math.Max(1, enemy.MaxHp * priorRatio);
        }

        // Damage and speed are scaled unconditionally; with no vows affecting them, the multiplier
        // is 1.
        enemy.DamagePerSecond *= damageMultiplier;
        enemy.Speed *= speedMultiplier;
    }

    /// <summary>
    /// Each player multiplier is 1 plus the chosen bonus summed over unbroken vows, so breaking a
    /// vow removes its boon at once.
    /// </summary>
    private float BossVowDamageMultiplier() => BossVowPlayerMultiplier(vow => vow.DamageBonus);
    private float BossVowRepairMultiplier() => BossVowPlayerMultiplier(vow => vow.RepairBonus);
    private float BossVowProjectileDamageMultiplier() => BossVowPlayerMultiplier(vow => vow.ProjectileDamageBonus);
    private float BossVowProjectileSpeedMultiplier() => BossVowPlayerMultiplier(vow => vow.ProjectileSpeedBonus);
    private float BossVowMeleeDamageMultiplier() => BossVowPlayerMultiplier(vow => vow.MeleeDamageBonus);
    private float BossVowSpellPotencyMultiplier() => BossVowPlayerMultiplier(vow => vow.SpellPotencyBonus);
    private float BossVowAoeRadiusMultiplier() => BossVowPlayerMultiplier(vow => vow.AoeRadiusBonus);
    private float BossVowWallHealthMultiplier() => BossVowPlayerMultiplier(vow => vow.WallHealthBonus);
    /// <summary>
    /// Critical chance is returned as a plain additive sum, not as a multiplier around 1.
    /// </summary>
    private float BossVowCriticalChanceBonus() => _bossVows.Where(vow => !vow.Broken).Sum(vow => vow.Definition.CriticalChanceBonus);
    private float BossVowTroopDamageMultiplier() => BossVowPlayerMultiplier(vow => vow.TroopDamageBonus);
    private float BossVowTroopHealthMultiplier() => BossVowPlayerMultiplier(vow => vow.TroopHealthBonus);
    private float BossVowNamedAllyPowerMultiplier() => BossVowPlayerMultiplier(vow => vow.NamedAllyPowerBonus);
    private float BossVowEliteDamageMultiplier() => BossVowPlayerMultiplier(vow => vow.EliteDamageBonus);
    private float BossVowStatusDurationMultiplier() => BossVowPlayerMultiplier(vow => vow.StatusDurationBonus);
    private float BossVowWallThornsMultiplier() => 1f + _bossVows.Where(vow => !vow.Broken).Sum(vow => vow.Definition.WallThornsBonus);

    /// <summary>
    /// Unlike the other multipliers, cadence bonuses lower the result, with a floor of 0.72.
    /// Bonuses totalling 0.35 would give 0.65, which is raised to 0.72.
    /// </summary>
    private float BossVowCadenceMultiplier()
    {
        var cadence = _bossVows.Where(vow => !vow.Broken).Sum(vow => vow.Definition.CadenceBonus);
        return Math.Max(0.72f, 1f - cadence);
    }

    private float BossVowEnemyCountMultiplier() => BossVowEnemyMultiplier(vow => vow.EnemyCountBonus);
    private float BossVowEnemyHealthMultiplier() => BossVowEnemyMultiplier(vow => vow.EnemyHealthBonus);
    private float BossVowEnemyDamageMultiplier() => BossVowEnemyMultiplier(vow => vow.EnemyDamageBonus);
    private float BossVowEnemySpeedMultiplier() => BossVowEnemyMultiplier(vow => vow.EnemySpeedBonus);

    private float BossVowPlayerMultiplier(Func<BossVowDefinition, float> selector)
    {
        return 1f + _bossVows.Where(vow => !vow.Broken).Sum(vow => selector(vow.Definition));
    }

    /// <summary>
    /// Enemy multipliers sum over every vow, broken or not; a broken vow's bonus is scaled by its
    /// BrokenThreatMultiplier. An EnemyHealthBonus of 0.1 gives 1.1 while the vow holds and 1.2
    /// once broken with a multiplier of 2.
    /// </summary>
    private float BossVowEnemyMultiplier(Func<BossVowDefinition, float> selector)
    {
        return 1f + _bossVows.Sum(vow => selector(vow.Definition) * (vow.Broken ? vow.Definition.BrokenThreatMultiplier : 1f));
    }

    /// <summary>
    /// Returns a suffix for the main HUD line, empty when no vows exist. The broken count is shown
    /// only when nonzero.
    /// </summary>
    private string BossVowHudText()
    {
        if (_bossVows.Count == 0)
        {
            return string.Empty;
        }

        var broken = _bossVows.Count(vow => vow.Broken);
        return broken == 0
            ? $" | Oath Ledger {_bossVows.Count}"
            : $" | Oath Ledger {_bossVows.Count} ({broken} broken)";
    }

    private void ToggleBossVowTrackerMinimized()
    {
        _bossVowTrackerMinimized = !_bossVowTrackerMinimized;
        PlaySfx("ui.click", 1f, 0.03);
        UpdateBossVowTracker();
    }

    /// <summary>
    /// Does nothing until all three tracker controls exist. The panel is hidden outside active play
    /// or while the run menu is open. Layout is applied before the text is set, and collapsed text
    /// is emptied rather than regenerated.
    /// </summary>
    private void UpdateBossVowTracker()
    {
        if (_bossVowTrackerLayer is null ||
            _bossVowTrackerText is null ||
            _bossVowTrackerMinimizeButton is null)
        {
            return;
        }

        var visible = _phase == GamePhase.Playing && !IsRunMenuOpen();
        _bossVowTrackerLayer.Visible = visible;
        if (!visible)
        {
            return;
        }

        var broken = _bossVows.Count(vow => vow.Broken);
        _bossVowTrackerMinimizeButton.Text = BossVowTrackerButtonText(broken);
        _bossVowTrackerText.Visible = !_bossVowTrackerMinimized;
        ApplyBossVowTrackerLayout();
        _bossVowTrackerText.Text = _bossVowTrackerMinimized ? string.Empty : BossVowTrackerText();
    }

    /// <summary>
    /// Sizes the tracker panel. A compact layout applies when width is at most 1100 or height at
    /// most 620. The narrow collapsed form (top 76, width 238) is used only in compact layout. In a
    /// wide layout a collapsed panel keeps the expanded top and width.
    /// </summary>
    private void ApplyBossVowTrackerLayout()
    {
        if (_bossVowTrackerLayer is null)
        {
            return;
        }

        // Falls back to ViewportSize when the node is not in the scene tree and has no viewport to
        // query.
        var viewport = IsInsideTree() ? GetViewportRect().Size : ViewportSize;
        var compactLayout = viewport.X <= 1100f || viewport.Y <= 620f;
        var minimized = compactLayout && _bossVowTrackerMinimized;
        var top = minimized ? 76f : 218;
        // The panel starts at least 12 pixels below a visible ability row so the two do not
        // overlap.
        if (_abilityRow is { Visible: true } && IsInsideTree())
        {
            top = Math.Max(top, _abilityRow.GetGlobalRect().End.Y + 12f);
        }

        // In compact layout the expanded height fills the remaining space, kept between 268 and
        // 318. With height 560 and top 218, this gives 560 - 218 - 28 = 314. With height 700 it
        // reaches 454 and is capped at 318.
        var expandedHeight = compactLayout
            ? Math.Clamp(viewport.Y - top - 28f, 268f, 318f)
            : 318f;

        _bossVowTrackerLayer.OffsetLeft = compactLayout ? 12f : 18f;
        _bossVowTrackerLayer.OffsetRight = minimized ? 12f + 238f : compactLayout ? 318 : 380;
        _bossVowTrackerLayer.OffsetTop = top;
        // A collapsed panel uses 58 as its height even when the layout is not
        // compact.
        _bossVowTrackerLayer.OffsetBottom = top + (_bossVowTrackerMinimized ? 58.0f : expandedHeight);
        if (_bossVowTrackerMinimizeButton is not null)
        {
            _bossVowTrackerMinimizeButton.CustomMinimumSize = new Vector2(minimized ? 210f : compactLayout ? 272f : 334f, 34f);
        }

        if (_bossVowTrackerText is not null)
        {
            _bossVowTrackerText.CustomMinimumSize = new Vector2(compactLayout ? 272f : 334f, compactLayout ? 208f : 242f);
        }
    }

    /// <summary>
    /// When expanded, the button reads "Collapse -". When collapsed, it shows the vow and broken
    /// counts followed by "+", so status stays visible.
    /// </summary>
    private string BossVowTrackerButtonText(int broken)
    {
        var chevron = _bossVowTrackerMinimized ? "+" : "-";
        if (!_bossVowTrackerMinimized)
        {
            return $"Collapse {chevron}";
        }

        return _bossVows.Count == 0
            ? $"Oath Ledger {chevron}"
            : $"Oath Ledger {_bossVows.Count} ({broken} broken) {chevron}";
    }

    /// <summary>
    /// Builds the ledger as BBCode markup, escaping vow names and texts. Boons list only unbroken
    /// vows, while burdens list every vow, because burdens persist after a break. The current
    /// wave's enemy profile is always appended, even when no vows exist.
    /// </summary>
    private string BossVowTrackerText()
    {
        var text = new StringBuilder();
        text.AppendLine("[b][color=#f0d88f]Oath Ledger[/color][/b]");
        if (_bossVows.Count == 0)
        {
            text.AppendLine("[color=#8ea0a8]No boss vows sworn yet.[/color]");
        }
        else
        {
            foreach (var vow in _bossVows)
            {
                var status = vow.Broken ? "[color=#ff6b5a]BROKEN[/color]" : "[color=#9dff9d]UNBROKEN[/color]";
                text.AppendLine($"{status} {EscapeBbcode(vow.Definition.Name)}");
            }

            text.AppendLine();
            text.AppendLine("[b][color=#b8f6ff]Active Boons[/color][/b]");
            var unbroken = _bossVows.Where(vow => !vow.Broken).ToList();
            if (unbroken.Count == 0)
            {
                text.AppendLine("[color=#8ea0a8]No unbroken vow boons.[/color]");
            }

            foreach (var vow in unbroken)
            {
                text.AppendLine($"[color=#f0d88f]{EscapeBbcode(vow.Definition.Name)}[/color]: {EscapeBbcode(vow.Definition.BoonText)}");
            }

            text.AppendLine();
            text.AppendLine("[b][color=#ffb49a]Active Burdens[/color][/b]");
            foreach (var vow in _bossVows)
            {
                text.AppendLine($"[color=#f0d88f]{EscapeBbcode(vow.Definition.Name)}[/color]: {BossVowEnemyBurdenText(vow)}");
            }
        }

        text.AppendLine();
        text.Append(CurrentWaveEnemyStatsTrackerText());
        return text.ToString();
    }

    /// <summary>
    /// An unbroken vow shows its authored EnemyText. A broken one rebuilds the text from its
    /// positive enemy bonuses scaled by BrokenThreatMultiplier. EnemyHealthBonus 0.12 with
    /// multiplier 1.5 reads "+18% health". If no bonus is positive, the authored text is kept with
    /// a note that the burden increased.
    /// </summary>
    private static string BossVowEnemyBurdenText(BossVowState vow)
    {
        if (!vow.Broken)
        {
            return EscapeBbcode(vow.Definition.EnemyText);
        }

        var definition = vow.Definition;
        var multiplier = definition.BrokenThreatMultiplier;
        var parts = new List<string>();
        AddEnemyBurdenPart(parts, definition.EnemyCountBonus, multiplier, "count");
        AddEnemyBurdenPart(parts, definition.EnemyHealthBonus, multiplier, "health");
        AddEnemyBurdenPart(parts, definition.EnemyDamageBonus, multiplier, "damage");
        AddEnemyBurdenPart(parts, definition.EnemySpeedBonus, multiplier, "speed");
        return parts.Count == 0
            ? $"{EscapeBbcode(definition.EnemyText)} [color=#ff6b5a](burden increased)[/color]"
            : $"Enemies gain [color=#ff6b5a]{string.Join(", ", parts)}[/color].";
    }

    private static void AddEnemyBurdenPart(List<string> parts, float bonus, float multiplier, string label)
    {
        if (bonus <= 0f)
        {
            return;
        }

        parts.Add($"+{FormatPercent(bonus * multiplier)} {label}");
    }

    /// <summary>
    /// Shows whole percentages when within 0.05 of an integer, otherwise one decimal. 0.18 gives
    /// "18%" despite float error, and 0.1234 gives "12.3%".
    /// </summary>
    private static string FormatPercent(float value)
    {
        var percent = value * 100f;
        return Math.Abs(percent - MathF.Round(percent)) < 0.05f
            ? $"{MathF.Round(percent):0}%"
            : $"{percent:0.#}%";
    }

    /// <summary>
    /// Shows the text cached by CacheWaveEnemyProfile; it is not recomputed here.
    /// </summary>
    private string CurrentWaveEnemyStatsTrackerText()
    {
        var text = new StringBuilder();
        text.AppendLine("[b][color=#d8c38a]Current Wave Enemies[/color][/b]");
        text.Append(_currentWaveEnemyProfileText);
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Picks the factory for the current wave. Boss fights sample every planned boss. Rival fights
    /// sample only the champion, as a count of one. Other waves sample the planned normal enemies.
    /// </summary>
    private void CacheCountedWaveEnemyProfile()
    {
        if (_bossFightActive)
        {
            var plannedBosses = BossCountForWave(_wave);
            CacheWaveEnemyProfile($"Boss Wave {_wave}: planned bosses {plannedBosses}", plannedBosses, index => CreateBoss(_wave, index, FortPosition));
            return;
        }

        if (_rivalFightActive && _rivalClan is not null)
        {
            CacheWaveEnemyProfile($"Rival Wave {_wave}: rival champion plus enemy retinue", 1, _ => CreateRivalChampionProfile(_rivalClan, _wave));
            return;
        }

        var plannedNormal = CurrentWaveEnemyTarget();
        CacheWaveEnemyProfile($"{CurrentChapterDisplayName()} · Wave {_wave}: planned {plannedNormal}", plannedNormal, PlannedNormalWaveEnemy);
    }

    private void CacheEventWaveEnemyProfile()
    {
        var plannedEvent = CurrentEventEnemyTarget();
        CacheWaveEnemyProfile($"{EventName(_currentEventId)} after Wave {_wave}: planned {plannedEvent}", plannedEvent, PlannedEventWaveEnemy);
    }

    private void CacheRealmShiftEnemyProfile(RealmDefinition realm)
    {
        var planned = CurrentRealmShiftEnemyTarget();
        CacheWaveEnemyProfile($"{realm.DisplayName} after Wave {_wave}: planned {planned}", planned, PlannedRealmShiftEnemy);
    }

    /// <summary>
    /// Rebuilds the enemy that a given spawn index would produce. A mini-boss takes precedence,
    /// then a chapter enemy, then a generic wave type. Chapter enemies are empowered only if they
    /// are not already large. Scouting and late-wave compression are applied last so the profile
    /// matches spawned stats.
    /// </summary>
    private EnemyState PlannedNormalWaveEnemy(int index)
    {
        EnemyState enemy;
        if (FortDefenseWaveRules.ShouldSpawnMiniBoss(_wave, index))
        {
            enemy = CreateMiniBoss(_wave, index, false, FortPosition);
        }
        else if (TryCreateChapterEnemy(index, FortPosition, _wave, out enemy))
        {
            if (!enemy.IsLarge && ShouldEmpowerLargeEnemy(_wave, index))
            {
                EmpowerLargeEnemy(enemy, _wave);
            }
        }
        else
        {
            var type = EnemyTypeForCurrentWave(index);
            enemy = CreateEnemy(type, FortPosition, _wave, false);
            if (ShouldEmpowerLargeEnemy(_wave, index))
            {
                EmpowerLargeEnemy(enemy, _wave);
            }
        }

        ApplyPreWaveScoutingEnemyModifiers(enemy);
        ApplyLateWaveThreatCompression(enemy, _wave);
        return enemy;
    }

    private EnemyState PlannedEventWaveEnemy(int index)
    {
        var type = EventEnemyType(_currentEventId, index);
        // The wave level passed in is at least 1, so an event before the first wave still scales
        // sensibly.
        var enemy = CreateEnemy(type, FortPosition, Math.Max(1, _wave), false);
        if (ShouldEmpowerEventEnemy(_wave, index))
        {
            EmpowerLargeEnemy(enemy, _wave);
        }

        EmpowerEventEnemy(enemy, _wave, index);
        ApplyLateWaveThreatCompression(enemy, _wave);
        return enemy;
    }

    /// <summary>
    /// Realm echo levels soften realm enemies. Health loses 3.5% per level down to a floor of 0.82,
    /// and damage loses 3% per level down to 0.84. At level 3, health is multiplied by 0.895 and
    /// damage by 0.91. MaxHp is set to the reduced Hp so the enemy starts full.
    /// </summary>
    private EnemyState PlannedRealmShiftEnemy(int index)
    {
        var enemy = FortDefenseRealmShiftEnemies.CreateEnemy(
            FortDefenseRealmShiftEnemies.EnemyTypeForRealm(_currentRealmShiftId, index, _wave),
            FortPosition,
            Math.Max(1, _wave),
            _smokeAssist);
        var realmDefinition = FortDefenseRealmShiftEnemies.DefinitionFor(enemy.Id);
        var echoLevel = RealmEchoLevelForRealm(realmDefinition.RealmId);
        if (echoLevel > 0)
        {
            enemy.Hp *= Math.Max(0.82f, 1f - (echoLevel * 0.035f));
            enemy.MaxHp = enemy.Hp;
            enemy.DamagePerSecond *= Math.Max(0.84f, 1f - (echoLevel * 0.03f));
        }

        ApplyLateWaveThreatCompression(enemy, _wave);
        return enemy;
    }

    /// <summary>
    /// Builds the rival champion's stats. Health is 900 + 155 per wave + 180 per allied champion,
    /// scaled by 0.55 under smoke assist. At wave 10 with two allies, that is 2810, or 1545.5 with
    /// assist. Melee-cleave champions deal 68 and others 52. Attack range is at least 72. Vow
    /// burdens are applied last.
    /// </summary>
    private EnemyState CreateRivalChampionProfile(ClanDefinition rivalClan, int wave)
    {
        var rivalNumber = Math.Max(1, FortDefenseWaveRules.RivalEncounterNumberForWave(wave));
        var health = (900 + wave * 155 + _alliedChampions.Count * 180) * (_smokeAssist ? 0.55f : 1f);
        var attackRange = Math.Max(72f, rivalClan.Champion.AttackRange * 0.22f);
        var damage = rivalClan.Champion.AttackStyle == AttackStyle.MeleeCleave ? 68 : 52;
        var rival = new EnemyState(
            rivalClan.Champion.SpriteKey,
            $"{rivalClan.Champion.Name}, {rivalClan.Champion.Role}",
            FortPosition,
            health,
            damage,
            22 + rivalNumber * 6,
            attackRange,
            46,
            new Color(0.98f, 0.62f, 0.28f),
            false,
            true,
            BossObjectiveKind.None);

        var rivalDamageProfile = RivalAttackDamageProfile(rivalClan);
        rival.AttackDamageCategory = rivalDamageProfile.Category;
        rival.AttackDamageType = rivalDamageProfile.Type;
        ApplyBossVowEnemyModifiers(rival);
        return rival;
    }

    /// <summary>
    /// Summarises planned enemies by weighted averages. Each sample's weight is the number of
    /// planned spawns it stands for, so sums divided by the total weight approximate a full-wave
    /// average. Maxima ignore weights. Damage and speed include aura and wave multipliers, matching
    /// what spawned enemies would use. Zero planned enemies yields a fixed "No planned enemies."
    /// text.
    /// </summary>
    private void CacheWaveEnemyProfile(string header, int plannedCount, Func<int, EnemyState> enemyFactory)
    {
        if (plannedCount <= 0)
        {
            _currentWaveEnemyProfileText = $"{header}\n[color=#8ea0a8]No planned enemies.[/color]";
            return;
        }

        var weightedSampleCount = 0f;
        var sampledCount = 0;
        var healthSum = 0f;
        var scaledHealthSum = 0f;
        var maxHealth = 0f;
        var damageSum = 0f;
        var maxDamage = 0f;
        var speedSum = 0f;
        var rangeSum = 0f;
        var resistanceSum = 0f;
        var maxResistance = 0f;
        var typeCounts = new Dictionary<string, float>(StringComparer.Ordinal);
        var attackTypeCounts = new Dictionary<FortDamageType, float>();
        var resistanceTotals = new Dictionary<FortDamageType, float>();

        // The factory runs once per sample, so its cost is bounded by the sample count and not by
        // the wave size.
        foreach (var (sampleIndex, sampleWeight) in WaveProfileSampleIndices(plannedCount))
        {
            var sample = enemyFactory(sampleIndex);
            sampledCount += 1;
            weightedSampleCount += sampleWeight;
            var damage = sample.DamagePerSecond * EnemyAuraOutgoingDamageMultiplier(sample);
            var speed = sample.Speed * EnemySpeedMultiplier(sample) * WaveSpeedMultiplier(sample) * EnemyAuraMovementMultiplier(sample);
            healthSum += sample.MaxHp * sampleWeight;
            scaledHealthSum += sample.MaxHp * sampleWeight;
            maxHealth = Math.Max(maxHealth, sample.MaxHp);
            damageSum += damage * sampleWeight;
            maxDamage = Math.Max(maxDamage, damage);
            speedSum += speed * sampleWeight;
            rangeSum += sample.AttackRange * sampleWeight;
            resistanceSum += sample.KnockbackResistance * sampleWeight;
            maxResistance = Math.Max(maxResistance, sample.KnockbackResistance);
            var typeName = EnemyTrackerDisplayName(sample);
            typeCounts[typeName] = typeCounts.GetValueOrDefault(typeName) + sampleWeight;
            var attackType = EnemyAttackDamageType(sample);
            attackTypeCounts[attackType] = attackTypeCounts.GetValueOrDefault(attackType) + sampleWeight;
            foreach (var damageType in TrackerDamageTypes)
            {
                resistanceTotals[damageType] = resistanceTotals.GetValueOrDefault(damageType) + EnemyDamageProfileMultiplier(sample, damageType) * sampleWeight;
            }
        }

        // Guards the divisions below in case the sampler produced no weight.
        if (weightedSampleCount <= 0)
        {
            _currentWaveEnemyProfileText = $"{header}\n[color=#8ea0a8]No planned enemies.[/color]";
            return;
        }

        // The note appears only when fewer enemies were sampled than planned.
        var sampleNote = sampledCount < plannedCount
            ? $" [color=#8ea0a8](profile sampled {sampledCount})[/color]"
            : string.Empty;

        var text = new StringBuilder();
        text.AppendLine(header);
        text.AppendLine($"Planned {plannedCount}{sampleNote} | Health avg {FormatTrackerNumber(scaledHealthSum / weightedSampleCount)}/{FormatTrackerNumber(healthSum / weightedSampleCount)} max {FormatTrackerNumber(maxHealth)}");
        text.AppendLine($"Dmg avg {FormatTrackerNumber(damageSum / weightedSampleCount)}/s max {FormatTrackerNumber(maxDamage)}/s | Spd {FormatTrackerNumber(speedSum / weightedSampleCount)} | Range {FormatTrackerNumber(rangeSum / weightedSampleCount)}");
        text.AppendLine($"KB resist avg {FormatTrackerPercent(resistanceSum / weightedSampleCount)} max {FormatTrackerPercent(maxResistance)}");
        text.AppendLine($"Types: {TopTrackerCounts(typeCounts, 3)}");
        text.AppendLine($"Attack: {TopAttackTypeCounts(attackTypeCounts, 3)}");
        text.AppendLine(ResistanceTrackerLine(resistanceTotals, weightedSampleCount));
        _currentWaveEnemyProfileText = text.ToString().TrimEnd();
    }

    /// <summary>
    /// Up to MaxWaveProfileSamples, every index is yielded with weight 1. Beyond that, indices are
    /// split into equal buckets by integer division, and the lower middle of each bucket represents
    /// it, weighted by bucket size. With a limit of 4 and 10 planned, the buckets are 0-1, 2-4, 5-6
    /// and 7-9. This yields indices 0, 3, 5 and 8 with weights 2, 3, 2 and 3, summing to the
    /// planned count.
    /// </summary>
    private static IEnumerable<(int Index, float Weight)> WaveProfileSampleIndices(int plannedCount)
    {
        if (plannedCount <= MaxWaveProfileSamples)
        {
            for (var index = 0; index < plannedCount; index++)
            {
                yield return (index, 1f);
            }

            yield break;
        }

        for (var sample = 0; sample < MaxWaveProfileSamples; sample++)
        {
            var startIndex = sample * plannedCount / MaxWaveProfileSamples;
            var endIndex = (sample + 1) * plannedCount / MaxWaveProfileSamples;
            if (endIndex <= startIndex)
            {
                endIndex = Math.Min(plannedCount, startIndex + 1);
            }

            // Math.Min keeps the representative within range if a bucket was widened by the guard
            // above.
            var representativeIndex = Math.Min(plannedCount - 1, startIndex + Math.Max(0, endIndex - startIndex - 1) / 2);
            yield return (representativeIndex, endIndex - startIndex);
        }
    }

    /// <summary>
    /// Gives the total damage multiplier an enemy takes from one tracker damage type. It multiplies
    /// base resistance, category, type, aura and clan factors, after converting the type to a
    /// category and type pair with FromLegacy.
    /// </summary>
    private float EnemyDamageProfileMultiplier(EnemyState enemy, FortDamageType damageType)
    {
        var profile = FortDamageProfile.FromLegacy(damageType);
        return EnemyBaseResistanceMultiplier(enemy)
            * EnemyDamageCategoryMultiplier(enemy, profile.Category)
            * EnemyDamageTypeMultiplier(enemy, profile.Type)
            * EnemyAuraDamageTakenMultiplier(enemy, profile.Category, profile.Type)
            * ClanDamageProfileMultiplier(enemy, profile, profile);
    }

    /// <summary>
    /// Bosses, rivals, named, large and realm enemies keep their own display names. Ordinary
    /// enemies use the scouting name for their id, so the type counts group them by kind.
    /// </summary>
    private static string EnemyTrackerDisplayName(EnemyState enemy)
    {
        return enemy.IsBoss || enemy.IsRivalChampion || enemy.IsNamedEnemy || enemy.IsLarge || !string.IsNullOrEmpty(enemy.RealmId)
            ? enemy.DisplayName
            : EnemyDisplayNameForScouting(enemy.Id);
    }
}
