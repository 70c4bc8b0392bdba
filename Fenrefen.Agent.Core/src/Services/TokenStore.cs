using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Persists the signed-in token encrypted under the agent root. An external file can override it,
/// and a token that couldn't be written is kept in memory as a fallback.
/// </summary>
public static class TokenStore
{
    // A token this process minted but could NOT write over the file. `replacedRefreshToken` is the
    // refresh token the file held when it was set aside; `Load` uses it to tell whether anything
    // newer has landed in the file since.
    internal static void HoldUnsaved(TokenData? data, string replacedRefreshToken)
    {
        // All three fields change together under the gate, so `Load` never pairs a token with
        // another call's file or refresh token.
        lock (_unsavedGate)
        {
            _unsaved = data;
            _unsavedOver = replacedRefreshToken;
            // The path at this moment is kept, so a later change of `TokensFile` doesn't serve
            // this token for a different file.
            _unsavedFile = AgentPaths.TokensFile;
        }
    }

    // Once the file has been written or cleared, a token set aside earlier no longer applies, and
    // the renewal memory goes with it.
    private static void ForgetUnsaved()
    {
        lock (_unsavedGate) { _unsaved = null; _unsavedOver = null; _unsavedFile = null; }
        LicenseService.ResetRenewalMemory();
    }

    // When FENREFEN_ACCESS_TOKEN_FILE is set, the token comes from that file instead: saving and
    // deleting do nothing, and the persisted file is never read.
    public static string? ExternalTokenFile
    {
        get
        {
            // Read on every access, so setting or clearing the variable takes effect on the next
            // call.
            var v = Environment.GetEnvironmentVariable("FENREFEN_ACCESS_TOKEN_FILE");
            return string.IsNullOrEmpty(v) ? null : v;
        }
    }

    public static void Save(TokenData? data)
    {
        if (ExternalTokenFile != null) return;
        AgentPaths.EnsureRootDir();

        if (data == null)
        {
            ForgetUnsaved();
            if (File.Exists(AgentPaths.TokensFile)) File.Delete(AgentPaths.TokensFile);
            return;
        }

        // Field order here must match the indices `LoadFromDisk` reads. "O" is the round-trip
        // format it parses back with RoundtripKind.
        var payload = string.Join("|",
            data.AccessToken,
            data.RefreshToken,
            data.AccessTokenExpiresAt.ToString("O"),
            data.InstallId.ToString(),
            data.Tier.ToString(),
            data.Email ?? "");

        byte[] protectedBytes = DataProtection.Protect(Encoding.UTF8.GetBytes(payload));
        AtomicFile.WriteAllBytes(AgentPaths.TokensFile, protectedBytes, durable: true);
        // Runs only after the write succeeds. If the write throws, a set-aside token stays in
        // effect.
        ForgetUnsaved();
    }

    public static TokenData? Load()
    {
        var external = ExternalTokenFile;
        if (external != null) return LoadExternal(external);

        TokenData? unsaved;
        string? unsavedOver, unsavedFile;
        // The fields are copied under the gate and compared outside it, so disk reads never hold
        // the lock.
        lock (_unsavedGate) { unsaved = _unsaved; unsavedOver = _unsavedOver; unsavedFile = _unsavedFile; }
        // Only when it was set aside FOR THIS FILE (see `HoldUnsaved`).
        if (unsaved == null || !string.Equals(unsavedFile, AgentPaths.TokensFile, StringComparison.OrdinalIgnoreCase))
            return LoadFromDisk();

        TokenData? persisted;
        // An unreadable file says nothing about what it holds, so the set-aside token stays in use.
        try { persisted = LoadFromDisk(); } catch (IOException) { return unsaved; }

        // Nothing newer landed: the file still holds what it held when the token was set aside.
        // Anything else means the file has moved on, so the set-aside token is dropped.
        if (persisted == null && unsavedOver == null) return unsaved;
        // Example: a token was held over refresh token A. If the file still holds A, the held
        // token wins. If the file now holds B, the file wins and the held token is forgotten.
        if (persisted != null && string.Equals(persisted.RefreshToken, unsavedOver, StringComparison.Ordinal)) return unsaved;
        ForgetUnsaved();
        return persisted;
    }

    /// <summary>
    /// Property names in the JSON are matched case-sensitively. Only the access token, expiry and
    /// tier are taken; the refresh token and install id stay at their defaults.
    /// </summary>
    private static TokenData? LoadExternal(string file)
    {
        // The file may be written non-atomically, so a read that lands mid-write is retried.
        for (int attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                var root = doc.RootElement;
                if (!root.TryGetProperty("accessToken", out var tokenEl) || tokenEl.ValueKind != JsonValueKind.String
                    || string.IsNullOrEmpty(tokenEl.GetString()))
                    return null;

                // No expiry in the file means it is treated as expiring in five minutes.
                var expires = root.TryGetProperty("expiresAt", out var expEl) && expEl.ValueKind == JsonValueKind.String
                              && expEl.TryGetDateTime(out var parsedExpiry)
                    ? parsedExpiry.ToUniversalTime()
                    : DateTime.UtcNow.AddMinutes(5);

                // A missing or unrecognised tier falls back to the enum's default.
                var tier = root.TryGetProperty("tier", out var tierEl) && tierEl.ValueKind == JsonValueKind.String
                           && Enum.TryParse<LicenseTier>(tierEl.GetString(), ignoreCase: true, out var parsedTier)
                    ? parsedTier
                    : default(LicenseTier);

                return new TokenData
                {
                    AccessToken = tokenEl.GetString()!,
                    AccessTokenExpiresAt = expires,
                    Tier = tier
                };
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException)
            {
                // A missing or inaccessible file means no token, and there is no retry.
                return null;
            }
            catch (Exception ex) when ((ex is IOException or JsonException or InvalidOperationException) && attempt < 5)
            {
                // Waits 20, 40, 60 and 80 ms between the five attempts. The fifth failure is
                // logged and gives null.
                Thread.Sleep(20 * attempt);
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
            {
                AgentHost.LogError("TokenStore.Load couldn't read FENREFEN_ACCESS_TOKEN_FILE", ex);
                return null;
            }
        }
        return null;
    }

