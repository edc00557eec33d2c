// Stand-in of the game's community service, not the service itself: a small in-memory program that
// serves exactly the requests the game's FortCommunityApiClient makes (device-code account link
// with an approval page, account checks, token renewal and revocation, run records, the
// leaderboard and crash reports). Nothing is kept after it stops; every answer is computed from
// what it was sent.
//
// Start:  dotnet run --project stubs/CommunityService -- <port> [--LinkSeconds=600] [--TokenSeconds=3600]
// It listens on 127.0.0.1:<port> only. Point the game at it with
//         LORBETRA_COMMUNITY_API_URL=http://127.0.0.1:<port>/
// and approve a link code at http://127.0.0.1:<port>/link (or GET /link?code=<code>&name=<name>).

using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using MelreDex.Runtime;

if (args.Length == 0 ||
    !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out var port) ||
    port is < 1 or > 65535)
{
    Console.Error.WriteLine("usage: CommunityService <port> [--LinkSeconds=600] [--TokenSeconds=3600]");
    return 2;
}

var builder = WebApplication.CreateBuilder(args[1..]);
builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
var state = new CommunityState(
    TimeSpan.FromSeconds(builder.Configuration.GetValue("LinkSeconds", 600)),
    TimeSpan.FromSeconds(builder.Configuration.GetValue("TokenSeconds", 3600)));
var app = builder.Build();

app.MapPost("/v1/link/start", (HttpRequest request) =>
    Results.Ok(state.StartLink($"{request.Scheme}://{request.Host}/link")));

app.MapGet("/link", (string? code, string? name) =>
    string.IsNullOrWhiteSpace(code) ? ApprovalPage.Form() : ApprovalPage.Approve(state, code, name));

app.MapPost("/link", (HttpRequest request) =>
    ApprovalPage.Approve(state, request.Form["code"].ToString(), request.Form["name"].ToString()))
    .DisableAntiforgery();

app.MapPost("/v1/link/exchange", (ExchangeRequest body) =>
    string.IsNullOrWhiteSpace(body.DeviceCode)
        ? Error(HttpStatusCode.BadRequest, "deviceCode is required.")
        : state.Exchange(body.DeviceCode) is { } response
            ? Results.Ok(response)
            : Error(HttpStatusCode.BadRequest, "Unknown device code."));

app.MapGet("/v1/account", (HttpRequest request) =>
    state.Authenticate(request, allowExpired: false) is { } grant
        ? Results.Ok(new FortCommunityAccountResponse(grant.Account.AccountId, grant.Account.DisplayName, grant.ExpiresAt))
        : Unauthorized());

app.MapGet("/v1/me", (HttpRequest request) =>
    state.Authenticate(request, allowExpired: false) is { } grant
        ? Results.Ok(grant.Account)
        : Unauthorized());

// An expired token may still be renewed; a revoked or replaced one may not.
app.MapPost("/v1/token/renew", (HttpRequest request) =>
    state.Authenticate(request, allowExpired: true) is { } grant
        ? Results.Ok(state.Renew(grant))
        : Unauthorized());

app.MapPost("/v1/token/revoke", (HttpRequest request) =>
{
    if (state.Authenticate(request, allowExpired: true) is not { } grant)
    {
        return Unauthorized();
    }

    state.Revoke(grant);
    return Results.NoContent();
});

app.MapPost("/v1/records", (HttpRequest request, FortCommunityRunSubmission submission) =>
{
    if (state.Authenticate(request, allowExpired: false) is not { } grant)
    {
        return Unauthorized();
    }

    if (CommunityState.RecordProblem(submission) is { } problem)
    {
        return Error(HttpStatusCode.UnprocessableEntity, problem);
    }

    return state.AddRecord(grant.Account, submission) is { } receipt
        ? Results.Ok(receipt)
        : Error(HttpStatusCode.Conflict, "This run was shared by another account.");
});

app.MapGet("/v1/leaderboard", (string? metric, string? clan, string? version) =>
    metric is FortCommunityMetric.BestWave or FortCommunityMetric.LargestCritical or FortCommunityMetric.RealmShifts
        ? Results.Ok(state.Leaderboard(metric, clan, version))
        : Error(HttpStatusCode.BadRequest, "Unknown metric."));

