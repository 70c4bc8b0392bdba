using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Signs this machine in with the Fenrefen server and keeps the session: licence-key sign-in,
/// RFC 8628 device sign-in, refresh and sign-out. Talks to
///   POST /auth/license      {licenseKey}   -> session, or a refusal
///   POST /auth/device       {clientName}   -> {deviceCode,userCode,verificationUri,verificationUriComplete,expiresIn,interval}
///   POST /auth/device/token {deviceCode}   -> session, or authorization_pending|slow_down|expired_token|access_denied
///   POST /auth/refresh      {refreshToken} -> session with both tokens rotated
///   POST /auth/signout      [Bearer] {refreshToken}
/// A session is {accessToken,refreshToken,expiresAt,tier,email}; errors are {"error":{"code","message"}}.
/// A 4xx answer is the server refusing (Rejected); a 5xx or no answer is Unavailable.
/// </summary>
public static class LicenseService
{
    public enum SignInOutcome { Ok, Rejected, Unavailable }

    public sealed record SignInResult(bool IsValid, SignInOutcome Outcome, LicenseTier Tier, string? ErrorMessage);

    public enum RefreshOutcome { Refreshed, Rejected, Unavailable }

    public sealed record RefreshResult(RefreshOutcome Outcome, string? ErrorMessage);

    public enum DeviceSignInOutcome { Approved, Denied, Expired, Failed }

    public sealed record DeviceSignIn(string DeviceCode, string UserCode, string VerificationUri,
        string VerificationUriComplete, TimeSpan ExpiresIn, TimeSpan Interval);

    private static readonly HttpClient Http = new(new ClientIdentityHandler()) { Timeout = TimeSpan.FromSeconds(30) };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // The refresh token a refresh was last refused for: asking again with it would only be refused
    // again, so renewals made later in this process fail at once. Forgotten when the store changes.
    private static volatile string? _refusedRefreshToken;

    /// <summary>Signs in with a licence key and saves the session; the key is kept only when accepted.</summary>
    public static async Task<SignInResult> SignInWithLicenseKeyAsync(string key)
    {
        var (session, outcome, error, _, _) = await PostForSessionAsync("/auth/license",
            new ExchangeLicenseKeyRequest { LicenseKey = key.Trim() }, CancellationToken.None).ConfigureAwait(false);
        if (session is null)
        {
            return new SignInResult(false, outcome == SignInOutcome.Ok ? SignInOutcome.Unavailable : outcome, LicenseTier.None, error);
        }

        Store(session);
        LicenseKeyStore.Save(key);
        return new SignInResult(true, SignInOutcome.Ok, session.Tier, null);
    }

    /// <summary>The form `fenrefen auth &lt;key&gt;` reads: valid, the plan, or why not.</summary>
    public static async Task<(bool Valid, LicenseTier Tier, string? Error)> ValidateLicenseKeyAsync(string key)
    {
        var result = await SignInWithLicenseKeyAsync(key).ConfigureAwait(false);
        return (result.IsValid, result.Tier, result.ErrorMessage);
    }

    /// <summary>Asks for a device code to show the person (RFC 8628 3.1-3.2).</summary>
    public static async Task<(DeviceSignIn? SignIn, string? Error)> StartDeviceSignInAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(ServerConfig.BaseUrl + "/auth/device",
                new DeviceSignInRequest { ClientName = ClientName() }, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return (null, ErrorOf(body, response.StatusCode).Message);
            }

            var wire = JsonSerializer.Deserialize<DeviceCodeWire>(body, Json);
            if (wire is null || string.IsNullOrEmpty(wire.DeviceCode) || string.IsNullOrEmpty(wire.UserCode)
                || string.IsNullOrEmpty(wire.VerificationUri))
            {
                return (null, "The server's answer had no device code.");
            }

