/*
 * Builds and drives the online community records screen. Entry is allowed only in online play mode
 * with an authenticated account; otherwise the player is sent to the mode selection or the account
 * gate. The screen lays out account, filter and leaderboard controls, and its buttons and option
 * lists start asynchronous link, unlink, refresh and flush operations against _communityApi. Each
 * operation captures _playModeGeneration and OnlineModeCancellationToken before its first await,
 * then checks OnlineOperationStillCurrent afterwards so results from a superseded session are
 * dropped. Shared fields such as _communityBusy, _communityStatusMessage, _pendingCommunityLink
 * and _communityAccessToken carry state between calls, and RefreshCommunityControls copies that
 * state onto the controls.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// The whole screen is rebuilt on every call. Passing refreshRemote as false redraws it without
    /// starting a network refresh.
    /// </summary>
    private void ShowCommunityRecords(bool refreshRemote = true)
    {
        if (_playMode != FortPlayMode.Online)
        {
            ShowPlayModeSelection();
            return;
        }

        if (!OnlineModeAuthenticated)
        {
            ShowOnlineAccountGate();
            return;
        }

        // Setting the phase to Options is what lets CommunityUiIsActive pass, so async completions
        // write into these controls only while this screen is showing.
        _phase = GamePhase.Options;
        _hudLayer.Visible = false;
        _upgradeLayer.Visible = false;

        // The layer is looked up recursively by node name. Passing false for owned also matches
        // nodes created in code without an owner.
        if (FindChild("OghamInscriptionLayer", true, false) is CanvasItem inscriptionLayer)
            inscriptionLayer.Visible = false;

        if (_automationToggleRow is not null)
            _automationToggleRow.Visible = false;
        HideRunMenu();

        if (_resultLayer is not null)
            _resultLayer.Visible = false;
        HideHoverInfo();

        // The previous menu is cleared first so its controls do not stack under the new frame.
        ClearMenuLayer();
        var frame = CreateMenuAssetFrame("CommunityRecordsFrame", Vector2.Zero, true);
        frame.SetAnchorsPreset(Control.LayoutPreset.Center);
        // These offsets give a 1080 by 650 frame centred on its anchor. ApplyCommunityFrameFit
        // uses the same size for its pivot and scale.
        frame.OffsetLeft = -540f;
        frame.OffsetRight = 540f;
        frame.OffsetTop = -325f;
        frame.OffsetBottom = 325f;
        _menuLayer.AddChild(frame);

        var root = AddMenuFrameRoot(frame, "CommunityRecordsRoot", new Rect2(54f, 40f, 54f, 40f));
        root.AddThemeConstantOverride("separation", 10);

        var title = new Label
        {
            Name = "CommunityRecordsTitleLabel",
            Text = "Fort Community Records",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        title.AddThemeFontSizeOverride("font_size", 26);
        title.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.62f));
        root.AddChild(title);

        var subtitle = new Label
        {
            Text = "Optional shared records linked to your Tír Idir account. Fort remains fully playable offline; submitted scores are shared for friendly community comparison.",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        subtitle.AddThemeFontSizeOverride("font_size", 13);
        root.AddChild(subtitle);

        // These labels are kept in fields because RefreshCommunityControls rewrites their text
        // after every state change. The title and subtitle are never updated.
        _communityAccountLabel = new Label
        {
            Name = "CommunityAccountLabel",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        root.AddChild(_communityAccountLabel);

        _communityPendingLabel = new Label
        {
            Name = "CommunityPendingLabel",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        root.AddChild(_communityPendingLabel);

        _communityStatusLabel = new Label
        {
            Name = "CommunityStatusLabel",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _communityStatusLabel.AddThemeColorOverride("font_color", new Color(0.72f, 0.92f, 1f));
        root.AddChild(_communityStatusLabel);

        var accountActions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        accountActions.AddThemeConstantOverride("separation", 10);
        root.AddChild(accountActions);
        // HandleCommunityAccountAction picks the action when the button is pressed. The button
        // label, set in RefreshCommunityControls, follows the same three states.
        _communityAccountButton = AddCommunityButton(accountActions, "CommunityAccountButton", "Link Tír Idir Account",
            HandleCommunityAccountAction);
        _communityOpenBrowserButton = AddCommunityButton(accountActions, "CommunityOpenBrowserButton", "Open Approval Page", OpenCommunityApprovalPage);

        var filters = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        filters.AddThemeConstantOverride("separation", 12);
        root.AddChild(filters);

        filters.AddChild(new Label { Text = "Clan" });
        _communityClanOption = new OptionButton
        {
            Name = "CommunityClanOption",
            CustomMinimumSize = new Vector2(230f, 38f)
        };
        // Item 0 is "All Clans", so item i+1 maps to Clans[i]. _communityClanIndex uses this
        // shifted numbering, and the leaderboard query subtracts one before indexing Clans.
        _communityClanOption.AddItem("All Clans");
        foreach (var clan in Clans)
            _communityClanOption.AddItem(clan.DisplayName);
        // The clamp upper bound is Clans.Length rather than Length minus 1 because of the extra
        // leading item. With 5 clans, the valid indices are 0 to 5.
        _communityClanOption.Select(Mathf.Clamp(_communityClanIndex, 0, Clans.Length));
        _communityClanOption.ItemSelected += index =>
        {
            _communityClanIndex = Mathf.Clamp((int)index, 0, Clans.Length);
            // The returned task is discarded. Expected failures are reported through the status
            // message inside the leaderboard refresh.
            _ = RefreshCommunityLeaderboardAsync();
        };
        StyleButton(_communityClanOption);
        filters.AddChild(_communityClanOption);

        filters.AddChild(new Label { Text = "Version" });
        _communityVersionOption = new OptionButton
        {
            Name = "CommunityVersionOption",
            CustomMinimumSize = new Vector2(145f, 38f)
        };
        _communityVersionOption.AddItem("All Versions");
        var versions = CommunityLeaderboardVersions();
        foreach (var version in versions)
            _communityVersionOption.AddItem(version);
        // IndexOf returns -1 when _communityVersion is "all" or not in the list, which selects
        // item 0. Otherwise the +1 skips the leading "All Versions" item.
        var selectedVersionIndex = Array.IndexOf(versions, _communityVersion);
        _communityVersionOption.Select(selectedVersionIndex < 0 ? 0 : selectedVersionIndex + 1);
        _communityVersionOption.ItemSelected += index =>
        {
            // Item 0 stores the "all" value sent to the API. Other items map back through index
            // minus one, clamped inside the captured versions array that also populated the list.
            _communityVersion = index == 0 ? "all" : versions[Math.Clamp((int)index - 1, 0, versions.Length - 1)];
            _ = RefreshCommunityLeaderboardAsync();
        };
        StyleButton(_communityVersionOption);
        filters.AddChild(_communityVersionOption);

        filters.AddChild(new Label { Text = "Record" });
        _communityMetricOption = new OptionButton
        {
            Name = "CommunityMetricOption",
            CustomMinimumSize = new Vector2(220f, 38f)
        };
        _communityMetricOption.AddItem("Best Wave");
        _communityMetricOption.AddItem("Largest Critical Hit");
        _communityMetricOption.AddItem("Realm Shifts Completed");
        // These metric strings are the keys sent to the API and matched again in
        // CommunityLeaderboardText. Unknown stored values select the first item, and any index
        // other than 1 or 2 maps back to best_wave.
        _communityMetricOption.Select(_communityMetric switch
        {
            "largest_critical" => 1,
            "realm_shifts" => 2,
            _ => 0
        });
        _communityMetricOption.ItemSelected += index =>
        {
            _communityMetric = index switch
            {
                1 => "largest_critical",
                2 => "realm_shifts",
                _ => "best_wave"
            };
            _ = RefreshCommunityLeaderboardAsync();
        };
        StyleButton(_communityMetricOption);
        filters.AddChild(_communityMetricOption);

        // Refresh runs the full path: account check, flush of queued records, then the
        // leaderboard. The filter handlers above reload only the leaderboard.
        _communityRefreshButton = AddCommunityButton(filters, "CommunityRefreshButton", "Refresh", () => _ = RefreshCommunityRecordsAsync());

        // BBCode is enabled here, so every server-supplied string placed into this label is passed
        // through EscapeBbcode in CommunityLeaderboardText.
        _communityLeaderboardText = new RichTextLabel
        {
            Name = "CommunityLeaderboardText",
            BbcodeEnabled = true,
            Text = "[center][color=#9fb4b8]Choose a clan and record, then select Refresh to view the latest community records.[/color][/center]",
            FitContent = false,
            ScrollActive = true,
            CustomMinimumSize = new Vector2(860f, 210f),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        _communityLeaderboardText.AddThemeFontSizeOverride("normal_font_size", 14);
        root.AddChild(_communityLeaderboardText);

        AddMenuButton(root, "CommunityRecordsBackButton", "Back to Main Menu", ShowMainMenu);
        // Fitting and the control refresh run after every child exists, because
        // RefreshCommunityControls writes into the fields assigned above.
        ApplyCommunityFrameFit(frame);
        RefreshCommunityControls();

        if (refreshRemote)
            _ = RefreshCommunityRecordsAsync();
    }

    /// <summary>
    /// The action is wrapped so every community button plays the confirm sound before running. The
    /// button is returned so callers can keep it in a field and enable or disable it later.
    /// </summary>
    private Button AddCommunityButton(Container parent, string name, string text, Action action)
    {
        var button = new Button
        {
            Name = name,
            Text = text,
            CustomMinimumSize = new Vector2(190f, 40f),
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        StyleButton(button);
        button.Pressed += () =>
        {
            PlaySfx("ui.menu.confirm", 1f, 0.03);
            action();
        };
        parent.AddChild(button);
        return button;
    }

    /// <summary>
    /// Scales the 1080 by 650 frame uniformly about its centre so it fits with a 12-pixel margin on
    /// each side. At 800 by 600, min(776/1080, 576/650) is about 0.719, which clamps up to 0.72; at
    /// 1280 by 720 the result clamps down to 1. The frame is never enlarged.
    /// </summary>
    private void ApplyCommunityFrameFit(Control frame)
    {
        // Outside the scene tree the control's own Size is used, and ViewportSize is used if that
        // is still zero.
        var viewport = IsInsideTree() ? GetViewportRect().Size : Size;
        if (viewport == Vector2.Zero)
            viewport = ViewportSize;

        var uniformFit = Mathf.Min(
            (viewport.X - 24f) / 1080f,
            (viewport.Y - 24f) / 650f);
        var scale = Mathf.Clamp(uniformFit, 0.72f, 1f);

        // The pivot sits at half the frame size, so scaling shrinks the frame toward its centre
        // instead of its top-left corner.
        frame.PivotOffset = new Vector2(540f, 325f);
        frame.Scale = Vector2.One * scale;
    }

    /// <summary>
    /// RefreshOnlinePlayGate always runs, even when this screen is closed. The rest stops unless
    /// the records UI is active, since the label fields may point at freed nodes.
    /// </summary>
    private void RefreshCommunityControls()
    {
        RefreshOnlinePlayGate();

        if (!CommunityUiIsActive())
            return;

        _communityAccountLabel.Text = string.IsNullOrEmpty(_communityAccessToken)
            ? "Account: not linked"
            : $"Account: {_communityDisplayName ?? "checking linked account..."}";
        _communityPendingLabel.Text = $"Saved records waiting to be shared: {_pendingCommunityRecords.Count}";
        _communityStatusLabel.Text = _communityStatusMessage ?? string.Empty;
        // The label has three states: a held token offers unlink, a pending link offers the
        // approval check, and neither offers linking. The checks run in the same order as
        // HandleCommunityAccountAction.
        _communityAccountButton.Text = !string.IsNullOrEmpty(_communityAccessToken)
            ? "Unlink This Fort"
            : _pendingCommunityLink is null
                ? "Link Tír Idir Account"
                : "Check Approval";
        _communityOpenBrowserButton.Visible = _pendingCommunityLink is not null;
        // While an operation is in flight, every interactive control is disabled so a second
        // request cannot overlap it.
        _communityAccountButton.Disabled = _communityBusy;
        _communityOpenBrowserButton.Disabled = _communityBusy;
        _communityRefreshButton.Disabled = _communityBusy;
        _communityClanOption.Disabled = _communityBusy;
        _communityVersionOption.Disabled = _communityBusy;
        _communityMetricOption.Disabled = _communityBusy;
    }

    /// <summary>
    /// IsInstanceValid catches a label that was freed by a menu rebuild while this field still
    /// holds the reference.
    /// </summary>
    private bool CommunityUiIsActive()
    {
        return _phase == GamePhase.Options
            && _communityStatusLabel is not null
            && GodotObject.IsInstanceValid(_communityStatusLabel);
    }

    private void HandleCommunityAccountAction()
    {
        if (!string.IsNullOrEmpty(_communityAccessToken))
        {
            _ = UnlinkCommunityAccountAsync();
            return;
        }

        if (_pendingCommunityLink is not null)
        {
            _ = CheckCommunityLinkAsync();
            return;
        }

        _ = StartCommunityLinkAsync();
    }

    /// <summary>
    /// Requests a link code, stores it as the pending link and opens the approval page. The player
    /// then presses Check Approval, which runs CheckCommunityLinkAsync.
    /// </summary>
    private async Task StartCommunityLinkAsync()
    {
        if (_communityApi is null || _communityCancellation is null)
        {
            // The ??= keeps any more specific message that is already set.
            _communityStatusMessage ??= "Community records are currently unavailable.";
            RefreshCommunityControls();
            return;
        }

        var generation = _playModeGeneration;
        var cancellationToken = OnlineModeCancellationToken;
        SetCommunityBusy(true, "Requesting a short-lived link code...");
        try
        {
            var pendingLink = await _communityApi.StartLinkAsync(cancellationToken);
            // If the play mode changed during the await, the new code is dropped. The finally
            // block still clears the busy flag.
            if (!OnlineOperationStillCurrent(generation))
                return;
            _pendingCommunityLink = pendingLink;
            _communityStatusMessage =
                $"Enter {_pendingCommunityLink.UserCode} on the approval page, then choose Check Approval.";
            OpenCommunityApprovalPage();
        }
        catch (TaskCanceledException)
            when (!OnlineOperationStillCurrent(generation))
        {
            // Cancellation from a superseded session is swallowed silently. Cancellation in the
            // current session reaches the general handler only if IsExpectedCommunityError accepts
            // it.
            return;
        }
        catch (Exception exception)
            when (OnlineOperationStillCurrent(generation) && IsExpectedCommunityError(exception))
        {
            SetCommunityFailure("Account linking failed", exception);
        }
        finally
        {
            // For the current session, SetCommunityBusy also updates the UI. For a stale session
            // only the flag is reset, so the newer state's controls are left alone.
            if (OnlineOperationStillCurrent(generation))
                SetCommunityBusy(false);
            else
                _communityBusy = false;
        }
    }

    private void OpenCommunityApprovalPage()
    {
        if (_pendingCommunityLink is null)
            return;

        // ShellOpen reports a non-Ok error when the page cannot be opened. The status then shows
        // the address and code for the player to enter by hand.
        if (OS.ShellOpen(_pendingCommunityLink.VerificationUri) != Error.Ok)
        {
            _communityStatusMessage = $"Open {_pendingCommunityLink.VerificationUri} and enter {_pendingCommunityLink.UserCode}.";
            RefreshCommunityControls();
        }
    }

    /// <summary>
    /// Each press polls once. The reply status is pending, expired or complete; any other value
    /// throws, so it lands in the failure handler.
    /// </summary>
    private async Task CheckCommunityLinkAsync()
    {
        // The pending link is copied to a local so the device code and user code stay consistent
        // even if the field changes during the await.
        var pendingLink = _pendingCommunityLink;
        if (_communityApi is null || _communityCancellation is null || pendingLink is null)
            return;

        var generation = _playModeGeneration;
        var cancellationToken = OnlineModeCancellationToken;
        var completedOnlineLink = false;
        SetCommunityBusy(true, "Checking account approval...");
        try
        {
            var response = await _communityApi.ExchangeLinkAsync(pendingLink.DeviceCode, cancellationToken);
            if (!OnlineOperationStillCurrent(generation))
                return;
            switch (response.Status)
            {
                case "pending":
                    _communityStatusMessage = $"Approval is still pending for {pendingLink.UserCode}.";
                    break;
                case "expired":
                    _pendingCommunityLink = null;
                    _communityStatusMessage = "The link code expired. Request a new code.";
                    break;
                // A complete reply counts only when it carries both a token and an account. A
                // complete reply missing either matches no case, reaches default and raises an
                // error.
                case "complete" when !string.IsNullOrEmpty(response.AccessToken) && response.Account is not null:
                    _communityAccessToken = response.AccessToken;
                    _communityCredentialGeneration++;
                    _communityDisplayName = response.Account.DisplayName;
                    // The account is marked validated only when still in online mode.
                    // completedOnlineLink then triggers the jump to the main menu after the
                    // finally block.
                    _onlineAccountValidated = _playMode == FortPlayMode.Online;
                    completedOnlineLink = _onlineAccountValidated;
                    _pendingCommunityLink = null;
                    string linkedStatus;
                    try
                    {
                        // A false result and a Win32Exception both leave the token in memory only,
                        // so the link lasts for this launch.
                        var credentialStored = FortDefenseCredentialStore.Store(_communityAccessToken);
                        linkedStatus = credentialStored
                            ? $"Linked as {_communityDisplayName}."
                            : $"Linked as {_communityDisplayName} for this launch only. This device could not remember the account.";
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        linkedStatus = $"Linked as {_communityDisplayName} for this launch only. This device could not remember the account.";
                    }
                    // Records queued while unlinked are sent before success is reported. The
                    // linked status is assigned only after the flush completes.
                    await FlushPendingCommunityRecordsCoreAsync(cancellationToken);
                    _communityStatusMessage = linkedStatus;
                    break;
                default:
                    throw new InvalidDataException("Account-link exchange returned an unsupported state.");
            }
        }
        catch (FortCommunityApiException exception)
            when (OnlineOperationStillCurrent(generation) && exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            // A 401 means the credential was rejected. The stored credential is cleared instead of
            // reporting a generic failure, and the main-menu redirect is cancelled.
            completedOnlineLink = false;
            ClearExpiredCommunityCredential();
        }
        catch (TaskCanceledException)
            when (!OnlineOperationStillCurrent(generation))
        {
            return;
        }
        catch (Exception exception)
            when (OnlineOperationStillCurrent(generation) && IsExpectedCommunityError(exception))
        {
            SetCommunityFailure("Account-link check failed", exception);
        }
        finally
        {
            if (OnlineOperationStillCurrent(generation))
            {
                SetCommunityBusy(false);
                RefreshCommunityControls();
            }
            else
            {
                _communityBusy = false;
            }
        }

        // Navigation waits until after the finally block, so the busy state is cleared before the
        // screen changes.
        if (completedOnlineLink && OnlineOperationStillCurrent(generation))
            ShowMainMenu();
    }

    /// <summary>
    /// Everything local is cleared before any await: online authentication is invalidated and the
    /// token, display name and pending link are removed, so the device is signed out even if later
    /// steps fail. The old token is kept in a local only for server revocation.
    /// </summary>
    private async Task UnlinkCommunityAccountAsync()
    {
        var token = _communityAccessToken;
        InvalidateOnlineAuthentication();
        _communityAccessToken = null;
        _communityDisplayName = null;
        _pendingCommunityLink = null;
        _communityCredentialGeneration++;

        // These two values pick the final message. A warning set during deletion or revocation is
        // kept; otherwise the message depends on whether the server confirmed revocation.
        var credentialDeleted = true;
        string? unlinkStatus = null;
        try
        {
            FortDefenseCredentialStore.Delete();
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            credentialDeleted = false;
            GD.PushWarning($"The saved account sign-in could not be removed: {exception.Message}");
            unlinkStatus = "The account was unlinked for this launch, but the saved sign-in could not be removed from this device.";
        }

        var serverRevoked = false;
        if (_communityApi is not null && _communityCancellation is not null && !string.IsNullOrEmpty(token))
        {
            try
            {
                // This call uses _communityCancellation.Token rather than the online-mode token
                // captured by the other operations.
                await _communityApi.RevokeAsync(token, _communityCancellation.Token);
                serverRevoked = true;
            }
            catch (Exception exception) when (IsExpectedCommunityError(exception))
            {
                GD.PushWarning($"The online account sign-in could not be ended: {exception.Message}");
                unlinkStatus = unlinkStatus is null
                    ? "Account unlinked locally. The online sign-in could not be ended and will expire automatically."
                    : $"{unlinkStatus} The online sign-in could not be ended and will expire automatically.";
                // Local unlink remains successful even when the network revocation fails.
            }
        }

        if (credentialDeleted && unlinkStatus is null)
        {
            unlinkStatus = serverRevoked
                ? "Account unlinked from this Fort."
                : "Account unlinked from this device. The online sign-in will expire automatically.";
        }

        _communityStatusMessage = unlinkStatus;
        RefreshCommunityControls();
        // After unlinking, the online gate may move the player away from this screen.
        RedirectToOnlineGateIfRequired();
    }

    /// <summary>
    /// With a token, this verifies the account, which refreshes the display name and sets
    /// validation, then flushes queued records and reloads the leaderboard. Without a token, only
    /// the leaderboard reloads. A 401 at any step clears the stored credential.
    /// </summary>
    private async Task RefreshCommunityRecordsAsync()
    {
        if (_communityApi is null || _communityCancellation is null)
        {
            _communityStatusMessage ??= "Community records are currently unavailable.";
            RefreshCommunityControls();
            return;
        }

        var generation = _playModeGeneration;
        var cancellationToken = OnlineModeCancellationToken;
        SetCommunityBusy(true, "Refreshing community records...");
        try
        {
            if (!string.IsNullOrEmpty(_communityAccessToken))
            {
                var account = await _communityApi.AccountAsync(_communityAccessToken, cancellationToken);
                if (!OnlineOperationStillCurrent(generation))
                    return;
                _communityDisplayName = account.DisplayName;
                _onlineAccountValidated = true;
                await FlushPendingCommunityRecordsCoreAsync(cancellationToken);
            }

            await RefreshCommunityLeaderboardCoreAsync(cancellationToken);
            if (!OnlineOperationStillCurrent(generation))
                return;
            // The status reports either that nothing is queued or how many records are still
            // waiting, using CommunityRecordCountText for the count wording.
            _communityStatusMessage = _pendingCommunityRecords.Count == 0
                ? "Community records are current."
                : $"{CommunityRecordCountText(_pendingCommunityRecords.Count)} will be shared after an account is linked and the service is available.";
        }
        catch (FortCommunityApiException exception)
            when (OnlineOperationStillCurrent(generation) && exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            ClearExpiredCommunityCredential();
        }
        catch (TaskCanceledException)
            when (!OnlineOperationStillCurrent(generation))
        {
            return;
        }
        catch (Exception exception)
            when (OnlineOperationStillCurrent(generation) && IsExpectedCommunityError(exception))
        {
            SetCommunityFailure("Community refresh failed", exception);
        }
        finally
        {
            if (OnlineOperationStillCurrent(generation))
            {
                SetCommunityBusy(false);
                RefreshCommunityControls();
            }
            else
            {
                _communityBusy = false;
            }
        }
    }

    /// <summary>
    /// When the API is unavailable this returns a completed task without setting any status, unlike
    /// the full refresh.
    /// </summary>
    private Task RefreshCommunityLeaderboardAsync()
    {
        if (_communityApi is null || _communityCancellation is null)
            return Task.CompletedTask;

        return RefreshCommunityLeaderboardWithStatusAsync();
    }

    /// <summary>
    /// This is the leaderboard-only refresh used by filter changes. The leaderboard call carries no
    /// access token, so this path has no 401 credential handling.
    /// </summary>
    private async Task RefreshCommunityLeaderboardWithStatusAsync()
    {
        if (_communityCancellation is null)
            return;

        var generation = _playModeGeneration;
        var cancellationToken = OnlineModeCancellationToken;
        SetCommunityBusy(true, "Refreshing leaderboard...");
        try
        {
            await RefreshCommunityLeaderboardCoreAsync(cancellationToken);
            if (OnlineOperationStillCurrent(generation))
                _communityStatusMessage = "Community leaderboard refreshed.";
        }
        catch (TaskCanceledException)
            when (!OnlineOperationStillCurrent(generation))
        {
            return;
        }
        catch (Exception exception)
            when (OnlineOperationStillCurrent(generation) && IsExpectedCommunityError(exception))
        {
            SetCommunityFailure("Leaderboard refresh failed", exception);
        }
        finally
        {
            if (OnlineOperationStillCurrent(generation))
            {
                SetCommunityBusy(false);
                RefreshCommunityControls();
            }
            else
            {
                _communityBusy = false;
            }
        }
    }

    private async Task RefreshCommunityLeaderboardCoreAsync(CancellationToken cancellationToken)
    {
        if (_communityApi is null)
            return;

        // Index 0 means no clan filter. Otherwise the clamp keeps index minus one inside Clans
        // even if the stored index is out of range.
        var selectedClan = _communityClanIndex == 0
            ? null
            : Clans[Math.Clamp(_communityClanIndex - 1, 0, Clans.Length - 1)];
        // The "clan." prefix is stripped before the id is sent, so an id of "clan.x" is sent as
        // "x". Ids without the prefix are sent unchanged.
        var clanFilter = selectedClan is null
            ? "all"
            : selectedClan.Id.StartsWith("clan.", StringComparison.Ordinal)
                ? selectedClan.Id["clan.".Length..]
                : selectedClan.Id;
        var leaderboard = await _communityApi.LeaderboardAsync(_communityMetric, clanFilter, _communityVersion, cancellationToken);
        // The text is written only if the screen is still active, since the player may leave
        // during the await.
        if (CommunityUiIsActive())
            _communityLeaderboardText.Text = CommunityLeaderboardText(leaderboard, selectedClan?.DisplayName ?? "All Clans");
    }

    /// <summary>
    /// The header and rows are built as BBCode, with every server-supplied string escaped. The row
    /// format follows the metric named in the response, not the local selection.
    /// </summary>
    private string CommunityLeaderboardText(FortCommunityLeaderboard leaderboard, string clanName)
    {
        var text = new StringBuilder();
        text.AppendLine($"[center][b]{EscapeBbcode(clanName)} - {EscapeBbcode(leaderboard.SeasonName)}[/b][/center]");
        text.AppendLine("[center][color=#9fb4b8]Community records are shared for friendly comparison.[/color][/center]\n");

        if (leaderboard.Entries.Count == 0)
        {
            text.AppendLine("[center]No records are available for this clan and version.[/center]");
            return text.ToString();
        }

        foreach (var entry in leaderboard.Entries)
        {
            // Any metric other than the two named ones uses the critical-hit format. The plural
            // suffix gives "1 Realm Shift" but "2 Realm Shifts".
            var value = leaderboard.Metric switch
            {
                "best_wave" => $"Wave {entry.WaveReached}",
                "realm_shifts" => $"{entry.RealmShiftsCompleted} Realm Shift{(entry.RealmShiftsCompleted == 1 ? string.Empty : "s")} completed (wave {entry.WaveReached})",
                _ => $"{FormatCompactNumber((float)entry.LargestCriticalHit)} {entry.LargestCriticalDamageType} from {entry.LargestCriticalSource}"
            };
            var clanDisplayName = CommunityClanDisplayName(entry.ClanId);
            // The rank is right-aligned to two characters so single-digit ranks line up with
            // double-digit ones.
            text.AppendLine(
                $"[b]{entry.Rank,2}.[/b] {EscapeBbcode(entry.DisplayName)} · {EscapeBbcode(clanDisplayName)} · v{EscapeBbcode(entry.GameVersion)} - {EscapeBbcode(value)}");
        }

        return text.ToString();
    }

    /// <summary>
    /// Clan ids may arrive with or without the "clan." prefix and are normalised before matching
    /// Clans by ordinal comparison. Ids that match no clan fall back to PlayerFacingIdentifier of
    /// the raw id.
    /// </summary>
    private static string CommunityClanDisplayName(string clanId)
    {
        var normalizedId = clanId.StartsWith("clan.", StringComparison.Ordinal) ? clanId : $"clan.{clanId}";
        return Clans.FirstOrDefault(clan => string.Equals(clan.Id, normalizedId, StringComparison.Ordinal))?.DisplayName
            ?? PlayerFacingIdentifier(clanId);
    }

    /// <summary>
    /// The current build version comes first, followed by fixed entries. Distinct drops the
    /// repeated entry when the current version is already listed, keeping the first occurrence's
    /// position.
    /// </summary>
    private static string[] CommunityLeaderboardVersions()
    {
        return new[]
            {
                CommunityGameVersion(),
                "0.3.9",
                "0.3.8",
                "0.3.7",
                "0.3.6",
                "0.3.5",
                "0.3.4",
                "0.3.3",
                "0.3.2",
                "0.3.1",
                "0.3.0",
                "0.2.0",
                "0.1.1",
                "0.1.0"
            }
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Flushes queued records in the background without setting the busy state or any success
    /// status. A stale cancellation is swallowed, and a 401 clears the credential.
    /// </summary>
    private async Task TryFlushCommunityRecordsAsync()
    {
        if (_communityCancellation is null)
            return;

        var generation = _playModeGeneration;
        var cancellationToken = OnlineModeCancellationToken;
        try
        {
            await FlushPendingCommunityRecordsCoreAsync(cancellationToken);
        }
        catch (FortCommunityApiException exception)
            when (OnlineOperationStillCurrent(generation) && exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            ClearExpiredCommunityCredential();
        }
        catch (TaskCanceledException)
            when (!OnlineOperationStillCurrent(generation))
        {
        }
        catch (Exception exception)
            when (OnlineOperationStillCurrent(generation) && IsExpectedCommunityError(exception))
        {
            // Only expected errors in the current session are reported here. Any other exception
            // propagates to the caller's task.
            SetCommunityFailure("Community record remains saved", exception);
        }
    }
}
