/*
 * Holds the string ids of fort upgrades, champion upgrades, passives and oaths, split into
 * read-only lists by kind. Each list is built once when the class is first used, and every read
 * returns that same instance, so enumeration order is the order written here. The lists overlap:
 * one id can be in a broad list and in a narrower one, such as palisade in both fort lists, or
 * conversion_red_snow in both the major fort list and the status conversion list. A membership
 * check against one list therefore says nothing about whether the id is also in another.
 */
using System.Collections.Generic;

namespace MelreDex.Runtime;

/// <summary>
/// Static and internal, so only code in this assembly reads these lists, and there is no per-run
/// state to reset.
/// </summary>
internal static class FortDefenseUpgradeCatalog
{
    /// <summary>
    /// The broad fort upgrade list, made of runs of ids that share a stem, e.g. warrior_patrol
    /// through warrior_oath_banner or raven_flock through murder_ravens. Most entries of
    /// FortDefenseUpgradeIds are also here; emergency_wall_patch, kill_gate, frost_gate, oath_gate
    /// and mercy_gate are not.
    /// </summary>
    public static IReadOnlyList<string> FortUpgradeIds { get; } =
    [
        "palisade", "ward", "watchtower", "hearth", "warrior_patrol", "warrior_veterans", "warrior_company",
        "warrior_roving_patrol", "warrior_oath_banner", "wolf_pack", "wolf_alpha", "wolf_hunters", "wolf_moon_howl",
        "wolf_sidhe_bond", "boar_tusks", "boar_hunt_trophy", "raven_omen", "raven_omen_crown", "wisp_lantern",
        "wisp_lantern_web", "redcap_spoils", "oathbreaker_chain", "scout_watch", "sidhe_gatehouse", "ogham_kill_zone",
        "raven_watch", "cattle_raid_lures", "stone_circle_bastion", "drunken_warrior", "drunken_whirl", "blood_axe",
        "flaming_axe", "drunken_bard", "bard_song", "bard_battle_hymn", "bard_resonant_refrain", "winter_tide",
        "sidhe_mist", "frostroot_grove", "black_ice_moat", "raven_fog", "rime_spear_shafts", "mist_slung_stones",
        "frost_bitten_fangs", "white_breath_watchtower", "marsh_fog_trenches", "black_ice_kill_zone", "ogham_hoarfrost",
        "sidhe_fog_bell", "ninth_wave_undertow", "frostroot_thicket", "raven_white_fog", "cold_iron_forge",
        "spear_blizzard", "stonefall_chorus", "wolf_winter_hunt", "banner_red_snow", "black_ice_engine",
        "druid_circle", "druid_focus", "druid_thicket", "druid_menders", "druid_stormcall", "blackthorn_stakes",
        "tide_moat", "forge_brazier", "archer_post", "name_ribbon", "slinger_camp", "smooth_stones", "lead_bullets",
        "hill_slingers", "storm_stones", "master_slingers", "spear_company", "long_spears", "braced_spears",
        "ashwood_shafts", "hedge_spears", "veteran_phalanx", "shield_banner", "interlocking_shields", "shield_push",
        "kings_guard", "unbreakable_line", "clan_storehouses", "granaries", "sacred_well", "cattle_wealth",
        "trade_caravan", "royal_treasury", "weather_rites", "driving_rain", "heavy_fog", "thunderstorm",
        "strong_winds", "winter_frost", "ritual_circle", "moon_ritual", "sun_ritual", "blood_sacrifice",
        "ancestor_rite", "great_ceremony", "raven_flock", "raven_eyes", "carrion_feast", "messenger_ravens",
        "battle_crows", "murder_ravens", "trapworks", "pit_trap", "hidden_spears", "rolling_logs", "fire_pit",
        "net_trap", "camouflaged_pit", "terrain_works", "stone_walls", "sacred_grove", "marshland", "rocky_outcrop",
        "hill_fort", "outer_palisade_ring", "stone_outworks", "thorn_woven_walls", "black_ice_barricades",
        "repair_crews", "murder_holes", "ogham_sealed_outworks", "fallback_rings", "spike_ditch", "sally_gates",
        "ancestor_shrine", "hero_spirits", "champion_spirits", "spirit_army", "honored_dead", "eternal_watch",
        "bard_hall", "heroic_ballad", "war_drums", "lament", "epic_ballad", "great_forge", "steel_arrowheads",
        "tempered_spears", "chainmail", "reinforced_gates", "master_smith", "sacred_ogham", "binding_ogham",
        "fire_ogham", "truth_ogham", "death_ogham", "living_ogham", "clan_hall", "young_warriors", "champion_guard",
        "elite_retinue", "clan_muster", "morale_feast", "high_morale", "victory_feast", "heroic_charge",
        "inspiring_leader", "last_stand_morale"
    ];

