using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ModelContextProtocol.Authentication;
using ModelContextProtocol.Client;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// MCP authorisation (OAuth 2.1) for the servers <c>.mcp.json</c> lists without their own
/// <c>Authorization</c> header — the same credential a server would otherwise have to get
/// handed as a secret, so signing in is how those servers authenticate.
///
/// The SDK does the authorisation — discovery, dynamic client registration, PKCE, the token
/// endpoint — and Fenrefen supplies the two things it can't: the browser ("Sign in" opens the
/// page MCP's authorization server shows), and the callback, on a loopback port Fenrefen owns
/// because only it can run the browser back at the running agent.
///
/// The tokens are the third thing the SDK needs and Fenrefen's to give: an
/// <see cref="ITokenCache"/> that keeps them under the agent's data folder, so a sign-in
/// survives a restart, and so signing out can actually forget it.
/// </summary>
public static class McpOAuth
{
    /// <summary>How long an unfinished sign-in keeps waiting before it gives up.</summary>
    public static TimeSpan SignInTimeout { get; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The address of a client ID metadata document an authorization server may fetch in place
    /// of registering a client. None is offered, so it stays null.
    /// </summary>
    public static Uri? ClientMetadataDocumentUri { get; }

    /// <summary>
    /// Whether a server is signed in over OAuth: it has a URL, and doesn't already send its
    /// own <c>Authorization</c> header (which would be answered first, and refused).
    /// </summary>
    public static bool Applies(McpServerConfig server)
        => !string.IsNullOrWhiteSpace(server.Url)
           && server.Headers?.Keys.Any(k => string.Equals(k, "Authorization", StringComparison.OrdinalIgnoreCase)) != true;

    /// <summary>Whether Fenrefen already holds tokens for the server — i.e. it has been signed in.</summary>
    public static bool HasStoredTokens(McpServerConfig server)
        => Applies(server) && File.Exists(TokenFile(server.Url!));

    /// <summary>
    /// The state the manager shows for a server. Fenrefen's tokens can say a server is signed
    /// in while it still answers "needs sign-in", so
    /// <paramref name="startNeededSignIn"/> — what a start just found out — comes first.
    /// </summary>
    public static McpAuthState StateOf(McpServerConfig server, bool startNeededSignIn = false)
    {
        // A server that sends its own header is None even when a start asked for a sign-in.
        if (!Applies(server))
            return McpAuthState.None;
        // This comes before the token check because tokens on disk can still be refused by the
        // server.
        if (startNeededSignIn)
            return McpAuthState.NeedsLogin;
        return HasStoredTokens(server) ? McpAuthState.SignedIn : McpAuthState.NotSignedIn;
    }

    /// <summary>Forgets a server's sign-in. Returns whether there was one to forget.</summary>
    public static bool SignOut(McpServerConfig server)
        => !string.IsNullOrWhiteSpace(server.Url) && SignOut(server.Url!);

    /// <summary>Forgets a server's sign-in, by its URL — deleting the tokens the client wrote under it.</summary>
    public static bool SignOut(string url)
    {
        var file = TokenFile(url);
        if (!File.Exists(file))
            return false;
        // Any I/O or access failure here is reported as false, the same as having nothing to
        // forget.
        try { File.Delete(file); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AgentHost.LogError("McpOAuth.SignOut couldn't delete the tokens", ex);
            return false;
        }
    }

    /// <summary>
    /// Whether a failure on a server's start is one signing in can fix — it said it needs
    /// authorisation, or its endpoint answered 401 — which is what turns "couldn't start" into
    /// "sign in".
    /// </summary>
    public static bool IsSignInNeeded(Exception ex)
    {
        // The sign-in signal may be wrapped at any depth, so the whole InnerException chain is
        // walked.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is McpSignInNeededException)
                return true;

            if (e is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized })
                return true;

            // InnerException follows only the first of an AggregateException's inner exceptions,
            // so each one is searched, recursively.
            if (e is AggregateException { InnerExceptions: var inner } && inner.Any(IsSignInNeeded))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The options a start uses for a signed-in server: the same identity a sign-in uses, which
    /// is what lets the transport find the tokens. But with a handler that throws instead of
    /// driving a browser — so a start that the tokens can't satisfy (signed out somewhere else,
    /// or expired with nothing to refresh them) surfaces as "sign in needed" rather than
    /// opening a browser with no one having asked. Null keeps the SDK's default (tokens if there
    /// are any, a browser if not).
    /// </summary>
    internal static ClientOAuthOptions? StartOptions(McpServerConfig server)
    {
        // Without tokens the SDK's default is kept, which opens a browser on a start.
        if (!HasStoredTokens(server))
            return null;
        // any port — the handler stops before anyone could redirect back to it
        var options = BaseOptions(server, new Uri($"http://localhost:{server.OAuth?.CallbackPort ?? 1}/callback"));
        options.AuthorizationCallbackHandler = (_, _) => throw new McpSignInNeededException(server.Name);
        return options;
    }

    /// <summary>The part of the options a sign-in and a start share.</summary>
    private static ClientOAuthOptions BaseOptions(McpServerConfig server, Uri redirect)
    {
        // The token cache is created from the same URL a start uses, which is how a start finds
        // what the sign-in stored.
        var options = new ClientOAuthOptions
        {
            RedirectUri = redirect,
            TokenCache = new McpOAuthTokenCache(server.Url!),
            DynamicClientRegistration = new DynamicClientRegistrationOptions { ClientName = "Fenrefen", ClientUri = new Uri("https://vendor.example") },
        };

        // A client the administrator registered and wrote into .mcp.json — because the server's
        // authorization server doesn't accept dynamic client registration.
        // With a ClientId the client is known, so registration is never attempted.
        if (server.OAuth?.ClientId is { Length: > 0 } clientId)
            options.ClientId = clientId;

        // "scope": "openid offline_access" — space-separated, as RFC 6749 §3.3 writes it.
        if (server.OAuth?.Scopes is { Length: > 0 } scopes)
            options.Scopes = scopes.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Offered only when there is a metadata document to point at.
        if (ClientMetadataDocumentUri is { } metadataDocument)
            options.ClientMetadataDocumentUri = metadataDocument;

        return options;
    }

    /// <summary>
    /// How a sign-in connects to the server — over HTTP, to the URL itself.
    /// </summary>
    internal static Func<McpServerConfig, ClientOAuthOptions, IClientTransport> SignInTransport { get; }
        = (server, oauth) => McpServerPool.BuildDirectHttpTransport(server, oauth);

    /// <summary>
    /// Signs a server in over OAuth: discovers its authorization server, registers a client with
    /// it, opens the authorization page in the browser, and — once that comes back to the
    /// loopback port — exchanges the code for tokens, which the client's
    /// <see cref="McpOAuthTokenCache"/> keeps under the agent's data folder (so the sign-in
    /// survives a restart, and so signing out can actually forget it). Then closes the
    /// connection this opened: the server's own start is what keeps one.
    ///
    /// <paramref name="openBrowser"/> gets the authorization address rather than the user
    /// needing it pasted: signing in is a button, said in the manager's own noun.
    /// Returns a sentence on how it went, in the manager's terms.
    /// </summary>
    public static async Task<string> SignInAsync(
        McpServerConfig server, Func<Uri, CancellationToken, Task<bool>> openBrowser,
        CancellationToken cancellationToken, Action<Uri>? showAddress = null)
    {
        if (string.IsNullOrWhiteSpace(server.Url))
            return $"MCP server '{server.Name}' isn't a remote server, so there's nothing to sign in to.";
        if (!Applies(server))
            return $"MCP server '{server.Name}' sends its own Authorization header, so it doesn't use a sign-in.";

        // A sign-in after a previous one replaces it.
        SignOut(server);

        // The linked source adds the time limit on top of the caller's token. The catches below
        // tell the two apart by whether the caller's own token was cancelled.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(SignInTimeout);
        LoopbackRedirect redirect;
        try { redirect = LoopbackRedirect.Start(server.OAuth?.CallbackPort ?? 0); }
        catch (System.Net.Sockets.SocketException ex)
        { return $"Couldn't wait for the sign-in on port {server.OAuth?.CallbackPort}: {ex.Message}"; }

        // The listener is disposed only after the client, which finally closes inside this block.
        using (redirect)
        {
            // The redirect comes from the listener, so the address sent to the authorization
            // server names the port actually bound.
            var options = BaseOptions(server, redirect.RedirectUri);
            options.AuthorizationCallbackHandler = async (context, ct) =>
            {
                var waiting = redirect.WaitAsync(
                    LoopbackRedirect.StateOf(context.AuthorizationUri), ct);   // listen first: the IdP may bounce straight back
                showAddress?.Invoke(context.AuthorizationUri);
                // The bool openBrowser returns isn't checked. The wait goes on either way, and
                // showAddress has already been given the address to open by hand.
                await openBrowser(context.AuthorizationUri, ct).ConfigureAwait(false);
                return await waiting.ConfigureAwait(false);
            };

            McpClient? client = null;
            try
            {
                client = await McpClient.CreateAsync(SignInTransport(server, options), cancellationToken: wait.Token).ConfigureAwait(false);
                // Tokens are checked only after a request beyond the handshake has gone through.
                await client.ListToolsAsync(cancellationToken: wait.Token).ConfigureAwait(false);

                // Finishing without tokens means the server never asked for a sign-in.
                if (!McpOAuth.HasStoredTokens(server))
                    return $"MCP server '{server.Name}' didn't ask for a sign-in: it works without one.";
                // A finished sign-in returns null rather than a sentence.
                return null;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                McpOAuth.SignOut(server);   // a cancelled sign-in leaves nothing behind — tokens may have landed before the cancel did
                throw;
            }
            catch (OperationCanceledException)
            {
                McpOAuth.SignOut(server);   // see above
                // Whatever the listener noted while waiting is added to the timeout sentence.
                var warning = redirect.Warning;
                return $"The sign-in to '{server.Name}' wasn't finished within {SignInTimeout.TotalMinutes:0} minutes."
                    + (warning is null ? "" : " " + warning);
            }
            catch (Exception ex)
            {
                // A short message from the SDK gets its inner exception's added, which names the cause;
                // one about client registration gets what the manager can do about it.
                // A failed sign-in leaves nothing behind, by the same rule as a cancelled one.
                McpOAuth.SignOut(server);

                var inner = ex.InnerException;
                // A message under 40 characters gets the inner one appended. "Unauthorized." with
                // an inner "invalid_client" reads "Unauthorized. invalid_client".
                var cause = inner is not null && ex.Message.Length < 40 ? $"{ex.Message} {inner.Message}" : ex.Message;
                // These two phrases are matched case-insensitively in the combined text, so the
                // hint also appears when only the inner message names the registration failure.
                if (cause.Contains("dynamic client registration", StringComparison.OrdinalIgnoreCase)
                    || cause.Contains("registration_endpoint", StringComparison.OrdinalIgnoreCase))
                {
                    cause += " Its authorization server can't register Fenrefen itself: register a client there and add its ID"
                        + " (fenrefen mcp add --client-id, or \"oauth\": { \"clientId\" } in .mcp.json).";
                }
                return $"Couldn't sign in to '{server.Name}': {cause}";
            }
            finally
            {
                // This also runs after each return above, so the client is closed before the
                // listener's using block ends.
                if (client is not null)
                {
                    // closing is best-effort: the sign-in's outcome stands either way
                    try { await client.DisposeAsync().ConfigureAwait(false); }
                    catch { }
                }
            }
        }
    }

    /// <summary>
    /// The directory the agent's MCP tokens live in — under <see cref="AgentPaths.RootDir"/>,
    /// the directory the whole agent keeps user data under, so a sign-in survives a restart
    /// and leaves no trace the user didn't ask for.
    /// </summary>
    internal static string TokenDir => Path.Combine(AgentPaths.RootDir, "mcp-auth");

    /// <summary>
    /// The file a server's tokens are kept in. Keyed by a hash of the URL: it's a secret's
    /// own directory, and the URL shouldn't be legible in its name.
    /// </summary>
    internal static string TokenFile(string url)
    {
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Normalize(url)))).Substring(0, 32).ToLowerInvariant();
        return Path.Combine(TokenDir, key + ".dat");
    }

    /// <summary>
    /// A URL as two spellings of the server's address should compare: the case and a trailing
    /// slash of the address before its query are the differences a hand-written URL and one
    /// echoed back by discovery actually have.
    /// </summary>
    internal static string Normalize(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return url.Trim();
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/').ToLowerInvariant() + uri.Query;
    }
}

