using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Godot.Bridge;
using Xunit;

namespace MelreDex.Runtime.Tests;

/// <summary>
/// Creates the game the way stubs/GodotHost does (Main's engine entry, the recorded script class under the
/// stand-in's scene tree at 1280x720, frames at 60 a second), with user:// in a temporary folder, and drives it
/// through visible buttons by node name, keys and frames.
/// </summary>
internal sealed class Game : IDisposable
{
    private readonly HashSet<Key> _heldKeys = new();

    public Game(string userDirectory = null)
    {
        UserDirectory = userDirectory ?? Path.Combine(Path.GetTempPath(), "fort-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(UserDirectory);
        Environment.SetEnvironmentVariable("GODOT_USER_DATA_DIR", UserDirectory);
        Tree = new SceneTree(new Vector2(1280f, 720f));
        Assert.True(GameMain.Initialize(typeof(FortDefenseRuntime).Assembly));
        Runtime = Assert.IsType<FortDefenseRuntime>(ScriptManagerBridge.CreateScript("MelreDex.Runtime.FortDefenseRuntime"));
        Runtime.Name = "FortDefenseRuntime";
        Tree.Root.AddChild(Runtime);
        Tree.Step(SceneTree.FrameDelta);
    }

    public SceneTree Tree { get; }

    public FortDefenseRuntime Runtime { get; }

    public string UserDirectory { get; }

    public string UserFile(string name) => Path.Combine(UserDirectory, name);

    public IEnumerable<Node> Nodes => Descendants(Tree.Root);

    /// <summary>The visible control of that name, or null.</summary>
    public T Find<T>(string name) where T : Control =>
        Nodes.OfType<T>().FirstOrDefault(node => node.Name == name && node.IsVisibleInTree());

    public bool Shows(string name) => Find<Control>(name) != null;

    public string Text(string name) => Find<Control>(name) switch
    {
        Button button => button.Text,
        Label label => label.Text,
        RichTextLabel label => label.Text,
        _ => null,
    };

    /// <summary>Presses the visible, enabled button of that name and runs one frame.</summary>
    public void Press(string name)
    {
        var button = Find<BaseButton>(name);
        Assert.True(button != null, $"no visible button named {name}");
        Assert.False(button.Disabled, $"button {name} is disabled");
        button.EmitSignal(BaseButton.SignalName.Pressed);
        Tree.Step(SceneTree.FrameDelta);
    }

    public void Key(Key key, bool pressed = true)
    {
        if (pressed) _heldKeys.Add(key); else _heldKeys.Remove(key);
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = pressed });
        Tree.Step(SceneTree.FrameDelta);
    }

    /// <summary>Moves the pointer onto the visible control of that name (it gets mouse_entered) and runs one frame.</summary>
    public void Hover(string name)
    {
        Find<Control>(name).EmitSignal("mouse_entered");
        Tree.Step(SceneTree.FrameDelta);
    }

    /// <summary>One press and release of a mouse button (the wheel) and one frame.</summary>
    public void Mouse(MouseButton button)
    {
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = true });
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = false });
        Tree.Step(SceneTree.FrameDelta);
    }

    /// <summary>Taps a button of the controller on device 0: pressed for one frame, released for the next.</summary>
    public void Pad(JoyButton button)
    {
        Input.ParseInputEvent(new InputEventJoypadButton { ButtonIndex = button, Pressed = true });
        Tree.Step(SceneTree.FrameDelta);
        Input.ParseInputEvent(new InputEventJoypadButton { ButtonIndex = button, Pressed = false });
        Tree.Step(SceneTree.FrameDelta);
    }

    /// <summary>Moves a stick or trigger of the controller on device 0 to the value and runs one frame.</summary>
    public void Axis(JoyAxis axis, float value)
    {
        Input.ParseInputEvent(new InputEventJoypadMotion { Axis = axis, AxisValue = value });
        Tree.Step(SceneTree.FrameDelta);
    }

    public void Wait(double seconds) => Tree.RunFor(seconds);

    /// <summary>Runs frames until the condition holds, at most for the given game time.</summary>
    public bool WaitFor(Func<bool> condition, double seconds = 30)
    {
        for (double elapsed = 0; elapsed < seconds; elapsed += SceneTree.FrameDelta)
        {
            if (condition()) return true;
            Tree.Step(SceneTree.FrameDelta);
        }
        return condition();
    }

    /// <summary>
    /// From the play-mode screen through Offline Play, Start Defense and a clan's start button. The run is seeded
    /// through the game's smoke assist, so what it offers and spawns is the same on every test run.
    /// </summary>
    public void StartOfflineRun(string clanId = "clan.ri")
    {
        Runtime.EnableScreenshotAssistForSmoke();
        Press("PlayModeOfflineButton");
        Press("MainMenuStartButton");
        string button = "ClanButton_" + clanId.Replace('.', '_');
        for (int turn = 0; turn < 8 && !Shows(button); turn++)
            Press("ClanCarouselNextButton");
        Press(button);
    }

    public void Dispose()
    {
        foreach (var key in _heldKeys.ToList())
            Key(key, false);
        Runtime.QueueFree();
        Tree.Step(SceneTree.FrameDelta);
        Environment.SetEnvironmentVariable("GODOT_USER_DATA_DIR", null);
        try { Directory.Delete(UserDirectory, true); } catch (IOException) { }
    }

    private static IEnumerable<Node> Descendants(Node node) =>
        node.GetChildren().SelectMany(child => Descendants(child).Prepend(child));
}
