/*
 * Estimates, records and simulates fort-defense damage and upgrades from the current upgrade
 * levels. AggregateDamageContributions turns weighted upgrade levels, a duration and a plan name
 * into a per-source damage list. Pure plans are mapped to one category or type axis by
 * TryPureDamagePathAxis, filtered with MatchesPureDamageAxis, and backed by
 * PureDamageFallbackSource when nothing survives. RecordDamageContribution adds each positive
 * amount to run and wave totals, and both AddAggregateDamage overloads feed it. Other methods
 * derive mitigation, control, repair and wall damage, and the simulation methods pick and apply
 * normal upgrades and major upgrades for a plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Estimates the damage each source contributes over the given duration for a plan.
    /// Pure plans keep only the matching contributions; when nothing contributes, a fallback entry is added.
    /// </summary>
    private List<(string Source, float Amount, FortDamageProfile Profile)> AggregateDamageContributions(float duration, string plan)
    {
        // hasPureAxis is true only for the ten "Pure ..." names below. Whichever axis the plan
        // does not name comes back as Auto.
        bool hasPureAxis = TryPureDamagePathAxis(plan, out FortDamageCategory pureCategory, out FortDamageType pureType);
        // A pure plan takes its crit stats from the base profile of that axis's fallback source.
        // For other plans this default profile is only used by the generic crit branch.
        FortDamageProfile plannedBasicDamageProfile = hasPureAxis
            ? ResolveBaseFortDamageProfile(PureDamageFallbackSource(pureCategory, pureType), FortDamageType.Auto, FortDamageCategory.Auto, FortDamageCategory.Auto)
            : default;
        // Expected critical multiplier is 1 + chance × (crit multiplier − 1). For example, a
        // chance of 0.2 and a multiplier of 2 give 1 + 0.2 × 1 = 1.2.
        float selectedBasicCriticalMultiplier = hasPureAxis
            ? 1f + (CriticalChance(plannedBasicDamageProfile) * (CriticalDamageMultiplier(plannedBasicDamageProfile) - 1f))
            : 1f + (CriticalChance() * (CriticalDamageMultiplier(FortDamageType.Auto) - 1f));
        // champBonus scales every entry below except the champion's own attack entry. It
        // multiplies the passive damage multiplier, the expected crit and a fixed 1.85.
        float champBonus = PassiveDamageMultiplier() * selectedBasicCriticalMultiplier * 1.85f;

        // The local AddContribution captures this variable, not the list. After the reassignment
        // in the pure filter, fallback entries therefore go into the filtered list that is
        // returned.
        var contributions = new List<(string Source, float Amount, FortDamageProfile Profile)>();
        // The attack interval is floored at 0.25 seconds, so a tiny cooldown cannot divide the
        // damage by near zero. A 0.1 s cooldown with multiplier 1 becomes 0.25 s, which gives four
        // hits per second.
        float championSeconds = Math.Max(0.25f, (float)(_clan.Champion.AttackCooldown * AttackCooldownMultiplier()));
        float championDps = ChampionDamage(_clan, 1f) / championSeconds;
        // Each ability_power level adds 12%, each unit of technique investment adds 18% and each
        // allied champion adds 36%. Two levels and one ally with no investment give 1 + 0.24 +
        // 0.36 = 1.6.
        championDps *= 1f + (_championUpgradeLevels["ability_power"] * 0.12f) + (ClanTechniqueInvestment() * 0.18f) + (_alliedChampions.Count * 0.36f);
        FortDamageProfile championBasicDamageProfile = ChampionBasicDamageProfile(_clan);
        // This is the only entry built from championDps. It is scaled by duration but not by
        // champBonus.
        AddContribution(_clan.Champion.Name, championDps * duration, championBasicDamageProfile);
        // Resolve uses the champion's basic profile, so pure-plan filtering treats it like the
        // champion's own damage. Its rate is 18 plus 7 per build investment and 22 per boss_slayer
        // level.
        AddContribution("Champion Resolve", (18 + (ChampionBuildInvestment() * 7) + (_majorUpgradeLevels["boss_slayer"] * 22)) * duration * champBonus, championBasicDamageProfile);
        // Sums the levels of champion upgrades that count as clan ability or technique branch
        // upgrades, at 16 each. It adds 55 for each major upgrade that has a non-empty mythic
        // ability id and a level above zero.
        AddContribution(
            "Technique Echo",
            ((_championUpgradeLevels.Where(item => IsClanAbilityUpgrade(item.Key) || IsClanTechniqueBranchUpgrade(item.Key)).Sum(item => item.Value) * 16)
                + (_majorUpgradeLevels.Count(item => MythicTechniqueAbilityId(item.Key) != string.Empty && item.Value > 0) * 55)) * duration * champBonus,
            championBasicDamageProfile);

        // Each entry below is a per-second rate: level × weight summed, then × duration ×
        // champBonus × a family multiplier. Entries given no profile are resolved by source name
        // inside AddContribution. Watchtower, Slingers and Raven Omen use the projectile
        // multiplier.
        AddContribution("Watchtower", ((_upgradeLevels["watchtower"] * 24) + (_upgradeLevels["archer_post"] * 30) + (_upgradeLevels["steel_arrowheads"] * 14) + (_majorUpgradeLevels["archer_barrage"] * 58) + (_majorUpgradeLevels["chain_arrows"] * 34) + (_majorUpgradeLevels["split_arrows"] * 28) + (_majorUpgradeLevels["storm_volley"] * 44)) * duration * champBonus * ProjectileDamageMultiplier(ProjectileKind.Visual));
        AddContribution("Slingers", ((_upgradeLevels["slinger_camp"] * 24) + (_upgradeLevels["smooth_stones"] * 16) + (_upgradeLevels["lead_bullets"] * 22) + (_upgradeLevels["storm_stones"] * 28) + (_upgradeLevels["master_slingers"] * 26) + (_upgradeLevels["stonefall_chorus"] * 70) + (_majorUpgradeLevels["thousand_stones"] * 76)) * duration * champBonus * ProjectileDamageMultiplier(ProjectileKind.Visual));
        // Spearmen, Warriors, Wolf Pack and Blackthorn Stakes all take the passive melee
        // multiplier.
        AddContribution("Spearmen", ((_upgradeLevels["spear_company"] * 28) + (_upgradeLevels["long_spears"] * 18) + (_upgradeLevels["braced_spears"] * 28) + (_upgradeLevels["hedge_spears"] * 30) + (_upgradeLevels["veteran_phalanx"] * 34) + (_upgradeLevels["spear_blizzard"] * 74) + (_majorUpgradeLevels["many_speared_oath"] * 62) + (_majorUpgradeLevels["walking_spear_hedge"] * 70)) * duration * champBonus * PassiveMeleeDamageMultiplier());
        AddContribution("Warriors", ((_upgradeLevels["warrior_patrol"] * 28) + (_upgradeLevels["warrior_company"] * 36) + (_upgradeLevels["warrior_veterans"] * 26) + (_upgradeLevels["warrior_oath_banner"] * 24) + (_upgradeLevels["heroic_charge"] * 22) + (_majorUpgradeLevels["living_bulwark"] * 54)) * duration * champBonus * PassiveMeleeDamageMultiplier());
        // Wolf Pack passes an explicit Melee/Physical profile instead of resolving one from its
        // name.
        AddContribution(
            "Wolf Pack",
            ((_upgradeLevels["wolf_pack"] * 28)
                + (_upgradeLevels["wolf_alpha"] * 28)
                + (_upgradeLevels["wolf_hunters"] * 32)
                + (_upgradeLevels["wolf_moon_howl"] * 20)
                + (_upgradeLevels["wolf_winter_hunt"] * 68)
                + (_majorUpgradeLevels["wolf_totem"] * 42)
                + (_majorUpgradeLevels["wolf_bleed"] * 42)
                + (_majorUpgradeLevels["wild_hunt_accord"] * 54)
                + (_majorUpgradeLevels["ninth_pack"] * 66)) * duration * champBonus * PassiveMeleeDamageMultiplier(),
            new FortDamageProfile(FortDamageCategory.Melee, FortDamageType.Physical));
        // Druids, Sacred Ogham and Driving Rain take both spell potency and the spirit mythic
        // potency multiplier.
        AddContribution("Druids", ((_upgradeLevels["druid_circle"] * 36) + (_upgradeLevels["druid_focus"] * 68) + (_upgradeLevels["druid_stormcall"] * 52) + (_upgradeLevels["druid_thicket"] * 18) + (_upgradeLevels["frostroot_grove"] * 34) + (_upgradeLevels["frostroot_thicket"] * 42) + (_majorUpgradeLevels["druid_grove"] * 84) + (_majorUpgradeLevels["deep_grove"] * 74)) * duration * champBonus * PassiveSpellPotencyMultiplier() * SpiritMythicPotencyMultiplier());
        AddContribution("Sacred Ogham", ((_upgradeLevels["sacred_ogham"] * 42) + (_upgradeLevels["binding_ogham"] * 24) + (_upgradeLevels["fire_ogham"] * 44) + (_upgradeLevels["truth_ogham"] * 42) + (_upgradeLevels["death_ogham"] * 48) + (_upgradeLevels["living_ogham"] * 18) + (_upgradeLevels["ogham_hoarfrost"] * 46) + (_majorUpgradeLevels["endless_ogham"] * 94) + (_majorUpgradeLevels["white_road_geis"] * 74) + (_majorUpgradeLevels["mist_between_blows"] * 58)) * duration * champBonus * PassiveSpellPotencyMultiplier() * SpiritMythicPotencyMultiplier());
        AddContribution("Driving Rain", ((_upgradeLevels["weather_rites"] * 24) + (_upgradeLevels["driving_rain"] * 44) + (_upgradeLevels["heavy_fog"] * 24) + (_upgradeLevels["winter_frost"] * 34) + (_upgradeLevels["thunderstorm"] * 58) + (_upgradeLevels["strong_winds"] * 20) + (_majorUpgradeLevels["named_storm"] * 98) + (_majorUpgradeLevels["ninth_wave_freezes"] * 62)) * duration * champBonus * PassiveSpellPotencyMultiplier() * SpiritMythicPotencyMultiplier());
        // Traps, Terrain Kill-Zone, Murder Holes and Mustering Pulse use siege potency. Some ids,
        // such as blood_burst and spike_ditch, feed several entries, so one level raises more than
        // one source.
        AddContribution("Defensive Traps", ((_upgradeLevels["trapworks"] * 32) + (_upgradeLevels["pit_trap"] * 28) + (_upgradeLevels["hidden_spears"] * 38) + (_upgradeLevels["rolling_logs"] * 32) + (_upgradeLevels["net_trap"] * 18) + (_upgradeLevels["fire_pit"] * 46) + (_upgradeLevels["black_ice_kill_zone"] * 62) + (_upgradeLevels["camouflaged_pit"] * 26) + (_majorUpgradeLevels["blackthorn_maze"] * 74) + (_majorUpgradeLevels["blood_burst"] * 42)) * duration * champBonus * PassiveSiegePotencyMultiplier());
        AddContribution("Terrain Kill-Zone", ((_upgradeLevels["terrain_works"] * 18) + (_upgradeLevels["stone_walls"] * 22) + (_upgradeLevels["marshland"] * 30) + (_upgradeLevels["rocky_outcrop"] * 30) + (_upgradeLevels["hill_fort"] * 32) + (_upgradeLevels["marsh_fog_trenches"] * 46) + (_upgradeLevels["black_ice_engine"] * 82)) * duration * champBonus * PassiveSiegePotencyMultiplier());
        // Great Forge applies only champBonus and no family multiplier. forge_brazier also counts
        // toward Forge Brazier and Burn.
        AddContribution("Great Forge", ((_upgradeLevels["great_forge"] * 42) + (_upgradeLevels["forge_brazier"] * 46) + (_upgradeLevels["master_smith"] * 28) + (_upgradeLevels["tempered_spears"] * 18) + (_upgradeLevels["chainmail"] * 10) + (_upgradeLevels["cold_iron_forge"] * 44) + (_majorUpgradeLevels["unbroken_forge"] * 86) + (_majorUpgradeLevels["brigid_flame"] * 72)) * duration * champBonus);
        AddContribution("Raven Omen", ((_upgradeLevels["raven_watch"] * 32) + (_upgradeLevels["raven_omen"] * 52) + (_upgradeLevels["raven_flock"] * 44) + (_upgradeLevels["raven_eyes"] * 22) + (_upgradeLevels["battle_crows"] * 42) + (_upgradeLevels["murder_ravens"] * 56) + (_upgradeLevels["messenger_ravens"] * 16) + (_upgradeLevels["raven_white_fog"] * 28)) * duration * champBonus * ProjectileDamageMultiplier(ProjectileKind.Visual));
        AddContribution("Murder Holes", ((_upgradeLevels["outer_palisade_ring"] * 16) + (_upgradeLevels["thorn_woven_walls"] * 34) + (_upgradeLevels["murder_holes"] * 58) + (_upgradeLevels["kill_gate"] * 66) + (_upgradeLevels["frost_gate"] * 42) + (_upgradeLevels["ogham_kill_zone"] * 42) + (_upgradeLevels["spike_ditch"] * 38) + (_majorUpgradeLevels["living_ramparts"] * 34) + (_majorUpgradeLevels["wall_has_names"] * 46) + (_majorUpgradeLevels["gate_refuses_death"] * 38)) * duration * champBonus * PassiveSiegePotencyMultiplier());
        // Only "Frost Mist Engine", "Chill Freeze Shatter" and "Pure Frost" give a non-zero rate,
        // starting at 55. For any other plan the amount is 0 and AddContribution drops the entry.
        AddContribution("Winter Engine", (plan is "Frost Mist Engine" or "Chill Freeze Shatter" or "Pure Frost" ? (55 + (_upgradeLevels["winter_tide"] * 24) + (_upgradeLevels["sidhe_mist"] * 28) + (_upgradeLevels["black_ice_moat"] * 34) + (_majorUpgradeLevels["lake_remembers_winter"] * 88)) : 0) * duration * champBonus * PassiveSpellPotencyMultiplier());
        // The test is an ordinal, case-sensitive search for "Troops". The rate is 42 plus 32 per
        // owned troop type plus 60 per mustering_grounds level, and the entry gets an explicit
        // Siege/Physical profile.
        AddContribution("Mustering Pulse", (plan.Contains("Troops", StringComparison.Ordinal) ? (42 + (OwnedTroopTypes() * 32) + (_majorUpgradeLevels["mustering_grounds"] * 60)) : 0) * duration * champBonus * PassiveSiegePotencyMultiplier(), new FortDamageProfile(FortDamageCategory.Siege, FortDamageType.Physical));
        // The wound_keeps_count weight grows with the wave as 70 + 1.4 × wave. At wave 10 that is
        // 84 per level.
        AddContribution("Blackthorn Stakes", ((_upgradeLevels["blackthorn_stakes"] * 46) + (_upgradeLevels["blood_axe"] * 34) + (_majorUpgradeLevels["red_branch_rite"] * 64) + (_majorUpgradeLevels["blood_burst"] * 48) + (_majorUpgradeLevels["wound_keeps_count"] * (70 + (_wave * 1.4f)))) * duration * champBonus * PassiveMeleeDamageMultiplier() * PassiveBleedPotencyMultiplier());
        AddContribution("Forge Brazier", ((_upgradeLevels["forge_brazier"] * 38) + (_upgradeLevels["flaming_axe"] * 34) + (_majorUpgradeLevels["threefold_flame"] * 68) + (_majorUpgradeLevels["wildfire_oath"] * 76) + (_majorUpgradeLevels["fire_trails"] * 58)) * duration * champBonus * PassiveSpellPotencyMultiplier());
        // For "Pure Status" only, large flat base rates are added to the three status sources, so
        // those entries exist even with no upgrades.
        float pureStatus = plan == "Pure Status" ? 1f : 0f;
        // Bleed is scaled by bleed potency, while Burn and Winter Chill use status application
        // potency.
        AddContribution(FortDefenseDamageSources.Bleed, ((pureStatus * 1200) + (_upgradeLevels["blackthorn_stakes"] * 28) + (_upgradeLevels["blood_axe"] * 24) + (_upgradeLevels["spike_ditch"] * 26) + (_majorUpgradeLevels["red_branch_rite"] * 54) + (_majorUpgradeLevels["blood_burst"] * 62) + (_majorUpgradeLevels["wound_keeps_count"] * 88)) * duration * champBonus * PassiveBleedPotencyMultiplier());
        AddContribution(FortDefenseDamageSources.Burn, ((pureStatus * 780) + (_upgradeLevels["fire_pit"] * 28) + (_upgradeLevels["fire_ogham"] * 24) + (_upgradeLevels["forge_brazier"] * 22) + (_majorUpgradeLevels["wildfire_oath"] * 58) + (_majorUpgradeLevels["brigid_flame"] * 52)) * duration * champBonus * PassiveStatusApplicationPotencyMultiplier());
        AddContribution(FortDefenseDamageSources.WinterChill, ((pureStatus * 620) + (_upgradeLevels["black_ice_kill_zone"] * 30) + (_upgradeLevels["winter_tide"] * 22) + (_upgradeLevels["sidhe_mist"] * 20) + (_majorUpgradeLevels["white_breath"] * 48) + (_majorUpgradeLevels["frozen_oath_rings"] * 54)) * duration * champBonus * PassiveStatusApplicationPotencyMultiplier());

        // Filtering runs after every entry is built. A pure plan keeps only entries whose profile,
        // resolved or explicit, matches its axis.
        if (hasPureAxis)
        {
            contributions = contributions
                .Where(candidate => MatchesPureDamageAxis(candidate.Profile, pureCategory, pureType))
                .ToList();
        }
        // The list is empty when every amount was zero or below, or when the filter removed
        // everything. The fallback rate is max(40, champion damage) × duration × 0.5. For example,
        // damage 30 over 10 seconds gives 40 × 10 × 0.5 = 200.
        if (contributions.Count == 0)
        {
            if (hasPureAxis)
            {
                // The pure fallback is added after filtering and is not filtered again.
                AddContribution(
                    PureDamageFallbackSource(pureCategory, pureType),
                    Math.Max(40f, ChampionDamage(_clan, 1)) * duration * 0.5f,
                    plannedBasicDamageProfile);
            }
            else
            {
                AddContribution(_clan.Champion.Name, Math.Max(40f, ChampionDamage(_clan, 1)) * duration * 0.5f, championBasicDamageProfile);
            }
        }
        return contributions;

        void AddContribution(string source, float amount, FortDamageProfile? profile = null)
        {
            // Zero and negative amounts are skipped, so every entry in the list has a positive
            // amount.
            if (amount <= 0f)
            {
                return;
            }
            // A null profile means the profile is resolved from the source name with both hints
            // set to Auto.
            contributions.Add((source, amount, profile ?? ResolveFortDamageProfile(source, FortDamageType.Auto, FortDamageCategory.Auto)));
        }
    }

    /// <summary>
    /// Maps a pure diagnostic plan onto the two-axis damage-profile contract.
    /// </summary>
    private static bool TryPureDamagePathAxis(string plan, out FortDamageCategory category, out FortDamageType type)
    {
        // The two switches run independently. A plan string can match only one of them, so at most
        // one axis is non-Auto; "Pure Fire" gives (Auto, Fire).
        category = plan switch
        {
            "Pure Melee" => FortDamageCategory.Melee,
            "Pure Projectile" => FortDamageCategory.Projectile,
            "Pure Siege" => FortDamageCategory.Siege,
            "Pure Spell" => FortDamageCategory.Spell,
            "Pure Status" => FortDamageCategory.Status,
            _ => FortDamageCategory.Auto
        };
        type = plan switch
        {
            "Pure Physical" => FortDamageType.Physical,
            "Pure Fire" => FortDamageType.Fire,
            "Pure Frost" => FortDamageType.Frost,
            "Pure Spirit" => FortDamageType.Spirit,
            "Pure Bleed" => FortDamageType.Bleed,
            _ => FortDamageType.Auto
        };
        // Any plan other than the ten listed returns false, with both outputs set to Auto.
        return category != FortDamageCategory.Auto || type != FortDamageType.Auto;
    }

    /// <summary>
    /// Category-only pure plans choose any attributable type within that axis;
    /// type-only pure plans choose any attributable category.
    /// </summary>
    private static bool MatchesPureDamageAxis(FortDamageProfile profile, FortDamageCategory category, FortDamageType type)
    {
        // With category Auto, only the type is compared, and the result is false if type is also
        // Auto. Otherwise only the category is compared, so "Pure Siege" keeps Mustering Pulse
        // whatever its type.
        return category == FortDamageCategory.Auto
            ? type != FortDamageType.Auto && profile.Type == type
            : profile.Category == category;
    }

    /// <summary>
    /// Selects the fallback damage source for a pure category or type.
    /// </summary>
    private static string PureDamageFallbackSource(FortDamageCategory category, FortDamageType type)
    {
        // A set category decides the source, and the type switch runs only when category is Auto.
        // AreaEffects is returned when both axes are Auto.
        FortDamageSourceDefinition source = category switch
        {
            FortDamageCategory.Melee => FortDefenseDamageSources.Warriors,
            FortDamageCategory.Projectile => FortDefenseDamageSources.Watchtower,
            FortDamageCategory.Siege => FortDefenseDamageSources.KillGate,
            FortDamageCategory.Spell => FortDefenseDamageSources.SacredOgham,
            FortDamageCategory.Status => FortDefenseDamageSources.Bleed,
            _ => type switch
            {
                FortDamageType.Physical => FortDefenseDamageSources.Warriors,
                FortDamageType.Fire => FortDefenseDamageSources.ForgeBrazier,
                FortDamageType.Frost => FortDefenseDamageSources.WinterChill,
                FortDamageType.Spirit => FortDefenseDamageSources.SacredOgham,
                FortDamageType.Bleed => FortDefenseDamageSources.Bleed,
                _ => FortDefenseDamageSources.AreaEffects
            }
        };
        return (string)source;
    }

    /// <summary>
    /// Resolves the profile from the source name. Non-positive amounts return before resolution,
    /// and RecordDamageContribution checks the amount again.
    /// </summary>
    private void AddAggregateDamage(string source, float amount)
    {
        if (amount <= 0f)
        {
            return;
        }
        FortDamageProfile resolved = ResolveFortDamageProfile(source, FortDamageType.Auto, FortDamageCategory.Auto);
        RecordDamageContribution(source, amount, resolved);
    }

    /// <summary>
    /// Same as the name-resolving overload, but it records the caller's profile unchanged.
    /// </summary>
    private void AddAggregateDamage(string source, float amount, FortDamageProfile profile)
    {
        if (amount <= 0f)
        {
            return;
        }
        RecordDamageContribution(source, amount, profile);
    }

    /// <summary>
    /// Wraps a single legacy type into a two-axis profile through FortDamageProfile.FromLegacy.
    /// </summary>
    private void RecordDamageContribution(string source, float amount, FortDamageType type)
    {
        RecordDamageContribution(source, amount, FortDamageProfile.FromLegacy(type));
    }

    private void RecordDamageContribution(string source, float amount, FortDamageProfile profile)
    {
        if (amount <= 0f)
        {
            return;
        }
        // A null, empty or whitespace source is recorded under "Unknown", so every amount still
        // has a key.
        string sourceName = string.IsNullOrWhiteSpace(source) ? "Unknown" : source;
        // Run and wave totals and the per-source maps take every positive amount, including
        // amounts whose profile is unresolved.
        _totalDamageDealt += amount;
        _waveDamageDealt += amount;
        _damageBySource[sourceName] = _damageBySource.GetValueOrDefault(sourceName) + amount;
        _waveDamageBySource[sourceName] = _waveDamageBySource.GetValueOrDefault(sourceName) + amount;
        // If either axis is Auto, the amount is counted in totals and source maps but skipped in
        // all type and category breakdowns. The breakdown sums can therefore be smaller than the
        // totals.
        if (profile.Type == FortDamageType.Auto || profile.Category == FortDamageCategory.Auto)
        {
            return;
        }
        _damageByType[profile.Type] = _damageByType.GetValueOrDefault(profile.Type) + amount;
        _waveDamageByType[profile.Type] = _waveDamageByType.GetValueOrDefault(profile.Type) + amount;
        _damageByCategory[profile.Category] = _damageByCategory.GetValueOrDefault(profile.Category) + amount;
        _waveDamageByCategory[profile.Category] = _waveDamageByCategory.GetValueOrDefault(profile.Category) + amount;
        (string Source, FortDamageType Type) sourceTypeKey = (sourceName, profile.Type);
        // Source-and-type pairs are keyed by the normalized name, so "Unknown" amounts group
        // together here as well.
        _damageBySourceType[sourceTypeKey] = _damageBySourceType.GetValueOrDefault(sourceTypeKey) + amount;
        _waveDamageBySourceType[sourceTypeKey] = _waveDamageBySourceType.GetValueOrDefault(sourceTypeKey) + amount;
        (string Source, FortDamageCategory Category) sourceCategoryKey = (sourceName, profile.Category);
        _damageBySourceCategory[sourceCategoryKey] = _damageBySourceCategory.GetValueOrDefault(sourceCategoryKey) + amount;
        _waveDamageBySourceCategory[sourceCategoryKey] = _waveDamageBySourceCategory.GetValueOrDefault(sourceCategoryKey) + amount;
    }

    private float AggregateDefenseMitigation(string plan)
    {
        // Mitigation starts at 1 and adds a fraction per level. Two palisade levels and one ward
        // level give 1 + 0.36 + 0.14 = 1.50.
        float mitigation = 1f
            + (_upgradeLevels["palisade"] * 0.18f)
            + (_upgradeLevels["ward"] * 0.14f)
            + (_upgradeLevels["hearth"] * 0.10f)
            + (_upgradeLevels["outer_palisade_ring"] * 0.28f)
            + (_upgradeLevels["stone_outworks"] * 0.24f)
            + (_upgradeLevels["repair_crews"] * 0.20f)
            + (_upgradeLevels["fallback_rings"] * 0.18f)
            + (_upgradeLevels["black_ice_barricades"] * 0.18f)
            + (_upgradeLevels["thorn_woven_walls"] * 0.12f)
            + (_upgradeLevels["shield_banner"] * 0.10f)
            + (_upgradeLevels["chainmail"] * 0.10f)
            + (_upgradeLevels["reinforced_gates"] * 0.12f)
            + (_championUpgradeLevels["fort_bond"] * 0.12f)
            + (_championUpgradeLevels["oathbond"] * 0.06f)
            + (_majorUpgradeLevels["great_palisade"] * 0.35f)
            + (_majorUpgradeLevels["living_ramparts"] * 0.30f)
            + (_majorUpgradeLevels["wall_has_names"] * 0.28f)
            + (_majorUpgradeLevels["gate_refuses_death"] * 0.25f)
            + (_majorUpgradeLevels["fifth_peace"] * 0.18f);
        // Each owned troop type adds a further 0.08.
        mitigation += OwnedTroopTypes() * 0.08f;
        // Plans containing "Walls", or equal to "Fortification", get a flat extra 0.35.
        if (plan.Contains("Walls", StringComparison.Ordinal) || plan == "Fortification" || plan == "Outer Walls")
        {
            mitigation += 0.35f;
        }
        // The result is clamped so it is never below 1.
        return Math.Max(1f, mitigation);
    }

    private float AggregateControlScore()
    {
        // Weighted sum of control-related levels, with aoe_reach counting 0.8 per level. One
        // heavy_fog level and one net_trap level give 7 + 8 = 15.
        return (_upgradeLevels["weather_rites"] * 5)
            + (_upgradeLevels["heavy_fog"] * 7)
            + (_upgradeLevels["winter_frost"] * 8)
            + (_upgradeLevels["strong_winds"] * 5)
            + (_upgradeLevels["trapworks"] * 6)
            + (_upgradeLevels["net_trap"] * 8)
            + (_upgradeLevels["sidhe_mist"] * 8)
            + (_upgradeLevels["winter_tide"] * 7)
            + (_upgradeLevels["black_ice_moat"] * 9)
            + (_upgradeLevels["frostroot_grove"] * 7)
            + (_upgradeLevels["black_ice_kill_zone"] * 10)
            + (_majorUpgradeLevels["mist_sidhe"] * 15)
            + (_majorUpgradeLevels["ninth_wave_freezes"] * 15)
            + (_majorUpgradeLevels["white_road_geis"] * 14)
            + (_majorUpgradeLevels["frozen_oath_rings"] * 12)
            + (_passiveUpgradeLevels["aoe_reach"] * 0.8f);
    }

    private float AggregateBetweenWaveRepair(int wave)
    {
        // The base is 6 plus per-level amounts. The granaries weight is wave × 2 capped at 18, so
        // wave 5 gives 10 and wave 9 onward gives 18. The total is then multiplied by passive
        // repair and the clan's repair multiplier.
        return (6 + (_upgradeLevels["hearth"] * 18) + (_upgradeLevels["granaries"] * Math.Min(18, wave * 2)) + (_upgradeLevels["repair_crews"] * 12) + (_upgradeLevels["druid_menders"] * 18) + (_championUpgradeLevels["fort_bond"] * 10) + (_majorUpgradeLevels["living_bulwark"] * 22) + (_majorUpgradeLevels["gate_refuses_death"] * 16)) * PassiveRepairMultiplier() * _clan.RepairMultiplier;
    }

    private void ApplyAggregateWallDamage(float wallDamage)
    {
        // Does nothing for non-positive damage or when there are no segments.
        if (wallDamage <= 0f || _wallSegments.Count == 0)
        {
            return;
        }
        // Divide across the wall segments that are still standing.
        float perWallDamage = wallDamage / Math.Max(1, _wallSegments.Count(segment => segment.Hp > 0f));
        // Math.Max(1, …) avoids dividing by zero when every segment is down, in which case this
        // loop visits nothing. 90 damage over 3 standing segments is 30 each, and damage beyond a
        // segment's remaining Hp is not passed on.
        foreach (WallSegmentState segment in _wallSegments.Where(segment => segment.Hp > 0f))
        {
            float before = segment.Hp;
            segment.Hp = Math.Max(0f, segment.Hp - perWallDamage);
            // Each segment that drops to 0 in this call adds one breach and breaks boss vows once.
            // Two segments falling in the same call count twice.
            if (before > 0f && segment.Hp <= 0f)
            {
                _wallBreachesThisRun++;
                BreakBossVows(BossVowBreachCondition.WallBreached, "a wall segment was breached");
            }
        }
    }

    private void ApplySimulationNormalUpgrades(string plan)
    {
        RenderUpgradePanel();
        // The loop buys at most six upgrades. It stops early when the phase changes, embers run
        // out, no pick is found or ApplyUpgrade returns false.
        int safety = 0;
        while (_phase == GamePhase.Upgrade && _embers > 0 && safety++ < 6)
        {
            string id = SelectSimulationUpgrade(plan);
            if (string.IsNullOrEmpty(id) || !ApplyUpgrade(id))
            {
                break;
            }
        }
        // Leave the upgrade screen once nothing more is bought.
        if (_phase == GamePhase.Upgrade)
        {
            ContinueUpgradeScreen();
        }
    }

    // Simulation-only policy selection: a scripted pick comes first, otherwise the
    // best-scoring applicable card among the current choices.
    private string SelectSimulationUpgrade(string plan)
    {
        // A scripted pick is returned without the CanApplyNormalUpgrade check. Whether it succeeds
        // is decided by ApplyUpgrade in the caller.
        string planned = SelectScriptedNormalUpgrade(plan);
        if (!string.IsNullOrEmpty(planned))
        {
            return planned;
        }
        // The pool merges fort, champion and passive choices, keeps the applicable ones and
        // removes ordinal duplicates.
        var candidates = _currentFortChoices.Concat(_currentChampionChoices).Concat(_currentPassiveChoices).Where(CanApplyNormalUpgrade).Distinct(StringComparer.Ordinal).ToList();
        if (candidates.Count == 0)
        {
            return string.Empty;
        }
        // Ties on score are ordered by a hash of plan, wave, id and kill count rather than by list
        // position.
        return candidates.OrderByDescending(id => SimulationUpgradeScore(id, plan)).ThenBy(id => StableChoiceHash($"{plan}:{_wave}:{id}:{_kills}")).First();
    }

    // Scripted major simulation: oath rewards take the first applicable fort choice;
    // otherwise the plan's scripted major is tried before the best-scoring choice.
    private void ApplySimulationMajorUpgrade(string plan)
    {
        RenderUpgradePanel();
        // Both oath-reward branches take the first applicable fort choice in list order, with no
        // scoring. If there is none, the next wave starts directly.
        if (_conversionOathRewardActive)
        {
            string conversion = _currentFortChoices.FirstOrDefault(CanApplyMajorUpgrade);
            if (!string.IsNullOrEmpty(conversion))
            {
                ApplyMajorUpgrade(conversion);
            }
            else
            {
                BeginNextWave();
            }
            return;
        }
        if (_damageConversionOathRewardActive)
        {
            string transmutation = _currentFortChoices.FirstOrDefault(CanApplyMajorUpgrade);
            if (!string.IsNullOrEmpty(transmutation))
            {
                ApplyMajorUpgrade(transmutation);
            }
            else
            {
                BeginNextWave();
            }
            return;
        }
        string scripted = SelectScriptedMajorUpgrade(plan);
        // If the scripted major is empty or ApplyMajorUpgrade returns false, the method falls
        // through to the scored choice.
        if (!string.IsNullOrEmpty(scripted) && ApplyMajorUpgrade(scripted))
        {
            return;
        }
        // The major pool leaves out passive choices.
        var candidates = _currentFortChoices.Concat(_currentChampionChoices).Where(CanApplyMajorUpgrade).Distinct(StringComparer.Ordinal).ToList();
        if (candidates.Count > 0)
        {
            // The tie-break hash includes the major marker and the count of defeated bosses
            // instead of kills.
            string chosen = candidates.OrderByDescending(item => SimulationUpgradeScore(item, plan, major: true)).ThenBy(item => StableChoiceHash($"{plan}:major:{_wave}:{item}:{_bossesDefeated}")).First();
            ApplyMajorUpgrade(chosen);
        }
        else
        {
            // The next wave is started here only when no major choice applies.
            BeginNextWave();
        }
    }
}