/// <summary>
/// The <see cref="ITokenCache"/> the SDK keeps a server's tokens in — in DPAPI'd bytes under
/// the agent's folder, next to nothing the user has to know exists, so a sign-in survives a
/// restart and "Sign out" has something to delete.
///
/// Writes go through <see cref="McpOAuthTokenFileLock"/>, since the file is shared with other
/// processes, and reads pick up a file another process wrote.
/// </summary>
internal sealed class McpOAuthTokenCache : ITokenCache
{
    /// <summary>The URL whose tokens this cache holds — one cache per connection, made with it.</summary>
    private string url;

    /// <summary>
    /// The URL is kept as given; TokenFile normalizes it whenever a path is needed.
    /// </summary>
    public McpOAuthTokenCache(string url) => this.url = url;

    /// <summary>
    /// Per-file state shared by every cache for the same file. Gate guards Loaded, Tokens,
    /// FileStamp and StoredByGuard.
    /// </summary>
    internal sealed class Entry
    {
        public readonly object Gate = new();
        public readonly SemaphoreSlim Refresh = new(1, 1);
        public readonly HashSet<string> StoredByGuard = new(StringComparer.Ordinal);
        public bool Loaded;
        public TokenContainer? Tokens;
        public DateTime? FileStamp;
        public (string AccessToken, DateTimeOffset ObtainedAt)? LastRefresh;
    }

