/*
 * Supplies the player-facing text for upgrades and oaths and builds their hover tooltips. Three
 * static switches map an upgrade id to a long description: one for Mythic Oaths, one for
 * status-conversion Major Oaths and one for director expansion upgrades. Each falls back to a
 * generic sentence for ids it does not list. UpgradeTooltipText combines the name, track, tags,
 * damage type, owned synergies, long text and effect details into one multi-line string.
 * UpgradeSynergyText and UpgradeLevelForOwnedSynergy read the instance's level dictionaries, so
 * synergy lines reflect what the current run already owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
	/// <summary>
	/// Returns the long description for a Mythic Oath id, matched by exact, case-sensitive string
	/// comparison. Two entries interpolate class constants at call time: king_every_stone embeds
	/// KingEveryStoneCooldownWaves, and the fallback embeds MythicRewardInterval. Changing either
	/// constant therefore updates the text without editing the strings.
	/// </summary>
	private static string MythicOathLongText(string id)
	{
		// The "tech_" entries each name a prerequisite technique in their first sentence. The
		// "damage_conversion_" entries describe damage-type swaps that leave status effects alone.
		// Any id not listed, including null-free unknown ids, gets the generic milestone sentence
		// instead of an error.
		return id switch
		{
			"endless_muster" => "Standing Warrior kills have a 5% chance to summon a temporary Warrior for 3 seconds. Temporary Warriors have their own health, intercept enemies, and do not call more Warriors.",
			"walking_spear_hedge" => "Spearmen Fracture large enemies and bosses. Standing Spearmen kills summon 3-second temporary Spearmen; temporary Spearmen do not call more Spearmen.",
			"thousand_stones" => "Slinger hits ricochet into more enemies. Ricochets deal reduced damage but can still Fracture targets.",
			"ninth_pack" => "Every ninth Wolf Pack kill summons a temporary spectral wolf to fight beside the pack.",
			"deep_grove" => "Druid casts leave living grove bursts that damage and slow enemies in the target area.",
			"fifth_peace_choir" => "Bard songs reach the whole battlefield, deal more pulse damage, and troop kills extend active song effects.",
			"wall_remembers" => "When troops die near the fort, the fort gains memory armor. At high stacks, the wall releases a knockback pulse.",
			"endless_ogham" => "Fire, Chill, and Mist effects can echo from one enemy to another nearby enemy.",
			"named_storm" => "Weather effects become stronger even without every weather upgrade. Thunder targets dangerous enemies more often.",
			"dead_hold_gate" => "Spirit defenders keep returning. The fort always keeps a small spirit guard once this oath is active.",
			"unbroken_forge" => "Each troop type gains a forged identity: warriors cleave, spearmen pierce, slingers Fracture, wolves Bleed, and spirits Chill.",
			"king_every_stone" => $"Once every {KingEveryStoneCooldownWaves} waves, lethal fort damage is prevented, the fort repairs, and all owned troop lines muster immediately.",
			"many_teachers" => "Requires Drunken Warrior. Champion upgrades increase his damage, attack speed, enemies hit, and status effects. Never Drink Alone lets bard songs boost him further.",
			"wall_has_names" => "Requires outer walls. Broken wall segments become named memory: they grant wall-memory armor, repair the fort, and return stronger between waves.",
			"gate_refuses_death" => "Requires outer walls. The first wall breach each wave instantly rebuilds, detonates outward, and refuses to let enemies open a clean path.",
			"lake_remembers_winter" => "Mist can apply Chill, Chill can briefly Freeze, and frozen deaths shatter for Frost damage in an area. This turns Mist, Chill, and Freeze into one full build engine.",
			"hundred_blows_oath" => "Melee damage grows with Warrior, Spear, Wolf, and close-combat investment, then keeps scaling after wave 40. Enemies slain by Melee release one close-range echo that cannot score a critical hit.",
			"wound_keeps_count" => "Bleed potency grows with every wound-focused upgrade and keeps scaling after wave 40. Bleeding enemies carry part of their remaining wound into nearby enemies when defeated.",
			"wall_answers_back" => "Siege damage grows with walls, traps, terrain works, and Siege Oaths, then keeps scaling after wave 40. Siege criticals crack defenses and hit large threats harder.",
			"fifth_breath_remembers" => "Spirit damage grows with ancestors, Ogham, and remembered dead, then keeps scaling after wave 40. Enemies slain by Spirit release one echo among nearby foes.",
			"tech_oath_returning_shield" => "Requires Shield Throw. Every Shield Throw hit creates a large shockwave that deals Projectile damage in an area and slows enemies.",
			"tech_unbroken_challenge" => "Requires Oath Taunt. Taunted enemies take heavy follow-up damage, Fracture, and a fort-wide knockback pulse when challenged.",
			"tech_living_rampart" => "Requires Stone Guard. Stone Guard raises living ramparts that repair, protect, and pulse damage around the fort.",
			"tech_black_thorn_moon" => "Requires Shadow Mark. Shadow Mark becomes a black-thorn moon curse that spreads and explodes from defeated enemies.",
			"tech_final_thorn_maze" => "Requires Thorn Trap. Thorn Trap becomes a huge persistent maze that Bleeds, slows, damages, and roots enemies.",
			"tech_hidden_king_murder" => "Requires Raven Knives. Raven Knives becomes a raven storm that repeatedly strikes marked, bleeding, and wounded enemies.",
			"tech_first_winter_root" => "Requires Frostroot. Frostroot branches between enemies, applying Chill and occasional Freeze across the cluster.",
			"tech_undying_grove" => "Requires Grove Bloom. Grove Bloom leaves an undying grove that repeats healing and area damage.",
			"tech_warding_thorns" => "Requires Thorn Ward. Thorn Ward surrounds the fort with retaliating thorns that Bleed attackers and pulse damage.",
			"tech_ninth_wave_spear" => "Requires Harpoon Tide. Harpoon Tide pulls enemies into an impact zone and detonates a freezing tide burst.",
			"tech_world_net" => "Requires Undertow Net. Undertow Net becomes a huge persistent world-net that Mists, Chills, slows, and drags enemies inward.",
			"tech_drowned_stars_hail" => "Requires Frozen Volley. Frozen Volley fires repeated icy projectile waves and shatters Frozen enemies.",
			"tech_between_heartbeats" => "Requires Dash Strike. Dash Strike repeats through nearby enemies, leaving multiple aftershock cuts.",
			"tech_thousandth_self" => "Requires Afterimage. Afterimages persist briefly and keep striking independently before fading.",
			"tech_lying_ashes" => "Requires Ember Feint. Ember Feint creates ember clones that explode, repair the fort, and disrupt enemies.",
			"tech_unhidden_sun_lance" => "Requires Lantern Lance. Lantern Lance becomes a wide piercing beam that exposes and damages all enemies in its path.",
			"tech_seven_judgments_prism" => "Requires Truth Prism. Truth Prism splits into seven judgment beams that chain through exposed enemies.",
			"tech_lie_cannot_stand" => "Requires Oath Reveal. Oath Reveal detonates exposed enemies and leaves survivors permanently weakened for the wave.",
			"tech_red_anvil_field" => "Requires Anvil Mine. Anvil Mine plants several larger forge mines that Burn and trigger secondary bursts.",
			"tech_three_forges_watching" => "Requires Spark Turret. Summons three larger permanent turrets that cycle Burn, Chill, Fracture, and Mist shots.",
			"tech_silver_handed_repair" => "Requires Rivet Storm. Rivet Storm becomes a fort-wide repair barrage that damages enemies and reinforces troops and turrets.",
			"tech_white_world_needle" => "Requires Mist Needle. Mist Needle becomes a long piercing projectile that chains through misted enemies, applies Chill, and can Freeze at the end of its path.",
			"tech_drowned_moon_mirror" => "Requires Frost Mirror. Frost Mirror repeats recent Siocáin frost techniques and reflects attacks back as Mist, Chill, and Freeze.",
			"tech_lake_breaks_silence" => "Requires Lake-Shatter Word. Lake-Shatter Word becomes a battlefield decree that shatters Frozen enemies, chills the rest, and leaves black ice behind.",
			"damage_conversion_cold_forge" => "All Fire damage becomes Frost damage, using Frost resistance, visuals, and critical effects. Burn and other status effects are unchanged.",
			"damage_conversion_drowned_ember" => "All Fire damage becomes Spirit damage, using Spirit resistance, visuals, and critical effects. Burn and other status effects are unchanged.",
			"damage_conversion_red_snow" => "All Bleed damage becomes Frost damage. Bleeding wounds and other status effects still behave normally.",
			"damage_conversion_blood_to_stone" => "All Bleed damage becomes Physical damage. Bleeding wounds and other status effects still behave normally.",
			"damage_conversion_brigid_thaw" => "All Frost damage becomes Fire damage. Chill, Freeze, and other status effects still behave normally.",
			"damage_conversion_white_road_vanishes" => "Siege attacks deal Spirit damage while keeping their Siege bonuses and critical effects. Status effects are unchanged.",
			"damage_conversion_black_ice" => "All Spirit damage becomes Frost damage. Mist and other status effects still behave normally.",
			"damage_conversion_shattered_mercy" => "All Frost damage becomes Physical damage. Chill, Freeze, and other status effects still behave normally.",
			"damage_conversion_rime_edge" => "Melee attacks deal Frost damage while keeping their Melee bonuses and critical effects. Status effects are unchanged.",
			"damage_conversion_remembered_hand" => "Melee attacks deal Spirit damage while keeping their Melee bonuses and critical effects. Status effects are unchanged.",
			"damage_conversion_sidhe_arrow" => "Projectile attacks deal Spirit damage while keeping their Projectile bonuses and critical effects. Status effects are unchanged.",
			"damage_conversion_stonefist_covenant" => "Siege attacks keep their damage type but are treated as Melee attacks for enemy resistance and critical effects.",
			"damage_conversion_rimeglass_shot" => "Frost damage keeps its Frost effects but is treated as Projectile damage for enemy resistance and critical effects.",
			"damage_conversion_ash_wound" => "Fire attacks deal Bleed damage while keeping their original attack bonuses. Burn and other status effects are unchanged.",
			_ => $"A one-level Mythic Oath available at {MythicRewardInterval}-wave milestones.",
		};
	}

	/// <summary>
	/// Returns the long description for a status-conversion Major Oath id. Each listed text states
	/// which status can no longer be applied and what replaces it, for the rest of the run.
	/// </summary>
	private static string StatusConversionOathLongText(string id)
	{
		// These ids have no "damage_" prefix, so they are distinct from the damage_conversion_
		// entries in the Mythic switch even where the suffix matches, for example
		// conversion_red_snow and damage_conversion_red_snow. Unknown ids fall through to a
		// generic one-level Major Oath sentence.
		return id switch
		{
			"conversion_cold_forge" => "You can no longer Burn enemies. Whenever Burn would be applied, apply stronger Chill instead; repeated converted Chill can briefly Freeze non-boss enemies.",
			"conversion_drowned_ember" => "You can no longer Burn enemies. Whenever Burn would be applied, create Mist with a small Chill echo instead.",
			"conversion_red_snow" => "You can no longer Bleed enemies. Whenever Bleed would be applied, apply Chill instead.",
			"conversion_blood_to_stone" => "You can no longer Bleed enemies. Whenever Bleed would be applied, apply Fracture instead.",
			"conversion_brigid_thaw" => "You can no longer Chill enemies. Whenever Chill would be applied, apply forge Burn instead.",
			"conversion_white_road_vanishes" => "You can no longer apply ordinary Slow. Whenever Slow would be applied, apply Mist instead.",
			"conversion_black_ice_covenant" => "Mist fields apply stronger Chill instead of Mist; already chilled non-boss enemies inside can briefly Freeze.",
			"conversion_shattered_mercy" => "You can no longer Freeze enemies. Whenever Freeze would be applied, apply Fracture and release a small frost-shatter burst instead.",
			_ => "A one-level Major Oath that converts one status into another for the rest of the run.",
		};
	}

	/// <summary>
	/// Reports whether an id belongs to the director expansion set, using one pattern of "or"
	/// alternatives so that a single switch arm answers true. Matching is exact and case-sensitive.
	/// Any id not spelled exactly as listed returns false.
	/// </summary>
	private static bool IsDirectorExpansionUpgrade(string id)
	{
		// This membership list is separate from the long-text switch below, which also has entries
		// for wall, gate, mustering_grounds and living_bulwark ids that this predicate returns
		// false for. A caller relying on both must keep the two in step by hand.
		return id switch
		{
			"slinger_camp" or "driving_rain" or "brigid_flame" or "lead_bullets" or "storm_stones" or "hedge_spears" or "thunderstorm" or "strong_winds" or
			"hero_spirits" or "morale_feast" or "winter_frost" or "honored_dead" or "battle_crows" or "rolling_logs" or "sacred_grove" or "sacred_ogham" or
			"master_smith" or "living_ogham" or "smooth_stones" or "hill_slingers" or "ritual_circle" or "hidden_spears" or "binding_ogham" or "victory_feast" or
			"spear_company" or "braced_spears" or "trade_caravan" or "shield_banner" or "cattle_wealth" or "carrion_feast" or "weather_rites" or "terrain_works" or
			"heroic_ballad" or "heroic_charge" or "ancestor_rite" or "murder_ravens" or "rocky_outcrop" or "eternal_watch" or "elite_retinue" or "master_slingers" or
			"veteran_phalanx" or "blood_sacrifice" or "camouflaged_pit" or "ancestor_shrine" or "tempered_spears" or "sovereign_stone" or "long_spears" or "shield_push" or
			"sacred_well" or "stone_walls" or "spirit_army" or "silver_hand" or "kings_guard" or "moon_ritual" or "raven_flock" or "epic_ballad" or "great_forge" or
			"truth_ogham" or "death_ogham" or "clan_muster" or "high_morale" or "ashwood_shafts" or "royal_treasury" or "great_ceremony" or "young_warriors" or
			"champion_guard" or "interlocking_shields" or "unbreakable_line" or "clan_storehouses" or "messenger_ravens" or "champion_spirits" or "steel_arrowheads" or "reinforced_gates" or
			"inspiring_leader" or "legendary_echoes" or "granaries" or "clan_hall" or "heavy_fog" or "trapworks" or "marshland" or "hill_fort" or "bard_hall" or "war_drums" or "chainmail" or
			"sun_ritual" or "raven_eyes" or "fire_ogham" or "pit_trap" or "fire_pit" or "net_trap" or "lament" or "last_stand_morale" or "many_speared_oath" or "abundance_cauldron" => true,
			_ => false,
		};
	}

	/// <summary>
	/// Returns the long description for a director expansion upgrade. Ids with no entry still get
	/// readable text: the display name from UpgradeName followed by a generic run-bonus sentence.
	/// For example, an unlisted id whose name is "Clan Banner" yields "Clan Banner increases
	/// damage, defense, control, or recovery for this run."
	/// </summary>
	private static string DirectorExpansionLongText(string id)
	{
		// Entries are grouped by theme: slingers, spears, shields, economy, weather, rituals,
		// ravens, traps, terrain, outer walls and gates, spirits, bards, forge, Ogham, troops and
		// morale. Several follow-up texts assume their base upgrade, such as trapworks or
		// ritual_circle, is already active.
		return id switch
		{
			"slinger_camp" => "Spawns Slinger troops. Slingers fight from long range, have their own health bars, and shatter stones into small splash bursts.",
			"smooth_stones" => "Slinger stones ricochet into nearby enemies for extra projectile damage.",
			"lead_bullets" => "Slingers deal much more damage, but their attacks are slower.",
			"hill_slingers" => "Slingers gain more range and their stones knock enemies back.",
			"storm_stones" => "Increases the number of slinger shots fired during each volley.",
			"master_slingers" => "Slinger hits can Fracture enemies, slowing them and making them take more damage.",
			"spear_company" => "Spawns Spearman troops. Spearmen have their own health, block enemies before the fort, and thrust through short enemy lines.",
			"long_spears" => "Spearmen can attack from farther away.",
			"braced_spears" => "Spearmen deal extra damage to large enemies and boar-like attackers.",
			"ashwood_shafts" => "Spearmen attack more quickly.",
			"hedge_spears" => "Raises the number of spearmen that can fight at once.",
			"veteran_phalanx" => "Spearmen gain more health and briefly slow enemies they hit.",
			"shield_banner" => "Adds shield-banner protection that increases fort durability and helps warriors hold the line.",
			"interlocking_shields" => "Troops gain more health and the fort takes less damage.",
			"shield_push" => "Shield defenders periodically shove nearby enemies backward.",
			"kings_guard" => "Warrior defenses block more enemies before they reach the fort.",
			"unbreakable_line" => "Troops gain more health and the fort takes less damage when enemies are close.",
			"clan_storehouses" => "Adds max fort health and immediately repairs the fort.",
			"granaries" => "Fort repairs become stronger, and each completed wave restores extra health.",
			"sacred_well" => "Occasionally grants an extra Oath Ember after waves and immediately repairs the fort.",
			"cattle_wealth" => "Bonus events grant stronger rewards and more run value.",
			"trade_caravan" => "Restores rerolls periodically so future reward screens are easier to shape.",
			"royal_treasury" => "Boss rewards grant extra Luck and rerolls.",
			"weather_rites" => "Adds visible weather effects to the battlefield and enables rain, fog, storm, wind, and frost upgrades.",
			"driving_rain" => "Burn effects are weaker, but Mist lasts longer.",
			"heavy_fog" => "Mist lasts longer and fog pulses can blanket enemies near the fort.",
			"thunderstorm" => "Periodically strikes enemies with lightning damage.",
			"strong_winds" => "Projectiles fly farther and faster.",
			"winter_frost" => "Slowed enemies are more likely to become Chilled.",
			"ritual_circle" => "Starts periodic ritual pulses around the fort. Follow-up rituals add healing, damage, power, or spirit charges.",
			"moon_ritual" => "Ritual pulses repair the fort.",
			"sun_ritual" => "Ritual pulses damage enemies near the fort.",
			"blood_sacrifice" => "Ritual pulses trade a small amount of fort health for a temporary damage boost.",
			"ancestor_rite" => "Ritual pulses add spirit charges for ancestor defenders.",
			"great_ceremony" => "Ritual pulses temporarily increase damage and attack speed.",
			"raven_flock" => "Ravens periodically strike wounded enemies.",
			"raven_eyes" => "Raven attacks expose enemies so follow-up hits deal more damage.",
			"carrion_feast" => "Enemy deaths call ravens to damage nearby attackers.",
			"messenger_ravens" => "Raven attacks happen more often.",
			"battle_crows" => "Raven attacks hit more enemies.",
			"murder_ravens" => "Large raven flocks deal heavier damage across more targets.",
			"trapworks" => "Adds periodic defensive traps near the fort. Terrain upgrades widen these kill-zones.",
			"pit_trap" => "Traps deal more damage.",
			"hidden_spears" => "Traps apply Bleed.",
			"rolling_logs" => "Traps knock enemies backward.",
			"fire_pit" => "Traps create burning fields; Burn lingers after enemies leave.",
			"net_trap" => "Traps slow enemies for longer.",
			"camouflaged_pit" => "Traps trigger more often and make slowed enemies take more damage.",
			"terrain_works" => "Adds visible terrain advantages plus periodic kill-zones that damage and slow clustered enemies.",
			"stone_walls" => "Adds max fort health and reduces incoming fort damage.",
			"sacred_grove" => "Enemies near the fort move more slowly.",
			"marshland" => "All enemies move more slowly across the battlefield.",
			"rocky_outcrop" => "Projectile troops and fort fire gain more effective range.",
			"hill_fort" => "Adds fort durability and improves ranged reach from the fort.",
			"outer_palisade_ring" => "Builds destructible wall segments outside the fort. Enemies outside the ring stop and attack these walls before reaching the palisade.",
			"stone_outworks" => "Upgrades outer walls into sturdier stone outworks with much higher wall health.",
			"thorn_woven_walls" => "Weaves blackthorn through outer walls. Enemies attacking wall segments take damage and Bleed.",
			"black_ice_barricades" => "Rimes outer walls with black ice. Enemies attacking them are Chilled, slowed, and can briefly Freeze.",
			"repair_crews" => "Adds repair crews that restore damaged wall segments over time and between waves.",
			"murder_holes" => "Adds defensive firing cuts. Enemies attacking wall segments take extra ranged damage.",
			"ogham_sealed_outworks" => "Seals outer walls with Ogham. Broken wall segments release a damaging pulse and Fracture nearby attackers.",
			"fallback_rings" => "Adds additional fallback wall rings inside the outer palisade so enemies must break through layered defenses.",
			"spike_ditch" => "Digs spiked ditches around the outer walls. Wall attackers take damage and are slowed.",
			"sally_gates" => "Adds small sortie gates. Defenders periodically strike enemies clustered against wall segments.",
			"emergency_wall_patch" => "Immediately patches damaged or broken wall segments. Stronger ranks repair more of the outer works at once.",
			"kill_gate" => "Turns the gatehouse into a kill-gate. Enemies fighting at wall segments take extra gate damage.",
			"frost_gate" => "Rimes the gatehouse with frost. Enemies fighting at wall segments are Chilled and can briefly Freeze.",
			"oath_gate" => "Seals the gatehouse with Ogham. Broken walls release stronger judgment pulses and Fracture attackers.",
			"mercy_gate" => "Adds mercy crews and hearth-ribbons to the gate. Damaged walls and the fort recover during attacks.",
			"ancestor_shrine" => "Spawns Spirit defenders with their own health that strike enemies and can intercept attacks.",
			"hero_spirits" => "Spirit defenders hit harder and spawn in greater numbers.",
			"champion_spirits" => "Adds stronger spirit defenders.",
			"spirit_army" => "Greatly increases the number of spirit defenders.",
			"honored_dead" => "Completed waves add spirit charges.",
			"eternal_watch" => "Spirit defenders slow enemies they strike and return faster.",
			"bard_hall" => "Improves bard songs and morale effects. Follow-up songs can boost damage, attack speed, troop recovery, and morale.",
			"heroic_ballad" => "Champions deal more damage.",
			"war_drums" => "Morale and bard songs improve attack speed.",
			"lament" => "Troops recover faster and kills can briefly improve attack speed.",
			"epic_ballad" => "Bard and morale bonuses become stronger.",
			"great_forge" => "Adds forge upgrades that improve projectile damage, spear damage, troop health, fort gates, and weapon strength.",
			"steel_arrowheads" => "Projectiles and slinger stones deal more damage.",
			"tempered_spears" => "Melee troops and spear attacks deal more damage.",
			"chainmail" => "Troops gain more health and the fort takes less damage.",
			"reinforced_gates" => "Adds fort health and reduces incoming fort damage.",
			"master_smith" => "Melee and projectile damage increase slightly, and Luck increases by 1.",
			"sacred_ogham" => "Adds Ogham stone effects. Follow-up stones slow enemies, strengthen Burn, increase enemy damage taken, hit wounded enemies, or repair the fort.",
			"binding_ogham" => "Enemies near the fort move more slowly.",
			"fire_ogham" => "Burn effects deal more damage.",
			"truth_ogham" => "Enemies near the fort take more damage.",
			"death_ogham" => "Wounded enemies take more damage, and periodic death pulses hit nearby attackers.",
			"living_ogham" => "Immediately repairs the fort and increases future repair strength.",
			"clan_hall" => "Troops train together, increasing troop health and damage.",
			"young_warriors" => "Melee troops deal more damage.",
			"champion_guard" => "Champions deal more damage and troop protection improves.",
			"elite_retinue" => "Troops gain more health and melee damage.",
			"clan_muster" => "Raises troop spawn counts and reduces spawn delays.",
			"morale_feast" => "Starts recurring morale pulses that boost damage and defense.",
			"high_morale" => "Morale pulses increase damage and troop health.",
			"victory_feast" => "Completed waves restore morale and can grant rerolls.",
			"heroic_charge" => "Morale pulses shove enemies back and improve troop movement.",
			"inspiring_leader" => "Morale lasts longer and troops return faster.",
			"last_stand_morale" => "When fort health is low, incoming fort damage is reduced.",
			"sovereign_stone" => "Enemies near the fort take more damage and become easier to expose.",
			"abundance_cauldron" => "Adds max fort health and delivers a large repair.",
			"brigid_flame" => "Enemies near the fort burn, and burn effects become stronger.",
			"silver_hand" => "Refreshes champion abilities and improves champion speed and damage.",
			"many_speared_oath" => "Melee cleaves gain stronger oath-spear projectiles.",
			"legendary_echoes" => "Adds spirit charges and a temporary global damage bonus from heroic echoes.",
			"mustering_grounds" => "All troop lines spawn more defenders and return faster.",
			"living_bulwark" => "All troops gain much more health and protect the fort longer.",
			_ => UpgradeName(id) + " increases damage, defense, control, or recovery for this run.",
		};
	}

	/// <summary>
	/// Produces a deterministic integer from a string, seeded with 23 and multiplied by 31 per
	/// character. The same text always gives the same value across runs, unlike string.GetHashCode,
	/// which .NET randomizes per process. An empty string returns the seed, 23.
	/// </summary>
	private static int StableChoiceHash(string text)
	{
		// The seed value keeps short strings from hashing near zero. It is also what an empty
		// string returns.
		var value = 23;
		// Iterates UTF-16 code units, so the result depends on the exact characters and their
		// order. For example, "ab" and "ba" give different values.
		foreach (var c in text)
		{
			// Each char widens to its numeric code. Example for "ab": 23*31+97 = 810, then
			// 810*31+98 = 25208. Long strings overflow int; in C#'s default unchecked context this
			// wraps silently and can produce negative results.
			value = (value * 31) + c;
		}

		// The result may be negative after wraparound. A caller using it as an index must take
		// care of the sign itself.
		return value;
	}

	/// <summary>
	/// Builds the full tooltip for an upgrade choice as newline-separated sections. The order is:
	/// name, track line, tag list, optional damage type, optional synergy list, long text, a blank
	/// line, and then "What it does:" followed by UpgradeEffectDetails. Optional parameters let the
	/// same method serve owned upgrades, passive picks and major picks. The rarity only appears
	/// when passiveChoice is true.
	/// </summary>
	private string UpgradeTooltipText(string id, string? trackLabel = null, bool passiveChoice = false, PassiveRarity rarity = PassiveRarity.Default, bool majorChoice = false, int ownedLevel = 0)
	{
		// Lists every tag, including category tags such as Major or Passive, unlike the synergy
		// lookup below, which strips those. An id with no tags yields "Works with: " with nothing
		// after it.
		var tags = $"Works with: {string.Join(", ", UpgradeTags(id))}";
		// Precedence is ownedLevel first, then passiveChoice, then the regular or major form, so
		// an owned upgrade ignores both flags. Example: ownedLevel 0, passiveChoice false,
		// majorChoice true, trackLabel "Fort" gives "Major Fort upgrade.". A null trackLabel falls
		// back to "Passive" or "Upgrade" depending on the branch.
		var trackText = ownedLevel > 0
			? $"Owned level {ownedLevel}"
			: passiveChoice
				? $"{trackLabel ?? "Passive"} upgrade. Power multiplier: x{PassiveRarityWeight(rarity)}."
				: ((majorChoice ? "Major " : string.Empty) + (trackLabel ?? "Upgrade") + " upgrade.");
		// The damage-type line is included only when the hint is neither null nor empty, so
		// upgrades without a type add no empty line.
		var damageType = UpgradeDamageTypeHint(id);
		// The leading newline sits inside the optional text. Omitting a section therefore leaves
		// no blank gap between the tags and the next part.
		var damageTypeText = string.IsNullOrEmpty(damageType) ? string.Empty : $"\nDamage type: {damageType}";
		// The synergy text depends on the current run's owned upgrades, so the same id can show
		// different tooltips as the player levels other upgrades.
		var synergy = UpgradeSynergyText(id);
		// Same pattern as the damage-type line: the "Already works with" line appears only when at
		// least one owned upgrade shares a tag.
		var synergyText = string.IsNullOrEmpty(synergy) ? string.Empty : $"\nAlready works with: {synergy}";
		// UpgradeLongText and UpgradeEffectDetails are resolved per call. The blank line before
		// "What it does:" visually separates the flavor description from the mechanical details.
		return $"{UpgradeName(id)}\n{trackText}\n{tags}{damageTypeText}{synergyText}\n{UpgradeLongText(id)}\n\nWhat it does:\n{UpgradeEffectDetails(id)}";
	}

	/// <summary>
	/// Finds up to three owned upgrades that share a meaningful tag with the given id and returns
	/// their display names joined by commas. It returns an empty string when nothing qualifies. The
	/// result feeds the optional synergy line of UpgradeTooltipText.
	/// </summary>
	private string UpgradeSynergyText(string id)
	{
		// Category tags such as Major, Mythic, Passive, General, Clan and Capstone are removed
		// first. Without this, almost every pair of upgrades in the same category would count as a
		// synergy. The set uses ordinal comparison, so tag matching is case-sensitive.
		var tags = UpgradeTags(id)
			.Where(tag => tag != "Major" && tag != "Mythic" && tag != "Passive" && tag != "General" && tag != "Clan" && tag != "Capstone")
			.ToHashSet(StringComparer.Ordinal);
		// If the id has only category tags or none at all, no synergy can exist. Returning early
		// skips scanning every upgrade list.
		if (tags.Count == 0)
		{
			return string.Empty;
		}

		// Candidates are searched in list order: fort, champion, major fort, major champion, then
		// mythic ids. Only owned ids pass, and the id itself is excluded. A candidate qualifies
		// when any of its tags appears in the filtered set. Names are deduplicated ordinally, so
		// an id appearing in two lists, or two ids sharing a display name, counts once. Take(3)
		// stops the lazy query after the third distinct name, so earlier lists win when more than
		// three qualify.
		var candidates = FortUpgradeIds()
			.Concat(ChampionUpgradeIds())
			.Concat(MajorFortUpgradeIds())
			.Concat(MajorChampionUpgradeIds())
			.Concat(MythicOathIds())
			.Where(UpgradeLevelForOwnedSynergy)
			.Where(other => other != id && UpgradeTags(other).Any(tags.Contains))
			.Select(UpgradeName)
			.Distinct(StringComparer.Ordinal)
			.Take(3)
			.ToList();
		// Joins the names with ", ". For example, owned Slinger Camp and Smooth Stones sharing a
		// tag would give "Slinger Camp, Smooth Stones".
		return candidates.Count == 0 ? string.Empty : string.Join(", ", candidates);
	}

	/// <summary>
	/// Returns true when the id has a level above zero in any of the four level dictionaries: fort,
	/// champion, major or passive. It is used as the ownership filter for synergy candidates.
	/// </summary>
	private bool UpgradeLevelForOwnedSynergy(string id)
	{
		// GetValueOrDefault returns 0 for a missing key, so ids never bought count as unowned
		// without raising an exception. The short-circuiting || stops at the first dictionary that
		// shows ownership.
		return _upgradeLevels.GetValueOrDefault(id) > 0 ||
			_championUpgradeLevels.GetValueOrDefault(id) > 0 ||
			_majorUpgradeLevels.GetValueOrDefault(id) > 0 ||
			_passiveUpgradeLevels.GetValueOrDefault(id) > 0;
	}
}
