using System;
using System.ComponentModel;
using System.IO;
using Godot;

namespace MelreDex.Runtime;

/// <summary>
/// Keeps the linked account's access token in a file under user://, so a later launch can reuse
/// the link. Reads and stores report failure instead of throwing; a failed delete throws
/// Win32Exception, which the callers report as a sign-in that could not be removed.
/// </summary>
internal static class FortDefenseCredentialStore
{
    private const string CredentialPath = "user://fort-defense-community-credential.txt";

    public static bool TryRead(out FortCommunityCredential credential)
    {
        credential = null;
        try
        {
            var path = ProjectSettings.GlobalizePath(CredentialPath);
            if (!File.Exists(path))
            {
                return false;
            }

            var token = File.ReadAllText(path).Trim();
            if (token.Length == 0)
            {
                return false;
            }

            credential = new FortCommunityCredential(token);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            GD.PushWarning($"The saved account sign-in could not be read ({error.GetType().Name}).");
            return false;
        }
    }

    /// <summary>
    /// Writes the token to a temporary file and moves it over the stored one, so a reader never
    /// sees a half-written token. Returns false when the device could not keep it.
    /// </summary>
    public static bool Store(string accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return false;
        }

        var path = ProjectSettings.GlobalizePath(CredentialPath);
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(temporaryPath, accessToken.Trim());
            File.Move(temporaryPath, path, true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            GD.PushWarning($"The account sign-in could not be saved ({error.GetType().Name}).");
            return false;
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    public static void Delete()
    {
        try
        {
            File.Delete(ProjectSettings.GlobalizePath(CredentialPath));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new Win32Exception(error.HResult, error.Message);
        }
    }
}
