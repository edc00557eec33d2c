/*
 * Bundles a loaded checkpoint, which may be null, with error text and a rejected path.
 */
namespace MelreDex.Runtime;

internal sealed record FortCheckpointLoadResult(
    FortRunCheckpoint? Checkpoint,
    string Error,
    string RejectedPath);