    private static TokenData? LoadFromDisk()
    {
        if (!File.Exists(AgentPaths.TokensFile)) return null;

        try
        {
            byte[]? bytes = ReadFile();
            if (bytes == null) return null;
            byte[] unprotected = DataProtection.Unprotect(bytes);
            string payload = Encoding.UTF8.GetString(unprotected);
            string[] parts = payload.Split('|');

            // Five parts is a token saved before the account email rode along; six is the current shape.
            if (parts.Length != 5 && parts.Length != 6) return null;

            // An unrecognised tier leaves `tier` at its default rather than rejecting the token.
            _ = Enum.TryParse<LicenseTier>(parts[4], ignoreCase: true, out var tier);

            // Absent or empty simply means no label is known yet.
            string? email = parts.Length == 6 && parts[5].Length > 0 ? parts[5] : null;

            return new TokenData
            {
                AccessToken = parts[0],
                RefreshToken = parts[1],
                AccessTokenExpiresAt = DateTime.Parse(parts[2], null, System.Globalization.DateTimeStyles.RoundtripKind),
                InstallId = Guid.Parse(parts[3]),
                Tier = tier,
                Email = email
            };
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                     or FormatException or PlatformNotSupportedException)
        {
            // The file was readable but would not unprotect or parse, usually after a machine or
            // user change, which would otherwise look like "never signed in". Log it for support.
            AgentHost.LogError("TokenStore.Load failed to decrypt/parse persisted token", ex);
            return null;
        }
    }

    // Another process may be writing this file; a read that collides with it is retried briefly.
    private static byte[]? ReadFile()
    {
        // Uses the same 20/40/60/80 ms spacing. An IOException on the fifth attempt isn't caught
        // and reaches the caller; `Load` treats that as an unreadable file.
        for (int attempt = 1; attempt <= 5; attempt++)
        {
            try { return File.ReadAllBytes(AgentPaths.TokensFile); }
            catch (FileNotFoundException)
            {
                // Genuinely gone: signing out deletes this file outright.
                return null;
            }
            catch (DirectoryNotFoundException) { return null; }
            catch (IOException) when (attempt < 5) { Thread.Sleep(20 * attempt); }
        }
        return null;
    }

    public static void Delete()
    {
        if (ExternalTokenFile != null) return;
        ForgetUnsaved();
        if (File.Exists(AgentPaths.TokensFile)) File.Delete(AgentPaths.TokensFile);
    }

    public sealed class TokenData
    {
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTime AccessTokenExpiresAt { get; set; }
        public Guid InstallId { get; set; }
        public LicenseTier Tier { get; set; }

        /// <summary>
        /// The account's email as last seen, kept so the UI can show which account is
        /// signed in without a network round trip on every load. May be absent for tokens saved
        /// before this field existed.
        /// </summary>
        public string? Email { get; set; }
    }

    // The token set aside by `HoldUnsaved`, the refresh token it replaced, and the file it was set
    // aside for, guarded by `_unsavedGate`.
    private static readonly object _unsavedGate = new();
    private static TokenData? _unsaved;
    private static string? _unsavedOver;
    private static string? _unsavedFile;
}

/// <summary>
/// Serializes refreshes of the shared account file across processes.
/// </summary>
/// <remarks>
/// The lock is a lock file every holder keeps open exclusively for the whole refresh, so a process
/// that dies while it holds it releases it without any cleanup code having to run.
/// </remarks>
internal static class TokenRefreshLock
{
    // How long to wait for another process's refresh before refreshing without the lock.
    internal static TimeSpan WaitLimit { get; } = TimeSpan.FromSeconds(60);
    private static string LockFile => Path.Combine(AgentPaths.RootDir, "tokens.lock");

    // null when the lock file cannot be opened at all, or another process held it past
    // `WaitLimit`: the caller then refreshes without the lock rather than not at all.
    public static async Task<IDisposable?> AcquireAsync()
    {
        var deadline = DateTime.UtcNow + WaitLimit;
        var wait = TimeSpan.FromMilliseconds(25);

        while (true)
        {
            try
            {
                AgentPaths.EnsureRootDir();
                // FileShare.None makes any second open fail with an IOException, which is what
                // signals "held". The returned stream is the lock, and disposing it releases it.
                return new FileStream(LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                    bufferSize: 1, FileOptions.None);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access denied won't clear by waiting, so this gives up at once.
                AgentHost.LogError("TokenRefreshLock: couldn't open the token lock; refreshing without it", ex);
                return null;
            }
            catch (IOException ex)
            {
                // Every other IOException is also treated as "held" and retried until the
                // deadline.
                if (DateTime.UtcNow >= deadline)
                {
                    AgentHost.LogError("TokenRefreshLock: another process held the token lock too long; refreshing without it", ex);
                    return null;
                }
            }

            await Task.Delay(wait).ConfigureAwait(false);
            // Delays double while under 250 ms: 25, 50, 100 and 200 ms, then 400 ms for every
            // later try.
            if (wait < TimeSpan.FromMilliseconds(250)) wait += wait;
        }
    }
}
