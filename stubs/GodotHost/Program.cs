/// <summary>
/// Stand-in of the engine's player: starts the game through its engine entry point, runs its main scene script under the
/// stand-in's scene tree at 60 frames a second of game time, and takes typed commands from standard input.
/// </summary>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Godot;
using Godot.Bridge;

var tree = new SceneTree(new Vector2(1280f, 720f));
if (!GameMain.Initialize(Assembly.Load("MelreDex.Runtime")))
{
    Console.Error.WriteLine("error: the game's entry point reported a failure");
    return 1;
}
if (ScriptManagerBridge.CreateScript("MelreDex.Runtime.FortDefenseRuntime") is not Node main)
{
    Console.Error.WriteLine("error: the main scene script MelreDex.Runtime.FortDefenseRuntime was not recorded");
    return 1;
}
main.Name = "FortDefenseRuntime";
tree.Root.AddChild(main);
tree.Step(SceneTree.FrameDelta);

Control hovered = null;
string line;
while (!tree.QuitRequested && (line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    string argument = words.Length > 1 ? words[1] : string.Empty;
    switch (words.FirstOrDefault())
    {
        case null:
            break;
        case "show":
            Show(tree.Root, 0);
            Console.WriteLine("last frame's draw calls: " + (tree.LastFrameDrawCommands.Count == 0 ? "none" : string.Join(", ", tree.LastFrameDrawCommands
                .GroupBy(command => command.Kind).OrderBy(group => group.Key).Select(group => $"{group.Key}={group.Count()}"))));
            break;
        case "press":
            Press(argument);
            break;
        case "key" or "release" when Enum.TryParse(argument, ignoreCase: true, out Key key) && Enum.IsDefined(key):
            bool pressed = words[0] == "key";
            Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = pressed, Echo = pressed && Input.IsKeyPressed(key) });
            tree.Step(SceneTree.FrameDelta);
            break;
        case "hover":
            Hover(argument);
            break;
        case "wheel" when argument is "up" or "down":
            MouseButton wheel = argument == "up" ? MouseButton.WheelUp : MouseButton.WheelDown;
            Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = wheel, Pressed = true });
            Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = wheel, Pressed = false });
            tree.Step(SceneTree.FrameDelta);
            break;
        case "set" when Parse(argument, out string name, out string number) && double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double value):
            Drag(name, value);
            break;
        case "select" when Parse(argument, out string name, out string number) && int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index):
            Select(name, index);
            break;
        case "pad" or "padrelease" when Enum.TryParse(argument, ignoreCase: true, out JoyButton button) && Enum.IsDefined(button):
            Input.ParseInputEvent(new InputEventJoypadButton { Device = 0, ButtonIndex = button, Pressed = words[0] == "pad" });
            tree.Step(SceneTree.FrameDelta);
            break;
        case "axis" when Parse(argument, out string name, out string number) && Enum.TryParse(name, ignoreCase: true, out JoyAxis axis) && Enum.IsDefined(axis)
            && float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float axisValue) && axisValue is >= -1f and <= 1f:
            Input.ParseInputEvent(new InputEventJoypadMotion { Device = 0, Axis = axis, AxisValue = axisValue });
            tree.Step(SceneTree.FrameDelta);
            break;
        case "wait" when double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) && seconds >= 0:
            tree.RunFor(seconds);
            break;
        case "quit":
            return 0;
        default:
            Console.Error.WriteLine($"error: bad command '{line.Trim()}' (show, press Name, key Name, release Name, hover Name, wheel up|down, set Name value, select Name index, pad Name, padrelease Name, axis Name -1..1, wait seconds, quit)");
            break;
    }
}
return tree.ExitCode;

// Raises Pressed on the visible, enabled button of that name, then runs one frame.
void Press(string name)
{
    if (Find<BaseButton>(name, "button") is not { } button)
    {
        return;
    }
    if (button.Disabled)
    {
        Console.Error.WriteLine($"error: button '{name}' is disabled");
        return;
    }
    button.EmitSignal(BaseButton.SignalName.Pressed);
    tree.Step(SceneTree.FrameDelta);
}

