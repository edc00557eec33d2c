namespace MelreDex.Runtime;

/// <summary>
/// The bearer token of a linked account, as stored on this device or returned by a renewal.
/// </summary>
internal sealed record FortCommunityCredential(string AccessToken);