    /// <summary>
    /// Twenty-eight defense ids, twenty-three of which also appear in FortUpgradeIds. For example,
    /// palisade and sally_gates are in both lists, while kill_gate is only here.
    /// </summary>
    public static IReadOnlyList<string> FortDefenseUpgradeIds { get; } =
    [
        "outer_palisade_ring", "stone_outworks", "thorn_woven_walls", "black_ice_barricades", "repair_crews",
        "murder_holes", "ogham_sealed_outworks", "fallback_rings", "spike_ditch", "sally_gates",
        "emergency_wall_patch", "kill_gate", "frost_gate", "oath_gate", "mercy_gate", "palisade", "ward",
        "watchtower", "hearth", "sidhe_gatehouse", "ogham_kill_zone", "blackthorn_stakes", "tide_moat",
        "forge_brazier", "archer_post", "trapworks", "terrain_works", "stone_walls"
    ];

    /// <summary>
    /// Fifty-five champion ids: fifteen general ids, then three ids each for the prefixes ri,
    /// dorcha, darach, farraige, luatha, solais, ceardai and siocain, then a _technique_chain and
    /// _technique_split pair per prefix, in the same prefix order.
    /// </summary>
    public static IReadOnlyList<string> ChampionUpgradeIds { get; } =
    [
        "weapon", "focus", "oathbond", "mastery", "ability_power", "battle_trance", "fleet_foot", "crit_oath",
        "light_training", "fort_bond", "geis_last_stand", "mercy_cut", "name_bound_weapon", "oath_echo",
        "twin_geasa", "ri_shield_throw", "ri_oath_taunt", "ri_stone_guard", "dorcha_shadow_mark",
        "dorcha_thorn_trap", "dorcha_raven_knives", "darach_frostroot", "darach_grove_bloom", "darach_thorn_ward",
        "farraige_harpoon_tide", "farraige_undertow_net", "farraige_frozen_volley", "luatha_dash_strike",
        "luatha_afterimage", "luatha_ember_feint", "solais_lantern_lance", "solais_truth_prism",
        "solais_oath_reveal", "ceardai_anvil_mine", "ceardai_spark_turret", "ceardai_rivet_storm",
        "siocain_mist_needle", "siocain_frost_mirror", "siocain_lake_shatter_word", "ri_technique_chain",
        "ri_technique_split", "dorcha_technique_chain", "dorcha_technique_split", "darach_technique_chain",
        "darach_technique_split", "farraige_technique_chain", "farraige_technique_split", "luatha_technique_chain",
        "luatha_technique_split", "solais_technique_chain", "solais_technique_split", "ceardai_technique_chain",
        "ceardai_technique_split", "siocain_technique_chain", "siocain_technique_split"
    ];

    /// <summary>
    /// Seventeen passive stat ids, including five ending in _potency: physical, fire, frost, spirit
    /// and bleed.
    /// </summary>
    public static IReadOnlyList<string> PassiveUpgradeIds { get; } =
    [
        "aoe_reach", "oath_damage", "oath_recovery", "champion_cadence", "projectile_force", "melee_pressure",
        "projectile_focus", "siege_focus", "spellcraft", "status_weaving", "physical_potency", "fire_potency",
        "frost_potency", "spirit_potency", "bleed_potency", "critical_chance", "critical_damage"
    ];

    /// <summary>
    /// Forty major fort ids. The eight conversion_ ids in the middle are the same strings, in the
    /// same order, as StatusConversionOathIds, so renaming one of them means changing both lists.
    /// </summary>
    public static IReadOnlyList<string> MajorFortUpgradeIds { get; } =
    [
        "great_palisade", "druid_grove", "tide_gate", "standing_stones", "archer_barrage", "wolf_totem",
        "wolf_bleed", "flaming_warriors", "fifth_peace", "wild_hunt_accord", "king_under_stone", "threefold_flame",
        "memory_fallen", "never_drink_alone", "white_breath", "mist_sidhe", "frozen_oath_rings",
        "ninth_wave_freezes", "white_road_geis", "mist_between_blows", "sovereign_stone", "abundance_cauldron",
        "brigid_flame", "silver_hand", "many_speared_oath", "legendary_echoes", "mustering_grounds",
        "living_bulwark", "living_ramparts", "conversion_cold_forge", "conversion_drowned_ember",
        "conversion_red_snow", "conversion_blood_to_stone", "conversion_brigid_thaw",
        "conversion_white_road_vanishes", "conversion_black_ice_covenant", "conversion_shattered_mercy",
        "hearthfire_engine", "blackthorn_maze", "renewed_oath"
    ];

