/*
 * Packages a pre-wave scouting report as a private nested record.
 */
using Godot;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Threat lines are exposed read-only, beside one primary threat kind.
    /// </summary>
    private sealed record PreWaveScoutingReport(
        int Wave,
        string Title,
        string Summary,
        string IconKey,
        PreWaveScoutingThreatKind PrimaryThreat,
        IReadOnlyList<string> ThreatLines);
}
