using System;
using System.Net;

namespace MelreDex.Runtime;

/// <summary>
/// A community service answer outside 2xx. StatusCode is the response's status, which callers map
/// to their messages (401 clears the linked account, 429 is busy, 5xx is unavailable).
/// </summary>
internal sealed class FortCommunityApiException : Exception
{
    public FortCommunityApiException(HttpStatusCode statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
