namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// The request to renew a session couldn't be completed; the user is still signed in.
///
/// An <see cref="HttpRequestException"/>, so callers that treat any failure to reach the server
/// as "try again shortly" keep that behaviour without naming this type.
/// </summary>
public sealed class SessionRefreshUnavailableException(string detail)
    : HttpRequestException($"Couldn't renew your session with Fenrefen ({detail}). You're still signed in; try again in a moment.");
