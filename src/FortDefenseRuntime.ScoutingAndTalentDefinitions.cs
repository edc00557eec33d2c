/*
 * Holds immutable record types for pre-wave scouting choices and talent definitions, nested
 * privately in the runtime control so only it can build them.
 */
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    private sealed record PreWaveScoutingChoice(
        string Id,
        string Title,
        string Text,
        string IconKey,
        string Tooltip);

    private sealed record TalentDefinition(
        string Id,
        string Name,
        string Description,
        string IconKey,
        int MaxRank,
        string? ClanId = null,
        int RequiredClanLevel = 1,
        string? TalentTreeId = null,
        int Tier = 1,
        int RequiredTreePoints = 0,
        string? RequiredDeedId = null,
        string[]? PrerequisiteTalentIds = null,
        string[]? MutuallyExclusiveTalentIds = null,
        TalentNodeKind NodeKind = TalentNodeKind.Branch,
        int PointCost = 1,
        int Column = 0)
    {
        /// <summary>
        /// Set once at construction: an explicit TalentTreeId wins, else ClanId, else
        /// GlobalTalentTreeId, so a clan talent with no tree id lands in its clan's tree.
        /// </summary>
        public string TreeId { get; } = TalentTreeId ?? ClanId ?? GlobalTalentTreeId;
    }
}
