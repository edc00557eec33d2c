/*
 * Immutable records for crash reporting: a snapshot of game state, a submission that pairs
 * exception details with that snapshot, and a receipt returned for a report.
 */
using System;

namespace MelreDex.Runtime;

internal sealed record FortCrashContextSnapshot(
    string GameVersion,
    string BuildIdentity,
    string Platform,
    string PlayMode,
    string Phase,
    string? ClanId,
    int Wave,
    int RunElapsedSeconds,
    double FortHp,
    int EnemyCount,
    int ProjectileCount,
    int TroopCount,
    int WallSegmentsAlive,
    int WallSegmentsTotal,
    bool BossActive,
    bool RivalActive,
    bool EventActive,
    bool RealmShiftActive,
    int ManagedMemoryMb,
    int PrivateMemoryMb)
{
    /// <summary>
    /// Needs only version and platform; every other field gets a fixed label, a null clan, zero
    /// counts or false flags.
    /// </summary>
    public static FortCrashContextSnapshot Startup(string gameVersion, string platform)
    {
        return new FortCrashContextSnapshot(
            gameVersion,
            "Initialization",
            platform,
            "Unchosen",
            "Initializing",
            null,
            0,
            0,
            0.0,
            0,
            0,
            0,
            0,
            0,
            false,
            false,
            false,
            false,
            0,
            0);
    }
}

/// <summary>
/// Context nests a whole snapshot, so one submission carries both the exception text and the game
/// state.
/// </summary>
internal sealed record FortCrashReportSubmission(
    Guid ReportId,
    DateTimeOffset OccurredAt,
    string GameVersion,
    string BuildIdentity,
    string Platform,
    string Source,
    string ExceptionType,
    string ExceptionMessage,
    string StackTrace,
    FortCrashContextSnapshot Context);

/// <summary>
/// ReportId has the same type as the submission's, so a receipt can be paired with its report by
/// id.
/// </summary>
internal sealed record FortCrashReportReceipt(
    Guid ReportId,
    DateTimeOffset SubmittedAt,
    int RetentionDays);
