/// <summary>Stand-in of the engine's C# API: GD, project settings and the file-backed resources (files, config files, packed scenes) on real files.</summary>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Godot.Bridge;

namespace Godot;

public static class GD
{
    public static void Print(string what) => Console.WriteLine(what);
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);

    public static T Load<T>(string path) where T : class => Load(path) as T;

    /// <summary>Loads a .png as a texture, a .tscn as a packed scene, an .ogg or .mp3 as an audio stream; a missing or unknown file prints an error and gives null.</summary>
    public static Resource Load(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file))
        {
            PushError($"Resource file not found: {path}");
            return null;
        }
        switch (Path.GetExtension(file).ToLowerInvariant())
        {
            case ".png":
                Image image = Image.LoadFromFile(file);
                return image == null ? null : ImageTexture.CreateFromImage(image);
            case ".tscn":
                return PackedScene.Parse(File.ReadAllText(file), path);
            case ".ogg":
                // The file's audio data is never read, so the stream is new and empty, whereas
                // Godot's loader fills the stream from the file.
                return new AudioStreamOggVorbis();
            case ".mp3":
                return new AudioStreamMP3();
            default:
                PushError($"No loader found for resource: {path}");
                return null;
        }
    }
}

public static class ProjectSettings
{
    private static ConfigFile _projectFile;

    /// <summary>
    /// res:// is the folder of the game's assemblies, where its build copies Scenes/ and Assets/; user:// is the folder
    /// the GODOT_USER_DATA_DIR environment variable names, by default ~/.local/share/godot/app_userdata/&lt;project name&gt;
    /// (created on use). Other paths are returned as they are.
    /// </summary>
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://", StringComparison.Ordinal))
        {
            return Path.Join(AppContext.BaseDirectory, path["res://".Length..]);
        }
        if (!path.StartsWith("user://", StringComparison.Ordinal))
        {
            return path;
        }
        string userDir = Environment.GetEnvironmentVariable("GODOT_USER_DATA_DIR");
        if (string.IsNullOrEmpty(userDir))
        {
            string name = (string)GetSetting("application/config/name", ScriptManagerBridge.GameAssemblyName ?? "Godot");
            userDir = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata", name);
        }
        Directory.CreateDirectory(userDir);
        return Path.Join(userDir, path["user://".Length..]);
    }

    /// <summary>A setting of res://project.godot ("section/key"), else the default.</summary>
    public static Variant GetSetting(string name, Variant defaultValue = default)
    {
        if (_projectFile == null)
        {
            _projectFile = new ConfigFile();
            string file = GlobalizePath("res://project.godot");
            if (File.Exists(file))
            {
                _projectFile.Load(file);
            }
        }
        int slash = name.IndexOf('/');
        return slash < 0 ? defaultValue : _projectFile.GetValue(name[..slash], name[(slash + 1)..], defaultValue);
    }
}

public class FileAccess : RefCounted
{
    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    public static string GetFileAsString(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (File.Exists(file))
        {
            return File.ReadAllText(file);
        }
        GD.PushError($"Can't open file from path '{path}'.");
        return string.Empty;
    }
}

/// <summary>Sections of keys and values, saved in the engine's text form: "[section]" lines, then key=value lines.</summary>
public class ConfigFile : RefCounted
{
    private readonly OrderedDictionary<string, OrderedDictionary<string, Variant>> _sections = new();

    /// <summary>Sets a value; an empty (null) value erases the key.</summary>
    public void SetValue(string section, string key, Variant value)
    {
        if (value.Obj == null)
        {
            // Removing the last key of a section leaves that section behind, empty, and Save still
            // writes its header. Godot removes a section that becomes empty.
            _sections.GetValueOrDefault(section)?.Remove(key);
            return;
        }
        if (!_sections.TryGetValue(section, out var keys))
        {
            _sections[section] = keys = new OrderedDictionary<string, Variant>();
        }
        keys[key] = value;
    }

    public Variant GetValue(string section, string key, Variant @default = default)
    {
        if (_sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out Variant value))
        {
            return value;
        }
        if (@default.Obj == null)
        {
            GD.PushError($"Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
        }
        return @default;
    }

    public Error Save(string path)
    {
        var text = new StringBuilder();
        foreach (var (section, keys) in _sections)
        {
            text.Append(text.Length > 0 ? "\n" : string.Empty).Append('[').Append(section).Append("]\n\n");
            foreach (var (key, value) in keys)
            {
                text.Append(key).Append('=').Append(FormatValue(value.Obj)).Append('\n');
            }
        }
        try
        {
            File.WriteAllText(ProjectSettings.GlobalizePath(path), text.ToString());
            return Error.Ok;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Error.FileCantOpen;
        }
    }

