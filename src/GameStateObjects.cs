/*
 * Holds short-lived visual effects and floating damage numbers. Each has a fixed Duration and a
 * Remaining value that can be changed, so it can count down over time.
 */
using Godot;

namespace MelreDex.Runtime;

internal sealed class VfxState
{
    /// <summary>
    /// Unlike DamageNumberState, this takes remaining as its own argument, so an effect can start
    /// part way through its duration.
    /// </summary>
    public VfxState(
        string spriteKey,
        Vector2 position,
        float radius,
        double duration,
        double remaining)
    {
        SpriteKey = spriteKey;
        Position = position;
        Radius = radius;
        Duration = duration;
        Remaining = remaining;
    }

    public string SpriteKey { get; }
    public Vector2 Position { get; }
    public float Radius { get; }
    public double Duration { get; }
    /// <summary>
    /// Remaining is the only property that can be set, so position, size and sprite stay fixed for
    /// the effect's whole life.
    /// </summary>
    public double Remaining { get; set; }
}

internal sealed class DamageNumberState
{
    /// <summary>
    /// Remaining always starts equal to duration, and isCritical is false unless passed in.
    /// </summary>
    public DamageNumberState(
        string text,
        Vector2 position,
        Vector2 velocity,
        Color color,
        DamageNumberKind kind,
        double duration,
        bool isCritical = false)
    {
        Text = text;
        Position = position;
        Velocity = velocity;
        Color = color;
        Kind = kind;
        IsCritical = isCritical;
        Duration = duration;
        Remaining = duration;
    }

    public string Text { get; }
    /// <summary>
    /// Position can be set while Velocity is read-only, so the number moves at one fixed velocity.
    /// </summary>
    public Vector2 Position { get; set; }
    public Vector2 Velocity { get; }
    public Color Color { get; }
    public DamageNumberKind Kind { get; }
    public bool IsCritical { get; }
    public double Duration { get; }
    public double Remaining { get; set; }
}
