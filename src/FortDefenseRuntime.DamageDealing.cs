/*
 * Computes the fort-defense combat numbers. Incoming enemy damage gets per-type and per-category
 * reduction multipliers, each with a floor. Champion attack cadence, range, movement speed and
 * ability timing come from upgrade, champion-upgrade, major-upgrade and talent levels. Fort
 * repairs are applied here. All outgoing damage ends in the string-based DealDamage, which reads
 * the shared _enemies list and updates each enemy's Hp and last-damage fields, plus the
 * largest-hit and critical counters. Area, line and melee helpers pick enemies by distance after
 * scaling sizes through AreaRadius. Overloads that take a FortDamageSourceDefinition unpack its
 * display name and, in most cases, its type and category, then forward to the string-based
 * overloads.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Each damage type subtracts its upgrade levels from 1 and is clamped to a floor. For example,
    /// Fire with hearth 2 and tide_moat 1 gives 1 - 0.07 - 0.03 = 0.90, and it can never fall below
    /// 0.70. Realm-echo keys are read with GetValueOrDefault, so an absent key counts as level
    /// zero.
    /// </summary>
    private float IncomingEnemyTypeDefenseMultiplier(FortDamageType incomingType)
    {
        return FortDamageProfile.NormalizeType(incomingType) switch
        {
            FortDamageType.Fire => System.Math.Max(0.70f, 1 - (_upgradeLevels["hearth"] * 0.035f) - (_upgradeLevels["tide_moat"] * 0.03f) - (_upgradeLevels["driving_rain"] * 0.03f) - (_upgradeLevels.GetValueOrDefault("realm_echo_red_anvil_threshold_mercy_hearth") * 0.04f)),
            FortDamageType.Frost => System.Math.Max(0.72f, 1 - (_upgradeLevels["winter_tide"] * 0.03f) - (_upgradeLevels["black_ice_moat"] * 0.035f) - (_upgradeLevels["hearth"] * 0.02f) - (_upgradeLevels.GetValueOrDefault("realm_echo_drowned_sea_road_drowned_repair") * 0.035f)),
            FortDamageType.Spirit => System.Math.Max(0.70f, 1 - (_upgradeLevels["ward"] * 0.04f) - (_upgradeLevels["truth_ogham"] * 0.035f) - (_championUpgradeLevels["oathbond"] * 0.022f) - (_upgradeLevels.GetValueOrDefault("realm_echo_sidhe_mound_unclouded_ring") * 0.04f)),
            FortDamageType.Bleed => System.Math.Max(0.72f, 1 - (_upgradeLevels["thorn_woven_walls"] * 0.035f) - (_upgradeLevels["repair_crews"] * 0.03f) - (_upgradeLevels.GetValueOrDefault("realm_echo_blackthorn_grove_remembered_wound") * 0.04f)),
            _ => 1
        };
    }

    /// <summary>
    /// Works like the type multiplier but by damage category. Siege has the lowest floor at 0.64
    /// and also draws on talent ranks and a major upgrade. Every category other than Siege,
    /// Projectile and Melee takes full damage (1).
    /// </summary>
    private float IncomingEnemyCategoryDefenseMultiplier(FortDamageCategory category)
    {
        return category switch
        {
            FortDamageCategory.Siege => System.Math.Max(0.64f, 1
                - (_upgradeLevels["outer_palisade_ring"] * 0.03f)
                - (_upgradeLevels["stone_outworks"] * 0.045f)
                - (_upgradeLevels["ogham_sealed_outworks"] * 0.03f)
                - (_majorUpgradeLevels["great_palisade"] * 0.045f)
                - (TalentRank("ri_gate_memory") * 0.02f)
                - (TalentRank("ceardai_siege_rivets") * 0.016f)
                - (_upgradeLevels.GetValueOrDefault("realm_echo_fomorian_shore_broken_surf") * 0.04f)),
            FortDamageCategory.Projectile => System.Math.Max(0.76f, 1
                - (_upgradeLevels["watchtower"] * 0.02f)
                - (_upgradeLevels["strong_winds"] * 0.025f)
                - (_upgradeLevels["shield_banner"] * 0.025f)
                - (TalentRank("farraige_mist_sail_bridge") * 0.012f)),
            FortDamageCategory.Melee => System.Math.Max(0.76f, 1
                - (_upgradeLevels["palisade"] * 0.025f)
                - (_upgradeLevels["warrior_patrol"] * 0.015f)
                - (_upgradeLevels["shield_banner"] * 0.025f)),
            _ => 1
        };
    }

    /// <summary>
    /// Each group is clamped on its own and the groups are multiplied, so the total can go below
    /// any single floor. With both swift_rush and forge_overdrive active, the product alone is 0.45
    /// * 0.72 = 0.324 before the other groups apply.
    /// </summary>
    private float AttackCooldownMultiplier()
    {
        float multiplier = 1f;
        if (HasEffect("swift_rush")) multiplier *= 0.45f;
        if (HasEffect("forge_overdrive")) multiplier *= 0.72f;
        multiplier *= System.Math.Max(0.76f, 1
            - (TalentRank("luatha_swift_hands") * 0.018f)
            - (TalentRank("luatha_knife_dance") * 0.025f)
            - (TalentRank("luatha_name_thread") * 0.03f)
            - (TalentRank("luatha_dawn_without_waste") * 0.035f));
        // Focus 5 would give 1 - 0.35 = 0.65, which the floor raises to 0.68.
        multiplier *= System.Math.Max(0.68f, 1f - _championUpgradeLevels["focus"] * 0.07f);
        multiplier *= System.Math.Max(0.72f, 1 - (_championUpgradeLevels["battle_trance"] * 0.06f));
        multiplier *= System.Math.Max(0.62f, 1 - (_majorUpgradeLevels["sidhe_step"] * 0.045f) - (_majorUpgradeLevels["oath_overflow"] * 0.02f));
        multiplier *= System.Math.Max(0.78f, 1
            - (_upgradeLevels.GetValueOrDefault("realm_echo_sidhe_mound_quiet_step") * 0.03f)
            - (_upgradeLevels.GetValueOrDefault("realm_echo_red_anvil_threshold_red_anvil_word") * 0.02f));
        // These effect checks stack on top of the realm-echo upgrade group above, so owning the
        // upgrade and having the matching effect both count.
        if (HasEffect("realm_sidhe_quiet_step")) multiplier *= 0.94f;
        if (HasEffect("realm_red_anvil_word")) multiplier *= 0.96f;
        // The passive cadence multiplier is applied last. AbilityCooldown uses it as well, so a
        // change to it affects both attacks and abilities.
        multiplier *= PassiveCadenceMultiplier();
        return multiplier;
    }

    /// <summary>
    /// Uses the clan's current champion. The overload below lets other code pass a different
    /// champion definition.
    /// </summary>
    private float ChampionAttackRange() => ChampionAttackRange(_clan.Champion);

    private float ChampionAttackRange(ChampionDefinition champion)
    {
        // Focus adds 22 range per level and oathbond adds 8; for
        // example, focus 2 adds 44.
        return champion.AttackRange + _championUpgradeLevels["focus"] * 22 + _championUpgradeLevels["oathbond"] * 8;
    }

    /// <summary>
    /// Fleet-foot adds a flat amount first, and sidhe_step then scales the sum. For example, base
    /// 100, fleet_foot 2 at 10 per level and sidhe_step 1 gives 120 * 1.055 = 126.6.
    /// </summary>
    private float ChampionMovementSpeed(float baseSpeed, float fleetFootSpeedPerLevel)
    {
        return (baseSpeed + _championUpgradeLevels["fleet_foot"] * fleetFootSpeedPerLevel) * (1 + _majorUpgradeLevels["sidhe_step"] * 0.055f);
    }

    /// <summary>
    /// Flat reductions come first: base 10 with mastery 2 and focus 1 gives 10 - 2.5 - 0.25 = 7.25.
    /// That value is then multiplied by the cadence, sidhe_step and talent factors. The outer Max
    /// keeps the result at 2 or more, even if the flat reductions drive the subtotal negative.
    /// </summary>
    private double AbilityCooldown(double baseCooldown)
    {
        return System.Math.Max(2, (baseCooldown - _championUpgradeLevels["mastery"] * 1.25 - _championUpgradeLevels["focus"] * 0.25) * PassiveCadenceMultiplier() * System.Math.Max(0.7f, 1f - _majorUpgradeLevels["sidhe_step"] * 0.05f)
            * System.Math.Max(0.82f, 1
                - (TalentRank("luatha_swift_hands") * 0.012f)
                - (TalentRank("luatha_quick_oath") * 0.02f)
                - (TalentRank("luatha_knife_dance") * 0.018f)
                - (TalentRank("luatha_name_thread") * 0.025f)));
    }

    /// <summary>
    /// Purely additive. For example, base 5 with mastery 2 and oathbond 1 gives 5 + 3 + 0.5 = 8.5.
    /// </summary>
    private double AbilityDuration(double baseDuration)
    {
        return baseDuration + _championUpgradeLevels["mastery"] * 1.5 + _championUpgradeLevels["oathbond"] * 0.5;
    }

    /// <summary>
    /// Heals are clamped to _fortMaxHp. The ri_king_under_stone bonus reads _fortHp before this
    /// heal is added. For example, at max 1000 and hp 300, 300 &lt; 350, so the bonus applies to
    /// this repair.
    /// </summary>
    private void RepairFort(float amount)
    {
        _fortHp = System.Math.Min(_fortMaxHp, _fortHp + amount * _clan.RepairMultiplier * PassiveRepairMultiplier() * ClanRepairMultiplier() * (1f
            + TalentRank("ri_hearth_oath") * 0.02f
            + TalentRank("ri_living_rampart") * 0.018f
            + TalentRank("ri_king_under_stone") * (_fortHp < _fortMaxHp * 0.35f ? 0.06f : 0f)
            + TalentRank("darach_green_menders") * 0.025f
            + TalentRank("darach_mercy_grove") * 0.018f
            + TalentRank("darach_fifth_peace_grove") * 0.050f
            + TalentRank("solais_mercy_beacon") * 0.014f
            + TalentRank("ceardai_living_iron") * 0.016f
            + TalentRank("siocain_winter_mercy_bridge") * 0.014f));
    }

    /// <summary>
    /// Area damage with the generic area-effect source.
    /// </summary>
    private void DamageEnemiesNear(Vector2 origin, float radius, float damage)
    {
        DamageEnemiesNear(origin, radius, damage, FortDefenseDamageSources.AreaEffects);
    }

    private void DamageEnemiesNear(Vector2 origin, float radius, float damage, FortDamageSourceDefinition source, bool allowCritical = true)
    {
        DamageEnemiesNear(origin, radius, damage, source.DisplayName, source.DamageType, allowCritical, source.Category);
    }

    /// <summary>
    /// Every enemy within the scaled radius (inclusive) is hit, with no cap and no ordering. Dead
    /// enemies are not filtered here, but DealDamage returns early for them.
    /// </summary>
    private void DamageEnemiesNear(Vector2 origin, float radius, float damage, string source, FortDamageType damageType = FortDamageType.Auto, bool allowCritical = true, FortDamageCategory damageCategory = FortDamageCategory.Auto)
    {
        float scaledRadius = AreaRadius(radius);
        foreach (var enemy in _enemies.Where(enemy => enemy.Position.DistanceTo(origin) <= scaledRadius))
        {
            DealDamage(enemy, damage, source, allowCritical: allowCritical, damageType: damageType, damageCategory: damageCategory);
        }
    }

    /// <summary>
    /// Only the display name is forwarded to the string-based overload, together with the
    /// multiplier and secondary-effect flag.
    /// </summary>
    private void ApplyFrostShatter(Vector2 position, float radius, float damage, FortDamageSourceDefinition source, float damageMultiplier = 1, bool allowSecondaryEffects = true)
    {
        ApplyFrostShatter(position, radius, damage, source.DisplayName, damageMultiplier, allowSecondaryEffects);
    }

    /// <summary>
    /// Sum of five terrain upgrade levels. Each level counts once, whichever of the five it comes
    /// from.
    /// </summary>
    private int TerrainKillZoneLevel()
    {
        return _upgradeLevels["terrain_works"] + _upgradeLevels["stone_walls"] + _upgradeLevels["marshland"] + _upgradeLevels["rocky_outcrop"] + _upgradeLevels["hill_fort"];
    }

    /// <summary>
    /// Builds a line through the target that starts 18 units behind it along the thrust direction
    /// and runs forward by a scaled reach.
    /// </summary>
    private void ApplySpearWallThrust(Vector2 origin, EnemyState target, float sourceDamage)
    {
        Vector2 direction = target.Position - origin;
        // Falls back to the fort-to-target direction when the origin sits on the target, then to
        // Vector2.Right, so Normalized never receives a near-zero vector.
        if (direction.LengthSquared() <= 0.01f) direction = target.Position - FortPosition;
        if (direction.LengthSquared() <= 0.01f) direction = Vector2.Right;
        direction = direction.Normalized();
        Vector2 start = target.Position - direction * 18;
        Vector2 end = target.Position + direction * AreaRadius(115 + _upgradeLevels["long_spears"] * 18 + _upgradeLevels["hedge_spears"] * 16 + _majorUpgradeLevels["walking_spear_hedge"] * 22);
        int width = 30 + _upgradeLevels["hedge_spears"] * 4 + _majorUpgradeLevels["walking_spear_hedge"] * 5;
        // The rime bonus applies only when the target is chilled and is large or a boss. At
        // rime_spear_shafts 2 it adds 0.09 to the thrust fraction.
        float thrustMultiplier = _upgradeLevels["rime_spear_shafts"] > 0 && HasChillStatus(target) && (target.IsLarge || target.IsBoss) ? _upgradeLevels["rime_spear_shafts"] * 0.045f : 0;
        // With sourceDamage 100, hedge_spears 1 and nothing else, this gives 100 * (0.18 + 0.02) =
        // 20.
        float thrustDamage = sourceDamage * (0.18f + _upgradeLevels["spear_company"] * 0.012f + _upgradeLevels["hedge_spears"] * 0.02f + _majorUpgradeLevels["walking_spear_hedge"] * 0.05f + thrustMultiplier);
        // The original target is passed as the ignored enemy, so the thrust only hits enemies
        // behind or beside it. The cap is 7 plus hedge_spears.
        DamageEnemiesInLine(start, end, width, thrustDamage, FortDefenseDamageSources.SpearWallThrust, target, 7 + _upgradeLevels["hedge_spears"]);
        if (_upgradeLevels["spear_blizzard"] > 0 && HasChillStatus(target))
        {
            int blizzardWidth = width + 22 + _upgradeLevels["spear_blizzard"] * 5;
            float blizzardDamage = sourceDamage * (0.20f + _upgradeLevels["spear_blizzard"] * 0.07f);
            // The blizzard uses its own wider lane and still excludes the target. Enemies already
            // hit by the thrust can be hit again. The nearest ones to the line start are taken
            // first, up to 8 plus 3 per level.
            foreach (var extra in _enemies.Where(enemy => enemy != target && enemy.Hp > 0 && DistanceToSegment(enemy.Position, start, end) <= enemy.Radius + AreaRadius(blizzardWidth))
                .OrderBy(enemy => enemy.Position.DistanceTo(start))
                .Take(8 + _upgradeLevels["spear_blizzard"] * 3))
            {
                DealDamage(extra, blizzardDamage, FortDefenseDamageSources.SpearBlizzard, allowCritical: true, showDamageNumber: true);
                ApplyChill(extra, 1.1 + _upgradeLevels["spear_blizzard"] * 0.25);
                // The roll is out of 100, so spear_blizzard 2
                // gives an 18 in 100 freeze chance. Only large, boss or heavily chilled enemies
                // are eligible.
                if ((extra.IsLarge || extra.IsBoss || extra.ChillSeconds > 1.5) && _random.Next(100) < 8 + _upgradeLevels["spear_blizzard"] * 5)
                {
                    ApplyFreeze(extra, 0.32 + _upgradeLevels["spear_blizzard"] * 0.08);
                }
            }
        }
        // Chill on the target is checked again here, after the line hits, to pick which effect to
        // show.
        AddVfx(_upgradeLevels["spear_blizzard"] > 0 && HasChillStatus(target) ? "vfx.spear_blizzard" : "vfx.spear_wall_thrust", target.Position + direction * 48, 145 + _upgradeLevels["long_spears"] * 12 + _upgradeLevels["spear_blizzard"] * 16, 0.34);
    }

    private void ApplyShatteringStones(EnemyState target, float sourceDamage, string source)
    {
        // Tier is at least 1 even with no slinger upgrades. lead_bullets counts at half with
        // integer division, so 3 levels add 1. For example, slinger_camp 2, smooth_stones 1 and
        // lead_bullets 3 give tier 4.
        int slingerTier = System.Math.Max(1, _upgradeLevels["slinger_camp"] + _upgradeLevels["smooth_stones"] + _upgradeLevels["lead_bullets"] / 2 + _majorUpgradeLevels["thousand_stones"]);
        int radius = 78 + slingerTier * 7 + _upgradeLevels["hill_slingers"] * 9;
        // The splash fraction is 0.12 plus 0.018 per tier, with the tier part capped at 0.20. Tier
        // 4 gives 0.192, and from tier 12 upward it stays at 0.32.
        float splash = sourceDamage * (0.12f + System.Math.Min(0.20f, slingerTier * 0.018f));
        // The target itself is within range, so it takes splash too. Take keeps the first matches
        // in _enemies order, not the nearest ones.
        foreach (var nearby in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(target.Position) <= AreaRadius(radius))
            .Take(6 + _upgradeLevels["smooth_stones"] + _majorUpgradeLevels["thousand_stones"]))
        {
            DealDamage(nearby, splash, source);
            if (_upgradeLevels["mist_slung_stones"] > 0)
            {
                ApplyMist(nearby, 0.9 + _upgradeLevels["mist_slung_stones"] * 0.22);
                ApplyChill(nearby, 0.35 + _upgradeLevels["mist_slung_stones"] * 0.10);
            }
            // A per-enemy roll out of 100. At master_slingers 2 the fracture chance is 12.
            if (_upgradeLevels["master_slingers"] > 0 && _random.Next(100) < 6 + _upgradeLevels["master_slingers"] * 3)
            {
                ApplyFracture(nearby, 0.45 + _upgradeLevels["master_slingers"] * 0.08);
            }
        }
        // Owning mist_slung_stones alone is enough to trigger the chorus, even if the target has
        // no mist or chill.
        if (_upgradeLevels["stonefall_chorus"] > 0 && (HasMistStatus(target) || HasChillStatus(target) || _upgradeLevels["mist_slung_stones"] > 0))
        {
            int chorusRadius = radius + 70 + _upgradeLevels["stonefall_chorus"] * 18;
            float chorusDamage = sourceDamage * (0.22f + _upgradeLevels["stonefall_chorus"] * 0.07f);
            foreach (var cluster in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(target.Position) <= AreaRadius(chorusRadius))
                .Take(10 + _upgradeLevels["stonefall_chorus"] * 4))
            {
                DealDamage(cluster, chorusDamage, FortDefenseDamageSources.StonefallChorus, allowCritical: true, showDamageNumber: true);
                ApplyMist(cluster, 1 + _upgradeLevels["stonefall_chorus"] * 0.24);
                ApplyChill(cluster, 0.65 + _upgradeLevels["stonefall_chorus"] * 0.18);
                ApplyFracture(cluster, 0.45 + _upgradeLevels["stonefall_chorus"] * 0.1);
            }
        }
        // The chorus effect takes priority over the mist patch, and the plain stones effect is
        // used only when neither upgrade is owned.
        AddVfx(_upgradeLevels["stonefall_chorus"] > 0 ? "vfx.stonefall_chorus" : _upgradeLevels["mist_slung_stones"] > 0 ? "vfx.mist_chill_patch" : "vfx.shattering_stones", target.Position, radius + 34 + _upgradeLevels["stonefall_chorus"] * 18, 0.38);
    }

    private void ApplyShatteringStones(EnemyState target, float sourceDamage, FortDamageSourceDefinition source)
    {
        ApplyShatteringStones(target, sourceDamage, source.DisplayName);
    }

    /// <summary>
    /// Does nothing until black_ice_engine has a level. The sizzle damage is scaled by spell
    /// potency rather than by the caller's damage.
    /// </summary>
    private void ApplyBlackIceEngine(Vector2 center, float radius, FortDamageSourceDefinition source)
    {
        int tier = _upgradeLevels["black_ice_engine"];
        if (tier <= 0) return;
        float sizzle = (20 + tier * 14 + _upgradeLevels["black_ice_kill_zone"] * 6 + _upgradeLevels["marsh_fog_trenches"] * 4) * PassiveSpellPotencyMultiplier();
        foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(center) <= AreaRadius(radius))
            .Take(12 + tier * 4))
        {
            DealDamage(enemy, sizzle, source, allowCritical: true, showDamageNumber: true);
            ApplyMist(enemy, 1 + tier * 0.2);
            ApplyChill(enemy, 1.2 + tier * 0.28);
            // The chill check runs after ApplyChill on the same enemy, so the chill just applied
            // can let the freeze happen.
            if (HasChillStatus(enemy)) ApplyFreeze(enemy, 0.35 + tier * 0.10);
        }
        AddVfx("vfx.black_ice_engine", center, radius + 80, 0.62);
    }

    /// <summary>
    /// The bonus hit needs the target to be chilled before this call. The chill roll comes
    /// afterwards, so a hit that chills does not also get the bonus on the same call.
    /// </summary>
    private void ApplyColdIronForgeHit(EnemyState target, float sourceDamage, string source)
    {
        if (_upgradeLevels["cold_iron_forge"] <= 0 || target.Hp <= 0) return;
        if (HasChillStatus(target)) DealDamage(target, sourceDamage * (0.07f + _upgradeLevels["cold_iron_forge"] * 0.035f), FortDefenseDamageSources.ColdIronForge, allowCritical: true, showDamageNumber: true);
        // The chance is 4 + 3 per level out of 100, so level 2 gives 10.
        if (_random.Next(100) < 4 + _upgradeLevels["cold_iron_forge"] * 3)
        {
            ApplyChill(target, 0.55 + _upgradeLevels["cold_iron_forge"] * 0.15);
        }
    }

    /// <summary>
    /// Maps a source name to its definition. Names that TryGet does not know fall back to the
    /// projectile critical ricochet source.
    /// </summary>
    private void ApplyPiercingShotLane(Vector2 projectilePosition, Vector2 velocity, EnemyState target, float sourceDamage, string source)
    {
        FortDamageSourceDefinition resolvedSource = FortDefenseDamageSources.TryGet(source, out FortDamageSourceDefinition definedSource)
            ? definedSource
            : FortDefenseDamageSources.ProjectileCriticalRicochet;
        ApplyPiercingShotLane(projectilePosition, velocity, target, sourceDamage, resolvedSource);
    }

    private void ApplyPiercingShotLane(Vector2 projectilePosition, Vector2 velocity, EnemyState target, float sourceDamage, FortDamageSourceDefinition source)
    {
        // Follows the projectile's flight direction. A stationary projectile uses the
        // fort-to-target direction instead, and a zero vector becomes Vector2.Right.
        Vector2 direction = velocity.LengthSquared() > 0 ? velocity.Normalized() : target.Position - FortPosition;
        if (direction.LengthSquared() <= 0.01f) direction = Vector2.Right;
        direction = direction.Normalized();
        Vector2 start = target.Position - direction * 14;
        Vector2 end = target.Position + direction * AreaRadius(155 + _upgradeLevels["archer_post"] * 18 + _majorUpgradeLevels["archer_barrage"] * 24 + _majorUpgradeLevels["spear_projectiles"] * 18);
        int width = 24 + _upgradeLevels["watchtower"] * 2 + _majorUpgradeLevels["spear_projectiles"] * 3;
        float lanceDamage = sourceDamage * (0.18f + _majorUpgradeLevels["archer_barrage"] * 0.035f + _majorUpgradeLevels["spear_projectiles"] * 0.04f);
        // The struck target is excluded, so the lane only carries on to enemies past or around it.
        // The cap is 6 plus the archer_barrage and spear_projectiles levels.
        DamageEnemiesInLine(start, end, width, lanceDamage, source, target, 6 + _majorUpgradeLevels["archer_barrage"] + _majorUpgradeLevels["spear_projectiles"]);
        AddVfx("vfx.piercing_shot_lane", target.Position + direction * 62, 150 + _majorUpgradeLevels["spear_projectiles"] * 18, 0.30);
    }

    /// <summary>
    /// An enemy counts as in the lane when its distance to the segment is at most its own radius
    /// plus the scaled width. Hits go nearest-to-start first, up to targetCap, and the ignored
    /// enemy is matched by reference.
    /// </summary>
    private void DamageEnemiesInLine(Vector2 start, Vector2 end, float width, float damage, string source, EnemyState? ignored = null, int targetCap = 10, FortDamageType damageType = FortDamageType.Auto, FortDamageCategory damageCategory = FortDamageCategory.Auto)
    {
        float scaledWidth = AreaRadius(width);
        foreach (var enemy in _enemies.Where(enemy => enemy != ignored && enemy.Hp > 0 && DistanceToSegment(enemy.Position, start, end) <= enemy.Radius + scaledWidth)
            .OrderBy(enemy => enemy.Position.DistanceTo(start))
            .Take(targetCap))
        {
            DealDamage(enemy, damage, source, damageType: damageType, damageCategory: damageCategory);
        }
    }

    /// <summary>
    /// Carries the definition's type and category into the line hits.
    /// </summary>
    private void DamageEnemiesInLine(Vector2 start, Vector2 end, float width, float damage, FortDamageSourceDefinition source, EnemyState? ignored = null, int targetCap = 10)
    {
        DamageEnemiesInLine(start, end, width, damage, source.DisplayName, ignored, targetCap, source.DamageType, source.Category);
    }

    private void DamageEnemyWithMelee(EnemyState enemy, float sourceDamage, float statusScale = 1)
    {
        DamageEnemyWithMelee(enemy, sourceDamage, FortDefenseDamageSources.Melee, statusScale);
    }

    private void DamageEnemyWithMelee(EnemyState enemy, float sourceDamage, FortDamageSourceDefinition source, float statusScale = 1, bool temporaryTroopDamage = false)
    {
        DamageEnemyWithMelee(enemy, sourceDamage, source.DisplayName, statusScale, temporaryTroopDamage, source.DamageType);
    }

    /// <summary>
    /// The category is always forced to Melee, and the damage type defaults to Melee. Melee status
    /// oaths are applied after the hit whether or not the enemy survived.
    /// </summary>
    private void DamageEnemyWithMelee(EnemyState enemy, float sourceDamage, string source, float statusScale = 1, bool temporaryTroopDamage = false, FortDamageType damageType = FortDamageType.Melee)
    {
        DealDamage(enemy, sourceDamage, source, temporaryTroopDamage, damageType, damageCategory: FortDamageCategory.Melee);
        ApplyMeleeStatusOaths(enemy, sourceDamage, statusScale);
        // The source-name check keeps this splash from triggering itself. It needs the enemy to
        // still be alive and misted after the main hit.
        if (_majorUpgradeLevels["mist_between_blows"] > 0 && source != "Mist Between Blows" && enemy.Hp > 0 && HasMistStatus(enemy))
        {
            int tier = _majorUpgradeLevels["mist_between_blows"];
            // The splash uses DamageEnemiesNear, so the enemy just struck is also inside the
            // radius and is hit again.
            DamageEnemiesNear(enemy.Position, 92 + tier * 18, sourceDamage * (0.12f + tier * 0.035f), FortDefenseDamageSources.MistBetweenBlows, FortDamageType.Melee);
            ApplySlowIndicator(enemy, 0.65 + tier * 0.12);
            AddVfx("vfx.mist_chill_patch", enemy.Position, 120 + tier * 18, 0.34);
        }
    }

    private void DamageEnemiesNearWithMelee(Vector2 origin, float radius, float damage, int targetCap = 64, float statusScale = 1)
    {
        DamageEnemiesNearWithMelee(origin, radius, damage, FortDefenseDamageSources.Melee, targetCap, statusScale);
    }

    private void DamageEnemiesNearWithMelee(Vector2 origin, float radius, float damage, FortDamageSourceDefinition source, int targetCap = 64, float statusScale = 1)
    {
        DamageEnemiesNearWithMelee(origin, radius, damage, source.DisplayName, targetCap, statusScale, source.DamageType);
    }

    /// <summary>
    /// Unlike plain area damage, this sorts the live enemies nearest-first and caps them at
    /// targetCap (default 64). Each one goes through the melee path, so oaths and the mist splash
    /// apply per enemy.
    /// </summary>
    private void DamageEnemiesNearWithMelee(Vector2 origin, float radius, float damage, string source, int targetCap = 64, float statusScale = 1, FortDamageType damageType = FortDamageType.Auto)
    {
        float scaledRadius = AreaRadius(radius);
        foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(origin) <= scaledRadius)
            .OrderBy(enemy => enemy.Position.DistanceTo(origin))
            .Take(targetCap))
        {
            DamageEnemyWithMelee(enemy, damage, source, statusScale, damageType: damageType);
        }
    }

    /// <summary>
    /// Forwards the definition's display name, type and category. Critical, number and axis-scaling
    /// flags pass through unchanged.
    /// </summary>
    private void DealDamage(EnemyState enemy, float damage, FortDamageSourceDefinition source, bool temporaryTroopDamage = false, bool allowCritical = true, bool showDamageNumber = true, bool applyAxisScaling = true)
    {
        DealDamage(enemy, damage, source.DisplayName, temporaryTroopDamage, source.DamageType, allowCritical, showDamageNumber, source.Category, applyAxisScaling);
    }

    /// <summary>
    /// Every damage path ends here. Zero or negative damage, and enemies already at zero Hp, are
    /// ignored.
    /// </summary>
    private void DealDamage(EnemyState enemy, float damage, string source, bool temporaryTroopDamage = false, FortDamageType damageType = FortDamageType.Auto, bool allowCritical = true, bool showDamageNumber = true, FortDamageCategory damageCategory = FortDamageCategory.Auto, bool applyAxisScaling = true)
    {
        if (damage <= 0 || enemy.Hp <= 0) return;
        FortDamageProfile sourceProfile = ResolveBaseFortDamageProfile(source, damageType, damageCategory, FortDamageCategory.Auto);
        // Source-side multipliers read the unconverted profile: siege and spirit potency, and the
        // passive category multiplier. The passive type multiplier and every enemy-side multiplier
        // read the converted profile.
        FortDamageProfile convertedProfile = ConvertFortDamageProfile(sourceProfile);
        float sourceCategoryMultiplier = sourceProfile.Category == FortDamageCategory.Siege ? PassiveSiegePotencyMultiplier() : 1f;
        if (sourceProfile.Type == FortDamageType.Spirit) sourceCategoryMultiplier *= SpiritMythicPotencyMultiplier();
        float damageCategoryMultiplier = applyAxisScaling ? PassiveDamageCategoryMultiplier(sourceProfile.Category) : 1f;
        float damageTypeMultiplier = applyAxisScaling ? PassiveDamageTypeMultiplier(convertedProfile.Type) : 1f;
        // Boss vows are broken by the damage type as soon as a positive hit is attempted, before
        // the critical roll and the final number.
        BreakBossVowsForDamageType(convertedProfile.Type);
        // A critical needs the caller to allow it, no suppressing aura on the enemy, and a
        // successful roll for the converted profile.
        bool critical = allowCritical && !EnemyCriticalSuppressedByAura(enemy) && RollCriticalStrike(convertedProfile);
        float hit = damage
            * sourceCategoryMultiplier
            * damageCategoryMultiplier
            * damageTypeMultiplier
            * EnemyDamageTakenMultiplier(enemy)
            * EnemyDamageCategoryMultiplier(enemy, convertedProfile.Category)
            * EnemyDamageTypeMultiplier(enemy, convertedProfile.Type)
            * EnemyAuraDamageTakenMultiplier(enemy, convertedProfile.Category, convertedProfile.Type)
            * ClanDamageProfileMultiplier(enemy, sourceProfile, convertedProfile)
            * BossNameSuppressionMultiplier(enemy, convertedProfile.Type)
            * (critical ? CriticalDamageMultiplier(convertedProfile) : 1f);
        // Only the Hp actually removed is credited, but Hp drops by the full hit. For example, Hp
        // 30 and a hit of 50 record 30 and leave Hp at -20.
        float actual = System.Math.Min(enemy.Hp, hit);
        enemy.Hp -= hit;
        // The cull is only queued here, so a defeated enemy stays in _enemies for the rest of the
        // current loop. Other helpers skip it through their Hp checks.
        if (enemy.Hp <= 0) QueueDefeatedEnemyCull();
        enemy.LastDamageSource = source;
        enemy.LastDamageCategory = convertedProfile.Category;
        enemy.LastDamageType = convertedProfile.Type;
        enemy.LastDamageWasTemporaryTroop = temporaryTroopDamage;
        RecordDamageContribution(source, actual, convertedProfile);
        // The largest-hit record compares the credited amount, so overkill never inflates it.
        if (actual > _largestHitDamage)
        {
            _largestHitDamage = actual;
            _largestHitSource = source;
            _largestHitCategory = convertedProfile.Category;
            _largestHitType = convertedProfile.Type;
        }
        // The run and per-wave critical counters both increase, and the critical effect receives
        // the credited amount.
        if (critical)
        {
            _criticalHits++;
            _waveCriticalHits++;
            RecordCommunityCritical(actual, source, convertedProfile);
            ApplyCriticalEffect(enemy, convertedProfile, actual, source);
        }
        ApplyClanDamageTypeRider(enemy, convertedProfile.Type, actual);
        if (showDamageNumber) AddDamageNumber(enemy, actual, source, convertedProfile.Type, critical);
    }

    /// <summary>
    /// Derived damage never crits and skips the passive category and type multipliers. Siege and
    /// spirit potency and all enemy-side multipliers still apply.
    /// </summary>
    private void DealDerivedDamage(EnemyState enemy, float damage, FortDamageSourceDefinition source)
    {
        DealDamage(enemy, damage, source, allowCritical: false, showDamageNumber: true, applyAxisScaling: false);
    }

    /// <summary>
    /// Every live enemy within the scaled radius takes derived damage, with no cap and no ordering.
    /// </summary>
    private void DamageEnemiesNearDerived(Vector2 origin, float radius, float damage, FortDamageSourceDefinition source)
    {
        float scaledRadius = AreaRadius(radius);
        foreach (var enemy in _enemies.Where(enemy => enemy.Hp > 0 && enemy.Position.DistanceTo(origin) <= scaledRadius))
        {
            DealDerivedDamage(enemy, damage, source);
        }
    }
}