            return (new DeviceSignIn(wire.DeviceCode, wire.UserCode, wire.VerificationUri,
                string.IsNullOrEmpty(wire.VerificationUriComplete) ? wire.VerificationUri : wire.VerificationUriComplete,
                TimeSpan.FromSeconds(wire.ExpiresIn > 0 ? wire.ExpiresIn : 900),
                TimeSpan.FromSeconds(wire.Interval > 0 ? wire.Interval : 5)), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (null, Unreachable(ex));
        }
    }

    /// <summary>
    /// Polls until the person approves or denies the code, or it expires (RFC 8628 3.4-3.5), and
    /// saves the session once approved.
    /// </summary>
    public static async Task<(DeviceSignInOutcome Outcome, LicenseTier Tier, string? Error)> CompleteDeviceSignInAsync(
        DeviceSignIn signIn, CancellationToken cancellationToken = default)
    {
        var deadline = DateTime.UtcNow + signIn.ExpiresIn;
        var interval = signIn.Interval;
        while (true)
        {
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
            if (DateTime.UtcNow >= deadline)
            {
                return (DeviceSignInOutcome.Expired, LicenseTier.None, "The code expired before it was approved.");
            }

            var (session, outcome, error, code, body) = await PostForSessionAsync("/auth/device/token",
                new DeviceTokenRequest { DeviceCode = signIn.DeviceCode }, cancellationToken).ConfigureAwait(false);
            if (session is not null)
            {
                Store(session);
                return (DeviceSignInOutcome.Approved, session.Tier, null);
            }

            switch (code)
            {
                case "authorization_pending":
                    continue;
                case "slow_down":
                    // The server may name the new interval; otherwise it grows by 5 seconds.
                    interval = IntervalOf(body) is { } named && named > interval ? named : interval + TimeSpan.FromSeconds(5);
                    continue;
                case "expired_token":
                    return (DeviceSignInOutcome.Expired, LicenseTier.None, error);
                case "access_denied":
                    return (DeviceSignInOutcome.Denied, LicenseTier.None, error);
            }

            // A server that can't be reached now may answer on the next poll; a refusal won't change.
            if (outcome == SignInOutcome.Unavailable)
            {
                continue;
            }

            return (DeviceSignInOutcome.Failed, LicenseTier.None, error);
        }
    }

    /// <summary>
    /// Swaps the stored refresh token for a new session and saves it. Refreshes from several
    /// processes are serialized through <see cref="TokenRefreshLock"/>: one that finds the store
    /// already rotated past <paramref name="rejectedToken"/> takes that rotation instead.
    /// </summary>
    public static async Task<RefreshResult> RefreshAsync(string? rejectedToken)
    {
        var before = TokenStore.Load();
        if (before is null || string.IsNullOrEmpty(before.RefreshToken))
        {
            return new RefreshResult(RefreshOutcome.Rejected, "no session is saved on this machine");
        }

        using var held = await TokenRefreshLock.AcquireAsync().ConfigureAwait(false);
        var tokens = TokenStore.Load();
        if (tokens is null || string.IsNullOrEmpty(tokens.RefreshToken))
        {
            return new RefreshResult(RefreshOutcome.Rejected, "no session is saved on this machine");
        }

        // Another process rotated the pair while this one waited for the lock.
        if (!string.Equals(tokens.RefreshToken, before.RefreshToken, StringComparison.Ordinal)
            && !string.Equals(tokens.AccessToken, rejectedToken, StringComparison.Ordinal)
            && tokens.AccessTokenExpiresAt > DateTime.UtcNow)
        {
            return new RefreshResult(RefreshOutcome.Refreshed, null);
        }

        if (string.Equals(_refusedRefreshToken, tokens.RefreshToken, StringComparison.Ordinal))
        {
            return new RefreshResult(RefreshOutcome.Rejected, "the server already refused this session");
        }

        var (session, outcome, error, _, _) = await PostForSessionAsync("/auth/refresh",
            new RefreshSessionRequest { RefreshToken = tokens.RefreshToken }, CancellationToken.None).ConfigureAwait(false);
        if (session is null)
        {
            if (outcome == SignInOutcome.Rejected)
            {
                _refusedRefreshToken = tokens.RefreshToken;
                return new RefreshResult(RefreshOutcome.Rejected, error);
            }

            return new RefreshResult(RefreshOutcome.Unavailable, error);
        }

        try
        {
            Store(session, tokens.InstallId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or System.Security.Cryptography.CryptographicException or PlatformNotSupportedException)
        {
            // The old pair is spent on the server: keep the new one in memory for this process.
            AgentHost.LogError("LicenseService: couldn't save the refreshed session", ex);
            TokenStore.HoldUnsaved(ToTokenData(session, tokens.InstallId), tokens.RefreshToken);
        }

        return new RefreshResult(RefreshOutcome.Refreshed, null);
    }

    /// <summary>
    /// Ends the session on the server (best effort) and removes the tokens and the licence key
    /// from this machine. True when the server confirmed it.
    /// </summary>
    public static async Task<bool> SignOutAsync()
    {
        var tokens = TokenStore.Load();
        var confirmed = false;
        if (tokens is not null && TokenStore.ExternalTokenFile is null)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, ServerConfig.BaseUrl + "/auth/signout")
                {
                    Content = JsonContent.Create(new RefreshSessionRequest { RefreshToken = tokens.RefreshToken }),
                };
                if (!string.IsNullOrEmpty(tokens.AccessToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
                }

                using var response = await Http.SendAsync(request).ConfigureAwait(false);
                confirmed = response.IsSuccessStatusCode;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                AgentHost.LogError("LicenseService: couldn't end the session on the server", ex);
            }
        }

        TokenStore.Delete();
        LicenseKeyStore.Delete();
        return confirmed;
    }

    /// <summary>Forgets a refused refresh token, so a new sign-in's session is tried afresh.</summary>
    public static void ResetRenewalMemory() => _refusedRefreshToken = null;

    // ------------------------------------------------------------------------------------------

    private sealed class SessionWire
    {
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTime? ExpiresAt { get; set; }
        public int? ExpiresIn { get; set; }
        public string? Tier { get; set; }
        public string? Email { get; set; }
    }

    private sealed class DeviceCodeWire
    {
        public string DeviceCode { get; set; } = "";
        public string UserCode { get; set; } = "";
        public string VerificationUri { get; set; } = "";
        public string? VerificationUriComplete { get; set; }
        public int ExpiresIn { get; set; }
        public int Interval { get; set; }
    }

    private sealed record Session(string AccessToken, string RefreshToken, DateTime ExpiresAt, LicenseTier Tier, string? Email);

    private static async Task<(Session? Session, SignInOutcome Outcome, string? Error, string? Code, string? Body)> PostForSessionAsync<T>(
        string path, T payload, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(ServerConfig.BaseUrl + path, payload, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var (code, message) = ErrorOf(body, response.StatusCode);
                var outcome = (int)response.StatusCode >= 500 ? SignInOutcome.Unavailable : SignInOutcome.Rejected;
                return (null, outcome, message, code, body);
            }

            var wire = JsonSerializer.Deserialize<SessionWire>(body, Json);
            if (wire is null || string.IsNullOrEmpty(wire.AccessToken) || string.IsNullOrEmpty(wire.RefreshToken))
            {
                return (null, SignInOutcome.Unavailable, "The server's answer held no session.", null, body);
            }

            var expires = wire.ExpiresAt?.ToUniversalTime()
                ?? DateTime.UtcNow.AddSeconds(wire.ExpiresIn is > 0 ? wire.ExpiresIn.Value : 3600);
            _ = Enum.TryParse<LicenseTier>(wire.Tier, ignoreCase: true, out var tier);
            return (new Session(wire.AccessToken, wire.RefreshToken, expires, tier,
                string.IsNullOrWhiteSpace(wire.Email) ? null : wire.Email), SignInOutcome.Ok, null, null, body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (null, SignInOutcome.Unavailable, Unreachable(ex), null, null);
        }
    }

    private static void Store(Session session, Guid? installId = null) =>
        TokenStore.Save(ToTokenData(session, installId ?? TokenStore.Load()?.InstallId ?? Guid.NewGuid()));

    private static TokenStore.TokenData ToTokenData(Session session, Guid installId) => new()
    {
        AccessToken = session.AccessToken,
        RefreshToken = session.RefreshToken,
        AccessTokenExpiresAt = session.ExpiresAt,
        InstallId = installId == Guid.Empty ? Guid.NewGuid() : installId,
        Tier = session.Tier,
        Email = session.Email,
    };

    /// <summary>The error code and message of an {"error":{"code","message"}} body, else the status.</summary>
    private static (string? Code, string Message) ErrorOf(string body, HttpStatusCode status)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            {
                var code = error.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
                var message = error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                // Trailing stops are dropped: callers put the message inside their own sentence.
                return (code, string.IsNullOrWhiteSpace(message) ? code ?? $"HTTP {(int)status}" : message!.TrimEnd('.'));
            }
        }
        catch (JsonException)
        {
        }

        return (null, $"the server answered HTTP {(int)status}");
    }

    private static TimeSpan? IntervalOf(string? body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body ?? "");
            return doc.RootElement.TryGetProperty("interval", out var i) && i.TryGetInt32(out var seconds) && seconds > 0
                ? TimeSpan.FromSeconds(seconds)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Unreachable(Exception ex) =>
        ex is TaskCanceledException ? "Fenrefen didn't answer in time" : "couldn't reach Fenrefen: " + ex.Message;

    private static string ClientName() =>
        ClientIdentity.Product is { Length: > 0 } product ? $"Fenrefen {product} on {Environment.MachineName}" : $"Fenrefen on {Environment.MachineName}";
}
