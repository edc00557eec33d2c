using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace MelreDex.Runtime;

/// <summary>
/// Reads and writes the one run checkpoint file as JSON. A file that can't be used (unreadable
/// JSON, another schema, another game version) is moved aside next to the checkpoint, so it is
/// neither offered again nor lost, and the reason comes back in the load result.
/// </summary>
internal sealed class FortDefenseCheckpointStore
{
    /// <summary>
    /// Written into every file the store saves; a file with any other value is set aside.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;

    public FortDefenseCheckpointStore(string path)
    {
        _path = path;
    }

    /// <summary>
    /// A missing file is no error: it yields no checkpoint and an empty error.
    /// </summary>
    public FortCheckpointLoadResult Read(string gameVersion)
    {
        if (!File.Exists(_path))
        {
            return new FortCheckpointLoadResult(null, string.Empty, string.Empty);
        }

        FortRunCheckpoint checkpoint;
        try
        {
            checkpoint = JsonSerializer.Deserialize<FortRunCheckpoint>(File.ReadAllText(_path), JsonOptions);
        }
        catch (JsonException exception)
        {
            return SetAside($"the checkpoint is not valid JSON ({exception.Message})");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new FortCheckpointLoadResult(null, $"the checkpoint could not be read ({exception.Message})", string.Empty);
        }

        if (checkpoint is null)
        {
            return SetAside("the checkpoint file is empty");
        }
        if (checkpoint.SchemaVersion != CurrentSchemaVersion)
        {
            return SetAside($"checkpoint schema {checkpoint.SchemaVersion} is not supported; expected {CurrentSchemaVersion}");
        }
        if (!string.Equals(checkpoint.GameVersion, gameVersion, StringComparison.Ordinal))
        {
            return SetAside($"the checkpoint was saved by game version {checkpoint.GameVersion}, not {gameVersion}");
        }
        return new FortCheckpointLoadResult(checkpoint, string.Empty, string.Empty);
    }

    /// <summary>
    /// Writes to a unique temporary file, forces it to disk and then moves it over the checkpoint,
    /// so an interrupted save never leaves a half-written checkpoint.
    /// </summary>
    public bool Write(FortRunCheckpoint checkpoint, out string error)
    {
        var node = JsonSerializer.SerializeToNode(checkpoint, JsonOptions)!.AsObject();
        node[nameof(FortRunCheckpoint.SchemaVersion)] = CurrentSchemaVersion;
        var temporaryPath = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(temporaryPath, node.ToJsonString(JsonOptions));
            using (var stream = new FileStream(temporaryPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Flush(true);
            }
            File.Move(temporaryPath, _path, overwrite: true);
            error = string.Empty;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error = exception.Message;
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

    public bool Delete(out string error)
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
            error = string.Empty;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Moves the unusable file to a time-stamped name beside it. If even that fails, the file
    /// stays where it is and only the reason is returned.
    /// </summary>
    private FortCheckpointLoadResult SetAside(string reason)
    {
        var rejectedPath = $"{_path}.rejected-{DateTime.UtcNow:yyyyMMddHHmmssfff}";
        try
        {
            File.Move(_path, rejectedPath, overwrite: true);
            return new FortCheckpointLoadResult(null, reason, rejectedPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new FortCheckpointLoadResult(null, $"{reason}; it could not be set aside ({exception.Message})", string.Empty);
        }
    }
}