    /// <summary>One entry per token file, process-scoped and never evicted — files are
    /// bounded by distinct configured MCP servers, so a gate and a parsed record per path
    /// costs essentially nothing.</summary>
    private static readonly ConcurrentDictionary<string, Entry> Entries
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by the token file path rather than the raw URL, so spellings that normalize alike
    /// share one entry.
    /// </summary>
    internal static Entry EntryFor(string url)
        => Entries.GetOrAdd(McpOAuth.TokenFile(url), _ => new Entry());

    private static DateTime? StampOf(string file)
    {
        // An unreadable stamp counts as no file, which forces a re-read once it becomes readable
        // again.
        try { return File.Exists(file) ? File.GetLastWriteTimeUtc(file) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The current tokens, re-read ONLY when the file's timestamp changed since they
    /// were last read — the common case makes no token access at all.</summary>
    internal static TokenContainer? Current(string url)
    {
        var entry = EntryFor(url);
        lock (entry.Gate)
        {
            var stamp = StampOf(McpOAuth.TokenFile(url));
            // A missing file stamps as null, so a delete by another process differs from the last
            // stamp and the next read sees null. With no file at first, the first read happens
            // once and stays null until a file appears.
            if (!entry.Loaded || stamp != entry.FileStamp)
            {
                entry.Tokens = Read(url);
                entry.FileStamp = stamp;
                entry.Loaded = true;
            }
            return entry.Tokens;
        }
    }

    /// <summary>Caller holds the cross-process file lock.</summary>
    internal static void StoreLocked(string url, TokenContainer tokens)
    {
        var entry = EntryFor(url);
        lock (entry.Gate)
        {
            Write(url, tokens);
            entry.Tokens = tokens;
            // The stamp is taken after our own write, so the next Current call doesn't re-read
            // what this process just wrote.
            entry.FileStamp = StampOf(McpOAuth.TokenFile(url));
            entry.Loaded = true;
        }
    }

    /// <summary>
    /// The tokens the SDK should start a connection with — <see cref="ITokenCache"/>. Re-read
    /// from disk whenever the file changed, so tokens signed in elsewhere (or by an earlier run of
    /// this process) are the ones a fresh connection answers with rather than the ones this
    /// process happened to hold already.
    /// </summary>
    public ValueTask<TokenContainer?> GetTokensAsync(CancellationToken cancellationToken)
        => ValueTask.FromResult(Current(url));

    /// <summary>
    /// Stores what the SDK exchanged, or what it refreshed — <see cref="ITokenCache"/> — under
    /// the token file's lock. A store of an access token the refresh guard already wrote is
    /// skipped rather than rewriting the same bytes.
    /// </summary>
    public async ValueTask StoreTokensAsync(TokenContainer tokens, CancellationToken cancellationToken)
    {
        var entry = EntryFor(url);
        lock (entry.Gate)
        {
            // Remove makes the skip one-shot: only the first store of an access token the guard
            // wrote is dropped, and a later store of the same token is written.
            if (entry.StoredByGuard.Remove(tokens.AccessToken))
                return;
        }
        // The in-memory check is done before the file lock is taken, so a skipped store never
        // waits on the lock.
        var held = await McpOAuthTokenFileLock.AcquireAsync(
            McpOAuth.TokenFile(url), McpOAuthTokenFileLock.Timeout, cancellationToken).ConfigureAwait(false);
        try { StoreLocked(url, tokens); }
        finally { held?.Dispose(); }
    }

    /// <summary>The tokens a server's sign-in left behind, or null if there are none (or they
    /// can't be read — which, for a cache, is the same "no").</summary>
    internal static TokenContainer? Read(string url)
    {
        var file = McpOAuth.TokenFile(url);
        if (!File.Exists(file))
            return null;

        try
        {
            // A file that can't be decrypted or parsed is caught below and reads as no tokens
            // rather than failing the connection.
            var stored = JsonSerializer.Deserialize<Stored>(DataProtection.Unprotect(File.ReadAllBytes(file)));
            // A record whose access token is empty counts as no tokens.
            if (stored is null || stored.AccessToken.Length == 0)
                return null;

            return new TokenContainer
            {
                TokenType = stored.TokenType ?? "Bearer",
                AccessToken = stored.AccessToken,
                RefreshToken = stored.RefreshToken,
                ExpiresIn = stored.ExpiresIn,
                Scope = stored.Scope,
                ObtainedAt = stored.ObtainedAt,
                ClientId = stored.ClientId,
                ClientSecret = stored.ClientSecret,
                TokenEndpointAuthMethod = stored.TokenEndpointAuthMethod,
                AuthorizationServer = stored.AuthorizationServer,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or JsonException or FormatException)
        {
            AgentHost.LogError("McpOAuth couldn't read a server's stored tokens", ex);
            return null;
        }
    }

    private static void Write(string url, TokenContainer tokens)
    {
        var stored = new Stored
        {
            Url = url,
            TokenType = tokens.TokenType,
            AccessToken = tokens.AccessToken,
            RefreshToken = tokens.RefreshToken,
            ExpiresIn = tokens.ExpiresIn,
            Scope = tokens.Scope,
            ObtainedAt = tokens.ObtainedAt,
            ClientId = tokens.ClientId,
            ClientSecret = tokens.ClientSecret,
            TokenEndpointAuthMethod = tokens.TokenEndpointAuthMethod,
            AuthorizationServer = tokens.AuthorizationServer,
        };

        try
        {
            // The directory may not exist yet on the first sign-in.
            Directory.CreateDirectory(McpOAuth.TokenDir);
            AtomicFile.WriteAllBytes(McpOAuth.TokenFile(url), DataProtection.Protect(JsonSerializer.SerializeToUtf8Bytes(stored)), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // A failed write is logged and not thrown, so the SDK's exchange or refresh still
            // completes.
            AgentHost.LogError("McpOAuth couldn't store a server's tokens", ex);
        }
    }

    /// <summary>What goes in a server's token file — the SDK's <c>TokenContainer</c>.</summary>
    private sealed class Stored
    {
        private string url = "";
        [JsonPropertyName("url")] public string Url { set => url = value; }
        [JsonPropertyName("tokenType")] public string? TokenType { get; set; }
        [JsonPropertyName("accessToken")] public string AccessToken { get; set; } = "";
        [JsonPropertyName("refreshToken")] public string? RefreshToken { get; set; }
        [JsonPropertyName("expiresIn")] public int? ExpiresIn { get; set; }
        [JsonPropertyName("scope")] public string? Scope { get; set; }
        [JsonPropertyName("obtainedAt")] public DateTimeOffset ObtainedAt { get; set; }
        [JsonPropertyName("clientId")] public string? ClientId { get; set; }
        [JsonPropertyName("clientSecret")] public string? ClientSecret { get; set; }
        [JsonPropertyName("tokenEndpointAuthMethod")] public string? TokenEndpointAuthMethod { get; set; }
        [JsonPropertyName("authorizationServer")] public string? AuthorizationServer { get; set; }
    }
}
