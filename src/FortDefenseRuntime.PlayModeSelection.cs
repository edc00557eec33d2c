/*
 * Runs the launch choice between Online and Offline play and the two gates Online play must pass.
 * Online first needs the update check to report ready, then a stored access token, then an
 * asynchronous account check. A generation value captured before each await lets later mode
 * changes make stale results be ignored. Each screen is rebuilt through the shared launch menu
 * builder with its own buttons.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    public string PlayModeForSmoke => _playMode.ToString();

    /// <summary>
    /// All three must hold: Online mode, a validated account in this session, and a non-empty
    /// access token.
    /// </summary>
    private bool OnlineModeAuthenticated => _playMode == FortPlayMode.Online && _onlineAccountValidated && !string.IsNullOrEmpty(_communityAccessToken);

    private void ShowPlayModeSelection()
    {
        // Showing this screen always resets the mode to Unchosen.
        SetPlayMode(FortPlayMode.Unchosen);
        var (_, title, subtitle, subhead, intro, leftPanel, rightPanel, actions) = BuildLaunchChoiceMenu("PlayModeSelectionFrame");
        title.Text = "Tír Idir: Fort of the Fifth Peace";
        subtitle.Text = "Choose Online or Offline play before entering the fort.";
        subhead.Text = "The Fifth Peace remembers consent: decide what this launch may share before the first oath is sworn.";
        intro.Text = "Online Play\nA linked Tír Idir account is required. Eligible run records and privacy-safe crash reports can be shared.";
        leftPanel.Text = "Offline Play\nNo account or network connection is required. Runs stay on this device and are never shared.";
        rightPanel.Text = "Choose play mode";
        AddMenuButton(actions.Buttons, "PlayModeOnlineButton", "Online Play", SelectOnlinePlay);
        AddMenuButton(actions.Buttons, "PlayModeOfflineButton", "Offline Play", SelectOfflinePlay);
        AddMenuButton(actions.Buttons, "PlayModeQuitButton", "Quit to Desktop", () => GetTree().Quit());
        // The footer notes that the choice lasts only until the game closes.
        actions.Footer.Text = "This choice lasts until you close the game. You can return here from the main menu.";
    }

    private void SelectOfflinePlay()
    {
        SetPlayMode(FortPlayMode.Offline);
        // Drops any half-finished account link, so it does not come back if Online is chosen
        // later.
        _pendingCommunityLink = null;
        _communityStatusMessage = "Offline Play selected. Community records will remain on this device.";
        ShowMainMenu();
    }

    private void SelectOnlinePlay()
    {
        SetPlayMode(FortPlayMode.Online);
        // The update gate is checked before the account. A started handoff leaves the screen as it
        // is, and any other non-ready result shows the update screen.
        var updateGate = EnsureOnlineUpdateForOnlinePlay(false);
        if (updateGate == OnlineUpdateGateResult.HandoffStarted) return;
        if (updateGate != OnlineUpdateGateResult.Ready)
        {
            ShowOnlineUpdateGate();
            return;
        }
        // Without a stored token, validation is skipped and the gate offers account linking.
        if (string.IsNullOrEmpty(_communityAccessToken))
        {
            _communityStatusMessage = "Link a Tír Idir account to continue with Online Play.";
            ShowOnlineAccountGate();
            return;
        }

        _communityStatusMessage = "Checking the linked Tír Idir account...";
        ShowOnlineAccountGate();
        // The gate is shown first with a checking status. The validation task is not awaited, and
        // its finally block moves to the next screen.
        _ = ValidateOnlineAccountAsync();
    }

    private void ShowOnlineUpdateGate()
    {
        // Clearing the flag keeps OnlineModeAuthenticated false while this screen is up.
        _onlineAccountValidated = false;
        var (_, title, subtitle, subhead, intro, leftPanel, rightPanel, actions) = BuildLaunchChoiceMenu("OnlineUpdateGateFrame");
        title.Text = "Online Play Update Required";
        subtitle.Text = "Online Play opens only after a secure update check confirms that this version is current.";
        subhead.Text = "Everyone in Online Play must use the same current version. Offline Play remains available without an account or network connection.";
        intro.Text = "Installed version\n" + CommunityGameVersion();
        leftPanel.Text = "Why this is required\nA missing or failed update check cannot unlock Online Play.";
        rightPanel.Text = "Current version required";
        AddMenuButton(actions.Buttons, "OnlineUpdateRetryButton", "Check for Update Again", RetryRequiredOnlineUpdate);
        AddMenuButton(actions.Buttons, "OnlineUpdateDownloadButton", "Open Current Download", () => OS.ShellOpen("https://game.example/fort-defense/#fort-download"));
        AddMenuButton(actions.Buttons, "OnlineUpdateOfflineButton", "Play Offline Instead", SelectOfflinePlay);
        AddMenuButton(actions.Buttons, "OnlineUpdateBackButton", "Back to Mode Selection", ChangePlayMode);
        // Falls back to a restart instruction when no status message has been set.
        actions.Footer.Text = _communityStatusMessage ?? "Restart through LorbeTraFortLauncher.exe to check for the current version.";
    }

    private void ChangePlayMode()
    {
        _pendingCommunityLink = null;
        ShowPlayModeSelection();
    }

    private void ShowOnlineAccountGate()
    {
        // Switches to Online only if needed, and always clears validation so the account must be
        // checked again.
        if (_playMode != FortPlayMode.Online) SetPlayMode(FortPlayMode.Online);
        _onlineAccountValidated = false;
        var (_, title, subtitle, subhead, intro, leftPanel, rightPanel, actions) = BuildLaunchChoiceMenu("OnlineAccountGateFrame");
        title.Text = "Online Play";
        subtitle.Text = "A validated Tír Idir account is required before entering the fort online.";
        subhead.Text = "Online identity is used for account linking and community records. Core combat remains local to this PC.";
        intro.Text = string.IsNullOrEmpty(_communityAccessToken)
            ? "Account\nNo linked account has been validated for this launch."
            : "Account\n" + (_communityDisplayName ?? "Stored account found; validation required.");
        leftPanel.Text = _pendingCommunityLink is null
            ? "Linking\nChoose Link Account to open the secure browser approval flow."
            : "Linking\nEnter " + _pendingCommunityLink.UserCode + " in the browser, then choose Check Approval.";
        rightPanel.Text = "Account required";
        // With a stored token only a retry is offered; without one, the link action and, during a
        // pending link, an approval-page button appear. All are disabled while a request is in
        // flight.
        if (!string.IsNullOrEmpty(_communityAccessToken))
        {
            var retry = AddMenuButton(actions.Buttons, "OnlineAccountRetryButton", "Retry Account Check", () => _ = ValidateOnlineAccountAsync());
            retry.Disabled = _communityBusy;
        }
        else
        {
            var link = AddMenuButton(actions.Buttons, "OnlineAccountActionButton", _pendingCommunityLink is null ? "Link Tír Idir Account" : "Check Approval", HandleCommunityAccountAction);
            link.Disabled = _communityBusy;
            if (_pendingCommunityLink is not null)
            {
                var browser = AddMenuButton(actions.Buttons, "OnlineAccountBrowserButton", "Open Approval Page", OpenCommunityApprovalPage);
                browser.Disabled = _communityBusy;
            }
        }
        AddMenuButton(actions.Buttons, "OnlinePlayOfflineButton", "Play Offline Instead", SelectOfflinePlay);
        AddMenuButton(actions.Buttons, "OnlinePlayBackButton", "Back to Mode Selection", ChangePlayMode);
        actions.Footer.Text = _communityStatusMessage ?? "Online Play remains locked until the account check succeeds.";
    }

    private async Task ValidateOnlineAccountAsync()
    {
        // Without the API client, a cancellation source or a token, no request is made and the
        // gate is refreshed with an error message.
        if (_communityApi is null || _communityCancellation is null || string.IsNullOrEmpty(_communityAccessToken))
        {
            _communityStatusMessage = "The online account check is unavailable. Retry or choose Offline Play.";
            RefreshOnlinePlayGate();
            return;
        }
        // The generation and token are captured before any await so the checks after it can tell
        // whether the mode has since changed.
        var generation = _playModeGeneration;
        var cancellationToken = OnlineModeCancellationToken;
        SetCommunityBusy(true, "Checking the linked Tír Idir account...");
        try
        {
            var account = await _communityApi.AccountAsync(_communityAccessToken, cancellationToken);
            // If the mode changed while waiting, the result is dropped without updating any state.
            if (!OnlineOperationStillCurrent(generation)) return;
            _communityDisplayName = account.DisplayName;
            _onlineAccountValidated = true;
            _communityStatusMessage = "Online Play linked as " + _communityDisplayName + ".";
            // Pending community records are sent only after validation succeeds; errors from
            // sending them reach the same catch clauses below.
            await FlushPendingCommunityRecordsCoreAsync(cancellationToken);
        }
        catch (FortCommunityApiException exception) when (OnlineOperationStillCurrent(generation) && exception.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // A 401 response clears the stored credential, so the gate then offers linking again
            // instead of retry.
            ClearExpiredCommunityCredential();
            _communityStatusMessage = "Your saved sign-in expired. Link the account again or choose Offline Play.";
        }
        catch (TaskCanceledException) when (!OnlineOperationStillCurrent(generation))
        {
            // Cancellation caused by a newer operation is dropped silently; the finally block
            // still runs.
            return;
        }
        catch (Exception exception) when (OnlineOperationStillCurrent(generation) && IsExpectedCommunityError(exception))
        {
            SetCommunityFailure("Online account check failed", exception);
        }
        finally
        {
            // The busy flag is cleared even for a stale operation. The screen changes only if the
            // operation is still current: to the main menu when authenticated, otherwise back to
            // the account gate.
            _communityBusy = false;
            if (OnlineOperationStillCurrent(generation) && OnlineModeAuthenticated) ShowMainMenu();
            else if (OnlineOperationStillCurrent(generation)) ShowOnlineAccountGate();
        }
    }
}