    /// <summary>
    /// Fifty-eight mythic oath ids in three runs: twenty general oaths, twenty-four tech_ ids, then
    /// fourteen damage_conversion_ ids that match DamageConversionOathIds string for string and in
    /// order.
    /// </summary>
    public static IReadOnlyList<string> MythicOathIds { get; } =
    [
        "endless_muster", "walking_spear_hedge", "thousand_stones", "ninth_pack", "deep_grove", "fifth_peace_choir",
        "wall_remembers", "endless_ogham", "named_storm", "dead_hold_gate", "unbroken_forge", "king_every_stone",
        "many_teachers", "wall_has_names", "gate_refuses_death", "lake_remembers_winter", "hundred_blows_oath",
        "wound_keeps_count", "wall_answers_back", "fifth_breath_remembers", "tech_oath_returning_shield",
        "tech_unbroken_challenge", "tech_living_rampart", "tech_black_thorn_moon", "tech_final_thorn_maze",
        "tech_hidden_king_murder", "tech_first_winter_root", "tech_undying_grove", "tech_warding_thorns",
        "tech_ninth_wave_spear", "tech_world_net", "tech_drowned_stars_hail", "tech_between_heartbeats",
        "tech_thousandth_self", "tech_lying_ashes", "tech_unhidden_sun_lance", "tech_seven_judgments_prism",
        "tech_lie_cannot_stand", "tech_red_anvil_field", "tech_three_forges_watching", "tech_silver_handed_repair",
        "tech_white_world_needle", "tech_drowned_moon_mirror", "tech_lake_breaks_silence",
        "damage_conversion_cold_forge", "damage_conversion_drowned_ember", "damage_conversion_red_snow",
        "damage_conversion_blood_to_stone", "damage_conversion_brigid_thaw",
        "damage_conversion_white_road_vanishes", "damage_conversion_black_ice", "damage_conversion_shattered_mercy",
        "damage_conversion_rime_edge", "damage_conversion_remembered_hand", "damage_conversion_sidhe_arrow",
        "damage_conversion_stonefist_covenant", "damage_conversion_rimeglass_shot", "damage_conversion_ash_wound"
    ];

    /// <summary>
    /// Sixteen major champion ids, none of which appear in ChampionUpgradeIds.
    /// </summary>
    public static IReadOnlyList<string> MajorChampionUpgradeIds { get; } =
    [
        "chain_arrows", "split_arrows", "flail_aura", "red_branch_rite", "stonebreaker_geis", "spear_projectiles",
        "third_skill", "boss_slayer", "oath_overflow", "storm_volley", "fire_trails", "mist_trails", "sidhe_step",
        "critical_destiny", "blood_burst", "wildfire_oath"
    ];

    /// <summary>
    /// The eight conversion_ ids from MajorFortUpgradeIds, so a caller can enumerate them without
    /// filtering the major list by prefix. Putting damage_ in front of seven of them gives an id in
    /// DamageConversionOathIds. For conversion_black_ice_covenant it does not, since that list
    /// holds damage_conversion_black_ice.
    /// </summary>
    public static IReadOnlyList<string> StatusConversionOathIds { get; } =
    [
        "conversion_cold_forge", "conversion_drowned_ember", "conversion_red_snow", "conversion_blood_to_stone",
        "conversion_brigid_thaw", "conversion_white_road_vanishes", "conversion_black_ice_covenant",
        "conversion_shattered_mercy"
    ];

    /// <summary>
    /// The fourteen damage_conversion_ ids from MythicOathIds, in the same order. Dropping damage_
    /// from the first eight gives the status conversion ids, except that
    /// damage_conversion_black_ice matches conversion_black_ice_covenant. The last six, rime_edge
    /// through ash_wound, have no conversion_ id in StatusConversionOathIds.
    /// </summary>
    public static IReadOnlyList<string> DamageConversionOathIds { get; } =
    [
        "damage_conversion_cold_forge", "damage_conversion_drowned_ember", "damage_conversion_red_snow",
        "damage_conversion_blood_to_stone", "damage_conversion_brigid_thaw",
        "damage_conversion_white_road_vanishes", "damage_conversion_black_ice", "damage_conversion_shattered_mercy",
        "damage_conversion_rime_edge", "damage_conversion_remembered_hand", "damage_conversion_sidhe_arrow",
        "damage_conversion_stonefist_covenant", "damage_conversion_rimeglass_shot", "damage_conversion_ash_wound"
    ];
}
