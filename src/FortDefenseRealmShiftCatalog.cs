/*
 * Holds the fixed data for realm shifts: five realms with their display text, tint and effect and
 * audio keys, one spawn profile per realm, five enemies per realm and four rewards per realm. Two
 * ordinal dictionaries, keyed by realm id and by reward id, are built from the arrays when the
 * type initializes, so id lookups avoid scanning. SpawnProfile instead scans its short list and
 * falls back to the first profile. Field order matters, because C# runs static initializers in
 * textual order and each map reads data declared above it. No member of this class writes to the
 * data after initialization.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace MelreDex.Runtime;

/// <summary>
/// Static and internal, so the tables are shared by the whole assembly and built once, on first use
/// of the type.
/// </summary>
internal static class FortDefenseRealmShiftCatalog
{
	/// <summary>
	/// Plain wave-number thresholds. This class only publishes them and applies none of them
	/// itself.
	/// </summary>
	public const int FirstEligibleWave = 17;
	/// <summary>
	/// Wave number paired with FirstEligibleWave; with the values shown it is six waves later (23 -
	/// 17).
	/// </summary>
	public const int FirstGuaranteedWindowEnd = 23;
	/// <summary>
	/// A count of waves, exposed for callers; no member here reads it.
	/// </summary>
	public const int SpecialWaveCooldown = 5;
	/// <summary>
	/// Every id in Rewards starts with this prefix, but IsRealmReward and TryGetReward never check
	/// it. Membership comes only from the reward map, so a new id with this prefix still needs an
	/// entry in Rewards.
	/// </summary>
	public const string RewardPrefix = "realm_echo_";

	/// <summary>
	/// Each entry passes the id first, then the display name, four lines of player text, a Godot
	/// Color (RGBA floats from 0 to 1) and ten resource keys. The alphas here stay between 0.34 and
	/// 0.36, while enemy colors use full alpha. Every entry except red_anvil_threshold names its
	/// upgrade key with the realm id plus ".echo"; that one uses ".banked_embers", the same key as
	/// its first reward.
	/// </summary>
	private static readonly RealmDefinition[] RealmDefinitions =
	[
		new(
			"sidhe_mound",
			"Sidhe Mound",
			"The green-white mound opens under the fort. Glamour hides the enemy's intent until the names are spoken aloud.",
			"Sidhe enemies take less Projectile damage but take more Spirit damage and extra damage while Exposed.",
			"Glamour hazards expose enemies caught in the mound's light while sidhe movement stays sharp.",
			"Expose, Spirit damage, champion speed, and allied technique echoes.",
			new Color(0.56f, 0.88f, 0.64f, 0.34f),
			"realm.sidhe_mound.overlay",
			"vfx.realm.sidhe_mound.rift",
			"vfx.realm.sidhe_mound.hazard",
			"vfx.realm.sidhe_mound.boss_cast",
			"upgrade.realm.sidhe_mound.echo",
			"realm.sidhe_mound.enter",
			"realm.sidhe_mound.loop",
			"realm.sidhe_mound.hazard",
			"realm.sidhe_mound.reward",
			"realm.sidhe_mound.boss_cast"),
		new(
			"drowned_sea_road",
			"Drowned Sea-Road",
			"A road of drowned stones rises beneath the walls. The tide brings enemies where no road should be.",
			"Drowned enemies arrive in tide batches with Frost damage, while undertow hazards spread Mist and Chill.",
			"Undertow lanes slow defenders and chill enemies caught in the pull.",
			"Mist, Chill, Projectile, tide, and repair synergies.",
			new Color(0.15f, 0.50f, 0.78f, 0.36f),
			"realm.drowned_sea_road.overlay",
			"vfx.realm.drowned_sea_road.rift",
			"vfx.realm.drowned_sea_road.hazard",
			"vfx.realm.drowned_sea_road.boss_cast",
			"upgrade.realm.drowned_sea_road.echo",
			"realm.drowned_sea_road.enter",
			"realm.drowned_sea_road.loop",
			"realm.drowned_sea_road.hazard",
			"realm.drowned_sea_road.reward",
			"realm.drowned_sea_road.boss_cast"),
		new(
			"blackthorn_grove",
			"Blackthorn Grove",
			"Blackthorn roots knot around the fort. Every broken promise grows a sharper thorn.",
			"Thorn enemies punish static troop fronts and turn wall attacks into Bleed and Fracture bursts.",
			"Briar snares root troop fronts and mark wall lanes with thorn debt.",
			"Bleed, Fracture, wall thorns, and trap kill-zones.",
			new Color(0.78f, 0.12f, 0.12f, 0.34f),
			"realm.blackthorn_grove.overlay",
			"vfx.realm.blackthorn_grove.rift",
			"vfx.realm.blackthorn_grove.hazard",
			"vfx.realm.blackthorn_grove.boss_cast",
			"upgrade.realm.blackthorn_grove.echo",
			"realm.blackthorn_grove.enter",
			"realm.blackthorn_grove.loop",
			"realm.blackthorn_grove.hazard",
			"realm.blackthorn_grove.reward",
			"realm.blackthorn_grove.boss_cast"),
		new(
			"fomorian_shore",
			"Fomorian Shore",
			"An ash-red shore grinds against the walls. Something vast watches from the broken surf.",
			"Fomorian shore enemies deal heavy Siege damage, resist Fire, and take extra Siege damage.",
			"Chaos breakers create short-lived ash-fire hazard patches.",
			"Siege damage, boss damage, Fire and Frost bonuses, and high-risk rewards.",
			new Color(0.95f, 0.32f, 0.16f, 0.34f),
			"realm.fomorian_shore.overlay",
			"vfx.realm.fomorian_shore.rift",
			"vfx.realm.fomorian_shore.hazard",
			"vfx.realm.fomorian_shore.boss_cast",
			"upgrade.realm.fomorian_shore.echo",
			"realm.fomorian_shore.enter",
			"realm.fomorian_shore.loop",
			"realm.fomorian_shore.hazard",
			"realm.fomorian_shore.reward",
			"realm.fomorian_shore.boss_cast"),
		new(
			"red_anvil_threshold",
			"Red-Anvil Threshold",
			"The red anvil wakes beneath the walls. Every coal asks what it is allowed to consume.",
			"Red-Anvil enemies carry controlled oath-fire; Burn damage rises, and victory can bank that flame as a Realm Echo.",
			"Bellows gusts stoke burning hazard patches and punish clustered enemies with short, hot bursts.",
			"Fire, Burn, forge-hearth repair, and controlled risk.",
			new Color(1f, 0.36f, 0.08f, 0.34f),
			"realm.red_anvil_threshold.overlay",
			"vfx.realm.red_anvil_threshold.rift",
			"vfx.realm.red_anvil_threshold.hazard",
			"vfx.realm.red_anvil_threshold.boss_cast",
			"upgrade.realm.red_anvil_threshold.banked_embers",
			"realm.red_anvil_threshold.enter",
			"realm.red_anvil_threshold.loop",
			"realm.red_anvil_threshold.hazard",
			"realm.red_anvil_threshold.reward",
			"realm.red_anvil_threshold.boss_cast")
	];

	/// <summary>
	/// Declared after RealmDefinitions on purpose. If this line moved above the array,
	/// BuildRealmMap would run while the array is still null and fail on the foreach during type
	/// initialization.
	/// </summary>
	private static readonly Dictionary<string, RealmDefinition> RealmById = BuildRealmMap();

	/// <summary>
	/// Expression-bodied, so each read hands back the same array as a read-only list in catalog
	/// order, not a copy.
	/// </summary>
	public static IReadOnlyList<RealmDefinition> Realms => RealmDefinitions;
	/// <summary>
	/// One profile per realm, in the same order as RealmDefinitions. SpawnProfile matches on the
	/// first argument, the realm id. The fourth argument is 32f in all five entries.
	/// </summary>
	public static IReadOnlyList<RealmSpawnProfile> SpawnProfiles { get; } =
	[
		new("sidhe_mound", 0.72f, 9f, 32f, 0.82),
		new("drowned_sea_road", 0.78f, 8f, 32f, 0.90),
		new("blackthorn_grove", 0.76f, 7f, 32f, 0.86),
		new("fomorian_shore", 0.70f, 6f, 32f, 0.82),
		new("red_anvil_threshold", 0.74f, 8f, 32f, 0.84)
	];

	/// <summary>
	/// Strict lookup. An id that is not in the map throws KeyNotFoundException, and a null id
	/// throws ArgumentNullException. Matching is ordinal, so case must match exactly: "Sidhe_Mound"
	/// fails.
	/// </summary>
	public static RealmDefinition GetRealm(string id)
	{
		return RealmById[id];
	}

	/// <summary>
	/// Non-throwing form for unknown ids. It returns false and leaves realm at its default. A null
	/// id still throws, because Dictionary rejects null keys.
	/// </summary>
	public static bool TryGetRealm(string id, out RealmDefinition realm)
	{
		return RealmById.TryGetValue(id, out realm);
	}

	/// <summary>
	/// Looks up by a linear scan rather than a map. With five entries the cost is small, but it
	/// grows with each realm added.
	/// </summary>
	public static RealmSpawnProfile SpawnProfile(string realmId)
	{
		// Compares with the string == operator, which is ordinal and case-sensitive like the maps.
		// A null realmId simply matches nothing here and does not throw.
		foreach (var profile in SpawnProfiles)
		{
			if (profile.RealmId == realmId)
			{
				return profile;
			}
		}

		// Any id without a profile, including null or a mistyped id, silently gets the sidhe_mound
		// profile. For example, SpawnProfile("fomorian") returns the first entry, not the
		// fomorian_shore one. Callers cannot tell a fallback from a real match, and the list must
		// never be empty or this index throws.
		return SpawnProfiles[0];
	}

	/// <summary>
	/// Twenty-five enemies, five per realm, grouped in the same realm order as RealmDefinitions.
	/// The third argument ties each enemy to its realm id, and each id is "realm_" plus the realm
	/// id plus a name slug. Each realm has exactly one Boss, always listed last. The role mix
	/// differs by realm: drowned_sea_road, for instance, has a Charger and a Swarm but no Elite.
	/// There is no id map for enemies, so a lookup has to scan this list.
	/// </summary>
	public static IReadOnlyList<RealmEnemyDefinition> EnemyDefinitions { get; } =
	[
		new("realm_sidhe_mound_gleam_hound","Gleam-Hound","sidhe_mound",RealmEnemyRole.Scout,0.72f,98f,13f,36f,30f,new Color(0.82f,0.98f,0.58f,1f),FortDamageType.Melee,"enemy.realm.sidhe_mound.gleam_hound"),
		new("realm_sidhe_mound_mound_spear_dancer","Mound Spear-Dancer","sidhe_mound",RealmEnemyRole.Striker,0.95f,82f,17f,42f,34f,new Color(0.70f,0.96f,0.90f,1f),FortDamageType.Melee,"enemy.realm.sidhe_mound.mound_spear_dancer"),
		new("realm_sidhe_mound_name_lantern","Name-Lantern","sidhe_mound",RealmEnemyRole.Support,0.82f,54f,11f,82f,30f,new Color(0.72f,0.95f,0.86f,1f),FortDamageType.Spirit,"enemy.realm.sidhe_mound.name_lantern"),
		new("realm_sidhe_mound_glass_antler_stag","Glass Antler Stag","sidhe_mound",RealmEnemyRole.Elite,1.75f,74f,24f,54f,48f,new Color(0.64f,0.92f,1f,1f),FortDamageType.Melee,"enemy.realm.sidhe_mound.glass_antler_stag"),
		new("realm_sidhe_mound_queens_quiet_herald","Queen's Quiet Herald","sidhe_mound",RealmEnemyRole.Boss,4.20f,45f,34f,88f,72f,new Color(0.60f,0.84f,0.74f,1f),FortDamageType.Spirit,"enemy.realm.sidhe_mound.queens_quiet_herald"),
		new("realm_drowned_sea_road_salt_wight","Salt-Wight","drowned_sea_road",RealmEnemyRole.Striker,1.25f,44f,18f,44f,40f,new Color(0.42f,0.70f,0.86f,1f),FortDamageType.Frost,"enemy.realm.drowned_sea_road.salt_wight"),
		new("realm_drowned_sea_road_kelp_fetter","Kelp-Fetter","drowned_sea_road",RealmEnemyRole.Controller,0.92f,52f,13f,76f,34f,new Color(0.20f,0.62f,0.58f,1f),FortDamageType.Frost,"enemy.realm.drowned_sea_road.kelp_fetter"),
		new("realm_drowned_sea_road_drowned_charioteer","Drowned Charioteer","drowned_sea_road",RealmEnemyRole.Charger,1.45f,86f,24f,48f,48f,new Color(0.24f,0.64f,0.92f,1f),FortDamageType.Siege,"enemy.realm.drowned_sea_road.drowned_charioteer"),
		new("realm_drowned_sea_road_bell_fish_swarm","Bell-Fish Swarm","drowned_sea_road",RealmEnemyRole.Swarm,0.50f,90f,8f,34f,24f,new Color(0.10f,0.88f,0.96f,1f),FortDamageType.Frost,"enemy.realm.drowned_sea_road.bell_fish_swarm"),
		new("realm_drowned_sea_road_ferryman_without_shore","Ferryman Without Shore","drowned_sea_road",RealmEnemyRole.Boss,4.55f,42f,36f,92f,76f,new Color(0.20f,0.54f,0.78f,1f),FortDamageType.Spirit,"enemy.realm.drowned_sea_road.ferryman_without_shore"),
		new("realm_blackthorn_grove_thorn_oathling","Thorn-Oathling","blackthorn_grove",RealmEnemyRole.Swarm,0.62f,92f,10f,34f,25f,new Color(0.72f,0.10f,0.12f,1f),FortDamageType.Bleed,"enemy.realm.blackthorn_grove.thorn_oathling"),
		new("realm_blackthorn_grove_briar_witch","Briar Witch","blackthorn_grove",RealmEnemyRole.Support,1.05f,48f,15f,84f,38f,new Color(0.54f,0.16f,0.20f,1f),FortDamageType.Spirit,"enemy.realm.blackthorn_grove.briar_witch"),
		new("realm_blackthorn_grove_redcap_cutter","Redcap Cutter","blackthorn_grove",RealmEnemyRole.Striker,0.88f,104f,19f,38f,30f,new Color(0.80f,0.14f,0.12f,1f),FortDamageType.Bleed,"enemy.realm.blackthorn_grove.redcap_cutter"),
		new("realm_blackthorn_grove_crowned_thorn_stag","Crowned Thorn Stag","blackthorn_grove",RealmEnemyRole.Elite,1.85f,76f,27f,54f,50f,new Color(0.70f,0.20f,0.18f,1f),FortDamageType.Bleed,"enemy.realm.blackthorn_grove.crowned_thorn_stag"),
		new("realm_blackthorn_grove_geis_keeper_of_thorns","Geis-Keeper of Thorns","blackthorn_grove",RealmEnemyRole.Boss,4.70f,38f,38f,94f,78f,new Color(0.52f,0.10f,0.14f,1f),FortDamageType.Bleed,"enemy.realm.blackthorn_grove.geis_keeper_of_thorns"),
		new("realm_fomorian_shore_ash_surf_raider","Ash-Surf Raider","fomorian_shore",RealmEnemyRole.Striker,1.05f,68f,20f,42f,38f,new Color(0.78f,0.32f,0.20f,1f),FortDamageType.Melee,"enemy.realm.fomorian_shore.ash_surf_raider"),
		new("realm_fomorian_shore_one_eyed_breaker","One-Eyed Breaker","fomorian_shore",RealmEnemyRole.WallBreaker,1.70f,42f,32f,56f,56f,new Color(0.82f,0.28f,0.18f,1f),FortDamageType.Siege,"enemy.realm.fomorian_shore.one_eyed_breaker"),
		new("realm_fomorian_shore_tar_crowned_hurler","Tar-Crowned Hurler","fomorian_shore",RealmEnemyRole.RangedSiege,1.25f,46f,24f,118f,42f,new Color(0.68f,0.20f,0.16f,1f),FortDamageType.Fire,"enemy.realm.fomorian_shore.tar_crowned_hurler"),
		new("realm_fomorian_shore_giants_castoff","Giant's Castoff","fomorian_shore",RealmEnemyRole.Elite,2.25f,32f,40f,64f,66f,new Color(0.64f,0.30f,0.26f,1f),FortDamageType.Siege,"enemy.realm.fomorian_shore.giants_castoff"),
		new("realm_fomorian_shore_shore_that_watches","Shore-That-Watches","fomorian_shore",RealmEnemyRole.Boss,5.10f,34f,44f,104f,84f,new Color(0.92f,0.34f,0.18f,1f),FortDamageType.Siege,"enemy.realm.fomorian_shore.shore_that_watches"),
		new("realm_red_anvil_threshold_cinder_oathling","Cinder-Oathling","red_anvil_threshold",RealmEnemyRole.Swarm,0.68f,96f,12f,34f,25f,new Color(1f,0.42f,0.12f,1f),FortDamageType.Fire,"enemy.realm.red_anvil_threshold.cinder_oathling"),
		new("realm_red_anvil_threshold_bellows_bearer","Bellows-Bearer","red_anvil_threshold",RealmEnemyRole.Controller,0.96f,52f,15f,86f,38f,new Color(0.92f,0.34f,0.12f,1f),FortDamageType.Fire,"enemy.realm.red_anvil_threshold.bellows_bearer"),
		new("realm_red_anvil_threshold_coal_eyed_smith","Coal-Eyed Smith","red_anvil_threshold",RealmEnemyRole.WallBreaker,1.42f,46f,29f,54f,54f,new Color(0.84f,0.24f,0.10f,1f),FortDamageType.Siege,"enemy.realm.red_anvil_threshold.coal_eyed_smith"),
		new("realm_red_anvil_threshold_ashen_tongsman","Ashen Tongsman","red_anvil_threshold",RealmEnemyRole.Elite,1.88f,72f,27f,58f,50f,new Color(0.96f,0.48f,0.16f,1f),FortDamageType.Fire,"enemy.realm.red_anvil_threshold.ashen_tongsman"),
		new("realm_red_anvil_threshold_keeper_of_banked_flame","Keeper of Banked Flame","red_anvil_threshold",RealmEnemyRole.Boss,4.85f,40f,42f,98f,80f,new Color(1f,0.30f,0.08f,1f),FortDamageType.Fire,"enemy.realm.red_anvil_threshold.keeper_of_banked_flame")
	];

	/// <summary>
	/// Four rewards per realm, grouped by realm. In each group the first three are echoes carrying
	/// 3, and the fourth is a stone cache carrying 99. Cache entries end with shared upgrade keys
	/// rather than realm-specific ones. Both spear-stone caches end with "upgrade.spear_company";
	/// their ids differ, so both survive in RewardById.
	/// </summary>
	public static IReadOnlyList<RealmRewardDefinition> Rewards { get; } =
	[
		new("realm_echo_sidhe_mound_spoken_names","sidhe_mound","Echo of Spoken Names","Spirit damage and Expose are stronger.","Spirit attacks hit harder, and Exposed enemies take extra damage.","- +4% Spirit damage per level.\n- Exposed enemies take extra damage.\n- Future Sidhe realm enemies have slightly less health and damage.",new[]{"Realm","Spirit","Reveal","Expose"},3,"upgrade.realm.sidhe_mound.spoken_names"),
		new("realm_echo_sidhe_mound_quiet_step","sidhe_mound","Echo of the Quiet Step","Champion attacks and abilities recover faster.","Your champion acts more often, and choosing this echo immediately reduces active ability cooldowns.","- +3% champion attack/ability speed per level.\n- Immediately reduces both active ability cooldowns.\n- Future Sidhe realm enemies have slightly less health and damage.",new[]{"Realm","Cadence","Champion","Technique"},3,"upgrade.realm.sidhe_mound.quiet_step"),
		new("realm_echo_sidhe_mound_unclouded_ring","sidhe_mound","Echo of the Unclouded Ring","The fort takes less damage.","Incoming fort damage is reduced, and choosing this echo adds a short defensive ward.","- Reduces incoming fort damage per level.\n- Adds a short ward when chosen.\n- Future Sidhe realm enemies have slightly less health and damage.",new[]{"Realm","Reveal","Ward","Defense"},3,"upgrade.realm.sidhe_mound.unclouded_ring"),
		new("realm_echo_sidhe_mound_ward_stone_cache","sidhe_mound","Cache of Threshold Wards","Gather 2 consumable Ward Stones.","These Ogham stones can be inscribed between waves without spending Oath Embers.","- Adds 2 Ward Stones to this run's Ogham inventory.\n- Placing a stone consumes it; replacing a stone returns the old stone.\n- Offered only after surviving this Realm Shift.",new[]{"Realm","Ogham","Ward","Stone Cache"},99,"upgrade.ward"),

		new("realm_echo_drowned_sea_road_ninth_tide","drowned_sea_road","Echo of the Ninth Tide","Projectile damage, Mist, and Chill improve.","Projectile attacks hit harder regardless of damage type, and Mist and Chill effects last longer.","- +4% Projectile damage per level.\n- Mist and Chill last longer.\n- Future Drowned realm enemies have slightly less health and damage.",new[]{"Realm","Projectile","Mist","Frost"},3,"upgrade.realm.drowned_sea_road.ninth_tide"),
		new("realm_echo_drowned_sea_road_kelp_fettered_gate","drowned_sea_road","Echo of the Kelp-Fettered Gate","Controlled enemies move slower.","Enemies affected by Mist, Chill, Slow, or similar control effects lose more speed.","- Mist/Chill control is stronger per level.\n- Controlled enemies move slower.\n- Future Drowned realm enemies have slightly less health and damage.",new[]{"Realm","Mist","Frost","Slow"},3,"upgrade.realm.drowned_sea_road.kelp_fettered_gate"),
		new("realm_echo_drowned_sea_road_drowned_repair","drowned_sea_road","Echo of Drowned Repair","Repairs are stronger.","Repair effects heal more, and choosing this echo immediately repairs the fort and walls.","- +6% repair value per level.\n- Immediately repairs the fort and nearby wall segments.\n- Future Drowned realm enemies have slightly less health and damage.",new[]{"Realm","Repair","Fort","Walls"},3,"upgrade.realm.drowned_sea_road.drowned_repair"),
		new("realm_echo_drowned_sea_road_mist_stone_cache","drowned_sea_road","Cache of Drowned Mist-Stones","Gather 2 consumable Mist Stones.","These Ogham stones can be inscribed between waves without spending Oath Embers.","- Adds 2 Mist Stones to this run's Ogham inventory.\n- Placing a stone consumes it; replacing a stone returns the old stone.\n- Offered only after surviving this Realm Shift.",new[]{"Realm","Ogham","Mist","Stone Cache"},99,"upgrade.sidhe_mist"),

		new("realm_echo_blackthorn_grove_thorn_debt","blackthorn_grove","Echo of Thorn Debt","Bleed damage and wall thorns improve.","Bleed effects hit harder, and enemies attacking walls take stronger thorn damage.","- +7% Bleed damage per level.\n- Wall attackers take stronger thorn retaliation.\n- Future Blackthorn realm enemies have slightly less health and damage.",new[]{"Realm","Bleed","Walls","Trap"},3,"upgrade.realm.blackthorn_grove.thorn_debt"),
		new("realm_echo_blackthorn_grove_briar_snare","blackthorn_grove","Echo of the Briar Snare","Fracture and slows last longer.","Fractured or slowed enemies are easier to hold back.","- Fracture lasts longer per level.\n- Slowed, Misty, Chilled, or Fractured enemies move slower.\n- Future Blackthorn realm enemies have slightly less health and damage.",new[]{"Realm","Fracture","Slow","Trap"},3,"upgrade.realm.blackthorn_grove.briar_snare"),
		new("realm_echo_blackthorn_grove_remembered_wound","blackthorn_grove","Echo of the Remembered Wound","Walls take less damage.","Wall damage is reduced, and choosing this echo immediately repairs wall segments.","- Wall damage is reduced per level.\n- Immediately repairs wall segments.\n- Future Blackthorn realm enemies have slightly less health and damage.",new[]{"Realm","Repair","Walls","Defense"},3,"upgrade.realm.blackthorn_grove.remembered_wound"),
		new("realm_echo_blackthorn_grove_spear_stone_cache","blackthorn_grove","Cache of Blackthorn Spear-Stones","Gather 2 consumable Spear Stones.","These Ogham stones can be inscribed between waves without spending Oath Embers.","- Adds 2 Spear Stones to this run's Ogham inventory.\n- Placing a stone consumes it; replacing a stone returns the old stone.\n- Offered only after surviving this Realm Shift.",new[]{"Realm","Ogham","Spear","Stone Cache"},99,"upgrade.spear_company"),

		new("realm_echo_fomorian_shore_giant_answering","fomorian_shore","Echo of Giant-Answering","Siege and boss damage improve.","Siege attacks hit harder regardless of damage type, especially against bosses, large enemies, and wall-breakers.","- +5% Siege damage per level.\n- Bosses, large enemies, and wall-breakers take extra damage.\n- Adds +1 Luck when chosen.",new[]{"Realm","Siege","Boss","High Risk"},3,"upgrade.realm.fomorian_shore.giant_answering"),
		new("realm_echo_fomorian_shore_ashen_conversion","fomorian_shore","Echo of Ashen Conversion","Fire and Frost damage improve.","Fire and Frost attacks hit harder, and Burns are stronger.","- +3% Fire and Frost damage per level.\n- Burn damage improves slightly.\n- Future Fomorian realm enemies have slightly less health and damage.",new[]{"Realm","Fire","Frost","Conversion"},3,"upgrade.realm.fomorian_shore.ashen_conversion"),
		new("realm_echo_fomorian_shore_broken_surf","fomorian_shore","Echo of the Broken Surf","The fort and walls take less damage.","Heavy enemy attacks are reduced, and choosing this echo knocks enemies back.","- Reduces incoming fort and wall damage per level.\n- Adds a short knockback/defense effect when chosen.\n- Future Fomorian realm enemies have slightly less health and damage.",new[]{"Realm","Siege","Defense","Knockback"},3,"upgrade.realm.fomorian_shore.broken_surf"),
		new("realm_echo_fomorian_shore_spear_stone_cache","fomorian_shore","Cache of Giant-Answering Spears","Gather 2 consumable Spear Stones.","These Ogham stones can be inscribed between waves without spending Oath Embers.","- Adds 2 Spear Stones to this run's Ogham inventory.\n- Placing a stone consumes it; replacing a stone returns the old stone.\n- Offered only after surviving this Realm Shift.",new[]{"Realm","Ogham","Spear","Stone Cache"},99,"upgrade.spear_company"),

		new("realm_echo_red_anvil_threshold_banked_embers","red_anvil_threshold","Echo of Banked Embers","Burn and Fire damage improve.","Burns deal more damage, and Fire attacks hit harder.","- +8% Burn damage per level.\n- +4% Fire damage per level.\n- Future Red-Anvil realm enemies have slightly less health and damage.",new[]{"Realm","Fire","Burn","Forge"},3,"upgrade.realm.red_anvil_threshold.banked_embers"),
		new("realm_echo_red_anvil_threshold_mercy_hearth","red_anvil_threshold","Echo of the Mercy Hearth","Repairs are stronger.","Repair effects heal more, the fort takes slightly less damage, and choosing this echo repairs the fort and walls.","- +8% repair value per level.\n- Reduces incoming fort damage slightly.\n- Immediately repairs the fort and wall segments.",new[]{"Realm","Fire","Repair","Hearth"},3,"upgrade.realm.red_anvil_threshold.mercy_hearth"),
		new("realm_echo_red_anvil_threshold_red_anvil_word","red_anvil_threshold","Echo of the Red-Anvil Word","Burning enemies take extra damage.","Burning enemies are easier to finish, and Fire attacks hit harder.","- Burning enemies take extra damage per level.\n- Fire damage improves slightly.\n- Immediately reduces active ability cooldowns when chosen.",new[]{"Realm","Fire","Burn","Technique"},3,"upgrade.realm.red_anvil_threshold.red_anvil_word"),
		new("realm_echo_red_anvil_threshold_hearth_stone_cache","red_anvil_threshold","Cache of Banked Hearth-Stones","Gather 2 consumable Hearth Stones.","These Ogham stones can be inscribed between waves without spending Oath Embers.","- Adds 2 Hearth Stones to this run's Ogham inventory.\n- Placing a stone consumes it; replacing a stone returns the old stone.\n- Offered only after surviving this Realm Shift.",new[]{"Realm","Ogham","Hearth","Stone Cache"},99,"upgrade.hearth")
	];

	/// <summary>
	/// Must stay below the Rewards initializer. Rewards is an auto-property whose backing field is
	/// set in textual order, so moving this line up would make BuildRewardMap read a null list
	/// during type initialization.
	/// </summary>
	private static readonly Dictionary<string, RealmRewardDefinition> RewardById = BuildRewardMap();

	/// <summary>
	/// Checks only the map built from Rewards, not RewardPrefix. A null id throws
	/// ArgumentNullException rather than returning false.
	/// </summary>
	public static bool IsRealmReward(string id)
	{
		return RewardById.ContainsKey(id);
	}

	/// <summary>
	/// Gives the full reward record for an id, or false with reward left at its default. Like
	/// IsRealmReward, it is case-sensitive and throws on a null id.
	/// </summary>
	public static bool TryGetReward(string id, out RealmRewardDefinition reward)
	{
		return RewardById.TryGetValue(id, out reward);
	}

	/// <summary>
	/// Copies the realm array into an id-keyed map once. The catalog has five distinct ids, so each
	/// realm gets exactly one entry.
	/// </summary>
	private static Dictionary<string, RealmDefinition> BuildRealmMap()
	{
		// Ordinal comparison keeps lookups exact and independent of culture, and it matches the ==
		// test used in SpawnProfile.
		var result = new Dictionary<string, RealmDefinition>(StringComparer.Ordinal);
		foreach (var realm in RealmDefinitions)
		{
			// The indexer overwrites instead of throwing on a repeated key. If two realms ever
			// shared an id, the later one would win and the earlier would become unreachable by
			// id, though it would still appear in Realms.
			result[realm.Id] = realm;
		}
		return result;
	}

	/// <summary>
	/// Built the same way as BuildRealmMap, but it reads the public Rewards list. That is why its
	/// caller has to be declared after that list.
	/// </summary>
	private static Dictionary<string, RealmRewardDefinition> BuildRewardMap()
	{
		// Same ordinal rule as the realm map, so reward ids such as
		// "realm_echo_sidhe_mound_quiet_step" must be passed in exactly as written.
		var result = new Dictionary<string, RealmRewardDefinition>(StringComparer.Ordinal);
		foreach (var reward in Rewards)
		{
			// A repeated reward id would keep only the last entry, while the Rewards list would
			// still show both. Lookups and the list could then disagree, so ids must stay unique.
			result[reward.Id] = reward;
		}
		return result;
	}
}
