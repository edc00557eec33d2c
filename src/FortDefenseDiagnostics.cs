using System.Diagnostics;
using System.IO;

namespace MelreDex.Runtime;

/// Bounded, advisory diagnostics. Enabling or rotating these files never changes
/// fort progress, combat damage, gameplay randomness, receipts or save data.
internal static class FortDefenseDiagnostics
{
    /// <summary>
    /// Keeps at most one archive: a second rotation deletes the previous ".1" file, so log history
    /// is bounded to roughly two files.
    /// </summary>
    public static void RotateLogIfNeeded(string path, long maxBytes)
    {
        // A file exactly maxBytes long is left alone; only a file strictly larger is rotated. A
        // missing file is a no-op.
        if (!File.Exists(path) || new FileInfo(path).Length <= maxBytes)
            return;

        var archive = path + ".1";
        // File.Move throws if the destination exists, so the old archive has to go first. Between
        // the delete and the move there is briefly no archive.
        if (File.Exists(archive))
            File.Delete(archive);
        File.Move(path, archive);
    }

    public static double CurrentPrivateMemoryMb()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // Converts bytes to mebibytes, e.g. 157286400 bytes gives 150.0.
            return process.PrivateMemorySize64 / 1048576.0;
        }
        catch
        {
            // Returns -1.0 as a sentinel so callers can tell "unavailable" from a real reading,
            // since a real value is never negative.
            return -1.0;
        }
    }
}
