/*
 * Handles enemies that carry auras and enemies promoted to named enemies, and what becomes of
 * named enemies after they fall. Each spawned enemy passes through ApplyEnemyAuraAndName, which
 * may add an aura and may promote the enemy to a named one, within a per-wave cap drawn from
 * seeded rolls. A defeated named enemy queues a fate record, and TryStartNamedEnemyFateChoice
 * shows the queued records one at a time in the NamedEnemyFate phase. Slay grants a passive level;
 * Spare turns the record into a spirit troop that keeps the name and aura, survives into later
 * waves and fights with aura-matched damage and status effects. When the queue is empty,
 * FinishNamedEnemyFateChoices hands off to the oath rewards or the upgrade phase, while run and
 * wave resets clear the shared counters.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Returns false when the major upgrade is not owned or has already fired this wave, so it
    /// saves at most one segment per wave. On success it damages enemies within 260 units for 70
    /// plus 30 per upgrade level (level 2 gives 130) and shows a 4.5 second alert naming the wall's
    /// side.
    /// </summary>
    private bool TryGateRefusesDeath(WallSegmentState segment)
    {
        if (_majorUpgradeLevels["gate_refuses_death"] <= 0 || _gateRefusesDeathUsedWave == _wave)
        {
            return false;
        }
        // Recording the wave before anything else makes any later call in the same wave return
        // false.
        _gateRefusesDeathUsedWave = _wave;
        // Math.Max only ever raises HP, to at least 72% of max: MaxHp 500 gives at least 360.
        segment.Hp = Math.Max(segment.Hp, segment.MaxHp * 0.72f);
        AddVfx("vfx.gate_refuses_death", segment.Position, 230f, 1d);
        PlaySfx("mythic.gate_refuses_death", 1f, 0.35);
        DamageEnemiesNear(segment.Position, 260.0f, 70f + _majorUpgradeLevels["gate_refuses_death"] * 30f, FortDefenseDamageSources.GateRefusesDeath, true);
        _wallBreachAlertText = WallDirectionName(segment.Position) + " gate refused death";
        _wallBreachAlertTimer = 4.5;
        return true;
    }

    private void RepairNearbyWalls(Vector2 position, float amount, bool includeBroken)
    {
        // includeBroken lets segments at zero or negative HP be picked. Take(5) keeps the first
        // five matches in _wallSegments order, which are not necessarily the nearest five.
        foreach (var wall in _wallSegments.Where(wall => (includeBroken || wall.Hp > 0f) && wall.Position.DistanceTo(position) <= 220f).Take(5))
        {
            // Negative HP is treated as zero before adding, and the result is clamped to MaxHp: Hp
            // -30 with amount 50 and MaxHp 400 gives 50.
            wall.Hp = Math.Min(wall.MaxHp, Math.Max(0f, wall.Hp) + amount);
            AddVfx("vfx.gate_refuses_death", wall.Position, 95f, 0.35);
        }
    }

    /// <summary>
    /// Picks the side by the larger axis of the offset from FortPosition, and a tie goes to North
    /// or South. Negative Y counts as North because Godot's 2D Y axis grows downward. For example,
    /// an offset of (-100, 40) gives West.
    /// </summary>
    private static string WallDirectionName(Vector2 position)
    {
        var delta = position - FortPosition;
        if (MathF.Abs(delta.X) > MathF.Abs(delta.Y)) return delta.X < 0 ? "West" : "East";
        return delta.Y < 0 ? "North" : "South";
    }

    /// <summary>
    /// Counts the queued fates plus the one on screen, if any.
    /// </summary>
    public int PendingNamedEnemyFateCountForSmoke => _pendingNamedEnemyFates.Count + (_currentNamedEnemyFate == null ? 0 : 1);
    public int NamedEnemiesSeenForSmoke => _namedEnemiesSeenThisRun;

    /// <summary>
    /// The run reset clears the fate queue and every counter. Setting _namedEnemyCapWave to -1
    /// forces NamedEnemyCapForWave to recompute, and a zero pulse timer lets the next
    /// UpdateEnemyAuras call pulse at once.
    /// </summary>
    private void ResetEnemyAuraRunState()
    {
        _pendingNamedEnemyFates.Clear();
        _currentNamedEnemyFateChoices.Clear();
        _currentNamedEnemyFate = null;
        _graveChoirEchoesThisWave = 0;
        _namedEnemiesSeenThisRun = 0;
        _namedEnemiesThisWave = 0;
        _namedEnemyCapWave = -1;
        _namedEnemyCapThisWave = 1;
        _enemyAuraPulseTimer = 0d;
    }

    /// <summary>
    /// Keeps the run-wide state (the pending fates and _namedEnemiesSeenThisRun) and resets only
    /// the per-wave counts and the cached cap.
    /// </summary>
    private void ResetEnemyAuraWaveState()
    {
        _graveChoirEchoesThisWave = 0;
        _namedEnemiesThisWave = 0;
        _namedEnemyCapWave = -1;
        _namedEnemyCapThisWave = 1;
        // Unlike a run reset, the wave reset delays the first pulse by 0.35 seconds instead of
        // pulsing at once.
        _enemyAuraPulseTimer = 0.35;
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt does not shift entries not yet visited. Every troop
    /// that is not a living named ally is dropped. Survivors become permanent, with their attack
    /// cooldown capped at 0.25 seconds so they can strike early in the next wave.
    /// </summary>
    private void PreserveNamedAlliesForNextWave()
    {
        for (var index = _troops.Count - 1; index >= 0; index--)
        {
            var troop = _troops[index];
            if (!troop.IsNamedAlly || troop.Hp <= 0f)
            {
                _troops.RemoveAt(index);
                continue;
            }
            troop.IsTemporary = false;
            troop.TemporarySeconds = 0d;
            troop.AttackCooldown = Math.Min(troop.AttackCooldown, 0.25);
            troop.RepositionTimer = 0d;
            // Allies more than 620 units away are pulled back onto a 320-unit ring around the
            // fort. They are spread by an angle of index times 0.75 radians, where index is their
            // position in the list before removals.
            if (troop.Position.DistanceTo(FortPosition) > 620f)
            {
                troop.Position = ClampToCurrentArena(FortPosition + new Vector2(320f, 0f).Rotated(index * 0.75f), 135f, 140f, 125f);
            }
        }
    }

    /// <summary>
    /// Skips bosses, rival champions and dead enemies. The aura step runs only when the enemy has
    /// none. PromoteNamedEnemy also adds a missing aura, so a named enemy lacks one only if the
    /// catalog selects None. With allowNamed false, only the aura step can happen.
    /// </summary>
    private void ApplyEnemyAuraAndName(EnemyState enemy, int wave, int index, bool allowNamed = true)
    {
        if (enemy.IsBoss || enemy.IsRivalChampion || enemy.Hp <= 0f)
        {
            return;
        }
        if (enemy.AuraKind == EnemyAuraKind.None && ShouldEnemyCarryAura(enemy, wave, index))
        {
            PromoteAuraEnemy(enemy, SelectEnemyAura(enemy, wave, index));
        }
        if (allowNamed && ShouldPromoteNamedEnemy(enemy, wave, index))
        {
            PromoteNamedEnemy(enemy, wave, index);
        }
    }

    private bool ShouldEnemyCarryAura(EnemyState enemy, int wave, int index)
    {
        // Large enemies carry an aura from FirstEnemyAuraWave onwards. Other enemies carry one
        // only from wave 32, outside event and realm-shift fights, at indices where index mod
        // period equals 11, with period max(18, 42 - 4 × chapter). Chapter 3 gives a period of 30
        // (indices 11, 41, 71…), and chapter 6 or higher gives 18.
        if (wave < FirstEnemyAuraWave) return false;
        if (enemy.IsLarge) return true;
        if (wave < 32 || _eventFightActive || _realmShiftFightActive) return false;
        return index > 0 && index % Math.Max(18, 42 - FortDefenseWaveRules.LateWaveChapter(wave) * 4) == 11;
    }

    private bool ShouldPromoteNamedEnemy(EnemyState enemy, int wave, int index)
    {
        // Returns false for waves under 14, during special fights or fast-forward, and for enemies
        // that are already named.
        if (wave < 14 || _eventFightActive || _realmShiftFightActive || _bossFightActive || _rivalFightActive || _simulationFastForward || enemy.IsNamedEnemy) return false;
        if (_namedEnemiesThisWave >= NamedEnemyCapForWave(wave)) return false;
        // Until the run's first named enemy appears, any eligible enemy inside the guarantee
        // window is promoted without a roll, though still within the wave cap.
        if (_namedEnemiesSeenThisRun == 0 && wave >= NamedEnemyGuaranteeWave && wave <= NamedEnemyGuaranteeDeadlineWave) return true;
        // The roll depends only on the clan, wave, index and enemy id, so the same inputs always
        // give the same result.
        var roll = Math.Abs((long)StableChoiceHash(_clan.Id + ":named-enemy:" + wave + ":" + index + ":" + enemy.Id)) % NamedEnemyRollScale;
        var baseChance = enemy.IsLarge ? 6 : wave >= 48 ? 2 : 1;
        if (enemy.DisplayName.StartsWith("Mini ", StringComparison.Ordinal)) baseChance += 10;
        // Base chance is 6 for large enemies, 2 from wave 48, and 1 otherwise, plus 10 for "Mini "
        // names. It is scaled by 1000 and halved for each named enemy already promoted this wave.
        // A large enemy after one named enemy gives 6000 / 2 = 3000, compared against a roll below
        // NamedEnemyRollScale.
        var chance = baseChance * 1000.0 / Math.Pow(2d, _namedEnemiesThisWave);
        return roll < chance;
    }

    /// <summary>
    /// The cap is computed once per wave and then returned from the cache while _namedEnemyCapWave
    /// matches. It starts at 1. Extra slots, up to wave / NamedEnemyExtraSlotWaveInterval but at
    /// most 7, are tried in order. Each success adds one, and the first failed roll stops the loop,
    /// so the cap ranges from 1 to 8. The seed comes from the clan id and the wave, so a given clan
    /// always gets the same cap for a given wave.
    /// </summary>
    private int NamedEnemyCapForWave(int wave)
    {
        if (_namedEnemyCapWave == wave)
        {
            return _namedEnemyCapThisWave;
        }
        _namedEnemyCapWave = wave;
        _namedEnemyCapThisWave = 1;
        var extraSlotCount = Math.Clamp(wave / NamedEnemyExtraSlotWaveInterval, 0, 7);
        var seed = unchecked((uint)StableChoiceHash(_clan.Id + ":named-enemy-cap:" + wave));
        for (var extraSlot = 1; extraSlot <= extraSlotCount; extraSlot++)
        {
            if (NamedEnemyExtraSlotRoll(seed, extraSlot) >= NamedEnemyExtraSlotChancePerThousand)
            {
                break;
            }
            _namedEnemyCapThisWave++;
        }
        return _namedEnemyCapThisWave;
    }

    /// <summary>
    /// Mixes the seed with the slot number through xor, shift and multiply steps. The arithmetic
    /// wraps on overflow inside the unchecked block, so a given seed and slot always give the same
    /// number.
    /// </summary>
    private static int NamedEnemyExtraSlotRoll(uint seed, int extraSlot)
    {
        unchecked
        {
            var value = (int)seed ^ (extraSlot * unchecked((int)0x9E3779B9));
            var first = ((value ^ (int)((uint)value >> 16)) * unchecked(0x7FEB352D));
            var second = ((first ^ (int)((uint)first >> 15)) * unchecked((int)0x846CA68B));
            // Casting to uint before the modulo keeps the result in the range 0 to 999.
            return (int)((uint)(second ^ (int)((uint)second >> 16)) % 1000U);
        }
    }

    private EnemyAuraKind SelectEnemyAura(EnemyState enemy, int wave, int index)
    {
        return FortDefenseEnemyAuraCatalog.Select(StableChoiceHash(enemy.Id + ":aura:" + wave + ":" + index + ":" + _clan.Id));
    }

    /// <summary>
    /// An aura of None leaves the enemy unchanged. Otherwise the aura name is prefixed to the
    /// display name and max HP rises by 16%. Hp is raised to the new max, so 100/100 becomes
    /// 116/116, and damage rises by 8%. The pitch varies between 0.94 and 1.02.
    /// </summary>
    private void PromoteAuraEnemy(EnemyState enemy, EnemyAuraKind aura)
    {
        if (aura == EnemyAuraKind.None) return;
        enemy.AuraKind = aura;
        var definition = FortDefenseEnemyAuraCatalog.Get(aura);
        enemy.DisplayName = definition.DisplayName + " " + enemy.DisplayName;
        enemy.MaxHp *= 1.16f;
        enemy.Hp = Math.Max(enemy.Hp, enemy.MaxHp);
        enemy.DamagePerSecond *= 1.08f;
        enemy.PassiveRewardId = definition.PassiveRewardId;
        AddVfx(definition.VfxKey, enemy.Position, definition.Radius * 0.55f, 0.7d);
        PlaySfx("enemy.aura_pulse", 0.94f + _random.NextSingle() * 0.08f, 0.28d);
    }

    /// <summary>
    /// These multipliers stack on the aura promotion: HP ends at about 3.07× base (1.16 × 2.65),
    /// refilled to full, and damage at about 1.67× (1.08 × 1.55). The name hash includes _kills, so
    /// the same wave and index can yield a different name at a different kill count. The true name
    /// replaces the display name, which drops the aura prefix. The two counters feed the cap check
    /// and the halving in ShouldPromoteNamedEnemy.
    /// </summary>
    private void PromoteNamedEnemy(EnemyState enemy, int wave, int index)
    {
        if (enemy.AuraKind == EnemyAuraKind.None)
        {
            PromoteAuraEnemy(enemy, SelectEnemyAura(enemy, wave, index));
        }
        var hash = StableChoiceHash(_clan.Id + ":true-name:" + wave + ":" + index + ":" + enemy.Id + ":" + _kills);
        enemy.TrueName = FortDefenseNamedEnemyCatalog.Generate(hash);
        enemy.DisplayName = enemy.TrueName;
        enemy.IsNamedEnemy = true;
        enemy.IsLarge = true;
        enemy.MaxHp *= 2.65f;
        enemy.Hp = enemy.MaxHp;
        enemy.DamagePerSecond *= 1.55f;
        enemy.Speed *= 1.08f;
        enemy.Radius *= 1.16f;
        enemy.AttackRange *= 1.08f;
        enemy.KnockbackResistance = Math.Min(KnockbackResistanceCap(enemy), enemy.KnockbackResistance + 0.26f);
        enemy.KnockbackIndicatorSeconds = 5d;
        enemy.PassiveRewardId = FortDefenseEnemyAuraCatalog.Get(enemy.AuraKind).PassiveRewardId;
        _namedEnemiesSeenThisRun++;
        _namedEnemiesThisWave++;
        AddVfx("vfx.named_enemy_mark", enemy.Position, enemy.Radius * 4.4f, 1.2d);
        PlaySfx("enemy.named_arrive", 1f, 0.6d);
    }

    /// <summary>
    /// When the countdown reaches zero it restarts at 1.35 seconds (2.4 seconds in combat clarity
    /// mode). It then pulses living aura enemies in list order and stops after 10 of them (4 in
    /// clarity mode), so later entries can miss a pulse.
    /// </summary>
    private void UpdateEnemyAuras(double delta)
    {
        _enemyAuraPulseTimer = Math.Max(0d, _enemyAuraPulseTimer - delta);
        if (_enemyAuraPulseTimer > 0d) return;
        _enemyAuraPulseTimer = _combatClarityMode ? 2.4d : 1.35d;
        var pulsed = 0;
        foreach (var enemy in _enemies)
        {
            if (enemy.Hp <= 0f || enemy.AuraKind == EnemyAuraKind.None) continue;
            var definition = FortDefenseEnemyAuraCatalog.Get(enemy.AuraKind);
            AddVfx(definition.VfxKey, enemy.Position, EnemyAuraRadius(enemy) * 0.72f, 0.65);
            pulsed++;
            if (pulsed >= (_combatClarityMode ? 4 : 10)) return;
        }
    }

    /// <summary>
    /// Only named enemies with a true name queue a fate, and a missing passive falls back to
    /// "oath_damage". Damage is stored as the larger of 24 + 1.5 per wave (54 at wave 20) and DPS ×
    /// 2.8. Range is stored as the larger of 360 and 5 × attack range.
    /// </summary>
    private void RecordNamedEnemyDefeat(EnemyState enemy)
    {
        if (!enemy.IsNamedEnemy || string.IsNullOrEmpty(enemy.TrueName)) return;
        var passive = string.IsNullOrEmpty(enemy.PassiveRewardId) ? "oath_damage" : enemy.PassiveRewardId;
        var profile = EnemyAttackDamageProfile(enemy);
        _pendingNamedEnemyFates.Add(new NamedEnemyFateState(
            enemy.TrueName,
            enemy.Id,
            enemy.DisplayName,
            EnemySpriteKey(enemy),
            enemy.AuraKind,
            passive,
            enemy.MaxHp,
            Math.Max(24f + _wave * 1.5f, enemy.DamagePerSecond * 2.8f),
            Math.Max(360f, enemy.AttackRange * 5f),
            profile.Category,
            profile.Type,
            _wave));
    }

    /// <summary>
    /// Does nothing while a fate is on screen or when the queue is empty. Otherwise it takes the
    /// oldest fate first and switches to the fate phase.
    /// </summary>
    private bool TryStartNamedEnemyFateChoice()
    {
        if (_currentNamedEnemyFate != null || _pendingNamedEnemyFates.Count == 0) return false;
        _currentNamedEnemyFate = _pendingNamedEnemyFates[0];
        _pendingNamedEnemyFates.RemoveAt(0);
        _phase = GamePhase.NamedEnemyFate;
        _upgradeLayer.Visible = true;
        PlaySfx("enemy.named_choice", 1f, 0.35);
        RenderUpgradePanel();
        AppendDiagnosticLog("named_enemy_fate:" + _currentNamedEnemyFate.TrueName);
        return true;
    }

    /// <summary>
    /// Clears every choice list, then places Slay in the fort list and Spare in the passive list,
    /// matching the two columns shown below. The champion list stays empty. With no current fate it
    /// hides the preview and finishes instead of drawing. The continue button is hidden and
    /// disabled, so only the two choice buttons can advance.
    /// </summary>
    private void RenderNamedEnemyFatePanel()
    {
        _currentFortChoices.Clear();
        _currentChampionChoices.Clear();
        _currentPassiveChoices.Clear();
        _currentPassiveRarities.Clear();
        _currentNamedEnemyFateChoices.Clear();
        _currentNamedEnemyFateChoices.Add("named_fate_slay");
        _currentNamedEnemyFateChoices.Add("named_fate_spare");
        _currentFortChoices.Add("named_fate_slay");
        _currentPassiveChoices.Add("named_fate_spare");
        var fate = _currentNamedEnemyFate;
        if (fate == null)
        {
            HideNamedEnemyFatePreview();
            FinishNamedEnemyFateChoices();
            return;
        }
        _upgradeTitle.Text = "Named Enemy Defeated - " + fate.TrueName;
        UpdateNamedEnemyFatePreview(fate);
        SetUpgradeColumnLabels("Slay", string.Empty, "Spare");
        SetFortColumnVisible(true);
        SetChampionColumnVisible(false);
        SetPassiveColumnVisible(true);
        RenderNamedEnemyChoiceButtons(fate);
        RenderChoiceButtons(_championUpgradeButtons, _currentChampionChoices, "Champion");
        SetOwnedUpgradeGridsVisible(false);
        UpdateRerollButton();
        _continueButton.Disabled = true;
        _continueButton.Text = "Choose Their Fate";
        _continueButton.Visible = false;
        UpdateHud(true);
    }

    private void HideNamedEnemyFatePreview()
    {
        if (_namedEnemyFatePreviewLayer != null) _namedEnemyFatePreviewLayer.Visible = false;
    }

    /// <summary>
    /// If any of the three preview nodes is null, nothing is updated. The icon width is 84 scaled
    /// by the fit scale, but never below 56. Names are escaped before being inserted, because the
    /// text uses BBCode tags.
    /// </summary>
    private void UpdateNamedEnemyFatePreview(NamedEnemyFateState fate)
    {
        if (_namedEnemyFatePreviewLayer == null || _namedEnemyFateSpriteButton == null || _namedEnemyFatePreviewText == null) return;
        _namedEnemyFatePreviewLayer.Visible = true;
        _namedEnemyFateSpriteButton.Icon = ButtonIcon(fate.SpriteKey);
        _namedEnemyFateSpriteButton.IconAlignment = HorizontalAlignment.Center;
        _namedEnemyFateSpriteButton.ExpandIcon = false;
        _namedEnemyFateSpriteButton.AddThemeConstantOverride("icon_max_width", Math.Max(56, (int)MathF.Round(84f * _upgradePanelFitScale)));
        var auraDefinition = FortDefenseEnemyAuraCatalog.Get(fate.AuraKind);
        _namedEnemyFatePreviewText.Text =
            "[b][color=#f0d88f]" + EscapeBbcode(fate.TrueName) + "[/color][/b]\n" +
            "Former body: " + EscapeBbcode(fate.DisplayName) + "\n" +
            "Attack: [color=" + ColorHex(DamageNumberColor(fate.DamageType)) + "]" + FortDamageCategoryName(fate.DamageCategory) + " / " + FortDamageTypeName(fate.DamageType) + "[/color]\n" +
            "Health: " + FormatCompactNumber(fate.MaxHp) + " | Damage: " + FormatCompactNumber(fate.Damage) + " | Range: " + MathF.Round(fate.Range) + "\n" +
            "Aura: [color=#b8f6ff]" + EscapeBbcode(auraDefinition.DisplayName) + "[/color] - " + EscapeBbcode(auraDefinition.ShortText);
    }

    /// <summary>
    /// Shows only the first button in each column, which requires each button list to hold at least
    /// one entry.
    /// </summary>
    private void RenderNamedEnemyChoiceButtons(NamedEnemyFateState fate)
    {
        for (var index = 0; index < _fortUpgradeButtons.Count; index++)
        {
            _fortUpgradeButtons[index].Visible = index == 0;
        }
        for (var index = 0; index < _passiveUpgradeButtons.Count; index++)
        {
            _passiveUpgradeButtons[index].Visible = index == 0;
        }
        ConfigureNamedEnemyFateButton(_fortUpgradeButtons[0], fate, true);
        ConfigureNamedEnemyFateButton(_passiveUpgradeButtons[0], fate, false);
    }

    private void ConfigureNamedEnemyFateButton(Button button, NamedEnemyFateState fate, bool slay)
    {
        button.Visible = true;
        button.Disabled = false;
        button.Text = slay
            ? "Slay " + fate.TrueName + "\nGain +1 " + UpgradeName(fate.PassiveRewardId) + " passive level."
            : "Spare " + fate.TrueName + "\nThey fight for the fort as a named ally until slain.";
        ApplyButtonVisual(button, slay ? "upgrade.named_enemy.slay" : "upgrade.named_enemy.spare", NamedEnemyFateTooltip(fate, slay), true);
        StyleButton(button);
    }

    /// <summary>
    /// The text differs by choice: Spare describes the ally, and Slay names the passive gained and
    /// the aura carried.
    /// </summary>
    private string NamedEnemyFateTooltip(NamedEnemyFateState fate, bool slay)
    {
        var auraDefinition = FortDefenseEnemyAuraCatalog.Get(fate.AuraKind);
        if (!slay)
        {
            return "Spare " + fate.TrueName + "\nThey join as a temporary named ally with " + auraDefinition.DisplayName + " memory. They remain until enemies kill them.";
        }
        return "Slay " + fate.TrueName + "\nGain one level of " + UpgradeName(fate.PassiveRewardId) + ".\nAura carried: " + auraDefinition.DisplayName + " - " + auraDefinition.ShortText;
    }

    /// <summary>
    /// Acts only in the fate phase with a current fate. Index 0 slays, and any other index spares.
    /// A missing passive key counts as level 0, so the first slay sets it to 1. After either choice
    /// the next queued fate is shown if there is one, and the screen finishes only when the queue
    /// is empty.
    /// </summary>
    private bool ApplyNamedEnemyFateChoice(int index)
    {
        if (_phase != GamePhase.NamedEnemyFate) return false;
        var fate = _currentNamedEnemyFate;
        if (fate == null) return false;
        if (index == 0)
        {
            _passiveUpgradeLevels[fate.PassiveRewardId] = _passiveUpgradeLevels.GetValueOrDefault(fate.PassiveRewardId) + 1;
            _discoveredUpgradeIds.Add(fate.PassiveRewardId);
            AddVfx("upgrade.named_enemy.slay", FortPosition, 340f, 0.9d);
            PlaySfx("enemy.named_slay", 1f, 0.25d);
            _namedEnemiesSlainThisRun++;
        }
        else
        {
            SummonNamedEnemyAlly(fate);
            _namedEnemiesSparedThisRun++;
        }
        _currentNamedEnemyFate = null;
        _currentNamedEnemyFateChoices.Clear();
        if (TryStartNamedEnemyFateChoice()) return true;
        FinishNamedEnemyFateChoices();
        return true;
    }

    private void FinishNamedEnemyFateChoices()
    {
        // The || short-circuits, so the damage conversion oath is tried only when the conversion
        // oath did not start. If either starts, it owns the phase and the upgrade screen is
        // skipped.
        _currentNamedEnemyFate = null;
        _currentNamedEnemyFateChoices.Clear();
        HideNamedEnemyFatePreview();
        if (TryStartConversionOathReward() || TryStartDamageConversionOathReward()) return;
        _fortDefenseRewardActive = IsFortDefenseRewardWave(_wave);
        _phase = GamePhase.Upgrade;
        _upgradeLayer.Visible = true;
        RenderUpgradePanel();
    }

    private void SummonNamedEnemyAlly(NamedEnemyFateState fate)
    {
        // Basing the angle on the champion and troop counts places successive allies at different
        // points on a 300-unit ring.
        var angle = _alliedChampions.Count * 0.7f + _troops.Count * 0.23f;
        var position = ClampToCurrentArena(FortPosition + new Vector2(300f, 0f).Rotated(angle), 135f, 140f, 125f);
        // Party scale is the boss-vow multiplier times (1 + 0.08 per rank of the four talents). A
        // multiplier of 1 with ranks 1, 0, 2 and 0 gives 1.24.
        var partyScale = BossVowNamedAllyPowerMultiplier() * (1f + TalentRank("consent_covenant") * 0.08f + TalentRank("darach_mercy_grove") * 0.08f + TalentRank("solais_mercy_beacon") * 0.08f + TalentRank("solais_named_lantern_bridge") * 0.08f);
        // HP is the larger of 260 + 22 per wave and 42% of the fallen enemy's max HP. At wave 20
        // with MaxHp 2000 that is max(700, 840) = 840, before party scale. Damage has a floor of
        // 32 + 2 per wave, and range has a floor of 380.
        var troop = new TroopState(TroopKind.Spirit, position, Math.Max(260f + fate.Wave * 22, fate.MaxHp * 0.42f) * partyScale, Math.Max(32f + fate.Wave * 2f, fate.Damage) * partyScale, Math.Max(380f, fate.Range), 0.05d)
        {
            IsNamedAlly = true,
            DisplayName = fate.TrueName,
            SpriteKey = fate.SpriteKey,
            AuraKind = fate.AuraKind
        };
        _troops.Add(troop);
        // Oak ward lasts 3 seconds plus the fifth-peace rank, and the repair is 45 + 25 per mercy
        // rank + 80 per fifth-peace rank. Mercy rank 1 alone gives 3 seconds and 70 repair.
        if (TalentRank("darach_mercy_grove") > 0 || TalentRank("darach_fifth_peace_grove") > 0)
        {
            AddEffect("oak_ward", 3d + TalentRank("darach_fifth_peace_grove"));
            RepairFort(45 + TalentRank("darach_mercy_grove") * 25 + TalentRank("darach_fifth_peace_grove") * 80);
        }
        if (TalentRank("solais_mercy_beacon") > 0 || TalentRank("solais_fifth_light_capstone") > 0)
        {
            AddEffect("truth_beacon", 3d + TalentRank("solais_fifth_light_capstone"));
            ApplyExposedNear(troop.Position, 440 + TalentRank("solais_fifth_light_capstone") * 120, 2.4, 18);
        }
        AddVfx("upgrade.named_enemy.spare", troop.Position, 260.0f, 1d);
        PlaySfx("enemy.named_spared", 1f, 0.25d);
    }

    /// <summary>
    /// Loads a fixed fate and returns true only if the fate phase started and the preview layer is
    /// visible.
    /// </summary>
    public bool PrepareNamedEnemyFateScreenshotForSmoke()
    {
        StartClanForSmoke("clan.ri");
        _pendingNamedEnemyFates.Clear();
        _currentNamedEnemyFate = null;
        _pendingNamedEnemyFates.Add(new NamedEnemyFateState(
            "Kelp-Fintan, From the Blackthorn Grove",
            "enemy.dead_eye",
            "Kelp-Fintan, From the Blackthorn Grove",
            "enemy.dead_eye",
            EnemyAuraKind.ThornCommunion,
            "melee_pressure",
            1276f,
            180f,
            360f,
            FortDamageCategory.Spell,
            FortDamageType.Spirit,
            NamedEnemyGuaranteeWave));
        return TryStartNamedEnemyFateChoice() && _phase == GamePhase.NamedEnemyFate && _namedEnemyFatePreviewLayer != null && _namedEnemyFatePreviewLayer.Visible;
    }

    /// <summary>
    /// Damage uses the aura's profile, and the switch then adds a status effect. GraveChoir and
    /// unlisted auras add none. Burn is set from 10% of damage over 2.4 seconds, and bleed from 18%
    /// over 2.8 seconds.
    /// </summary>
    private bool TryNamedAllyAttack(TroopState troop, EnemyState target)
    {
        if (!troop.IsNamedAlly) return false;
        var profile = NamedAllyDamageProfile(troop.AuraKind);
        DealDamage(target, troop.Damage, "Spared Named Enemy", false, profile.Type, true, true, profile.Category, true);
        switch (troop.AuraKind)
        {
            case EnemyAuraKind.HoarfrostMantle: ApplyChill(target, 1.1); break;
            case EnemyAuraKind.AshenWard: ApplyBurn(target, troop.Damage * 0.1f, 2.4, FortDefenseDamageSources.NamedAllyBurn); break;
            case EnemyAuraKind.ThornCommunion: ApplyBleed(target, troop.Damage * 0.18f, 2.8, FortDefenseDamageSources.NamedAllyBleed); break;
            case EnemyAuraKind.MistVeil: ApplyMist(target, 1.2); break;
            case EnemyAuraKind.BellOfSilence: ApplyExposed(target, 0.9); break;
            case EnemyAuraKind.SaltIronHide: ApplyFracture(target, 0.8); break;
        }
        AddVfx("vfx.named_enemy_mark", target.Position, 110f, 0.32d);
        PlaySfx(TroopStrikeSfx(troop.Kind), 0.86f, 0.08d);
        return true;
    }

    /// <summary>
    /// With no enemy within 760 units, the ally orbits the fort at an angle that advances one
    /// radian per 1900 ms of engine time. The radius is 360 + 22 × (index mod 4), which spreads
    /// allies over four rings. Otherwise it closes to a stand-off distance of max(76, 0.72 × range)
    /// along its aim direction. It attacks only when its cooldown has run out, and the new cooldown
    /// is 72% of the kind's normal, but at least 0.34 seconds.
    /// </summary>
    private void UpdateNamedAllyTroop(TroopState troop, double delta, int index)
    {
        var target = NearestEnemyInRange(troop.Position, 760f);
        if (target == null)
        {
            var orbit = Time.GetTicksMsec() / 1900f + index * 0.83f;
            var goal = FortPosition + new Vector2(MathF.Cos(orbit), MathF.Sin(orbit)) * (360f + (index % 4) * 22);
            MoveTroopToward(troop, goal, delta);
            return;
        }

        var toTarget = target.Position - troop.Position;
        if (toTarget.LengthSquared() > 0.01f) troop.AimDirection = toTarget.Normalized();
        var desired = Math.Max(76f, troop.Range * 0.72f);
        if (toTarget.Length() > desired)
        {
            MoveTroopToward(troop, target.Position - troop.AimDirection * desired, delta);
            return;
        }
        if (troop.AttackCooldown > 0d || target.Hp <= 0f) return;
        if (TryNamedAllyAttack(troop, target))
        {
            troop.AttackCooldown = Math.Max(0.34d, TroopAttackCooldown(troop.Kind) * 0.72);
        }
    }

    /// <summary>
    /// The texture is scaled so its larger side matches the aura radius, with a scale of at least
    /// 0.04. Without a texture it falls back to an arc. Named enemies draw at higher opacity, with
    /// a thicker arc and an extra mark slightly above center.
    /// </summary>
    private void DrawEnemyAuraVisuals(EnemyState enemy)
    {
        if (enemy.AuraKind == EnemyAuraKind.None) return;
        var definition = FortDefenseEnemyAuraCatalog.Get(enemy.AuraKind);
        var texture = Sprite(definition.VfxKey);
        if (texture != null)
        {
            DrawTextureCentered(texture, enemy.Position, Math.Max(0.04f, EnemyAuraRadius(enemy) / Math.Max(texture.GetWidth(), texture.GetHeight())), new Color(1f, 1f, 1f, enemy.IsNamedEnemy ? 0.72f : 0.48f));
        }
        else
        {
            DrawArc(enemy.Position, EnemyAuraRadius(enemy), 0f, Mathf.Tau, 72, definition.Color, enemy.IsNamedEnemy ? 4f : 2f);
        }
        if (enemy.IsNamedEnemy)
        {
            var namedTexture = Sprite("vfx.named_enemy_mark");
            if (namedTexture != null) DrawTextureCentered(namedTexture, enemy.Position + new Vector2(0f, -enemy.Radius * 0.35f), Math.Max(0.035f, enemy.Radius * 2.4f / Math.Max(namedTexture.GetWidth(), namedTexture.GetHeight())), new Color(1f, 1f, 1f, 0.86f));
        }
    }

    private void DrawNamedEnemyLabel(EnemyState enemy, Vector2 barPosition, float barWidth)
    {
        // The font is cached in _damageNumberFont on first use. Names over 42 characters are cut
        // to 39 plus "...", which keeps them at 42.
        var font = _damageNumberFont ??= GetThemeFont("font", "Label");
        if (font == null) return;
        var text = enemy.TrueName.Length > 42 ? enemy.TrueName.Substring(0, 39) + "..." : enemy.TrueName;
        DrawString(font, barPosition + new Vector2(-barWidth * 0.35f, -5f), text, HorizontalAlignment.Left, barWidth * 1.7f, 11, new Color(1f, 0.88f, 0.54f, 0.94f));
    }

    /// <summary>
    /// Unlike enemy auras, the ally aura uses a fixed 230-unit size and a green tint.
    /// </summary>
    private void DrawNamedAllyAura(TroopState troop)
    {
        if (troop.AuraKind == EnemyAuraKind.None) return;
        var definition = FortDefenseEnemyAuraCatalog.Get(troop.AuraKind);
        var texture = Sprite(definition.VfxKey);
        if (texture != null)
        {
            DrawTextureCentered(texture, troop.Position, Math.Max(0.055f, 230f / Math.Max(texture.GetWidth(), texture.GetHeight())), new Color(0.74f, 1f, 0.78f, 0.34f));
        }
        else
        {
            DrawArc(troop.Position, 128f, 0f, Mathf.Tau, 56, new Color(0.64f, 1f, 0.72f, 0.38f), 3f);
        }
    }

    private void DrawNamedAllyExtras(TroopState troop)
    {
        var mark = Sprite("vfx.named_enemy_mark");
        if (mark != null) DrawTextureCentered(mark, troop.Position + new Vector2(0f, -18f), Math.Max(0.04f, 82f / Math.Max(mark.GetWidth(), mark.GetHeight())), new Color(0.78f, 1f, 0.74f, 0.82f));
        var font = _damageNumberFont ??= GetThemeFont("font", "Label");
        if (font == null || string.IsNullOrEmpty(troop.DisplayName)) return;
        // Names over 34 characters are cut to 31 plus "...". The 148-unit box starts 74 units to
        // the left, so it is centered on the troop.
        var text = troop.DisplayName.Length > 34 ? troop.DisplayName.Substring(0, 31) + "..." : troop.DisplayName;
        DrawString(font, troop.Position + new Vector2(-74f, -TroopBodyRadius(troop.Kind) - 20f), text, HorizontalAlignment.Left, 148f, 10, new Color(0.72f, 1f, 0.78f, 0.92f));
    }

    /// <summary>
    /// MistVeil, GraveChoir and BellOfSilence share a spirit spell profile, and any aura not
    /// listed, including None, hits as physical melee.
    /// </summary>
    private static FortDamageProfile NamedAllyDamageProfile(EnemyAuraKind aura)
    {
        return aura switch
        {
            EnemyAuraKind.HoarfrostMantle => new FortDamageProfile(FortDamageCategory.Projectile, FortDamageType.Frost),
            EnemyAuraKind.AshenWard => new FortDamageProfile(FortDamageCategory.Projectile, FortDamageType.Fire),
            EnemyAuraKind.ThornCommunion => new FortDamageProfile(FortDamageCategory.Melee, FortDamageType.Bleed),
            EnemyAuraKind.SaltIronHide => new FortDamageProfile(FortDamageCategory.Siege, FortDamageType.Physical),
            EnemyAuraKind.MistVeil or EnemyAuraKind.GraveChoir or EnemyAuraKind.BellOfSilence => new FortDamageProfile(FortDamageCategory.Spell, FortDamageType.Spirit),
            _ => new FortDamageProfile(FortDamageCategory.Melee, FortDamageType.Physical)
        };
    }

    /// <summary>
    /// Converts the single legacy type into a category and type, then applies the main overload.
    /// </summary>
    private float EnemyAuraDamageTakenMultiplier(EnemyState enemy, FortDamageType legacyType)
    {
        var profile = FortDamageProfile.FromLegacy(legacyType);
        return EnemyAuraDamageTakenMultiplier(enemy, profile.Category, profile.Type);
    }

    /// <summary>
    /// Each matching aura multiplies in, so reductions stack. MistVeil's projectile reduction is
    /// lifted while the enemy is Exposed, and named enemies take 12% less from every source. A
    /// named enemy under AshenWard hit by fire takes 0.66 × 0.88 ≈ 0.58 of the damage.
    /// </summary>
    private float EnemyAuraDamageTakenMultiplier(EnemyState enemy, FortDamageCategory category, FortDamageType type)
    {
        var multiplier = 1f;
        if (type == FortDamageType.Frost && IsProtectedByAura(enemy, EnemyAuraKind.HoarfrostMantle)) multiplier *= 0.58f;
        if ((type == FortDamageType.Fire || type == FortDamageType.Bleed) && IsProtectedByAura(enemy, EnemyAuraKind.AshenWard)) multiplier *= 0.66f;
        if (category == FortDamageCategory.Projectile && IsProtectedByAura(enemy, EnemyAuraKind.MistVeil) && enemy.ExposedSeconds <= 0d) multiplier *= 0.68f;
        if (category == FortDamageCategory.Siege && IsProtectedByAura(enemy, EnemyAuraKind.SaltIronHide)) multiplier *= 0.72f;
        if (category == FortDamageCategory.Melee && IsProtectedByAura(enemy, EnemyAuraKind.ThornCommunion)) multiplier *= 0.82f;
        if (type == FortDamageType.Spirit && IsProtectedByAura(enemy, EnemyAuraKind.GraveChoir)) multiplier *= 0.8f;
        if (enemy.IsNamedEnemy) multiplier *= 0.88f;
        return multiplier;
    }
}
