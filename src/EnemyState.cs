/*
 * Holds the mutable runtime records for one battle: enemies, enemy ranged attacks that are winding
 * up, projectiles, projectile trails and mist fields. The types have no behaviour beyond their
 * constructors, which fill in starting values and defaults. Properties with only a getter are
 * fixed for the object's lifetime, and the settable ones form the state that changes afterwards.
 * One enemy record can be named by other records as a source, an ignored target or a cached
 * target.
 */
using Godot;

namespace MelreDex.Runtime;

/// <summary>
/// One enemy's state. Identity and look (Id, Color, IsBoss, IsRivalChampion, ObjectiveKind) cannot
/// change after construction, while health, stats, status timers and cached targets are settable.
/// </summary>
internal sealed class EnemyState
{
    public EnemyState(
        string id,
        string displayName,
        Vector2 position,
        float hp,
        float speed,
        float damagePerSecond,
        float attackRange,
        float radius,
        Color color,
        bool isBoss = false,
        bool isRivalChampion = false,
        BossObjectiveKind bossObjectiveKind = BossObjectiveKind.None)
    {
        Id = id;
        DisplayName = displayName;
        Position = position;
        Hp = hp;
        // Max health is copied from the starting health, so every enemy begins at full health; hp
        // 120 gives Hp 120 and MaxHp 120.
        MaxHp = hp;
        Speed = speed;
        DamagePerSecond = damagePerSecond;
        AttackRange = attackRange;
        Radius = radius;
        Color = color;
        IsBoss = isBoss;
        IsRivalChampion = isRivalChampion;
        ObjectiveKind = bossObjectiveKind;
        // Every string property is given a non-null starting value here, so reading one before it
        // is assigned never yields null.
        TrueName = string.Empty;
        PassiveRewardId = string.Empty;
        AttackDamageType = FortDamageType.Melee;
        RealmId = string.Empty;
        // Starts at -1 rather than the int default of 0.
        ApproachSector = -1;
        LastDamageSource = string.Empty;
        // The burn and bleed source labels start as "Burn" and "Bleed", unlike the other strings,
        // which start empty.
        BurnSource = "Burn";
        BleedSource = "Bleed";
        // The five field slow multipliers start at 1.0 because multiplying a value by 1.0 leaves
        // it unchanged, whereas the float default of 0 would zero it.
        BlackthornFieldSlowMultiplier = 1.0f;
        RootbindFieldSlowMultiplier = 1.0f;
        TideChannelFieldSlowMultiplier = 1.0f;
        TideMoatFieldSlowMultiplier = 1.0f;
        TideGateFieldSlowMultiplier = 1.0f;
        CachedAssaultTarget = Vector2.Zero;
    }

