/*
 * Keeps timed ground areas near the fort: mist fields, and ground area fields that slow, burn,
 * chill, freeze or damage enemies. It also resolves reactions between overlapping ground fields
 * and applies ogham status echoes and freezes. Each add method merges a new area into a nearby
 * existing one or appends it; when the list is full, it evicts the entry with the least time
 * remaining. The per-frame update methods age the fields and remove expired ones. On each field's
 * contact pulse, they affect live enemies within the field radius plus 35% of the enemy radius.
 * Field and cooldown entries are changed as local copies and written back into their lists, so
 * every change needs that write-back.
 */
namespace MelreDex.Runtime;

using System;
using System.Linq;
using Godot;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Applies mist to one enemy without trying a conversion first. MistSeconds can only grow: it
    /// becomes the larger of its current value and the scaled duration. The allowSecondaryEffects
    /// flag gates all three follow-ups: bonus damage, chill and the ogham echo.
    /// </summary>
    private void ApplyMistDirect(EnemyState enemy, double duration, bool allowSecondaryEffects = true, bool playCue = true)
    {
        var mercyMultiplier = MistDurationMultiplier();
        enemy.MistSeconds = Math.Max(enemy.MistSeconds, duration * mercyMultiplier);
        // Bonus damage needs a duration longer than one mist field contact interval, plus at least
        // one of the three mist upgrades.
        if (allowSecondaryEffects && duration > MistFieldContactIntervalSeconds)
        {
            if (_upgradeLevels["heavy_fog"] > 0 || _majorUpgradeLevels["mist_sidhe"] > 0 || _majorUpgradeLevels["lake_remembers_winter"] > 0)
            {
                // Example: wave 10, heavy_fog 1, both majors 0 gives 4 + 1.2 + 4 = 9.2 before the
                // potency multiplier.
                DealStatusGeneratedDamage(enemy, (4f + _wave * 0.12f + _upgradeLevels["heavy_fog"] * 4 + _majorUpgradeLevels["mist_sidhe"] * 7 + _majorUpgradeLevels["lake_remembers_winter"] * 7) * PassiveStatusApplicationPotencyMultiplier(), FortDefenseDamageSources.SidheMist);
            }
        }
        if (playCue)
        {
            // Randomizes the pitch between 0.9 and 1.0 so repeated cues differ.
            PlaySfx("status.mist", 0.9f + _random.NextSingle() * 0.1f, 0.24);
        }
        if (allowSecondaryEffects && _majorUpgradeLevels["lake_remembers_winter"] > 0)
        {
            // Example: lake_remembers_winter level 1 passes 0.55 + 0.16 = 0.71 to ApplyChill.
            ApplyChill(enemy, 0.55 + _majorUpgradeLevels["lake_remembers_winter"] * 0.16);
        }
        if (allowSecondaryEffects)
        {
            // Passes the Chill kind, so the echo takes the chill-and-mist branch, which ignores
            // potency. The echo duration is 80% of the scaled mist duration.
            TryEchoOghamStatus(enemy, DamageNumberKind.Chill, 0f, duration * mercyMultiplier * 0.8);
        }
    }

    /// <summary>
    /// Ignores empty or zero-length requests. Otherwise it grows the first existing field close
    /// enough, or adds a field, or replaces the field closest to expiring.
    /// </summary>
    private void AddOrRefreshMistField(Vector2 position, float radius, double duration)
    {
        if (duration <= 0.0 || radius <= 0.0f)
        {
            return;
        }

        // Clamps first, so both the merge test and a new field use the capped radius.
        radius = Math.Min(MaximumMistFieldRadius, radius);
        for (var index = 0; index < _mistFields.Count; index++)
        {
            var existing = _mistFields[index];
            var distance = existing.Position.DistanceTo(position);
            // A new field merges if its center lies within 72% of the smaller radius, but never
            // less than 56 units. Example: existing radius 100 and new radius 120 give a merge
            // distance of max(56, 72) = 72, so a center 50 away merges.
            var mergeDistance = Math.Max(56.0f, Math.Min(existing.Radius, radius) * 0.72f);
            if (distance > mergeDistance)
            {
                continue;
            }

            // The merged radius grows so it covers most of the new area. Continuing the example:
            // max(100, 50 + 74.4) = 124.4, then capped at MaximumMistFieldRadius. The radius never
            // shrinks.
            existing.Radius = Math.Min(MaximumMistFieldRadius, Math.Max(existing.Radius, distance + radius * 0.62f));
            existing.Duration = Math.Max(existing.Duration, duration);
            // Duration and remaining time can only be extended by a merge, never shortened.
            existing.Remaining = Math.Max(existing.Remaining, duration);
            // Pulls the next contact pulse to at most 0.08 s away, so a refreshed field touches
            // enemies almost at once.
            existing.ContactPulseSeconds = Math.Min(existing.ContactPulseSeconds, 0.08);
            _mistFields[index] = existing;
            return;
        }

        var field = new MistFieldState(position, radius, duration);
        // Below capacity the new field is just appended.
        if (_mistFields.Count < MaxMistFields)
        {
            _mistFields.Add(field);
            return;
        }

        // At capacity the new field takes the slot of the field with the least time remaining. On
        // ties, the earliest index wins, because equal values do not replace the current pick.
        var weakestIndex = 0;
        var weakestRemaining = _mistFields[0].Remaining;
        for (var index = 1; index < _mistFields.Count; index++)
        {
            if (_mistFields[index].Remaining >= weakestRemaining)
            {
                continue;
            }

            weakestIndex = index;
            weakestRemaining = _mistFields[index].Remaining;
        }

        _mistFields[weakestIndex] = field;
    }

    /// <summary>
    /// Advances all mist fields by delta, drops expired ones, and on each field's contact pulse
    /// applies mist contact to live enemies inside it.
    /// </summary>
    private void UpdateMistFields(double delta)
    {
        if (delta <= 0.0 || _mistFields.Count == 0)
        {
            return;
        }

        // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
        for (var index = _mistFields.Count - 1; index >= 0; index--)
        {
            var field = _mistFields[index];
            field.Age += delta;
            field.Remaining -= delta;
            if (field.Remaining <= 0.0)
            {
                _mistFields.RemoveAt(index);
                continue;
            }

            // Only surviving fields tick their pulse timers. The secondary timer keeps counting
            // down even when no contact happens this frame.
            field.ContactPulseSeconds -= delta;
            field.SecondaryPulseSeconds -= delta;
            // The field is written back before skipping, so the age, remaining and timer changes
            // are kept.
            if (field.ContactPulseSeconds > 0.0)
            {
                _mistFields[index] = field;
                continue;
            }

            // Resets to a fixed interval instead of adding it, so any overshoot past zero in a
            // long frame is dropped.
            field.ContactPulseSeconds = MistFieldContactIntervalSeconds;
            // Secondary effects ride only on contact pulses that come after the slower secondary
            // timer has expired.
            var canApplySecondaryEffects = field.SecondaryPulseSeconds <= 0.0;
            if (canApplySecondaryEffects)
            {
                field.SecondaryPulseSeconds = MistFieldSecondaryIntervalSeconds;
            }
            for (var enemyIndex = 0; enemyIndex < _enemies.Count; enemyIndex++)
            {
                var enemy = _enemies[enemyIndex];
                if (enemy.Hp <= 0.0f)
                {
                    continue;
                }

                // Counts an enemy as inside when its center is within the field radius plus 35% of
                // its own radius. Squared distances avoid a square root.
                var contactRadius = field.Radius + enemy.Radius * 0.35f;
                if (enemy.Position.DistanceSquaredTo(field.Position) > contactRadius * contactRadius)
                {
                    continue;
                }

                // Each enemy also has its own 0.9 s secondary cooldown, set here. An enemy
                // standing in several overlapping mist fields gets secondary effects from only one
                // of them per cooldown.
                var applySecondaryEffects = canApplySecondaryEffects && enemy.MistFieldSecondaryCooldownSeconds <= 0.0;
                if (applySecondaryEffects)
                {
                    enemy.MistFieldSecondaryCooldownSeconds = 0.9;
                }

                // Uses MistFieldExitLingerSeconds as the contact duration and passes false as the
                // last argument.
                ApplyMistContact(enemy, MistFieldExitLingerSeconds, applySecondaryEffects, false);
            }

            _mistFields[index] = field;
        }
    }

    private void AddBlackthornSnareField(Vector2 position, float radius, double duration)
    {
        // Snare strength is a fixed 0.62 slow multiplier. For control fields, contact keeps the
        // lowest multiplier an enemy holds.
        AddOrRefreshGroundAreaField(GroundAreaFieldKind.BlackthornSnare, position, AreaRadius(radius), duration, 0.62f, 0f, 0f, 0f, MistFieldExitLingerSeconds, GroundAreaFieldSecondaryIntervalSeconds);
    }

    private void AddRootbindField(Vector2 position, float radius, double duration)
    {
        // Lower strength is a stronger slow. Ranks lower it from 0.38 to a floor of 0.24. Example:
        // living_roots 5 and deep_grove_oath 2 give 0.38 − 0.06 − 0.07 = 0.25.
        var strength = Math.Max(0.24f, 0.38f - TalentRank("darach_living_roots") * 0.012f - TalentRank("darach_deep_grove_oath") * 0.035f);
        AddOrRefreshGroundAreaField(GroundAreaFieldKind.Rootbind, position, AreaRadius(radius), duration, strength, 0f, 0f, 0f, MistFieldExitLingerSeconds, GroundAreaFieldSecondaryIntervalSeconds);
    }

    private void AddTideChannelField(Vector2 position, float radius, double duration)
    {
        // Base multiplier 0.55, lowered by three talents to a floor of 0.36. Example: every rank
        // at 2 gives 0.55 − 0.036 − 0.05 − 0.06 = 0.404.
        var strength = Math.Max(0.36f, 0.55f - TalentRank("farraige_sea_gate") * 0.018f - TalentRank("farraige_ninth_wave_choice") * 0.025f - TalentRank("farraige_deep_current") * 0.03f);
        AddOrRefreshGroundAreaField(GroundAreaFieldKind.TideChannel, position, AreaRadius(radius), duration, strength, 0f, 0f, 0f, MistFieldExitLingerSeconds, GroundAreaFieldSecondaryIntervalSeconds);
    }

    /// <summary>
    /// Works like AddOrRefreshMistField, with two differences. Fields merge only with fields of the
    /// same kind, and the minimum merge distance is 64. New fields are placed by kind priority
    /// instead of appended.
    /// </summary>
    private void AddOrRefreshGroundAreaField(GroundAreaFieldKind kind, Vector2 position, float radius, double duration, float strength = 0f, float secondaryStrength = 0f, float secondaryChance = 0f, float damagePerPulse = 0f, double lingerSeconds = 0.72, double secondaryIntervalSeconds = GroundAreaFieldSecondaryIntervalSeconds)
    {
        if (duration <= 0.0 || radius <= 0.0f)
        {
            return;
        }

        radius = Math.Min(MaximumGroundAreaFieldRadius, radius);
        for (var index = 0; index < _groundAreaFields.Count; index++)
        {
            var existing = _groundAreaFields[index];
            if (existing.Kind != kind)
            {
                continue;
            }

            var distance = existing.Position.DistanceTo(position);
            var mergeDistance = Math.Max(64.0f, Math.Min(existing.Radius, radius) * 0.72f);
            if (distance > mergeDistance)
            {
                continue;
            }

            existing.Radius = Math.Min(MaximumGroundAreaFieldRadius, Math.Max(existing.Radius, distance + radius * 0.62f));
            existing.Duration = Math.Max(existing.Duration, duration);
            existing.Remaining = Math.Max(existing.Remaining, duration);
            // Control fields keep the lower strength, because there strength is a slow multiplier
            // where less is stronger. Every other kind keeps the higher value.
            existing.Strength = IsGroundControlField(kind)
                ? Math.Min(existing.Strength, strength)
                : Math.Max(existing.Strength, strength);
            existing.SecondaryStrength = Math.Max(existing.SecondaryStrength, secondaryStrength);
            existing.SecondaryChance = Math.Max(existing.SecondaryChance, secondaryChance);
            existing.DamagePerPulse = Math.Max(existing.DamagePerPulse, damagePerPulse);
            existing.LingerSeconds = Math.Max(existing.LingerSeconds, lingerSeconds);
            // Keeps the shorter secondary interval, so merging can only make secondary effects
            // fire more often.
            existing.SecondaryIntervalSeconds = Math.Min(existing.SecondaryIntervalSeconds, secondaryIntervalSeconds);
            _groundAreaFields[index] = existing;
            return;
        }

        // Each new field takes the next id. Pair cooldowns use these ids, and a merge keeps the
        // existing field's id.
        var field = new GroundAreaFieldState(_nextGroundAreaFieldId++, kind, position, radius, duration, strength, secondaryStrength, secondaryChance, damagePerPulse, lingerSeconds, secondaryIntervalSeconds);
        if (_groundAreaFields.Count < MaxGroundAreaFields)
        {
            InsertGroundAreaFieldByPriority(field);
            return;
        }

        // Finds the field with the least remaining time. Removing it and then inserting by
        // priority keeps the list in priority order, which replacing in place would not.
        var weakestIndex = 0;
        var weakestRemaining = _groundAreaFields[0].Remaining;
        for (var index = 1; index < _groundAreaFields.Count; index++)
        {
            if (_groundAreaFields[index].Remaining >= weakestRemaining)
            {
                continue;
            }

            weakestIndex = index;
            weakestRemaining = _groundAreaFields[index].Remaining;
        }

        _groundAreaFields.RemoveAt(weakestIndex);
        InsertGroundAreaFieldByPriority(field);
    }

    /// <summary>
    /// Inserts after every field whose priority is equal or higher. The list stays sorted from high
    /// to low, and the newest field goes last within its priority tier. Example: priorities [40,
    /// 30, 0] plus a 20 gives [40, 30, 20, 0]. The forward contact pass and the pair scan both
    /// visit higher-priority kinds first.
    /// </summary>
    private void InsertGroundAreaFieldByPriority(GroundAreaFieldState field)
    {
        var priority = GroundAreaFieldPriority(field.Kind);
        var insertIndex = 0;
        while (insertIndex < _groundAreaFields.Count && GroundAreaFieldPriority(_groundAreaFields[insertIndex].Kind) >= priority)
        {
            insertIndex++;
        }

        _groundAreaFields.Insert(insertIndex, field);
    }

    /// <summary>
    /// Black ice kill zones come first and fire pits last among the ranked kinds. Every other kind,
    /// including all control fields, shares priority 0.
    /// </summary>
    private static int GroundAreaFieldPriority(GroundAreaFieldKind kind) => kind switch
    {
        GroundAreaFieldKind.BlackIceKillZone => 40,
        GroundAreaFieldKind.ForgeBrazier => 30,
        GroundAreaFieldKind.BlackIceMoat => 20,
        GroundAreaFieldKind.FirePit => 10,
        _ => 0
    };

    /// <summary>
    /// Control fields act as slows on every contact pulse, merge by keeping the lower strength, and
    /// ignore the secondary pulse.
    /// </summary>
    private static bool IsGroundControlField(GroundAreaFieldKind kind)
    {
        return kind is GroundAreaFieldKind.BlackthornSnare
            or GroundAreaFieldKind.Rootbind
            or GroundAreaFieldKind.TideChannel
            or GroundAreaFieldKind.TideMoat
            or GroundAreaFieldKind.TideGate;
    }

    /// <summary>
    /// Runs every update and refreshes the fort-centered moats with a 0.78 s duration. They last
    /// only while this keeps running, so they expire within 0.78 s once play stops or the upgrade
    /// is gone.
    /// </summary>
    private void EnsurePersistentGroundAreaFields()
    {
        var blackIceLevel = _upgradeLevels["black_ice_moat"];
        var tideMoatLevel = _upgradeLevels["tide_moat"];
        var tideGateLevel = _majorUpgradeLevels["tide_gate"];
        if (_phase != GamePhase.Playing)
        {
            return;
        }

        // Every call uses FortPosition, so the refresh merges into the same moat at distance 0.
        // Example: tide_moat level 2 gives AreaRadius(620), strength max(0.52, 0.86) = 0.86, and
        // linger MistFieldExitLingerSeconds + 0.12.
        if (tideMoatLevel > 0)
        {
            AddOrRefreshGroundAreaField(GroundAreaFieldKind.TideMoat, FortPosition, AreaRadius(540 + tideMoatLevel * 40), 0.78, Math.Max(0.52f, 1.0f - tideMoatLevel * 0.07f), 0f, 0f, 0f, MistFieldExitLingerSeconds + tideMoatLevel * 0.06, GroundAreaFieldSecondaryIntervalSeconds);
        }

        if (tideGateLevel > 0)
        {
            // The tide gate strength stays at 0.82 at every level. Only its radius and linger grow
            // with tideGateLevel.
            AddOrRefreshGroundAreaField(GroundAreaFieldKind.TideGate, FortPosition, AreaRadius(700 + tideGateLevel * 70), 0.78, 0.82f, 0f, 0f, 0f, 0.82 + tideGateLevel * 0.08, GroundAreaFieldSecondaryIntervalSeconds);
        }

        if (blackIceLevel > 0)
        {
            // Example at level 1: Strength 0.8 goes to ApplyChill, SecondaryStrength 0.67 goes to
            // ApplyFreeze, and the freeze roll chance is 0.16.
            AddOrRefreshGroundAreaField(GroundAreaFieldKind.BlackIceMoat, FortPosition, AreaRadius(430.0f), 0.78, 0.65f + blackIceLevel * 0.15f, 0.55f + blackIceLevel * 0.12f, 0.12f + blackIceLevel * 0.04f, 0f, MistFieldExitLingerSeconds + blackIceLevel * 0.1, GroundAreaFieldSecondaryIntervalSeconds);
        }
    }

    /// <summary>
    /// The order matters: tick the pair cooldowns, refresh persistent moats, age and expire fields,
    /// pulse contacts, then check field pairs for interactions.
    /// </summary>
    private void UpdateGroundAreaFields(double delta)
    {
        if (delta <= 0.0)
        {
            return;
        }

        UpdateGroundFieldInteractionCooldowns(delta);
        EnsurePersistentGroundAreaFields();
        if (_groundAreaFields.Count == 0)
        {
            // Clears the counter here because the early return skips
            // UpdateGroundFieldInteractions, which would otherwise reset it.
            _groundFieldInteractionsResolvedLastUpdate = 0;
            return;
        }

        // The first pass only ages fields and counts down their timers, going backwards so
        // removals are safe. Contact happens in a second pass over the survivors.
        for (var index = _groundAreaFields.Count - 1; index >= 0; index--)
        {
            var field = _groundAreaFields[index];
            field.Age += delta;
            field.Remaining -= delta;
            if (field.Remaining <= 0.0)
            {
                _groundAreaFields.RemoveAt(index);
                continue;
            }

            field.ContactPulseSeconds -= delta;
            field.SecondaryPulseSeconds -= delta;
            _groundAreaFields[index] = field;
        }

        // Goes forward, in priority order, so higher-priority fields affect enemies first within
        // the same frame.
        for (var fieldIndex = 0; fieldIndex < _groundAreaFields.Count; fieldIndex++)
        {
            var field = _groundAreaFields[fieldIndex];
            if (field.ContactPulseSeconds > 0.0)
            {
                continue;
            }

            // A new contact pulse starts at the shared ground interval. Each field keeps its own
            // secondary interval.
            field.ContactPulseSeconds = GroundAreaFieldContactIntervalSeconds;
            // Non-control fields act only on pulses where this is true.
            var applySecondaryEffects = field.SecondaryPulseSeconds <= 0.0;
            if (applySecondaryEffects)
            {
                field.SecondaryPulseSeconds = field.SecondaryIntervalSeconds;
            }
            for (var enemyIndex = 0; enemyIndex < _enemies.Count; enemyIndex++)
            {
                var enemy = _enemies[enemyIndex];
                if (enemy.Hp <= 0.0f)
                {
                    continue;
                }

                var contactRadius = field.Radius + enemy.Radius * 0.35f;
                if (enemy.Position.DistanceSquaredTo(field.Position) > contactRadius * contactRadius)
                {
                    continue;
                }

                // The field copy passed here already has its timers reset, and it is written back
                // after all enemies are handled.
                ApplyGroundAreaFieldContact(enemy, field, applySecondaryEffects);
            }

            _groundAreaFields[fieldIndex] = field;
        }

        // Runs last, so interactions see this frame's expired fields removed and new fields added.
        UpdateGroundFieldInteractions(delta);
    }

    // Hazard pairs can echo when fields overlap, but the cooldown prevents permanent moats from creating an endless number storm.
    private void UpdateGroundFieldInteractionCooldowns(double delta)
    {
        // Walks backwards and drops each pair cooldown once its time runs out. After that, the
        // pair can react again.
        for (var index = _groundFieldInteractionCooldowns.Count - 1; index >= 0; index--)
        {
            var cooldown = _groundFieldInteractionCooldowns[index];
            cooldown.Remaining -= delta;
            if (cooldown.Remaining <= 0.0)
            {
                _groundFieldInteractionCooldowns.RemoveAt(index);
                continue;
            }

            _groundFieldInteractionCooldowns[index] = cooldown;
        }
    }

    /// <summary>
    /// Finds pairs of overlapping fields with a matching reaction and resolves them. It runs at
    /// most once per check interval, and each check has a limit on how many reactions it resolves.
    /// </summary>
    private void UpdateGroundFieldInteractions(double delta)
    {
        _groundFieldInteractionCheckSeconds -= delta;
        // Reset on every call, so the counter shows only reactions resolved by this call and reads
        // 0 on throttled frames.
        _groundFieldInteractionsResolvedLastUpdate = 0;
        // A single field has nothing to react with. The check timer keeps running down either way.
        if (_groundFieldInteractionCheckSeconds > 0.0 || _groundAreaFields.Count < 2)
        {
            return;
        }

        _groundFieldInteractionCheckSeconds = GroundFieldInteractionCheckIntervalSeconds;
        // Visits each unordered pair once, with the first index below the second, and stops both
        // loops once the per-update limit is reached.
        for (var firstIndex = 0; firstIndex < _groundAreaFields.Count - 1 && _groundFieldInteractionsResolvedLastUpdate < MaxGroundFieldInteractionsPerUpdate; firstIndex++)
        {
            var first = _groundAreaFields[firstIndex];
            for (var secondIndex = firstIndex + 1; secondIndex < _groundAreaFields.Count && _groundFieldInteractionsResolvedLastUpdate < MaxGroundFieldInteractionsPerUpdate; secondIndex++)
            {
                var second = _groundAreaFields[secondIndex];
                // Runs the cheap kind test first, then the geometry test, then the cooldown
                // search.
                if (!TryGroundFieldInteraction(first.Kind, second.Kind, out var interaction)
                    || !GroundFieldsOverlap(first, second)
                    || GroundFieldInteractionOnCooldown(first.Id, second.Id))
                {
                    continue;
                }

                // The cooldown is reserved before resolving, so this pair cannot react again until
                // its cooldown expires.
                ReserveGroundFieldInteractionCooldown(first.Id, second.Id);
                ResolveGroundFieldInteraction(interaction, first, second);
                _groundFieldInteractionsResolvedLastUpdate++;
            }
        }
    }

    /// <summary>
    /// Two fields overlap when their centers are no farther apart than the sum of their radii, so
    /// touching counts. Example: radii 100 and 80 overlap at 180 apart.
    /// </summary>
    private static bool GroundFieldsOverlap(GroundAreaFieldState first, GroundAreaFieldState second)
    {
        var contactRadius = first.Radius + second.Radius;
        return first.Position.DistanceSquaredTo(second.Position) <= contactRadius * contactRadius;
    }

    /// <summary>
    /// Each rule is tested in both orders, so the result does not depend on which field comes
    /// first. When false is returned, the out value is a placeholder the caller never reads.
    /// </summary>
    private static bool TryGroundFieldInteraction(GroundAreaFieldKind first, GroundAreaFieldKind second, out GroundFieldInteractionKind interaction)
    {
        if ((IsFireGroundField(first) && IsBlackIceGroundField(second)) || (IsFireGroundField(second) && IsBlackIceGroundField(first)))
        {
            interaction = GroundFieldInteractionKind.ThermalShatter;
            return true;
        }

        if ((IsFireGroundField(first) && IsTideGroundField(second)) || (IsFireGroundField(second) && IsTideGroundField(first)))
        {
            interaction = GroundFieldInteractionKind.SteamVeil;
            return true;
        }

        if ((first == GroundAreaFieldKind.Rootbind && IsTideGroundField(second)) || (second == GroundAreaFieldKind.Rootbind && IsTideGroundField(first)))
        {
            interaction = GroundFieldInteractionKind.DrownedRoots;
            return true;
        }

        if ((first == GroundAreaFieldKind.BlackthornSnare && IsTideGroundField(second)) || (second == GroundAreaFieldKind.BlackthornSnare && IsTideGroundField(first)))
        {
            interaction = GroundFieldInteractionKind.ThornCurrent;
            return true;
        }

        interaction = GroundFieldInteractionKind.ThermalShatter;
        return false;
    }

    private static bool IsFireGroundField(GroundAreaFieldKind kind) => kind is GroundAreaFieldKind.FirePit or GroundAreaFieldKind.ForgeBrazier;
    private static bool IsBlackIceGroundField(GroundAreaFieldKind kind) => kind is GroundAreaFieldKind.BlackIceMoat or GroundAreaFieldKind.BlackIceKillZone;

    private static bool IsTideGroundField(GroundAreaFieldKind kind)
    {
        return kind is GroundAreaFieldKind.TideChannel or GroundAreaFieldKind.TideMoat or GroundAreaFieldKind.TideGate;
    }

    /// <summary>
    /// Linear search over the pair cooldowns, using the same normalized id order that
    /// ReserveGroundFieldInteractionCooldown stores.
    /// </summary>
    private bool GroundFieldInteractionOnCooldown(int firstFieldId, int secondFieldId)
    {
        NormalizeGroundFieldPair(ref firstFieldId, ref secondFieldId);
        for (var index = 0; index < _groundFieldInteractionCooldowns.Count; index++)
        {
            var cooldown = _groundFieldInteractionCooldowns[index];
            if (cooldown.FirstFieldId == firstFieldId && cooldown.SecondFieldId == secondFieldId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Adds a pair cooldown. At capacity it overwrites the entry closest to expiring, so that pair
    /// may react again early.
    /// </summary>
    private void ReserveGroundFieldInteractionCooldown(int firstFieldId, int secondFieldId)
    {
        NormalizeGroundFieldPair(ref firstFieldId, ref secondFieldId);
        var cooldown = new GroundFieldInteractionCooldownState(firstFieldId, secondFieldId, GroundFieldInteractionPairCooldownSeconds);
        if (_groundFieldInteractionCooldowns.Count < MaxGroundFieldInteractionCooldowns)
        {
            _groundFieldInteractionCooldowns.Add(cooldown);
            return;
        }

        var weakestIndex = 0;
        var weakestRemaining = _groundFieldInteractionCooldowns[0].Remaining;
        for (var index = 1; index < _groundFieldInteractionCooldowns.Count; index++)
        {
            if (_groundFieldInteractionCooldowns[index].Remaining >= weakestRemaining)
            {
                continue;
            }

            weakestIndex = index;
            weakestRemaining = _groundFieldInteractionCooldowns[index].Remaining;
        }

        _groundFieldInteractionCooldowns[weakestIndex] = cooldown;
    }

    /// <summary>
    /// Puts the lower id first, so (7, 3) and (3, 7) give the same key.
    /// </summary>
    private static void NormalizeGroundFieldPair(ref int firstFieldId, ref int secondFieldId)
    {
        if (firstFieldId <= secondFieldId)
        {
            return;
        }

        var swap = secondFieldId;
        secondFieldId = firstFieldId;
        firstFieldId = swap;
    }

    /// <summary>
    /// The reaction is centered midway between the fields. Its radius is the smaller field radius
    /// minus a quarter of the distance, clamped to [72, MaximumMistFieldRadius]. Example: radii 200
    /// and 150 at 120 apart give 150 − 30 = 120.
    /// </summary>
    private void ResolveGroundFieldInteraction(GroundFieldInteractionKind interaction, GroundAreaFieldState first, GroundAreaFieldState second)
    {
        var center = (first.Position + second.Position) * 0.5f;
        var distance = first.Position.DistanceTo(second.Position);
        var radius = Math.Clamp(Math.Min(first.Radius, second.Radius) - distance * 0.25f, 72.0f, MaximumMistFieldRadius);
        switch (interaction)
        {
            case GroundFieldInteractionKind.ThermalShatter:
                ResolveThermalShatter(first, second, center, radius);
                break;
            case GroundFieldInteractionKind.SteamVeil:
                // Steam veil spawns or refreshes a mist field at the center, with 90% of the
                // reaction radius and 2.4 s times the mist duration multiplier.
                AddOrRefreshMistField(center, Math.Min(MaximumMistFieldRadius, radius * 0.9f), 2.4 * MistDurationMultiplier());
                PlaySfx("status.mist", 0.94f, 0.24);
                break;
            case GroundFieldInteractionKind.DrownedRoots:
                ResolveDrownedRoots(first, second, center, radius);
                break;
            case GroundFieldInteractionKind.ThornCurrent:
                ResolveThornCurrent(first, second, center, radius);
                break;
        }
    }

    /// <summary>
    /// Each live enemy inside both fields takes a fire hit, then a frost hit. The scaled part of
    /// each hit is capped at 42. Example at wave 10: fire Strength 20 gives 14 + 2.5 + 11 = 27.5,
    /// and frost Strength 0.8 gives 14 + 2.5 + 5.6 = 22.1.
    /// </summary>
    private void ResolveThermalShatter(GroundAreaFieldState first, GroundAreaFieldState second, Vector2 center, float radius)
    {
        var fire = IsFireGroundField(first.Kind) ? first : second;
        var frost = IsBlackIceGroundField(first.Kind) ? first : second;
        var fireDamage = 14f + _wave * 0.25f + Math.Min(42.0f, fire.Strength * 0.55f + fire.DamagePerPulse * 0.18f);
        var frostDamage = 14f + _wave * 0.25f + Math.Min(42.0f, frost.Strength * 7f + frost.DamagePerPulse * 0.30f);
        var affected = 0;
        for (var index = 0; index < _enemies.Count && affected < MaxGroundFieldInteractionTargets; index++)
        {
            var enemy = _enemies[index];
            if (enemy.Hp <= 0.0f || !EnemyInsideBothGroundFields(enemy, first, second))
            {
                continue;
            }

            DealStatusGeneratedDamage(enemy, fireDamage, FortDefenseDamageSources.ThermalShatterFire);
            // Frost damage, fracture and knockback apply only if the fire hit did not kill. A
            // killed enemy still counts toward the target limit.
            if (enemy.Hp > 0.0f)
            {
                DealStatusGeneratedDamage(enemy, frostDamage, FortDefenseDamageSources.ThermalShatterFrost);
                ApplyFracture(enemy, 0.7);
                KnockGroundInteractionEnemy(enemy, center, 14.0f);
            }
            affected++;
        }

        AddVfx("vfx.fire_splash", center, radius, 0.45);
        AddVfx("vfx.frost_shatter", center, radius * 0.9f, 0.45);
        PlaySfx("status.freeze", 1.02f, 0.24);
    }

    /// <summary>
    /// Tightens the rootbind slow on enemies inside both fields to 78% of the rootbind strength.
    /// Example: 0.38 gives 0.2964. It deals no damage.
    /// </summary>
    private void ResolveDrownedRoots(GroundAreaFieldState first, GroundAreaFieldState second, Vector2 center, float radius)
    {
        var rootbind = first.Kind == GroundAreaFieldKind.Rootbind ? first : second;
        var affected = 0;
        for (var index = 0; index < _enemies.Count && affected < MaxGroundFieldInteractionTargets; index++)
        {
            var enemy = _enemies[index];
            if (enemy.Hp <= 0.0f || !EnemyInsideBothGroundFields(enemy, first, second))
            {
                continue;
            }

            enemy.RootbindFieldSlowMultiplier = Math.Min(enemy.RootbindFieldSlowMultiplier, rootbind.Strength * 0.78f);
            enemy.RootbindFieldSlowSeconds = Math.Max(enemy.RootbindFieldSlowSeconds, 1.05);
            enemy.SlowIndicatorSeconds = Math.Max(enemy.SlowIndicatorSeconds, 1.05);
            // Also lowers knockback resistance by 0.05, never below zero.
            enemy.KnockbackResistance = Math.Max(0.0f, enemy.KnockbackResistance - 0.05f);
            affected++;
        }

        AddVfx("vfx.rootbind", center, radius, 0.42);
        AddVfx("vfx.tide_wave", center, radius * 0.88f, 0.38);
        PlaySfx("trap.trigger", 0.88f, 0.28);
    }

    /// <summary>
    /// Deals wave-scaled damage, for example 12 + 2.2 = 14.2 at wave 10. It extends only the
    /// blackthorn and tide channel slow timers; the slow multipliers stay whatever the enemy
    /// already holds.
    /// </summary>
    private void ResolveThornCurrent(GroundAreaFieldState first, GroundAreaFieldState second, Vector2 center, float radius)
    {
        var damage = 12f + _wave * 0.22f;
        var affected = 0;
        for (var index = 0; index < _enemies.Count && affected < MaxGroundFieldInteractionTargets; index++)
        {
            var enemy = _enemies[index];
            if (enemy.Hp <= 0.0f || !EnemyInsideBothGroundFields(enemy, first, second))
            {
                continue;
            }

            DealStatusGeneratedDamage(enemy, damage, FortDefenseDamageSources.ThornCurrent);
            enemy.BlackthornFieldSlowSeconds = Math.Max(enemy.BlackthornFieldSlowSeconds, 1.0);
            enemy.TideChannelFieldSlowSeconds = Math.Max(enemy.TideChannelFieldSlowSeconds, 1.0);
            enemy.SlowIndicatorSeconds = Math.Max(enemy.SlowIndicatorSeconds, 1.0);
            affected++;
        }

        AddVfx("vfx.blackthorn_snare", center, radius, 0.42);
        AddVfx("vfx.tide_wave", center, radius * 0.88f, 0.38);
        PlaySfx("trap.trigger", 1.02f, 0.28);
    }

    /// <summary>
    /// Uses the same 35%-of-enemy-radius allowance as the contact test, applied to both fields.
    /// </summary>
    private static bool EnemyInsideBothGroundFields(EnemyState enemy, GroundAreaFieldState first, GroundAreaFieldState second)
    {
        var firstContactRadius = first.Radius + enemy.Radius * 0.35f;
        var secondContactRadius = second.Radius + enemy.Radius * 0.35f;
        return enemy.Position.DistanceSquaredTo(first.Position) <= firstContactRadius * firstContactRadius
            && enemy.Position.DistanceSquaredTo(second.Position) <= secondContactRadius * secondContactRadius;
    }

    /// <summary>
    /// Pushes the enemy away from origin. If the enemy sits exactly on origin, the normalized
    /// direction has zero length and it is pushed to the right instead.
    /// </summary>
    private void KnockGroundInteractionEnemy(EnemyState enemy, Vector2 origin, float distance)
    {
        var direction = (enemy.Position - origin).Normalized();
        if (direction.LengthSquared() <= 0.0f)
        {
            direction = Vector2.Right;
        }

        // Resistance shortens the push but never below 12% of the distance. Example: resistance
        // 0.5 turns 14 into 7.
        var adjustedDistance = distance * Math.Max(0.12f, 1.0f - enemy.KnockbackResistance);
        enemy.Position += direction * adjustedDistance;
        // Each knock raises resistance up to its cap, so repeated knocks push less far.
        enemy.KnockbackResistance = Math.Min(KnockbackResistanceCap(enemy), enemy.KnockbackResistance + KnockbackResistanceGain(enemy));
        enemy.KnockbackIndicatorSeconds = Math.Max(enemy.KnockbackIndicatorSeconds, 1.2);
    }

    /// <summary>
    /// Control fields slow on every contact pulse. All other kinds act only when
    /// applySecondaryEffects is true.
    /// </summary>
    private void ApplyGroundAreaFieldContact(EnemyState enemy, GroundAreaFieldState field, bool applySecondaryEffects)
    {
        if (IsGroundControlField(field.Kind))
        {
            switch (field.Kind)
            {
                case GroundAreaFieldKind.BlackthornSnare:
                    // Each control kind has its own multiplier and timer. Contact keeps the lowest
                    // multiplier and the longest linger, so overlapping fields of one kind never
                    // weaken an existing slow.
                    enemy.BlackthornFieldSlowMultiplier = Math.Min(enemy.BlackthornFieldSlowMultiplier, field.Strength);
                    enemy.BlackthornFieldSlowSeconds = Math.Max(enemy.BlackthornFieldSlowSeconds, field.LingerSeconds);
                    break;
                case GroundAreaFieldKind.Rootbind:
                    enemy.RootbindFieldSlowMultiplier = Math.Min(enemy.RootbindFieldSlowMultiplier, field.Strength);
                    enemy.RootbindFieldSlowSeconds = Math.Max(enemy.RootbindFieldSlowSeconds, field.LingerSeconds);
                    break;
                case GroundAreaFieldKind.TideChannel:
                    enemy.TideChannelFieldSlowMultiplier = Math.Min(enemy.TideChannelFieldSlowMultiplier, field.Strength);
                    enemy.TideChannelFieldSlowSeconds = Math.Max(enemy.TideChannelFieldSlowSeconds, field.LingerSeconds);
                    break;
                case GroundAreaFieldKind.TideMoat:
                    enemy.TideMoatFieldSlowMultiplier = Math.Min(enemy.TideMoatFieldSlowMultiplier, field.Strength);
                    enemy.TideMoatFieldSlowSeconds = Math.Max(enemy.TideMoatFieldSlowSeconds, field.LingerSeconds);
                    break;
                case GroundAreaFieldKind.TideGate:
                    enemy.TideGateFieldSlowMultiplier = Math.Min(enemy.TideGateFieldSlowMultiplier, field.Strength);
                    enemy.TideGateFieldSlowSeconds = Math.Max(enemy.TideGateFieldSlowSeconds, field.LingerSeconds);
                    break;
            }
            // The shared slow indicator lasts as long as the longest linger applied.
            enemy.SlowIndicatorSeconds = Math.Max(enemy.SlowIndicatorSeconds, field.LingerSeconds);
            return;
        }

        if (!applySecondaryEffects)
        {
            return;
        }

        switch (field.Kind)
        {
            case GroundAreaFieldKind.FirePit:
                if (field.Strength <= 0.0f)
                {
                    break;
                }

                // For fire pits, Strength is the burn potency and LingerSeconds is its duration.
                ApplyBurn(enemy, field.Strength, field.LingerSeconds, FortDefenseDamageSources.FirePit);
                break;
            case GroundAreaFieldKind.ForgeBrazier:
                if (field.DamagePerPulse > 0.0f)
                {
                    DealDamage(enemy, field.DamagePerPulse, FortDefenseDamageSources.ForgeBrazier, false, true, true, true);
                }
                // Burns only enemies that survived the brazier's direct hit.
                if (enemy.Hp > 0.0f && field.Strength > 0.0f)
                {
                    ApplyBurn(enemy, field.Strength, field.LingerSeconds, FortDefenseDamageSources.ForgeBrazier);
                }
                break;
            case GroundAreaFieldKind.BlackIceKillZone:
            case GroundAreaFieldKind.BlackIceMoat:
                if (field.DamagePerPulse > 0.0f)
                {
                    // Both black ice kinds report damage under the kill zone source.
                    DealDamage(enemy, field.DamagePerPulse, FortDefenseDamageSources.BlackIceKillZone, false, true, true, true);
                }
                // Chill status is read before this pulse's chill. The moat can freeze only enemies
                // that were already chilled when they entered this pulse.
                var wasChilled = HasChillStatus(enemy);
                ApplyChill(enemy, field.Strength);
                // The kill zone freezes any enemy chilled after this pulse's chill. The moat needs
                // the earlier chill plus a random roll under SecondaryChance.
                var applyFreeze = field.Kind == GroundAreaFieldKind.BlackIceKillZone
                    ? HasChillStatus(enemy)
                    : wasChilled && _random.NextSingle() < field.SecondaryChance;
                if (enemy.Hp > 0.0f && applyFreeze && field.SecondaryStrength > 0.0f)
                {
                    ApplyFreeze(enemy, field.SecondaryStrength);
                }
                break;
        }
    }

    /// <summary>
    /// Gives a chance to copy a status from source onto the nearest other live enemy. It needs an
    /// endless_ogham or ogham_hoarfrost level, plus sacred_ogham, plus room under the per-frame
    /// echo limit. Example: endless_ogham 1 alone gives a 21 in 100 chance.
    /// </summary>
    private void TryEchoOghamStatus(EnemyState source, DamageNumberKind kind, float potency, double duration)
    {
        if (_majorUpgradeLevels["endless_ogham"] + _upgradeLevels["ogham_hoarfrost"] <= 0 || _upgradeLevels["sacred_ogham"] <= 0 || _oghamStatusEchoesThisFrame >= MaxOghamStatusEchoesPerFrame || _random.Next(100) >= 14 + _majorUpgradeLevels["endless_ogham"] * 7 + _upgradeLevels["ogham_hoarfrost"] * 8 + TalentRank("siocain_hoarfrost_echo") * 4)
        {
            return;
        }

        // Looks for targets within AreaRadius(280 + 55 per endless_ogham level + 25 per
        // ogham_hoarfrost level). The closest one wins.
        var nearest = _enemies.Where(enemy => enemy != source && enemy.Hp > 0.0f && enemy.Position.DistanceTo(source.Position) <= AreaRadius(280 + _majorUpgradeLevels["endless_ogham"] * 55 + _upgradeLevels["ogham_hoarfrost"] * 25))
            .OrderBy(enemy => enemy.Position.DistanceTo(source.Position))
            .FirstOrDefault();
        if (nearest is null)
        {
            return;
        }

        // Counts the echo before applying it, so an echo that a conversion absorbs still uses up
        // the frame's limit.
        _oghamStatusEchoesThisFrame++;
        if (kind == DamageNumberKind.Burn)
        {
            // A burn echo carries 62% of the potency and 72% of the duration. If no conversion
            // takes it, it raises the target's burn and credits the burn to OghamWithoutEnd.
            var echoPotency = potency * 0.62f;
            var echoDuration = duration * 0.72;
            if (!TryConvertBurn(nearest, echoPotency, echoDuration))
            {
                nearest.BurnDps = Math.Max(nearest.BurnDps, echoPotency);
                nearest.BurnSeconds = Math.Max(nearest.BurnSeconds, echoDuration);
                nearest.BurnSource = FortDefenseDamageSources.OghamWithoutEnd.DisplayName;
            }
        }
        else
        {
            // Any other kind echoes as chill at 62% and mist at 52% of the duration. Each falls
            // back to raising the timer directly if its conversion returns false.
            var chillDuration = duration * 0.62;
            var mistDuration = duration * 0.52;
            if (!TryConvertChill(nearest, chillDuration))
            {
                nearest.ChillSeconds = Math.Max(nearest.ChillSeconds, chillDuration);
            }
            if (!TryConvertMist(nearest, mistDuration, true, true))
            {
                nearest.MistSeconds = Math.Max(nearest.MistSeconds, mistDuration);
            }
        }

        // Uses the mythic effect when endless_ogham is owned, and the mist chill patch otherwise.
        AddVfx(_majorUpgradeLevels["endless_ogham"] > 0 ? "upgrade.mythic_endless_ogham" : "vfx.mist_chill_patch", nearest.Position, 120.0f, 0.35);
    }

    /// <summary>
    /// When TryConvertFreeze takes the freeze, none of the direct freeze effects happen: no bite
    /// damage, chill or cues.
    /// </summary>
    private void ApplyFreeze(EnemyState enemy, double duration)
    {
        if (TryConvertFreeze(enemy, duration))
        {
            return;
        }

        ApplyFreezeDirect(enemy, duration);
    }

    /// <summary>
    /// Bosses keep 35% of the duration before any multipliers. FreezeSeconds can only be extended.
    /// </summary>
    private void ApplyFreezeDirect(EnemyState enemy, double duration)
    {
        if (enemy.IsBoss)
        {
            duration *= 0.35;
        }

        // Example: spellcraft 5 with no talents multiplies the duration by 1.06, then by the clan,
        // boss vow and enemy aura multipliers.
        enemy.FreezeSeconds = Math.Max(enemy.FreezeSeconds, duration * (1.0 + _passiveUpgradeLevels["spellcraft"] * 0.012 + TalentRank("siocain_black_ice") * 0.03 + TalentRank("siocain_lake_memory") * 0.05 + TalentRank("siocain_white_world_capstone") * 0.06) * ClanFreezeDurationMultiplier() * BossVowStatusDurationMultiplier() * EnemyAuraFreezeDurationMultiplier(enemy));
        // Freeze bite damage scales with wave and upgrades. Example: wave 10 with no upgrades or
        // talents gives 12 + 3.5 = 15.5 before the potency multiplier.
        DealStatusGeneratedDamage(enemy, (12f + _wave * 0.35f + _majorUpgradeLevels["frozen_oath_rings"] * 6 + _majorUpgradeLevels["lake_remembers_winter"] * 8 + _upgradeLevels["black_ice_moat"] * 5 + TalentRank("siocain_lake_memory") * 10 + TalentRank("siocain_shatter_vow") * 5) * PassiveStatusApplicationPotencyMultiplier(), FortDefenseDamageSources.FreezeBite);
        // Passes the boss-reduced duration plus 1, not the multiplied freeze time, to ApplyChill.
        ApplyChill(enemy, duration + 1.0);
        AddVfx("vfx.black_ice_patch", enemy.Position, 92.0f, 0.3);
        PlaySfx("status.freeze", 0.94f + _random.NextSingle() * 0.08f, 0.22);
    }
}