// Moves the pointer onto the visible control of that name: the control it leaves gets mouse_exited, this one
// mouse_entered; then runs one frame.
void Hover(string name)
{
    if (Find<Control>(name, "control") is not { } control)
    {
        return;
    }
    if (control != hovered)
    {
        if (GodotObject.IsInstanceValid(hovered))
        {
            hovered.EmitSignal("mouse_exited");
        }
        hovered = control;
        control.EmitSignal("mouse_entered");
    }
    tree.Step(SceneTree.FrameDelta);
}

// Drags the visible slider of that name to a value within its range (snapped to its step, so ValueChanged runs
// when the value changes), then runs one frame.
void Drag(string name, double value)
{
    if (Find<Godot.Range>(name, "slider") is not { } slider)
    {
        return;
    }
    if (value < slider.MinValue || value > slider.MaxValue)
    {
        Console.Error.WriteLine($"error: slider '{name}' runs from {slider.MinValue.ToString(CultureInfo.InvariantCulture)} to {slider.MaxValue.ToString(CultureInfo.InvariantCulture)}");
        return;
    }
    slider.Value = value;
    tree.Step(SceneTree.FrameDelta);
}

// Picks an item of the visible, enabled option list of that name as a click in its list does: the item becomes
// selected and item_selected is raised; then runs one frame.
void Select(string name, int index)
{
    if (Find<OptionButton>(name, "option list") is not { } option)
    {
        return;
    }
    if (option.Disabled)
    {
        Console.Error.WriteLine($"error: option list '{name}' is disabled");
        return;
    }
    if (index < 0 || index >= option.ItemCount)
    {
        Console.Error.WriteLine($"error: option list '{name}' has no item {index} (it has {option.ItemCount})");
        return;
    }
    option.Select(index);
    option.EmitSignal("item_selected", index);
    tree.Step(SceneTree.FrameDelta);
}

// The visible control of that name if it is a T; otherwise prints an error and gives null.
T Find<T>(string name, string kind) where T : Control
{
    Control control = Descendants(tree.Root).OfType<Control>().FirstOrDefault(candidate => candidate.Name == name && candidate is T && candidate.IsVisibleInTree())
        ?? Descendants(tree.Root).OfType<Control>().FirstOrDefault(candidate => candidate.Name == name && candidate.IsVisibleInTree());
    if (control is not T found)
    {
        Console.Error.WriteLine(control == null ? $"error: no visible {kind} named '{name}'" : $"error: '{name}' is a {control.GetType().Name}, not {("aeiou".Contains(kind[0]) ? "an " : "a ") + kind}");
        return null;
    }
    return found;
}

// Splits "Name value" into its two words.
static bool Parse(string argument, out string name, out string value)
{
    string[] parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    (name, value) = parts.Length == 2 ? (parts[0], parts[1]) : (null, null);
    return parts.Length == 2;
}

// Prints the visible controls under a node as an indented tree: name, type, text, disabled and pressed state, how far
// a text is scrolled, and the focus owner.
static void Show(Node node, int depth)
{
    foreach (Node child in node.GetChildren())
    {
        if (child is not Control { Visible: true } control)
        {
            continue;
        }
        var entry = new StringBuilder().Append(' ', depth * 2).Append(control.Name).Append(" (").Append(control.GetType().Name).Append(')');
        string text = control switch
        {
            Button button => button.Text,
            Label label => label.Text,
            RichTextLabel richText => richText.Text,
            _ => null,
        };
        if (!string.IsNullOrEmpty(text))
        {
            entry.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
        }
        if (control is BaseButton { Disabled: true })
        {
            entry.Append(" [disabled]");
        }
        if (control is BaseButton { ButtonPressed: true })
        {
            entry.Append(" [pressed]");
        }
        if (control is RichTextLabel richLabel && richLabel.GetVScrollBar().Value > 0)
        {
            entry.Append(" [scrolled ").Append(richLabel.GetVScrollBar().Value.ToString(CultureInfo.InvariantCulture)).Append(']');
        }
        if (control.GetViewport()?.GuiGetFocusOwner() == control)
        {
            entry.Append(" [focused]");
        }
        Console.WriteLine(entry);
        Show(control, depth + 1);
    }
}

static IEnumerable<Node> Descendants(Node node) =>
    node.GetChildren().SelectMany(child => Descendants(child).Prepend(child));