app.MapPost("/v1/crash-reports", (HttpRequest request, FortCrashReportSubmission report) =>
{
    if (state.Authenticate(request, allowExpired: false) is null)
    {
        return Unauthorized();
    }

    if (report.ReportId == Guid.Empty || string.IsNullOrWhiteSpace(report.ExceptionType))
    {
        return Error(HttpStatusCode.BadRequest, "A report needs a report id and an exception type.");
    }

    return Results.Ok(state.AddCrashReport(report));
});

app.Run();
return 0;

static IResult Error(HttpStatusCode status, string message) =>
    Results.Json(new { error = message }, statusCode: (int)status);

static IResult Unauthorized() =>
    Error(HttpStatusCode.Unauthorized, "A valid bearer token is required.");

internal sealed record ExchangeRequest(string? DeviceCode);

internal sealed class PendingLink(string deviceCode, string userCode, DateTimeOffset expiresAt)
{
    public string DeviceCode { get; } = deviceCode;
    public string UserCode { get; } = userCode;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public FortLinkedAccount? ApprovedBy { get; set; }
}

internal sealed record TokenGrant(string Token, FortLinkedAccount Account, DateTimeOffset ExpiresAt);

internal sealed record StoredRecord(
    FortCommunityRunSubmission Submission,
    FortLinkedAccount Account,
    FortCommunityRecordReceipt Receipt);

internal enum ApprovalOutcome
{
    Approved,
    Unknown,
    Expired
}

/// <summary>Everything the stand-in knows, behind one lock.</summary>
internal sealed class CommunityState(TimeSpan linkLifetime, TimeSpan tokenLifetime)
{
    private const int LeaderboardSize = 50;
    private const int CrashReportRetentionDays = 30;
    private const string UserCodeAlphabet = "BCDFGHJKLMNPQRSTVWXZ";
    private readonly object _gate = new();
    private readonly Dictionary<string, PendingLink> _linksByDeviceCode = new(StringComparer.Ordinal);
    private readonly Dictionary<string, FortLinkedAccount> _accountsByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TokenGrant> _tokens = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, StoredRecord> _recordsByRunId = new();
    private readonly Dictionary<Guid, FortCrashReportReceipt> _crashReports = new();

    public FortLinkStartResponse StartLink(string verificationUri)
    {
        lock (_gate)
        {
            var link = new PendingLink(
                RandomNumberGenerator.GetHexString(32, lowercase: true),
                RandomNumberGenerator.GetString(UserCodeAlphabet, 4) + "-" + RandomNumberGenerator.GetString(UserCodeAlphabet, 4),
                DateTimeOffset.UtcNow + linkLifetime);
            _linksByDeviceCode[link.DeviceCode] = link;
            return new FortLinkStartResponse(link.DeviceCode, link.UserCode, verificationUri, link.ExpiresAt, 5);
        }
    }

    /// <summary>
    /// The account is the one named on the approval page (a new one for a new name); with no
    /// name it is named after the code.
    /// </summary>
    public ApprovalOutcome Approve(string userCode, string? displayName, out FortLinkedAccount? account)
    {
        account = null;
        lock (_gate)
        {
            var code = userCode.Trim().ToUpperInvariant();
            var link = _linksByDeviceCode.Values.FirstOrDefault(item => item.UserCode == code);
            if (link is null)
            {
                return ApprovalOutcome.Unknown;
            }

            if (DateTimeOffset.UtcNow >= link.ExpiresAt)
            {
                return ApprovalOutcome.Expired;
            }

            var name = string.IsNullOrWhiteSpace(displayName) ? "Keeper " + code : displayName.Trim();
            if (!_accountsByName.TryGetValue(name, out account))
            {
                account = new FortLinkedAccount(Guid.NewGuid().ToString("N"), name);
                _accountsByName[name] = account;
            }

            link.ApprovedBy = account;
            return ApprovalOutcome.Approved;
        }
    }

