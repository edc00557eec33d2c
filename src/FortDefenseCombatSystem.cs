/*
 * Maps an enemy plus a damage category or damage type to a float multiplier by matching the
 * enemy's Id string, then its RealmId, against fixed tables. It also turns the two damage enums
 * into display labels. The lookup methods are independent and stateless, and each returns 1 when
 * nothing matches, so unknown enemies, realms or inputs get a neutral factor. Values below 1
 * shrink whatever a caller multiplies by them, and values above 1 enlarge it.
 */
namespace MelreDex.Runtime;

internal static class FortDefenseCombatSystem
{
    /// <summary>
    /// Returns the factor for one enemy against one category. Every arm tests only Melee,
    /// Projectile or Siege, so Spell, Status and any other category always reach the final 1f. Id
    /// arms come before realm arms and the first match wins. A listed Id therefore overrides its
    /// realm only for the categories that Id names.
    /// </summary>
    public static float EnemyDamageCategoryMultiplier(EnemyState enemy, FortDamageCategory category)
    {
        // Example: enemy.dead_eye with Siege matches no Id arm, so it gets 1.12 if its RealmId is
        // fomorian_shore and 1 otherwise. The Id and RealmId tests are exact, case-sensitive
        // string comparisons, and a null value matches no constant.
        return enemy.Id switch
        {
            "enemy.bog_blight_walker" when category == FortDamageCategory.Siege => 1.08f,
            "enemy.dead_eye" when category == FortDamageCategory.Melee => 1.1f,
            "enemy.dead_eye" when category == FortDamageCategory.Projectile => 0.92f,
            "enemy.cu_sidhe_hound" when category == FortDamageCategory.Melee => 0.94f,
            "enemy.battle_dullahan" when category == FortDamageCategory.Melee => 0.9f,
            "enemy.battle_dullahan" when category == FortDamageCategory.Projectile => 0.92f,
            "enemy.wild_boar" when category == FortDamageCategory.Projectile => 1.1f,
            "enemy.wild_boar" when category == FortDamageCategory.Siege => 1.12f,
            "enemy.raven_swarm" when category == FortDamageCategory.Projectile => 0.85f,
            "enemy.restless_warrior" when category == FortDamageCategory.Melee => 0.92f,
            "enemy.hostile_druid" when category == FortDamageCategory.Projectile => 1.1f,
            "enemy.banshee" when category == FortDamageCategory.Projectile => 1.12f,
            "enemy.puca" when category == FortDamageCategory.Melee => 0.9f,
            "enemy.puca" when category == FortDamageCategory.Siege => 1.12f,
            "enemy.living_mist" when category == FortDamageCategory.Projectile => 0.86f,
            "enemy.sea_serpent" when category == FortDamageCategory.Projectile => 1.1f,
            "enemy.siege_ram" when category == FortDamageCategory.Siege => 1.18f,
            "enemy.boss_banshee_matron" when category == FortDamageCategory.Projectile => 1.1f,
            _ when enemy.RealmId == "sidhe_mound" && category == FortDamageCategory.Projectile => 0.9f,
            _ when enemy.RealmId == "fomorian_shore" && category == FortDamageCategory.Siege => 1.12f,
            _ => 1f
        };
    }

