using Godot;
using System.Text.Json;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    public partial class PropertyName : Godot.Control.PropertyName
    {

    }
}
