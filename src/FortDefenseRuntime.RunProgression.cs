/*
 * Declares a private nested record that splits a run's experience total into per-source parts plus
 * a multiplier.
 */
using Godot;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Fields are set only through the constructor.
    /// </summary>
    private sealed record RunXpCalculation(
        int Total,
        int CompletedWaveXp,
        int BossXp,
        int EventXp,
        int RealmShiftXp,
        int NamedXp,
        int RivalXp,
        int BestWaveXp,
        int KillPressureXp,
        int DeedXp,
        float Multiplier);
}