    public Error Load(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file))
        {
            return Error.FileNotFound;
        }
        _sections.Clear();
        string section = string.Empty;
        foreach (var (header, key, value) in ParseText(File.ReadAllText(file)))
        {
            if (header != null)
            {
                section = header;
            }
            else
            {
                // Values other than strings, booleans and numbers, such as Vector2(...) or
                // Color(...), parse to null here, and SetValue then drops them. Godot reads every
                // variant type.
                SetValue(section, key, Variant.From(ParseValue(value)));
            }
        }
        return Error.Ok;
    }

    /// <summary>Splits the engine's text form into "[header]" lines and key = value entries; a quoted value may span lines.</summary>
    internal static IEnumerable<(string Header, string Key, string Value)> ParseText(string text)
    {
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                yield return (line[1..^1], null, null);
                continue;
            }
            int equals = line.IndexOf('=');
            if (line.Length == 0 || line[0] is ';' or '#' || equals < 0)
            {
                continue;
            }
            string value = line[(equals + 1)..].Trim();
            while (value.StartsWith('"') && !IsClosedString(value) && i + 1 < lines.Length)
            {
                value += "\n" + lines[++i];
            }
            yield return (null, line[..equals].Trim(), value.Trim());
        }
    }

    /// <summary>A value of the text form: "string", true/false, an integer (long) or a float (double); null when it is none of these.</summary>
    private static object ParseValue(string text)
    {
        if (text.StartsWith('"'))
        {
            return Regex.Unescape(text[1..text.LastIndexOf('"')]);
        }
        if (text is "true" or "false")
        {
            return text == "true";
        }
        if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long integer))
        {
            return integer;
        }
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double real) ? real : null;
    }

    /// <summary>
    /// Any value other than a bool, double or long is written as its quoted ToString text, so a
    /// vector or color comes back as a string after Load. Godot writes such values in their
    /// constructor form.
    /// </summary>
    private static string FormatValue(object value) => value switch
    {
        bool b => b ? "true" : "false",
        double d when double.IsInteger(d) => d.ToString("0.0", CultureInfo.InvariantCulture),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        long l => l.ToString(CultureInfo.InvariantCulture),
        _ => "\"" + value.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
    };

    private static bool IsClosedString(string value)
    {
        for (int i = 1; i < value.Length; i++)
        {
            if (value[i] == '\\')
            {
                i++;
            }
            else if (value[i] == '"')
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>A scene read from the engine's text scene form (.tscn): its [node] entries (name, type, parent).</summary>
public class PackedScene : Resource
{
    public enum GenEditState : long
    {
        Disabled = 0,
    }

    private sealed record NodeEntry(string Name, string Type, string Parent);

    private readonly List<NodeEntry> _nodes = new();
    private string _path;

    internal static PackedScene Parse(string text, string path)
    {
        var scene = new PackedScene { _path = path };
        foreach (var (header, _, _) in ConfigFile.ParseText(text))
        {
            if (header != null && header.StartsWith("node ", StringComparison.Ordinal))
            {
                Dictionary<string, string> attributes = Regex.Matches(header, "(\\w+)=\"([^\"]*)\"")
                    .ToDictionary(match => match.Groups[1].Value, match => match.Groups[2].Value);
                // Each node keeps only its name, type and parent. Its properties, script and
                // groups, and the scene's connections, are ignored. An instanced sub-scene has no
                // type attribute, so it becomes a plain Node. Godot's PackedScene restores all of
                // these.
                scene._nodes.Add(new NodeEntry(attributes.GetValueOrDefault("name", "Node"), attributes.GetValueOrDefault("type", "Node"), attributes.GetValueOrDefault("parent")));
            }
        }
        return scene;
    }

    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)Instantiate(editState);

    /// <summary>Builds the nodes, types by name from the Godot namespace (an unknown type becomes a Control, with a warning).</summary>
    public Node Instantiate(GenEditState editState = GenEditState.Disabled)
    {
        Node root = null;
        foreach (NodeEntry entry in _nodes)
        {
            Type type = typeof(Node).Assembly.GetType("Godot." + entry.Type);
            if (type == null || !typeof(Node).IsAssignableFrom(type))
            {
                GD.PushWarning($"{_path}: unknown node type '{entry.Type}' of '{entry.Name}', made a Control.");
                type = typeof(Control);
            }
            var node = (Node)Activator.CreateInstance(type);
            node.Name = entry.Name;
            if (entry.Parent == null)
            {
                root ??= node;
                continue;
            }
            node.SceneOwner = root;
            (entry.Parent == "." ? root : root?.GetNode(entry.Parent))?.AddChild(node);
        }
        return root;
    }
}
