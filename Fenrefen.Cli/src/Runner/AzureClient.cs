using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Spectre.Console.Cli;

namespace Fenrefen.Cli.Runner;

/// <summary>An error from an Azure REST call (the <c>error.code</c>/<c>error.message</c> of a
/// failed response).</summary>
public sealed class AzureException(int status, string code, string message)
    : Exception($"{status} {code}: {message}")
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>A minimal Azure REST client — the runner calls the REST APIs directly
/// with a managed identity's token.</summary>
public sealed class AzureClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly Func<string, CancellationToken, Task<(string Token, DateTime Expiry)>> _token;
    /// <summary>
    /// Tokens are keyed by resource because a token is only accepted by the audience it was issued
    /// for.
    /// </summary>
    private readonly Dictionary<string, (string Token, DateTime Expiry)> _cached = new();

    public AzureClient(HttpMessageHandler? handler = null,
        Func<string, CancellationToken, Task<(string Token, DateTime Expiry)>>? token = null)
    {
        // A passed handler stays owned by the caller.
        _http = handler is null ? new() : new(handler, false);
        _http.Timeout = TimeSpan.FromSeconds(30);
        _token = token ?? ManagedIdentityTokenAsync;
    }

    public const string Management = "https://management.azure.com/";
    public const string Vault = "https://vault.azure.net";

    /// <summary>Sends an authorized JSON request and returns its JSON response (null for an empty
    /// body), throwing <see cref="AzureException"/> for an error response.</summary>
    public async Task<JsonNode?> SendAsync(HttpMethod method, string url, string resource, JsonNode? body,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, url);
        // The resource picks the token audience, for example Management or Vault.
        request.Headers.Authorization = new("Bearer", await TokenAsync(resource, cancellationToken));
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        JsonNode? json = null;
        try { json = responseBody.Length == 0 ? null : JsonNode.Parse(responseBody); }
        catch (System.Text.Json.JsonException) { }
        if (response.IsSuccessStatusCode) return json;
        var error = json?["error"];
        var message = error?["message"]?.GetValue<string>() ?? responseBody;
        throw new AzureException(
            (int)response.StatusCode, error?["code"]?.GetValue<string>() ?? response.StatusCode.ToString(),
            message.Length > 300 ? message[..300] : message);
    }

    private async Task<string> TokenAsync(string resource, CancellationToken cancellationToken)
    {
        // The lock cannot span the await. Concurrent misses each fetch a token, and the later
        // write wins.
        lock (_cached)
            if (_cached.TryGetValue(resource, out var entry) && entry.Expiry > DateTime.UtcNow.AddMinutes(5))
                return entry.Token;
        var resolved = await _token(resource, cancellationToken);
        lock (_cached) _cached[resource] = resolved;
        return resolved.Token;
    }

    /// <summary>The managed identity's token — from <c>$IDENTITY_ENDPOINT</c> when the platform
    /// runs the endpoint, else from the instance metadata endpoint, honoring
    /// <c>$AZURE_CLIENT_ID</c> for an identity with several assigned.</summary>
    private async Task<(string Token, DateTime Expiry)> ManagedIdentityTokenAsync(string resource, CancellationToken cancellationToken)
    {
        var clientId = Environment.GetEnvironmentVariable("AZURE_CLIENT_ID");
        var clientParam = string.IsNullOrEmpty(clientId) ? string.Empty : "&client_id=" + Uri.EscapeDataString(clientId);
        HttpRequestMessage request;
        // Both variables are needed, otherwise the instance metadata endpoint is used.
        if (Environment.GetEnvironmentVariable("IDENTITY_ENDPOINT") is { Length: > 0 } endpoint
            && Environment.GetEnvironmentVariable("IDENTITY_HEADER") is { Length: > 0 } header)
        {
            request = new(HttpMethod.Get, endpoint + "?api-version=2019-08-01&resource=" + Uri.EscapeDataString(resource) + clientParam);
            // This API version authenticates with X-IDENTITY-HEADER, while the metadata endpoint
            // below requires "Metadata: true".
            request.Headers.Add("X-IDENTITY-HEADER", header);
        }
        else
        {
            request = new(HttpMethod.Get, "http://169.254.169.254/metadata/identity/oauth2/token?api-version=2018-02-01&resource=" + Uri.EscapeDataString(resource) + clientParam);
            request.Headers.Add("Metadata", "true");
        }
        using (request)
        using (var response = await _http.SendAsync(request, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken))!;
            // ToString reads expires_on whether it arrives as a JSON string or a number. A missing
            // or non-numeric value falls back to 30 minutes.
            var expiry = json["expires_on"] is { } expiresOn && long.TryParse(expiresOn.ToString(), out var seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime
                : DateTime.UtcNow.AddMinutes(30);
            // A response without access_token throws here.
            return (json["access_token"]!.GetValue<string>(), expiry);
        }
    }

    /// <summary>Reads a Key Vault secret's value.</summary>
    public async Task<string> GetSecretAsync(string secretId, CancellationToken cancellationToken)
    {
        var json = await SendAsync(
            HttpMethod.Get, secretId.TrimEnd('/') + "?api-version=7.4", Vault, null, cancellationToken);
        return json?["value"]?.GetValue<string>()
            ?? throw new InvalidOperationException("The job's secret has no value.");
    }

    /// <summary>GETs <paramref name="url"/> every <paramref name="every"/> until <paramref name="done"/> makes
    /// something of the answer; a call that fails on the way (a blip in ARM) counts as a late poll.</summary>
    public static async Task<T> PollJsonAsync<T>(AzureClient client, string url, string resource,
        Func<JsonNode?, T?> done, TimeSpan every, CancellationToken cancellationToken) where T : class
    {
        while (true)
        {
            try
            {
                if (done(await client.SendAsync(HttpMethod.Get, url, resource, null, cancellationToken)) is { } result)
                    return result;
            }
            catch (HttpRequestException) when (!cancellationToken.IsCancellationRequested) { }
            await Task.Delay(every, cancellationToken);
        }
    }

    /// <summary>The node at a dotted path ("properties.status"), or null where a step is missing.</summary>
    public static JsonNode? JsonPath(JsonNode? node, string path) =>
        path.Split('.').Aggregate(node, (current, step) => current is JsonObject o ? o[step] : null);

    public void Dispose() => _http.Dispose();
}
