/*
 * Defines two mutable value types: the live state of one ground area field, and a countdown tied
 * to a pair of field ids. Because both are structs, changing a property on a copy taken from a
 * collection has no effect until that copy is stored back.
 */
using Godot;

namespace MelreDex.Runtime;

internal struct GroundAreaFieldState
{
    /// <summary>
    /// Remaining starts equal to duration and Age keeps its default of 0. The constructor sets
    /// every other value from its arguments except the two pulse timers.
    /// </summary>
    public GroundAreaFieldState(int id, GroundAreaFieldKind kind, Vector2 position, float radius, double duration, float strength, float secondaryStrength, float secondaryChance, float damagePerPulse, double lingerSeconds, double secondaryIntervalSeconds)
    {
        Id = id;
        Kind = kind;
        Position = position;
        Radius = radius;
        Duration = duration;
        Remaining = duration;
        Strength = strength;
        SecondaryStrength = secondaryStrength;
        SecondaryChance = secondaryChance;
        DamagePerPulse = damagePerPulse;
        LingerSeconds = lingerSeconds;
        SecondaryIntervalSeconds = secondaryIntervalSeconds;
        // Both pulse timers start at 0.12 seconds whatever arguments are passed in.
        ContactPulseSeconds = 0.12;
        SecondaryPulseSeconds = 0.12;
    }

    /// <summary>
    /// Id and Kind are read-only. All other properties can be changed after construction.
    /// </summary>
    public int Id { get; }
    public GroundAreaFieldKind Kind { get; }
    public Vector2 Position { get; set; }
    public float Radius { get; set; }
    public double Duration { get; set; }
    public double Remaining { get; set; }
    public double Age { get; set; }
    public float Strength { get; set; }
    public float SecondaryStrength { get; set; }
    public float SecondaryChance { get; set; }
    public float DamagePerPulse { get; set; }
    public double LingerSeconds { get; set; }
    public double SecondaryIntervalSeconds { get; set; }
    public double ContactPulseSeconds { get; set; }
    public double SecondaryPulseSeconds { get; set; }
}

/// <summary>
/// Tracks a remaining time for one pair of field ids. The ids are stored in the order given, so (1,
/// 2) and (2, 1) are different values here.
/// </summary>
internal struct GroundFieldInteractionCooldownState
{
    public GroundFieldInteractionCooldownState(int firstFieldId, int secondFieldId, double remaining)
    {
        FirstFieldId = firstFieldId;
        SecondFieldId = secondFieldId;
        Remaining = remaining;
    }

    public int FirstFieldId { get; }
    public int SecondFieldId { get; }
    public double Remaining { get; set; }
}