    /// <summary>
    /// Pending until approved, expired after the code's lifetime, complete (once) with a new token
    /// after approval. Null for a code this service does not hold.
    /// </summary>
    public FortLinkExchangeResponse? Exchange(string deviceCode)
    {
        lock (_gate)
        {
            if (!_linksByDeviceCode.TryGetValue(deviceCode, out var link))
            {
                return null;
            }

            if (DateTimeOffset.UtcNow >= link.ExpiresAt)
            {
                _linksByDeviceCode.Remove(deviceCode);
                return new FortLinkExchangeResponse("expired", null, null, null);
            }

            if (link.ApprovedBy is null)
            {
                return new FortLinkExchangeResponse("pending", null, null, null);
            }

            _linksByDeviceCode.Remove(deviceCode);
            var grant = IssueToken(link.ApprovedBy);
            return new FortLinkExchangeResponse("complete", grant.Token, grant.ExpiresAt, grant.Account);
        }
    }

    public TokenGrant? Authenticate(HttpRequest request, bool allowExpired)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        lock (_gate)
        {
            return _tokens.TryGetValue(header["Bearer ".Length..].Trim(), out var grant) &&
                   (allowExpired || DateTimeOffset.UtcNow < grant.ExpiresAt)
                ? grant
                : null;
        }
    }

    /// <summary>The old token stops working once the new one is issued.</summary>
    public object Renew(TokenGrant grant)
    {
        lock (_gate)
        {
            _tokens.Remove(grant.Token);
            var renewed = IssueToken(grant.Account);
            return new { accessToken = renewed.Token, expiresAt = renewed.ExpiresAt };
        }
    }

    public void Revoke(TokenGrant grant)
    {
        lock (_gate)
        {
            _tokens.Remove(grant.Token);
        }
    }

    public static string? RecordProblem(FortCommunityRunSubmission submission)
    {
        if (submission.RunId == Guid.Empty ||
            string.IsNullOrWhiteSpace(submission.ClanId) ||
            string.IsNullOrWhiteSpace(submission.GameVersion))
        {
            return "A record needs a run id, a clan and a game version.";
        }

        return submission.WaveReached < 0 ||
               submission.RealmShiftsCompleted < 0 ||
               submission.RunDurationSeconds < 0 ||
               !double.IsFinite(submission.LargestCriticalHit) ||
               submission.LargestCriticalHit < 0
            ? "Counts and the largest critical hit cannot be negative."
            : null;
    }

    /// <summary>
    /// Stores the record and returns its receipt; the same run sent again by its account gets the
    /// first receipt back. Null when another account already shared that run.
    /// </summary>
    public FortCommunityRecordReceipt? AddRecord(FortLinkedAccount account, FortCommunityRunSubmission submission)
    {
        lock (_gate)
        {
            if (_recordsByRunId.TryGetValue(submission.RunId, out var existing))
            {
                return existing.Account.AccountId == account.AccountId ? existing.Receipt : null;
            }

            var now = DateTimeOffset.UtcNow;
            // A record that beats every earlier wave of this account for the clan and version is a
            // personal best.
            var personalBest = _recordsByRunId.Values
                .Where(item => item.Account.AccountId == account.AccountId &&
                               string.Equals(item.Submission.ClanId, submission.ClanId, StringComparison.OrdinalIgnoreCase) &&
                               item.Submission.GameVersion == submission.GameVersion)
                .All(item => item.Submission.WaveReached < submission.WaveReached);
            var receipt = new FortCommunityRecordReceipt(
                Guid.NewGuid(),
                submission.RunId,
                SeasonKey(now),
                now,
                personalBest ? "personal_best" : "standard",
                true);
            _recordsByRunId[submission.RunId] = new StoredRecord(submission, account, receipt);
            return receipt;
        }
    }

    /// <summary>
    /// This season's records, filtered by clan and version ("all" or nothing means no filter),
    /// ranked by the metric, ties going to the earlier record.
    /// </summary>
    public FortCommunityLeaderboard Leaderboard(string metric, string? clan, string? version)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            var season = SeasonKey(now);
            var records = _recordsByRunId.Values
                .Where(item => item.Receipt.SeasonKey == season)
                .Where(item => IsAll(clan) || string.Equals(item.Submission.ClanId, clan, StringComparison.OrdinalIgnoreCase))
                .Where(item => IsAll(version) || item.Submission.GameVersion == version);
            var ranked = metric switch
            {
                FortCommunityMetric.LargestCritical => records
                    .OrderByDescending(item => item.Submission.LargestCriticalHit),
                FortCommunityMetric.RealmShifts => records
                    .OrderByDescending(item => item.Submission.RealmShiftsCompleted)
                    .ThenByDescending(item => item.Submission.WaveReached),
                _ => records
                    .OrderByDescending(item => item.Submission.WaveReached)
                    .ThenBy(item => item.Submission.RunDurationSeconds)
            };
            var entries = ranked
                .ThenBy(item => item.Receipt.SubmittedAt)
                .Take(LeaderboardSize)
                .Select((item, index) => new FortCommunityLeaderboardEntry(
                    index + 1,
                    item.Submission.ClanId,
                    item.Submission.GameVersion,
                    item.Account.DisplayName,
                    item.Submission.WaveReached,
                    item.Submission.RealmShiftsCompleted,
                    item.Submission.LargestCriticalHit,
                    item.Submission.LargestCriticalSource,
                    item.Submission.LargestCriticalDamageType,
                    item.Submission.RunDurationSeconds,
                    item.Receipt.SubmittedAt))
                .ToList();
            return new FortCommunityLeaderboard(SeasonName(now), metric, entries);
        }
    }

    /// <summary>A report sent again keeps its first receipt.</summary>
    public FortCrashReportReceipt AddCrashReport(FortCrashReportSubmission report)
    {
        lock (_gate)
        {
            if (!_crashReports.TryGetValue(report.ReportId, out var receipt))
            {
                receipt = new FortCrashReportReceipt(report.ReportId, DateTimeOffset.UtcNow, CrashReportRetentionDays);
                _crashReports[report.ReportId] = receipt;
            }

            return receipt;
        }
    }

    private TokenGrant IssueToken(FortLinkedAccount account)
    {
        var grant = new TokenGrant(
            RandomNumberGenerator.GetHexString(48, lowercase: true),
            account,
            DateTimeOffset.UtcNow + tokenLifetime);
        _tokens[grant.Token] = grant;
        return grant;
    }

    private static bool IsAll(string? filter) =>
        string.IsNullOrWhiteSpace(filter) || string.Equals(filter, "all", StringComparison.OrdinalIgnoreCase);

    private static string SeasonKey(DateTimeOffset time) =>
        $"{time.Year}-q{(time.Month - 1) / 3 + 1}";

    private static string SeasonName(DateTimeOffset time) =>
        $"Season {time.Year} Q{(time.Month - 1) / 3 + 1}";
}

