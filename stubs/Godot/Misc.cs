/// <summary>Stand-in of the engine's C# API: OS, Time and Tween, answered from the .NET runtime and the stand-in's frames.</summary>
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Godot;

public static class OS
{
    /// <summary>The environment variable's value, or an empty string when it is unset.</summary>
    public static string GetEnvironment(string variable) => Environment.GetEnvironmentVariable(variable) ?? string.Empty;

    public static string GetName() =>
        OperatingSystem.IsWindows() ? "Windows"
        : OperatingSystem.IsMacOS() ? "macOS"
        : OperatingSystem.IsLinux() ? "Linux"
        : RuntimeInformation.OSDescription;

    /// <summary>The stand-in runs like an exported build on a PC: "pc", "template", the OS name in lower case and "64" on a 64-bit process; never "editor".</summary>
    public static bool HasFeature(string tagName) =>
        tagName == "pc" || tagName == "template" || tagName == GetName().ToLowerInvariant() || (tagName == "64" && Environment.Is64BitProcess);

    public static string GetVersion() => Environment.OSVersion.Version.ToString();

    /// <summary>There is no desktop to open it with: the address is printed.</summary>
    public static Error ShellOpen(string uri)
    {
        Console.WriteLine($"OS.ShellOpen: {uri}");
        return Error.Ok;
    }
}

/// <summary>The engine's clock: the game time of the frames the scene tree has run since it was created.</summary>
public static class Time
{
    internal static double ElapsedSeconds;

    public static ulong GetTicksMsec() => (ulong)(ElapsedSeconds * 1000.0);
}

/// <summary>Runs its property tweeners one after another, linearly, as frames pass; it ends when its node is freed.</summary>
public class Tween : RefCounted
{
    private static readonly List<Tween> Running = new();

    private readonly Node _boundNode;
    private readonly Queue<PropertyTweener> _tweeners = new();

    internal Tween(Node boundNode)
    {
        _boundNode = boundNode;
        Running.Add(this);
    }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
    {
        var tweener = new PropertyTweener(@object, property, finalVal.Obj, duration);
        _tweeners.Enqueue(tweener);
        return tweener;
    }

    internal static void ProcessAll(double delta)
    {
        foreach (Tween tween in Running.ToList())
        {
            if (!IsInstanceValid(tween._boundNode) || tween._tweeners.Count == 0)
            {
                Running.Remove(tween);
            }
            else if (tween._boundNode.IsInsideTree())
            {
                double left = delta;
                while (left > 0 && tween._tweeners.TryPeek(out PropertyTweener tweener))
                {
                    left = tweener.Advance(left);
                    if (left >= 0)
                    {
                        tween._tweeners.Dequeue();
                    }
                }
            }
        }
    }
}

public class PropertyTweener : RefCounted
{
    private readonly GodotObject _target;
    private readonly string _property;
    private readonly object _final;
    private readonly double _duration;
    private object _initial;
    private double _elapsed;

    internal PropertyTweener(GodotObject target, string property, object final, double duration)
    {
        _target = target;
        _property = property;
        _final = final;
        _duration = duration;
    }

    /// <summary>Moves the property toward its final value; returns the time left over once finished, or -1 while running.</summary>
    internal double Advance(double delta)
    {
        if (!IsInstanceValid(_target))
        {
            return delta;
        }
        _initial ??= _target.GetEngineProperty(_property);
        _elapsed += delta;
        double weight = _duration <= 0 ? 1 : Math.Min(1, _elapsed / _duration);
        object value = (_initial, _final) switch
        {
            (Color from, Color to) => from.Lerp(to, (float)weight),
            (Vector2 from, Vector2 to) => from.Lerp(to, (float)weight),
            (float or double or int or long, double or long) => Convert.ToDouble(_initial) + (Convert.ToDouble(_final) - Convert.ToDouble(_initial)) * weight,
            _ => weight >= 1 ? _final : _initial,
        };
        _target.SetEngineProperty(_property, value);
        return weight >= 1 ? _elapsed - Math.Max(_duration, 0) : -1;
    }
}
