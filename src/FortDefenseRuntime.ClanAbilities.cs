/*
 * Answers lookup and eligibility questions about clan abilities, mythic techniques, damage
 * conversions and upgrade level caps for the fort defense runtime. A clan ability id's text before
 * its first underscore selects its clan. ClanAbilityClanId, ClanAbilityId and ClanAbilitySlot
 * convert between an ability id, a clan id and a slot from 1 to 3, where the slot is the ability's
 * position among that clan's entries in ClanAbilityUpgradeIds. The Has...Source predicates read
 * the instance's upgrade-level maps, memory spirit charges and champion attack styles to tell
 * whether the current build supplies a kind of effect. The cap helpers feed the CanApply checks
 * that gate further upgrades.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Elemental components are named by their specific damage type, and every other category is
    /// named by the category itself.
    /// </summary>
    private static string DamageConversionSourceName(string id)
    {
        var component = DamageConversionRule(id);
        return component.SourceCategory == DamageComponentCategory.Elemental
            ? FortDamageTypeName(component.SourceType)
            : FortDamageCategoryName(component.SourceCategory);
    }

    /// <summary>
    /// Mirrors DamageConversionSourceName, applying the same elemental-versus-category choice to
    /// the rule's target side.
    /// </summary>
    private static string DamageConversionTargetName(string id)
    {
        var component = DamageConversionRule(id);
        return component.TargetCategory == DamageComponentCategory.Elemental
            ? FortDamageTypeName(component.TargetType)
            : FortDamageCategoryName(component.TargetCategory);
    }

    /// <summary>
    /// Maps each known conversion id to its sound key, and any id not listed falls back to the
    /// generic "major.oath" key.
    /// </summary>
    private static string DamageConversionSfxKey(string id)
    {
        return id switch
        {
            "damage_conversion_cold_forge" => "damage_conversion.cold_forge",
            "damage_conversion_drowned_ember" => "damage_conversion.drowned_ember",
            "damage_conversion_red_snow" => "damage_conversion.red_snow",
            "damage_conversion_blood_to_stone" => "damage_conversion.blood_to_stone",
            "damage_conversion_brigid_thaw" => "damage_conversion.brigid_thaw",
            "damage_conversion_white_road_vanishes" => "damage_conversion.white_road_vanishes",
            "damage_conversion_black_ice" => "damage_conversion.black_ice",
            "damage_conversion_shattered_mercy" => "damage_conversion.shattered_mercy",
            "damage_conversion_rime_edge" => "damage_conversion.rime_edge",
            "damage_conversion_remembered_hand" => "damage_conversion.remembered_hand",
            "damage_conversion_sidhe_arrow" => "damage_conversion.sidhe_arrow",
            "damage_conversion_stonefist_covenant" => "damage_conversion.stonefist_covenant",
            "damage_conversion_rimeglass_shot" => "damage_conversion.rimeglass_shot",
            "damage_conversion_ash_wound" => "damage_conversion.ash_wound",
            _ => "major.oath"
        };
    }

    /// <summary>
    /// Eligibility has four conditions: the technique maps to an ability, that ability resolves to
    /// a slot above 0, its clan is active, and the clan's effective level in that slot is above 0.
    /// For example, "tech_world_net" maps to "farraige_undertow_net", whose clan is clan.farraige.
    /// </summary>
    private bool IsMythicTechniqueEligible(string id)
    {
        var abilityId = MythicTechniqueAbilityId(id);
        // Ids that are not techniques map to an empty string, so they stop here before any clan
        // lookup.
        if (string.IsNullOrEmpty(abilityId))
        {
            return false;
        }
        var clanId = ClanAbilityClanId(abilityId);
        var slot = ClanAbilitySlot(abilityId);
        return slot > 0 && ActiveClanIds().Contains(clanId, StringComparer.Ordinal) && EffectiveClanAbilityLevel(clanId, slot) > 0;
    }

    /// <summary>
    /// This relies on MythicTechniqueAbilityId returning string.Empty rather than null for unknown
    /// ids, so Length is always readable.
    /// </summary>
    private static bool IsMythicTechniqueOath(string id) => MythicTechniqueAbilityId(id).Length > 0;

    /// <summary>
    /// Finds the slot by rebuilding the clan's id for slots 1 to 3 and comparing it with the given
    /// id. Returns 0 when none of the three matches.
    /// </summary>
    private static int ClanAbilitySlot(string abilityId)
    {
        var clanId = ClanAbilityClanId(abilityId);
        for (var slot = 1; slot <= 3; slot++)
        {
            if (ClanAbilityId(clanId, slot) == abilityId)
            {
                return slot;
            }
        }
        return 0;
    }

    /// <summary>
    /// The upgrade maps are read with the indexer rather than TryGetValue, so every key named in
    /// these predicates is expected to already be present.
    /// </summary>
    private bool HasBleedSource() =>
        _majorUpgradeLevels["red_branch_rite"] > 0 || _majorUpgradeLevels["wolf_bleed"] > 0 ||
        _upgradeLevels["blackthorn_stakes"] > 0 || _upgradeLevels["blood_axe"] > 0;

    private bool HasBurnSource() =>
        _majorUpgradeLevels["flaming_warriors"] > 0 || _majorUpgradeLevels["threefold_flame"] > 0 || _majorUpgradeLevels["brigid_flame"] > 0 ||
        _upgradeLevels["forge_brazier"] > 0 || _upgradeLevels["flaming_axe"] > 0 ||
        _majorUpgradeLevels["fire_trails"] > 0 || _upgradeLevels["fire_ogham"] > 0 || _upgradeLevels["fire_pit"] > 0;

    private bool HasSiegeSource() =>
        _upgradeLevels["outer_palisade_ring"] > 0 || _upgradeLevels["trapworks"] > 0 || _upgradeLevels["terrain_works"] > 0 ||
        _upgradeLevels["murder_holes"] > 0 || _upgradeLevels["kill_gate"] > 0 ||
        _majorUpgradeLevels["spear_projectiles"] > 0 || _majorUpgradeLevels["living_ramparts"] > 0;

    /// <summary>
    /// Stored memory spirit charges count as a spirit source even when no spirit upgrade has been
    /// taken.
    /// </summary>
    private bool HasSpiritSource() =>
        _upgradeLevels["ancestor_shrine"] > 0 || _upgradeLevels["sacred_ogham"] > 0 || _upgradeLevels["druid_circle"] > 0 ||
        _upgradeLevels["weather_rites"] > 0 || _memorySpiritCharges > 0 || _majorUpgradeLevels["memory_fallen"] > 0 || _majorUpgradeLevels["endless_ogham"] > 0;

    /// <summary>
    /// An active Siocain clan counts as a freeze source on its own, even with no freeze upgrades.
    /// </summary>
    private bool HasFreezeSource() =>
        _upgradeLevels["black_ice_moat"] > 0 || _upgradeLevels["white_breath_watchtower"] > 0 || _upgradeLevels["black_ice_kill_zone"] > 0 ||
        _upgradeLevels["spear_blizzard"] > 0 || _upgradeLevels["black_ice_engine"] > 0 ||
        _majorUpgradeLevels["ninth_wave_freezes"] > 0 || _majorUpgradeLevels["white_road_geis"] > 0 || _majorUpgradeLevels["lake_remembers_winter"] > 0 || ActiveClanIds().Contains("clan.siocain", StringComparer.Ordinal);

    private bool HasSlowSource() =>
        _upgradeLevels["tide_moat"] > 0 || _upgradeLevels["druid_thicket"] > 0 || _upgradeLevels["wolf_moon_howl"] > 0 ||
        _upgradeLevels["sidhe_gatehouse"] > 0 || _majorUpgradeLevels["tide_gate"] > 0;

    /// <summary>
    /// Several ids, such as black_ice_moat and white_road_geis, also count toward freeze. So one
    /// upgrade can satisfy both predicates.
    /// </summary>
    private bool HasMistOrChillSource() =>
        _upgradeLevels["winter_tide"] > 0 || _upgradeLevels["sidhe_mist"] > 0 || _upgradeLevels["frostroot_grove"] > 0 ||
        _upgradeLevels["black_ice_moat"] > 0 || _upgradeLevels["weather_rites"] > 0 || _upgradeLevels["heavy_fog"] > 0 ||
        _upgradeLevels["winter_frost"] > 0 || _upgradeLevels["rime_spear_shafts"] > 0 || _upgradeLevels["mist_slung_stones"] > 0 || _upgradeLevels["frost_bitten_fangs"] > 0 ||
        _upgradeLevels["white_breath_watchtower"] > 0 || _upgradeLevels["marsh_fog_trenches"] > 0 || _upgradeLevels["black_ice_kill_zone"] > 0 ||
        _upgradeLevels["ogham_hoarfrost"] > 0 || _upgradeLevels["sidhe_fog_bell"] > 0 || _upgradeLevels["ninth_wave_undertow"] > 0 ||
        _upgradeLevels["frostroot_thicket"] > 0 || _upgradeLevels["raven_white_fog"] > 0 || _upgradeLevels["cold_iron_forge"] > 0 ||
        _majorUpgradeLevels["white_breath"] > 0 || _majorUpgradeLevels["mist_sidhe"] > 0 || _majorUpgradeLevels["mist_trails"] > 0 ||
        _majorUpgradeLevels["white_road_geis"] > 0 || _majorUpgradeLevels["mist_between_blows"] > 0 || _majorUpgradeLevels["lake_remembers_winter"] > 0;

    /// <summary>
    /// Ordinal comparison makes these membership checks case-sensitive and exact.
    /// </summary>
    private static bool IsClanAbilityUpgrade(string id) => ClanAbilityUpgradeIds.Contains(id, StringComparer.Ordinal);
    private static bool IsClanTechniqueBranchUpgrade(string id) => ClanTechniqueBranchUpgradeIds.Contains(id, StringComparer.Ordinal);
    /// <summary>
    /// FortDefenseUpgradeIds() is called anew on every check, unlike the two static collections
    /// above.
    /// </summary>
    private static bool IsFortDefenseUpgrade(string id) => FortDefenseUpgradeIds().Contains(id, StringComparer.Ordinal);

    /// <summary>
    /// Only these fifteen ids count as outer wall upgrades; any other id returns false.
    /// </summary>
    private static bool IsOuterWallUpgrade(string id)
    {
        return id is
            "outer_palisade_ring" or "stone_outworks" or "fallback_rings" or "thorn_woven_walls" or
            "black_ice_barricades" or "emergency_wall_patch" or "repair_crews" or "murder_holes" or
            "ogham_sealed_outworks" or "spike_ditch" or "sally_gates" or "kill_gate" or
            "oath_gate" or "frost_gate" or "mercy_gate";
    }

    /// <summary>
    /// Only the segment before the first underscore is used. For example, "siocain_mist_needle"
    /// yields "siocain", which becomes "clan.siocain". An unrecognised prefix gives string.Empty.
    /// </summary>
    private static string ClanAbilityClanId(string id) => id.Split('_', StringSplitOptions.None)[0] switch
    {
        "ri" => "clan.ri",
        "dorcha" => "clan.dorcha",
        "darach" => "clan.darach",
        "farraige" => "clan.farraige",
        "luatha" => "clan.luatha",
        "solais" => "clan.solais",
        "ceardai" => "clan.ceardai",
        "siocain" => "clan.siocain",
        _ => string.Empty
    };

    /// <summary>
    /// Each clan's abilities form a chain: the second requires the first, and the third requires
    /// the second. First abilities and unknown ids return null rather than an empty string, so
    /// callers must test for null.
    /// </summary>
    private static string ClanAbilityPrerequisite(string id) => id switch
    {
        "ri_oath_taunt" => "ri_shield_throw",
        "ri_stone_guard" => "ri_oath_taunt",
        "dorcha_thorn_trap" => "dorcha_shadow_mark",
        "dorcha_raven_knives" => "dorcha_thorn_trap",
        "darach_grove_bloom" => "darach_frostroot",
        "darach_thorn_ward" => "darach_grove_bloom",
        "farraige_undertow_net" => "farraige_harpoon_tide",
        "farraige_frozen_volley" => "farraige_undertow_net",
        "luatha_afterimage" => "luatha_dash_strike",
        "luatha_ember_feint" => "luatha_afterimage",
        "solais_truth_prism" => "solais_lantern_lance",
        "solais_oath_reveal" => "solais_truth_prism",
        "ceardai_spark_turret" => "ceardai_anvil_mine",
        "ceardai_rivet_storm" => "ceardai_spark_turret",
        "siocain_frost_mirror" => "siocain_mist_needle",
        "siocain_lake_shatter_word" => "siocain_frost_mirror",
        _ => null
    };

    /// <summary>
    /// Turns the clan id back into its prefix, then takes the slot-th id carrying that prefix, in
    /// the order of ClanAbilityUpgradeIds.
    /// </summary>
    private static string ClanAbilityId(string clanId, int slot)
    {
        var prefix = clanId switch
        {
            "clan.ri" => "ri",
            "clan.dorcha" => "dorcha",
            "clan.darach" => "darach",
            "clan.farraige" => "farraige",
            "clan.luatha" => "luatha",
            "clan.solais" => "solais",
            "clan.ceardai" => "ceardai",
            "clan.siocain" => "siocain",
            _ => string.Empty
        };
        // The slot is clamped to 1..3, so slot 0 reads the first ability and slot 9 reads the
        // third. Appending "_" restricts matches to ids whose whole first segment equals the
        // prefix. An unknown clan, or fewer matching ids than the slot, yields string.Empty.
        return string.IsNullOrEmpty(prefix)
            ? string.Empty
            : ClanAbilityUpgradeIds.Where(id => id.StartsWith(prefix + "_", StringComparison.Ordinal)).Skip(Math.Clamp(slot, 1, 3) - 1).FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Each of the twenty-four techniques maps to exactly one clan ability, three per clan. Any
    /// other id yields string.Empty.
    /// </summary>
    private static string MythicTechniqueAbilityId(string id) => id switch
    {
        "tech_oath_returning_shield" => "ri_shield_throw",
        "tech_unbroken_challenge" => "ri_oath_taunt",
        "tech_living_rampart" => "ri_stone_guard",
        "tech_black_thorn_moon" => "dorcha_shadow_mark",
        "tech_final_thorn_maze" => "dorcha_thorn_trap",
        "tech_hidden_king_murder" => "dorcha_raven_knives",
        "tech_first_winter_root" => "darach_frostroot",
        "tech_undying_grove" => "darach_grove_bloom",
        "tech_warding_thorns" => "darach_thorn_ward",
        "tech_ninth_wave_spear" => "farraige_harpoon_tide",
        "tech_world_net" => "farraige_undertow_net",
        "tech_drowned_stars_hail" => "farraige_frozen_volley",
        "tech_between_heartbeats" => "luatha_dash_strike",
        "tech_thousandth_self" => "luatha_afterimage",
        "tech_lying_ashes" => "luatha_ember_feint",
        "tech_unhidden_sun_lance" => "solais_lantern_lance",
        "tech_seven_judgments_prism" => "solais_truth_prism",
        "tech_lie_cannot_stand" => "solais_oath_reveal",
        "tech_red_anvil_field" => "ceardai_anvil_mine",
        "tech_three_forges_watching" => "ceardai_spark_turret",
        "tech_silver_handed_repair" => "ceardai_rivet_storm",
        "tech_white_world_needle" => "siocain_mist_needle",
        "tech_drowned_moon_mirror" => "siocain_frost_mirror",
        "tech_lake_breaks_silence" => "siocain_lake_shatter_word",
        _ => string.Empty
    };

    /// <summary>
    /// Counts the player's own champion and every allied champion; any one with MeleeCleave is
    /// enough.
    /// </summary>
    private bool HasMeleeChampion() =>
        _clan.Champion.AttackStyle == AttackStyle.MeleeCleave ||
        _alliedChampions.Any(ally => ally.Clan.Champion.AttackStyle == AttackStyle.MeleeCleave);

    /// <summary>
    /// Melee also comes from troop upgrades and flail_aura, so this can be true with no melee
    /// champion at all.
    /// </summary>
    private bool HasMeleeSource() =>
        HasMeleeChampion() || _upgradeLevels["warrior_patrol"] > 0 || _upgradeLevels["spear_company"] > 0 || _upgradeLevels["wolf_pack"] > 0 || _upgradeLevels["drunken_warrior"] > 0 || _majorUpgradeLevels["flail_aura"] > 0;

    /// <summary>
    /// Only the warrior patrol counts here, unlike the broader troop check below.
    /// </summary>
    private bool HasWarriorTroops() => _upgradeLevels["warrior_patrol"] > 0;

    /// <summary>
    /// Ancestor shrine levels and memory spirit charges count as troops alongside the soldier and
    /// wolf upgrades.
    /// </summary>
    private bool HasTroopSource() =>
        _upgradeLevels["warrior_patrol"] > 0 || _upgradeLevels["spear_company"] > 0 || _upgradeLevels["slinger_camp"] > 0 ||
        _upgradeLevels["wolf_pack"] > 0 || _upgradeLevels["ancestor_shrine"] > 0 || _memorySpiritCharges > 0;

    /// <summary>
    /// Ranged and Beam champions both count as projectile sources, whether they are the player's
    /// own or allied.
    /// </summary>
    private bool HasProjectileSource() =>
        _clan.Champion.AttackStyle is AttackStyle.Ranged or AttackStyle.Beam ||
        _alliedChampions.Any(ally => ally.Clan.Champion.AttackStyle is AttackStyle.Ranged or AttackStyle.Beam) ||
        _upgradeLevels["watchtower"] > 0 || _upgradeLevels["archer_post"] > 0 || _majorUpgradeLevels["spear_projectiles"] > 0;

    /// <summary>
    /// Ids missing from the major upgrade map return false. renewed_oath skips the level
    /// comparison, and every other id must still be below its cap.
    /// </summary>
    private bool CanApplyMajorUpgrade(string id) =>
        _majorUpgradeLevels.TryGetValue(id, out var level) && IsMajorUpgradeEligible(id) && (id == "renewed_oath" || level < MaxMajorUpgradeLevel(id));

    /// <summary>
    /// Unlike CanApplyMajorUpgrade, this rejects renewed_oath outright, leaving only capped major
    /// upgrades.
    /// </summary>
    private bool CanApplyUniqueMajorUpgrade(string id) =>
        _majorUpgradeLevels.TryGetValue(id, out var level) && id != "renewed_oath" && IsMajorUpgradeEligible(id) && level < MaxMajorUpgradeLevel(id);

    /// <summary>
    /// renewed_oath is effectively unbounded. Status conversion, damage conversion and mythic oaths
    /// can be taken once, and all other major upgrades cap at 5.
    /// </summary>
    private static int MaxMajorUpgradeLevel(string id) =>
        id == "renewed_oath"
            ? int.MaxValue
            : IsStatusConversionOath(id) || IsDamageConversionOath(id) || IsMythicOath(id) ? 1 : 5;

    private static bool IsMythicOath(string id) => MythicOathIds().Contains(id, StringComparer.Ordinal);
    private static bool IsStatusConversionOath(string id) => StatusConversionOathIds().Contains(id, StringComparer.Ordinal);
    private static bool IsDamageConversionOath(string id) => DamageConversionOathIds().Contains(id, StringComparer.Ordinal);

    /// <summary>
    /// Arms are tested top to bottom, so realm-shift rewards use their own defined cap before any
    /// fixed list is consulted. For example, "hearth" caps at 4 and "fallback_rings" at 2. The
    /// explicit list of 5-level ids returns the same value as the default, so any unlisted id also
    /// caps at 5.
    /// </summary>
    private static int MaxUpgradeLevel(string id) => id switch
    {
        var reward when FortDefenseRealmShiftRewards.IsReward(reward) => FortDefenseRealmShiftRewards.Definition(reward).MaxLevel,
        "name_ribbon" or "drunken_warrior" or "drunken_bard" => 1,
        var upgrade when IsClanAbilityUpgrade(upgrade) => 3,
        var upgrade when IsClanTechniqueBranchUpgrade(upgrade) => 3,
        "fallback_rings" => 2,
        "druid_focus" or "flaming_axe" or "spike_ditch" or "sally_gates" or "warrior_veterans" or "bard_battle_hymn" or "stonefall_chorus" or "wolf_winter_hunt" or "black_ice_engine" or "warrior_roving_patrol" or "bard_resonant_refrain" or "ogham_sealed_outworks" or "warrior_oath_banner" or "black_ice_kill_zone" or "ninth_wave_undertow" or "outer_palisade_ring" or "blood_axe" or "raven_fog" or "kill_gate" or "oath_gate" or "black_ice_moat" or "sidhe_fog_bell" or "spear_blizzard" or "stone_outworks" or "rime_spear_shafts" or "mist_slung_stones" or "frostroot_thicket" or "thorn_woven_walls" or "frost_bitten_fangs" or "marsh_fog_trenches" or "white_breath_watchtower" or "ogham_hoarfrost" or "raven_white_fog" or "cold_iron_forge" or "banner_red_snow" or "black_ice_barricades" or "emergency_wall_patch" or "repair_crews" or "murder_holes" or "frost_gate" or "mercy_gate" => 3,
        "wolf_moon_howl" or "wolf_sidhe_bond" or "wolf_alpha" => 3,
        "hearth" => 4,
        "winter_tide" or "boar_hunt_trophy" or "raven_omen_crown" or "wisp_lantern_web" or "wolf_pack" or "oathbreaker_chain" or "warrior_company" or "druid_stormcall" or "frostroot_grove" or "wolf_hunters" or "wisp_lantern" or "boar_tusks" or "raven_omen" or "sidhe_mist" or "druid_thicket" or "druid_menders" or "redcap_spoils" => 5,
        _ => 5
    };

    /// <summary>
    /// Searches the regular, champion, major and passive maps in that order, and the first map
    /// holding the id supplies the level. An id found in none of them reads as 0 through
    /// GetValueOrDefault.
    /// </summary>
    private int UpgradeLevelFor(string id) =>
        _upgradeLevels.TryGetValue(id, out var upgradeLevel) ? upgradeLevel :
        _championUpgradeLevels.TryGetValue(id, out var championLevel) ? championLevel :
        _majorUpgradeLevels.TryGetValue(id, out var majorLevel) ? majorLevel :
        _passiveUpgradeLevels.GetValueOrDefault(id);
}
