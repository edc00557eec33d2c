/// <summary>Stand-in of the engine's C# API: Variant, StringName, NodePath and the Godot.Collections arrays, held as plain C# values.</summary>
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Godot
{
    /// <summary>A boxed engine value; integers are kept as long and floats as double, as the engine does.</summary>
    public readonly struct Variant
    {
        private readonly object _value;

        private Variant(object value)
        {
            _value = value;
        }

        /// <summary>The held value (null for an empty Variant).</summary>
        public object Obj => _value;

        /// <summary>Wraps a value as the engine holds it (long, double, bool, string, Vector2, Color).</summary>
        internal static Variant From(object value) => new(value);

        public bool AsBool() => _value switch
        {
            bool b => b,
            long l => l != 0,
            double d => d != 0,
            string s => s.Length > 0,
            null => false,
            _ => true,
        };

        public long AsInt64() => _value switch
        {
            long l => l,
            double d => (long)d,
            bool b => b ? 1 : 0,
            string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed) ? parsed : 0,
            _ => 0,
        };

        public double AsDouble() => _value switch
        {
            double d => d,
            long l => l,
            bool b => b ? 1 : 0,
            string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 0,
            _ => 0,
        };

        public int AsInt32() => (int)AsInt64();
        public float AsSingle() => (float)AsDouble();

        public string AsString() => _value switch
        {
            null => "<null>",
            bool b => b ? "true" : "false",
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => _value.ToString(),
        };

        public override string ToString() => AsString();

        /// <summary>
        /// Only bool, int, float, string and Color convert implicitly into this stub's Variant.
        /// Godot's Variant also takes implicit conversions from long, double, Vector2, StringName
        /// and many more types.
        /// </summary>
        public static implicit operator Variant(bool from) => new(from);
        public static implicit operator Variant(int from) => new((long)from);
        public static implicit operator Variant(float from) => new((double)from);
        public static implicit operator Variant(string from) => new(from);
        public static implicit operator Variant(Color from) => new(from);

        public static explicit operator bool(Variant from) => from.AsBool();
        public static explicit operator int(Variant from) => from.AsInt32();
        public static explicit operator float(Variant from) => from.AsSingle();
        public static explicit operator string(Variant from) => from.AsString();
    }

    /// <summary>An interned-by-value name, compared by its text.</summary>
    public sealed class StringName : IEquatable<StringName>
    {
        private readonly string _name;

        public StringName() : this(string.Empty) { }

        public StringName(string name)
        {
            _name = name ?? string.Empty;
        }

        public bool IsEmpty => _name.Length == 0;

        public static implicit operator StringName(string from) => new(from);
        public static implicit operator string(StringName from) => from?._name;

        public static bool operator ==(StringName left, StringName right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(StringName left, StringName right) => !(left == right);
        public bool Equals(StringName other) => other is not null && _name == other._name;
        public override bool Equals(object obj) => obj is StringName other && Equals(other);
        public override int GetHashCode() => _name.GetHashCode();
        public override string ToString() => _name;
    }

    /// <summary>A path to a node ("A/B/C", "..", "/root/X") or to a property ("modulate").</summary>
    public sealed class NodePath : IEquatable<NodePath>
    {
        private readonly string _path;

        public NodePath(string path)
        {
            _path = path ?? string.Empty;
        }


        public static implicit operator NodePath(string from) => new(from);
        public static implicit operator string(NodePath from) => from?._path;

        public bool Equals(NodePath other) => other is not null && _path == other._path;
        public override bool Equals(object obj) => obj is NodePath other && Equals(other);
        public override int GetHashCode() => _path.GetHashCode();
        public override string ToString() => _path;
    }
}

namespace Godot.Collections
{
    /// <summary>An engine array of Variants.</summary>
    public sealed class Array : Collection<Variant>
    {
    }

    /// <summary>A typed engine array.</summary>
    public sealed class Array<T> : Collection<T>
    {
        public Array()
        {
        }

        public Array(IEnumerable<T> collection) : base(new List<T>(collection))
        {
        }
    }
}
