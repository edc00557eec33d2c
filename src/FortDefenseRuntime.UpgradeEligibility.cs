/*
 * Decides whether each upgrade may be offered or applied. Fort upgrades are gated by other upgrade
 * levels, finished events, wave and kill counts. Champion upgrades are gated by clan and
 * prerequisite levels, and major upgrades by sources, mythic waves and conversion rules.
 * CanApplyNormalUpgrade sends an id to the right check depending on which level table holds it.
 * Conversion oaths, both status and damage, are treated as directed source-to-target edges: a new
 * one is allowed only if no owned oath already converts from its source and it would not close a
 * loop.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Returns whether a fort upgrade's prerequisites are met, reading current levels from
    /// _upgradeLevels and _majorUpgradeLevels. The indexer lookups expect every named key to be
    /// present in those tables. Some pairs exclude each other: druid_focus and druid_stormcall,
    /// drunken_warrior and drunken_bard, blood_axe and flaming_axe. Once one of a pair has a level
    /// above zero, the other fails. Any id not listed passes with true.
    /// </summary>
    private bool IsFortUpgradeEligible(string id)
    {
        // Each arm, including the grouped "or" arms, reads the state live at call time. For
        // example, emergency_wall_patch passes only while the outer palisade is owned and at least
        // one wall segment has Hp below its MaxHp.
        return id switch
        {
            "druid_focus" => _upgradeLevels["druid_circle"] > 0 && _upgradeLevels["druid_stormcall"] <= 0,
            "druid_thicket" => _upgradeLevels["druid_circle"] > 0,
            "druid_menders" => _upgradeLevels["druid_circle"] > 0,
            "druid_stormcall" => _upgradeLevels["druid_circle"] > 0 && _upgradeLevels["druid_focus"] <= 0,
            "warrior_veterans" => _upgradeLevels["warrior_patrol"] > 0,
            "warrior_company" => _upgradeLevels["warrior_patrol"] > 0,
            "warrior_roving_patrol" => _upgradeLevels["warrior_patrol"] > 0,
            "warrior_oath_banner" => _upgradeLevels["warrior_company"] > 0 || _upgradeLevels["warrior_roving_patrol"] > 0,
            "wolf_pack" => EventCompleted("wolf_attack") && _upgradeLevels["wolf_pack"] > 0,
            "wolf_alpha" => EventCompleted("wolf_attack") && _upgradeLevels["wolf_pack"] > 0,
            "wolf_hunters" => EventCompleted("wolf_attack") && _upgradeLevels["wolf_pack"] > 0,
            "wolf_moon_howl" => EventCompleted("wolf_attack") && _upgradeLevels["wolf_pack"] > 0,
            "wolf_sidhe_bond" => EventCompleted("wolf_attack") && (_upgradeLevels["wolf_alpha"] > 0 || _upgradeLevels["wolf_moon_howl"] > 0),
            "boar_tusks" => EventCompleted("boar_stampede") && _upgradeLevels["boar_tusks"] > 0,
            "boar_hunt_trophy" => EventCompleted("boar_stampede") && _upgradeLevels["boar_tusks"] > 0,
            "raven_omen" => EventCompleted("raven_omen") && _upgradeLevels["raven_omen"] > 0,
            "raven_omen_crown" => EventCompleted("raven_omen") && _upgradeLevels["raven_omen"] > 0,
            "wisp_lantern" => EventCompleted("wisp_lights") && _upgradeLevels["wisp_lantern"] > 0,
            "wisp_lantern_web" => EventCompleted("wisp_lights") && _upgradeLevels["wisp_lantern"] > 0,
            "redcap_spoils" => _wave >= 6 || _kills >= 40,
            "oathbreaker_chain" => _wave >= 14 || _bossesDefeated > 0,
            "drunken_warrior" => _upgradeLevels["drunken_bard"] <= 0,
            "drunken_bard" => _upgradeLevels["drunken_warrior"] <= 0,
            "drunken_whirl" => _upgradeLevels["drunken_warrior"] > 0,
            "blood_axe" => _upgradeLevels["drunken_warrior"] > 0 && _upgradeLevels["flaming_axe"] <= 0,
            "flaming_axe" => _upgradeLevels["drunken_warrior"] > 0 && _upgradeLevels["blood_axe"] <= 0,
            "bard_song" => _upgradeLevels["drunken_bard"] > 0,
            "bard_battle_hymn" => _upgradeLevels["drunken_bard"] > 0 && _upgradeLevels["bard_song"] > 0,
            "bard_resonant_refrain" => _upgradeLevels["drunken_bard"] > 0 && _upgradeLevels["bard_song"] > 0,
            "winter_tide" => _upgradeLevels["tide_moat"] > 0 || _majorUpgradeLevels["tide_gate"] > 0,
            "frostroot_grove" => _upgradeLevels["druid_circle"] > 0 && (_upgradeLevels["druid_thicket"] > 0 || _upgradeLevels["winter_tide"] > 0),
            "black_ice_moat" => _upgradeLevels["winter_tide"] > 0 || _majorUpgradeLevels["white_breath"] > 0,
            "raven_fog" => _upgradeLevels["raven_omen"] > 0 || _upgradeLevels["raven_watch"] > 0 || _upgradeLevels["sidhe_mist"] > 0,
            "rime_spear_shafts" => _upgradeLevels["spear_company"] > 0,
            "mist_slung_stones" => _upgradeLevels["slinger_camp"] > 0,
            "frost_bitten_fangs" => _upgradeLevels["wolf_pack"] > 0,
            "white_breath_watchtower" => _upgradeLevels["watchtower"] > 0 || _upgradeLevels["archer_post"] > 0,
            "marsh_fog_trenches" => _upgradeLevels["marshland"] > 0,
            "black_ice_kill_zone" => _upgradeLevels["trapworks"] > 0 && HasMistOrChillSource(),
            "ogham_hoarfrost" => _upgradeLevels["sacred_ogham"] > 0,
            "sidhe_fog_bell" => _upgradeLevels["drunken_bard"] > 0 || _upgradeLevels["bard_hall"] > 0,
            "ninth_wave_undertow" => _upgradeLevels["tide_moat"] > 0 || _majorUpgradeLevels["tide_gate"] > 0,
            "frostroot_thicket" => _upgradeLevels["druid_circle"] > 0 && (_upgradeLevels["druid_thicket"] > 0 || _upgradeLevels["frostroot_grove"] > 0),
            "raven_white_fog" => (_upgradeLevels["raven_flock"] > 0 || _upgradeLevels["raven_watch"] > 0) && HasMistOrChillSource(),
            "cold_iron_forge" => _upgradeLevels["great_forge"] > 0,
            "spike_ditch" or "sally_gates" or "ogham_sealed_outworks" or "kill_gate" or "oath_gate" or "frost_gate" or "mercy_gate" or "repair_crews" or "murder_holes" or "stone_outworks" or "fallback_rings" or "thorn_woven_walls" or "black_ice_barricades" => _upgradeLevels["outer_palisade_ring"] > 0,
            "emergency_wall_patch" => _upgradeLevels["outer_palisade_ring"] > 0 && _wallSegments.Any(segment => segment.Hp < segment.MaxHp),
            "spear_blizzard" => _upgradeLevels["spear_company"] > 0 && _upgradeLevels["rime_spear_shafts"] > 0 && (_upgradeLevels["winter_tide"] > 0 || _upgradeLevels["cold_iron_forge"] > 0 || _majorUpgradeLevels["walking_spear_hedge"] > 0),
            "stonefall_chorus" => _upgradeLevels["slinger_camp"] > 0 && _upgradeLevels["mist_slung_stones"] > 0 && (_upgradeLevels["master_slingers"] > 0 || _upgradeLevels["sidhe_fog_bell"] > 0 || _majorUpgradeLevels["thousand_stones"] > 0),
            "wolf_winter_hunt" => _upgradeLevels["wolf_pack"] > 0 && _upgradeLevels["frost_bitten_fangs"] > 0 && (_majorUpgradeLevels["wolf_bleed"] > 0 || _majorUpgradeLevels["wild_hunt_accord"] > 0 || _upgradeLevels["wolf_hunters"] > 0),
            "banner_red_snow" => _upgradeLevels["warrior_patrol"] > 0 && (_upgradeLevels["warrior_oath_banner"] > 0 || _upgradeLevels["shield_banner"] > 0) && (_majorUpgradeLevels["red_branch_rite"] > 0 || _upgradeLevels["rime_spear_shafts"] > 0 || _upgradeLevels["cold_iron_forge"] > 0),
            "black_ice_engine" => _upgradeLevels["trapworks"] > 0 && _upgradeLevels["terrain_works"] > 0 && _upgradeLevels["black_ice_kill_zone"] > 0 && (_upgradeLevels["marsh_fog_trenches"] > 0 || _upgradeLevels["ogham_hoarfrost"] > 0 || _majorUpgradeLevels["lake_remembers_winter"] > 0),
            "smooth_stones" or "hill_slingers" or "master_slingers" or "lead_bullets" or "storm_stones" => _upgradeLevels["slinger_camp"] > 0,
            "long_spears" or "braced_spears" or "veteran_phalanx" or "hedge_spears" or "ashwood_shafts" => _upgradeLevels["spear_company"] > 0,
            "shield_banner" => HasWarriorTroops(),
            "shield_push" or "kings_guard" or "unbreakable_line" or "interlocking_shields" => HasWarriorTroops() && _upgradeLevels["shield_banner"] > 0,
            "sacred_well" or "trade_caravan" or "cattle_wealth" or "granaries" or "royal_treasury" => _upgradeLevels["clan_storehouses"] > 0,
            "heavy_fog" or "driving_rain" or "thunderstorm" or "strong_winds" or "winter_frost" => _upgradeLevels["weather_rites"] > 0,
            "moon_ritual" or "ancestor_rite" or "blood_sacrifice" or "sun_ritual" or "great_ceremony" => _upgradeLevels["ritual_circle"] > 0,
            "murder_ravens" or "carrion_feast" or "messenger_ravens" or "raven_eyes" or "battle_crows" => _upgradeLevels["raven_flock"] > 0 || _upgradeLevels["raven_watch"] > 0,
            "hidden_spears" or "camouflaged_pit" or "rolling_logs" or "pit_trap" or "fire_pit" or "net_trap" => _upgradeLevels["trapworks"] > 0,
            "stone_walls" or "rocky_outcrop" or "hill_fort" or "marshland" or "sacred_grove" => _upgradeLevels["terrain_works"] > 0,
            "spirit_army" or "eternal_watch" or "champion_spirits" or "honored_dead" or "hero_spirits" => _upgradeLevels["ancestor_shrine"] > 0,
            "bard_hall" => _upgradeLevels["drunken_bard"] > 0,
            "epic_ballad" or "heroic_ballad" or "war_drums" or "lament" => _upgradeLevels["bard_hall"] > 0 || _upgradeLevels["drunken_bard"] > 0,
            "tempered_spears" or "reinforced_gates" or "steel_arrowheads" or "chainmail" or "master_smith" => _upgradeLevels["great_forge"] > 0,
            "truth_ogham" or "death_ogham" or "binding_ogham" or "fire_ogham" or "living_ogham" => _upgradeLevels["sacred_ogham"] > 0,
            "clan_hall" => HasTroopSource(),
            "young_warriors" => HasWarriorTroops() && _upgradeLevels["clan_hall"] > 0,
            "clan_muster" or "elite_retinue" or "champion_guard" => HasTroopSource() && _upgradeLevels["clan_hall"] > 0,
            "high_morale" or "heroic_charge" or "victory_feast" or "inspiring_leader" or "last_stand_morale" => _upgradeLevels["morale_feast"] > 0,
            _ => true
        };
    }

    /// <summary>
    /// Checks champion upgrades. Two ids have fixed rules: light_training needs the clan.solais
    /// clan or a ward level, and fort_bond needs oathbond or wave 3 or later. Clan ability ids and
    /// technique branch ids go to their own checks, and anything else passes.
    /// </summary>
    private bool IsChampionUpgradeEligible(string id)
    {
        if (id == "light_training")
        {
            return _clan.Id == "clan.solais" || _upgradeLevels["ward"] > 0;
        }
        if (id == "fort_bond")
        {
            return _championUpgradeLevels["oathbond"] > 0 || _wave >= 3;
        }
        // The clan ability test runs before the technique branch test, so an id that both
        // predicates accept is judged only as a clan ability.
        if (IsClanAbilityUpgrade(id)) return IsClanAbilityEligible(id);
        if (IsClanTechniqueBranchUpgrade(id)) return IsClanTechniqueBranchEligible(id);
        return true;
    }
    /// <summary>
    /// A clan ability is eligible only for the player's own clan, since allied champions' clans are
    /// not checked here. It also needs its prerequisite to have a level above zero, unless there is
    /// no prerequisite. GetValueOrDefault makes a prerequisite missing from the table count as
    /// level 0, which fails.
    /// </summary>
    private bool IsClanAbilityEligible(string id)
    {
        string clanId = ClanAbilityClanId(id);
        // An empty clan id means the id is not tied to any clan, so it is rejected here as well.
        if (string.IsNullOrEmpty(clanId) || clanId != _clan.Id) return false;
        string prerequisite = ClanAbilityPrerequisite(id);
        return prerequisite == null || _championUpgradeLevels.GetValueOrDefault(prerequisite) > 0;
    }
    /// <summary>
    /// Lazily yields the player's clan id first and then one id per allied champion, in list order.
    /// Duplicates appear if allies share a clan.
    /// </summary>
    private IEnumerable<string> ActiveClanIds()
    {
        yield return _clan.Id;
        foreach (var ally in _alliedChampions) yield return ally.Clan.Id;
    }

    /// <summary>
    /// A technique branch comes in a chain and a split variant that exclude each other, and both
    /// need the clan's level-1 ability. For example, "x_technique_chain" needs ClanAbilityId(clan,
    /// 1) owned and "x_technique_split" at level 0 or absent.
    /// </summary>
    private bool IsClanTechniqueBranchEligible(string id)
    {
        string clanId = ClanAbilityClanId(id);
        if (string.IsNullOrEmpty(clanId) || clanId != _clan.Id) return false;
        // Both suffixes are removed with ordinal matching, so the base id is the same for either
        // variant. The sibling's id is rebuilt from it below.
        string baseId = id.Replace("_technique_chain", string.Empty, StringComparison.Ordinal).Replace("_technique_split", string.Empty, StringComparison.Ordinal);
        string primingId = ClanAbilityId(clanId, 1);
        // The "_chain" suffix picks which sibling to test. Any other id is treated as the split
        // side and checked against the chain sibling.
        return _championUpgradeLevels.GetValueOrDefault(primingId) > 0 && (id.EndsWith("_chain", StringComparison.Ordinal) ? _championUpgradeLevels.GetValueOrDefault(baseId + "_technique_split") <= 0 : _championUpgradeLevels.GetValueOrDefault(baseId + "_technique_chain") <= 0);
    }

    /// <summary>
    /// Sends an id to the check for the first level table that contains it. Passive upgrades always
    /// pass, with no cap checked here. Fort upgrades go through the realm reward path or through
    /// the eligibility and max-level checks. Champion upgrades use the champion checks. An id in
    /// none of the tables returns false.
    /// </summary>
    private bool CanApplyNormalUpgrade(string id)
    {
        // Passive ids are checked first, so an id that is also in _upgradeLevels skips the fort
        // eligibility and cap checks.
        if (_passiveUpgradeLevels.ContainsKey(id))
        {
            return true;
        }
        if (_upgradeLevels.TryGetValue(id, out _))
        {
            if (FortDefenseRealmShiftRewards.IsReward(id))
            {
                // A realm shift reward can be applied through this path only while a realm shift
                // reward is active. CanApplyRealmEchoReward then also requires it to belong to the
                // current realm.
                return _realmShiftRewardActive && CanApplyRealmEchoReward(id);
            }
            return IsFortUpgradeEligible(id) && _upgradeLevels[id] < MaxUpgradeLevel(id);
        }
        return _championUpgradeLevels.TryGetValue(id, out _) && IsChampionUpgradeEligible(id) && _championUpgradeLevels[id] < MaxUpgradeLevel(id);
    }

    /// <summary>
    /// Requires a known reward that is still under its level cap, with a missing level read as 0.
    /// While a realm shift reward is active it must also belong to _currentRealmShiftId. Otherwise
    /// the realm is not compared.
    /// </summary>
    private bool CanApplyRealmEchoReward(string id) =>
        FortDefenseRealmShiftRewards.IsReward(id) && _upgradeLevels.GetValueOrDefault(id) < MaxUpgradeLevel(id) &&
        (!_realmShiftRewardActive || FortDefenseRealmShiftRewards.Definition(id).RealmId == _currentRealmShiftId);

    /// <summary>
    /// Returns whether a major upgrade may appear. Mythic-tier ids also need
    /// IsMythicRewardWave(_wave). fire_trails and mist_trails exclude each other. renewed_oath
    /// passes only when no other unique major fort or champion upgrade can currently be applied.
    /// The three "_ when" guards run only after every named id has failed to match, and they are
    /// tried in order.
    /// </summary>
    private bool IsMajorUpgradeEligible(string id)
    {
        return id switch
        {
            "spear_projectiles" => HasMeleeChampion(),
            "red_branch_rite" => HasMeleeSource(),
            "stonebreaker_geis" => HasMeleeSource(),
            "fire_trails" => HasProjectileSource() && _majorUpgradeLevels["mist_trails"] <= 0,
            "mist_trails" => HasProjectileSource() && _majorUpgradeLevels["fire_trails"] <= 0,
            "renewed_oath" => MajorFortUpgradeIds().Concat(MajorChampionUpgradeIds()).Where(item => item != "renewed_oath").All(item => !CanApplyUniqueMajorUpgrade(item)),
            "wolf_totem" => EventCompleted("wolf_attack") && _upgradeLevels["wolf_pack"] > 0,
            "wolf_bleed" => EventCompleted("wolf_attack") && _upgradeLevels["wolf_pack"] > 0,
            "wild_hunt_accord" => (EventCompleted("wolf_attack") && _upgradeLevels["wolf_pack"] > 0) || _alliedChampions.Count > 0,
            "blood_burst" => HasBleedSource(),
            "flaming_warriors" => _upgradeLevels["warrior_patrol"] > 0,
            "wildfire_oath" => HasBurnSource(),
            "never_drink_alone" => _upgradeLevels["drunken_warrior"] > 0 || _upgradeLevels["drunken_bard"] > 0,
            "many_teachers" => IsMythicRewardWave(_wave) && _upgradeLevels["drunken_warrior"] > 0,
            "white_breath" => HasSlowSource(),
            "mist_sidhe" => HasMistOrChillSource(),
            "frozen_oath_rings" => HasMistOrChillSource(),
            "ninth_wave_freezes" => _majorUpgradeLevels["tide_gate"] > 0 || _upgradeLevels["winter_tide"] > 0,
            "white_road_geis" => HasMistOrChillSource(),
            "mist_between_blows" => HasMeleeSource() && HasMistOrChillSource(),
            "mustering_grounds" => HasTroopSource(),
            "living_bulwark" => HasTroopSource(),
            "living_ramparts" => _upgradeLevels["outer_palisade_ring"] > 0,
            "endless_muster" => IsMythicRewardWave(_wave) && _upgradeLevels["warrior_patrol"] > 0,
            "walking_spear_hedge" => IsMythicRewardWave(_wave) && _upgradeLevels["spear_company"] > 0,
            "thousand_stones" => IsMythicRewardWave(_wave) && _upgradeLevels["slinger_camp"] > 0,
            "ninth_pack" => IsMythicRewardWave(_wave) && _upgradeLevels["wolf_pack"] > 0,
            "deep_grove" => IsMythicRewardWave(_wave) && _upgradeLevels["druid_circle"] > 0,
            "fifth_peace_choir" => IsMythicRewardWave(_wave) && (_upgradeLevels["drunken_bard"] > 0 || _upgradeLevels["bard_hall"] > 0),
            "wall_remembers" => IsMythicRewardWave(_wave) && HasTroopSource(),
            "endless_ogham" => IsMythicRewardWave(_wave) && _upgradeLevels["sacred_ogham"] > 0,
            "named_storm" => IsMythicRewardWave(_wave) && _upgradeLevels["weather_rites"] > 0,
            "dead_hold_gate" => IsMythicRewardWave(_wave) && (_upgradeLevels["ancestor_shrine"] > 0 || _memorySpiritCharges > 0),
            "unbroken_forge" => IsMythicRewardWave(_wave) && _upgradeLevels["great_forge"] > 0 && HasTroopSource(),
            "king_every_stone" => IsMythicRewardWave(_wave),
            "wall_has_names" => IsMythicRewardWave(_wave) && _upgradeLevels["outer_palisade_ring"] > 0,
            "gate_refuses_death" => IsMythicRewardWave(_wave) && _upgradeLevels["outer_palisade_ring"] > 0,
            "lake_remembers_winter" => IsMythicRewardWave(_wave) && HasMistOrChillSource(),
            "hundred_blows_oath" => IsMythicRewardWave(_wave) && HasMeleeSource(),
            "wound_keeps_count" => IsMythicRewardWave(_wave) && HasBleedSource(),
            "wall_answers_back" => IsMythicRewardWave(_wave) && HasSiegeSource(),
            "fifth_breath_remembers" => IsMythicRewardWave(_wave) && HasSpiritSource(),
            _ when IsDamageConversionOath(id) => (IsMythicRewardWave(_wave) || _damageConversionOathRewardActive) && IsDamageConversionOathEligible(id),
            _ when IsStatusConversionOath(id) => IsStatusConversionOathEligible(id),
            _ when IsMythicTechniqueOath(id) => IsMythicRewardWave(_wave) && IsMythicTechniqueEligible(id),
            _ => true
        };
    }

    /// <summary>
    /// A status conversion oath needs a known source and target. Unless _conversionOathRewardActive
    /// is set, its source status must already be available. The last step is the shared loop and
    /// duplicate-source check against the other owned status oaths.
    /// </summary>
    private bool IsStatusConversionOathEligible(string id)
    {
        string source = StatusConversionSource(id);
        string target = StatusConversionTarget(id);
        if (source.Length == 0 || target.Length == 0)
        {
            return false;
        }

        // When the conversion oath reward is active, the source-availability test is skipped, but
        // the edge rules below still apply.
        if (!_conversionOathRewardActive && !IsStatusConversionSourceAvailable(source))
        {
            return false;
        }

        return CanAddConversionEdge(id, StatusConversionOathIds(), StatusConversionSource, StatusConversionTarget);
    }

    /// <summary>
    /// Damage conversion oaths skip any source-availability check and rely only on the edge rules,
    /// using "Type:" and "Category:" node names.
    /// </summary>
    private bool IsDamageConversionOathEligible(string id) =>
        CanAddConversionEdge(id, DamageConversionOathIds(), DamageConversionSourceNode, DamageConversionTargetNode);

    /// <summary>
    /// Treats each owned oath other than the candidate as an edge and accepts the candidate only if
    /// it adds no self-loop, no second edge from the same source, and no loop. For example, with
    /// Burn to Chill owned, a candidate of Chill to Burn is rejected because Burn already leads
    /// back to Chill.
    /// </summary>
    private bool CanAddConversionEdge(string id, IReadOnlyList<string> ids, Func<string, string> sourceFor, Func<string, string> targetFor)
    {
        string source = sourceFor(id);
        string target = targetFor(id);
        if (source.Length == 0 || target.Length == 0 || source == target)
        {
            return false;
        }

        // The candidate is left out of the edge list, so re-checking an oath that is already owned
        // does not make it clash with itself.
        List<(string Source, string Target)> activeEdges = ids
            .Where(item => item != id && _majorUpgradeLevels.GetValueOrDefault(item) > 0)
            .Select(item => (Source: sourceFor(item), Target: targetFor(item)))
            .Where(edge => edge.Source.Length > 0 && edge.Target.Length > 0)
            .ToList();
        // Each source keeps at most one outgoing edge. ConversionPathExists depends on this to
        // follow a single path.
        if (activeEdges.Any(edge => edge.Source == source))
        {
            return false;
        }

        // Adding source-to-target closes a loop exactly when the target can already reach the
        // source, so the search starts at the target.
        return !ConversionPathExists(target, source, activeEdges);
    }

    /// <summary>
    /// Walks the single chain of edges out of start and returns true if it reaches target. This
    /// includes the case where start already equals target. The walk stops with false on a dead
    /// end, on a node it has already visited, or after 32 steps.
    /// </summary>
    private static bool ConversionPathExists(string start, string target, IReadOnlyList<(string Source, string Target)> activeEdges)
    {
        string current = start;
        HashSet<string> visited = new(StringComparer.Ordinal) { current };
        for (int step = 0; step < 32; step++)
        {
            if (current == target)
            {
                return true;
            }

            // When no edge starts at current, FirstOrDefault returns a default tuple whose Target
            // is null, which the next check treats as a dead end.
            string next = activeEdges.FirstOrDefault(edge => edge.Source == current).Target;
            if (string.IsNullOrEmpty(next) || !visited.Add(next))
            {
                return false;
            }

            current = next;
        }

        return false;
    }

    /// <summary>
    /// Maps a status name to the fort-state check that supplies that status. Chill and Mist share
    /// the same mist-or-chill check, and any other name, such as Fracture, has no source here.
    /// </summary>
    private bool HasStatusConversionSource(string source)
    {
        return source switch
        {
            "Burn" => HasBurnSource(),
            "Bleed" => HasBleedSource(),
            "Chill" => HasMistOrChillSource(),
            "Slow" => HasSlowSource(),
            "Mist" => HasMistOrChillSource(),
            "Freeze" => HasFreezeSource(),
            _ => false
        };
    }

    /// <summary>
    /// A status also counts as available when an owned status oath converts into it. For example,
    /// owning conversion_red_snow (Bleed to Chill) makes Chill available for
    /// conversion_brigid_thaw.
    /// </summary>
    private bool IsStatusConversionSourceAvailable(string source) =>
        HasStatusConversionSource(source) || StatusConversionOathIds().Any(id => _majorUpgradeLevels.GetValueOrDefault(id) > 0 && StatusConversionTarget(id) == source);

    /// <summary>
    /// An unknown id gives an empty source, which callers reject before doing any graph work.
    /// </summary>
    private static string StatusConversionSource(string id) => id switch
    {
        "conversion_cold_forge" or "conversion_drowned_ember" => "Burn",
        "conversion_red_snow" or "conversion_blood_to_stone" => "Bleed",
        "conversion_brigid_thaw" => "Chill",
        "conversion_white_road_vanishes" => "Slow",
        "conversion_black_ice_covenant" => "Mist",
        "conversion_shattered_mercy" => "Freeze",
        _ => string.Empty
    };

    /// <summary>
    /// Fracture only ever appears as a target, so no status oath can start from it.
    /// </summary>
    private static string StatusConversionTarget(string id) => id switch
    {
        "conversion_cold_forge" or "conversion_red_snow" or "conversion_black_ice_covenant" => "Chill",
        "conversion_drowned_ember" or "conversion_white_road_vanishes" => "Mist",
        "conversion_blood_to_stone" or "conversion_shattered_mercy" => "Fracture",
        "conversion_brigid_thaw" => "Burn",
        _ => string.Empty
    };

    /// <summary>
    /// Each rule gives a source and a target, and each side uses either a damage category or a
    /// damage type. In these entries the other field is set to Auto. An unknown id yields the
    /// default rule.
    /// </summary>
    private static FortDamageConversionRule DamageConversionRule(string id) => id switch
    {
        "damage_conversion_cold_forge" => new FortDamageConversionRule(FortDamageCategory.Auto, FortDamageType.Fire, FortDamageCategory.Auto, FortDamageType.Frost),
        "damage_conversion_drowned_ember" => new FortDamageConversionRule(FortDamageCategory.Auto, FortDamageType.Fire, FortDamageCategory.Auto, FortDamageType.Spirit),
        "damage_conversion_red_snow" => new FortDamageConversionRule(FortDamageCategory.Auto, FortDamageType.Bleed, FortDamageCategory.Auto, FortDamageType.Frost),
        "damage_conversion_blood_to_stone" => new FortDamageConversionRule(FortDamageCategory.Auto, FortDamageType.Bleed, FortDamageCategory.Auto, FortDamageType.Physical),
        "damage_conversion_brigid_thaw" => new FortDamageConversionRule(FortDamageCategory.Auto, FortDamageType.Frost, FortDamageCategory.Auto, FortDamageType.Fire),
        "damage_conversion_white_road_vanishes" => new FortDamageConversionRule(FortDamageCategory.Siege, FortDamageType.Auto, FortDamageCategory.Auto, FortDamageType.Spirit),
        "damage_conversion_black_ice" => new FortDamageConversionRule(FortDamageCategory.Auto, FortDamageType.Spirit, FortDamageCategory.Auto, FortDamageType.Frost),
        "damage_conversion_shattered_mercy" => new FortDamageConversionRule(FortDamageCategory.Auto, FortDamageType.Frost, FortDamageCategory.Auto, FortDamageType.Physical),
        "damage_conversion_rime_edge" => new FortDamageConversionRule(FortDamageCategory.Melee, FortDamageType.Auto, FortDamageCategory.Auto, FortDamageType.Frost),
        "damage_conversion_remembered_hand" => new FortDamageConversionRule(FortDamageCategory.Melee, FortDamageType.Auto, FortDamageCategory.Auto, FortDamageType.Spirit),
        "damage_conversion_sidhe_arrow" => new FortDamageConversionRule(FortDamageCategory.Projectile, FortDamageType.Auto, FortDamageCategory.Auto, FortDamageType.Spirit),
        "damage_conversion_stonefist_covenant" => new FortDamageConversionRule(FortDamageCategory.Siege, FortDamageType.Auto, FortDamageCategory.Melee, FortDamageType.Auto),
        "damage_conversion_rimeglass_shot" => new FortDamageConversionRule(FortDamageCategory.Auto, FortDamageType.Frost, FortDamageCategory.Projectile, FortDamageType.Auto),
        "damage_conversion_ash_wound" => new FortDamageConversionRule(FortDamageCategory.Auto, FortDamageType.Fire, FortDamageCategory.Auto, FortDamageType.Bleed),
        _ => default
    };

    /// <summary>
    /// Turns a rule's source into a graph node name, preferring the category over the type. For
    /// example, damage_conversion_rime_edge gives "Category:Melee" and damage_conversion_cold_forge
    /// gives "Type:Fire". If both are Auto the result is empty.
    /// </summary>
    private static string DamageConversionSourceNode(string id)
    {
        FortDamageConversionRule rule = DamageConversionRule(id);
        return rule.SourceCategory == FortDamageCategory.Auto
            ? rule.SourceType == FortDamageType.Auto ? string.Empty : $"Type:{rule.SourceType}"
            : $"Category:{rule.SourceCategory}";
    }

    /// <summary>
    /// Mirrors the source naming for the target side. For example,
    /// damage_conversion_stonefist_covenant targets "Category:Melee", so it could link to a rule
    /// whose source is melee, such as damage_conversion_rime_edge.
    /// </summary>
    private static string DamageConversionTargetNode(string id)
    {
        FortDamageConversionRule rule = DamageConversionRule(id);
        return rule.TargetCategory == FortDamageCategory.Auto
            ? rule.TargetType == FortDamageType.Auto ? string.Empty : $"Type:{rule.TargetType}"
            : $"Category:{rule.TargetCategory}";
    }
}
