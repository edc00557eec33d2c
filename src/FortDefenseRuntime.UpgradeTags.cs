/*
 * Maps an upgrade identifier to the list of tag strings that describe it. UpgradeTags is the entry
 * point. It first checks realm-shift reward definitions, then matches explicit ids, then sends the
 * remaining ids through predicate-guarded arms. Those arms lead to separate tables for mythic
 * oaths, director expansion upgrades and clan abilities, and the last fallback is a single General
 * tag. MythicOathTags can call back into UpgradeTags to borrow the tags of the ability that a
 * technique oath wraps. The methods are static and keep no shared state, and the switch and
 * if-chain tables build a new array on each call.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Resolves tags in three stages: realm-shift reward definition, then the literal id arms, then
    /// the guard arms. An id that fails every predicate, or a clan technique branch id ending in
    /// neither "_chain" nor "_split", gets the single tag General.
    /// </summary>
    private static IReadOnlyList<string> UpgradeTags(string id)
    {
        // Runs before the switch, so an id that is a realm-shift reward takes its definition's
        // tags even if the same id also appears in an arm below.
        if (FortDefenseRealmShiftRewards.IsReward(id)) return FortDefenseRealmShiftRewards.Definition(id).Tags;
        // Arms are tried top to bottom and the first match wins. For example, "many_teachers" is
        // answered by its literal arm and never reaches the IsMythicOath arm further down. The
        // status-conversion arm sits partway through the list, so every literal arm after it
        // (spear_blizzard onward) is reached only when IsStatusConversionOath returns false for
        // that id. Its result is always five entries: Major, Status, Conversion, then the source
        // and target names from the two helpers, in that order. The suffix checks in the technique
        // arms are ordinal, so case must match exactly.
        return id switch
        {
            "wolf_pack" or "wolf_alpha" or "wolf_totem" or "wolf_bleed" or "wolf_hunters" or "wolf_moon_howl" or "wolf_sidhe_bond" => new[]{"Melee","Wolf","Troop"},
            "warrior_patrol" or "warrior_company" or "warrior_veterans" or "flaming_warriors" or "warrior_roving_patrol" or "warrior_oath_banner" => new[]{"Melee","Warrior","Troop"},
            "druid_circle" or "druid_stormcall" or "druid_focus" or "druid_grove" or "druid_thicket" or "druid_menders" => new[]{"Spells","Spirit","Druid","Area"},
            "never_drink_alone" => new[]{"Drunken","Bard","Spirit"},
            "many_teachers" => new[] { "Mythic", "Drunken", "Champion", "Melee" },
            "drunken_warrior" or "drunken_whirl" => new[]{"Melee","Drunken","Area"},
            "bard_song" or "drunken_bard" or "bard_battle_hymn" or "bard_resonant_refrain" => new[]{"Bard","Spirit","Buff"},
            "flail_aura" => new[]{"Melee","Physical","Area","Major"},
            "red_branch_rite" => new[]{"Melee","Bleed","Major"}, "stonebreaker_geis" => new[]{"Melee","Fracture","Major"},
            "blood_axe" or "blood_burst" or "blackthorn_stakes" => new[]{"Melee","Bleed","Status"},
            "threefold_flame" or "flaming_axe" or "forge_brazier" or "wildfire_oath" => new[]{"Spells","Fire","Burn","Status"},
            "watchtower" or "chain_arrows" or "split_arrows" or "archer_barrage" or "projectile_force" or "archer_post" or "spear_projectiles" => new[]{"Projectiles","Ranged"},
            "storm_volley" => new[]{"Projectiles","Ranged","Spirit"},
            "fire_trails" => new[]{"Projectiles","Fire","Burn","Major"},
            "mist_trails" => new[]{"Projectiles","Spirit","Mist","Major"},
            "ward" => new[]{"Fort","Defense","Ogham","Spirit"},
            "great_palisade" or "standing_stones" or "name_ribbon" or "palisade" or "hearth" or "stone_circle_bastion" => new[]{"Fort","Defense"},
            "mercy_gate" or "repair_crews" or "stone_outworks" or "fallback_rings" or "living_ramparts" or "outer_palisade_ring" or "emergency_wall_patch" => new[]{"Fort","Walls","Defense","Siege"},
            "spike_ditch" or "thorn_woven_walls" => new[]{"Fort","Walls","Bleed"}, "frost_gate" or "black_ice_barricades" => new[]{"Fort","Walls","Frost"},
            "kill_gate" or "murder_holes" or "sally_gates" => new[]{"Fort","Walls","Damage","Siege"}, "oath_gate" or "ogham_sealed_outworks" => new[]{"Fort","Walls","Ogham","Spirit"},
            "sidhe_gatehouse" => new[] { "Control", "Knockback", "Spirit" },
            "ogham_kill_zone" => new[]{"Fort","Damage","Ogham","Spirit"}, "cattle_raid_lures" => new[]{"Control","Positioning"}, "boar_tusks" or "boar_hunt_trophy" => new[]{"Fort","Large"},
            "redcap_spoils" or "oathbreaker_chain" => new[]{"Risk","Damage"}, "scout_watch" => new[]{"Fort","Scouting","Intel"}, "tide_moat" or "tide_gate" => new[]{"Spells","Control","Slow"},
            "white_breath" or "black_ice_moat" or "cold_iron_forge" or "white_road_geis" or "ogham_hoarfrost" or "black_ice_kill_zone" or "ninth_wave_undertow" or "winter_tide" or "frozen_oath_rings" or "rime_spear_shafts" or "frostroot_thicket" or "ninth_wave_freezes" or "frost_bitten_fangs" or "white_breath_watchtower" => new[]{"Spells","Frost","Control"},
            "sidhe_mist" or "mist_sidhe" or "sidhe_fog_bell" or "mist_slung_stones" or "marsh_fog_trenches" or "mist_between_blows" => new[]{"Spells","Spirit","Mist","Control"},
            var unknown when IsStatusConversionOath(unknown) => new[] { "Major", "Status", "Conversion", StatusConversionSource(unknown), StatusConversionTarget(unknown) },
            "spear_blizzard" => new[]{"Capstone","Spearman","Frost"}, 
            "stonefall_chorus" => new[]{"Capstone","Slinger","Spirit","Mist"},
            "wolf_winter_hunt" => new[]{"Capstone","Wolf","Frost"}, "banner_red_snow" => new[]{"Capstone","Warrior","Bleed"},
            "black_ice_engine" => new[]{"Capstone","Trap","Frost"}, "frostroot_grove" => new[]{"Spells","Frost","Druid"},
            "raven_white_fog" or "raven_fog" => new[]{"Spirit","Mist","Luck"}, "raven_omen_crown" or "raven_omen" or "raven_watch" => new[]{"Projectiles","Luck","Reroll"},
            "wisp_lantern_web" or "wisp_lantern" => new[]{"Spirit","Luck","Reroll"}, "aoe_reach" => new[]{"Area","Passive"}, "oath_damage" => new[]{"Damage","Passive"},
            "oath_recovery" => new[]{"Repair","Passive"}, "champion_cadence" => new[]{"Speed","Passive"}, "melee_pressure" => new[]{"Melee","Category","Passive"},
            "projectile_focus" => new[]{"Projectiles","Category","Passive"}, "siege_focus" => new[]{"Siege","Category","Passive"}, "spellcraft" => new[]{"Spells","Category","Passive"},
            "status_weaving" => new[]{"Status","Category","Passive"}, "physical_potency" => new[]{"Physical","Damage Type","Passive"}, "fire_potency" => new[]{"Fire","Damage Type","Passive"},
            "frost_potency" => new[]{"Frost","Damage Type","Passive"}, "spirit_potency" => new[]{"Spirit","Damage Type","Passive"}, "bleed_potency" => new[]{"Bleed","Damage Type","Passive"},
            "critical_chance" or "critical_damage" => new[]{"Critical","Passive"}, "light_training" or "crit_oath" or "fort_bond" or "fleet_foot" or "ability_power" or "battle_trance" or "weapon" or "focus" or "oathbond" or "mastery" => new[]{"Champion"},
            "geis_last_stand" or "mercy_cut" or "oath_echo" or "twin_geasa" or "name_bound_weapon" => new[]{"Champion","Oath"},
            _ when IsMythicOath(id) => MythicOathTags(id),
            _ when IsDirectorExpansionUpgrade(id) => DirectorExpansionTags(id),
            _ when IsClanAbilityUpgrade(id) => ClanAbilityTags(id),
            _ when IsClanTechniqueBranchUpgrade(id) && id.EndsWith("_chain", StringComparison.Ordinal) => new[]{"Clan","Technique","Chain"},
            _ when IsClanTechniqueBranchUpgrade(id) && id.EndsWith("_split", StringComparison.Ordinal) => new[]{"Clan","Technique","Split"},
            _ => new[]{"General"}
        };
    }

    /// <summary>
    /// Reached from UpgradeTags once IsClanAbilityUpgrade accepts the id. Every result begins with
    /// Clan, including the fallback of Clan, Spells, Spirit for clan ability ids not listed here.
    /// MythicOathTags relies on that leading Clan, because it filters that tag out when it borrows
    /// these tags.
    /// </summary>
    private static IReadOnlyList<string> ClanAbilityTags(string id) => id switch
    {
        "ri_shield_throw" => new[] { "Clan", "Projectiles", "Control" },
        "ri_oath_taunt" => new[] { "Clan", "Melee", "Spirit", "Control" },
        "ri_stone_guard" => new[] { "Clan", "Melee", "Defense", "Siege" },
        "dorcha_shadow_mark" => new[] { "Clan", "Spells", "Expose", "Spirit" },
        "dorcha_thorn_trap" => new[] { "Clan", "Spells", "Bleed", "Control" },
        "dorcha_raven_knives" => new[] { "Clan", "Projectiles", "Bleed" },
        "darach_frostroot" => new[] { "Clan", "Spells", "Frost", "Control" },
        "darach_grove_bloom" => new[] { "Clan", "Spells", "Spirit", "Repair" },
        "darach_thorn_ward" => new[] { "Clan", "Spells", "Bleed", "Defense" },
        "farraige_harpoon_tide" or "farraige_frozen_volley" => new[] { "Clan", "Projectiles", "Frost", "Chill" },
        "farraige_undertow_net" => new[] { "Clan", "Spells", "Spirit", "Mist", "Control" },
        "luatha_dash_strike" or "luatha_ember_feint" or "luatha_afterimage" => new[] { "Clan", "Melee", "Critical" },
        "solais_lantern_lance" => new[] { "Clan", "Projectiles", "Spirit", "Expose" },
        "solais_truth_prism" or "solais_oath_reveal" => new[] { "Clan", "Spells", "Spirit", "Expose" },
        "ceardai_anvil_mine" => new[] { "Clan", "Spells", "Area", "Fire", "Burn" },
        "ceardai_rivet_storm" or "ceardai_spark_turret" => new[] { "Clan", "Projectiles", "Forge" },
        "siocain_mist_needle" => new[] { "Clan", "Projectiles", "Spirit", "Mist", "Chill" },
        "siocain_frost_mirror" => new[] { "Clan", "Spells", "Frost", "Chill", "Freeze" },
        "siocain_lake_shatter_word" => new[] { "Clan", "Spells", "Area", "Frost", "Freeze" },
        _ => new[] { "Clan", "Spells", "Spirit" }
    };
    /// <summary>
    /// Reached from UpgradeTags after IsDirectorExpansionUpgrade accepts the id, unless an earlier
    /// arm there matched first. The id is tested against themed groups in order, and the first
    /// group that contains it decides the result. The `is ... or ...` constant patterns compare
    /// strings by exact, case-sensitive equality.
    /// </summary>
    private static IReadOnlyList<string> DirectorExpansionTags(string id)
    {
        // Slinger line upgrades share the ranged troop tags, while the spear line below is tagged
        // Melee, Troop without a Spearman tag.
        if (id is "slinger_camp" or "smooth_stones" or "lead_bullets" or "hill_slingers" or "storm_stones" or "master_slingers")
            return new[] { "Projectiles", "Troop" };
        if (id is "spear_company" or "long_spears" or "braced_spears" or "ashwood_shafts" or "hedge_spears" or "veteran_phalanx")
            return new[] { "Melee", "Troop" };
        if (id is "shield_banner" or "interlocking_shields" or "shield_push" or "kings_guard" or "unbreakable_line")
            return new[] { "Fort", "Warrior" };
        // Economy ids carry Reroll, the same tag used by the raven and wisp luck upgrades in
        // UpgradeTags, so filters on Reroll collect both families.
        if (id is "clan_storehouses" or "granaries" or "sacred_well" or "cattle_wealth" or "trade_caravan" or "royal_treasury")
            return new[] { "Economy", "Reroll" };
        if (id is "weather_rites" or "driving_rain" or "heavy_fog" or "thunderstorm" or "strong_winds" or "winter_frost")
            return new[] { "Weather", "Control", "Spirit" };
        if (id is "ritual_circle" or "moon_ritual" or "sun_ritual" or "blood_sacrifice" or "ancestor_rite" or "great_ceremony")
            return new[] { "Ritual", "Spells", "Spirit" };
        if (id is "raven_flock" or "raven_eyes" or "carrion_feast" or "messenger_ravens" or "battle_crows" or "murder_ravens")
            return new[] { "Raven", "Projectiles", "Luck" };
        // Trap and terrain groups share Control and Siege and differ only in their first tag.
        if (id is "trapworks" or "pit_trap" or "fire_pit" or "net_trap" or "hidden_spears" or "rolling_logs" or "camouflaged_pit")
            return new[] { "Trap", "Control", "Siege" };
        if (id is "terrain_works" or "stone_walls" or "sacred_grove" or "marshland" or "rocky_outcrop" or "hill_fort")
            return new[] { "Terrain", "Control", "Siege" };
        if (id is "ancestor_shrine" or "hero_spirits" or "champion_spirits" or "spirit_army" or "honored_dead" or "eternal_watch")
            return new[] { "Spirit", "Troop" };
        if (id is "bard_hall" or "heroic_ballad" or "war_drums" or "lament" or "epic_ballad")
            return new[] { "Bard", "Spirit", "Buff" };
        // The forge group includes gear such as arrowheads and gates, yet all of them receive the
        // same four tags, Fire among them.
        if (id is "great_forge" or "steel_arrowheads" or "tempered_spears" or "chainmail" or "reinforced_gates" or "master_smith")
            return new[] { "Forge", "Fire", "Siege", "Damage" };
        if (id is "sacred_ogham" or "binding_ogham" or "fire_ogham" or "truth_ogham" or "death_ogham" or "living_ogham")
            return new[] { "Ogham", "Spirit", "Spells" };
        if (id is "clan_hall" or "young_warriors" or "champion_guard" or "elite_retinue" or "clan_muster")
            return new[] { "Clan", "Troop" };
        if (id is "morale_feast" or "high_morale" or "victory_feast" or "heroic_charge" or "inspiring_leader" or "last_stand_morale")
            return new[] { "Morale", "Spirit", "Buff" };
        // Only these two ids get Troop with Major. Ordinary troop groups above omit Major.
        if (id is "mustering_grounds" or "living_bulwark") return new[] { "Troop", "Major" };
        // Tested after every grouped check, so the id receives Fort, Walls, Major only if it
        // matched no group above.
        if (id == "living_ramparts") return new[] { "Fort", "Walls", "Major" };
        // Any director expansion id not named in a group lands here and is tagged Relic, Major.
        return new[] { "Relic", "Major" };
    }

    /// <summary>
    /// Named mythic oaths are matched first, and each result starts with Mythic. Damage conversion
    /// oaths add Damage and Conversion, then the source and target names. Technique oaths prepend
    /// Mythic, Technique to whatever UpgradeTags returns for the wrapped ability id, with every
    /// Clan entry removed. For instance, if that ability resolves through ClanAbilityTags to Clan,
    /// Projectiles, Bleed, the oath gets Mythic, Technique, Projectiles, Bleed. Because the call
    /// goes back through UpgradeTags, a realm-shift reward or literal arm for that ability id takes
    /// precedence over the clan tables. Unmatched mythic ids get just Mythic.
    /// </summary>
    private static IReadOnlyList<string> MythicOathTags(string id) => id switch
    {
        "endless_muster" => new[] { "Mythic", "Warrior", "Troop" },
        "walking_spear_hedge" => new[] { "Mythic", "Spearman", "Control" },
        "thousand_stones" => new[] { "Mythic", "Projectiles", "Slinger" },
        "ninth_pack" => new[] { "Mythic", "Wolf", "Troop" },
        "deep_grove" => new[] { "Mythic", "Druid", "Spells" },
        "fifth_peace_choir" => new[] { "Mythic", "Bard", "Buff" },
        "wall_remembers" => new[] { "Mythic", "Fort", "Defense" },
        "wall_has_names" => new[] { "Mythic", "Fort", "Walls" },
        "gate_refuses_death" => new[] { "Mythic", "Fort", "Walls" },
        "endless_ogham" => new[] { "Mythic", "Ogham", "Spells" },
        "named_storm" => new[] { "Mythic", "Weather", "Control" },
        "dead_hold_gate" => new[] { "Mythic", "Spirit", "Troop" },
        "unbroken_forge" => new[] { "Mythic", "Forge", "Troop" },
        "king_every_stone" => new[] { "Mythic", "Survival", "Fort" },
        "many_teachers" => new[] { "Mythic", "Drunken", "Champion", "Melee" },
        "lake_remembers_winter" => new[] { "Mythic", "Frost", "Mist" },
        "hundred_blows_oath" => new[] { "Mythic", "Melee", "Troop" },
        "wound_keeps_count" => new[] { "Mythic", "Bleed", "Status" },
        "wall_answers_back" => new[] { "Mythic", "Siege", "Fort" },
        "fifth_breath_remembers" => new[] { "Mythic", "Spirit", "Ogham" },
        _ when IsDamageConversionOath(id) => new[] { "Mythic", "Damage", "Conversion", DamageConversionSourceName(id), DamageConversionTargetName(id) },
        _ when IsMythicTechniqueOath(id) => new[] { "Mythic", "Technique" }.Concat(UpgradeTags(MythicTechniqueAbilityId(id)).Where(tag => tag != "Clan")).ToArray(),
        _ => new[] { "Mythic" }
    };
}
