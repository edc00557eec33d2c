/*
 * Sends queued community records to the online service, keeps the linked-account state, status
 * message and community controls in step with each outcome, and adds gamepad support for menus and
 * play. A flush first checks the in-memory access token against the credential store. With nothing
 * queued it only confirms the account; otherwise it uploads once, renews the token if it was
 * rejected, and retries once with the fresh token. Failures become player-facing text chosen by
 * exception type and HTTP status. Controller support adds joypad bindings to the InputMap, polls
 * the connection every 0.75 s, keeps focus inside the topmost visible layer and shows a prompt for
 * the context; the file also builds a clamped crash snapshot and the upload context for crash
 * reports.
 */
using Godot;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Each await resumes with ConfigureAwait(true), so the shared community fields are updated on
    /// the caller's context. Every path that reaches the service ends by refreshing the community
    /// controls and rechecking the online gate.
    /// </summary>
    private async Task FlushPendingCommunityRecordsCoreAsync(CancellationToken cancellationToken)
    {
        // If no client can be built from the base address, the method returns without touching any
        // state, so queued records simply stay queued.
        if (!FortCommunityApiClient.TryCreate(CommunityApiBaseUri(), out var api))
        {
            return;
        }

        // Cancelling the token disposes the client, which ends any request in flight. The
        // registration is released when the method exits, so a later cancellation no longer
        // reaches this client.
        using var apiRegistration = cancellationToken.Register(() => api.Dispose());

        // The session is trusted only when the stored credential's token equals the in-memory one
        // under an ordinal compare. A missing, empty or different stored token drops the in-memory
        // link instead of uploading with a token this device no longer holds.
        if (string.IsNullOrEmpty(_communityAccessToken) ||
            !FortDefenseCredentialStore.TryRead(out var credential) ||
            string.IsNullOrEmpty(credential.AccessToken) ||
            !string.Equals(credential.AccessToken, _communityAccessToken, StringComparison.Ordinal))
        {
            _communityAccessToken = null;
            _communityDisplayName = null;
            RefreshCommunityControls();
            return;
        }

        // With an empty queue the call only checks the account. A successful profile fetch sets
        // the display name, marks the account validated and saves; a 401 clears the credential.
        if (_pendingCommunityRecords.Count == 0)
        {
            try
            {
                var me = await api.GetMeAsync(credential.AccessToken, cancellationToken)
                    .ConfigureAwait(true);

                // A cancellation that arrives while the profile request completes discards the
                // result, so a cancelled check never marks the account validated; the finally
                // block still refreshes the controls.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                _communityDisplayName = me.DisplayName;
                _onlineAccountValidated = true;
                _communityStatusMessage = "Linked as " + me.DisplayName + ".";
                SaveBestWaves();
            }
            catch (FortCommunityApiException error) when (error.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Only a 401 is caught on this path. Any other failure propagates to the caller
                // after the finally block has refreshed the controls.
                ClearExpiredCommunityCredential();
                RedirectToOnlineGateIfRequired();
            }
            finally
            {
                RefreshCommunityControls();
                RedirectToOnlineGateIfRequired();
            }

            return;
        }

        // The busy flag and status message are shown before the first await, so the controls
        // reflect the upload while it runs.
        _communityBusy = true;
        _communityStatusMessage = "Sharing records with the service...";
        RefreshCommunityControls();

        try
        {
            // A rejected token is reported through the result rather than thrown. Only then is
            // renewal tried, and the upload is retried at most once.
            var firstAttempt = await FlushPendingCommunityRecordsOnceAsync(api, credential.AccessToken, cancellationToken)
                .ConfigureAwait(true);
            if (firstAttempt.AccessTokenRejected)
            {
                var renewed = await TryRenewCommunityCredentialAsync(
                        api,
                        credential.AccessToken,
                        cancellationToken)
                    .ConfigureAwait(true);
                // A null renewal means the session cannot be recovered, so the stored sign-in is
                // removed. The retry's result is not inspected, so a second rejection does not
                // start another renewal.
                if (renewed is FortCommunityCredential freshCredential)
                {
                    await FlushPendingCommunityRecordsOnceAsync(api, freshCredential.AccessToken, cancellationToken)
                        .ConfigureAwait(true);
                }
                else
                {
                    ClearExpiredCommunityCredential();
                }
            }
        }
        catch (Exception error) when (IsExpectedCommunityError(error))
        {
            // Only exceptions accepted by IsExpectedCommunityError become a status message. Any
            // other exception still propagates once the finally block has run.
            SetCommunityFailure("Community sharing is waiting for service access", error);
        }
        finally
        {
            // This runs in finally, so a failed or cancelled upload never leaves the controls
            // stuck in the busy state.
            _communityBusy = false;
            RefreshCommunityControls();
            RedirectToOnlineGateIfRequired();
        }
    }

    /// <summary>
    /// The in-memory session is cleared even when deleting the stored sign-in throws
    /// Win32Exception. The flag keeps the more specific removal-failure message from being replaced
    /// by the generic expiry message.
    /// </summary>
    private void ClearExpiredCommunityCredential()
    {
        var credentialRemovalFailed = false;
        try
        {
            FortDefenseCredentialStore.Delete();
        }
        catch (Win32Exception error)
        {
            credentialRemovalFailed = true;
            GD.PushWarning("The expired account sign-in could not be removed: " + error.Message);
            _communityStatusMessage =
                "The account session expired, but the saved sign-in could not be removed from this device. " +
                "Link the Fort again or choose Offline Play.";
        }

        _communityAccessToken = null;
        _communityDisplayName = null;
        // The generation is incremented on every clear here and on the smoke reset, so each
        // cleared session has a different generation value.
        _communityCredentialGeneration++;
        _communityBusy = false;
        InvalidateOnlineAuthentication();
        if (!credentialRemovalFailed)
        {
            _communityStatusMessage = "The linked account session expired. Link the Fort again or choose Offline Play.";
        }

        // The caller's own refresh is skipped once its operation is outdated, so an open records
        // screen is brought up to date here.
        RefreshCommunityControls();
        RedirectToOnlineGateIfRequired();
    }

    /// <summary>
    /// A null status keeps the current message. The controls are refreshed in both cases.
    /// </summary>
    private void SetCommunityBusy(bool busy, string? status = null)
    {
        _communityBusy = busy;
        if (status is not null)
        {
            _communityStatusMessage = status;
        }

        RefreshCommunityControls();
    }

    /// <summary>
    /// The warning log gets the exception type name and message, while the player sees a short text
    /// chosen by type. For example, a TaskCanceledException with the context "Community sharing is
    /// waiting for service access" shows "...: the request timed out." Types not listed, such as
    /// JsonException, fall through to the unreadable-response text.
    /// </summary>
    private void SetCommunityFailure(string context, Exception error)
    {
        GD.PushWarning($"{context}: {error.GetType().Name}: {error.Message}");
        var message = error switch
        {
            TaskCanceledException => context + ": the request timed out.",
            HttpRequestException => context + ": the service is unavailable; records remain saved for later.",
            FortCommunityApiException apiError => context + ": " + CommunityServiceFailureText(apiError),
            Win32Exception => context + ": this device could not save the account sign-in.",
            IOException => context + ": this device could not save the records.",
            _ => context + ": the service returned an unreadable response."
        };

        _communityStatusMessage = message;
        RefreshCommunityControls();
    }

    /// <summary>
    /// A 503 matches none of the named codes and is at least 500, so it gives "temporarily
    /// unavailable". A 404 is below 500 and falls through to the generic text.
    /// </summary>
    private static string CommunityServiceFailureText(FortCommunityApiException error)
    {
        return error.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "the linked account is no longer valid.",
            HttpStatusCode.TooManyRequests => "the service is busy. Try again shortly.",
            HttpStatusCode.BadRequest or HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity =>
                "the request could not be accepted.",
            _ when ((int)error.StatusCode) >= 500 => "the service is temporarily unavailable.",
            _ => "the service could not complete the request."
        };
    }

    /// <summary>
    /// The plural "s" is dropped only when the count is exactly 1: 0 gives "0 community records"
    /// and 1 gives "1 community record".
    /// </summary>
    private static string CommunityRecordCountText(int count)
    {
        return $"{count} community record{(count == 1 ? string.Empty : "s")}";
    }

    /// <summary>
    /// Callers use this as an exception filter, so any type not listed here is not caught by those
    /// handlers.
    /// </summary>
    private static bool IsExpectedCommunityError(Exception error)
    {
        return error is TaskCanceledException
            or HttpRequestException
            or FortCommunityApiException
            or InvalidDataException
            or IOException
            or UnauthorizedAccessException
            or System.Text.Json.JsonException
            or Win32Exception;
    }

    /// <summary>
    /// The account part depends only on whether a token is held. A held token with no display name
    /// yet shows "shared account".
    /// </summary>
    private string CommunityMenuSummary()
    {
        var account = string.IsNullOrEmpty(_communityAccessToken)
            ? "Account not linked"
            : "Linked as " + (_communityDisplayName ?? "shared account");
        var queue = CommunityRecordCountText(_pendingCommunityRecords.Count) + " waiting to be shared.";
        return account + " | " + queue;
    }

    /// <summary>
    /// Clears the queue and every link field without calling the service or deleting the stored
    /// credential, and does not refresh the controls.
    /// </summary>
    private void ResetCommunityRecordsForSmoke()
    {
        _pendingCommunityRecords.Clear();
        _communityAccessToken = null;
        _communityCredentialGeneration++;
        _communityDisplayName = null;
        _onlineAccountValidated = false;
        _pendingCommunityLink = null;
        _communityStatusMessage = "Network refresh disabled for smoke validation.";
    }

    /// <summary>
    /// Bindings are added before the first connection check so that later input reads find the
    /// controller actions. Setting the timer to zero makes the next UpdateControllerSupport call
    /// poll again straight away.
    /// </summary>
    private void InitializeControllerSupport()
    {
        EnsureControllerInputMap();
        _controllerRefreshSeconds = 0.0;
        RefreshControllerConnection();
        UpdateControllerPrompt();
    }

    /// <summary>
    /// The label spans the bottom edge, 18 px in from each side and between 42 and 8 px above the
    /// bottom. It ignores the mouse so it never blocks clicks beneath it, and starts hidden until
    /// UpdateControllerPrompt shows it.
    /// </summary>
    private void BuildControllerPromptUi()
    {
        _controllerPromptLabel = new Label
        {
            Name = "ControllerPromptLabel",
            Visible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ZIndex = 180
        };
        _controllerPromptLabel.SetAnchorsPreset(Control.LayoutPreset.BottomWide);
        _controllerPromptLabel.OffsetLeft = 18;
        _controllerPromptLabel.OffsetRight = -18;
        _controllerPromptLabel.OffsetTop = -42;
        _controllerPromptLabel.OffsetBottom = -8;
        _controllerPromptLabel.AddThemeFontSizeOverride("font_size", 12);
        _controllerPromptLabel.AddThemeColorOverride("font_color", new Color(0.86f, 0.94f, 1f, 1f));
        _controllerPromptLabel.AddThemeColorOverride("font_outline_color", new Color(0.01f, 0.015f, 0.025f, 0.96f));
        _controllerPromptLabel.AddThemeConstantOverride("outline_size", 4);
        AddChild(_controllerPromptLabel);
    }

    /// <summary>
    /// The joypad connection is polled every 0.75 s instead of every frame. Focus is enforced only
    /// while a controller counts as connected, but the prompt is updated every frame.
    /// </summary>
    private void UpdateControllerSupport(double delta)
    {
        _controllerRefreshSeconds -= delta;
        if (_controllerRefreshSeconds <= 0.0)
        {
            RefreshControllerConnection();
            _controllerRefreshSeconds = 0.75;
        }

        if (_controllerConnected)
        {
            EnsureControllerFocus();
        }

        UpdateControllerPrompt();
    }

    private void RefreshControllerConnection()
    {
        // The smoke-test flag forces a connected controller, so the controller paths run with no
        // joypad attached.
        if (_controllerInputForSmoke)
        {
            _controllerConnected = true;
            return;
        }

        // A poll can also report the controller as disconnected, which hides the prompt and stops
        // focus enforcement.
        _controllerConnected = Input.GetConnectedJoypads().Count > 0;
    }

    /// <summary>
    /// Only a pressed button, or an axis moved at least 0.18 from rest, counts as activity: a
    /// reading of -0.2 counts, 0.1 does not. Releases and small drift are ignored. Activity marks
    /// the controller connected at once and restarts the 0.75 s poll timer.
    /// </summary>
    private void ObserveControllerInput(InputEvent @event)
    {
        var deviceId = @event switch
        {
            InputEventJoypadButton button when button.Pressed => button.Device,
            InputEventJoypadMotion motion when Math.Abs(motion.AxisValue) >= 0.18f => motion.Device,
            _ => -1
        };

        if (deviceId < 0)
        {
            return;
        }

        _controllerConnected = true;
        _controllerRefreshSeconds = 0.75;
        EnsureControllerFocus();
        UpdateControllerPrompt();
    }

    /// <summary>
    /// Returns true when the press was consumed. Start and Back act only during play. B first
    /// cancels a pending keyboard rebind and otherwise presses the visible back button. Any other
    /// press only makes sure something has focus, then is left for normal GUI handling.
    /// </summary>
    private bool TryHandleControllerNavigation(InputEvent @event)
    {
        if (@event is not InputEventJoypadButton { Pressed: true } button)
        {
            return false;
        }

        if (button.ButtonIndex == JoyButton.Start &&
            _phase == GamePhase.Playing)
        {
            ToggleRunMenu();
            EnsureControllerFocus();
            return true;
        }

        if (button.ButtonIndex == JoyButton.Back &&
            _phase == GamePhase.Playing)
        {
            CycleGameSpeed();
            return true;
        }

        if (button.ButtonIndex == JoyButton.B)
        {
            if (_pendingRebind is not null)
            {
                _pendingRebind = null;
                ShowOptionsMenu("Keyboard rebind cancelled. Choose a control or return to the main menu.");
                return true;
            }

            return TryActivateControllerBackButton();
        }

        EnsureControllerFocus();
        return false;
    }

    private bool TryActivateControllerBackButton()
    {
        var back = FindControllerBackButton();
        if (back is null)
        {
            return false;
        }

        // Emitting Pressed runs the same handlers a click would.
        back.EmitSignal(BaseButton.SignalName.Pressed);
        return true;
    }

    /// <summary>
    /// Names are tried in the order of ControllerBackButtonNames, so that order sets the priority
    /// when a layer holds more than one match. Hidden, disabled or unfocusable buttons are skipped.
    /// </summary>
    private Button? FindControllerBackButton()
    {
        var root = ActiveControllerFocusRoot();
        if (root is null)
        {
            return null;
        }

        foreach (var name in ControllerBackButtonNames)
        {
            if (root.FindChild(name, recursive: true, owned: false) is Button button &&
                IsControllerFocusable(button))
            {
                return button;
            }
        }

        return null;
    }

    /// <summary>
    /// With no active layer during play, any focus owner is released. Otherwise a valid focus
    /// already inside the layer is kept and its name remembered. If there is none, the remembered
    /// name is tried first, then the first focusable control in tree order.
    /// </summary>
    private void EnsureControllerFocus()
    {
        if (!_controllerConnected)
        {
            return;
        }

        var root = ActiveControllerFocusRoot();
        var currentOwner = GetViewport().GuiGetFocusOwner();
        if (root is null)
        {
            if (_phase == GamePhase.Playing && currentOwner is not null)
            {
                currentOwner.ReleaseFocus();
            }

            return;
        }

        if (currentOwner is not null && root.IsAncestorOf(currentOwner) &&
            IsControllerFocusable(currentOwner))
        {
            _lastControllerFocusName = currentOwner.Name;
            return;
        }

        Control? focused = null;
        if (!string.IsNullOrEmpty(_lastControllerFocusName) &&
            root.FindChild(_lastControllerFocusName, recursive: true, owned: false) is Control remembered &&
            IsControllerFocusable(remembered))
        {
            remembered.GrabFocus();
            // GrabFocus is confirmed by reading the viewport's focus owner, because a grab that
            // does not take would otherwise be remembered as focused.
            if (GetViewport().GuiGetFocusOwner() == remembered)
            {
                focused = remembered;
            }
        }

        focused ??= GrabFirstControllerFocusable(root);
        if (focused is null)
        {
            return;
        }

        _lastControllerFocusName = focused.Name;
    }

    /// <summary>
    /// Layers are checked in priority order: the Ogham grid wins over the pause menu, which wins
    /// over results, upgrades and the main menu. Null means no menu layer is showing.
    /// </summary>
    private Control? ActiveControllerFocusRoot()
    {
        if (_oghamGridLayer is { Visible: true })
        {
            return _oghamGridLayer;
        }

        if (_pauseMenuLayer is { Visible: true })
        {
            return _pauseMenuLayer;
        }

        if (_resultLayer is { Visible: true })
        {
            return _resultLayer;
        }

        if (_upgradeLayer is { Visible: true })
        {
            return _upgradeLayer;
        }

        if (_menuLayer is { Visible: true })
        {
            return _menuLayer;
        }

        return null;
    }

    /// <summary>
    /// The search is depth-first and pre-order, so a control is tried before its children. A
    /// control whose grab does not take falls through to its descendants.
    /// </summary>
    private Control? GrabFirstControllerFocusable(Node root)
    {
        foreach (var child in root.GetChildren())
        {
            if (child is Control control && IsControllerFocusable(control))
            {
                control.GrabFocus();
                if (GetViewport().GuiGetFocusOwner() == control)
                {
                    return control;
                }
            }

            if (GrabFirstControllerFocusable(child) is { } nested)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Only controls with FocusMode.All qualify, so click-only controls are skipped. Disabled
    /// buttons are excluded, while other visible controls pass.
    /// </summary>
    private static bool IsControllerFocusable(Control control)
    {
        return control.FocusMode == Control.FocusModeEnum.All &&
               control.IsVisibleInTree() &&
               control is not BaseButton { Disabled: true };
    }

    private void UpdateControllerPrompt()
    {
        if (_controllerPromptLabel is null)
        {
            return;
        }

        _controllerPromptLabel.Visible = _controllerConnected;
        if (!_controllerConnected)
        {
            return;
        }

        // While a visible ControllerLayoutLabel exists anywhere below this node, the prompt is
        // hidden so it is not shown next to the full layout text.
        if (FindChild("ControllerLayoutLabel", recursive: true, owned: false) is CanvasItem { Visible: true })
        {
            _controllerPromptLabel.Visible = false;
            return;
        }

        // During play with no run menu and no Ogham grid, the gameplay mapping is shown. Otherwise
        // the menu hints are shown, with the back hint only when a back button can be found.
        if (_phase == GamePhase.Playing && !IsRunMenuOpen() && _oghamGridLayer is not { Visible: true })
        {
            _controllerPromptLabel.Text =
                "Controller: LS/D-pad Move  |  RS Aim  |  RT/R2 Attack  |  A/X/Y Abilities  |  LB/RB/LT Techniques  |  View Speed  |  Menu Pause";
            return;
        }

        var backHint = FindControllerBackButton() is null ? string.Empty : "  |  B/Circle Back";
        _controllerPromptLabel.Text = "Controller: D-pad/LS Navigate  |  A/Cross Select" + backHint;
    }

    /// <summary>
    /// This static text describes the bindings set up in EnsureControllerInputMap, so changing a
    /// binding there also means changing this text.
    /// </summary>
    private static string ControllerLayoutDescription()
    {
        return "Controller (standard layout): Left Stick / D-pad move, Right Stick aim, " +
               "RT / R2 attack, A / Cross, X / Square, Y / Triangle abilities, LB / L1, RB / R1, LT / L2 " +
               "techniques, View / Share changes speed, and Menu / Options pauses. In menus, use A / Cross " +
               "to select and B / Circle to go back.";
    }

    /// <summary>
    /// Returns a button prefix for HUD labels only while a controller is connected. Actions with no
    /// mapping here get an empty string.
    /// </summary>
    private string ControllerHudHint(ControlAction action)
    {
        if (!_controllerConnected)
        {
            return string.Empty;
        }

        return action switch
        {
            ControlAction.AbilityOne => "[A/Cross] ",
            ControlAction.AbilityTwo => "[X/Square] ",
            ControlAction.AbilityThree => "[Y/Triangle] ",
            ControlAction.TechniqueOne => "[LB/L1] ",
            ControlAction.TechniqueTwo => "[RB/R1] ",
            ControlAction.TechniqueThree => "[LT/L2] ",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Each button counts as pressed if either the configurable keyboard control or the controller
    /// action is held. Aim is read from the right stick only.
    /// </summary>
    private PlayerManualInput ReadPlayerManualInput()
    {
        return new PlayerManualInput(
            MovementInput(),
            ControllerAimInput(),
            IsControlPressed(ControlAction.Attack) || Input.IsActionPressed(ControllerAttackAction),
            IsControlPressed(ControlAction.AbilityOne) || Input.IsActionPressed(ControllerAbilityOneAction),
            IsControlPressed(ControlAction.AbilityTwo) || Input.IsActionPressed(ControllerAbilityTwoAction),
            IsControlPressed(ControlAction.AbilityThree) || Input.IsActionPressed(ControllerAbilityThreeAction),
            IsControlPressed(ControlAction.TechniqueOne) || Input.IsActionPressed(ControllerTechniqueOneAction),
            IsControlPressed(ControlAction.TechniqueTwo) || Input.IsActionPressed(ControllerTechniqueTwoAction),
            IsControlPressed(ControlAction.TechniqueThree) || Input.IsActionPressed(ControllerTechniqueThreeAction));
    }

    private Vector2 ControllerMovementInput()
    {
        return ApplyControllerDeadzone(Input.GetVector(
            ControllerMoveLeftAction,
            ControllerMoveRightAction,
            ControllerMoveUpAction,
            ControllerMoveDownAction), ControllerMoveDeadzone);
    }

    private Vector2 ControllerAimInput()
    {
        return ApplyControllerDeadzone(Input.GetVector(
            ControllerAimLeftAction,
            ControllerAimRightAction,
            ControllerAimUpAction,
            ControllerAimDownAction), ControllerAimDeadzone);
    }

    /// <summary>
    /// Output starts at zero at the deadzone edge and reaches full length at full tilt. With a
    /// deadzone of 0.2 and a stick length of 0.6, adjusted = (0.6 - 0.2) / 0.8 = 0.5 along the
    /// stick's direction. Length is capped at 1 first, so a deadzone of 1 or more always returns
    /// zero and never divides by zero.
    /// </summary>
    private static Vector2 ApplyControllerDeadzone(Vector2 input, float deadzone)
    {
        var length = Math.Min(1f, input.Length());
        if (length <= deadzone)
        {
            return Vector2.Zero;
        }

        var adjusted = (length - deadzone) / (1f - deadzone);
        return input.Normalized() * adjusted;
    }

    /// <summary>
    /// Returns whichever source is pushed further. Ties go to the keyboard.
    /// </summary>
    private static Vector2 StrongerMovementInput(Vector2 keyboard, Vector2 controller)
    {
        return controller.LengthSquared() > keyboard.LengthSquared() ? controller : keyboard;
    }

    /// <summary>
    /// Adds joypad events to the built-in ui_* actions for menu navigation and creates the
    /// controller gameplay actions. Existing matching bindings are skipped, so repeated calls add
    /// no duplicates. The D-pad and A are bound both to ui_* and to gameplay actions.
    /// </summary>
    private static void EnsureControllerInputMap()
    {
        EnsureJoyButtonAction("ui_accept", JoyButton.A);
        EnsureJoyButtonAction("ui_cancel", JoyButton.B);
        EnsureJoyButtonAction("ui_up", JoyButton.DpadUp);
        EnsureJoyButtonAction("ui_down", JoyButton.DpadDown);
        EnsureJoyButtonAction("ui_left", JoyButton.DpadLeft);
        EnsureJoyButtonAction("ui_right", JoyButton.DpadRight);
        EnsureJoyAxisAction("ui_up", JoyAxis.LeftY, -1f);
        EnsureJoyAxisAction("ui_down", JoyAxis.LeftY, 1f);
        EnsureJoyAxisAction("ui_left", JoyAxis.LeftX, -1f);
        EnsureJoyAxisAction("ui_right", JoyAxis.LeftX, 1f);

        EnsureJoyButtonAction(ControllerMoveUpAction, JoyButton.DpadUp, ControllerMoveDeadzone);
        EnsureJoyButtonAction(ControllerMoveDownAction, JoyButton.DpadDown, ControllerMoveDeadzone);
        EnsureJoyButtonAction(ControllerMoveLeftAction, JoyButton.DpadLeft, ControllerMoveDeadzone);
        EnsureJoyButtonAction(ControllerMoveRightAction, JoyButton.DpadRight, ControllerMoveDeadzone);
        EnsureJoyAxisAction(ControllerMoveUpAction, JoyAxis.LeftY, -1f, ControllerMoveDeadzone);
        EnsureJoyAxisAction(ControllerMoveDownAction, JoyAxis.LeftY, 1f, ControllerMoveDeadzone);
        EnsureJoyAxisAction(ControllerMoveLeftAction, JoyAxis.LeftX, -1f, ControllerMoveDeadzone);
        EnsureJoyAxisAction(ControllerMoveRightAction, JoyAxis.LeftX, 1f, ControllerMoveDeadzone);
        EnsureJoyAxisAction(ControllerAimUpAction, JoyAxis.RightY, -1f, ControllerAimDeadzone);
        EnsureJoyAxisAction(ControllerAimDownAction, JoyAxis.RightY, 1f, ControllerAimDeadzone);
        EnsureJoyAxisAction(ControllerAimLeftAction, JoyAxis.RightX, -1f, ControllerAimDeadzone);
        EnsureJoyAxisAction(ControllerAimRightAction, JoyAxis.RightX, 1f, ControllerAimDeadzone);
        EnsureJoyAxisAction(ControllerAttackAction, JoyAxis.TriggerRight, 1f);
        EnsureJoyButtonAction(ControllerAbilityOneAction, JoyButton.A);
        EnsureJoyButtonAction(ControllerAbilityTwoAction, JoyButton.X);
        EnsureJoyButtonAction(ControllerAbilityThreeAction, JoyButton.Y);
        EnsureJoyButtonAction(ControllerTechniqueOneAction, JoyButton.LeftShoulder);
        EnsureJoyButtonAction(ControllerTechniqueTwoAction, JoyButton.RightShoulder);
        EnsureJoyAxisAction(ControllerTechniqueThreeAction, JoyAxis.TriggerLeft, 1f);
        EnsureJoyButtonAction(ControllerSpeedAction, JoyButton.Back);
        EnsureJoyButtonAction(ControllerMenuAction, JoyButton.Start);
    }

    /// <summary>
    /// Device -1 makes the event match every joypad.
    /// </summary>
    private static void EnsureJoyButtonAction(string action, JoyButton button, float deadzone = 0.5f)
    {
        EnsureInputAction(action, deadzone);
        if (!ControllerActionHasButton(action, button))
        {
            InputMap.ActionAddEvent(action, new InputEventJoypadButton
            {
                Device = -1,
                ButtonIndex = button
            });
        }
    }

    private static void EnsureJoyAxisAction(string action, JoyAxis axis, float axisValue, float deadzone = 0.5f)
    {
        EnsureInputAction(action, deadzone);
        if (!ControllerActionHasAxis(action, axis, axisValue))
        {
            // Device -1 matches any joypad. The full-scale value sets the direction: -1 for left
            // or up, 1 for right, down and the triggers.
            InputMap.ActionAddEvent(action, new InputEventJoypadMotion
            {
                Device = -1,
                Axis = axis,
                AxisValue = axisValue
            });
        }
    }

    /// <summary>
    /// An existing action is given the new deadzone only if its name starts with fort_controller_;
    /// other existing actions, such as the ui_* ones, keep their configured deadzone.
    /// </summary>
    private static void EnsureInputAction(string action, float deadzone)
    {
        if (!InputMap.HasAction(action))
        {
            InputMap.AddAction(action, deadzone);
        }
        else if (action.StartsWith("fort_controller_", StringComparison.Ordinal))
        {
            InputMap.ActionSetDeadzone(action, deadzone);
        }
    }

    private static bool ControllerActionHasButton(string action, JoyButton button)
    {
        if (!InputMap.HasAction(action))
        {
            return false;
        }

        foreach (var inputEvent in InputMap.ActionGetEvents(action))
        {
            if (inputEvent is InputEventJoypadButton joypadButton && joypadButton.ButtonIndex == button)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches on axis and direction sign only, so an existing LeftX binding at -0.5 counts as
    /// LeftX at -1.
    /// </summary>
    private static bool ControllerActionHasAxis(string action, JoyAxis axis, float axisValue)
    {
        if (!InputMap.HasAction(action))
        {
            return false;
        }

        foreach (var inputEvent in InputMap.ActionGetEvents(action))
        {
            if (inputEvent is InputEventJoypadMotion motion &&
                motion.Axis == axis &&
                Math.Sign(motion.AxisValue) == Math.Sign(axisValue))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns false at the first missing binding. It then sends device-0 events through
    /// InputMap.EventIsAction to confirm that the all-devices bindings match a concrete joypad
    /// index.
    /// </summary>
    private static bool ControllerInputMapReady()
    {
        if (!ControllerActionHasAxis(ControllerMoveLeftAction, JoyAxis.LeftX, -1f) ||
            !ControllerActionHasAxis(ControllerMoveRightAction, JoyAxis.LeftX, 1f) ||
            !ControllerActionHasAxis(ControllerAimUpAction, JoyAxis.RightY, -1f) ||
            !ControllerActionHasAxis(ControllerAimDownAction, JoyAxis.RightY, 1f) ||
            !ControllerActionHasAxis(ControllerAttackAction, JoyAxis.TriggerRight, 1f) ||
            !ControllerActionHasButton(ControllerAbilityOneAction, JoyButton.A) ||
            !ControllerActionHasButton(ControllerAbilityTwoAction, JoyButton.X) ||
            !ControllerActionHasButton(ControllerAbilityThreeAction, JoyButton.Y) ||
            !ControllerActionHasButton(ControllerTechniqueOneAction, JoyButton.LeftShoulder) ||
            !ControllerActionHasButton(ControllerTechniqueTwoAction, JoyButton.RightShoulder) ||
            !ControllerActionHasAxis(ControllerTechniqueThreeAction, JoyAxis.TriggerLeft, 1f) ||
            !ControllerActionHasButton(ControllerSpeedAction, JoyButton.Back) ||
            !ControllerActionHasButton(ControllerMenuAction, JoyButton.Start) ||
            !ControllerActionHasButton("ui_accept", JoyButton.A) ||
            !ControllerActionHasButton("ui_cancel", JoyButton.B))
        {
            return false;
        }

        var deviceZero = new InputEventJoypadMotion
        {
            Device = 0,
            Axis = JoyAxis.LeftX,
            AxisValue = 1f
        };
        if (!InputMap.EventIsAction(deviceZero, ControllerMoveRightAction))
        {
            return false;
        }

        var aimUpEvent = new InputEventJoypadMotion
        {
            Device = 0,
            Axis = JoyAxis.RightY,
            AxisValue = -1f
        };
        if (!InputMap.EventIsAction(aimUpEvent, ControllerAimUpAction))
        {
            return false;
        }

        var attackEvent = new InputEventJoypadMotion
        {
            Device = 0,
            Axis = JoyAxis.TriggerRight,
            AxisValue = 1f
        };
        if (!InputMap.EventIsAction(attackEvent, ControllerAttackAction))
        {
            return false;
        }

        var acceptEvent = new InputEventJoypadButton
        {
            Device = 0,
            ButtonIndex = JoyButton.A,
            Pressed = true
        };
        return InputMap.EventIsAction(acceptEvent, "ui_accept");
    }

    /// <summary>
    /// Values are clamped to fixed ranges so the report stays bounded; for example, elapsed seconds
    /// are capped at 604,800 and the wave at 10,000. The "clan." prefix is removed, so "clan.ri" is
    /// reported as "ri", and an empty remainder becomes null. Memory is rounded up to whole MiB:
    /// 1,500,000 bytes / 1,048,576 ≈ 1.43, which gives 2.
    /// </summary>
    internal FortCrashContextSnapshot BuildCrashContextSnapshot()
    {
        var clan = _clan.Id.StartsWith("clan.", StringComparison.Ordinal)
            ? _clan.Id["clan.".Length..]
            : _clan.Id;
        return new FortCrashContextSnapshot(
            GameVersion: CommunityGameVersion(),
            BuildIdentity: _runtimeInitialized ? BuildIdentity() : "Initialization",
            Platform: OS.GetName() + " " + OS.GetVersion(),
            PlayMode: _playMode.ToString(),
            Phase: _phase.ToString(),
            ClanId: string.IsNullOrWhiteSpace(clan) ? null : clan,
            Wave: Math.Clamp(_wave, 0, 10_000),
            RunElapsedSeconds: Math.Clamp((int)Math.Round(_runElapsedSeconds), 0, 604_800),
            FortHp: Math.Max(0.0, Math.Round(_fortHp, 3)),
            EnemyCount: Math.Clamp(_enemies.Count, 0, 100_000),
            ProjectileCount: Math.Clamp(_projectiles.Count, 0, 100_000),
            TroopCount: Math.Clamp(_troops.Count, 0, 100_000),
            WallSegmentsAlive: Math.Clamp(_wallSegments.Count(segment => segment.Hp > 0f), 0, 10_000),
            WallSegmentsTotal: Math.Clamp(_wallSegments.Count, 0, 10_000),
            BossActive: _bossFightActive,
            RivalActive: _rivalFightActive,
            EventActive: _eventFightActive,
            RealmShiftActive: _realmShiftFightActive,
            ManagedMemoryMb: Math.Clamp((int)Math.Ceiling(GC.GetTotalMemory(forceFullCollection: false) / 1_048_576.0), 0, 1_000_000),
            PrivateMemoryMb: Math.Clamp(
                (int)Math.Ceiling(Math.Max(0.0, FortDefenseDiagnostics.CurrentPrivateMemoryMb())),
                0,
                1_000_000));
    }

    /// <summary>
    /// The out values are assigned even when this returns false, so callers should use them only on
    /// true. True requires authenticated online mode, a client, a non-empty token and an online
    /// token that has not been cancelled.
    /// </summary>
    internal bool TryGetCrashReportUploadContext(
        out FortCommunityApiClient? api,
        out string accessToken,
        out CancellationToken cancellationToken)
    {
        api = _communityApi;
        accessToken = _communityAccessToken;
        cancellationToken = OnlineModeCancellationToken;
        return OnlineModeAuthenticated &&
               api is not null &&
               !string.IsNullOrEmpty(accessToken) &&
               !cancellationToken.IsCancellationRequested;
    }
}
