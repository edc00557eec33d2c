using Godot;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// The version the launcher's update check found current, set beside
    /// LORBETRA_UPDATE_CHECK_STATUS when it starts the game.
    /// </summary>
    private const string UpdateCheckVersionVariable = "LORBETRA_UPDATE_CHECK_VERSION";
    private const string InstalledLauncherFileName = "LorbeTraFortLauncher.exe";

    /// <summary>
    /// Online Play needs an update check that the launcher ran for this version. When none holds
    /// and the launcher is installed, control is handed to it (it checks, updates and starts the
    /// game again) and this launch quits.
    /// </summary>
    private OnlineUpdateGateResult EnsureOnlineUpdateForOnlinePlay(bool forceRetry)
    {
        var launcherPath = InstalledLauncherPath();
        var result = EvaluateOnlineUpdateGate(
            _onlineUpdateHandoffStarted,
            !Godot.OS.HasFeature("editor"),
            launcherPath.Length > 0 && File.Exists(launcherPath),
            Godot.OS.GetEnvironment(UpdateCheckStatusVariable).Trim(),
            Godot.OS.GetEnvironment(UpdateCheckVersionVariable).Trim(),
            CommunityGameVersion(),
            forceRetry);
        if (result != OnlineUpdateGateResult.HandoffRequired)
        {
            return result;
        }

        try
        {
            using var launcher = Process.Start(new ProcessStartInfo(launcherPath)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(launcherPath)
            });
        }
        catch (Exception error) when (error is Win32Exception or IOException or InvalidOperationException)
        {
            // Only the exception category is logged, never its path-bearing message.
            GD.PushWarning($"The launcher could not be started ({error.GetType().Name}).");
            _communityStatusMessage = "LorbeTraFortLauncher.exe could not be started. Restart through it to check for the current version.";
            return result;
        }

        _onlineUpdateHandoffStarted = true;
        GetTree().Quit();
        return OnlineUpdateGateResult.HandoffStarted;
    }

    /// <summary>
    /// A started handoff stays started; without a required check the gate is open; a successful
    /// check for this very version opens it unless a retry was asked for; otherwise a missing
    /// launcher blocks, no check yet (or a retry) needs a handoff, and a failed check or one for
    /// another version blocks.
    /// </summary>
    private static OnlineUpdateGateResult EvaluateOnlineUpdateGate(
        bool handoffStarted,
        bool updateCheckRequired,
        bool launcherAvailable,
        string checkStatus,
        string checkedVersion,
        string currentVersion,
        bool forceRetry)
    {
        if (handoffStarted)
        {
            return OnlineUpdateGateResult.HandoffStarted;
        }

        if (!updateCheckRequired)
        {
            return OnlineUpdateGateResult.Ready;
        }

        if (!forceRetry &&
            string.Equals(checkStatus, "success", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrEmpty(checkedVersion) &&
            string.Equals(checkedVersion, currentVersion, StringComparison.Ordinal))
        {
            return OnlineUpdateGateResult.Ready;
        }

        if (!launcherAvailable)
        {
            return OnlineUpdateGateResult.Blocked;
        }

        return forceRetry || string.IsNullOrEmpty(checkStatus)
            ? OnlineUpdateGateResult.HandoffRequired
            : OnlineUpdateGateResult.Blocked;
    }

    /// <summary>
    /// The installed launcher sits in the parent of the updater's state directory; empty when no
    /// absolute state directory is set.
    /// </summary>
    private static string InstalledLauncherPath()
    {
        var stateDirectory = Godot.OS.GetEnvironment("LORBETRA_UPDATE_STATE_DIR").Trim();
        if (string.IsNullOrEmpty(stateDirectory) || !Path.IsPathFullyQualified(stateDirectory))
        {
            return string.Empty;
        }

        var launcherDirectory = Directory.GetParent(stateDirectory)?.FullName;
        return string.IsNullOrEmpty(launcherDirectory)
            ? string.Empty
            : Path.Combine(launcherDirectory, InstalledLauncherFileName);
    }
}
