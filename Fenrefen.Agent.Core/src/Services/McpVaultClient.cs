using System.Net.Http.Headers;
using System.Text.Json;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

public static class McpVaultClient
{
    private static Action<McpMyTools?>? MyToolsChanged;

    /// <summary>
    /// Bounded, so a stalled server cannot hold up the callers waiting on these reads.
    /// </summary>
    private static readonly HttpClient Http = new(new FenrefenAuthHandler()) { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Built on every access, so a change to BaseUrl applies to the next request.
    /// </summary>
    private static string Endpoint => ServerConfig.BaseUrl + "/mcp/assigned-servers";
    private static string MyToolsEndpoint => ServerConfig.BaseUrl + "/mcp/my-tools";

    /// <summary>
    /// Why the last <see cref="GetAssignedServersAsync"/> call failed: the status code and
    /// reason phrase, "an empty answer", "timed out" or the exception message. Null after a
    /// successful call or when signed out.
    /// </summary>
    public static string? LastAssignedServersError { get; private set; }

    /// <summary>
    /// Null when the vault could not be consulted — server error, network error or timeout.
    /// An empty list is NOT that: it is an authoritative "no servers assigned".
    /// </summary>
    public static async Task<List<McpVaultServer>?> GetAssignedServersAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Inside the try, so a NotSignedInException thrown while getting the token reaches the
            // signed-out branch.
            var token = await AuthTokenProvider.GetAccessTokenAsync().ConfigureAwait(false);

            using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // For example, "503 Service Unavailable".
                LastAssignedServersError = $"{(int)response.StatusCode} {response.ReasonPhrase}";
                return null;
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // A body of JSON null deserializes to null and is reported as an empty answer.
            // Malformed JSON throws and reaches the general catch with its message.
            var servers = JsonSerializer.Deserialize<List<McpVaultServer>>(json);
            LastAssignedServersError = servers is null ? "an empty answer" : null;
            return servers;
        }
        // signed out is AUTHORITATIVELY nothing assigned.
        catch (NotSignedInException)
        {
            LastAssignedServersError = null;
            // An empty list, not null, so callers treat it as authoritative and do not keep an
            // older assignment.
            return [];
        }
        catch (Exception ex)
        {
            // `HttpClient.Timeout` surfaces as TaskCanceledException — reported as "timed
            // out" rather than 'A task was canceled', which reads like a crash.
            LastAssignedServersError = ex is OperationCanceledException ? "timed out" : ex.Message;
            return null;
        }
    }

    /// <summary>
    /// The MY-tools manifest, or null on ANY failure. The caller treats null as "keep
    /// what is cached".
    /// </summary>
    public static async Task<McpMyTools?> GetMyToolsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Unlike the assigned-servers read, being signed out here also ends in null.
            var token = await AuthTokenProvider.GetAccessTokenAsync().ConfigureAwait(false);

            using var request = new HttpRequestMessage(HttpMethod.Get, MyToolsEndpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return ParseMyTools(json);
        }
        catch
        {
            return null;
        }
    }

    // Notifies subscribers of the new state; a failing subscriber is ignored.
    internal static void RaiseMyToolsChanged(McpMyTools? myTools)
    {
        // If one handler in a multicast delegate throws, the handlers after it in the invocation
        // list do not run.
        try { MyToolsChanged?.Invoke(myTools); }
        catch { }
    }

    /// <summary>
    /// A conditional read against the SAME my-tools manifest. The previous tag goes out as
    /// <c>If-None-Match</c>, so a 304 means unchanged and carries no body.
    ///
    /// A 200 returns the new tag (the response's <c>ETag</c>, else the manifest version) with
    /// the manifest; any failure returns <see cref="McpMyToolsCheck.Failed"/>.
    /// </summary>
    public static Task<McpMyToolsCheck> CheckMyToolsAsync(string? etag, CancellationToken cancellationToken) =>
        CheckMyToolsAsync(Http, MyToolsEndpoint, AuthTokenProvider.GetAccessTokenAsync, etag, cancellationToken);

    // Seam for unit tests: the HTTP client, URL and token source are passed in.
    internal static async Task<McpMyToolsCheck> CheckMyToolsAsync(
        HttpClient http, string url, Func<Task<string>> getToken, string? etag,
        CancellationToken cancellationToken)
    {
        // Cancellation stays live while waiting on the token provider.
        try
        {
            // WaitAsync stops waiting on cancellation, but it does not cancel the token task
            // itself.
            var token = await getToken().WaitAsync(cancellationToken).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (!string.IsNullOrEmpty(etag))
                request.Headers.TryAddWithoutValidation("If-None-Match", etag);

            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Checked before IsSuccessStatusCode because 304 is not a 2xx code and would otherwise
            // count as a failure.
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
                return McpMyToolsCheck.Unchanged;
            if (!response.IsSuccessStatusCode)
                return McpMyToolsCheck.Failed;

            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var manifest = ParseMyTools(body);
            // Without an ETag header, version "42" becomes "\"42\"", quoted like an ETag so it can
            // be sent back as If-None-Match.
            var tag = response.Headers.ETag?.Tag ?? (manifest?.Version is { Length: > 0 } v ? $"\"{v}\"" : null);
            // Changed needs both a manifest and a tag. Without a tag, the next check could not be
            // conditional.
            return manifest is null || tag is null ? McpMyToolsCheck.Failed
                : new McpMyToolsCheck(McpMyToolsCheckOutcome.Fresh, tag, manifest);
        }
        catch
        {
            return McpMyToolsCheck.Failed;
        }
    }

    /// <summary>
    /// Strict on purpose: any parse error returns null, so a half-read response keeps the
    /// cache instead of replacing it. An empty object ({}) parses — every member defaults.
    /// </summary>
    public static McpMyTools? ParseMyTools(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        // A body of JSON null also returns null. Only JsonException is caught here.
        try { return JsonSerializer.Deserialize<McpMyTools>(body); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Puts the assigned servers over the local defaults by NAME — an assigned server wins.
    /// <c>ServerSlug</c> is carried over unchanged.
    /// </summary>
    public static List<McpServerConfig> MergeWithLocal(List<McpServerConfig> local, List<McpVaultServer> vault)
    {
        // A copy, so the caller's list is never modified.
        var merged = new List<McpServerConfig>(local);
        if (vault is null || vault.Count == 0) return merged;

        foreach (var server in vault)
        {
            // Every assigned server is enabled, whatever a local entry with the same name said.
            var config = new McpServerConfig
            {
                Name = server.Name,
                Command = server.Command,
                Args = server.Args,
                Env = server.Env,
                Enabled = true,
                TransportType = server.TransportType,
                ServerSlug = server.ServerSlug,
            };
            // Names match ignoring case, and only the first match is replaced. A later vault
            // server with the same name replaces an earlier one.
            var existing = merged.FindIndex(s => string.Equals(s.Name, server.Name, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0) merged[existing] = config; else merged.Add(config);
        }
        return merged;
    }

}
