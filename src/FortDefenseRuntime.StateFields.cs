/*
 * Declares the mutable per-instance state of the Godot Control `FortDefenseRuntime`, and no
 * behaviour. The fields include live combat entity lists, reusable scratch buffers, upgrade-level
 * tables, cached UI buttons and loaded assets, player settings and progression records. Every
 * upgrade table is built by its initializer with each listed id already present at level 0. Nearly
 * all collections are readonly, so the class works by mutating these shared instances in place
 * rather than replacing them. The initializers run before any constructor body, so the static
 * values they read, such as `Clans`, `FortPosition` and `DefaultControlBindings()`, must be usable
 * at construction.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Runtime progress for each boss objective; the list starts empty and is only filled and
    /// cleared in place, because the field is readonly.
    /// </summary>
    private readonly List<BossObjectiveRuntimeState> _bossObjectives = new();
    private readonly List<BossHazardState> _bossHazards = new();
    private readonly List<FortDefenseChapterDefinition> _chapterOrder = new();
    /// <summary>
    /// Starts as an empty string, so before any checkpoint message is set there is nothing to
    /// display.
    /// </summary>
    private string _checkpointStatusMessage = string.Empty;
    private int _runSeed = 1776;

    /// <summary>
    /// Community run submissions held here as pending, kept as a list so their order is preserved
    /// and repeated entries are allowed.
    /// </summary>
    private readonly List<FortCommunityRunSubmission> _pendingCommunityRecords = new();
    /// <summary>
    /// Default filter value for the community view, stored as a plain string and compared as
    /// written.
    /// </summary>
    private string _communityVersion = "all";
    private string _communityMetric = "best_wave";
    private string _largestCriticalHitSource = string.Empty;
    private string _lastControllerFocusName = string.Empty;
    private readonly List<EnemyState> _enemies = new();
    private readonly List<ProjectileState> _projectiles = new();
    private readonly List<ProjectileTrailState> _projectileTrails = new();
    /// <summary>
    /// The capacity argument only reserves storage up front. A `List&lt;T&gt;` still grows past
    /// `MaxMistFields` when more items are added, so any real cap has to be enforced where fields
    /// are added.
    /// </summary>
    private readonly List<MistFieldState> _mistFields = new(capacity: MaxMistFields);
    /// <summary>
    /// Preallocated to `MaxGroundAreaFields` in the same way as the mist list. The capacity is a
    /// starting size, not a limit.
    /// </summary>
    private readonly List<GroundAreaFieldState> _groundAreaFields = new(capacity: MaxGroundAreaFields);
    /// <summary>
    /// Preallocated like the two lists above. Entries pair a ground field with an interaction
    /// cooldown.
    /// </summary>
    private readonly List<GroundFieldInteractionCooldownState> _groundFieldInteractionCooldowns = new(capacity: MaxGroundFieldInteractionCooldowns);
    /// <summary>
    /// Ground area field ids start at 1 here. The counter is a plain int with no reset shown, so
    /// each new id depends on how the caller advances it.
    /// </summary>
    private int _nextGroundAreaFieldId = 1;
    /// <summary>
    /// Reused scratch buffer. Because the field is readonly, the same list instance lives as long
    /// as the runtime, so users must clear it rather than assign a new one, and two overlapping
    /// users would see each other's contents.
    /// </summary>
    private readonly List<ProjectileState> _projectileUpdateScratch = new();
    /// <summary>
    /// Each candidate pairs an enemy with an int order value, so candidates can be sorted by that
    /// order instead of by their position in the list.
    /// </summary>
    private readonly List<(EnemyState Enemy, int Order)> _projectileCollisionCandidates = new();
    /// <summary>
    /// Maps an enemy to its order value. Looking up an enemy that was never added throws with the
    /// indexer, so the safe lookup is `TryGetValue`.
    /// </summary>
    private readonly Dictionary<EnemyState, int> _projectileEnemyOrder = new();
    /// <summary>
    /// Scratch pairs of enemy and float distance, reused across calls so a new list need not be
    /// allocated each time.
    /// </summary>
    private readonly List<(EnemyState Enemy, float Distance)> _projectileTrailTargetScratch = new();
    private readonly List<EnemyRangedAttackState> _enemyRangedAttacks = new();
    private readonly List<VfxState> _vfx = new();
    private readonly List<DamageNumberState> _damageNumbers = new();
    private readonly List<EnemyState> _defeatedEnemiesScratch = new();
    /// <summary>
    /// Spatial buckets keyed by a (Column, Row) value tuple. Value tuples compare field by field,
    /// so (3, 4) computed twice lands in the same bucket. Each bucket owns its own inner list.
    /// </summary>
    private readonly Dictionary<(int Column, int Row), List<EnemyState>> _enemySeparationBuckets = new();
    /// <summary>
    /// Shared string scratch list. It is readonly, so callers clear and refill it.
    /// </summary>
    private readonly List<string> _stringScratch = new();
    private readonly List<WallSegmentState> _wallSegmentScratch = new();
    /// <summary>
    /// Scratch triples of label, level and colour, reused for building upgrade markers.
    /// </summary>
    private readonly List<(string Label, int Level, Color Color)> _strategicUpgradeMarkerScratch = new();
    private readonly List<TroopState> _troops = new();
    private readonly List<SparkTurretState> _sparkTurrets = new();
    private readonly List<WallSegmentState> _wallSegments = new();
    private readonly List<AiChampionState> _alliedChampions = new();
    private readonly List<OathEchoState> _oathEchoes = new();
    private readonly List<OathEchoState> _oathEchoUpdateScratch = new();
    /// <summary>
    /// Holds references to bosses that also live in `_enemies`-typed state, so removal from one
    /// list does not update the other.
    /// </summary>
    private readonly List<EnemyState> _activeBosses = new();
    /// <summary>
    /// Ordinal comparison is case-sensitive and culture-independent, so "Wolf" and "wolf" count as
    /// two different clan ids. The same holds for every string-keyed set and dictionary below.
    /// </summary>
    private readonly HashSet<string> _recruitedClanIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _discoveredEnemyIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _discoveredUpgradeIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _skippedUpgradeOfferIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _offeredUpgradeIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Best wave reached, keyed by clan id. Reading a clan with no entry through the indexer
    /// throws, unlike the prefilled upgrade tables.
    /// </summary>
    private readonly Dictionary<string, int> _bestWavesByClan = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _clanXpByClan = new(StringComparer.Ordinal);
    /// <summary>
    /// Talent ranks keyed by id. This table starts empty, so an id has no entry until something
    /// writes one.
    /// </summary>
    private readonly Dictionary<string, int> _talentRanks = new(StringComparer.Ordinal);
    private readonly HashSet<string> _unlockedClanIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Progress counters toward unlocking each clan, held apart from `_unlockedClanIds`, which
    /// records only clans already unlocked.
    /// </summary>
    private readonly Dictionary<string, int> _clanUnlockProgress = new(StringComparer.Ordinal);
    /// <summary>
    /// Deed progress counts kept beside `_completedClanDeedIds`, so a deed can have progress
    /// recorded without being marked complete.
    /// </summary>
    private readonly Dictionary<string, int> _clanDeedProgress = new(StringComparer.Ordinal);
    private readonly HashSet<string> _completedClanDeedIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-clan ability timers stored as doubles, keyed by clan id.
    /// </summary>
    private readonly Dictionary<string, double> _clanAbilityTimers = new(StringComparer.Ordinal);
    /// <summary>
    /// Loaded textures cached by string key so repeated requests reuse one Texture2D instead of
    /// loading it again.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _spriteCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Texture2D> _buttonIconCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Audio streams cached by string key, in the same way as the sprite and icon caches.
    /// </summary>
    private readonly Dictionary<string, AudioStream> _audioCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Sound-effect cooldowns in double precision, keyed by string, kept apart from the stream
    /// cache.
    /// </summary>
    private readonly Dictionary<string, double> _sfxCooldowns = new(StringComparer.Ordinal);
    /// <summary>
    /// UI and combat sounds use separate player pools, so a burst of combat sounds cannot take
    /// players needed by UI sounds.
    /// </summary>
    private readonly List<AudioStreamPlayer> _uiSfxPlayers = new();
    private readonly List<AudioStreamPlayer> _combatSfxPlayers = new();
    /// <summary>
    /// Drawing scale starts at 1, meaning no scaling until something changes it.
    /// </summary>
    private float _drawWorldScale = 1f;
    /// <summary>
    /// Unlike most fields here, this one is not readonly, so it can be replaced with a freshly
    /// seeded instance. A `System.Random` built with a fixed seed repeats the same sequence on the
    /// same runtime implementation.
    /// </summary>
    private Random _random = new(1776);

    /// <summary>
    /// Upgrade levels keyed by id, every listed id starting at 0. The index initializer goes
    /// through the indexer setter, so a repeated key would silently overwrite the earlier one
    /// instead of throwing. Only ids listed here are present, and reading any other id with the
    /// indexer throws.
    /// </summary>
    private readonly Dictionary<string, int> _upgradeLevels = new(StringComparer.Ordinal)
    {
        ["palisade"] = 0,
        ["ward"] = 0,
        ["watchtower"] = 0,
        ["hearth"] = 0,

        ["warrior_patrol"] = 0,
        ["warrior_veterans"] = 0,
        ["warrior_company"] = 0,
        ["warrior_roving_patrol"] = 0,
        ["warrior_oath_banner"] = 0,

        ["wolf_pack"] = 0,
        ["wolf_alpha"] = 0,
        ["wolf_hunters"] = 0,
        ["wolf_moon_howl"] = 0,
        ["wolf_sidhe_bond"] = 0,

        ["boar_tusks"] = 0,
        ["boar_hunt_trophy"] = 0,

        ["raven_omen"] = 0,
        ["raven_omen_crown"] = 0,

        ["wisp_lantern"] = 0,
        ["wisp_lantern_web"] = 0,

        ["redcap_spoils"] = 0,

        ["oathbreaker_chain"] = 0,

        ["scout_watch"] = 0,
        ["sidhe_gatehouse"] = 0,
        ["ogham_kill_zone"] = 0,
        ["raven_watch"] = 0,
        ["cattle_raid_lures"] = 0,
        ["stone_circle_bastion"] = 0,

        ["drunken_warrior"] = 0,
        ["drunken_whirl"] = 0,
        ["blood_axe"] = 0,
        ["flaming_axe"] = 0,

        ["drunken_bard"] = 0,
        ["bard_song"] = 0,
        ["bard_battle_hymn"] = 0,
        ["bard_resonant_refrain"] = 0,

        ["winter_tide"] = 0,
        ["sidhe_mist"] = 0,
        ["frostroot_grove"] = 0,
        ["black_ice_moat"] = 0,
        ["raven_fog"] = 0,
        ["rime_spear_shafts"] = 0,
        ["mist_slung_stones"] = 0,
        ["frost_bitten_fangs"] = 0,
        ["white_breath_watchtower"] = 0,
        ["marsh_fog_trenches"] = 0,
        ["black_ice_kill_zone"] = 0,
        ["ogham_hoarfrost"] = 0,
        ["sidhe_fog_bell"] = 0,
        ["ninth_wave_undertow"] = 0,
        ["frostroot_thicket"] = 0,
        ["raven_white_fog"] = 0,
        ["cold_iron_forge"] = 0,
        ["spear_blizzard"] = 0,
        ["stonefall_chorus"] = 0,
        ["wolf_winter_hunt"] = 0,
        ["banner_red_snow"] = 0,
        ["black_ice_engine"] = 0,

        ["druid_circle"] = 0,
        ["druid_focus"] = 0,
        ["druid_thicket"] = 0,
        ["druid_menders"] = 0,
        ["druid_stormcall"] = 0,

        ["blackthorn_stakes"] = 0,
        ["tide_moat"] = 0,
        ["forge_brazier"] = 0,

        ["archer_post"] = 0,
        ["name_ribbon"] = 0,
        ["slinger_camp"] = 0,
        ["smooth_stones"] = 0,
        ["lead_bullets"] = 0,
        ["hill_slingers"] = 0,
        ["storm_stones"] = 0,
        ["master_slingers"] = 0,

        ["spear_company"] = 0,
        ["long_spears"] = 0,
        ["braced_spears"] = 0,
        ["ashwood_shafts"] = 0,
        ["hedge_spears"] = 0,
        ["veteran_phalanx"] = 0,

        ["shield_banner"] = 0,
        ["interlocking_shields"] = 0,
        ["shield_push"] = 0,
        ["kings_guard"] = 0,
        ["unbreakable_line"] = 0,

        ["clan_storehouses"] = 0,
        ["granaries"] = 0,
        ["sacred_well"] = 0,
        ["cattle_wealth"] = 0,
        ["trade_caravan"] = 0,
        ["royal_treasury"] = 0,
        ["weather_rites"] = 0,
        ["driving_rain"] = 0,
        ["heavy_fog"] = 0,
        ["thunderstorm"] = 0,
        ["strong_winds"] = 0,
        ["winter_frost"] = 0,
        ["ritual_circle"] = 0,
        ["moon_ritual"] = 0,
        ["sun_ritual"] = 0,
        ["blood_sacrifice"] = 0,
        ["ancestor_rite"] = 0,
        ["great_ceremony"] = 0,
        ["raven_flock"] = 0,
        ["raven_eyes"] = 0,
        ["carrion_feast"] = 0,
        ["messenger_ravens"] = 0,
        ["battle_crows"] = 0,
        ["murder_ravens"] = 0,
        ["trapworks"] = 0,
        ["pit_trap"] = 0,
        ["hidden_spears"] = 0,
        ["rolling_logs"] = 0,
        ["fire_pit"] = 0,
        ["net_trap"] = 0,
        ["camouflaged_pit"] = 0,
        ["terrain_works"] = 0,
        ["stone_walls"] = 0,
        ["sacred_grove"] = 0,
        ["marshland"] = 0,
        ["rocky_outcrop"] = 0,
        ["hill_fort"] = 0,

        ["outer_palisade_ring"] = 0,
        ["stone_outworks"] = 0,
        ["thorn_woven_walls"] = 0,
        ["black_ice_barricades"] = 0,
        ["repair_crews"] = 0,
        ["murder_holes"] = 0,
        ["ogham_sealed_outworks"] = 0,
        ["fallback_rings"] = 0,
        ["spike_ditch"] = 0,
        ["sally_gates"] = 0,
        ["emergency_wall_patch"] = 0,
        ["kill_gate"] = 0,
        ["frost_gate"] = 0,
        ["oath_gate"] = 0,
        ["mercy_gate"] = 0,

        ["ancestor_shrine"] = 0,
        ["hero_spirits"] = 0,
        ["champion_spirits"] = 0,
        ["spirit_army"] = 0,
        ["honored_dead"] = 0,
        ["eternal_watch"] = 0,

        ["bard_hall"] = 0,
        ["heroic_ballad"] = 0,
        ["war_drums"] = 0,
        ["lament"] = 0,
        ["epic_ballad"] = 0,

        ["great_forge"] = 0,
        ["steel_arrowheads"] = 0,
        ["tempered_spears"] = 0,
        ["chainmail"] = 0,
        ["reinforced_gates"] = 0,
        ["master_smith"] = 0,

        ["sacred_ogham"] = 0,
        ["binding_ogham"] = 0,
        ["fire_ogham"] = 0,
        ["truth_ogham"] = 0,
        ["death_ogham"] = 0,
        ["living_ogham"] = 0,

        ["clan_hall"] = 0,
        ["young_warriors"] = 0,
        ["champion_guard"] = 0,
        ["elite_retinue"] = 0,
        ["clan_muster"] = 0,
        ["morale_feast"] = 0,
        ["high_morale"] = 0,
        ["victory_feast"] = 0,
        ["heroic_charge"] = 0,
        ["inspiring_leader"] = 0,
        ["last_stand_morale"] = 0,

        ["realm_echo_sidhe_mound_spoken_names"] = 0,
        ["realm_echo_sidhe_mound_quiet_step"] = 0,
        ["realm_echo_sidhe_mound_unclouded_ring"] = 0,
        ["realm_echo_sidhe_mound_ward_stone_cache"] = 0,
        ["realm_echo_drowned_sea_road_ninth_tide"] = 0,
        ["realm_echo_drowned_sea_road_kelp_fettered_gate"] = 0,
        ["realm_echo_drowned_sea_road_drowned_repair"] = 0,
        ["realm_echo_drowned_sea_road_mist_stone_cache"] = 0,
        ["realm_echo_blackthorn_grove_thorn_debt"] = 0,
        ["realm_echo_blackthorn_grove_briar_snare"] = 0,
        ["realm_echo_blackthorn_grove_remembered_wound"] = 0,
        ["realm_echo_blackthorn_grove_spear_stone_cache"] = 0,
        ["realm_echo_fomorian_shore_giant_answering"] = 0,
        ["realm_echo_fomorian_shore_ashen_conversion"] = 0,
        ["realm_echo_fomorian_shore_broken_surf"] = 0,
        ["realm_echo_fomorian_shore_spear_stone_cache"] = 0,
        ["realm_echo_red_anvil_threshold_banked_embers"] = 0,
        ["realm_echo_red_anvil_threshold_mercy_hearth"] = 0,
        ["realm_echo_red_anvil_threshold_red_anvil_word"] = 0,
        ["realm_echo_red_anvil_threshold_hearth_stone_cache"] = 0,
    };

    /// <summary>
    /// Champion upgrade levels with every listed id at 0. As with `_upgradeLevels`, a repeated key
    /// in the initializer would overwrite without error.
    /// </summary>
    private readonly Dictionary<string, int> _championUpgradeLevels = new(StringComparer.Ordinal)
    {
        ["weapon"] = 0,
        ["focus"] = 0,
        ["oathbond"] = 0,
        ["mastery"] = 0,
        ["ability_power"] = 0,
        ["battle_trance"] = 0,
        ["fleet_foot"] = 0,
        ["crit_oath"] = 0,
        ["light_training"] = 0,
        ["fort_bond"] = 0,
        ["geis_last_stand"] = 0,
        ["mercy_cut"] = 0,
        ["name_bound_weapon"] = 0,
        ["oath_echo"] = 0,
        ["twin_geasa"] = 0,

        // Per-champion technique growth cards.
        ["ri_shield_throw"] = 0,
        ["ri_oath_taunt"] = 0,
        ["ri_stone_guard"] = 0,
        ["ri_technique_chain"] = 0,
        ["ri_technique_split"] = 0,

        ["dorcha_shadow_mark"] = 0,
        ["dorcha_thorn_trap"] = 0,
        ["dorcha_raven_knives"] = 0,
        ["dorcha_technique_chain"] = 0,
        ["dorcha_technique_split"] = 0,

        ["darach_frostroot"] = 0,
        ["darach_grove_bloom"] = 0,
        ["darach_thorn_ward"] = 0,
        ["darach_technique_chain"] = 0,
        ["darach_technique_split"] = 0,

        ["farraige_harpoon_tide"] = 0,
        ["farraige_undertow_net"] = 0,
        ["farraige_frozen_volley"] = 0,
        ["farraige_technique_chain"] = 0,
        ["farraige_technique_split"] = 0,

        ["luatha_dash_strike"] = 0,
        ["luatha_afterimage"] = 0,
        ["luatha_ember_feint"] = 0,
        ["luatha_technique_chain"] = 0,
        ["luatha_technique_split"] = 0,

        ["solais_lantern_lance"] = 0,
        ["solais_truth_prism"] = 0,
        ["solais_oath_reveal"] = 0,
        ["solais_technique_chain"] = 0,
        ["solais_technique_split"] = 0,

        ["ceardai_anvil_mine"] = 0,
        ["ceardai_spark_turret"] = 0,
        ["ceardai_rivet_storm"] = 0,
        ["ceardai_technique_chain"] = 0,
        ["ceardai_technique_split"] = 0,

        ["siocain_mist_needle"] = 0,
        ["siocain_frost_mirror"] = 0,
        ["siocain_lake_shatter_word"] = 0,
        ["siocain_technique_chain"] = 0,
        ["siocain_technique_split"] = 0,
    };

    /// <summary>
    /// Major upgrade levels, each starting at 0. Both the `conversion_` and the
    /// `damage_conversion_` ids are separate keys with their own levels, so setting one leaves the
    /// other unchanged.
    /// </summary>
    private readonly Dictionary<string, int> _majorUpgradeLevels = new(StringComparer.Ordinal)
    {
        ["chain_arrows"] = 0,
        ["split_arrows"] = 0,
        ["flail_aura"] = 0,
        ["red_branch_rite"] = 0,
        ["stonebreaker_geis"] = 0,
        ["spear_projectiles"] = 0,
        ["third_skill"] = 0,
        ["great_palisade"] = 0,
        ["druid_grove"] = 0,
        ["tide_gate"] = 0,
        ["standing_stones"] = 0,
        ["archer_barrage"] = 0,
        ["wolf_totem"] = 0,
        ["hearthfire_engine"] = 0,
        ["blackthorn_maze"] = 0,
        ["boss_slayer"] = 0,
        ["oath_overflow"] = 0,
        ["storm_volley"] = 0,
        ["fire_trails"] = 0,
        ["mist_trails"] = 0,
        ["sidhe_step"] = 0,
        ["critical_destiny"] = 0,
        ["wolf_bleed"] = 0,
        ["blood_burst"] = 0,
        ["flaming_warriors"] = 0,
        ["wildfire_oath"] = 0,
        ["fifth_peace"] = 0,
        ["wild_hunt_accord"] = 0,
        ["king_under_stone"] = 0,
        ["threefold_flame"] = 0,
        ["memory_fallen"] = 0,
        ["never_drink_alone"] = 0,
        ["white_breath"] = 0,
        ["mist_sidhe"] = 0,
        ["frozen_oath_rings"] = 0,
        ["ninth_wave_freezes"] = 0,
        ["white_road_geis"] = 0,
        ["mist_between_blows"] = 0,
        ["sovereign_stone"] = 0,
        ["abundance_cauldron"] = 0,
        ["brigid_flame"] = 0,
        ["silver_hand"] = 0,
        ["many_speared_oath"] = 0,
        ["legendary_echoes"] = 0,

        ["mustering_grounds"] = 0,
        ["living_bulwark"] = 0,
        ["living_ramparts"] = 0,
        ["endless_muster"] = 0,

        ["walking_spear_hedge"] = 0,
        ["thousand_stones"] = 0,
        ["ninth_pack"] = 0,
        ["deep_grove"] = 0,
        ["fifth_peace_choir"] = 0,

        ["wall_remembers"] = 0,
        ["endless_ogham"] = 0,
        ["named_storm"] = 0,
        ["dead_hold_gate"] = 0,
        ["unbroken_forge"] = 0,
        ["king_every_stone"] = 0,
        ["many_teachers"] = 0,
        ["wall_has_names"] = 0,
        ["gate_refuses_death"] = 0,
        ["lake_remembers_winter"] = 0,
        ["hundred_blows_oath"] = 0,
        ["wound_keeps_count"] = 0,
        ["wall_answers_back"] = 0,
        ["fifth_breath_remembers"] = 0,

        // Relic Technique boss-reward unlocks.
        ["tech_oath_returning_shield"] = 0,
        ["tech_unbroken_challenge"] = 0,
        ["tech_living_rampart"] = 0,
        ["tech_black_thorn_moon"] = 0,
        ["tech_final_thorn_maze"] = 0,
        ["tech_hidden_king_murder"] = 0,
        ["tech_first_winter_root"] = 0,
        ["tech_undying_grove"] = 0,
        ["tech_warding_thorns"] = 0,
        ["tech_ninth_wave_spear"] = 0,
        ["tech_world_net"] = 0,
        ["tech_drowned_stars_hail"] = 0,
        ["tech_between_heartbeats"] = 0,
        ["tech_thousandth_self"] = 0,
        ["tech_lying_ashes"] = 0,
        ["tech_unhidden_sun_lance"] = 0,
        ["tech_seven_judgments_prism"] = 0,
        ["tech_lie_cannot_stand"] = 0,
        ["tech_red_anvil_field"] = 0,
        ["tech_three_forges_watching"] = 0,
        ["tech_silver_handed_repair"] = 0,
        ["tech_white_world_needle"] = 0,
        ["tech_drowned_moon_mirror"] = 0,
        ["tech_lake_breaks_silence"] = 0,

        ["conversion_cold_forge"] = 0,
        ["conversion_drowned_ember"] = 0,
        ["conversion_red_snow"] = 0,
        ["conversion_blood_to_stone"] = 0,
        ["conversion_brigid_thaw"] = 0,
        ["conversion_white_road_vanishes"] = 0,
        ["conversion_black_ice_covenant"] = 0,
        ["conversion_shattered_mercy"] = 0,

        // Damage-type conversions.
        ["damage_conversion_cold_forge"] = 0,
        ["damage_conversion_drowned_ember"] = 0,
        ["damage_conversion_red_snow"] = 0,
        ["damage_conversion_blood_to_stone"] = 0,
        ["damage_conversion_brigid_thaw"] = 0,
        ["damage_conversion_white_road_vanishes"] = 0,
        ["damage_conversion_black_ice"] = 0,
        ["damage_conversion_shattered_mercy"] = 0,
        ["damage_conversion_rime_edge"] = 0,
        ["damage_conversion_remembered_hand"] = 0,
        ["damage_conversion_sidhe_arrow"] = 0,
        ["damage_conversion_stonefist_covenant"] = 0,
        ["damage_conversion_rimeglass_shot"] = 0,
        ["damage_conversion_ash_wound"] = 0,

        ["renewed_oath"] = 0,
    };

    /// <summary>
    /// A fixed array of 16 slots, so it never grows. Unset slots hold the element type's default
    /// value, and code filling it must stay within indexes 0 to 15.
    /// </summary>
    private readonly FortDamageConversionRule[] _activeDamageConversions =
        new FortDamageConversionRule[16];

    /// <summary>
    /// Seventeen passive upgrade ids, each starting at level 0, including the separate critical
    /// chance and critical damage entries.
    /// </summary>
    private readonly Dictionary<string, int> _passiveUpgradeLevels = new(StringComparer.Ordinal)
    {
        ["aoe_reach"] = 0,
        ["oath_damage"] = 0,
        ["oath_recovery"] = 0,
        ["champion_cadence"] = 0,
        ["projectile_force"] = 0,
        ["melee_pressure"] = 0,
        ["projectile_focus"] = 0,
        ["siege_focus"] = 0,
        ["spellcraft"] = 0,
        ["status_weaving"] = 0,
        ["physical_potency"] = 0,
        ["fire_potency"] = 0,
        ["frost_potency"] = 0,
        ["spirit_potency"] = 0,
        ["bleed_potency"] = 0,
        ["critical_chance"] = 0,
        ["critical_damage"] = 0,
    };

    /// <summary>
    /// Instance field initializers cannot use instance members, so `DefaultControlBindings()` is
    /// static. Each runtime instance gets the dictionary that call returns when the instance is
    /// constructed.
    /// </summary>
    private readonly Dictionary<ControlAction, Key> _controlBindings = DefaultControlBindings();
    /// <summary>
    /// Rebinding buttons keyed by control action. It starts empty and is filled only when those
    /// buttons are built.
    /// </summary>
    private readonly Dictionary<ControlAction, Button> _controlBindingButtons = new();
    private readonly List<Button> _fortUpgradeButtons = new();
    private readonly List<Button> _championUpgradeButtons = new();
    private readonly List<Button> _passiveUpgradeButtons = new();
    /// <summary>
    /// Ids of the fort upgrade choices currently on offer. The list is reused between offers, so
    /// old choices remain until it is cleared.
    /// </summary>
    private readonly List<string> _currentFortChoices = new();
    private readonly List<string> _currentChampionChoices = new();
    private readonly List<string> _currentPassiveChoices = new();
    /// <summary>
    /// Rarity rolled for each offered passive, keyed by upgrade id with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, PassiveRarity> _currentPassiveRarities = new(StringComparer.Ordinal);
    /// <summary>
    /// Fit scale for the upgrade panel, starting at 1 (unscaled).
    /// </summary>
    private float _upgradePanelFitScale = 1f;
    /// <summary>
    /// Evaluated at construction, so `Clans` must already hold at least one entry, or indexing
    /// element 0 throws before the constructor body runs.
    /// </summary>
    private ClanDefinition _clan = Clans[0];
    /// <summary>
    /// Godot's 2D y-axis points down, so adding (0, 120) places the player 120 units below the fort
    /// on screen. `Vector2.Up` is (0, -1), so the initial aim points up the screen.
    /// </summary>
    private Vector2 _playerPosition = FortPosition + new Vector2(0f, 120f);
    private Vector2 _aimDirection = Vector2.Up;
    private string _largestHitSource = string.Empty;

    /// <summary>
    /// Starts 260 units right of and 260 units below the fort.
    /// </summary>
    private Vector2 _wolfPackPosition = FortPosition + new Vector2(260f, 260f);
    /// <summary>
    /// Starts 280 units left of and 260 units below the fort, on the opposite side from the wolf
    /// pack.
    /// </summary>
    private Vector2 _drunkenWarriorPosition = FortPosition + new Vector2(-280f, 260f);
    /// <summary>
    /// Starts 360 units above the fort, since a negative y goes up the screen.
    /// </summary>
    private Vector2 _warriorFormationPosition = FortPosition + new Vector2(0f, -360f);

    /// <summary>
    /// Starts at -1 and is a plain int, so its meaning depends on how the signature is computed and
    /// compared elsewhere.
    /// </summary>
    private int _wallSegmentTopologySignature = -1;
    /// <summary>
    /// Starts at -999 and is stored as a wave number. `_gateRefusesDeathUsedWave` starts at the
    /// same value.
    /// </summary>
    private int _kingEveryStoneLastWave = -999;

    /// <summary>
    /// Named effect timers in double precision, keyed ordinally by effect id.
    /// </summary>
    private readonly Dictionary<string, double> _effectTimers = new(StringComparer.Ordinal);
    /// <summary>
    /// Damage per source for the whole run. `_waveDamageBySource` keeps the same kind of totals for
    /// the current wave only.
    /// </summary>
    private readonly Dictionary<string, float> _damageBySource = new(StringComparer.Ordinal);
    private readonly Dictionary<string, float> _waveDamageBySource = new(StringComparer.Ordinal);

    // Damage totals by type, by category, and by (source, type) and (source, category)
    // pairs, each kept for the whole run and for the current wave.
    private readonly Dictionary<FortDamageType, float> _damageByType = new();
    /// <summary>
    /// Current-wave counterpart of `_damageByType`. Enum keys use the default equality comparer, so
    /// no string comparer is needed.
    /// </summary>
    private readonly Dictionary<FortDamageType, float> _waveDamageByType = new();
    private readonly Dictionary<FortDamageCategory, float> _damageByCategory = new();
    private readonly Dictionary<FortDamageCategory, float> _waveDamageByCategory = new();
    /// <summary>
    /// Composite keys pair a source string with a damage type, so one source can hold a separate
    /// total for each type. Tuple keys use default string equality, which is also ordinal.
    /// </summary>
    private readonly Dictionary<(string Source, FortDamageType Type), float> _damageBySourceType = new();
    private readonly Dictionary<(string Source, FortDamageType Type), float> _waveDamageBySourceType = new();
    /// <summary>
    /// Same pairing as `_damageBySourceType`, but grouped by damage category.
    /// </summary>
    private readonly Dictionary<(string Source, FortDamageCategory Category), float> _damageBySourceCategory = new();
    private readonly Dictionary<(string Source, FortDamageCategory Category), float> _waveDamageBySourceCategory = new();
    /// <summary>
    /// The damage meter starts out showing sources, DPS and current-wave figures, because all three
    /// flags default to true.
    /// </summary>
    private bool _damageMeterShowsSources = true;
    private bool _damageMeterShowsDps = true;
    private bool _damageMeterCurrentWave = true;
    private float _uiScalePreference = 1f;
    /// <summary>
    /// Stored as an int, so game speed moves in whole-number steps and starts at normal (1).
    /// </summary>
    private int _gameSpeedMultiplier = 1;
    /// <summary>
    /// Default volume levels. Each channel (music, UI, combat, ambient) keeps its own value.
    /// </summary>
    private float _musicVolume = 0.82f;
    private float _uiVolume = 0.9f;
    private float _combatVolume = 0.86f;
    private float _ambientVolume = 0.7f;
    /// <summary>
    /// An empty id means no event is currently active.
    /// </summary>
    private string _currentEventId = string.Empty;
    private string _lastPanelTransitionKey = string.Empty;
    /// <summary>
    /// Starts at -99 and is a plain wave number.
    /// </summary>
    private int _lastEventWave = -99;
    /// <summary>
    /// Completion is tracked three ways, by event key, by event id and by id within the current
    /// cycle. Clearing the cycle set leaves the other two as they are.
    /// </summary>
    private readonly HashSet<string> _completedEventKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _completedEventIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _eventCycleCompletedIds = new(StringComparer.Ordinal);
    private string _currentRaidName = string.Empty;
    private string _lastRecruitmentText = string.Empty;
    private string _lastEventRewardText = string.Empty;
    private bool _showDamageNumbers = true;
    /// <summary>
    /// The default vow is the literal id "none" rather than an empty string, so this id must match
    /// whatever lookup treats it as no vow.
    /// </summary>
    private string _selectedVowId = "none";
    private string _musicKey = string.Empty;
    /// <summary>
    /// Timer for boss mechanics, starting at 3.0 in double precision.
    /// </summary>
    private double _bossMechanicTimer = 3.0;
    private string _lastRunXpBreakdown = string.Empty;
    /// <summary>
    /// Talent tree selection defaults to the id "global".
    /// </summary>
    private string _selectedTalentTreeId = "global";
    private string _wallBreachAlertText = string.Empty;
    /// <summary>
    /// Starts at the same -999 value as `_kingEveryStoneLastWave`.
    /// </summary>
    private int _gateRefusesDeathUsedWave = -999;
    /// <summary>
    /// Persistence and diagnostics are both on by default.
    /// </summary>
    private bool _persistenceEnabled = true;
    private bool _diagnosticsEnabled = true;
    /// <summary>
    /// Starts at -1, stored as a wave number.
    /// </summary>
    private int _diagnosticsLastWave = -1;
    /// <summary>
    /// Named-enemy fates waiting to be resolved. `_currentNamedEnemyFateChoices` holds the choices
    /// currently on offer.
    /// </summary>
    private readonly List<NamedEnemyFateState> _pendingNamedEnemyFates = new();
    private readonly List<string> _currentNamedEnemyFateChoices = new();
    /// <summary>
    /// Starts at -1 with a cap of 1. The pair records a wave number and the named-enemy cap that
    /// goes with it.
    /// </summary>
    private int _namedEnemyCapWave = -1;
    private int _namedEnemyCapThisWave = 1;
    /// <summary>
    /// Five spawn sequence counters, all starting at 0. The array length is fixed, so indexes must
    /// stay within 0 to 4.
    /// </summary>
    private readonly int[] _garrisonSpawnSequences = new int[5];
    private readonly List<EnemyState> _garrisonTargetScratch = new();

    // Ogham inscription state: eight socket slots, four inscription kinds.
    private readonly OghamInscriptionKind?[] _oghamInscriptions = new OghamInscriptionKind?[OghamSocketCount];

    /// <summary>Kind-keyed tablet reserve, one count per kind.</summary>
    private readonly Dictionary<OghamInscriptionKind, int> _oghamStoneInventory = new()
    {
        [OghamInscriptionKind.Ward] = 0,
        [OghamInscriptionKind.Spear] = 0,
        [OghamInscriptionKind.Hearth] = 0,
        [OghamInscriptionKind.Mist] = 0,
    };

    // Cached socket and kind card buttons.
    private readonly List<Button> _oghamSocketButtons = new();
    /// <summary>
    /// Kind card buttons keyed by inscription kind. Unlike `_oghamStoneInventory`, this dictionary
    /// starts empty until the buttons are cached.
    /// </summary>
    private readonly Dictionary<OghamInscriptionKind, Button> _oghamKindButtons = new();

    /// <summary>
    /// The list keeps order and allows duplicate run ids. The persisted set beside it holds each id
    /// once, using ordinal comparison.
    /// </summary>
    private readonly List<string> _rewardedRunIds = new();
    private readonly HashSet<string> _persistedRewardedRunIds = new(StringComparer.Ordinal);
    /// <summary>
    /// An empty id means no realm shift is active. `_lastRealmShiftWave` starts at -99, like
    /// `_lastEventWave`.
    /// </summary>
    private string _currentRealmShiftId = string.Empty;
    private int _lastRealmShiftWave = -99;
    /// <summary>
    /// As with events, realm shift completion is kept overall and per cycle in separate sets.
    /// </summary>
    private readonly HashSet<string> _completedRealmShiftIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _realmShiftCycleCompletedIds = new(StringComparer.Ordinal);
    private readonly List<RealmHazardState> _realmHazards = new();
    /// <summary>
    /// Scratch list for stragglers, reused rather than allocated on each pass.
    /// </summary>
    private readonly List<EnemyState> _realmStragglerScratch = new();
    /// <summary>
    /// The build card on the results screen starts expanded.
    /// </summary>
    private bool _resultBuildCardExpanded = true;
    /// <summary>
    /// Clan level before and after the last run, both starting at 1.
    /// </summary>
    private int _lastRunBeforeClanLevel = 1;
    private int _lastRunAfterClanLevel = 1;
    /// <summary>
    /// Detail text for each results card, starting empty until a run result fills it in.
    /// </summary>
    private string _resultBuildCardDetails = string.Empty;
    private string _resultDamageCardDetails = string.Empty;
    private string _resultOathsCardDetails = string.Empty;
    private string _resultDefeatCardDetails = string.Empty;

    // Pre-wave tactical scouting.
    private readonly List<Button> _scoutingChoiceButtons = new();
    private readonly List<PreWaveScoutingChoice> _currentScoutingChoices = new();
    /// <summary>
    /// -1 means no scouting wave is active. The choice id and text start empty.
    /// </summary>
    private int _activeScoutingWave = -1;
    private string _activeScoutingChoiceId = string.Empty;
    private string _lastScoutingChoiceText = string.Empty;

    /// <summary>
    /// Defaults to true.
    /// </summary>
    private bool _launcherPromotionSucceeded = true;
    /// <summary>
    /// The default text carries a BBCode colour tag, so it shows as coloured only in a
    /// RichTextLabel with BBCode enabled. Elsewhere the tag appears as literal text.
    /// </summary>
    private string _currentWaveEnemyProfileText = "[color=#8ea0a8]No wave enemy profile cached yet.[/color]";
    /// <summary>
    /// Boss vow state kept alongside the current vow choices and an alert string that starts empty.
    /// </summary>
    private readonly List<BossVowState> _bossVows = new();
    private readonly List<string> _currentBossVowChoices = new();
    private string _bossVowAlertText = string.Empty;
}
