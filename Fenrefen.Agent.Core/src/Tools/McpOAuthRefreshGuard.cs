using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using ModelContextProtocol.Authentication;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools;

/// <remarks>
/// An authorization server that rotates refresh tokens - Slack does - keeps one token family per client... which means
/// two renewals racing, however polite each one is, can each choke on the other's revoked refresh token and drop the
/// server until you sign in again. That's what this guard is for. It sits inside the SDK's own OAuth handler
/// </remarks>
internal sealed class McpOAuthRefreshGuard(string url) : DelegatingHandler
{
    // Tokens a refresh has only just stored, left alone for a moment: the next request in line re-sends what the store
    // says one, and a second rotation off a token we've only just retired is the race again
    private static readonly TimeSpan JustRefreshed = TimeSpan.FromSeconds(5);

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Only refresh-token grants are held back; every other request, token requests of other
        // grants included, passes straight through
        if (request.Method != HttpMethod.Post
            || request.Content?.Headers.ContentType?.MediaType != "application/x-www-form-urlencoded")
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Reading buffers the content, so a request that turns out not to be a refresh can still
        // be sent as it is
        var body = await request.Content.ReadAsStringAsync(
            cancellationToken).ConfigureAwait(false);
        var form = HttpUtility.ParseQueryString(body);
        if (form["grant_type"] != "refresh_token"
            || form["refresh_token"] is not { Length: > 0 } sent)
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        var entry = McpOAuthTokenCache.EntryFor(url);
        // The in-process gate comes first, so only one task per process waits on the lock file;
        // both are held until the new tokens are stored
        await entry.Refresh.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Null when the lock couldn't be had: the refresh still goes ahead, just without the
            // cross-process guarantee
            using var fileLock = await McpOAuthTokenFileLock.AcquireAsync(
                McpOAuth.TokenFile(url), McpOAuthTokenFileLock.Timeout,
                cancellationToken).ConfigureAwait(false);
            // Read only after both locks, so tokens stored by a refresh that finished while this
            // one waited are seen
            var stored = McpOAuthTokenCache.Current(url);
            var refreshWith = sent;
            var onDisk = stored?.RefreshToken;
            // The store holds a different refresh token than the one sent: another refresh, in
            // this process or another, has already rotated it
            var rotated = !string.IsNullOrEmpty(onDisk) && onDisk != sent;
            bool justRefreshed;
            // Only the access token this guard itself stored, and only within the five seconds
            // after storing it
            lock (entry.Gate) justRefreshed = stored is not null
                && entry.LastRefresh is (var mintedFor, var at)
                && mintedFor == stored.AccessToken
                && DateTimeOffset.UtcNow - at < JustRefreshed;
            // Handed back without asking the server only with more than a minute left; otherwise
            // it refreshes anyway, using the newest refresh token
            if (stored is not null && (rotated || justRefreshed) && SecondsLeft(stored) > 60)
            {
                lock (entry.Gate) entry.StoredByGuard.Add(stored.AccessToken);
                return Answer(request, stored);
            }
            if (rotated)
            {
                var fresh = stored!.RefreshToken!;
                refreshWith = fresh;
                form["refresh_token"] = fresh;
                // The form is rebuilt with every other field kept; a key without a value goes out
                // empty
                request.Content = new FormUrlEncodedContent(
                    from key in form.AllKeys!.OfType<string>() select new KeyValuePair<string, string>(key, form[key] ?? ""));
            }

            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A failed refresh is passed back untouched. With nothing stored there are no client
            // details to carry over, so nothing gets stored
            if (!response.IsSuccessStatusCode || stored is null) return response;
            // Buffered so the SDK's handler can still read the body after it's parsed here
            await response.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
            var minted = Parse(await response.Content.ReadAsStringAsync(
                cancellationToken).ConfigureAwait(false), refreshWith, stored);
            if (minted is not null)
            {
                // Stored while the file lock is still held, so the next process to take the lock
                // reads these tokens
                McpOAuthTokenCache.StoreLocked(url, minted);
                lock (entry.Gate)
                {
                    entry.StoredByGuard.Add(minted.AccessToken);
                    // Starts the five-second window in which the next refresh is answered from the
                    // store
                    entry.LastRefresh = (minted.AccessToken, DateTimeOffset.UtcNow);
                }
            }
            return response;
        }
        finally { entry.Refresh.Release(); }
    }

    // Seconds the access token has left; a token without an expiry never runs out
    private static double SecondsLeft(TokenContainer tokens) => tokens.ExpiresIn is { } seconds
        ? seconds - (DateTimeOffset.UtcNow - tokens.ObtainedAt).TotalSeconds
        : double.MaxValue;

    // What the SDK's handler expects back from the endpoint: the fresh access token, unchanged or not
    private static HttpResponseMessage Answer(HttpRequestMessage request, TokenContainer stored)
    {
        var json = new JsonObject
        {
            ["access_token"] = stored.AccessToken,
            ["token_type"] = stored.TokenType ?? "Bearer",
            ["refresh_token"] = stored.RefreshToken,
        };
        // Time left rather than the original lifetime, never below 0: issued for 3600 s and stored
        // 3590 s ago gives 10
        if (stored.ExpiresIn is not null) json["expires_in"] = (int)Math.Max(0, SecondsLeft(stored));
        if (stored.Scope is { } scope) json["scope"] = scope;
        return new(HttpStatusCode.OK)
        {
            RequestMessage = request,
            Content = new StringContent(json.ToJsonString(), Encoding.UTF8, "application/json"),
        };
    }

    // Whatever the response lacks keeps the old value - a server naming no scope is still granting the one on the token
    private static TokenContainer? Parse(string json, string refreshedWith, TokenContainer stored)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A body without an access token stores nothing, but the response still goes back to
            // the SDK as it came
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("access_token", out var access)
                || access.GetString() is not { Length: > 0 } accessToken) return null;
            return new TokenContainer
            {
                TokenType = Text("token_type") ?? "Bearer",
                AccessToken = accessToken,
                RefreshToken = Text("refresh_token") ?? refreshedWith,
                ExpiresIn = root.TryGetProperty("expires_in", out var left) && left.ValueKind == JsonValueKind.Number
                    && left.TryGetInt32(out var seconds) ? seconds : null,
                Scope = Text("scope") ?? stored.Scope,
                ObtainedAt = DateTimeOffset.UtcNow,
                ClientId = stored.ClientId,
                ClientSecret = stored.ClientSecret,
                TokenEndpointAuthMethod = stored.TokenEndpointAuthMethod,
                AuthorizationServer = stored.AuthorizationServer,
            };
            string? Text(string name) => root.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
