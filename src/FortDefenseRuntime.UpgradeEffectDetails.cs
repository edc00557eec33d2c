/*
 * Builds the multi-line effect description shown for an upgrade id, as bullet lines that begin
 * with "- " and are separated by newline characters. UpgradeEffectDetails first tests the id
 * against status-conversion, damage-conversion, mythic-technique and realm-shift predicates, and
 * each match returns early with text built from that family's helpers. Only then does it reach a
 * large switch of fixed strings keyed by exact id. Ids the switch does not name go through guard
 * arms to the mythic-oath text, to ClanAbilityEffectDetails for clan abilities, or to a branch
 * note. Anything left after those gets generic text assembled from UpgradeShortText and
 * UpgradeTags. Both methods are static, so their output depends only on the id and on what the
 * helpers and MythicRewardInterval supply.
 */
using Godot;
using System;
using System.Linq;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// The order of checks decides which text an id gets. An id accepted by any of the four
    /// predicates above the switch returns before the switch runs, even if the switch also names
    /// it. Every path returns one complete string, so nothing here merges text from two sources. A
    /// new upgrade can be placed in a predicate-driven family or given a literal arm. An id that
    /// fits neither still produces text through the discard arm, starting with "- Effect:", not an
    /// empty result.
    /// </summary>
    private static string UpgradeEffectDetails(string id)
    {
        // Status conversion oaths are tested first. An id that the damage-conversion or
        // mythic-technique predicates would also accept therefore gets the status text. The source
        // and target names come from StatusConversionSource and StatusConversionTarget for the
        // same id and are inserted into the sentence verbatim.
        if (IsStatusConversionOath(id))
        {
            // The sentence about chaining without loops is display text only. This method looks at
            // no other picks and detects no cycle. The interpolated source and target names are
            // the only parts that vary between status conversion oaths; the second bullet is
            // identical for all of them.
            return $"- Converts {StatusConversionSource(id)} status attempts into {StatusConversionTarget(id)} instead.\n- This is a one-level Major Oath; it can chain with other conversions as long as the chain does not loop.";
        }
        // Damage conversion oaths share one template. The first bullet names the axis through
        // DamageConversionSourceName and DamageConversionTargetName.
        if (IsDamageConversionOath(id))
        {
            // The second bullet is fixed and explains both type and category conversions. Every
            // damage conversion oath shows both explanations, whichever kind of axis the id
            // actually converts. As in the multi-line switch arms below, the bullets are split by
            // a single newline, so a caller that splits on newline gets two entries here.
            return $"- Converts the {DamageConversionSourceName(id)} damage axis into {DamageConversionTargetName(id)}.\n- Type conversions change damage color and type resistance; category conversions change delivery resistance and category critical effects. Original source scaling is retained, and statuses are not converted.";
        }
        // Mythic technique oaths are resolved before the IsMythicOath guard at the end of the
        // switch, so a technique oath gets this ability-specific text rather than the generic
        // Mythic line. The ability name is found in two steps: MythicTechniqueAbilityId maps the
        // oath id to an ability id, and UpgradeName turns that ability id into its display name.
        // The unlock requirement in the second bullet is stated, not checked, here.
        if (IsMythicTechniqueOath(id))
        {
            // {MythicRewardInterval} is interpolated, so the text reads "24-wave", as in the
            // IsMythicOath fallback arm below.
            return $"- Upgrades {UpgradeName(MythicTechniqueAbilityId(id))} into a one-level Mythic version.\n- Requires the matching clan technique to be unlocked and appears on {MythicRewardInterval}-wave Mythic Oath rewards.";
        }
        // Realm-shift rewards are checked after all three oath predicates, so an id that an oath
        // predicate also accepts gets the oath text. Their descriptions live in
        // FortDefenseRealmShiftRewards, not in this switch, so their wording is edited there.
        if (FortDefenseRealmShiftRewards.IsReward(id))
        {
            // The definition's EffectDetails string is returned unchanged, with no added "- "
            // prefix and no tag line. Its layout is whatever the definition holds and may differ
            // from the bullet format built in this method.
            return FortDefenseRealmShiftRewards.Definition(id).EffectDetails;
        }

        // Constant string patterns match only by exact, case-sensitive equality. An id with other
        // casing or extra whitespace skips every literal arm and falls to the guards. Literal arms
        // come before the guard arms, so a literal entry overrides any guard that would accept the
        // same id. The passive arms call PassiveIncrementText with PassiveRarity.Default, so their
        // number describes a default pick. The five potency ids share one arm through an or
        // pattern. Guards run top to bottom, so an id that is both a Mythic Oath and a clan
        // ability gets the Mythic line. With short text "X" and tags a and b, the discard arm
        // gives "- Effect: X.\n- Tags: a, b."; with no tags its second line is "- Tags: .".
        return id switch
        {
            "palisade" => "- Adds +70 max fort health and immediately repairs 80 health.",
            "ward" => "- Reduces incoming fort damage and improves Spirit defense.",
            "watchtower" => "- Adds autonomous fort shots; Watchtower and Archer Post fire projectile attacks from the fort.",
            "scout_watch" => "- Adds +10% chance per level to receive a Watch-Stone scouting report before a counted wave.\n- Max level 5: 50% chance.\n- Scouting offers one preparation choice before the wave begins.",
            "hearth" => "- Immediately repairs the fort for 90 x clan repair multiplier and improves future repair value.",
            "outer_palisade_ring" => "- Builds an outer ring of wall segments. Enemies outside the ring attack those walls before reaching the fort.",
            "stone_outworks" => "- Upgrades outer wall segments into higher-health stone outworks.",
            "thorn_woven_walls" => "- Wall attackers take thorn damage and receive Bleed.",
            "black_ice_barricades" => "- Wall attackers receive Chill/slow and can briefly Freeze if already chilled.",
            "repair_crews" => "- Repairs damaged wall segments over time and between waves.",
            "murder_holes" => "- Adds extra ranged damage against enemies fighting at wall segments.",
            "ogham_sealed_outworks" => "- Broken wall segments release Ogham pulse damage and Fracture nearby attackers.",
            "fallback_rings" => "- Adds up to two additional inner wall rings for enemies to break through.",
            "spike_ditch" => "- Wall attackers take damage and slow from defensive ditches.",
            "sally_gates" => "- Periodically strikes enemies clustered against wall segments.",
            "emergency_wall_patch" => "- Immediately repairs several damaged/broken wall segments; higher ranks patch more walls.",
            "kill_gate" => "- Gatehouse attacks deal extra damage to enemies fighting at walls.",
            "frost_gate" => "- Gatehouse attacks Chill wall attackers and can briefly Freeze them.",
            "oath_gate" => "- Broken walls release stronger Ogham judgment and Fracture attackers.",
            "mercy_gate" => "- Repairs damaged walls and fort health during attacks.",
            "warrior_patrol" => "- Spawns Warrior troops with their own health around the fort.\n- Warriors intercept enemies and deal melee damage in close range.",
            "warrior_veterans" => "- Increases Warrior health and damage.",
            "warrior_company" => "- Increases the number of Warriors that can be active.",
            "warrior_roving_patrol" => "- Warrior formation leaves the fort ring and moves toward enemy clusters.",
            "warrior_oath_banner" => "- Warriors gain stronger coordinated strikes and wider cleaves.",
            "shield_banner" => "- Adds shield-banner protection for troop/fort defense.",
            "interlocking_shields" => "- Increases troop health and reduces fort damage taken.",
            "shield_push" => "- Shield defenders periodically shove enemies back.",
            "kings_guard" => "- Warriors block more enemies and reduce fort damage.",
            "unbreakable_line" => "- Adds fort damage reduction and stronger line-holding defense.",
            "spear_company" => "- Spawns Spearmen with their own health around the fort.\n- Spearmen intercept enemies and thrust through short lines.",
            "long_spears" => "- Increases Spearman range.",
            "braced_spears" => "- Spearmen deal bonus damage to large and boar-type enemies.",
            "ashwood_shafts" => "- Spearmen attack faster.",
            "hedge_spears" => "- More Spearmen can strike together.",
            "veteran_phalanx" => "- Spearmen gain health and slow enemies they hit.",
            "spear_blizzard" => "- Spear-wall thrusts become frost lanes that damage, Chill, and can Freeze.",
            "slinger_camp" => "- Spawns Slingers with their own health around the fort.\n- Slingers fire ranged stones that splash into nearby enemies.",
            "smooth_stones" => "- Slinger stones ricochet into extra enemies.",
            "lead_bullets" => "- Slinger shots hit much harder but fire more slowly.",
            "hill_slingers" => "- Slingers gain range and knockback.",
            "storm_stones" => "- Increases shots per Slinger volley.",
            "master_slingers" => "- Slinger hits can Fracture enemies.",
            "stonefall_chorus" => "- Slinger splash calls a mist/chill/fracture chorus around clustered enemies.",
            "wolf_pack" => "- Spawns Wolves with their own health after the wolf event.\n- Wolves bite enemies in melee and can trigger pack-pounce effects.",
            "wolf_alpha" => "- Adds a stronger alpha wolf.",
            "wolf_hunters" => "- Adds more wolves and improves bite damage.",
            "wolf_moon_howl" => "- Wolves periodically howl, slowing and damaging nearby enemies.",
            "wolf_sidhe_bond" => "- Wolves move faster and hit harder.",
            "wolf_winter_hunt" => "- Wolf pounces add Bleed, Chill, and winter burst damage.",
            "druid_circle" => "- Spawns allied Druids that cast area spirit/oak attacks.",
            "druid_focus" => "- Druids trade area splash for stronger single-target strikes.",
            "druid_thicket" => "- Roots slow enemies across a wider area.",
            "druid_menders" => "- Druid casts also repair the fort.",
            "druid_stormcall" => "- Druid area spells become wider and stronger.",
            "druid_grove" => "- Major Oath: Druids cast faster, wider, and harder.",
            "deep_grove" => "- Mythic Oath: Druid casts leave living grove bursts that damage and slow enemies.",
            "drunken_warrior" => "- Recruits an axe ally who moves around the battlefield and whirls through nearby enemies.",
            "drunken_whirl" => "- Drunken Warrior spins faster, hits more targets, and gains a wider axe radius.",
            "blood_axe" => "- Drunken Warrior hits apply Bleed instead of Burn.",
            "flaming_axe" => "- Drunken Warrior hits apply Burn instead of Bleed.",
            "drunken_bard" => "- Recruits a bard ally whose song increases damage and fort defense.",
            "bard_song" => "- Bard song lasts longer and increases damage and defense.",
            "bard_battle_hymn" => "- Bard song also improves attack speed and damage.",
            "bard_resonant_refrain" => "- Bard song expands area and projectile reach.",
            "never_drink_alone" => "- Major Oath: unlocks both Drunken Warrior and Drunken Bard in the same run.",
            "many_teachers" => "- Mythic Oath: champion upgrades increase Drunken Warrior damage, attack speed, enemies hit, and status effects.",
            "blackthorn_stakes" => "- Enemies near the fort take recurring damage, slow, and receive Bleed.",
            "tide_moat" => "- Creates a persistent tide field around the fort that slows enemies and slightly reduces incoming fort damage.",
            "forge_brazier" => "- Creates a burning field near the fort that deals recurring Fire damage and can leave Burn.",
            "archer_post" => "- Adds extra fort projectile shots; scales with Watchtower/Yew Barrage support.",
            "name_ribbon" => "- Hybrid fort upgrade: repairs the fort and improves resistance to name-hunger.",
            "winter_tide" => "- Tide effects apply Chill, enabling Frost and Freeze upgrades.",
            "sidhe_mist" => "- Creates Mist fields near the fort; enemies inside move slower and deal less direct damage to the fort.",
            "frostroot_grove" => "- Druid root/control effects also apply Chill.",
            "black_ice_moat" => "- Creates a persistent black-ice field near the fort that applies Chill and can briefly Freeze.",
            "raven_fog" => "- Raven Luck effects improve when mist is present.",
            "rime_spear_shafts" => "- Spear hits apply Chill and punish chilled large enemies.",
            "mist_slung_stones" => "- Slinger splash applies Mist and light Chill.",
            "frost_bitten_fangs" => "- Wolf bites Chill bleeding prey.",
            "white_breath_watchtower" => "- Fort shots apply Chill and can Freeze already-chilled targets.",
            "marsh_fog_trenches" => "- Marsh terrain emits Mist/Chill banks and stronger slow.",
            "black_ice_kill_zone" => "- Trap and terrain kill-zones create black-ice fields that damage, Chill, and can Freeze.",
            "ogham_hoarfrost" => "- Sacred Ogham can echo Chill/Mist to nearby enemies.",
            "sidhe_fog_bell" => "- Bard pulses extend Mist/Chill and punish slowed enemies.",
            "ninth_wave_undertow" => "- Tide pulses build toward freezing undertows.",
            "frostroot_thicket" => "- Chilled deaths create frostroot shatter bursts.",
            "raven_white_fog" => "- Raven kills spread Mist/Chill nearby.",
            "cold_iron_forge" => "- Cold iron deals bonus damage to chilled enemies and can apply Chill.",
            "black_ice_engine" => "- Trap/terrain kill-zones become stronger frost engines that damage, Chill, Freeze, and shatter.",
            "boar_tusks" => "- Adds max fort health and damages enemies near the fort.",
            "boar_hunt_trophy" => "- Large and boar-type enemies take extra damage.",
            "raven_omen" => "- Grants temporary Luck during event rewards, improving passive rarity odds.",
            "raven_omen_crown" => "- Raven Luck spikes become larger.",
            "wisp_lantern" => "- Restores rerolls from wisp rewards.",
            "wisp_lantern_web" => "- Wisp rewards restore extra rerolls.",
            "redcap_spoils" => "- Increases champion damage but makes bonus events more likely.",
            "oathbreaker_chain" => "- Bosses take extra damage and boss kills grant Luck.",
            "sidhe_gatehouse" => "- Periodically shoves/slows non-boss enemies near the gate.",
            "ogham_kill_zone" => "- Enemies near the fort take more damage from all sources.",
            "raven_watch" => "- Distant kills can grant temporary Luck.",
            "cattle_raid_lures" => "- Pulls some distant non-boss enemies away from the direct fort route.",
            "stone_circle_bastion" => "- Each troop/allied-champion group reduces fort damage taken.",
            "clan_storehouses" => "- Adds max fort health and repairs the fort immediately.",
            "granaries" => "- Improves repairs and restores fort health after completed waves.",
            "sacred_well" => "- Sometimes grants extra Oath Embers and repairs the fort.",
            "cattle_wealth" => "- Improves bonus-event reward value.",
            "trade_caravan" => "- Periodically restores rerolls.",
            "royal_treasury" => "- Boss rewards grant extra Luck and rerolls.",
            "weather_rites" => "- Enables weather systems and weather follow-up upgrades.",
            "driving_rain" => "- Rain weakens Burn but improves Mist.",
            "heavy_fog" => "- Fog improves Mist duration and battlefield coverage.",
            "thunderstorm" => "- Periodically deals lightning damage to enemies.",
            "strong_winds" => "- Projectiles travel farther/faster.",
            "winter_frost" => "- Slowed enemies gain Chill.",
            "ritual_circle" => "- Starts periodic ritual pulses around the fort.",
            "moon_ritual" => "- Ritual pulses repair the fort.",
            "sun_ritual" => "- Ritual pulses damage enemies.",
            "blood_sacrifice" => "- Trades a small amount of fort health for temporary power.",
            "ancestor_rite" => "- Rituals add spirit charges.",
            "great_ceremony" => "- Rituals grant a temporary global damage and speed bonus.",
            "raven_flock" => "- Ravens periodically strike wounded enemies.",
            "raven_eyes" => "- Raven attacks Expose enemies.",
            "carrion_feast" => "- Enemy deaths call raven strikes nearby.",
            "messenger_ravens" => "- Ravens attack more often.",
            "battle_crows" => "- Ravens hit more enemies.",
            "murder_ravens" => "- Ravens deal more damage to more enemies.",
            "trapworks" => "- Adds periodic traps near the fort.",
            "pit_trap" => "- Traps deal more damage.",
            "hidden_spears" => "- Traps apply Bleed.",
            "rolling_logs" => "- Traps knock enemies back.",
            "fire_pit" => "- Traps create burning fields; Burn lingers after enemies leave.",
            "net_trap" => "- Traps slow for longer.",
            "camouflaged_pit" => "- Traps trigger more often and punish slowed enemies.",
            "terrain_works" => "- Adds terrain kill-zones that damage and slow.",
            "stone_walls" => "- Adds fort durability and damage reduction.",
            "sacred_grove" => "- Slows enemies near the fort.",
            "marshland" => "- Slows all enemies.",
            "rocky_outcrop" => "- Improves ranged reach.",
            "hill_fort" => "- Improves fort durability and ranged reach.",
            "ancestor_shrine" => "- Spawns Spirit defenders with their own health.",
            "hero_spirits" => "- Spirit defenders hit harder and spawn in greater numbers.",
            "champion_spirits" => "- Adds stronger Spirit defenders.",
            "spirit_army" => "- Greatly increases Spirit defender count.",
            "honored_dead" => "- Completed waves add spirit charges.",
            "eternal_watch" => "- Spirit defenders slow enemies and return faster.",
            "bard_hall" => "- Unlocks bard/morale upgrades.",
            "heroic_ballad" => "- Champions deal more damage.",
            "war_drums" => "- Morale and bard songs improve attack speed.",
            "lament" => "- Troops recover faster; kills can improve attack speed.",
            "epic_ballad" => "- Bard and morale bonuses become stronger.",
            "great_forge" => "- Unlocks forge upgrades for projectiles, spears, troops, gates, and weapons.",
            "steel_arrowheads" => "- Projectiles and slinger stones deal more damage.",
            "tempered_spears" => "- Melee troops and spear attacks deal more damage.",
            "chainmail" => "- Troops gain health and fort damage is reduced.",
            "reinforced_gates" => "- Adds fort health and reduces fort damage taken.",
            "master_smith" => "- Slightly increases melee/projectile damage and grants +1 Luck.",
            "sacred_ogham" => "- Starts Ogham pulse effects and enables Ogham follow-up upgrades.",
            "binding_ogham" => "- Enemies near the fort move slower.",
            "fire_ogham" => "- Burn effects deal more damage.",
            "truth_ogham" => "- Enemies near the fort take more damage.",
            "death_ogham" => "- Wounded enemies take extra damage and deaths pulse nearby damage.",
            "living_ogham" => "- Repairs the fort immediately and strengthens future repairs.",
            "clan_hall" => "- Troops gain health and damage as they train together.",
            "young_warriors" => "- Melee troops deal more damage.",
            "champion_guard" => "- Champions deal more damage and troops protect better.",
            "elite_retinue" => "- Troops gain health and melee damage.",
            "clan_muster" => "- Raises troop spawn counts and reduces spawn delays.",
            "morale_feast" => "- Starts morale pulses that boost damage and defense.",
            "high_morale" => "- Morale pulses improve damage and troop health.",
            "victory_feast" => "- Completed waves restore morale and can grant rerolls.",
            "heroic_charge" => "- Morale pulses shove enemies and improve troop movement.",
            "inspiring_leader" => "- Morale lasts longer and troops return faster.",
            "last_stand_morale" => "- Fort takes less damage when health is low.",
            "sovereign_stone" => "- Enemies near the fort take more damage and are easier to Expose.",
            "abundance_cauldron" => "- Adds max fort health and performs a large repair.",
            "brigid_flame" => "- Burns enemies near the fort and improves Burn potency.",
            "silver_hand" => "- Refreshes champion abilities and improves speed/damage.",
            "many_speared_oath" => "- Melee cleaves gain stronger oath-spear projectiles.",
            "legendary_echoes" => "- Adds spirit charges and a temporary heroic damage bonus.",
            "mustering_grounds" => "- All troop lines spawn more defenders and return faster; mixed troop builds trigger Mustering Pulse.",
            "living_bulwark" => "- Troops gain much more health and protect the fort longer.",
            "weapon" => "- Increases champion basic attack damage by 18 per level.",
            "focus" => "- Increases champion range, damage, and attack speed.",
            "oathbond" => "- Increases champion reach and fort protection; adds fort max health when picked.",
            "mastery" => "- Reduces active skill cooldowns and extends ability duration.",
            "ability_power" => "- Active abilities hit/heal harder; each level strongly boosts ability potency.",
            "battle_trance" => "- Improves attack speed when enemies are close and adds champion damage.",
            "fleet_foot" => "- Increases champion movement speed.",
            "crit_oath" => "- Adds critical chance and critical damage.",
            "light_training" => "- Increases Spirit/Truth ability damage.",
            "fort_bond" => "- Reduces incoming fort damage through champion discipline.",
            "geis_last_stand" => "- Champion damage rises as fort health falls.",
            "mercy_cut" => "- Kills repair the fort.",
            "name_bound_weapon" => "- Boss kills improve champion basic attacks for this run.",
            "oath_echo" => "- Active abilities echo shortly after casting at reduced power.",
            "twin_geasa" => "- Alternating Q/E skills empowers the next cast.",
            "aoe_reach" => $"- Passive: {PassiveIncrementText(id, PassiveRarity.Default)} per default pick; higher rarity multiplies this.",
            "oath_damage" => $"- Passive: {PassiveIncrementText(id, PassiveRarity.Default)} per default pick; higher rarity multiplies this.",
            "oath_recovery" => $"- Passive: {PassiveIncrementText(id, PassiveRarity.Default)} per default pick and immediately repairs the fort.",
            "champion_cadence" => $"- Passive: {PassiveIncrementText(id, PassiveRarity.Default)} per normal pick; affects player and allied champions.",
            "projectile_force" => $"- Passive: {PassiveIncrementText(id, PassiveRarity.Default)} per default pick.",
            "melee_pressure" => $"- Passive: {PassiveIncrementText(id, PassiveRarity.Default)} per normal pick.",
            "projectile_focus" => $"- Passive: {PassiveIncrementText(id, PassiveRarity.Default)} per default pick and widens projectile trails.",
            "siege_focus" => $"- Category passive: {PassiveIncrementText(id, PassiveRarity.Default)} per default pick.",
            "spellcraft" => $"- Category passive: {PassiveIncrementText(id, PassiveRarity.Default)} per default pick; existing spell-status potency remains.",
            "status_weaving" => $"- Category passive: {PassiveIncrementText(id, PassiveRarity.Default)} per default pick.",
            "physical_potency" or "fire_potency" or "frost_potency" or "spirit_potency" or "bleed_potency" => $"- Damage-type passive: {PassiveIncrementText(id, PassiveRarity.Default)} per default pick, intentionally stronger than category scaling.",
            "critical_chance" => $"- Passive: {PassiveIncrementText(id, PassiveRarity.Default)} per default pick; Luck also adds diminishing-return crit chance.",
            "critical_damage" => $"- Passive: {PassiveIncrementText(id, PassiveRarity.Default)} per default pick.",
            _ when IsMythicOath(id) => $"- One-level Mythic Oath. Appears every {MythicRewardInterval} waves when prerequisites are met.",
            _ when IsClanAbilityUpgrade(id) => ClanAbilityEffectDetails(id),
            _ when IsClanTechniqueBranchUpgrade(id) => "- Modifies unlocked clan techniques. Chain and Split branches are mutually exclusive.",
            _ => $"- Effect: {UpgradeShortText(id)}.\n- Tags: {string.Join(", ", UpgradeTags(id))}."
        };
    }

    /// <summary>
    /// Holds fixed two-bullet descriptions for 24 clan ability ids, three for each of eight id
    /// prefixes. Within UpgradeEffectDetails it is reached through the IsClanAbilityUpgrade guard.
    /// That guard runs only after no literal arm matched and IsMythicOath rejected the id, so an id
    /// listed here never gets this text if it is also a Mythic Oath. Like the caller, it is static
    /// and depends only on the id and the helpers it calls.
    /// </summary>
    private static string ClanAbilityEffectDetails(string id)
    {
        // Each named arm returns exactly two bullets joined by one newline character. An id that
        // IsClanAbilityUpgrade accepts but this table omits falls to the discard arm. That arm's
        // template is character for character the same as the generic default in
        // UpgradeEffectDetails, so such an ability still shows its short text and tags. For
        // example, with short text "X" and tags a and b, it reads "- Effect: X.\n- Tags: a, b.".
        // If only one of the two fallback templates is changed, clan abilities without an entry
        // will read differently from other unlisted upgrades.
        return id switch
        {
            "ri_shield_throw" => "- Fires shield projectiles at several nearby enemies.\n- Deals Projectile damage and scales with projectile upgrades.",
            "ri_oath_taunt" => "- Briefly grants Shield Wall defense.\n- Knocks nearby enemies away from the fort.",
            "ri_stone_guard" => "- Repairs the fort immediately.\n- Grants a short Oak Ward defensive effect.",
            "dorcha_shadow_mark" => "- Exposes enemies in the target area.\n- Deals Spirit damage around the mark.",
            "dorcha_thorn_trap" => "- Damages enemies in a blackthorn snare.\n- Applies Bleed and slow to trapped enemies.",
            "dorcha_raven_knives" => "- Strikes several nearby enemies with raven projectiles.\n- Can grant a small temporary Luck omen.",
            "darach_frostroot" => "- Applies Chill to enemies in a wide root area.\n- Slows affected enemies.",
            "darach_grove_bloom" => "- Repairs the fort.\n- Damages enemies around the fort with Spirit damage.",
            "darach_thorn_ward" => "- Grants a short defensive ward.\n- Applies Bleed to enemies near the fort.",
            "farraige_harpoon_tide" => "- Hits a nearby enemy with a tide harpoon.\n- Deals Projectile damage and applies Chill.",
            "farraige_undertow_net" => "- Applies Mist in a broad area.\n- Slows enemies caught in the undertow.",
            "farraige_frozen_volley" => "- Fires frozen projectiles at several enemies.\n- Deals damage and applies Chill.",
            "luatha_dash_strike" => "- Deals Melee damage in a dash-sized area.\n- Briefly improves champion attack speed.",
            "luatha_afterimage" => "- Creates an afterimage strike ahead of the champion.\n- Damages enemies in a compact area.",
            "luatha_ember_feint" => "- Deals ember burst damage around the champion.\n- Repairs the fort slightly.",
            "solais_lantern_lance" => "- Pierces enemies in a line with Spirit projectile damage.\n- Scales with projectile and Spirit damage bonuses.",
            "solais_truth_prism" => "- Deals Spirit damage around the prism.\n- Briefly strengthens Truth Beacon.",
            "solais_oath_reveal" => "- Exposes several enemies near the fort.\n- Deals Spirit damage to revealed enemies.",
            "ceardai_anvil_mine" => "- Detonates a forge-fire mine in an area.\n- Applies Burn to enemies in the blast.",
            "ceardai_spark_turret" => "- Summons a temporary spark turret.\n- The turret fires forge projectiles at enemies.",
            "ceardai_rivet_storm" => "- Repairs the fort immediately.\n- Damages enemies around the fort.",
            "siocain_mist_needle" => "- Fires mist needles into nearby enemies.\n- Applies Mist and Chill while dealing Spirit projectile damage.",
            "siocain_frost_mirror" => "- Grants a brief ward at the fort.\n- Damages and Chills nearby enemies; misted enemies can Freeze.",
            "siocain_lake_shatter_word" => "- Shatters Frozen enemies for frost burst damage.\n- If no Frozen target is available, spreads Mist, Chill, and frost damage nearby.",
            _ => $"- Effect: {UpgradeShortText(id)}.\n- Tags: {string.Join(", ", UpgradeTags(id))}."
        };
    }
}
