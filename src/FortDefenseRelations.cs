/*
 * Defines plain mutable state holders for the actors in a fort-defense round: AI champions,
 * delayed oath echoes, troops, spark turrets and wall segments. None of these classes contain
 * behaviour; their constructors only fill in starting positions, stats and timers. Fields without
 * a setter in the constructor start at their defaults: false, zero, null or the zero enum value.
 */
using System;
using Godot;

namespace MelreDex.Runtime;

internal sealed class AiChampionState
{
    /// <summary>
    /// Aim starts pointing Up. The timers start staggered at 0.25, 2, 4 and 6 seconds for attack
    /// and the three abilities, and the flail timer starts at 0.35. LastAbilitySlot is left at 0.
    /// </summary>
    public AiChampionState(ClanDefinition clan, Vector2 position)
    {
        Clan = clan;
        Position = position;
        AimDirection = Vector2.Up;
        AttackCooldown = 0.25;
        AbilityOneCooldown = 2.0;
        AbilityTwoCooldown = 4.0;
        AbilityThreeCooldown = 6.0;
        FlailTimer = 0.35;
    }
    public ClanDefinition Clan { get; }
    public Vector2 Position { get; set; }
    public Vector2 AimDirection { get; set; }
    public double AttackCooldown { get; set; }
    public double AbilityOneCooldown { get; set; }
    public double AbilityTwoCooldown { get; set; }
    public double AbilityThreeCooldown { get; set; }
    public double FlailTimer { get; set; }
    public int LastAbilitySlot { get; set; }
}

internal sealed class OathEchoState
{
    /// <summary>
    /// Only Delay can change after construction. The clan, slot, origin, direction and damage scale
    /// are fixed when the echo is created.
    /// </summary>
    public OathEchoState(ClanDefinition clan, int slot, Vector2 origin, Vector2 direction, double delay, float damageScale)
    {
        Clan = clan;
        Slot = slot;
        Origin = origin;
        Direction = direction;
        Delay = delay;
        DamageScale = damageScale;
    }
    public ClanDefinition Clan { get; }
    public int Slot { get; }
    public Vector2 Origin { get; }
    public Vector2 Direction { get; }
    public double Delay { get; set; }
    public float DamageScale { get; }
}

internal sealed class TroopState
{
    /// <summary>
    /// Hp and MaxHp both take the hp argument, so every troop starts at full health. The two
    /// strings start empty rather than null. Garrison starts null, AuraKind starts at its zero
    /// value, and the temporary and named-ally flags start false.
    /// </summary>
    public TroopState(TroopKind kind, Vector2 position, float hp, float damage, float range, double attackCooldown)
    {
        Kind = kind;
        Position = position;
        AimDirection = Vector2.Up;
        Hp = hp;
        MaxHp = hp;
        Damage = damage;
        Range = range;
        AttackCooldown = attackCooldown;
        DisplayName = string.Empty;
        SpriteKey = string.Empty;
    }
    public TroopKind Kind { get; }
    public Vector2 Position { get; set; }
    public Vector2 AimDirection { get; set; }
    public float Hp { get; set; }
    public float MaxHp { get; set; }
    public float Damage { get; set; }
    public float Range { get; set; }
    public double AttackCooldown { get; set; }
    public double RepositionTimer { get; set; }
    public double TemporarySeconds { get; set; }
    public bool IsTemporary { get; set; }
    public bool IsNamedAlly { get; set; }
    public string DisplayName { get; set; }
    public string SpriteKey { get; set; }
    public EnemyAuraKind AuraKind { get; set; }
    public GarrisonUnitDefinition? Garrison { get; set; }
    public double TraitCooldown { get; set; }
}

internal sealed class SparkTurretState
{
    /// <summary>
    /// Level is fixed at creation, while the lifetime and the first shot timer of 0.15 seconds can
    /// change. IsPermanent and IsLarge start false and StatusCycle starts at 0.
    /// </summary>
    public SparkTurretState(Vector2 position, int level, double seconds)
    {
        Position = position;
        AimDirection = Vector2.Up;
        Level = level;
        SecondsRemaining = seconds;
        FireCooldown = 0.15;
    }
    public Vector2 Position { get; set; }
    public Vector2 AimDirection { get; set; }
    public int Level { get; }
    public double SecondsRemaining { get; set; }
    public double FireCooldown { get; set; }
    public bool IsPermanent { get; set; }
    public bool IsLarge { get; set; }
    public int StatusCycle { get; set; }
}

internal sealed class WallSegmentState
{
    /// <summary>
    /// Position, ring, segment index and radius cannot change after construction. Hp and MaxHp
    /// start equal, and RepairCooldown starts at 0.
    /// </summary>
    public WallSegmentState(Vector2 position, int ring, int segmentIndex, float hp, float radius)
    {
        Position = position;
        Ring = ring;
        SegmentIndex = segmentIndex;
        Hp = hp;
        MaxHp = hp;
        Radius = radius;
    }
    public Vector2 Position { get; }
    public int Ring { get; }
    public int SegmentIndex { get; }
    public float Hp { get; set; }
    public float MaxHp { get; set; }
    public float Radius { get; }
    public double RepairCooldown { get; set; }
}
