using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Fenrefen.Agent.Core.Services;

// Keeps the shared client's bearer current. Without this, a long-running process keeps sending the
// access token it read at startup and gets another 401 until the client is restarted.
//
// Per request, never captured at construction. One renewed retry at most, so it can't loop.
public sealed class FenrefenAuthHandler : DelegatingHandler
{
    private readonly Func<Task<string>> _getToken;
    // Given the token that came back 401, returns the account's renewed token.
    private readonly Func<string, Task<string>> _renew;

    // Renewed tokens that were refused again; cleared wholesale when it grows past a handful.
    private readonly ConcurrentDictionary<string, byte> _refusedUpstream = new();

    // Without arguments: a plain transport, the signed-in account's token and its renewal.
    public FenrefenAuthHandler(HttpMessageHandler? inner = null, Func<Task<string>>? getToken = null, Func<string, Task<string>>? renew = null)
        : base(inner ?? new HttpClientHandler())
    {
        _getToken = getToken ?? AuthTokenProvider.GetAccessTokenAsync;
        _renew = renew ?? AuthTokenProvider.RenewAfterRejectionAsync;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ClientIdentity.Apply(request);

        var bearer = request.Headers.Authorization;
        // A usable bearer the caller already set is kept. Only a missing, empty or non-Bearer
        // header gets the current token.
        if (bearer is null || bearer.Scheme != "Bearer" || string.IsNullOrEmpty(bearer.Parameter))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _getToken().ConfigureAwait(false));

        // What actually goes out. A renewal that lands the SAME token back must not replay, or a
        // request rejected a second time wasted its one retry for nothing.
        string sent = request.Headers.Authorization!.Parameter!;

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // 401 only, never 403.
        if (response.StatusCode != HttpStatusCode.Unauthorized || !CanSendAgain(request.Content))
            return response;

        // A renewed token that was already refused once isn't renewed again, which would only add a
        // round trip to every later request.
        if (_refusedUpstream.ContainsKey(sent))
            return response;

        string renewed;
        // When not signed in, the original 401 goes back to the caller undisposed. Any other
        // failure disposes it first so it doesn't leak, then rethrows.
        try { renewed = await _renew(sent).ConfigureAwait(false); }
        catch (NotSignedInException) { return response; }
        catch
        {
            response.Dispose();
            throw;
        }
        if (string.Equals(renewed, sent, StringComparison.Ordinal))
            return response;

        // The first response is disposed before the same request message is sent again with the
        // renewed token.
        response.Dispose();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", renewed);
        // Sent straight to the inner handler, so the retry never re-enters this method and can't
        // renew a second time.
        var retried = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (retried.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Example: with 17 entries held, the next refusal clears them all and adds one, so the
            // set stays bounded.
            if (_refusedUpstream.Count > 16) _refusedUpstream.Clear();
            _refusedUpstream.TryAdd(renewed, 0);
        }
        return retried;
    }

    // No content, a byte array (which a string content is) or a JsonContent can be sent again; any
    // other content, such as a stream, cannot, so its 401 is returned as-is.
    private static bool CanSendAgain(HttpContent? content) =>
        content is null or ByteArrayContent or System.Net.Http.Json.JsonContent;
}
