using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelreDex.Runtime;

/// <summary>
/// Client of the community service: device-code account linking, account checks, token renewal
/// and revocation, run records, the leaderboard and crash reports. Requests and answers are JSON
/// with camelCase names; calls on behalf of an account carry its token as a bearer token. Any
/// answer outside 2xx throws FortCommunityApiException with the response's status.
/// </summary>
internal sealed class FortCommunityApiClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    private FortCommunityApiClient(Uri baseAddress)
    {
        _http = new HttpClient
        {
            BaseAddress = baseAddress,
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>
    /// Refuses, leaving the caller offline, when no absolute http(s) base address is configured.
    /// </summary>
    public static bool TryCreate(string baseAddress, out FortCommunityApiClient client)
    {
        client = null;
        if (string.IsNullOrWhiteSpace(baseAddress) ||
            !Uri.TryCreate(baseAddress.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        // A trailing slash keeps the relative request paths below any path of the base address.
        client = new FortCommunityApiClient(
            uri.AbsolutePath.EndsWith('/') ? uri : new Uri(uri.GetLeftPart(UriPartial.Path) + "/"));
        return true;
    }

    public Task<FortLinkStartResponse> StartLinkAsync(CancellationToken cancellationToken)
    {
        return SendAsync<FortLinkStartResponse>(HttpMethod.Post, "v1/link/start", null, null, cancellationToken);
    }

    public Task<FortLinkExchangeResponse> ExchangeLinkAsync(string deviceCode, CancellationToken cancellationToken)
    {
        return SendAsync<FortLinkExchangeResponse>(
            HttpMethod.Post, "v1/link/exchange", null, new { deviceCode }, cancellationToken);
    }

    public Task<FortCommunityAccountResponse> AccountAsync(string accessToken, CancellationToken cancellationToken)
    {
        return SendAsync<FortCommunityAccountResponse>(HttpMethod.Get, "v1/account", accessToken, null, cancellationToken);
    }

    public Task<FortLinkedAccount> GetMeAsync(string accessToken, CancellationToken cancellationToken)
    {
        return SendAsync<FortLinkedAccount>(HttpMethod.Get, "v1/me", accessToken, null, cancellationToken);
    }

    /// <summary>
    /// Trades the given token, even an expired one, for a fresh token; the old one stops working.
    /// </summary>
    public Task<FortCommunityCredential> RenewTokenAsync(string accessToken, CancellationToken cancellationToken)
    {
        return SendAsync<FortCommunityCredential>(HttpMethod.Post, "v1/token/renew", accessToken, null, cancellationToken);
    }

    public async Task RevokeAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var response = await SendCoreAsync(HttpMethod.Post, "v1/token/revoke", accessToken, null, cancellationToken)
            .ConfigureAwait(false);
    }

    public Task<FortCommunityRecordReceipt> SubmitRunRecordAsync(
        string accessToken,
        FortCommunityRunSubmission submission,
        CancellationToken cancellationToken)
    {
        return SendAsync<FortCommunityRecordReceipt>(HttpMethod.Post, "v1/records", accessToken, submission, cancellationToken);
    }

    /// <summary>
    /// The public leaderboard; "all" as clan or version means no filter on it.
    /// </summary>
    public Task<FortCommunityLeaderboard> LeaderboardAsync(
        string metric,
        string clan,
        string version,
        CancellationToken cancellationToken)
    {
        var path = "v1/leaderboard?metric=" + Uri.EscapeDataString(metric) +
                   "&clan=" + Uri.EscapeDataString(clan) +
                   "&version=" + Uri.EscapeDataString(version);
        return SendAsync<FortCommunityLeaderboard>(HttpMethod.Get, path, null, null, cancellationToken);
    }

    public Task<FortCrashReportReceipt> SubmitCrashReportAsync(
        string accessToken,
        FortCrashReportSubmission report,
        CancellationToken cancellationToken)
    {
        return SendAsync<FortCrashReportReceipt>(HttpMethod.Post, "v1/crash-reports", accessToken, report, cancellationToken);
    }

    public void Dispose()
    {
        _http.Dispose();
    }

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        string accessToken,
        object body,
        CancellationToken cancellationToken)
    {
        using var response = await SendCoreAsync(method, path, accessToken, body, cancellationToken)
            .ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var result = await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        return result ?? throw new InvalidDataException($"The community service sent an empty answer to {path}.");
    }

    private async Task<HttpResponseMessage> SendCoreAsync(
        HttpMethod method,
        string path,
        string accessToken,
        object body,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        if (!string.IsNullOrEmpty(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        }

        var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        var status = response.StatusCode;
        var reason = response.ReasonPhrase;
        response.Dispose();
        throw new FortCommunityApiException(
            status,
            $"The community service answered {(int)status} {reason} to {method} {path}.");
    }
}
