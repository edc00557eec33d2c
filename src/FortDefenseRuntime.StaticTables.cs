/*
 * Holds the fixed data of FortDefenseRuntime as static readonly fields. This covers screen and
 * arena geometry, game-speed steps, colour tables, the eight-clan roster and input bindings. It
 * also covers the unlock, deed, vow and talent definitions, and named build scripts for simulated
 * runs. No logic runs here beyond object construction when the type's static fields initialize.
 * The tables are tied together only by matching strings. Clan ids link Clans, StarterClanIds,
 * ClanUnlockDefinitions, ClanDeedDefinitions and TalentDefinitions, deed ids link deeds to talent
 * capstones, and plan names key the three simulation script dictionaries. Renaming an id in one
 * table without the others breaks a link with no compile error.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Four lowercase terrain kind strings in a fixed order. Like every array in this file, the
    /// field is readonly only as a reference, so its elements are still writable to code in this
    /// class; only the field itself can't be reassigned.
    /// </summary>
    private static readonly string[] ClanTerrainAccentKinds = ["cover", "difficult", "ogham", "sidhe"];
    /// <summary>
    /// Twelve button names held as plain strings, so the compiler can't catch a name that drifts
    /// from the node it refers to. The list mixes return, close, back and keep buttons from several
    /// menus with one main-menu play-mode button. Its order is kept exactly as written.
    /// </summary>
    private static readonly string[] ControllerBackButtonNames = ["OghamInscriptionReturnButton", "CloseRunMenuButton", "OnlineUpdateBackButton", "OnlinePlayBackButton", "OptionsBackButton", "TalentTreeBackButton", "CodexBackButton", "ClanSelectBackButton", "CommunityRecordsBackButton", "ClanSelectReturnButton", "CheckpointKeepButton", "MainMenuPlayModeButton"];
    /// <summary>
    /// Reference size for the upgrade frame layout. It is 40 px narrower and 60 px shorter than
    /// ViewportSize (1280 − 1240 and 720 − 660), so a frame at this size fits inside the viewport
    /// with room to spare on both axes.
    /// </summary>
    private static readonly Godot.Vector2 UpgradeFrameDesignSize = new(1240f, 660f);
    /// <summary>
    /// Fixed 1280×720 viewport, a 16:9 ratio. The arena below is 1.875 viewports wide (2400 / 1280)
    /// and about 2.08 viewports tall (1500 / 720), so the whole arena never fits in one view at
    /// this size.
    /// </summary>
    private static readonly Godot.Vector2 ViewportSize = new(1280f, 720f);
    /// <summary>
    /// Arena extent in world units. FortPosition is derived from it, so changing this value also
    /// moves the fort.
    /// </summary>
    private static readonly Godot.Vector2 ArenaSize = new(2400f, 1500f);
    /// <summary>
    /// Half the arena, (2400 / 2, 1500 / 2) = (1200, 750), which puts the fort at the arena centre.
    /// Static initializers within one file run in textual order, so this line must stay below
    /// ArenaSize. Moved above it, the division would read the default zero vector and place the
    /// fort at (0, 0).
    /// </summary>
    private static readonly Godot.Vector2 FortPosition = ArenaSize / 2f;
    /// <summary>
    /// Five speed steps in ascending order. The first is 1, normal speed, and the largest is 8, so
    /// 8x is the fastest step this table offers. The gaps are uneven: doubling up to 4, then adding
    /// 2 at a time.
    /// </summary>
    private static readonly int[] GameSpeedOptions = [1, 2, 4, 6, 8];
    /// <summary>
    /// This and the audio map are aliases of the key-to-path maps owned by the rendering and audio
    /// classes. This class declares no paths of its own.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SpritePaths = FortDefenseRendering.SpritePaths;
    /// <summary>
    /// Assigned once during static initialization, so this field keeps whatever dictionary object
    /// FortDefenseAudio.Paths referred to at that moment.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AudioPaths = FortDefenseAudio.Paths;
    /// <summary>
    /// One colour per PassiveRarity, five entries. Default is a muted gold at alpha 0.72, while
    /// Green, Blue, Purple and Red run from 0.96 up to full opacity, so the default tier is drawn
    /// noticeably more transparent. The indexer throws KeyNotFoundException for any enum value not
    /// listed here; TryGetValue returns false instead.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<PassiveRarity, Godot.Color> PassiveRarityColors = new()
    {
        [PassiveRarity.Default] = new Godot.Color(0.82f, 0.66f, 0.35f, 0.72f),
        [PassiveRarity.Green] = new Godot.Color(0.32f, 0.95f, 0.46f, 0.96f),
        [PassiveRarity.Blue] = new Godot.Color(0.32f, 0.68f, 1f, 0.98f),
        [PassiveRarity.Purple] = new Godot.Color(0.72f, 0.42f, 1f, 1f),
        [PassiveRarity.Red] = new Godot.Color(1f, 0.22f, 0.18f, 1f)
    };
    /// <summary>
    /// The eight playable clans, in the order ri, dorcha, darach, farraige, luatha, solais,
    /// ceardai, siocain; the two clan upgrade id arrays follow this same order. Each entry passes
    /// id, name, hold name, description, three floats and an int by position, then a nested
    /// ChampionDefinition. Swapping two arguments of the same type therefore compiles but silently
    /// changes values. In each ChampionDefinition, the first float is under 120 for the three
    /// MeleeCleave champions (82, 110, 96) and 410 or more for the Ranged and Beam ones. Two
    /// champions take an ability name from FortDefenseDamageSources constants rather than a
    /// literal.
    /// </summary>
    private static readonly ClanDefinition[] Clans =
    [
        new ("clan.ri", "Clann an Rí", "Stone Oath Hold", "The king-clan reinforces old walls: +30% fort health, stronger Hearth repairs, and better Melee/Siege pressure.", 1.3f, 1f, 1.35f, 0, new ChampionDefinition("Cormac Rua", "Melee Shield", "champion.ri", AttackStyle.MeleeCleave, 82f, 1.2f, 0.52, FortDefenseDamageSources.ShieldWall, "Rallying Oath")),
        new ("clan.dorcha", "Clann Dorcha", "Blackthorn Watchtower", "The border clan sees through scapegoat lies: +20% arrow damage, sharper projectile pressure, and stronger Bleed against Exposed enemies.", 1f, 1.2f, 1f, 0, new ChampionDefinition("Ciarán Dubh", "Rogue Trapper", "champion.dorcha", AttackStyle.Ranged, 420.0f, 1f, 0.34, "Blackthorn Snare", "Expose False Blame")),
        new ("clan.darach", "Clann Darach", "Oak-Ward Ringfort", "Oak wards knit wounded palisades: +20% repairs, steadier fort health, and Spirit control that feeds repairs.", 1.16f, 1.06f, 1.24f, 0, new ChampionDefinition("Eithne Darach", "Druid Support", "champion.darach", AttackStyle.Ranged, 410f, 0.95f, 0.46, "Oak Ward", "Rootbind")),
        new ("clan.farraige", "Clann na Farraige", "Tide-Channel Hold", "Tide-channel engineers reinforce the wall: tougher fort, an extra opening ember, and stronger projectiles into Mist or Chill.", 1.16f, 0.96f, 1.05f, 1, new ChampionDefinition("Nessa Fiodh", "Tide Archer", "champion.farraige", AttackStyle.Ranged, 520f, 1.05f, 0.4, FortDefenseDamageSources.TideChannel, "Sea Volley")),
        new ("clan.luatha", "Clann na Luatha", "Swift-Hand Bailey", "Fast builders waste no dawn: start with two embers, quick melee crits, and faster technique tempo.", 0.96f, 1.06f, 1f, 2, new ChampionDefinition("Muirenn Glór", "Swift Skirmisher", "champion.luatha", AttackStyle.MeleeCleave, 110f, 0.92f, 0.3, "Swift Rush", "Name-Thread Execute")),
        new ("clan.solais", "Clann an tSolais", "Lantern-Truth Beacon", "Beacon-keepers reveal glamour early: +15% Ogham arrow damage, longer Expose, and stronger Spirit truth pressure.", 1f, 1.15f, 1.05f, 0, new ChampionDefinition("Ailbhe Solais", "Light/Truth Seer", "champion.solais", AttackStyle.Beam, 560f, 1.1f, 0.62, "Truth Beacon", "Piercing Revelation")),
        new ("clan.ceardai", "Clann Ceardaí", "Red-Anvil Hold", "Smiths set Ogham braces before dawn: sturdier forge walls, stronger Fire/Siege, and better Burn/Bleed damage.", 1.08f, 1.05f, 1.1f, 1, new ChampionDefinition("Bradán Ceardaí", "Forge Engineer", "champion.ceardai", AttackStyle.MeleeCleave, 96f, 1.15f, 0.58, "Forge Overdrive", "Emergency Rivets")),
        new ("clan.siocain", "Clann Siocáin", "White-Mist Ringfort", "Winter-breath oathkeepers deepen Mist and Chill, strengthen Frost, and make Frozen shatters hit harder.", 1.14f, 1.16f, 1.14f, 1, new ChampionDefinition("Fíona Siocáin", "Mistbinder", "champion.siocain", AttackStyle.Ranged, 500f, 1.02f, 0.44, "White Fog Veil", "Black Ice Seal"))
    ];
    /// <summary>
    /// Seven ring tints, all fully opaque, kept in a fixed order so a given index always yields the
    /// same tint.
    /// </summary>
    private static readonly Godot.Color[] AllyRingColors =
    [
        new Godot.Color(0.78f, 0.92f, 1f, 1f),
        new Godot.Color(0.74f, 1f, 0.68f, 1f),
        new Godot.Color(1f, 0.78f, 0.42f, 1f),
        new Godot.Color(0.9f, 0.72f, 1f, 1f),
        new Godot.Color(0.62f, 0.92f, 0.94f, 1f),
        new Godot.Color(1f, 0.62f, 0.5f, 1f),
        new Godot.Color(0.7f, 0.92f, 1f, 1f)
    ];
    /// <summary>
    /// Eleven input bindings. Each pairs a ControlAction with a snake_case action name, a display
    /// label, a tooltip and a default key. The defaults are W/A/S/D for movement, Space for attack,
    /// Q/E/R for the three abilities and 1/2/3 for the techniques, and no key is used twice. The
    /// third ability and all three techniques are described as unlocked later, but their bindings
    /// exist from the start.
    /// </summary>
    private static readonly ControlDefinition[] ControlDefinitions =
    [
        new (ControlAction.MoveUp, "move_up", "Move Up", "Move the champion toward the northern lane.", Key.W),
        new (ControlAction.MoveDown, "move_down", "Move Down", "Move the champion toward the southern lane.", Key.S),
        new (ControlAction.MoveLeft, "move_left", "Move Left", "Move the champion toward the western lane.", Key.A),
        new (ControlAction.MoveRight, "move_right", "Move Right", "Move the champion toward the eastern lane.", Key.D),
        new (ControlAction.Attack, "attack", "Attack", "Manual champion attack aimed in the current aim direction.", Key.Space),
        new (ControlAction.AbilityOne, "ability_one", "Ability 1", "First champion active skill.", Key.Q),
        new (ControlAction.AbilityTwo, "ability_two", "Ability 2", "Second champion active skill.", Key.E),
        new (ControlAction.AbilityThree, "ability_three", "Ability 3", "Major-upgrade champion skill unlocked after a boss.", Key.R),
        new (ControlAction.TechniqueOne, "technique_one", "Technique 1", "First unlocked clan technique.", Key.Key1),
        new (ControlAction.TechniqueTwo, "technique_two", "Technique 2", "Second unlocked clan technique.", Key.Key2),
        new (ControlAction.TechniqueThree, "technique_three", "Technique 3", "Third unlocked clan technique.", Key.Key3)
    ];
    /// <summary>
    /// The three clans that are open without an unlock. Together with the five clan ids in
    /// ClanUnlockDefinitions, they cover all eight Clans entries exactly once. No clan is both a
    /// starter and unlockable.
    /// </summary>
    private static readonly string[] StarterClanIds = ["clan.ri", "clan.darach", "clan.farraige"];
    /// <summary>
    /// Unlock conditions for the five non-starter clans. Each entry gives the clan id, a title,
    /// main and alternate condition texts, a target integer, a progress label and a talent icon key
    /// of the form talent.&lt;clan&gt;. That icon key matches the one used by the clan's root and
    /// first talents in TalentDefinitions. Luatha's target is 8, paired with the label "swift
    /// waves"; the other four use 1000 or 1500.
    /// </summary>
    private static readonly ClanUnlockDefinition[] ClanUnlockDefinitions =
    [
        new ("clan.dorcha", "Break the False Blame", "Reach wave 10+ and resolve truth, Raven, Wisp, Expose, or named-enemy pressure across runs.", "Alternate: reach wave 14 with Ri or Darach and complete a truth-themed event without a cruel shortcut.", 1000, "truth progress", "talent.dorcha"),
        new ("clan.luatha", "Swift Hands Called Home", "Reach wave 12 and clear post-wave-6 waves with restrained reroll or ember use.", "Alternate: defeat a boss with no more than one reroll used.", 8, "swift waves", "talent.luatha"),
        new ("clan.solais", "The Lantern Is Lit", "Reveal truth through Wisp, Realm, named-enemy, or Expose outcomes after wave 8.", "Alternate: defeat a glamour or hidden chapter after wave 14.", 1000, "lantern progress", "talent.solais"),
        new ("clan.ceardai", "The Red Anvil Opens", "Own forge, watchpost, turret, wall, or Siege tools and survive boss pressure with the fort standing.", "Alternate: reach wave 14 with watchtower or outer-wall upgrades, then survive the next boss or siege event.", 1000, "forge progress", "talent.ceardai"),
        new ("clan.siocain", "The White Mist Pact", "Close a Realm Shift, or prove Mist, Chill, Freeze, and shatter control across later waves.", "Alternate: complete a frost dilemma or defeat a winter-themed boss with mercy.", 1500, "winter progress", "talent.siocain")
    ];
    /// <summary>
    /// One deed per clan, eight in all, each id shaped deed.&lt;clan&gt;.&lt;theme&gt; with the
    /// clan id as the second argument. Every clan capstone in TalentDefinitions names one of these
    /// ids, so renaming a deed id here detaches it from its capstone. Targets are 3000 or 4000
    /// except Luatha's 16. Every entry passes 1 as the next integer, and all share the same icon
    /// key.
    /// </summary>
    private static readonly ClanDeedDefinition[] ClanDeedDefinitions =
    [
        new ("deed.ri.structure_guard", "clan.ri", "Structure-Defense Deed", "Complete post-wave-8 defensive waves with walls, shields, gates, or fort-protection upgrades active.", 3000, 1, "ui.progression.deed_gate"),
        new ("deed.dorcha.truth_marks", "clan.dorcha", "Blackthorn Truth Deed", "Expose, truth-mark, or cleanly resolve named, Raven, Wisp, and scapegoat pressure after wave 8.", 3000, 1, "ui.progression.deed_gate"),
        new ("deed.darach.green_ward", "clan.darach", "Oak-Ward Deed", "Root, slow, repair, prevent damage, or choose mercy outcomes after wave 8.", 3000, 1, "ui.progression.deed_gate"),
        new ("deed.farraige.tide_channel", "clan.farraige", "Tide-Channel Deed", "Push, slow, tide-mark, or defeat enemies before they reach the inner fort radius after wave 8.", 4000, 1, "ui.progression.deed_gate"),
        new ("deed.luatha.swift_dawn", "clan.luatha", "Swift-Dawn Deed", "Clear post-wave-6 waves quickly, preserve embers, and avoid wasteful rerolls.", 16, 1, "ui.progression.deed_gate"),
        new ("deed.solais.lantern_truth", "clan.solais", "Lantern Truth Deed", "Reveal, Expose, or truth-mark enemies after wave 8 and avoid cruel reveal outcomes.", 3000, 1, "ui.progression.deed_gate"),
        new ("deed.ceardai.red_anvil", "clan.ceardai", "Red-Anvil Deed", "Mark enemies with Fire, Siege, forge, turret, or watchpost pressure after wave 8.", 4000, 1, "ui.progression.deed_gate"),
        new ("deed.siocain.white_mist", "clan.siocain", "White-Mist Deed", "Chill, Mist, Freeze, or shatter enemies after wave 8 while respecting capped echoes.", 3000, 1, "ui.progression.deed_gate")
    ];
    /// <summary>
    /// Four starting vows, with "none" first. The neutral entry leaves all three floats at 1 and
    /// both integers at 0, so it acts as the identity choice. Scarcity's description names −2
    /// rerolls and +4 Luck, and its integers are 4 and −2; it is the only vow with a negative
    /// value. Trial is the only vow whose third float differs from 1 (1.12), and its description
    /// names +12% enemy speed.
    /// </summary>
    private static readonly StartingVowDefinition[] StartingVows =
    [
        new ("none", "No Starting Vow", "Balanced run. Standard rewards, enemies, and rerolls.", "talent.core", 1f, 1f, 1f, 0, 0),
        new ("swarm", "Vow of the Many", "+25% enemies and +20% run XP. Best for aggressive area-damage builds.", "talent.tree", 1.2f, 1.25f, 1f, 0, 0),
        new ("scarcity", "Vow of Scarcity", "-2 starting rerolls, +4 Luck, and +15% run XP. Fewer choices, better offers.", "talent.point", 1.15f, 1f, 1f, 4, -2),
        new ("trial", "Vow of Trial", "+12% enemy speed and +25% run XP. Risky late-wave challenge.", "talent.cross_clan", 1.25f, 1f, 1.12f, 1, 1)
    ];
    /// <summary>
    /// Three champion ability upgrade ids per clan, 24 in all. They are grouped in the same clan
    /// order as Clans and prefixed with the clan id minus its "clan." part. Group position
    /// therefore follows clan position: ids 0–2 belong to ri, 3–5 to dorcha, and 21–23 to siocain.
    /// </summary>
    private static readonly string[] ClanAbilityUpgradeIds =
    [
        "ri_shield_throw", "ri_oath_taunt", "ri_stone_guard",
        "dorcha_shadow_mark", "dorcha_thorn_trap", "dorcha_raven_knives",
        "darach_frostroot", "darach_grove_bloom", "darach_thorn_ward",
        "farraige_harpoon_tide", "farraige_undertow_net", "farraige_frozen_volley",
        "luatha_dash_strike", "luatha_afterimage", "luatha_ember_feint",
        "solais_lantern_lance", "solais_truth_prism", "solais_oath_reveal",
        "ceardai_anvil_mine", "ceardai_spark_turret", "ceardai_rivet_storm",
        "siocain_mist_needle", "siocain_frost_mirror", "siocain_lake_shatter_word"
    ];
    /// <summary>
    /// A chain and a split technique branch per clan, 16 ids, in the same clan order and naming
    /// pattern as ClanAbilityUpgradeIds. Entry 2k is the chain and 2k+1 the split for the clan at
    /// index k in Clans. For example, farraige at clan index 3 owns entries 6 and 7.
    /// </summary>
    private static readonly string[] ClanTechniqueBranchUpgradeIds =
    [
        "ri_technique_chain", "ri_technique_split",
        "dorcha_technique_chain", "dorcha_technique_split",
        "darach_technique_chain", "darach_technique_split",
        "farraige_technique_chain", "farraige_technique_split",
        "luatha_technique_chain", "luatha_technique_split",
        "solais_technique_chain", "solais_technique_split",
        "ceardai_technique_chain", "ceardai_technique_split",
        "siocain_technique_chain", "siocain_technique_split"
    ];
    /// <summary>
    /// Thirty build plan names for simulated runs. The first four, Balanced, Fortification, Damage
    /// and Status, have no entry in SimulationNormalScripts or SimulationMajorScripts. They are
    /// exactly the keys of SimulationOpeningFallbackScripts. Each of the other 26 keys a list in
    /// both script dictionaries.
    /// </summary>
    private static readonly string[] SimulationPlans =
    [
        "Balanced", "Fortification", "Damage", "Status", "Druid Grove", "Spear Wall", "Slinger Line",
        "Wolf Pack", "Weather Control", "Trapworks", "Ogham Engine", "Outer Walls", "Champion Carry",
        "Clan Techniques", "Hybrid Fort Troops", "Hybrid Walls Projectiles", "Hybrid Weather Traps", "Hybrid Ogham Troops", "Hybrid Champion Walls",
        "Burn Spread", "Bleed Burst", "Frost Mist Engine", "Chill Freeze Shatter", "Fire Trail Projectiles", "Mist Trail Projectiles", "Wall Thorn Bleed", "Black Ice Walls", "Raven Luck Projectiles", "Bard Morale Troops", "Forge Troops"
    ];
    /// <summary>
    /// Ten single-damage-path plans, all prefixed "Pure ". None appears in SimulationPlans or in
    /// SimulationOpeningFallbackScripts, yet each keys a list in both SimulationNormalScripts and
    /// SimulationMajorScripts.
    /// </summary>
    private static readonly string[] PureDamagePathPlans =
    [
        "Pure Melee", "Pure Projectile", "Pure Siege", "Pure Spell", "Pure Status", "Pure Physical",
        "Pure Fire", "Pure Frost", "Pure Spirit", "Pure Bleed"
    ];
    /// <summary>
    /// Ordered upgrade id lists per plan, 36 keys: the 26 scripted SimulationPlans plus the ten
    /// PureDamagePathPlans. Keys compare ordinally, so case and spacing must match the plan strings
    /// exactly. The indexer throws KeyNotFoundException for Balanced, Fortification, Damage or
    /// Status, which have no list here. Because the initializer uses indexer assignment, a repeated
    /// key would replace the earlier list rather than throw. Upgrade ids are free strings shared
    /// across plans, such as spellcraft or aoe_reach, and nothing here checks them against any
    /// catalogue.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> SimulationNormalScripts = new System.Collections.Generic.Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["Druid Grove"] = ["druid_circle", "druid_thicket", "druid_menders", "druid_stormcall", "frostroot_grove", "frostroot_thicket", "spellcraft", "aoe_reach"],
        ["Spear Wall"] = ["spear_company", "long_spears", "braced_spears", "ashwood_shafts", "hedge_spears", "veteran_phalanx", "rime_spear_shafts", "spear_blizzard", "melee_pressure"],
        ["Slinger Line"] = ["slinger_camp", "smooth_stones", "hill_slingers", "storm_stones", "master_slingers", "mist_slung_stones", "stonefall_chorus", "projectile_focus"],
        ["Wolf Pack"] = ["wolf_pack", "wolf_alpha", "wolf_hunters", "wolf_moon_howl", "wolf_sidhe_bond", "frost_bitten_fangs", "wolf_winter_hunt", "melee_pressure"],
        ["Weather Control"] = ["weather_rites", "driving_rain", "heavy_fog", "winter_frost", "thunderstorm", "strong_winds", "marsh_fog_trenches", "spellcraft"],
        ["Trapworks"] = ["trapworks", "pit_trap", "hidden_spears", "rolling_logs", "net_trap", "fire_pit", "black_ice_kill_zone", "camouflaged_pit"],
        ["Ogham Engine"] = ["sacred_ogham", "binding_ogham", "fire_ogham", "truth_ogham", "death_ogham", "living_ogham", "ogham_hoarfrost", "spellcraft"],
        ["Outer Walls"] = ["outer_palisade_ring", "stone_outworks", "repair_crews", "fallback_rings", "thorn_woven_walls", "black_ice_barricades", "murder_holes", "kill_gate", "mercy_gate"],
        ["Champion Carry"] = ["weapon", "focus", "ability_power", "crit_oath", "battle_trance", "fleet_foot", "name_bound_weapon", "champion_cadence", "critical_chance", "critical_damage"],
        ["Clan Techniques"] = ["clan_technique_1", "clan_technique_2", "clan_technique_3", "clan_technique_chain", "clan_technique_split", "ability_power", "champion_cadence"],
        ["Hybrid Fort Troops"] = ["palisade", "ward", "hearth", "warrior_patrol", "spear_company", "slinger_camp", "clan_hall", "morale_feast", "oath_recovery"],
        ["Hybrid Walls Projectiles"] = ["outer_palisade_ring", "repair_crews", "stone_outworks", "watchtower", "archer_post", "murder_holes", "kill_gate", "projectile_focus", "projectile_force"],
        ["Hybrid Weather Traps"] = ["weather_rites", "heavy_fog", "winter_frost", "driving_rain", "trapworks", "net_trap", "black_ice_kill_zone", "marsh_fog_trenches", "spellcraft"],
        ["Hybrid Ogham Troops"] = ["sacred_ogham", "binding_ogham", "truth_ogham", "living_ogham", "warrior_patrol", "spear_company", "slinger_camp", "clan_hall", "oath_recovery"],
        ["Hybrid Champion Walls"] = ["outer_palisade_ring", "repair_crews", "mercy_gate", "weapon", "focus", "ability_power", "battle_trance", "fort_bond", "champion_cadence"],
        ["Burn Spread"] = ["forge_brazier", "fire_ogham", "fire_pit", "flaming_axe", "flaming_warriors", "spellcraft", "aoe_reach"],
        ["Bleed Burst"] = ["blackthorn_stakes", "hidden_spears", "blood_axe", "warrior_patrol", "wolf_pack", "melee_pressure", "aoe_reach"],
        ["Frost Mist Engine"] = ["winter_tide", "sidhe_mist", "frostroot_grove", "black_ice_moat", "rime_spear_shafts", "mist_slung_stones", "white_breath_watchtower", "spellcraft"],
        ["Chill Freeze Shatter"] = ["black_ice_moat", "white_breath_watchtower", "black_ice_kill_zone", "frostroot_thicket", "ninth_wave_undertow", "spear_blizzard", "spellcraft"],
        ["Fire Trail Projectiles"] = ["watchtower", "archer_post", "slinger_camp", "steel_arrowheads", "projectile_focus", "projectile_force"],
        ["Mist Trail Projectiles"] = ["watchtower", "archer_post", "slinger_camp", "mist_slung_stones", "projectile_focus", "projectile_force"],
        ["Wall Thorn Bleed"] = ["outer_palisade_ring", "thorn_woven_walls", "spike_ditch", "blackthorn_stakes", "repair_crews", "fallback_rings", "murder_holes", "melee_pressure"],
        ["Black Ice Walls"] = ["outer_palisade_ring", "black_ice_barricades", "frost_gate", "repair_crews", "fallback_rings", "black_ice_moat", "spellcraft"],
        ["Raven Luck Projectiles"] = ["raven_watch", "raven_omen", "raven_flock", "raven_eyes", "messenger_ravens", "watchtower", "archer_post", "projectile_focus"],
        ["Bard Morale Troops"] = ["drunken_bard", "bard_song", "bard_battle_hymn", "bard_resonant_refrain", "bard_hall", "heroic_ballad", "war_drums", "morale_feast", "high_morale", "warrior_patrol", "spear_company"],
        ["Forge Troops"] = ["great_forge", "steel_arrowheads", "tempered_spears", "chainmail", "reinforced_gates", "master_smith", "spear_company", "slinger_camp", "warrior_patrol"],
        ["Pure Melee"] = ["warrior_patrol", "spear_company", "wolf_pack", "warrior_veterans", "warrior_company", "tempered_spears", "blood_axe", "young_warriors", "elite_retinue", "melee_pressure", "physical_potency"],
        ["Pure Projectile"] = ["watchtower", "archer_post", "slinger_camp", "smooth_stones", "lead_bullets", "master_slingers", "steel_arrowheads", "raven_flock", "battle_crows", "murder_ravens", "projectile_focus", "physical_potency"],
        ["Pure Siege"] = ["outer_palisade_ring", "stone_outworks", "trapworks", "hidden_spears", "rolling_logs", "terrain_works", "rocky_outcrop", "murder_holes", "kill_gate", "siege_focus", "physical_potency", "oath_damage", "aoe_reach"],
        ["Pure Spell"] = ["druid_circle", "sacred_ogham", "weather_rites", "fire_ogham", "winter_frost", "truth_ogham", "spellcraft", "aoe_reach"],
        ["Pure Status"] = ["blackthorn_stakes", "blood_axe", "spike_ditch", "fire_pit", "black_ice_kill_zone", "status_weaving", "bleed_potency", "fire_potency", "aoe_reach"],
        ["Pure Physical"] = ["warrior_patrol", "spear_company", "watchtower", "archer_post", "slinger_camp", "outer_palisade_ring", "trapworks", "terrain_works", "physical_potency", "aoe_reach"],
        ["Pure Fire"] = ["forge_brazier", "flaming_axe", "fire_ogham", "fire_pit", "great_forge", "fire_potency", "spellcraft", "aoe_reach"],
        ["Pure Frost"] = ["winter_tide", "sidhe_mist", "black_ice_moat", "white_breath_watchtower", "black_ice_kill_zone", "frostroot_thicket", "frost_potency", "spellcraft", "aoe_reach"],
        ["Pure Spirit"] = ["ancestor_shrine", "hero_spirits", "champion_spirits", "sacred_ogham", "truth_ogham", "death_ogham", "weather_rites", "spirit_potency", "spellcraft", "aoe_reach"],
        ["Pure Bleed"] = ["blackthorn_stakes", "blood_axe", "spike_ditch", "thorn_woven_walls", "warrior_patrol", "wolf_pack", "bleed_potency", "status_weaving", "melee_pressure", "aoe_reach"]
    };
    /// <summary>
    /// Major upgrade lists with exactly the same 36 keys as SimulationNormalScripts and the same
    /// ordinal comparison, so every plan with a normal list also has a major one. Each list holds
    /// three to five ids. Some ids recur across plans; chain_arrows, for instance, appears in six.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> SimulationMajorScripts = new System.Collections.Generic.Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["Druid Grove"] = ["druid_grove", "deep_grove", "frozen_oath_rings", "lake_remembers_winter"],
        ["Spear Wall"] = ["spear_projectiles", "many_speared_oath", "walking_spear_hedge"],
        ["Slinger Line"] = ["chain_arrows", "thousand_stones", "storm_volley"],
        ["Wolf Pack"] = ["wolf_totem", "wolf_bleed", "wild_hunt_accord", "ninth_pack"],
        ["Weather Control"] = ["tide_gate", "mist_sidhe", "ninth_wave_freezes", "named_storm"],
        ["Trapworks"] = ["blackthorn_maze", "blood_burst", "wildfire_oath"],
        ["Ogham Engine"] = ["endless_ogham", "white_road_geis", "mist_between_blows"],
        ["Outer Walls"] = ["living_ramparts", "wall_has_names", "gate_refuses_death"],
        ["Champion Carry"] = ["boss_slayer", "oath_overflow", "critical_destiny", "sidhe_step"],
        ["Clan Techniques"] = ["technique_mythic_1", "technique_mythic_2", "technique_mythic_3"],
        ["Hybrid Fort Troops"] = ["living_bulwark", "mustering_grounds", "great_palisade", "fifth_peace"],
        ["Hybrid Walls Projectiles"] = ["archer_barrage", "chain_arrows", "storm_volley", "living_ramparts", "gate_refuses_death"],
        ["Hybrid Weather Traps"] = ["mist_sidhe", "ninth_wave_freezes", "named_storm", "blackthorn_maze"],
        ["Hybrid Ogham Troops"] = ["endless_ogham", "living_bulwark", "mustering_grounds", "wall_remembers"],
        ["Hybrid Champion Walls"] = ["boss_slayer", "oath_overflow", "living_ramparts", "king_every_stone", "gate_refuses_death"],
        ["Burn Spread"] = ["threefold_flame", "wildfire_oath", "brigid_flame", "conversion_brigid_thaw"],
        ["Bleed Burst"] = ["red_branch_rite", "blood_burst", "wolf_bleed", "conversion_blood_to_stone"],
        ["Frost Mist Engine"] = ["white_breath", "mist_sidhe", "frozen_oath_rings", "lake_remembers_winter", "conversion_black_ice_covenant"],
        ["Chill Freeze Shatter"] = ["white_road_geis", "ninth_wave_freezes", "lake_remembers_winter", "conversion_shattered_mercy"],
        ["Fire Trail Projectiles"] = ["fire_trails", "chain_arrows", "split_arrows", "storm_volley"],
        ["Mist Trail Projectiles"] = ["mist_trails", "chain_arrows", "split_arrows", "frozen_oath_rings"],
        ["Wall Thorn Bleed"] = ["red_branch_rite", "blood_burst", "living_ramparts", "wall_has_names"],
        ["Black Ice Walls"] = ["white_breath", "frozen_oath_rings", "living_ramparts", "gate_refuses_death"],
        ["Raven Luck Projectiles"] = ["chain_arrows", "archer_barrage", "storm_volley", "critical_destiny"],
        ["Bard Morale Troops"] = ["never_drink_alone", "fifth_peace_choir", "mustering_grounds", "living_bulwark"],
        ["Forge Troops"] = ["unbroken_forge", "many_speared_oath", "living_bulwark", "mustering_grounds"],
        ["Pure Melee"] = ["red_branch_rite", "stonebreaker_geis", "walking_spear_hedge", "hundred_blows_oath"],
        ["Pure Projectile"] = ["chain_arrows", "split_arrows", "archer_barrage", "storm_volley", "thousand_stones"],
        ["Pure Siege"] = ["living_ramparts", "gate_refuses_death", "wall_has_names", "wall_answers_back"],
        ["Pure Spell"] = ["druid_grove", "endless_ogham", "named_storm", "fifth_breath_remembers"],
        ["Pure Status"] = ["red_branch_rite", "blood_burst", "wildfire_oath", "wound_keeps_count"],
        ["Pure Physical"] = ["walking_spear_hedge", "thousand_stones", "living_ramparts", "wall_answers_back"],
        ["Pure Fire"] = ["threefold_flame", "wildfire_oath", "brigid_flame"],
        ["Pure Frost"] = ["white_breath", "mist_sidhe", "frozen_oath_rings", "lake_remembers_winter"],
        ["Pure Spirit"] = ["memory_fallen", "endless_ogham", "named_storm", "fifth_breath_remembers"],
        ["Pure Bleed"] = ["red_branch_rite", "wolf_bleed", "blood_burst", "wound_keeps_count"]
    };
    /// <summary>
    /// Four opening ids for ordinary plans. Three of them, palisade, hearth and oath_recovery, also
    /// open PureDamageOpeningBaseline; watchtower is the one only this list holds.
    /// </summary>
    private static readonly string[] SimulationOpeningBaseline = ["palisade", "hearth", "watchtower", "oath_recovery"];
    /// <summary>
    /// Six opening ids for the Pure plans. It shares palisade, hearth and oath_recovery with
    /// SimulationOpeningBaseline, and has ward, outer_palisade_ring and repair_crews in place of
    /// watchtower.
    /// </summary>
    private static readonly string[] PureDamageOpeningBaseline = ["palisade", "hearth", "ward", "outer_palisade_ring", "repair_crews", "oath_recovery"];
    /// <summary>
    /// Opening lists for exactly the four plans that lack normal and major scripts, using the same
    /// ordinal key comparison. Fortification's six ids include palisade, hearth and oath_recovery,
    /// which also appear in SimulationOpeningBaseline. Damage's list is the longest at seven ids.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> SimulationOpeningFallbackScripts = new System.Collections.Generic.Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["Balanced"] = ["ward", "weapon", "focus", "slinger_camp", "warrior_patrol", "spellcraft"],
        ["Fortification"] = ["outer_palisade_ring", "repair_crews", "stone_outworks", "palisade", "hearth", "oath_recovery"],
        ["Damage"] = ["weapon", "watchtower", "archer_post", "blackthorn_stakes", "projectile_focus", "melee_pressure", "critical_chance"],
        ["Status"] = ["blackthorn_stakes", "forge_brazier", "tide_moat", "winter_tide", "spellcraft", "aoe_reach"]
    };
    /// <summary>
    /// Talent nodes, each built from 16 positional arguments. The global tree (clan argument null)
    /// and each of the eight clan trees start from one Root node with null prerequisites. Every
    /// prerequisite id names an earlier entry in the same tree, so a single forward pass sees
    /// parents before children. Only Choice nodes list exclusions, always as mutual pairs, nine in
    /// all, so editing one side needs the matching edit on the other. Clan capstones carry their
    /// clan's deed id, while the global capstone passes null. The seventh argument is 1 on all
    /// global nodes; on clan nodes it climbs 2, 6, 10, 14 or 16, 18 from root to capstone.
    /// </summary>
    private static readonly TalentDefinition[] TalentDefinitions =
    [
        new ("fifth_peace_foundation", "Fifth Peace Foundation", "Root oath. Fort health, repairs, and all damage scale slightly, opening the Global Fifth Peace branches.", "talent.core", 3, null, 1, null, 1, 0, null, null, null, TalentNodeKind.Root, 1, 1),
        new ("oath_seed_cache", "Oath-Seed Cache", "Choice-tempo branch. Adds opening reroll memory and improves Wisp reward rerolls.", "talent.point", 2, null, 1, null, 2, 2, null, ["fifth_peace_foundation"], null, TalentNodeKind.Branch, 1, 0),
        new ("ember_memory", "Memory of Embers", "Opening economy branch. Adds Oath Embers and improves event ember rewards.", "talent.core", 2, null, 1, null, 2, 2, null, ["fifth_peace_foundation"], null, TalentNodeKind.Branch, 1, 1),
        new ("battlefield_cartography", "Battlefield Cartography", "Long-run branch. Distant kills mark nearby enemies and briefly open a tide lane, improving XP and late-map adaptation.", "talent.tree", 2, null, 1, null, 2, 2, null, ["fifth_peace_foundation"], null, TalentNodeKind.Branch, 1, 2),
        new ("lucky_omens", "Lucky Omens", "Exclusive fate branch. Better passive rarity and raven omen outcomes, but locks Memory Ledger.", "talent.node.choice", 2, null, 1, null, 3, 4, null, ["oath_seed_cache"], ["memory_ledger"], TalentNodeKind.Choice, 1, 0),
        new ("major_oath_memory", "Major Oath Memory", "Boss-cadence branch. Boss and rival cadence grants stronger recovery, reroll momentum, and allied clan spillover.", "talent.cross_clan", 2, null, 1, null, 3, 4, null, ["ember_memory"], null, TalentNodeKind.Branch, 1, 1),
        new ("memory_ledger", "Memory Ledger", "Exclusive memory branch. Converts completed runs and recruited rival clans into stronger XP/spillover, but locks Lucky Omens.", "talent.node.choice", 1, null, 1, null, 3, 4, null, ["battlefield_cartography"], ["lucky_omens"], TalentNodeKind.Choice, 2, 2),
        new ("consent_covenant", "Consent Covenant", "Keystone. Mercy and spared names strengthen repairs, named allies, and incoming fort protection.", "talent.node.keystone", 1, null, 1, null, 4, 6, null, ["major_oath_memory"], null, TalentNodeKind.Keystone, 2, 0),
        new ("memory_of_mercy", "Memory of Mercy", "Controlled enemies that fall near the fort restore health and briefly strengthen Oak Ward.", "talent.core", 2, null, 1, null, 4, 6, null, ["major_oath_memory"], null, TalentNodeKind.Bridge, 1, 1),
        new ("chosen_responsibility", "Chosen Responsibility", "Keystone. Taking responsibility for boss cadence increases general damage and recovery after major fights.", "talent.node.keystone", 1, null, 1, null, 4, 6, null, ["major_oath_memory"], null, TalentNodeKind.Keystone, 2, 2),
        new ("fifth_peace_crown", "Crown of the Fifth Peace", "Capstone. A run-defining global oath: fort, champion, mercy, and clan-memory effects all deepen.", "talent.node.capstone", 1, null, 1, null, 5, 8, null, ["fifth_peace_foundation"], null, TalentNodeKind.Capstone, 3, 1),
        new ("responsibility_record", "Record of Responsibility", "Important kills release a Fifth Peace pulse that protects the fort and damages nearby enemies.", "talent.cross_clan", 1, null, 1, null, 5, 8, null, ["chosen_responsibility"], null, TalentNodeKind.Keystone, 2, 2),
        new ("ri_stone_wall", "Stone-Crown Wall", "Root oath. Reduces fort damage, adds max fort health, and opens the Stone-Crown branches.", "talent.ri", 3, "clan.ri", 2, null, 1, 0, null, null, null, TalentNodeKind.Root, 1, 1),
        new ("ri_hearth_oath", "King's Hearth Oath", "Repair branch. Near-fort kills pulse hearth repairs, and low-fort kills briefly raise Shield Wall.", "talent.ri", 3, "clan.ri", 6, null, 2, 2, null, ["ri_stone_wall"], null, TalentNodeKind.Branch, 1, 0),
        new ("ri_warded_gates", "Warded Gates", "Kills near the fort periodically restore health and raise Shield Wall.", "talent.ri", 2, "clan.ri", 6, null, 2, 2, null, ["ri_stone_wall"], null, TalentNodeKind.Branch, 1, 1),
        new ("ri_gate_memory", "Gate Memory", "Wall branch. Gate and wall memory add fort health and reduce Siege/Melee pressure.", "talent.node.bridge", 2, "clan.ri", 6, null, 2, 2, null, ["ri_stone_wall"], null, TalentNodeKind.Bridge, 1, 2),
        new ("ri_shield_crown", "Shield-Crown Accord", "Exclusive defense choice. Stronger passive damage reduction and wall protection, but locks King Under Stone.", "talent.node.choice", 2, "clan.ri", 10, null, 3, 5, null, ["ri_hearth_oath"], ["ri_king_under_stone"], TalentNodeKind.Choice, 1, 0),
        new ("ri_king_under_stone", "King Under Stone", "Exclusive emergency choice. Unlocks the reroll/ember last-stand trigger even without the Major Oath, but locks Shield-Crown Accord.", "talent.node.choice", 1, "clan.ri", 10, null, 3, 5, null, ["ri_gate_memory"], ["ri_shield_crown"], TalentNodeKind.Choice, 2, 2),
        new ("ri_oathstone_bastion", "Oathstone Bastion", "Keystone. Stone oaths harden the fort against elite, boss, and Siege pressure.", "talent.node.keystone", 1, "clan.ri", 14, null, 4, 8, null, ["ri_stone_wall"], null, TalentNodeKind.Keystone, 2, 1),
        new ("ri_living_rampart", "Living Rampart", "Bridge. Repairs and wall memory scale together, rewarding fortification-plus-mercy builds.", "talent.node.bridge", 2, "clan.ri", 16, null, 4, 10, null, ["ri_hearth_oath"], null, TalentNodeKind.Bridge, 1, 0),
        new ("ri_bastion_of_keeping", "Bastion of Keeping", "Defeating an important enemy repairs the fort, pushes attackers back, and wakes Wall Remembers.", "talent.node.bridge", 1, "clan.ri", 16, null, 4, 10, null, ["ri_gate_memory"], null, TalentNodeKind.Bridge, 2, 2),
        new ("ri_fifth_wall", "Fifth Wall", "Capstone. Deed-gated Stone-Crown endpoint that makes the fort a build anchor rather than a fallback.", "talent.node.capstone", 1, "clan.ri", 18, null, 5, 14, "deed.ri.structure_guard", ["ri_oathstone_bastion"], null, TalentNodeKind.Capstone, 3, 1),
        new ("dorcha_shadow_mark", "Blackthorn Mark", "Root oath. Exposed or close-fort kills seed nearby Bleed, and marked foes near Ogham kill zones take more damage.", "talent.dorcha", 3, "clan.dorcha", 2, null, 1, 0, null, null, null, TalentNodeKind.Root, 1, 1),
        new ("dorcha_raven_scouts", "Raven Scouts", "Raven branch. Temporary Luck, passive rarity, and Raven Omen outcomes improve.", "talent.dorcha", 3, "clan.dorcha", 6, null, 2, 2, null, ["dorcha_shadow_mark"], null, TalentNodeKind.Branch, 1, 0),
        new ("dorcha_spared_names", "Spared Names", "Exposed enemies and enemies near the fort spread more Bleed when defeated.", "talent.dorcha", 2, "clan.dorcha", 6, null, 2, 2, null, ["dorcha_shadow_mark"], null, TalentNodeKind.Branch, 1, 1),
        new ("dorcha_blackthorn_snare", "Blackthorn Snarecraft", "Snare branch. Slowed, exposed, and blackthorn-pressured enemies take more focused damage.", "talent.node.bridge", 2, "clan.dorcha", 6, null, 2, 2, null, ["dorcha_shadow_mark"], null, TalentNodeKind.Bridge, 1, 2),
        new ("dorcha_false_blame_exposed", "False Blame Exposed", "Exclusive truth choice. Exposed kills spread Expose and a Spirit burst, but locks Raven Court.", "talent.node.choice", 2, "clan.dorcha", 10, null, 3, 5, null, ["dorcha_shadow_mark"], ["dorcha_raven_court"], TalentNodeKind.Choice, 1, 0),
        new ("dorcha_raven_court", "Raven Court", "Exclusive omen choice. Raven luck and passive rarity deepen, but locks False Blame Exposed.", "talent.node.choice", 2, "clan.dorcha", 10, null, 3, 5, null, ["dorcha_raven_scouts"], ["dorcha_false_blame_exposed"], TalentNodeKind.Choice, 1, 2),
        new ("dorcha_named_witness", "Named Witness", "Keystone. Named enemies and rival champions become higher-value focus targets without making them simple evil.", "talent.node.keystone", 1, "clan.dorcha", 14, null, 4, 8, null, ["dorcha_false_blame_exposed"], null, TalentNodeKind.Keystone, 2, 0),
        new ("dorcha_witness_lantern", "Witness Lantern", "Defeating a named, large, boss, or rival enemy spreads Expose and grants temporary Luck.", "talent.node.keystone", 1, "clan.dorcha", 14, null, 4, 8, null, ["dorcha_shadow_mark"], null, TalentNodeKind.Keystone, 2, 1),
        new ("dorcha_thorn_blood_bridge", "Thorn-Blood Bridge", "Bridge. Bleed, blackthorn, and kill-zone pressure reinforce one another.", "talent.node.bridge", 2, "clan.dorcha", 16, null, 4, 10, null, ["dorcha_blackthorn_snare"], null, TalentNodeKind.Bridge, 1, 2),
        new ("dorcha_moonless_truth", "Moonless Truth", "Capstone. Deed-gated Dorcha endpoint that turns reveal, raven, and blackthorn choices into a decisive build identity.", "talent.node.capstone", 1, "clan.dorcha", 18, null, 5, 12, "deed.dorcha.truth_marks", ["dorcha_shadow_mark"], null, TalentNodeKind.Capstone, 3, 1),
        new ("darach_living_roots", "Living Roots", "Root oath. Roots and slows strengthen druid battlefield control.", "talent.darach", 3, "clan.darach", 2, null, 1, 0, null, null, null, TalentNodeKind.Root, 1, 1),
        new ("darach_green_menders", "Green Menders", "Repair branch. Repairs and mercy recovery improve.", "talent.darach", 3, "clan.darach", 6, null, 2, 2, null, ["darach_living_roots"], null, TalentNodeKind.Branch, 1, 0),
        new ("darach_merciful_canopy", "Merciful Canopy", "Every few controlled kills restore fort health and strengthen Oak Ward.", "talent.darach", 2, "clan.darach", 6, null, 2, 2, null, ["darach_living_roots"], null, TalentNodeKind.Branch, 1, 1),
        new ("darach_oak_ward_branch", "Oak-Ward Branch", "Ward branch. Oak wards reduce fort damage and improve Spirit-control recovery.", "talent.node.bridge", 2, "clan.darach", 6, null, 2, 2, null, ["darach_living_roots"], null, TalentNodeKind.Bridge, 1, 2),
        new ("darach_mercy_grove", "Mercy Grove", "Exclusive mercy choice. Spared named allies improve repairs and trigger Oak Ward, but locks Thorn Briar.", "talent.node.choice", 2, "clan.darach", 10, null, 3, 5, null, ["darach_green_menders"], ["darach_thorn_briar"], TalentNodeKind.Choice, 1, 0),
        new ("darach_thorn_briar", "Thorn Briar", "Exclusive control choice. Controlled kills burst Bleed damage and can pulse Rootbind, but locks Mercy Grove.", "talent.node.choice", 2, "clan.darach", 10, null, 3, 5, null, ["darach_oak_ward_branch"], ["darach_mercy_grove"], TalentNodeKind.Choice, 1, 2),
        new ("darach_deep_grove_oath", "Deep Grove Oath", "Keystone. Rootbind, grove, and slow effects deepen around the fort.", "talent.node.keystone", 1, "clan.darach", 14, null, 4, 8, null, ["darach_living_roots"], null, TalentNodeKind.Keystone, 2, 1),
        new ("darach_hearthroot_bridge", "Hearthroot Bridge", "Bridge. Green repairs and ember memory strengthen each other for longer defensive runs.", "talent.node.bridge", 2, "clan.darach", 16, null, 4, 10, null, ["darach_green_menders"], null, TalentNodeKind.Bridge, 1, 0),
        new ("darach_memory_blossom", "Memory Blossom", "Important or controlled kills heal nearby defenders and wake Wall Remembers.", "talent.node.bridge", 1, "clan.darach", 16, null, 4, 10, null, ["darach_oak_ward_branch"], null, TalentNodeKind.Bridge, 2, 2),
        new ("darach_fifth_peace_grove", "Fifth Peace Grove", "Capstone. Deed-gated Darach endpoint for mercy, roots, and living fort recovery.", "talent.node.capstone", 1, "clan.darach", 18, null, 5, 14, "deed.darach.green_ward", ["darach_deep_grove_oath"], null, TalentNodeKind.Capstone, 3, 1),
        new ("farraige_tidecraft", "Tidecraft Fletching", "Root oath. Projectile kills carve short tide lanes through enemies while projectile speed and reach improve.", "talent.farraige", 3, "clan.farraige", 2, null, 1, 0, null, null, null, TalentNodeKind.Root, 1, 1),
        new ("farraige_sea_gate", "Sea-Gate Drag", "Control branch. Controlled kills briefly open Tide Channel and push nearby enemies back.", "talent.farraige", 3, "clan.farraige", 6, null, 2, 2, null, ["farraige_tidecraft"], null, TalentNodeKind.Branch, 1, 0),
        new ("farraige_return_tide", "Return Tide", "Controlled kills keep Tide Channel open longer and push nearby enemies farther away.", "talent.farraige", 2, "clan.farraige", 6, null, 2, 2, null, ["farraige_tidecraft"], null, TalentNodeKind.Branch, 1, 1),
        new ("farraige_storm_fletching", "Storm Fletching", "Projectile branch. Wind, arrows, and sling stones hit harder and travel faster.", "talent.node.bridge", 2, "clan.farraige", 6, null, 2, 2, null, ["farraige_tidecraft"], null, TalentNodeKind.Bridge, 1, 2),
        new ("farraige_ninth_wave_choice", "Ninth-Wave Drag", "Exclusive control choice. Mist, Chill, and tide slows are stronger, but locks Saltroad Arrows.", "talent.node.choice", 2, "clan.farraige", 10, null, 3, 5, null, ["farraige_sea_gate"], ["farraige_saltroad_arrows"], TalentNodeKind.Choice, 1, 0),
        new ("farraige_saltroad_arrows", "Saltroad Arrows", "Exclusive projectile choice. Projectile builds gain more damage and speed, but locks Ninth-Wave Drag.", "talent.node.choice", 2, "clan.farraige", 10, null, 3, 5, null, ["farraige_storm_fletching"], ["farraige_ninth_wave_choice"], TalentNodeKind.Choice, 1, 2),
        new ("farraige_deep_current", "Deep Current", "Keystone. Controlled kills briefly open Tide Channel, knock enemies back, and spread Mist.", "talent.node.keystone", 1, "clan.farraige", 14, null, 4, 8, null, ["farraige_tidecraft"], null, TalentNodeKind.Keystone, 2, 1),
        new ("farraige_mist_sail_bridge", "Mist-Sail Bridge", "Bridge. Hybrid projectile-control builds gain safer fort defense and stronger status pressure.", "talent.node.bridge", 2, "clan.farraige", 16, null, 4, 10, null, ["farraige_sea_gate"], null, TalentNodeKind.Bridge, 1, 0),
        new ("farraige_harbor_of_memory", "Harbor of Memory", "Projectile kills that open a tide lane also spread Mist and briefly protect the fort.", "talent.node.keystone", 1, "clan.farraige", 16, null, 4, 10, null, ["farraige_tidecraft"], null, TalentNodeKind.Keystone, 2, 2),
        new ("farraige_drowned_gate_capstone", "Drowned Gate Memory", "Capstone. Deed-gated Farraige endpoint for tide lanes, arrows, and controlled approaches.", "talent.node.capstone", 1, "clan.farraige", 18, null, 5, 14, "deed.farraige.tide_channel", ["farraige_deep_current"], null, TalentNodeKind.Capstone, 3, 1),
        new ("luatha_swift_hands", "Swift Hands", "Root oath. Champion, allied champion, and roaming ally cadence improve.", "talent.luatha", 3, "clan.luatha", 2, null, 1, 0, null, null, null, TalentNodeKind.Root, 1, 1),
        new ("luatha_ember_runner", "Ember Runner", "Tempo branch. Starting embers, rerolls, and End Run XP efficiency improve.", "talent.luatha", 3, "clan.luatha", 6, null, 2, 2, null, ["luatha_swift_hands"], null, TalentNodeKind.Branch, 1, 0),
        new ("luatha_quick_oath", "Quick Oath", "Champion abilities recharge faster, and champion kills briefly trigger Swift Rush.", "talent.luatha", 2, "clan.luatha", 6, null, 2, 2, null, ["luatha_swift_hands"], null, TalentNodeKind.Branch, 1, 1),
        new ("luatha_first_dawn_cache", "First-Dawn Cache", "Opening branch. The first upgrade screens have more ember and reroll flexibility.", "talent.node.bridge", 2, "clan.luatha", 6, null, 2, 2, null, ["luatha_swift_hands"], null, TalentNodeKind.Bridge, 1, 2),
        new ("luatha_knife_dance", "Knife-Dance Tempo", "Exclusive combat choice. Champion attack and ability cadence deepen, but locks Quiet Builder.", "talent.node.choice", 2, "clan.luatha", 10, null, 3, 5, null, ["luatha_swift_hands"], ["luatha_quiet_builder"], TalentNodeKind.Choice, 1, 0),
        new ("luatha_quiet_builder", "Quiet Builder", "Exclusive economy choice. Cleaner runs and low-reroll play bank more progress, but locks Knife-Dance Tempo.", "talent.node.choice", 2, "clan.luatha", 10, null, 3, 5, null, ["luatha_ember_runner"], ["luatha_knife_dance"], TalentNodeKind.Choice, 1, 2),
        new ("luatha_name_thread", "Name-Thread Step", "Keystone. Champion movement, attacks, and named-enemy outcomes become more decisive.", "talent.node.keystone", 1, "clan.luatha", 14, null, 4, 8, null, ["luatha_swift_hands"], null, TalentNodeKind.Keystone, 2, 1),
        new ("luatha_many_steps_bridge", "Many-Steps Bridge", "Bridge. Allied champions, roaming allies, and champion cadence scale together.", "talent.node.bridge", 2, "clan.luatha", 16, null, 4, 10, null, ["luatha_knife_dance"], null, TalentNodeKind.Bridge, 1, 0),
        new ("luatha_shared_momentum", "Shared Momentum", "Champion kills periodically call a swift ally, heal nearby defenders, and trigger Swift Rush.", "talent.node.bridge", 1, "clan.luatha", 16, null, 4, 10, null, ["luatha_swift_hands"], null, TalentNodeKind.Bridge, 2, 2),
        new ("luatha_dawn_without_waste", "Dawn Without Waste", "Capstone. Deed-gated Luatha endpoint for fast starts, swift choices, and disciplined tempo.", "talent.node.capstone", 1, "clan.luatha", 18, null, 5, 12, "deed.luatha.swift_dawn", ["luatha_name_thread"], null, TalentNodeKind.Capstone, 3, 1),
        new ("solais_truth_lantern", "Truth Lantern", "Root oath. Exposed kills release a Spirit pulse while light, truth, and exposed-target pressure improve.", "talent.solais", 3, "clan.solais", 2, null, 1, 0, null, null, null, TalentNodeKind.Root, 1, 1),
        new ("solais_lantern_wards", "Lantern Wards", "Ward branch. Defensive warding and damage reduction from blighted pressure improve.", "talent.solais", 3, "clan.solais", 6, null, 2, 2, null, ["solais_truth_lantern"], null, TalentNodeKind.Branch, 1, 0),
        new ("solais_open_hand", "Open Hand", "Exposed kills restore fort health, with a larger heal after sparing a named enemy.", "talent.solais", 2, "clan.solais", 6, null, 2, 2, null, ["solais_truth_lantern"], null, TalentNodeKind.Branch, 1, 1),
        new ("solais_oath_reveal_branch", "Oath-Reveal Branch", "Reveal branch. Expose, truth beacons, and Spirit pressure last longer and bite harder.", "talent.node.bridge", 2, "clan.solais", 6, null, 2, 2, null, ["solais_truth_lantern"], null, TalentNodeKind.Bridge, 1, 2),
        new ("solais_mercy_beacon", "Mercy Beacon", "Exclusive mercy choice. Spared named allies, Expose pulses, and repairs strengthen, but locks Judgment Prism.", "talent.node.choice", 2, "clan.solais", 10, null, 3, 5, null, ["solais_lantern_wards"], ["solais_judgment_prism"], TalentNodeKind.Choice, 1, 0),
        new ("solais_judgment_prism", "Judgment Prism", "Exclusive reveal choice. Exposed enemies take heavier Spirit/Truth pressure, but locks Mercy Beacon.", "talent.node.choice", 2, "clan.solais", 10, null, 3, 5, null, ["solais_oath_reveal_branch"], ["solais_mercy_beacon"], TalentNodeKind.Choice, 1, 2),
        new ("solais_unclouded_ring", "Unclouded Ring", "Keystone. Wards, truth, and Realm-pressure defenses converge around the fort.", "talent.node.keystone", 1, "clan.solais", 14, null, 4, 8, null, ["solais_truth_lantern"], null, TalentNodeKind.Keystone, 2, 1),
        new ("solais_named_lantern_bridge", "Named Lantern Bridge", "Bridge. Named enemies remain remembered, and mercy/reveal builds gain more stable rewards.", "talent.node.bridge", 2, "clan.solais", 16, null, 4, 10, null, ["solais_mercy_beacon"], null, TalentNodeKind.Bridge, 1, 0),
        new ("solais_steadfast_candle", "Steadfast Candle", "Exposed kills keep Truth Beacon lit and release a stronger Spirit pulse.", "talent.node.keystone", 1, "clan.solais", 16, null, 4, 10, null, ["solais_truth_lantern"], null, TalentNodeKind.Keystone, 2, 2),
        new ("solais_fifth_light_capstone", "Fifth Light", "Capstone. Deed-gated Solais endpoint for truth, mercy, and protective light.", "talent.node.capstone", 1, "clan.solais", 18, null, 5, 12, "deed.solais.lantern_truth", ["solais_unclouded_ring"], null, TalentNodeKind.Capstone, 3, 1),
        new ("ceardai_red_anvil", "Red-Anvil Tempering", "Root oath. Forge burn damage and repair-rivet effects improve.", "talent.ceardai", 3, "clan.ceardai", 2, null, 1, 0, null, null, null, TalentNodeKind.Root, 1, 1),
        new ("ceardai_tempered_posts", "Tempered Watchposts", "Watchpost branch. Watchtower and archer-post fire improves.", "talent.ceardai", 3, "clan.ceardai", 6, null, 2, 2, null, ["ceardai_red_anvil"], null, TalentNodeKind.Branch, 1, 0),
        new ("ceardai_steady_rivet", "Steady Rivet", "Watchpost and burning kills trigger a small forge burst around the target.", "talent.ceardai", 2, "clan.ceardai", 6, null, 2, 2, null, ["ceardai_red_anvil"], null, TalentNodeKind.Branch, 1, 1),
        new ("ceardai_forge_bellows", "Forge Bellows", "Fire branch. Burn and forge pressure hit harder and last longer.", "talent.node.bridge", 2, "clan.ceardai", 6, null, 2, 2, null, ["ceardai_red_anvil"], null, TalentNodeKind.Bridge, 1, 2),
        new ("ceardai_siege_rivets", "Siege Rivets", "Exclusive siege choice. Watchposts, Siege, and wall-kill pressure deepen, but locks Living Iron.", "talent.node.choice", 2, "clan.ceardai", 10, null, 3, 5, null, ["ceardai_tempered_posts"], ["ceardai_living_iron"], TalentNodeKind.Choice, 1, 0),
        new ("ceardai_living_iron", "Living Iron", "Exclusive craft choice. Repairs, fort health, and troop support improve, but locks Siege Rivets.", "talent.node.choice", 2, "clan.ceardai", 10, null, 3, 5, null, ["ceardai_forge_bellows"], ["ceardai_siege_rivets"], TalentNodeKind.Choice, 1, 2),
        new ("ceardai_bell_of_names", "Bell of Names", "Important or burning kills briefly trigger Forge Overdrive and repair the fort.", "talent.node.bridge", 1, "clan.ceardai", 16, null, 4, 10, null, ["ceardai_tempered_posts"], null, TalentNodeKind.Bridge, 2, 0),
        new ("ceardai_red_anvil_word", "Red-Anvil Word", "Keystone. Fire, Siege, and forge effects converge into stronger build-defining pressure.", "talent.node.keystone", 1, "clan.ceardai", 14, null, 4, 8, null, ["ceardai_red_anvil"], null, TalentNodeKind.Keystone, 2, 1),
        new ("ceardai_cold_iron_bridge", "Cold-Iron Bridge", "Bridge. Fire, Frost, Siege, and repair craft hybridize for late-wave control.", "talent.node.bridge", 2, "clan.ceardai", 16, null, 4, 10, null, ["ceardai_forge_bellows"], null, TalentNodeKind.Bridge, 1, 2),
        new ("ceardai_forge_of_names", "Forge of Names", "Capstone. Deed-gated Ceardai endpoint for forge pressure that protects instead of consuming.", "talent.node.capstone", 1, "clan.ceardai", 18, null, 5, 14, "deed.ceardai.red_anvil", ["ceardai_red_anvil_word"], null, TalentNodeKind.Capstone, 3, 1),
        new ("siocain_white_mist", "White-Mist Pact", "Root oath. Mist and Chill last longer, and frost shatters hit harder.", "talent.siocain", 3, "clan.siocain", 2, null, 1, 0, null, null, null, TalentNodeKind.Root, 1, 1),
        new ("siocain_black_ice", "Black-Ice Memory", "Freeze branch. Freeze and Lake-Shatter payoffs improve.", "talent.siocain", 3, "clan.siocain", 6, null, 2, 2, null, ["siocain_white_mist"], null, TalentNodeKind.Branch, 1, 0),
        new ("siocain_soft_blanket", "Soft Blanket", "Controlled kills restore a little fort health and briefly strengthen Oak Ward.", "talent.siocain", 2, "clan.siocain", 6, null, 2, 2, null, ["siocain_white_mist"], null, TalentNodeKind.Branch, 1, 1),
        new ("siocain_hoarfrost_echo", "Hoarfrost Echo", "Echo branch. Mist, Chill, and Ogham Hoarfrost status echoes become more reliable without raising echo caps.", "talent.node.bridge", 2, "clan.siocain", 6, null, 2, 2, null, ["siocain_white_mist"], null, TalentNodeKind.Bridge, 1, 2),
        new ("siocain_shatter_vow", "Shatter Vow", "Exclusive burst choice. Frost shatters hit wider and harder, but locks Silent Mist.", "talent.node.choice", 2, "clan.siocain", 10, null, 3, 5, null, ["siocain_black_ice"], ["siocain_silent_mist"], TalentNodeKind.Choice, 1, 0),
        new ("siocain_silent_mist", "Silent Mist", "Exclusive control choice. Mist, Chill, and fort safety improve, but locks Shatter Vow.", "talent.node.choice", 2, "clan.siocain", 10, null, 3, 5, null, ["siocain_hoarfrost_echo"], ["siocain_shatter_vow"], TalentNodeKind.Choice, 1, 2),
        new ("siocain_last_thaw", "Last Thaw", "Freeze and shatter kills spread Chill and restore a little fort health.", "talent.node.keystone", 1, "clan.siocain", 16, null, 4, 10, null, ["siocain_black_ice"], null, TalentNodeKind.Keystone, 2, 0),
        new ("siocain_lake_memory", "Lake Memory", "Keystone. Freeze, Black Ice, and Lake Remembers Winter effects deepen.", "talent.node.keystone", 1, "clan.siocain", 14, null, 4, 8, null, ["siocain_white_mist"], null, TalentNodeKind.Keystone, 2, 1),
        new ("siocain_winter_mercy_bridge", "Winter Mercy Bridge", "Bridge. Controlled kills convert time bought by Mist and Chill into repairs and brief Oak Ward protection.", "talent.node.bridge", 2, "clan.siocain", 16, null, 4, 10, null, ["siocain_silent_mist"], null, TalentNodeKind.Bridge, 1, 2),
        new ("siocain_white_world_capstone", "White World Needle", "Capstone. Deed-gated Siocain endpoint for Mist, Chill, Freeze, and shatter identity.", "talent.node.capstone", 1, "clan.siocain", 18, null, 5, 12, "deed.siocain.white_mist", ["siocain_lake_memory"], null, TalentNodeKind.Capstone, 3, 1)
    ];
    /// <summary>
    /// Seven FortDamageType values in a fixed order. Seven of the ten Pure plan names share these
    /// type names (Melee, Projectile, Siege, Fire, Frost, Spirit, Bleed), while Pure Spell, Pure
    /// Status and Pure Physical have no matching entry here.
    /// </summary>
    private static readonly FortDamageType[] TrackerDamageTypes =
    [
        FortDamageType.Melee,
        FortDamageType.Projectile,
        FortDamageType.Fire,
        FortDamageType.Frost,
        FortDamageType.Spirit,
        FortDamageType.Bleed,
        FortDamageType.Siege
    ];
}