    /// <summary>
    /// Returns the factor for one enemy against one damage type. The arms test only Fire, Frost,
    /// Spirit and Bleed, so a type whose normalized form is anything else gets 1.
    /// </summary>
    public static float EnemyDamageTypeMultiplier(EnemyState enemy, FortDamageType type)
    {
        // The enemy and realm arms compare against the normalized type, so an input that
        // normalizes to a listed type also picks up that entry.
        var normalizedType = FortDamageProfile.NormalizeType(type);
        // The first match wins, so Id arms shadow realm arms for the same type. For example, a
        // cursed_tree in blackthorn_grove gets 1.22 for Fire instead of the realm's 1.1. For Bleed
        // it has no Id arm and falls through to the realm's 0.88.
        return enemy.Id switch
        {
            "enemy.bog_blight_walker" when normalizedType == FortDamageType.Fire => 1.1f,
            "enemy.dead_eye" when normalizedType == FortDamageType.Spirit => 1.08f,
            "enemy.cu_sidhe_hound" when normalizedType == FortDamageType.Frost => 1.12f,
            "enemy.cu_sidhe_hound" when normalizedType == FortDamageType.Bleed => 1.08f,
            "enemy.battle_dullahan" when normalizedType == FortDamageType.Spirit => 1.18f,
            "enemy.event_wolf" when normalizedType == FortDamageType.Bleed => 1.1f,
            "enemy.event_dire_wolf" when normalizedType == FortDamageType.Frost => 1.1f,
            "enemy.raven_swarm" when normalizedType == FortDamageType.Spirit => 1.12f,
            "enemy.will_o_wisp" when normalizedType == FortDamageType.Frost => 1.15f,
            "enemy.will_o_wisp" when normalizedType == FortDamageType.Spirit => 0.82f,
            "enemy.redcap" when normalizedType == FortDamageType.Spirit => 1.1f,
            "enemy.redcap" when normalizedType == FortDamageType.Bleed => 0.88f,
            "enemy.restless_warrior" when normalizedType == FortDamageType.Spirit => 1.12f,
            "enemy.hostile_druid" when normalizedType == FortDamageType.Spirit => 0.9f,
            "enemy.banshee" when normalizedType == FortDamageType.Spirit => 0.88f,
            "enemy.barrow_spirit" when normalizedType == FortDamageType.Spirit => 0.84f,
            "enemy.barrow_spirit" when normalizedType == FortDamageType.Fire => 1.12f,
            "enemy.cursed_tree" when normalizedType == FortDamageType.Fire => 1.22f,
            "enemy.cursed_tree" when normalizedType == FortDamageType.Frost => 0.88f,
            "enemy.living_mist" when normalizedType == FortDamageType.Frost => 1.18f,
            "enemy.kelpie" when normalizedType == FortDamageType.Frost => 1.12f,
            "enemy.kelpie" when normalizedType == FortDamageType.Fire => 0.9f,
            "enemy.drowned_dead" when normalizedType == FortDamageType.Fire => 1.14f,
            "enemy.siege_ram" when normalizedType == FortDamageType.Bleed => 0.86f,
            "enemy.boss_banshee_matron" when normalizedType == FortDamageType.Spirit => 0.88f,
            "enemy.boss_cursed_oak_king" when normalizedType == FortDamageType.Fire => 1.16f,
            "enemy.boss_cursed_oak_king" when normalizedType == FortDamageType.Frost => 0.9f,
            "enemy.boss_kelpie_lord" when normalizedType == FortDamageType.Frost => 1.12f,
            "enemy.boss_kelpie_lord" when normalizedType == FortDamageType.Fire => 0.92f,
            "enemy.boss_objective.cursed_root" when normalizedType == FortDamageType.Fire => 1.2f,
            _ when enemy.RealmId == "sidhe_mound" && normalizedType == FortDamageType.Spirit => 1.14f,
            _ when enemy.RealmId == "drowned_sea_road" && normalizedType == FortDamageType.Fire => 1.12f,
            _ when enemy.RealmId == "drowned_sea_road" && normalizedType == FortDamageType.Frost => 0.9f,
            _ when enemy.RealmId == "blackthorn_grove" && normalizedType == FortDamageType.Fire => 1.1f,
            _ when enemy.RealmId == "blackthorn_grove" && normalizedType == FortDamageType.Bleed => 0.88f,
            _ when enemy.RealmId == "fomorian_shore" && normalizedType == FortDamageType.Fire => 0.92f,
            _ when enemy.RealmId == "red_anvil_threshold" && normalizedType == FortDamageType.Frost => 1.1f,
            _ when enemy.RealmId == "red_anvil_threshold" && normalizedType == FortDamageType.Spirit => 1.08f,
            _ when enemy.RealmId == "red_anvil_threshold" && normalizedType == FortDamageType.Fire => 0.9f,
            _ => 1f
        };
    }

    /// <summary>
    /// Returns a flat factor for an enemy, whatever the damage kind. Named Ids take priority. Any
    /// other enemy with a non-empty RealmId gets 0.84 when IsLarge and 0.94 otherwise. Only enemies
    /// with a null or empty RealmId get 1.
    /// </summary>
    public static float EnemyBaseResistanceMultiplier(EnemyState enemy)
    {
        // Example: enemy.puca returns 1.08 whatever its realm or size, while an unlisted large
        // enemy in any realm returns 0.84. Order matters here: putting the plain RealmId arm above
        // the IsLarge arm would make the 0.84 case unreachable.
        return enemy.Id switch
        {
            "enemy.restless_warrior" => 0.94f,
            "enemy.hostile_druid" => 0.92f,
            "enemy.banshee" => 0.88f,
            "enemy.barrow_spirit" => 0.84f,
            "enemy.puca" => 1.08f,
            "enemy.cursed_tree" => 0.78f,
            "enemy.living_mist" => 0.82f,
            "enemy.kelpie" => 0.9f,
            "enemy.drowned_dead" => 0.96f,
            "enemy.sea_serpent" => 0.86f,
            "enemy.boss_banshee_matron" => 0.74f,
            "enemy.boss_cursed_oak_king" => 0.68f,
            "enemy.boss_kelpie_lord" => 0.72f,
            _ when !string.IsNullOrEmpty(enemy.RealmId) && enemy.IsLarge => 0.84f,
            _ when !string.IsNullOrEmpty(enemy.RealmId) => 0.94f,
            _ => 1f
        };
    }

    /// <summary>
    /// Returns the English label of a damage type. A value outside the eight named members falls
    /// back to the label Spirit, not to a separate unknown label.
    /// </summary>
    public static string FortDamageTypeName(FortDamageType type)
    {
        return type switch
        {
            FortDamageType.Physical => "Physical",
            FortDamageType.Melee => "Melee",
            FortDamageType.Projectile => "Projectile",
            FortDamageType.Fire => "Fire",
            FortDamageType.Frost => "Frost",
            FortDamageType.Spirit => "Spirit",
            FortDamageType.Bleed => "Bleed",
            FortDamageType.Siege => "Siege",
            _ => "Spirit"
        };
    }

    /// <summary>
    /// Returns the label of a damage category. Any value outside the five named members, including
    /// an undefined value cast to the enum, returns Other.
    /// </summary>
    public static string FortDamageCategoryName(FortDamageCategory category)
    {
        return category switch
        {
            FortDamageCategory.Melee => "Melee",
            FortDamageCategory.Projectile => "Projectile",
            FortDamageCategory.Siege => "Siege",
            FortDamageCategory.Spell => "Spell",
            FortDamageCategory.Status => "Status",
            _ => "Other"
        };
    }
}
