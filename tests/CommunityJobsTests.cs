/*
 * Drives the game through its menus and runtime helpers against a community service running as a
 * separate local process, checking online play, device-code linking, record sharing, leaderboard
 * filters, the update gate, launcher files, balance reports, the API client and the credential
 * store. Each test sets environment variables with Env before it builds a Game, and the nested
 * using blocks dispose the game before the earlier values are put back. Outcomes that wait on HTTP
 * answers are polled with Settle, which steps the scene tree frame by frame for up to ten seconds.
 * Tests that call TempFolder directly delete that folder in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Xunit;

namespace MelreDex.Runtime.Tests;

/// <summary>
/// Online play against stubs/CommunityService (link, validate, unlink, shared records, leaderboard filters,
/// a rejected token), the update gate and the launcher's files, the balance reports, and the client and
/// stores these rest on.
/// </summary>
public class CommunityJobsTests : IClassFixture<CommunityServiceFixture>
{
    /// <summary>
    /// File name the credential store writes in the user data folder; tests check whether it exists
    /// to tell whether a token is still kept.
    /// </summary>
    private const string CredentialFile = "fort-defense-community-credential.txt";
    private const string ApiUrl = "LORBETRA_COMMUNITY_API_URL";
    private const string CheckStatus = "LORBETRA_UPDATE_CHECK_STATUS";
    private const string CheckVersion = "LORBETRA_UPDATE_CHECK_VERSION";
    private const string StateDir = "LORBETRA_UPDATE_STATE_DIR";
    private const string HealthToken = "LORBETRA_UPDATE_HEALTH_TOKEN";
    /// <summary>
    /// Read from project settings, with "0.0.0" when unset, and passed as the checked version so
    /// the update gate sees a check of the running build.
    /// </summary>
    private static readonly string Version = (string)ProjectSettings.GetSetting("application/config/version", "0.0.0");

    private readonly CommunityServiceFixture _service;

    /// <summary>
    /// xUnit gives every test in this class the same fixture instance, so tokens and records made
    /// by one test stay on the service for the others; leaderboard assertions therefore use
    /// Contains rather than exact lists.
    /// </summary>
    public CommunityJobsTests(CommunityServiceFixture service) => _service = service;

    [Fact]
    public void OnlinePlayWithoutAnUpdateCheckStaysBehindTheUpdateGateUntilOfflineIsChosen()
    {
        // Only the API address is set and no update check status, so there is no successful check
        // for the gate to accept.
        using var env = Env((ApiUrl, _service.BaseUri));
        using var game = new Game();
        game.Press("PlayModeOnlineButton");
        // A hidden account button shows the update gate stops Online Play before the account step.
        Assert.False(game.Shows("OnlineAccountActionButton"));
        // No launcher is installed to hand off to, so a retry blocks again.
        game.Press("OnlineUpdateRetryButton");
        Assert.True(game.Shows("OnlineUpdateRetryButton"));
        Assert.False(game.Tree.QuitRequested);
        game.Press("OnlineUpdateOfflineButton");
        // Choosing offline skips the account step, so the main menu opens without the community
        // records button.
        Assert.Equal("Offline", game.Runtime.PlayModeForSmoke);
        Assert.True(game.Shows("MainMenuStartButton"));
        Assert.False(game.Shows("MainMenuCommunityRecordsButton"));
    }

    [Fact]
    public void AFailedUpdateCheckBlocksOnlinePlayAndRetryHandsOffToTheInstalledLauncherOnce()
    {
        var root = TempFolder();
        var launcher = Path.Combine(root, "LorbeTraFortLauncher.exe");
        var started = Path.Combine(root, "started.txt");
        // The fake launcher is a shell script that appends one line per run, so the line count in
        // started.txt equals the number of starts.
        File.WriteAllText(launcher, $"#!/bin/sh\necho started >> '{started}'\n");
        // Outside Windows the script needs its execute bit before it can be started.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            // A failed check of the running version blocks online play; the state folder sits
            // inside the temporary root, so the finally block removes it too.
            using var env = Env((CheckStatus, "failed"), (CheckVersion, Version), (StateDir, Path.Combine(root, "state")));
            using var game = new Game();
            game.Press("PlayModeOnlineButton");
            Assert.True(game.Shows("OnlineUpdateRetryButton"));
            Assert.False(game.Tree.QuitRequested);
            game.Press("OnlineUpdateRetryButton");
            // The launcher start is polled for rather than expected within the same frame.
            Assert.True(Settle(game, () => File.Exists(started)));
            Assert.True(game.Tree.QuitRequested);
            // A started hand-off stays started: Online Play neither starts the launcher again nor opens a gate.
            game.Press("OnlineUpdateBackButton");
            game.Press("PlayModeOnlineButton");
            Assert.True(game.Shows("PlayModeOnlineButton"));
            // Gives any second start time to append its line before the file is counted.
            Thread.Sleep(300);
            Assert.Single(File.ReadAllLines(started));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void TheGamesOwnPlayModeChecksHold()
    {
        using var env = Env((CheckStatus, "success"), (CheckVersion, Version));
        using var game = new Game();
        // Each smoke helper returns true when its own checks pass.
        Assert.True(FortDefenseRuntime.RunUpdaterHandoffGateSmoke());
        Assert.True(game.Runtime.ShowOnlineUpdateGateForSmoke());
        Assert.True(game.Runtime.ShowOnlineAccountGateForSmoke());
        Assert.True(game.Runtime.SelectLinkedOnlinePlayForSmoke());
        Assert.True(game.Runtime.RunOfflineCommunityRecordGateSmoke());
        Assert.True(game.Runtime.RunPlayModeCancellationSmoke());
    }

    [Fact]
    public void LinkingByDeviceCodeStoresTheTokenOnceTheCodeIsApproved()
    {
        using var env = Online();
        using var game = new Game();
        game.Press("PlayModeOnlineButton");
        Assert.Equal("Link Tír Idir Account", game.Text("OnlineAccountActionButton"));
        game.Press("OnlineAccountActionButton");
        Assert.True(Settle(game, () => game.Text("OnlineAccountActionButton") == "Check Approval"));
        // The user code is taken from the footer by its pattern of four capital letters, a dash
        // and four more.
        var code = Regex.Match(game.Text("FooterLabel"), "[A-Z]{4}-[A-Z]{4}").Value;
        game.Press("OnlineAccountActionButton");
        Assert.True(Settle(game, () => game.Text("FooterLabel") == $"Approval is still pending for {code}."));
        // While approval is pending, nothing is written to the credential file.
        Assert.False(File.Exists(game.UserFile(CredentialFile)));

        // Approval goes through the service's approval page, the same request a browser would
        // make.
        Assert.Equal(HttpStatusCode.OK, _service.Approve(code, "Niamh"));
        game.Press("OnlineAccountActionButton");
        Assert.True(Settle(game, () => game.Shows("MainMenuCommunityRecordsButton")));
        Assert.StartsWith("Linked as Niamh", game.Text("FooterLabel"));
        var token = File.ReadAllText(game.UserFile(CredentialFile));
        // The stored file holds the token itself, which the service accepts as a bearer token.
        Assert.Equal(HttpStatusCode.OK, _service.Send(HttpMethod.Get, "v1/account", token));
    }

    [Fact]
    public void AStoredTokenPassesTheAccountCheckAndUnlinkingRevokesIt()
    {
        // The token is linked before the game starts, and GameWithCredential writes it into a
        // fresh user folder.
        var token = _service.LinkedToken("Aoife");
        using var env = Online();
        using var game = GameWithCredential(token);
        OpenCommunityRecords(game);
        Assert.Equal("Account: Aoife", game.Text("CommunityAccountLabel"));
        Assert.Equal("Unlink This Fort", game.Text("CommunityAccountButton"));

        game.Press("CommunityAccountButton");
        Assert.True(Settle(game, () => game.Text("CommunityStatusLabel") == "Account unlinked from this Fort."));
        Assert.False(File.Exists(game.UserFile(CredentialFile)));
        // Unlinking revokes the token on the service as well as deleting the local file, so the
        // token now gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, _service.Send(HttpMethod.Get, "v1/account", token));
        Assert.Equal("Account: not linked", game.Text("CommunityAccountLabel"));
        game.Press("CommunityRecordsBackButton");
        Assert.Equal("Link Tír Idir Account", game.Text("OnlineAccountActionButton"));
    }

    [Fact]
    public void AnOnlineRunsRecordIsSharedAndReadBackOnTheLeaderboard()
    {
        using var env = Online();
        using var game = GameWithCredential(_service.LinkedToken("Brigid"));
        game.Press("PlayModeOnlineButton");
        Assert.True(Settle(game, () => game.Shows("MainMenuCommunityRecordsButton")));
        // Ending the run in defeat makes the game share its record; the test then polls the
        // service directly with clan "ri" and the running version until the name appears.
        Assert.True(game.Runtime.ForceDefeatForSmoke());
        Assert.True(Settle(game, () => Leaderboard("best_wave", "ri", Version).Contains("\"displayName\":\"Brigid\"")));

        // Returns to the main menu through the clan selection screens to reach the community
        // records button.
        game.Press("ClanSelectReturnButton");
        game.Press("ClanSelectBackButton");
        game.Press("MainMenuCommunityRecordsButton");
        Assert.True(Settle(game, () => game.Text("CommunityStatusLabel") == "Community records are current."));
        Assert.Contains($"Brigid · Clann an Rí · v{Version} - Wave 1", game.Text("CommunityLeaderboardText"));
        // A pending count of zero shows the record was shared rather than queued.
        Assert.Equal("Saved records waiting to be shared: 0", game.Text("CommunityPendingLabel"));
    }

    [Fact]
    public void LeaderboardFiltersAskTheServiceForThatClanVersionAndRecord()
    {
        var token = _service.LinkedToken("Cathal");
        // Two records are posted directly with different clans and versions, so each filter can be
        // seen to drop one of them.
        Assert.Equal(HttpStatusCode.OK, _service.Send(HttpMethod.Post, "v1/records", token,
            new FortCommunityRunSubmission(Guid.NewGuid(), "ri", Version, 12, 0, 140, "Cormac Rua", "Physical", "Melee", 600)));
        Assert.Equal(HttpStatusCode.OK, _service.Send(HttpMethod.Post, "v1/records", token,
            new FortCommunityRunSubmission(Guid.NewGuid(), "dorcha", "0.3.9", 7, 2, 9000, "Ciarán Dubh", "Frost", "Projectiles", 400)));
        using var env = Online();
        using var game = GameWithCredential(token);
        OpenCommunityRecords(game);
        // With the default filters, both records are listed.
        Assert.Contains("Cathal · Clann Dorcha · v0.3.9 - Wave 7", game.Text("CommunityLeaderboardText"));
        Assert.Contains($"Cathal · Clann an Rí · v{Version} - Wave 12", game.Text("CommunityLeaderboardText"));

        Choose(game, "CommunityClanOption", "Clann Dorcha");
        // Entries drops the header line, which names the chosen clan, so this checks only the
        // listed records.
        Assert.DoesNotContain("Clann an Rí", Entries(game));
        Assert.Contains("Cathal · Clann Dorcha · v0.3.9 - Wave 7", Entries(game));
        // The clan filter is reset first so that the version filter alone decides what is shown.
        Choose(game, "CommunityClanOption", "All Clans");
        Choose(game, "CommunityVersionOption", "0.3.9");
        Assert.DoesNotContain($"v{Version}", Entries(game));
        Assert.Contains("Clann Dorcha", Entries(game));
        Choose(game, "CommunityMetricOption", "Realm Shifts Completed");
        Assert.Contains("Cathal · Clann Dorcha · v0.3.9 - 2 Realm Shifts completed (wave 7)", Entries(game));
        Choose(game, "CommunityMetricOption", "Largest Critical Hit");
        // The hit value is matched as any run of non-space characters because its formatting is
        // not fixed here.
        Assert.Matches("Cathal · Clann Dorcha · v0.3.9 - \\S+ Frost from Ciarán Dubh", Entries(game));
    }

    [Fact]
    public void ATokenRevokedBehindTheGamesBackIsClearedOnTheNextRefresh()
    {
        var token = _service.LinkedToken("Dervla");
        using var env = Online();
        using var game = GameWithCredential(token);
        OpenCommunityRecords(game);
        // The token is revoked on the service without the game knowing, so only the next refresh
        // can find out.
        Assert.Equal(HttpStatusCode.NoContent, _service.Send(HttpMethod.Post, "v1/token/revoke", token));
        game.Press("CommunityRefreshButton");
        Assert.True(Settle(game, () => game.Text("CommunityAccountLabel") == "Account: not linked"));
        Assert.False(File.Exists(game.UserFile(CredentialFile)));
        game.Press("CommunityRecordsBackButton");
        Assert.Equal("Link Tír Idir Account", game.Text("OnlineAccountActionButton"));
        Assert.Contains("expired", game.Text("FooterLabel"));
    }

    [Fact]
    public void AfterTheServiceRestartsTheRetriedAccountCheckClearsTheForgottenToken()
    {
        // A private service instance is used because it is stopped and restarted, which would
        // disturb the shared fixture.
        using var service = new CommunityServiceFixture();
        using var env = Online(service.BaseUri);
        using var game = GameWithCredential(service.LinkedToken("Eimear"));
        service.Stop();
        game.Press("PlayModeOnlineButton");
        // An enabled retry button marks the end of the failed check, and the credential survives
        // it because an unavailable service is not a rejection.
        Assert.True(Settle(game, () => game.Find<Button>("OnlineAccountRetryButton") is { Disabled: false }));
        Assert.Contains("unavailable", game.Text("FooterLabel"));
        Assert.True(File.Exists(game.UserFile(CredentialFile)));

        // The restarted service begins with nothing in memory, so the stored token is now unknown
        // to it.
        service.Start();
        game.Press("OnlineAccountRetryButton");
        // This time the check gets an answer that rejects the token, so the game deletes the
        // credential and reports it expired.
        Assert.True(Settle(game, () => game.Shows("OnlineAccountActionButton")));
        Assert.False(File.Exists(game.UserFile(CredentialFile)));
        Assert.Contains("expired", game.Text("FooterLabel"));
    }

    [Fact]
    public void AGameStartedByTheUpdaterWritesItsHealthMarkerOnlyForAWellFormedRequest()
    {
        Assert.True(FortDefenseRuntime.RunLauncherHealthMarkerSmoke());
        var state = TempFolder();
        // The token uses the hyphenated "D" format; the "N" form without hyphens below is expected
        // to write nothing.
        var token = Guid.NewGuid().ToString("D");
        try
        {
            // Building the game with both variables set writes health/<token>.ok containing the
            // version and a newline.
            using (Env((HealthToken, token), (StateDir, state)))
            using (new Game())
                Assert.Equal(Version + System.Environment.NewLine, File.ReadAllText(Path.Combine(state, "health", token + ".ok")));

            // The health folder is removed so the next two calls can be shown to leave nothing
            // behind.
            Directory.Delete(Path.Combine(state, "health"), true);
            using (Env((HealthToken, Guid.NewGuid().ToString("N")), (StateDir, state)))
                FortDefenseRuntime.MarkLauncherHealthIfRequested();
            // A relative state folder is refused as well, so no such folder appears in the working
            // directory.
            using (Env((HealthToken, token), (StateDir, "relative-state")))
                FortDefenseRuntime.MarkLauncherHealthIfRequested();
            Assert.False(Directory.Exists(Path.Combine(state, "health")));
            Assert.False(Directory.Exists("relative-state"));
        }
        finally
        {
            Directory.Delete(state, true);
        }
    }

    [Fact]
    public void PromotingTheLauncherReplacesItWholeOrLeavesNoTemporaryCopy()
    {
        Assert.True(FortDefenseRuntime.RunLauncherPromotionSmoke());
        var root = TempFolder();
        var bundled = Path.Combine(root, "LorbeTraFortLauncher.next.exe");
        File.WriteAllText(bundled, "new-launcher");
        // A launcher path the copy cannot be moved over (here a folder) fails the promotion without litter.
        var occupied = Directory.CreateDirectory(Path.Combine(root, "LorbeTraFortLauncher.exe")).FullName;
        try
        {
            Assert.Throws<IOException>(() => FortDefenseRuntime.PromoteLauncherFile(bundled, occupied));
            // After the failed move, the bundled file is still the only file, so no temporary copy
            // is left behind.
            Assert.Equal([bundled], Directory.GetFiles(root));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheBalanceReportsAreWrittenWithARowForEveryClanAndPlan(bool pureDamage)
    {
        using var game = new Game();
        var path = Path.Combine(game.UserDirectory, "reports", "report.md");
        Assert.Equal(path, pureDamage
            ? game.Runtime.RunPureDamagePathSimulationReportForSmoke(path)
            : game.Runtime.RunBalanceSimulationReportForSmoke(path));

        var lines = File.ReadAllLines(path);
        Assert.Equal(pureDamage ? "# Tír Idir: Fort Defense Pure Damage Path Report" : "# Tír Idir: Fort Defense Balance Simulation Report", lines[0]);
        // The plan count is parsed from the "8 clans x N plans" line, so the test does not depend
        // on a fixed number of plans.
        var plans = int.Parse(Regex.Match(string.Join("\n", lines), @"- 8 clans x (\d+) plans").Groups[1].Value);
        // The four lines after the "## Results" heading are skipped, and table lines are taken
        // until the first line that does not start with a pipe; splitting "| ri | a |" with
        // trimming gives "", "ri", "a", "", so cells[1] is the first column and cells[2] the
        // second.
        var rows = lines.SkipWhile(line => line != "## Results").Skip(4).TakeWhile(line => line.StartsWith('|'))
            .Select(line => line.Split('|', StringSplitOptions.TrimEntries)).ToList();
        // Distinct pairs and raw row count must both equal 8 × plans, so there are no duplicate
        // rows; with 3 plans, that means 24 rows.
        Assert.Equal(8 * plans, rows.Select(cells => (cells[1], cells[2])).Distinct().Count());
        Assert.Equal(8 * plans, rows.Count);
        // Grouping by the first column also requires every clan to have exactly one row per plan.
        Assert.All(rows.GroupBy(cells => cells[1]), clan => Assert.Equal(plans, clan.Count()));
        Assert.Contains("## Aggregates", lines);
    }

    [Fact]
    public void TheClientRefusesAnAddressThatIsNotAnAbsoluteHttpUrl()
    {
        // The refused inputs cover null, empty, blank, relative, ftp and file addresses.
        foreach (var refused in new[] { null, "", "  ", "community/api", "ftp://127.0.0.1/", "file:///tmp/community" })
            Assert.False(FortCommunityApiClient.TryCreate(refused, out _), refused);
        // The https address has spaces around it and is still accepted, so the input is trimmed
        // before parsing.
        foreach (var accepted in new[] { "http://127.0.0.1:5099", " https://community.test/fort/ " })
        {
            Assert.True(FortCommunityApiClient.TryCreate(accepted, out var client), accepted);
            client.Dispose();
        }
    }

    [Fact]
    public void AnAnswerOutside2xxThrowsWithItsStatus()
    {
        Assert.True(FortCommunityApiClient.TryCreate(_service.BaseUri, out var api));
        using (api)
        {
            // Refusal blocks on the task; Wait wraps the client's exception in an
            // AggregateException, and the inner one carries the status.
            Assert.Equal(HttpStatusCode.Unauthorized, Refusal(api.AccountAsync("no-such-token", CancellationToken.None)));
            Assert.Equal(HttpStatusCode.Unauthorized, Refusal(api.SubmitRunRecordAsync("no-such-token",
                new FortCommunityRunSubmission(Guid.NewGuid(), "ri", Version, 1, 0, 0, "", "", "", 1), CancellationToken.None)));
            // An unknown metric name is answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Refusal(api.LeaderboardAsync("fastest", "all", "all", CancellationToken.None)));
            Assert.Equal(HttpStatusCode.BadRequest, Refusal(api.ExchangeLinkAsync("no-such-device-code", CancellationToken.None)));
        }
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "the linked account is no longer valid.")]
    [InlineData(HttpStatusCode.TooManyRequests, "the service is busy. Try again shortly.")]
    [InlineData(HttpStatusCode.Conflict, "the request could not be accepted.")]
    [InlineData(HttpStatusCode.UnprocessableEntity, "the request could not be accepted.")]
    [InlineData(HttpStatusCode.ServiceUnavailable, "the service is temporarily unavailable.")]
    [InlineData(HttpStatusCode.NotFound, "the service could not complete the request.")]
    public void AServiceRefusalIsToldToThePlayerByItsStatus(HttpStatusCode status, string text)
    {
        // The private static mapping is reached by reflection; 404 has no sentence of its own and
        // gets the general text.
        var method = typeof(FortDefenseRuntime).GetMethod("CommunityServiceFailureText", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(text, method.Invoke(null, [new FortCommunityApiException(status, "refused")]));
    }

    [Fact]
    public void TheCredentialStoreKeepsTheTrimmedTokenUntilDeleted()
    {
        var folder = TempFolder();
        try
        {
            // Redirects the user data folder into the temporary folder, as the file check below
            // confirms.
            using var env = Env(("GODOT_USER_DATA_DIR", folder));
            Assert.False(FortDefenseCredentialStore.TryRead(out _));
            // Surrounding spaces and the newline are trimmed, so "token-1" is what is read back.
            Assert.True(FortDefenseCredentialStore.Store(" token-1 \n"));
            // A whitespace-only token is refused and leaves the earlier token in place.
            Assert.False(FortDefenseCredentialStore.Store("  "));
            Assert.True(FortDefenseCredentialStore.TryRead(out var credential));
            Assert.Equal("token-1", credential.AccessToken);
            Assert.Equal([Path.Combine(folder, CredentialFile)], Directory.GetFiles(folder));
            // A file holding only whitespace reads as no credential.
            File.WriteAllText(Path.Combine(folder, CredentialFile), " \n");
            Assert.False(FortDefenseCredentialStore.TryRead(out _));
            FortDefenseCredentialStore.Delete();
            // Deleting again when the file is already gone must not throw.
            FortDefenseCredentialStore.Delete();
            Assert.Empty(Directory.GetFiles(folder));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Theory]
    [InlineData("success", "9.9.9", false, "Blocked")]
    [InlineData("SUCCESS", null, false, "Ready")]
    [InlineData("success", null, true, "HandoffRequired")]
    public void TheUpdateGateOpensOnlyForASuccessfulCheckOfThisVersion(string status, string checkedVersion, bool retry, string expected)
    {
        // The gate function is private, so it is called by reflection with positional arguments.
        var evaluate = typeof(FortDefenseRuntime).GetMethod("EvaluateOnlineUpdateGate", BindingFlags.NonPublic | BindingFlags.Static);
        // A null checked version stands for the running one; "9.9.9" blocks, upper-case "SUCCESS"
        // is accepted, and a retry request turns an open gate into HandoffRequired.
        Assert.Equal(expected, evaluate.Invoke(null, [false, true, true, status, checkedVersion ?? Version, Version, retry]).ToString());
    }

    private static Game GameWithCredential(string token)
    {
        // The credential file is written before the game is built, so the game finds a stored
        // token when it starts.
        var folder = TempFolder();
        File.WriteAllText(Path.Combine(folder, CredentialFile), token);
        return new Game(folder);
    }

    /// <summary>Online Play through the account check, then the community records screen once it is current.</summary>
    private static void OpenCommunityRecords(Game game)
    {
        game.Press("PlayModeOnlineButton");
        Assert.True(Settle(game, () => game.Shows("MainMenuCommunityRecordsButton")));
        game.Press("MainMenuCommunityRecordsButton");
        Assert.True(Settle(game, () => game.Text("CommunityStatusLabel") == "Community records are current."));
    }

    /// <summary>Picks the option item with that text as a player does, and waits for the refreshed list.</summary>
    private static void Choose(Game game, string optionName, string item)
    {
        var option = game.Find<OptionButton>(optionName);
        var index = 0;
        // Steps through the items from index 0 until the displayed text matches, leaving index on
        // the chosen item.
        for (option.Select(0); option.Text != item; option.Select(++index)) { }
        // In Godot, Select does not emit item_selected, so the signal is sent by hand to trigger
        // the refresh a player's pick would cause.
        option.EmitSignal("item_selected", index);
        Assert.True(Settle(game, () => game.Text("CommunityStatusLabel") == "Community leaderboard refreshed."));
    }

    /// <summary>The leaderboard's entry lines (its header names the chosen clan).</summary>
    private static string Entries(Game game) =>
        string.Join("\n", game.Text("CommunityLeaderboardText").Split('\n').Where(line => line.StartsWith("[b]")));

    /// <summary>
    /// Reads the leaderboard straight from the service, without going through the game.
    /// </summary>
    private string Leaderboard(string metric, string clan, string version) =>
        _service.Http.GetStringAsync($"v1/leaderboard?metric={metric}&clan={clan}&version={version}").Result;

    private static HttpStatusCode Refusal(Task call) =>
        Assert.IsType<FortCommunityApiException>(Assert.Throws<AggregateException>(call.Wait).InnerException).StatusCode;

    /// <summary>Runs frames until the condition holds, for at most ten seconds of real time (HTTP answers arrive between frames).</summary>
    private static bool Settle(Game game, Func<bool> condition)
    {
        // The condition is checked before each frame, and the 1 ms sleep lets HTTP continuations
        // run between frames.
        for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(1))
        {
            if (condition()) return true;
            game.Tree.Step(SceneTree.FrameDelta);
        }
        // One last check after the timeout, so a condition met on the final frame still counts.
        return condition();
    }

    private static string TempFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fort-community-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Sets the API address and a successful check of the running version, which lets the update
    /// gate open.
    /// </summary>
    private IDisposable Online(string baseUri = null) =>
        Env((ApiUrl, baseUri ?? _service.BaseUri), (CheckStatus, "success"), (CheckVersion, Version));

    /// <summary>Sets environment variables until disposed, then puts the earlier values back.</summary>
    private static IDisposable Env(params (string Name, string Value)[] variables)
    {
        // Earlier values are captured before anything is set; restoring null removes a variable
        // that did not exist before.
        var earlier = variables.Select(variable => (variable.Name, Value: System.Environment.GetEnvironmentVariable(variable.Name))).ToArray();
        foreach (var (name, value) in variables)
            System.Environment.SetEnvironmentVariable(name, value);
        return new Restore(() =>
        {
            foreach (var (name, value) in earlier)
                System.Environment.SetEnvironmentVariable(name, value);
        });
    }

    /// <summary>
    /// Each call to Dispose runs the restore action, so the values are put back as soon as the
    /// using scope ends.
    /// </summary>
    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
