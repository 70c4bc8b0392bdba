using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Returns a valid Fenrefen access token for the current caller, refreshing and
/// re-persisting it on demand.
/// </summary>
public static class AuthTokenProvider
{
    /// <summary>
    /// Returns the caller's current Fenrefen access token, refreshing it first
    /// if it is near expiry, or throws <see cref="NotSignedInException"/>
    /// when there is nothing to refresh with.
    /// </summary>
    public static async Task<string> GetAccessTokenAsync()
    {
        if (TokenStore.ExternalTokenFile is not null)
        {
            // No managed session to refresh -- an externally supplied token
            // is used as it stands.
            var pinned = TokenStore.Load();
            if (pinned is null || string.IsNullOrEmpty(pinned.AccessToken))
            {
                throw new NotSignedInException("Not signed in: FENREFEN_ACCESS_TOKEN_FILE names no readable token.");
            }

            return pinned.AccessToken;
        }

        var tokens = TokenStore.Load();
        if (tokens is null || string.IsNullOrEmpty(tokens.AccessToken))
        {
            throw new NotSignedInException($"Not signed in. {AgentHost.SignInHint}");
        }

        // Refresh once less than 60 s of life remain: a token with 45 s left is refreshed here,
        // while one with 90 s left is returned untouched.
        const double refreshSkewSeconds = 60;
        var stillValid = tokens.AccessTokenExpiresAt > DateTime.UtcNow.AddSeconds(refreshSkewSeconds);
        if (!stillValid)
        {
            // Nothing was rejected on this path, so no rejected token is passed.
            var refreshed = await LicenseService.RefreshAsync(null).ConfigureAwait(false);
            switch (refreshed.Outcome)
            {
                case LicenseService.RefreshOutcome.Rejected:
                    throw new NotSignedInException(
                        $"Your session has expired and could not be refreshed ({refreshed.ErrorMessage}). {AgentHost.ReSignInHint}");
                case LicenseService.RefreshOutcome.Unavailable:
                    // Transient failure and the stored access token has NOT
                    // expired yet: let this request carry the still-valid
                    // token rather than failing it. Only when the session is
                    // already past expiry do we fail, below.
                    if (tokens.AccessTokenExpiresAt > DateTime.UtcNow)
                    {
                        return tokens.AccessToken;
                    }
                    // Reached only when the stored token is already past its expiry, so there is
                    // nothing usable to fall back on.
                    throw new SessionRefreshUnavailableException(refreshed.ErrorMessage ?? "Fenrefen didn't answer");
                default:
                    // On success the rotated token set has been re-persisted;
                    // re-read so this call returns the just-rotated access
                    // token rather than the superseded one captured above.
                    tokens = TokenStore.Load();
                    // A store that reads back empty after a refresh counts as signed out.
                    if (tokens is null)
                    {
                        throw new NotSignedInException($"Not signed in. {AgentHost.SignInHint}");
                    }

                    break;
            }
        }

        return tokens.AccessToken;
    }

    /// <summary>
    /// Mints a replacement access token after the presenter's own token was
    /// rejected -- the reactive half of <see cref="GetAccessTokenAsync()"/>'s
    /// proactive refresh. When the store already holds a different, unexpired
    /// token, that one is returned as-is; otherwise a refresh is forced.
    /// External pinned tokens never rotate, so they return the current store
    /// value as-is.
    /// </summary>
    public static async Task<string> RenewAfterRejectionAsync(string? rejectedToken)
    {
        if (TokenStore.ExternalTokenFile is not null)
        {
            var pinned = TokenStore.Load();
            // A pinned token never rotates here, so only one that differs from the rejected token,
            // because the file now holds another, is worth returning. The same token would just be
            // rejected again.
            if (pinned is not null && !string.IsNullOrEmpty(pinned.AccessToken)
                && !string.Equals(pinned.AccessToken, rejectedToken, StringComparison.Ordinal))
            {
                return pinned.AccessToken;
            }

            throw new NotSignedInException("The server no longer accepts this task's access token.");
        }

        var stored = TokenStore.Load();
        if (stored is null || string.IsNullOrEmpty(stored.AccessToken))
        {
            throw new NotSignedInException($"Not signed in. {AgentHost.SignInHint}");
        }

        // The token may have been rotated already: a stored token that
        // differs from the rejected one and is not yet within the refresh
        // skew is used directly -- no second rotation.
        if (!string.Equals(stored.AccessToken, rejectedToken, StringComparison.Ordinal)
            && stored.AccessTokenExpiresAt > DateTime.UtcNow.AddSeconds(60))
        {
            return stored.AccessToken;
        }

        var refreshed = await LicenseService.RefreshAsync(rejectedToken).ConfigureAwait(false);
        switch (refreshed.Outcome)
        {
            case LicenseService.RefreshOutcome.Rejected:
                throw new NotSignedInException(
                    $"The server no longer accepts this session ({refreshed.ErrorMessage}). {AgentHost.ReSignInHint}");
            case LicenseService.RefreshOutcome.Unavailable:
                // Unlike the proactive path, there is no fallback to the stored token here,
                // because the server has already refused it.
                throw new SessionRefreshUnavailableException(refreshed.ErrorMessage ?? "Fenrefen didn't answer");
        }

        // Reached only on success; re-read so the rotated token is returned, not the rejected one.
        var renewed = TokenStore.Load();
        if (renewed is not null && !string.IsNullOrEmpty(renewed.AccessToken))
        {
            return renewed.AccessToken;
        }

        throw new NotSignedInException($"Not signed in. {AgentHost.SignInHint}");
    }
}
