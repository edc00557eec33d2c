/// <summary>Stand-in of the engine's C# API: the math value types the game uses, computed in plain C#.</summary>
using System;
using System.Globalization;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2 Zero => new(0f, 0f);
    public static Vector2 One => new(1f, 1f);
    public static Vector2 Left => new(-1f, 0f);
    public static Vector2 Right => new(1f, 0f);
    public static Vector2 Up => new(0f, -1f);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float Angle() => MathF.Atan2(Y, X);
    public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;
    public readonly float DistanceTo(Vector2 to) => (to - this).Length();
    public readonly float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();
    public readonly Vector2 Lerp(Vector2 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight);

    public readonly Vector2 Normalized()
    {
        float lengthSquared = LengthSquared();
        if (lengthSquared == 0f)
        {
            return Zero;
        }
        float length = MathF.Sqrt(lengthSquared);
        return new Vector2(X / length, Y / length);
    }

    public readonly Vector2 Rotated(float angle)
    {
        float sin = MathF.Sin(angle);
        float cos = MathF.Cos(angle);
        return new Vector2(X * cos - Y * sin, X * sin + Y * cos);
    }

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object obj) => obj is Vector2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)})";
}

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }

    public Vector2 End
    {
        readonly get => Position + Size;
        set => Size = value - Position;
    }

    public Rect2(Vector2 position, Vector2 size)
    {
        Position = position;
        Size = size;
    }

    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public readonly bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object obj) => obj is Rect2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public readonly Color Lerp(Color to, float weight) => new(
        R + (to.R - R) * weight,
        G + (to.G - G) * weight,
        B + (to.B - B) * weight,
        A + (to.A - A) * weight);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object obj) => obj is Color other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => FormattableString.Invariant($"({R}, {G}, {B}, {A})");
}

/// <summary>Named colors.</summary>
public static class Colors
{
    public static Color White => new(1f, 1f, 1f);
}

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2f;

    public static float Abs(float s) => Math.Abs(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static float Floor(float s) => MathF.Floor(s);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;
    public static int RoundToInt(float s) => (int)MathF.Round(s);

    public static float Wrap(float value, float min, float max)
    {
        float range = max - min;
        // Only a range of exactly zero returns min here. Godot's Mathf.Wrap also returns min for a
        // range that is only approximately zero.
        return range == 0f ? min : min + ((value - min) % range + range) % range;
    }
}
