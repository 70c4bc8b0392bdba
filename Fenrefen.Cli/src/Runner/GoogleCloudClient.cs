using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenrefen.Cli.Runner;

/// <summary>
/// An API call against Google Cloud did not succeed.
/// </summary>
public sealed class GoogleCloudException : Exception
{
    public GoogleCloudException(int status, string message) : base($"{status}: {message}")
    {
        Status = status;
    }

    public int Status { get; }
}

/// <summary>
/// The small Google Cloud surface the dispatcher shares with the worker: authenticated
/// JSON calls, and reads from Secret Manager. The credential is the runner identity's
/// metadata-server token, so inside Cloud Run nothing has to be configured; a token in
/// GOOGLE_OAUTH_ACCESS_TOKEN wins when set.
/// </summary>
public sealed class GoogleCloudClient : IDisposable
{
    private const string MetadataUrl =
        "http://metadata.google.internal/computeMetadata/v1/";

    private readonly HttpClient _http;
    private readonly Func<CancellationToken, Task<(string Token, DateTime ExpiresUtc)>> _token;
    private (string Token, DateTime ExpiresUtc)? _cached;

    public GoogleCloudClient(
        HttpMessageHandler? handler = null,
        Func<CancellationToken, Task<(string Token, DateTime ExpiresUtc)>>? token = null)
    {
        // handler is for tests only -- production callers pass null for a default client.
        _http = handler is null
            ? new HttpClient()
            : new HttpClient(handler, disposeHandler: false);
        // Thirty seconds bounds every call, the metadata token request included.
        _http.Timeout = TimeSpan.FromSeconds(30);
        _token = token ?? MetadataTokenAsync;
    }

    public async Task<JsonNode?> SendAsync(
        HttpMethod method, string url, JsonNode? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, Endpoint(url));
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", await TokenAsync(cancellationToken));
        if (body is not null)
        {
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }

        using var response = await _http.SendAsync(request, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        JsonNode? json = null;
        try
        {
            // An empty success body returns null.
            json = text.Length == 0 ? null : JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            // Error pages are not JSON; the status line is the contract.
        }
        if (!response.IsSuccessStatusCode)
        {
            // Google's error envelope carries the text under error.message; otherwise the raw body
            // is used, cut to 300 characters.
            var message = json?["error"]?["message"]?.GetValue<string>() ?? text;
            throw new GoogleCloudException(
                (int)response.StatusCode, message.Length > 300 ? message[..300] : message);
        }
        return json;
    }

    /// <summary>
    /// The gcloud endpoint overrides ($CLOUDSDK_API_ENDPOINT_OVERRIDES_RUN,
    /// $CLOUDSDK_API_ENDPOINT_OVERRIDES_SECRETMANAGER) take the place of a *.googleapis.com host.
    /// </summary>
    internal static string Endpoint(string url)
    {
        var uri = new Uri(url);
        var service = uri.Host.EndsWith(".googleapis.com", StringComparison.Ordinal) ? uri.Host.Split('.')[0].ToUpperInvariant() : null;
        return service is not null && Environment.GetEnvironmentVariable("CLOUDSDK_API_ENDPOINT_OVERRIDES_" + service) is { Length: > 0 } over
            ? over.TrimEnd('/') + uri.PathAndQuery : url;
    }

    private async Task<string> TokenAsync(CancellationToken cancellationToken)
    {
        // A cached token is replaced once it has five minutes or less left, so it does not lapse
        // during a request.
        if (_cached is { } cached && cached.ExpiresUtc > DateTime.UtcNow.AddMinutes(5))
        {
            return cached.Token;
        }
        _cached = await _token(cancellationToken);
        return _cached.Value.Token;
    }

    private async Task<(string Token, DateTime ExpiresUtc)> MetadataTokenAsync(
        CancellationToken cancellationToken)
    {
        var environment = Environment.GetEnvironmentVariable("GOOGLE_OAUTH_ACCESS_TOKEN");
        if (!string.IsNullOrEmpty(environment))
        {
            // The real lifetime of an environment token is unknown; it is taken as 30 minutes, so
            // it is re-read after about 25.
            return (environment, DateTime.UtcNow.AddMinutes(30));
        }

        // $GCE_METADATA_HOST names another metadata server, as Google's own libraries allow.
        using var request = new HttpRequestMessage(HttpMethod.Get,
            (Environment.GetEnvironmentVariable("GCE_METADATA_HOST") is { Length: > 0 } host
                ? $"http://{host}/computeMetadata/v1/" : MetadataUrl) + "instance/service-accounts/default/token");
        // The metadata server refuses token requests without this header.
        request.Headers.Add("Metadata-Flavor", "Google");
        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken))!;
        return (json["access_token"]!.GetValue<string>(),
            DateTime.UtcNow.AddSeconds(json["expires_in"]?.GetValue<int>() ?? 300));
    }

    public async Task<string> AccessSecretAsync(string version, CancellationToken cancellationToken)
    {
        // version is the resource path after v1/, e.g. projects/p/secrets/s/versions/latest.
        var json = await SendAsync(HttpMethod.Get,
            "https://secretmanager.googleapis.com/v1/" + version + ":access", null, cancellationToken);
        var data = json?["payload"]?["data"]?.GetValue<string>();
        if (data is null)
        {
            throw new InvalidOperationException("The job's secret has no value.");
        }
        // payload.data arrives base64-encoded; the secret is read as UTF-8 text.
        return Encoding.UTF8.GetString(Convert.FromBase64String(data));
    }

    /// <summary>
    /// A handler passed in is not disposed with the client.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
