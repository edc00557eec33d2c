/*
 * Declares a starting vow option as a private record; this part also makes the runtime a Godot
 * Control.
 */
using Godot;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Multipliers are floats, while luck and the reroll delta are integers.
    /// </summary>
    private sealed record StartingVowDefinition(
        string Id,
        string Name,
        string Description,
        string IconKey,
        float XpMultiplier,
        float EnemyMultiplier,
        float EnemySpeedMultiplier,
        int StartingLuck,
        int RerollDelta);

}