/// <summary>The page at the verification address where a player approves a link code.</summary>
internal static class ApprovalPage
{
    public static IResult Form() => Page(
        HttpStatusCode.OK,
        "Link a game",
        "<form method=\"post\" action=\"/link\">" +
        "<label>Code <input name=\"code\" autofocus></label> " +
        "<label>Display name <input name=\"name\"></label> " +
        "<button type=\"submit\">Approve</button></form>");

    public static IResult Approve(CommunityState state, string code, string? name)
    {
        return state.Approve(code, name, out var account) switch
        {
            ApprovalOutcome.Approved => Page(
                HttpStatusCode.OK,
                "Approved",
                $"<p>Code {WebUtility.HtmlEncode(code.Trim().ToUpperInvariant())} is approved for " +
                $"{WebUtility.HtmlEncode(account!.DisplayName)}. Return to the game and choose Check Approval.</p>"),
            ApprovalOutcome.Expired => Page(HttpStatusCode.Gone, "Expired", "<p>This code has expired. Request a new one in the game.</p>"),
            _ => Page(HttpStatusCode.NotFound, "Unknown code", "<p>No link is waiting for this code.</p>")
        };
    }

    private static IResult Page(HttpStatusCode status, string title, string body) =>
        Results.Content(
            $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{title}</title></head>" +
            $"<body><h1>{title}</h1>{body}</body></html>",
            "text/html; charset=utf-8",
            statusCode: (int)status);
}
