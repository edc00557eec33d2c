using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// One frame of manual champion input, keyboard and controller merged: the move and aim
    /// vectors (zero when idle) and whether each action control is held.
    /// </summary>
    private readonly record struct PlayerManualInput(
        Vector2 Movement,
        Vector2 Aim,
        bool Attack,
        bool AbilityOne,
        bool AbilityTwo,
        bool AbilityThree,
        bool TechniqueOne,
        bool TechniqueTwo,
        bool TechniqueThree);
}
