/*
 * Keeps a fixed catalogue of damage sources as public static fields and indexes them by display
 * name, so text recorded at runtime can be turned back into its id, category and type. Each field
 * is built once, when the class is first touched. The lookup table is then filled by reflection
 * over those same fields, so adding a source only means adding a field. Fields given just a type
 * go through the record's short constructor, while fields that name a category keep that category
 * and type exactly as written. Because a definition converts implicitly to its display name, a
 * field can be handed to any API that takes the source as a string and later found again through
 * TryGet.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace MelreDex.Runtime;

/// <summary>
/// A named damage source: a snake_case id, the display name players see (and the runtime records
/// damage under), and the damage profile it deals.
/// </summary>
internal sealed record FortDamageSourceDefinition(string Id, string DisplayName, FortDamageCategory Category, FortDamageType DamageType)
{
    /// <summary>
    /// Without a category the type is read as a legacy type, so Melee, Projectile and Siege become
    /// Physical damage of that category and Fire, Frost, Spirit and Bleed take their default category.
    /// </summary>
    public FortDamageSourceDefinition(string id, string displayName, FortDamageType damageType)
        : this(id, displayName, FortDamageProfile.LegacyCategory(damageType), FortDamageProfile.NormalizeType(damageType))
    {
    }

    /// <summary>
    /// Stands for its display name wherever a source is passed as text.
    /// </summary>
    public static implicit operator string(FortDamageSourceDefinition source) => source.DisplayName;
}

/// <summary>
/// Holds public static readonly definitions plus the lookup built from them. Any public static
/// field of the definition type declared here is picked up by the table, whatever its name, and a
/// public static field of any other type is ignored.
/// </summary>
internal static class FortDefenseDamageSources
{
    /// <summary>
    /// Resolves the text a source was recorded under back to its definition. The match is exact and
    /// case-sensitive, so "burn" does not find Burn, and "Sidhe Mist" without the accent does not
    /// find Sídhe Mist. Lookup is by display name only: passing an id such as "fifth_peace_choir"
    /// returns false, even though Choir of the Fifth Peace carries that id.
    /// </summary>
    public static bool TryGet(string displayName, out FortDamageSourceDefinition definition)
    {
        // On a miss the out value is null and false is returned. A null name makes the underlying
        // Dictionary throw ArgumentNullException rather than return false. If this is the first
        // use of the class, it also runs static initialization, so a failure while building the
        // table surfaces here as a TypeInitializationException.
        return ByDisplayName.TryGetValue(displayName, out definition);
    }

    /// <summary>
    /// Fields are initialized in the order written, top to bottom, before ByDisplayName at the end
    /// reads them. This entry passes only a type, so its category comes from the record's short
    /// constructor. Compare Burn below, which names Status explicitly alongside Fire.
    /// </summary>
    public static readonly FortDamageSourceDefinition AreaEffects = new FortDamageSourceDefinition("area_effects", "Area Effects", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition AncestorShrine = new FortDamageSourceDefinition("ancestor_shrine", "Ancestor Shrine", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition AncestorSpirits = new FortDamageSourceDefinition("ancestor_spirits", "Ancestor Spirits", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition BannerRedSnow = new FortDamageSourceDefinition("banner_red_snow", "Banner of Red Snow", FortDamageType.Bleed);
    /// <summary>
    /// Naming a category pins both halves of the profile as written: Black Ice Kill-Zone is Status
    /// with Frost. Frostroot Thicket, which passes Frost alone, instead takes whatever default
    /// category the short constructor gives Frost.
    /// </summary>
    public static readonly FortDamageSourceDefinition BlackIceKillZone = new FortDamageSourceDefinition("black_ice_kill_zone", "Black Ice Kill-Zone", FortDamageCategory.Status, FortDamageType.Frost);
    /// <summary>
    /// The same Frost type sits in different categories: Siege here, Status for Kill-Zone just
    /// above, Melee for Frost-Bitten Fangs and Projectile for Rime-Spear Shafts. Code that groups
    /// damage should read Category and DamageType separately rather than infer one from the other.
    /// </summary>
    public static readonly FortDamageSourceDefinition BlackIceEngine = new FortDamageSourceDefinition("black_ice_engine", "Black-Ice Engine", FortDamageCategory.Siege, FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition BlackthornStakes = new FortDamageSourceDefinition("blackthorn_stakes", "Blackthorn Stakes", FortDamageCategory.Siege, FortDamageType.Bleed);
    /// <summary>
    /// Bleed and Bleed Critical are separate entries with distinct display names, so their damage
    /// is recorded and looked up apart even though both pass the same type.
    /// </summary>
    public static readonly FortDamageSourceDefinition Bleed = new FortDamageSourceDefinition("bleed", "Bleed", FortDamageType.Bleed);
    public static readonly FortDamageSourceDefinition BleedCritical = new FortDamageSourceDefinition("bleed_critical", "Bleed Critical", FortDamageType.Bleed);
    public static readonly FortDamageSourceDefinition BloodOathBurst = new FortDamageSourceDefinition("blood_oath_burst", "Blood Oath Burst", FortDamageType.Bleed);
    /// <summary>
    /// Legacy Melee passed alone becomes Melee-category damage through the short constructor, so
    /// Boar-Tusk Bulwark's DamageType reads Physical, not Melee.
    /// </summary>
    public static readonly FortDamageSourceDefinition BoarTuskBulwark = new FortDamageSourceDefinition("boar_tusk_bulwark", "Boar-Tusk Bulwark", FortDamageType.Melee);
    public static readonly FortDamageSourceDefinition BossVowWallThorns = new FortDamageSourceDefinition("boss_vow_wall_thorns", "Boss Vow Wall-Thorns", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition BrigidsThaw = new FortDamageSourceDefinition("brigids_thaw", "Brigid's Thaw", FortDamageCategory.Status, FortDamageType.Fire);
    public static readonly FortDamageSourceDefinition Burn = new FortDamageSourceDefinition("burn", "Burn", FortDamageCategory.Status, FortDamageType.Fire);
    public static readonly FortDamageSourceDefinition CarrionFeast = new FortDamageSourceDefinition("carrion_feast", "Carrion Feast", FortDamageType.Projectile);
    public static readonly FortDamageSourceDefinition ChainArrows = new FortDamageSourceDefinition("chain_arrows", "Chain Arrows", FortDamageType.Projectile);
    public static readonly FortDamageSourceDefinition ChampionProjectiles = new FortDamageSourceDefinition("champion_projectiles", "Champion Projectiles", FortDamageType.Projectile);
    /// <summary>
    /// The id does not follow the field name's word order: the field is ChoirFifthPeace, the id
    /// fifth_peace_choir and the name Choir of the Fifth Peace. Only the display name is a table
    /// key. Ids and field names can therefore change without affecting TryGet, but changing a
    /// display name changes what recorded text resolves to.
    /// </summary>
    public static readonly FortDamageSourceDefinition ChoirFifthPeace = new FortDamageSourceDefinition("fifth_peace_choir", "Choir of the Fifth Peace", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition ColdIronForge = new FortDamageSourceDefinition("cold_iron_forge", "Cold Iron Forge", FortDamageCategory.Siege, FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition DeathOgham = new FortDamageSourceDefinition("death_ogham", "Death Ogham", FortDamageType.Spirit);
    /// <summary>
    /// Defensive Traps passes legacy Siege alone, so it becomes Physical damage of the Siege
    /// category. Blackthorn Stakes, by contrast, pairs Siege with Bleed.
    /// </summary>
    public static readonly FortDamageSourceDefinition DefensiveTraps = new FortDamageSourceDefinition("defensive_traps", "Defensive Traps", FortDamageType.Siege);
    public static readonly FortDamageSourceDefinition DrivingRain = new FortDamageSourceDefinition("driving_rain", "Driving Rain", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition DrunkenBard = new FortDamageSourceDefinition("drunken_bard", "Drunken Bard", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition DrunkenWarrior = new FortDamageSourceDefinition("drunken_warrior", "Drunken Warrior", FortDamageType.Melee);
    public static readonly FortDamageSourceDefinition Druids = new FortDamageSourceDefinition("druids", "Druids", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition DruidsDeepGrove = new FortDamageSourceDefinition("deep_grove", "Druids of the Deep Grove", FortDamageType.Spirit);
    /// <summary>
    /// Ember Feint puts Fire in the Melee category, a pairing spelled out here rather than left to
    /// Fire's default category.
    /// </summary>
    public static readonly FortDamageSourceDefinition EmberFeint = new FortDamageSourceDefinition("ember_feint", "Ember Feint", FortDamageCategory.Melee, FortDamageType.Fire);
    public static readonly FortDamageSourceDefinition EventFinalRush = new FortDamageSourceDefinition("event_final_rush", "Event Final Rush", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition FireCritical = new FortDamageSourceDefinition("fire_critical", "Fire Critical", FortDamageCategory.Status, FortDamageType.Fire);
    public static readonly FortDamageSourceDefinition FireCriticalEmber = new FortDamageSourceDefinition("fire_critical_ember", "Fire Critical Ember", FortDamageCategory.Status, FortDamageType.Fire);
    /// <summary>
    /// Ids starting with talent_ are ordinary entries to this class; nothing here treats the prefix
    /// specially.
    /// </summary>
    public static readonly FortDamageSourceDefinition FifthPeaceCrown = new FortDamageSourceDefinition("talent_fifth_peace_crown", "Crown of the Fifth Peace", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition FalseBlameExposed = new FortDamageSourceDefinition("talent_false_blame_exposed", "False Blame Exposed", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition FirePit = new FortDamageSourceDefinition("fire_pit", "Fire Pit", FortDamageCategory.Status, FortDamageType.Fire);
    /// <summary>
    /// Flail Aura writes Melee with Physical directly. Under the short constructor's legacy rule,
    /// passing Melee alone would reach the same pair.
    /// </summary>
    public static readonly FortDamageSourceDefinition FlailAura = new FortDamageSourceDefinition("flail_aura", "Flail Aura", FortDamageCategory.Melee, FortDamageType.Physical);
    public static readonly FortDamageSourceDefinition ForgeBrazier = new FortDamageSourceDefinition("forge_brazier", "Forge Brazier", FortDamageCategory.Siege, FortDamageType.Fire);
    public static readonly FortDamageSourceDefinition ForgeUnbrokenDawn = new FortDamageSourceDefinition("unbroken_forge", "Forge of Unbroken Dawn", FortDamageType.Fire);
    public static readonly FortDamageSourceDefinition ForgeOfNames = new FortDamageSourceDefinition("talent_forge_of_names", "Forge of Names", FortDamageCategory.Siege, FortDamageType.Fire);
    public static readonly FortDamageSourceDefinition FreezeBite = new FortDamageSourceDefinition("freeze_bite", "Freeze Bite", FortDamageCategory.Status, FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition FrostrootThicket = new FortDamageSourceDefinition("frostroot_thicket", "Frostroot Thicket", FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition FrostBittenFangs = new FortDamageSourceDefinition("frost_bitten_fangs", "Frost-Bitten Fangs", FortDamageCategory.Melee, FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition GreatForge = new FortDamageSourceDefinition("great_forge", "Great Forge", FortDamageCategory.Siege, FortDamageType.Fire);
    public static readonly FortDamageSourceDefinition HundredBlowsEcho = new FortDamageSourceDefinition("hundred_blows_echo", "Hundred Blows Echo", FortDamageType.Melee);
    public static readonly FortDamageSourceDefinition HailDrownedStars = new FortDamageSourceDefinition("drowned_stars_hail", "Hail of the Drowned Stars", FortDamageCategory.Projectile, FortDamageType.Frost);
    /// <summary>
    /// Display names must be unique across every field. ToDictionary throws ArgumentException on a
    /// duplicate key, which fails the whole class's static initialization and leaves every member
    /// unusable, not just the clashing pair. Ids are not checked anywhere here, so a repeated id
    /// would go unnoticed.
    /// </summary>
    public static readonly FortDamageSourceDefinition KillGate = new FortDamageSourceDefinition("kill_gate", "Kill-Gate", FortDamageType.Siege);
    public static readonly FortDamageSourceDefinition LakeBreaksSilence = new FortDamageSourceDefinition("lake_breaks_silence", "The Lake Breaks Its Silence", FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition LakeRemembersWinter = new FortDamageSourceDefinition("lake_remembers_winter", "The Lake Remembers Winter", FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition LakeShatterWord = new FortDamageSourceDefinition("lake_shatter_word", "Lake-Shatter Word", FortDamageType.Frost);
    /// <summary>
    /// The plain Melee, Troops, Warriors and Spearmen entries all pass legacy Melee alone. Each is
    /// recorded as its own source but shares the same Melee-category, Physical profile.
    /// </summary>
    public static readonly FortDamageSourceDefinition Melee = new FortDamageSourceDefinition("melee", "Melee", FortDamageType.Melee);
    public static readonly FortDamageSourceDefinition MeleeCriticalCleave = new FortDamageSourceDefinition("melee_critical_cleave", "Melee Critical Cleave", FortDamageType.Melee);
    public static readonly FortDamageSourceDefinition MemorySpirits = new FortDamageSourceDefinition("memory_spirits", "Memory Spirits", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition MistBetweenBlows = new FortDamageSourceDefinition("mist_between_blows", "Mist Between Blows", FortDamageType.Melee);
    public static readonly FortDamageSourceDefinition MistSlungStones = new FortDamageSourceDefinition("mist_slung_stones", "Mist-Slung Stones", FortDamageType.Projectile);
    public static readonly FortDamageSourceDefinition MirrorDrownedMoon = new FortDamageSourceDefinition("drowned_moon_mirror", "Mirror of the Drowned Moon", FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition MoraleFeast = new FortDamageSourceDefinition("morale_feast", "Morale Feast", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition MurderHoles = new FortDamageSourceDefinition("murder_holes", "Murder Holes", FortDamageType.Siege);
    public static readonly FortDamageSourceDefinition NamedAllyBurn = new FortDamageSourceDefinition("named_ally_burn", "Spared Named Enemy Burn", FortDamageCategory.Status, FortDamageType.Fire);
    public static readonly FortDamageSourceDefinition NamedAllyBleed = new FortDamageSourceDefinition("named_ally_bleed", "Spared Named Enemy Bleed", FortDamageType.Bleed);
    public static readonly FortDamageSourceDefinition NinthWaveUndertow = new FortDamageSourceDefinition("ninth_wave_undertow", "Ninth Wave Undertow", FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition OghamSealedOutworks = new FortDamageSourceDefinition("ogham_sealed_outworks", "Ogham-Sealed Outworks", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition OghamSpearRoad = new FortDamageSourceDefinition("ogham_spear_road", "Ogham Spear Road", FortDamageType.Siege);
    public static readonly FortDamageSourceDefinition OghamHoarfrostWord = new FortDamageSourceDefinition("ogham_hoarfrost_word", "Ogham Hoarfrost Word", FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition OghamWithoutEnd = new FortDamageSourceDefinition("ogham_without_end", "Ogham Without End", FortDamageType.Fire);
    public static readonly FortDamageSourceDefinition OathSpears = new FortDamageSourceDefinition("oath_spears", "Oath Spears", FortDamageType.Siege);
    public static readonly FortDamageSourceDefinition OathstoneBastion = new FortDamageSourceDefinition("talent_oathstone_bastion", "Oathstone Bastion", FortDamageType.Siege);
    public static readonly FortDamageSourceDefinition PackPounce = new FortDamageSourceDefinition("pack_pounce", "Pack Pounce", FortDamageType.Melee);
    /// <summary>
    /// The critical entries are distinct sources by name. Fire Critical and Fire Critical Ember
    /// name Status explicitly; Bleed, Melee, Projectile, Siege and Spirit criticals pass a type
    /// alone.
    /// </summary>
    public static readonly FortDamageSourceDefinition ProjectileCriticalRicochet = new FortDamageSourceDefinition("projectile_critical_ricochet", "Projectile Critical Ricochet", FortDamageType.Projectile);
    public static readonly FortDamageSourceDefinition PiercingWatchtower = new FortDamageSourceDefinition("piercing_watchtower", "Piercing Watchtower", FortDamageType.Projectile);
    public static readonly FortDamageSourceDefinition PiercingOathSpears = new FortDamageSourceDefinition("piercing_oath_spears", "Piercing Oath Spears", FortDamageType.Siege);
    public static readonly FortDamageSourceDefinition RavenFlock = new FortDamageSourceDefinition("raven_flock", "Raven Flock", FortDamageType.Projectile);
    public static readonly FortDamageSourceDefinition RavenOmen = new FortDamageSourceDefinition("raven_omen", "Raven Omen", FortDamageType.Projectile);
    public static readonly FortDamageSourceDefinition RealmClosure = new FortDamageSourceDefinition("realm_closure", "Realm Closure", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition RedBranchRite = new FortDamageSourceDefinition("red_branch_rite", "Red Branch Rite", FortDamageCategory.Status, FortDamageType.Bleed);
    public static readonly FortDamageSourceDefinition RedAnvilBellows = new FortDamageSourceDefinition("red_anvil_bellows", "Red-Anvil Bellows", FortDamageCategory.Siege, FortDamageType.Fire);
    public static readonly FortDamageSourceDefinition RimeSpearShafts = new FortDamageSourceDefinition("rime_spear_shafts", "Rime-Spear Shafts", FortDamageCategory.Projectile, FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition SacredOgham = new FortDamageSourceDefinition("sacred_ogham", "Sacred Ogham", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition SallyGates = new FortDamageSourceDefinition("sally_gates", "Sally Gates", FortDamageType.Siege);
    public static readonly FortDamageSourceDefinition ShatteredMercy = new FortDamageSourceDefinition("shattered_mercy", "Shattered Mercy", FortDamageCategory.Status, FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition ShatteringStones = new FortDamageSourceDefinition("shattering_stones", "Shattering Stones", FortDamageType.Projectile);
    public static readonly FortDamageSourceDefinition ShatterVow = new FortDamageSourceDefinition("talent_shatter_vow", "Shatter Vow", FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition ShieldWall = new FortDamageSourceDefinition("shield_wall", "Shield Wall", FortDamageType.Melee);
    public static readonly FortDamageSourceDefinition SiegeCriticalStagger = new FortDamageSourceDefinition("siege_critical_stagger", "Siege Critical Stagger", FortDamageType.Siege);
    /// <summary>
    /// Display names with accented letters, such as Sídhe, match only when the caller's string
    /// carries the same characters. The ordinal comparer compares UTF-16 code units with no case or
    /// accent folding, so a differently composed í would not match.
    /// </summary>
    public static readonly FortDamageSourceDefinition SidheFogBell = new FortDamageSourceDefinition("sidhe_fog_bell", "Sídhe Fog Bell", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition SidheMist = new FortDamageSourceDefinition("sidhe_mist", "Sídhe Mist", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition Slingers = new FortDamageSourceDefinition("slingers", "Slingers", FortDamageType.Projectile);
    public static readonly FortDamageSourceDefinition SpearBlizzard = new FortDamageSourceDefinition("spear_blizzard", "Spear Blizzard", FortDamageCategory.Projectile, FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition Spearmen = new FortDamageSourceDefinition("spearmen", "Spearmen", FortDamageType.Melee);
    public static readonly FortDamageSourceDefinition SpearWallThrust = new FortDamageSourceDefinition("spear_wall_thrust", "Spear-Wall Thrust", FortDamageType.Melee);
    public static readonly FortDamageSourceDefinition SpikeDitch = new FortDamageSourceDefinition("spike_ditch", "Spike Ditch", FortDamageCategory.Siege, FortDamageType.Bleed);
    public static readonly FortDamageSourceDefinition SteadyRivet = new FortDamageSourceDefinition("steady_rivet", "Steady Rivet", FortDamageCategory.Siege, FortDamageType.Fire);
    public static readonly FortDamageSourceDefinition SpiritCriticalEcho = new FortDamageSourceDefinition("spirit_critical_echo", "Spirit Critical Echo", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition SplitArrows = new FortDamageSourceDefinition("split_arrows", "Split Arrows", FortDamageType.Projectile);
    public static readonly FortDamageSourceDefinition SplitShatterSmoke = new FortDamageSourceDefinition("split_shatter_smoke", "Split Shatter Smoke", FortDamageCategory.Status, FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition StonebreakerGeis = new FortDamageSourceDefinition("stonebreaker_geis", "Stonebreaker Geis", FortDamageType.Melee);
    public static readonly FortDamageSourceDefinition StonefallChorus = new FortDamageSourceDefinition("stonefall_chorus", "Stonefall Chorus", FortDamageType.Projectile);
    /// <summary>
    /// Storm Volley pairs Spirit with Projectile, while most Spirit entries here pass the type
    /// alone and take its default category.
    /// </summary>
    public static readonly FortDamageSourceDefinition StormVolley = new FortDamageSourceDefinition("storm_volley", "Storm Volley", FortDamageCategory.Projectile, FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition SunRitual = new FortDamageSourceDefinition("sun_ritual", "Sun Ritual", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition TerrainKillZone = new FortDamageSourceDefinition("terrain_kill_zone", "Terrain Kill-Zone", FortDamageType.Siege);
    /// <summary>
    /// Thermal Shatter comes as two entries, one per element. Each has its own display name, so the
    /// Fire and Frost halves are recorded and resolved apart.
    /// </summary>
    public static readonly FortDamageSourceDefinition ThermalShatterFire = new FortDamageSourceDefinition("thermal_shatter_fire", "Thermal Shatter: Fire", FortDamageCategory.Status, FortDamageType.Fire);
    public static readonly FortDamageSourceDefinition ThermalShatterFrost = new FortDamageSourceDefinition("thermal_shatter_frost", "Thermal Shatter: Frost", FortDamageCategory.Status, FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition GateRefusesDeath = new FortDamageSourceDefinition("gate_refuses_death", "The Gate Refuses Death", FortDamageType.Siege);
    public static readonly FortDamageSourceDefinition StormHasName = new FortDamageSourceDefinition("named_storm", "The Storm Has a Name", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition ThornDebt = new FortDamageSourceDefinition("thorn_debt", "Thorn Debt", FortDamageType.Bleed);
    public static readonly FortDamageSourceDefinition ThornCurrent = new FortDamageSourceDefinition("thorn_current", "Thorn Current", FortDamageCategory.Status, FortDamageType.Bleed);
    public static readonly FortDamageSourceDefinition ThornWovenWalls = new FortDamageSourceDefinition("thorn_woven_walls", "Thorn-Woven Walls", FortDamageCategory.Siege, FortDamageType.Bleed);
    public static readonly FortDamageSourceDefinition ThousandStones = new FortDamageSourceDefinition("thousand_stones", "Stones of the Thousand Hands", FortDamageType.Projectile);
    public static readonly FortDamageSourceDefinition ThreeForgesWatching = new FortDamageSourceDefinition("three_forges_watching", "Three Forges Watching", FortDamageCategory.Siege, FortDamageType.Fire);
    public static readonly FortDamageSourceDefinition Thunderstorm = new FortDamageSourceDefinition("thunderstorm", "Thunderstorm", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition TideChannel = new FortDamageSourceDefinition("tide_channel", "Tide Channel", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition TideTalent = new FortDamageSourceDefinition("talent_drowned_gate", "Drowned Gate Memory", FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition TideGate = new FortDamageSourceDefinition("tide_gate", "Tide Gate", FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition TrailForgeFire = new FortDamageSourceDefinition("trail_forge_fire", "Trail of Forge-Fire", FortDamageCategory.Status, FortDamageType.Fire);
    /// <summary>
    /// Trail of Sídhe Mist is Status with Spirit, distinct from Sídhe Mist, which passes Spirit
    /// alone; the two are separate keys.
    /// </summary>
    public static readonly FortDamageSourceDefinition TrailSidheMist = new FortDamageSourceDefinition("trail_sidhe_mist", "Trail of Sídhe Mist", FortDamageCategory.Status, FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition Troops = new FortDamageSourceDefinition("troops", "Troops", FortDamageType.Melee);
    public static readonly FortDamageSourceDefinition WallRemembers = new FortDamageSourceDefinition("wall_remembers", "The Wall That Remembers", FortDamageType.Siege);
    public static readonly FortDamageSourceDefinition FifthBreathEcho = new FortDamageSourceDefinition("fifth_breath_echo", "Fifth Breath Echo", FortDamageType.Spirit);
    public static readonly FortDamageSourceDefinition WoundKeepsCount = new FortDamageSourceDefinition("wound_keeps_count", "The Wound Keeps Count", FortDamageType.Bleed);
    public static readonly FortDamageSourceDefinition Warriors = new FortDamageSourceDefinition("warriors", "Warriors", FortDamageType.Melee);
    public static readonly FortDamageSourceDefinition WarriorCleave = new FortDamageSourceDefinition("warrior_cleave", "Warrior Cleave", FortDamageType.Melee);
    public static readonly FortDamageSourceDefinition Watchtower = new FortDamageSourceDefinition("watchtower", "Watchtower", FortDamageType.Projectile);
    public static readonly FortDamageSourceDefinition WinterChill = new FortDamageSourceDefinition("winter_chill", "Winter Chill", FortDamageCategory.Status, FortDamageType.Frost);
    public static readonly FortDamageSourceDefinition WinterEngine = new FortDamageSourceDefinition("winter_engine", "Winter Engine", FortDamageCategory.Siege, FortDamageType.Frost);
    /// <summary>
    /// Wolf-Winter Hunt is the last definition. New fields can go anywhere above ByDisplayName, but
    /// a definition placed after it would break initialization.
    /// </summary>
    public static readonly FortDamageSourceDefinition WolfWinterHunt = new FortDamageSourceDefinition("wolf_winter_hunt", "Wolf-Winter Hunt", FortDamageCategory.Melee, FortDamageType.Frost);

    /// <summary>
    /// Built by reflection once, during static initialization. GetFields returns every public
    /// static field, and the Where keeps those whose declared type is exactly
    /// FortDamageSourceDefinition. GetValue(null) reads each static value, and ToDictionary keys
    /// them by display name with ordinal comparison. This works only because static initializers
    /// run in textual order and this property comes last. A definition declared below it would
    /// still be null here, so reading DisplayName would throw and fail the type initializer. The
    /// property's own backing field is private, so GetFields with Public never returns it.
    /// </summary>
    public static IReadOnlyDictionary<string, FortDamageSourceDefinition> ByDisplayName { get; } = 
        typeof(FortDefenseDamageSources).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(field => field.FieldType == typeof(FortDamageSourceDefinition))
            .Select(field => (FortDamageSourceDefinition)field.GetValue(null)!)
            .ToDictionary(source => source.DisplayName, source => source, StringComparer.Ordinal);
}
