/*
 * Immutable records for the responses of an account-linking exchange: a start response with codes,
 * a verification URI, an expiry and a polling interval, and an exchange result whose token, expiry
 * and account may be null.
 */
using System;

namespace MelreDex.Runtime;

internal sealed record FortLinkStartResponse(
    string DeviceCode,
    string UserCode,
    string VerificationUri,
    DateTimeOffset ExpiresAt,
    int IntervalSeconds);

internal sealed record FortLinkedAccount(string AccountId, string DisplayName);

internal sealed record FortLinkExchangeResponse(
    string Status,
    string? AccessToken,
    DateTimeOffset? ExpiresAt,
    FortLinkedAccount? Account);

internal sealed record FortCommunityAccountResponse(
    string AccountId,
    string DisplayName,
    DateTimeOffset ExpiresAt);
