/*
 * Declares three immutable positional records: a finished run's results, a receipt linked back to
 * that run through RunId, and a ranked leaderboard row that repeats the run's stats along with a
 * display name and submission time.
 */
using System;

namespace MelreDex.Runtime;

internal sealed record FortCommunityRunSubmission(
    Guid RunId,
    string ClanId,
    string GameVersion,
    int WaveReached,
    int RealmShiftsCompleted,
    double LargestCriticalHit,
    string LargestCriticalSource,
    string LargestCriticalDamageType,
    string BuildSummary,
    int RunDurationSeconds);

/// <summary>
/// RecordId is a separate identifier from RunId, which ties this receipt to its submission.
/// </summary>
internal sealed record FortCommunityRecordReceipt(
    Guid RecordId,
    Guid RunId,
    string SeasonKey,
    DateTimeOffset SubmittedAt,
    string RecordClass,
    bool ClientAuthoritative);

/// <summary>
/// Holds neither RunId nor RecordId, so a row cannot be matched to a submission or receipt by
/// identifier.
/// </summary>
internal sealed record FortCommunityLeaderboardEntry(
    int Rank,
    string ClanId,
    string GameVersion,
    string DisplayName,
    int WaveReached,
    int RealmShiftsCompleted,
    double LargestCriticalHit,
    string LargestCriticalSource,
    string LargestCriticalDamageType,
    int RunDurationSeconds,
    DateTimeOffset SubmittedAt);
