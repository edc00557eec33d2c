/// <summary>Stand-in of the engine's C# API: the object base class, its metadata and signals, and the shared enums.</summary>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Godot;

public class GodotObject
{
    private Dictionary<StringName, Variant> _meta;

    /// <summary>Set once the object is freed; <see cref="IsInstanceValid"/> is then false.</summary>
    internal bool Freed { get; set; }

    public static bool IsInstanceValid(GodotObject instance) => instance is not null && !instance.Freed;

    public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);

    public void SetMeta(StringName name, Variant value)
    {
        _meta ??= new Dictionary<StringName, Variant>();
        if (value.Obj == null)
        {
            _meta.Remove(name);
        }
        else
        {
            _meta[name] = value;
        }
    }

    public Variant GetMeta(StringName name, Variant @default = default)
    {
        if (_meta != null && _meta.TryGetValue(name, out Variant value))
        {
            return value;
        }
        if (@default.Obj == null)
        {
            GD.PushError($"The object does not have any 'meta' values with the key '{name}'.");
        }
        return @default;
    }

    /// <summary>Raises the C# event of the named signal with the given arguments.</summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        if (RaiseSignal(signal, args))
        {
            return Error.Ok;
        }
        GD.PushError($"Can't emit non-existing signal \"{signal}\".");
        return Error.Unavailable;
    }

    /// <summary>Raises the event of a signal this class declares; false when it declares none of that name.</summary>
    private protected virtual bool RaiseSignal(string signal, Variant[] args) => false;

    /// <summary>Reads an engine property by its snake_case name ("modulate" is Modulate).</summary>
    internal object GetEngineProperty(string name) => FindEngineProperty(name)?.GetValue(this);

    /// <summary>Writes an engine property by its snake_case name, converting an engine number (double, long) to the property's number type.</summary>
    internal bool SetEngineProperty(string name, object value)
    {
        PropertyInfo property = FindEngineProperty(name);
        if (property == null || !property.CanWrite)
        {
            return false;
        }
        Type type = property.PropertyType;
        object converted = value switch
        {
            _ when type.IsInstanceOfType(value) => value,
            IConvertible when type.IsPrimitive => Convert.ChangeType(value, type, CultureInfo.InvariantCulture),
            _ => null,
        };
        if (converted == null)
        {
            return false;
        }
        property.SetValue(this, converted);
        return true;
    }

    private PropertyInfo FindEngineProperty(string name)
    {
        var pascal = new StringBuilder();
        foreach (string part in name.Split('_', StringSplitOptions.RemoveEmptyEntries))
        {
            pascal.Append(char.ToUpperInvariant(part[0])).Append(part, 1, part.Length - 1);
        }
        return GetType().GetProperty(pascal.ToString(), BindingFlags.Public | BindingFlags.Instance);
    }
}

public class RefCounted : GodotObject
{
}

public class Resource : RefCounted
{
}

public enum Error : long
{
    Ok = 0,
    Unavailable = 2,
    FileNotFound = 7,
    FileBadPath = 9,
    FileCantOpen = 12,
    FileCantWrite = 13,
}

public enum HorizontalAlignment : long
{
    Left = 0,
    Center = 1,
    Right = 2,
}

public enum VerticalAlignment : long
{
    Center = 1,
}

/// <summary>Keyboard keys, with the engine's key codes.</summary>
public enum Key : long
{
    None = 0,
    Escape = 4194305,
    Tab = 4194306,
    Enter = 4194309,
    Left = 4194319,
    Up = 4194320,
    Right = 4194321,
    Down = 4194322,
    Space = 32,
    Key0 = 48,
    Key1 = 49,
    Key2 = 50,
    Key3 = 51,
    Key4 = 52,
    Key5 = 53,
    Key6 = 54,
    Key7 = 55,
    Key8 = 56,
    Key9 = 57,
    A = 65,
    B = 66,
    C = 67,
    D = 68,
    E = 69,
    F = 70,
    G = 71,
    H = 72,
    I = 73,
    J = 74,
    K = 75,
    L = 76,
    M = 77,
    N = 78,
    O = 79,
    P = 80,
    Q = 81,
    R = 82,
    S = 83,
    T = 84,
    U = 85,
    V = 86,
    W = 87,
    X = 88,
    Y = 89,
    Z = 90,
}

public enum MouseButton : long
{
    WheelUp = 4,
    WheelDown = 5,
}

public enum JoyButton : long
{
    A = 0,
    B = 1,
    X = 2,
    Y = 3,
    Back = 4,
    Start = 6,
    LeftShoulder = 9,
    RightShoulder = 10,
    DpadUp = 11,
    DpadDown = 12,
    DpadLeft = 13,
    DpadRight = 14,
}

public enum JoyAxis : long
{
    LeftX = 0,
    LeftY = 1,
    RightX = 2,
    RightY = 3,
    TriggerLeft = 4,
    TriggerRight = 5,
}

/// <summary>Holds the text-layout enums the API takes.</summary>
public class TextServer : RefCounted
{
    public enum AutowrapMode : long
    {
        Off = 0,
        WordSmart = 3,
    }

    public enum OverrunBehavior : long
    {
        TrimEllipsis = 3,
    }

    [Flags]
    public enum JustificationFlag : long
    {
        Kashida = 1,
        WordBound = 2,
    }

    public enum Direction : long
    {
        Auto = 0,
    }

    public enum Orientation : long
    {
        Horizontal = 0,
    }
}
