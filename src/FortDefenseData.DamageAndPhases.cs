/*
 * Declares enumerations for passive rarity, input actions, damage types and categories, garrison
 * traits and attack modes, game phases and damage-number kinds. There is no logic. Each member's
 * number is its position from 0, so inserting or reordering members changes the numbers of the
 * ones after it.
 */
namespace MelreDex.Runtime;

internal enum PassiveRarity
{
    Default,
    Green,
    Blue,
    Purple,
    Red,
}

internal enum ControlAction
{
    MoveUp,
    MoveDown,
    MoveLeft,
    MoveRight,
    Attack,
    AbilityOne,
    AbilityTwo,
    AbilityThree,
    TechniqueOne,
    TechniqueTwo,
    TechniqueThree,
}

internal enum FortDamageType
{
    Auto,
    Physical,
    Fire,
    Frost,
    Spirit,
    Bleed,
    Melee,
    Projectile,
    Siege,
}

/// <summary>
/// Auto, Melee, Projectile and Siege also exist in FortDamageType but at other positions (Melee is
/// 6 there and 1 here), so casting between the two enums does not keep the names.
/// </summary>
internal enum FortDamageCategory
{
    Auto,
    Melee,
    Projectile,
    Siege,
    Spell,
    Status,
}

internal enum GarrisonTrait
{
    Bleed,
    Bulwark,
    Burn,
    Chain,
    Chill,
    Evade,
    Execute,
    Expose,
    Fracture,
    Guard,
    Heal,
    Knockback,
    Mist,
    Repair,
    Root,
    Shatter,
    Slow,
    Snare,
    Volley,
    Ward,
}

internal enum GarrisonAttackMode
{
    Melee,
    Projectile,
    Spirit,
}

internal enum GamePhase
{
    MainMenu,
    ClanSelect,
    Options,
    TalentTree,
    Playing,
    PreWaveScouting,
    Upgrade,
    MajorUpgrade,
    BossVow,
    NamedEnemyFate,
    Victory,
    Defeat,
}

internal enum DamageNumberKind
{
    Direct,
    Burn,
    Bleed,
    Chill,
    Fracture,
}
