using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// The community service's base address comes only from this setting; without it no client is
    /// built and online play stays on its offline path.
    /// </summary>
    private const string CommunityApiUrlVariable = "LORBETRA_COMMUNITY_API_URL";

    /// <summary>
    /// Theme tags that say what kind of pick an upgrade is rather than what the build leans on.
    /// </summary>
    private static readonly HashSet<string> BuildIdentityIgnoredTags = new(StringComparer.Ordinal)
    {
        "General", "Passive", "Major", "Capstone", "Category", "Damage Type"
    };

    /// <summary>
    /// Result of one pass over the queued records; a rejected token stops the pass with the rest
    /// still queued.
    /// </summary>
    private readonly record struct CommunityRecordFlushResult(int SharedCount, bool AccessTokenRejected);

    private static string CommunityApiBaseUri() => Godot.OS.GetEnvironment(CommunityApiUrlVariable).Trim();

    /// <summary>
    /// Records, reports and the update gate share the checkpoint's version, the project's
    /// application/config/version.
    /// </summary>
    private static string CommunityGameVersion() => CheckpointGameVersion();

    /// <summary>
    /// Names the run's build by the two theme tags its owned upgrades weigh most on, each tag
    /// counting the levels of the upgrades that carry it; ties go to the tag name.
    /// </summary>
    private string BuildIdentity()
    {
        var weights = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var levels in new[] { _upgradeLevels, _championUpgradeLevels, _majorUpgradeLevels, _passiveUpgradeLevels })
        {
            foreach (var (id, level) in levels)
            {
                if (level <= 0)
                {
                    continue;
                }

                foreach (var tag in UpgradeTags(id))
                {
                    if (!BuildIdentityIgnoredTags.Contains(tag))
                    {
                        weights[tag] = weights.GetValueOrDefault(tag) + level;
                    }
                }
            }
        }

        var leading = weights
            .OrderByDescending(item => item.Value)
            .ThenBy(item => item.Key, StringComparer.Ordinal)
            .Take(2)
            .Select(item => item.Key)
            .ToArray();
        return leading.Length == 0 ? "Unshaped" : string.Join(" / ", leading);
    }

    /// <summary>
    /// Start-up: the shared client (when a base address is set), the cancellation source every
    /// online operation links to, the sign-in saved by an earlier launch, and the crash-report
    /// hooks.
    /// </summary>
    private void InitializeCommunityRecords()
    {
        _communityCancellation ??= new CancellationTokenSource();
        if (_communityApi is null && FortCommunityApiClient.TryCreate(CommunityApiBaseUri(), out var api))
        {
            _communityApi = api;
        }

        // The stored token still has to pass the account check of Online Play before it counts.
        if (FortDefenseCredentialStore.TryRead(out var credential))
        {
            _communityAccessToken = credential.AccessToken;
            _communityCredentialGeneration++;
        }

        AppDomain.CurrentDomain.UnhandledException += ReportUnhandledException;
        TaskScheduler.UnobservedTaskException += ReportUnobservedTaskException;
    }

    /// <summary>
    /// Gives each run its own id and a clean critical-hit record. Only runs begun in Online Play
    /// without the smoke assist may be shared.
    /// </summary>
    private void BeginCommunityRecordRun()
    {
        _communityRunId = Guid.NewGuid();
        _communityRunQueued = false;
        _communityRecordEligibleForRun = _playMode == FortPlayMode.Online && !_smokeAssist;
        _largestCriticalHitDamage = 0f;
        _largestCriticalHitSource = string.Empty;
        _largestCriticalHitCategory = FortDamageCategory.Auto;
        _largestCriticalHitType = FortDamageType.Auto;
    }

    private void RecordCommunityCritical(float damage, string source, FortDamageProfile profile)
    {
        if (damage <= _largestCriticalHitDamage)
        {
            return;
        }

        _largestCriticalHitDamage = damage;
        _largestCriticalHitSource = source;
        _largestCriticalHitCategory = profile.Category;
        _largestCriticalHitType = profile.Type;
    }

    /// <summary>
    /// Queues the finished run's record once and starts a background share when the account is
    /// validated. Returns the line the result screen shows about it.
    /// </summary>
    private string QueueCommunityRunRecord()
    {
        if (!_persistenceEnabled)
        {
            return "Community records are disabled for this session.";
        }

        if (_communityRunQueued)
        {
            return "This run's community record is already saved.";
        }

        if (_playMode != FortPlayMode.Online)
        {
            return "Offline Play: this run stays on this device and is not shared.";
        }

        if (!_communityRecordEligibleForRun)
        {
            return "This run did not begin in Online Play, so it is not shared.";
        }

        var clanId = _clan.Id.StartsWith("clan.", StringComparison.Ordinal) ? _clan.Id["clan.".Length..] : _clan.Id;
        _pendingCommunityRecords.Add(new FortCommunityRunSubmission(
            _communityRunId,
            clanId,
            CommunityGameVersion(),
            _wave,
            _realmShiftsCompletedThisRun,
            Math.Round(_largestCriticalHitDamage, 1),
            _largestCriticalHitSource,
            _largestCriticalHitDamage > 0f ? FortDefenseCombatSystem.FortDamageTypeName(_largestCriticalHitType) : string.Empty,
            BuildIdentity(),
            (int)Math.Round(_runElapsedSeconds)));
        _communityRunQueued = true;
        if (!OnlineModeAuthenticated)
        {
            return $"Run record saved. {CommunityRecordCountText(_pendingCommunityRecords.Count)} will be shared once the account is validated.";
        }

        _ = TryFlushCommunityRecordsAsync();
        return "Run record saved and being shared with the community records.";
    }

    /// <summary>
    /// Uploads the queued records in order and drops each one the service confirms. Runs one pass
    /// at a time, and clears the busy state the sharing set.
    /// </summary>
    private async Task<CommunityRecordFlushResult> FlushPendingCommunityRecordsOnceAsync(
        FortCommunityApiClient api,
        string accessToken,
        CancellationToken cancellationToken)
    {
        if (_communityFlushInProgress)
        {
            return new CommunityRecordFlushResult(0, false);
        }

        _communityFlushInProgress = true;
        var shared = 0;
        try
        {
            // A snapshot, so a record queued during the upload waits for the next pass.
            foreach (var record in _pendingCommunityRecords.ToArray())
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                FortCommunityRecordReceipt receipt;
                try
                {
                    receipt = await api.SubmitRunRecordAsync(accessToken, record, cancellationToken)
                        .ConfigureAwait(true);
                }
                catch (FortCommunityApiException error) when (error.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return new CommunityRecordFlushResult(shared, true);
                }

                if (receipt.RunId != record.RunId)
                {
                    throw new System.IO.InvalidDataException("The community service confirmed a different run.");
                }

                _pendingCommunityRecords.Remove(record);
                shared++;
            }
        }
        finally
        {
            _communityFlushInProgress = false;
            _communityBusy = false;
        }

        if (shared > 0)
        {
            _communityStatusMessage = $"Shared {CommunityRecordCountText(shared)}.";
        }

        return new CommunityRecordFlushResult(shared, false);
    }

    /// <summary>
    /// Trades the rejected token for a fresh one and keeps it for this launch and the next. Null
    /// when the service refuses the renewal.
    /// </summary>
    private async Task<FortCommunityCredential?> TryRenewCommunityCredentialAsync(
        FortCommunityApiClient api,
        string accessToken,
        CancellationToken cancellationToken)
    {
        FortCommunityCredential renewed;
        try
        {
            renewed = await api.RenewTokenAsync(accessToken, cancellationToken).ConfigureAwait(true);
        }
        catch (FortCommunityApiException error) when (error.StatusCode == HttpStatusCode.Unauthorized)
        {
            return null;
        }

        if (string.IsNullOrEmpty(renewed.AccessToken))
        {
            return null;
        }

        _communityAccessToken = renewed.AccessToken;
        _communityCredentialGeneration++;
        if (!FortDefenseCredentialStore.Store(renewed.AccessToken))
        {
            GD.PushWarning("The renewed account sign-in is kept for this launch only.");
        }

        return renewed;
    }

    private void ReportUnhandledException(object sender, UnhandledExceptionEventArgs args)
    {
        if (args.ExceptionObject is Exception error)
        {
            UploadCrashReport("unhandled_exception", error);
        }
    }

    private void ReportUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs args)
    {
        UploadCrashReport("unobserved_task", args.Exception.InnerException ?? args.Exception);
    }

    /// <summary>
    /// Sends a crash report only when the upload context allows it (an authenticated Online Play
    /// session). Waits for the answer, since an unhandled exception may end the process.
    /// </summary>
    private void UploadCrashReport(string source, Exception error)
    {
        if (!TryGetCrashReportUploadContext(out var api, out var accessToken, out var cancellationToken))
        {
            return;
        }

        var context = BuildCrashContextSnapshot();
        var report = new FortCrashReportSubmission(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            context.GameVersion,
            context.BuildIdentity,
            context.Platform,
            source,
            error.GetType().FullName ?? error.GetType().Name,
            error.Message,
            error.StackTrace ?? string.Empty,
            context);
        try
        {
            api.SubmitCrashReportAsync(accessToken, report, cancellationToken).GetAwaiter().GetResult();
        }
        catch (Exception uploadError) when (IsExpectedCommunityError(uploadError))
        {
            GD.PushWarning($"The crash report could not be sent ({uploadError.GetType().Name}).");
        }
    }
}
