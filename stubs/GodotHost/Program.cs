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
        case "wait" when double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) && seconds >= 0:
            tree.RunFor(seconds);
            break;
        case "quit":
            return 0;
        default:
            Console.Error.WriteLine($"error: bad command '{line.Trim()}' (show, press Name, key Name, release Name, wait seconds, quit)");
            break;
    }
}
return tree.ExitCode;

// Raises Pressed on the visible, enabled button of that name, then runs one frame.
void Press(string name)
{
    BaseButton button = Descendants(tree.Root).OfType<BaseButton>().FirstOrDefault(candidate => candidate.Name == name && candidate.IsVisibleInTree());
    if (button == null)
    {
        Console.Error.WriteLine($"error: no visible button named '{name}'");
    }
    else if (button.Disabled)
    {
        Console.Error.WriteLine($"error: button '{name}' is disabled");
    }
    else
    {
        button.EmitSignal(BaseButton.SignalName.Pressed);
        tree.Step(SceneTree.FrameDelta);
    }
}

// Prints the visible controls under a node as an indented tree: name, type, text, disabled and pressed state.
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
        Console.WriteLine(entry);
        Show(control, depth + 1);
    }
}

static IEnumerable<Node> Descendants(Node node) =>
    node.GetChildren().SelectMany(child => Descendants(child).Prepend(child));
