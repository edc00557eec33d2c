/*
 * Declares enumerations for troop kinds, enemy ranged attacks and roles, boss objectives, enemy
 * auras, boss vow breach conditions, ground fields and their interactions, and projectile trails
 * and kinds. There is no logic, and each member's number follows its position from 0.
 */
namespace MelreDex.Runtime;

internal enum TroopKind
{
    Warrior,
    Spearman,
    Slinger,
    Wolf,
    Spirit,
}

internal enum EnemyRangedAttackKind
{
    Oathbow,
    NameLantern,
    TarHurler,
}

internal enum AttackStyle
{
    Ranged,
    MeleeCleave,
    Beam,
}

/// <summary>
/// Shares Swarm, Support and Elite with ChapterEnemyRole, but Elite is 8 here and 5 there, so an
/// integer cast between the two enums mismatches.
/// </summary>
internal enum RealmEnemyRole
{
    Swarm,
    Scout,
    Striker,
    Support,
    Controller,
    Charger,
    WallBreaker,
    RangedSiege,
    Elite,
    Boss,
}

/// <summary>
/// None is the first member, so a default value means no objective; EnemyAuraKind follows the same
/// pattern.
/// </summary>
internal enum BossObjectiveKind
{
    None,
    RootHeart,
    SpectralHead,
    LamentEcho,
    CursedRoot,
    FoamAnchor,
    NameFragment,
}

internal enum EnemyAuraKind
{
    None,
    HoarfrostMantle,
    AshenWard,
    MistVeil,
    OathbreakerStandard,
    ThornCommunion,
    SaltIronHide,
    GraveChoir,
    BellOfSilence,
}

internal enum BossVowBreachCondition
{
    FortBelowHalf,
    FortBelowQuarter,
    WallBreached,
    FireDamage,
    FrostDamage,
    BleedDamage,
    SpiritDamage,
    TroopLost,
}

internal enum GroundAreaFieldKind
{
    BlackthornSnare,
    Rootbind,
    TideChannel,
    TideMoat,
    TideGate,
    FirePit,
    ForgeBrazier,
    BlackIceKillZone,
    BlackIceMoat,
}

internal enum GroundFieldInteractionKind
{
    ThermalShatter,
    SteamVeil,
    DrownedRoots,
    ThornCurrent,
}

internal enum ProjectileTrailKind
{
    Fire,
    Mist,
}

internal enum ProjectileKind
{
    Visual,
    ChampionArrow,
    Spear,
}
