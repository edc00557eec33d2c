using System.Collections.Generic;

namespace MelreDex.Runtime;

/// <summary>
/// One leaderboard page: Metric is a FortCommunityMetric value and Entries are already ranked by
/// the service, best first.
/// </summary>
internal sealed record FortCommunityLeaderboard(
    string SeasonName,
    string Metric,
    IReadOnlyList<FortCommunityLeaderboardEntry> Entries);