    public string Id { get; }
    public string DisplayName { get; set; }
    public Vector2 Position { get; set; }
    public float Hp { get; set; }
    public float MaxHp { get; set; }
    public float Speed { get; set; }
    public float DamagePerSecond { get; set; }
    public float AttackRange { get; set; }
    public float Radius { get; set; }
    public Color Color { get; }
    public bool IsBoss { get; }
    public bool IsRivalChampion { get; }
    public BossObjectiveKind ObjectiveKind { get; }
    /// <summary>
    /// Computed on each read from ObjectiveKind, so it is independent of IsBoss: a boss built with
    /// the default kind None is not an objective.
    /// </summary>
    public bool IsBossObjective => ObjectiveKind != BossObjectiveKind.None;
    public bool IsLarge { get; set; }
    public bool IsNamedEnemy { get; set; }
    public string TrueName { get; set; }
    public EnemyAuraKind AuraKind { get; set; }
    public string PassiveRewardId { get; set; }
    public FortDamageCategory AttackDamageCategory { get; set; }
    public FortDamageType AttackDamageType { get; set; }
    public string RealmId { get; set; }
    public FortDamageCategory RealmDamageCategory { get; set; }
    public FortDamageType RealmDamageType { get; set; }
    public int ApproachSector { get; set; }
    public string LastDamageSource { get; set; }
    public FortDamageCategory LastDamageCategory { get; set; }
    public FortDamageType LastDamageType { get; set; }
    public bool LastDamageWasTemporaryTroop { get; set; }
    public double BurnSeconds { get; set; }
    public float BurnDps { get; set; }
    public string BurnSource { get; set; }
    public double BurnDamageNumberCooldown { get; set; }
    public double BurnLineageSeconds { get; set; }
    public double BleedSeconds { get; set; }
    public float BleedDamageRemaining { get; set; }
    public string BleedSource { get; set; }
    public double BleedDamageNumberCooldown { get; set; }
    public double BleedLineageSeconds { get; set; }
    public double ChillSeconds { get; set; }
    public double ChillLineageSeconds { get; set; }
    public double MistSeconds { get; set; }
    public double MistLineageSeconds { get; set; }
    public double MistFieldSecondaryCooldownSeconds { get; set; }
    public double BlackthornFieldSlowSeconds { get; set; }
    public float BlackthornFieldSlowMultiplier { get; set; }
    public double RootbindFieldSlowSeconds { get; set; }
    public float RootbindFieldSlowMultiplier { get; set; }
    public double TideChannelFieldSlowSeconds { get; set; }
    public float TideChannelFieldSlowMultiplier { get; set; }
    public double TideMoatFieldSlowSeconds { get; set; }
    public float TideMoatFieldSlowMultiplier { get; set; }
    public double TideGateFieldSlowSeconds { get; set; }
    public float TideGateFieldSlowMultiplier { get; set; }
    public double FreezeSeconds { get; set; }
    public double FreezeLineageSeconds { get; set; }
    public double ShatteredMercyCooldownSeconds { get; set; }
    public double SlowLineageSeconds { get; set; }
    public double FractureSeconds { get; set; }
    public double ExposedSeconds { get; set; }
    public double SlowIndicatorSeconds { get; set; }
    public double KnockbackIndicatorSeconds { get; set; }
    public double SupportHasteSeconds { get; set; }
    public double SpecialAttackCooldown { get; set; }
    public float KnockbackResistance { get; set; }
    /// <summary>
    /// Both cached targets are reference types with no initializer, so they are null until
    /// assigned, and readers must handle null.
    /// </summary>
    public TroopState CachedTroopTarget { get; set; }
    public WallSegmentState CachedWallTarget { get; set; }
    public Vector2 CachedAssaultTarget { get; set; }
    public double TargetRefreshSeconds { get; set; }
}

/// <summary>
/// An enemy attack that is waiting out its windup before it lands. Only Remaining can change. The
/// troop, wall and fort targets are optional and default to null and false, so an attack may name
/// none of them and carry only TargetPosition and Radius.
/// </summary>
internal sealed class EnemyRangedAttackState
{
    public EnemyRangedAttackState(
        EnemyState source,
        EnemyRangedAttackKind kind,
        Vector2 origin,
        Vector2 targetPosition,
        float damage,
        FortDamageType damageType,
        double windup,
        float radius,
        TroopState troopTarget = null,
        WallSegmentState wallTarget = null,
        bool fortTarget = false)
    {
        Source = source;
        Kind = kind;
        Origin = origin;
        TargetPosition = targetPosition;
        Damage = damage;
        DamageType = damageType;
        Windup = windup;
        // Remaining starts equal to Windup, and Windup stays fixed, so the full windup length is
        // still available after Remaining changes; with windup 0.5 both begin at 0.5.
        Remaining = windup;
        Radius = radius;
        TroopTarget = troopTarget;
        WallTarget = wallTarget;
        FortTarget = fortTarget;
    }

    public EnemyState Source { get; }
    public EnemyRangedAttackKind Kind { get; }
    public Vector2 Origin { get; }
    public Vector2 TargetPosition { get; }
    public float Damage { get; }
    public FortDamageType DamageType { get; }
    public double Windup { get; }
    public double Remaining { get; set; }
    public float Radius { get; }
    public TroopState TroopTarget { get; }
    public WallSegmentState WallTarget { get; }
    public bool FortTarget { get; }
}

/// <summary>
/// A projectile in flight. Only Position, Life and LastTrailPosition are settable, so velocity,
/// damage and kind are fixed from launch.
/// </summary>
internal sealed class ProjectileState
{
    /// <summary>
    /// The optional parameters default to a Visual kind, generation 0, no ignored enemy, source
    /// label "Projectiles", an empty sprite key and Auto damage category and type.
    /// </summary>
    public ProjectileState(
        Vector2 position,
        Vector2 velocity,
        float damage,
        double life,
        ProjectileKind kind = ProjectileKind.Visual,
        int splitGeneration = 0,
        EnemyState ignoredTarget = null,
        string source = "Projectiles",
        string spriteKey = "",
        FortDamageCategory damageCategory = FortDamageCategory.Auto,
        FortDamageType damageType = FortDamageType.Auto)
    {
        Position = position;
        Velocity = velocity;
        Damage = damage;
        Life = life;
        Kind = kind;
        SplitGeneration = splitGeneration;
        IgnoredTarget = ignoredTarget;
        // Starts at the spawn point rather than Vector2.Zero, so the distance from it to Position
        // is zero at spawn.
        LastTrailPosition = position;
        Source = source;
        SpriteKey = spriteKey;
        DamageCategory = damageCategory;
        DamageType = damageType;
    }

    public Vector2 Position { get; set; }
    public Vector2 Velocity { get; }
    public float Damage { get; }
    public double Life { get; set; }
    public ProjectileKind Kind { get; }
    public int SplitGeneration { get; }
    public EnemyState IgnoredTarget { get; }
    public Vector2 LastTrailPosition { get; set; }
    public string Source { get; }
    public string SpriteKey { get; }
    public FortDamageCategory DamageCategory { get; }
    public FortDamageType DamageType { get; }
}

/// <summary>
/// A straight trail from Start to End with a given width, damage per second and status potency,
/// alive for a set duration.
/// </summary>
internal sealed class ProjectileTrailState
{
    public ProjectileTrailState(
        ProjectileTrailKind kind,
        Vector2 start,
        Vector2 end,
        float damagePerSecond,
        float statusPotency,
        float width,
        double duration,
        double remaining)
    {
        Kind = kind;
        Start = start;
        End = end;
        DamagePerSecond = damagePerSecond;
        StatusPotency = statusPotency;
        Width = width;
        Duration = duration;
        // Unlike the attack and mist constructors, Remaining is passed separately from Duration,
        // so a trail can be created with less than its full duration left. TickAccumulator is not
        // set and starts at 0.
        Remaining = remaining;
    }

    public ProjectileTrailKind Kind { get; }
    public Vector2 Start { get; }
    public Vector2 End { get; }
    public float DamagePerSecond { get; }
    public float StatusPotency { get; }
    public float Width { get; }
    public double Duration { get; }
    public double Remaining { get; set; }
    public double TickAccumulator { get; set; }
}

/// <summary>
/// A value type, so any copy (for example a foreach variable or a value read from a list indexer)
/// is independent, and changes to it are lost unless the copy is written back.
/// </summary>
internal struct MistFieldState
{
    public MistFieldState(Vector2 position, float radius, double duration)
    {
        Position = position;
        Radius = radius;
        Duration = duration;
        // Remaining starts at the full duration and Age at zero, so at creation Age plus Remaining
        // equals Duration.
        Remaining = duration;
        Age = 0.0;
        // Both pulse timers get the same fixed starting values for every field, regardless of its
        // radius or duration.
        ContactPulseSeconds = 0.12;
        SecondaryPulseSeconds = 0.9;
    }

    public Vector2 Position { get; set; }
    public float Radius { get; set; }
    public double Duration { get; set; }
    public double Remaining { get; set; }
    public double Age { get; set; }
    public double ContactPulseSeconds { get; set; }
    public double SecondaryPulseSeconds { get; set; }
}
