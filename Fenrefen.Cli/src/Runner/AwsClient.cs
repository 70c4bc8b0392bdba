/*
 * Calls AWS services over their JSON protocol, signing each POST with Signature Version 4, and
 * reads a Secrets Manager secret on top of that. CallAsync resolves the endpoint, fetches
 * credentials through a cache, builds the headers once, and uses that same dictionary both for
 * Sign and for the outgoing request, so the signed values and the sent values match. Credentials
 * come from an injected provider or the default chain, which tries environment variables, then a
 * container credentials URI, then the EC2 instance metadata service. The clock delegate drives the
 * date header, the signature and the cache's expiry check together.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Spectre.Console.Cli;

namespace Fenrefen.Cli.Runner;

/// <summary>A small SigV4-signed AWS client over the SDKs' JSON protocol — every supported
/// service speaks it as <c>POST /</c> with an <c>X-Amz-Target</c> header. Credentials come from
/// the SDKs' own chain: the environment, the ECS task role, then (self-hosted) the EC2 instance
/// profile.</summary>
public sealed class AwsClient : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// Credential provider, called only when the cache is empty or near expiry.
    /// </summary>
    private readonly Func<CancellationToken, Task<AwsCredentials>> _credentials;
    /// <summary>
    /// Injectable UTC clock, so signing and expiry checks can be tested against a fixed time.
    /// </summary>
    private readonly Func<DateTime> _now;
    /// <summary>
    /// Last resolved credentials, reused across calls on this instance.
    /// </summary>
    private AwsCredentials? _cached;

    public AwsClient(
        string region, HttpMessageHandler? handler = null,
        Func<CancellationToken, Task<AwsCredentials>>? credentials = null, Func<DateTime>? now = null)
    {
        Region = region;
        // Passing false leaves the handler owned by the caller, so Dispose releases only the
        // HttpClient.
        _http = handler is null ? new() : new(handler, false);
        _http.Timeout = TimeSpan.FromSeconds(30);
        _now = now ?? (() => DateTime.UtcNow);
        // The default chain reuses this client's HttpClient, so metadata lookups share its
        // 30-second timeout.
        _credentials = credentials ?? (c => DefaultCredentialsAsync(_http, c));
    }

    public string Region { get; }

    /// <summary>The region the SDKs would use — <c>$AWS_REGION</c>, then <c>$AWS_DEFAULT_REGION</c>.</summary>
    public static string? RegionFromEnvironment() =>
        Environment.GetEnvironmentVariable("AWS_REGION") is { Length: > 0 } region
        ? region : Environment.GetEnvironmentVariable("AWS_DEFAULT_REGION") is { Length: > 0 } d ? d : null;

    /// <summary>POSTs a JSON body to an action's endpoint and returns the JSON response (null for
    /// an empty body), throwing <see cref="AwsException"/> on an error response.</summary>
    public async Task<JsonNode?> CallAsync(
        string service, string targetPrefix, string action, JsonObject body, CancellationToken cancellationToken)
    {
        var endpoint = Endpoint(service);
        var payload = body.ToJsonString();
        var credentials = await CredentialsAsync(cancellationToken);
        var now = _now();
        // Keys are lowercase and ordinally sorted, as SigV4 canonical headers require, and every
        // entry here is signed.
        var headers = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["content-type"] = "application/x-amz-json-1.1",
            ["host"] = endpoint.Authority,
            ["x-amz-date"] = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture),
            ["x-amz-target"] = targetPrefix + "." + action,
        };
        // Temporary credentials must send their session token as a signed header, or AWS rejects
        // the signature.
        if (credentials.SessionToken is not null)
            headers["x-amz-security-token"] = credentials.SessionToken;
        // Path is always "/" and the query empty, because every action is a POST to the service
        // root.
        var authorization = Sign("POST", "/", string.Empty, headers, payload, credentials, Region, service, now);

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        // Host is set by HttpClient from the URI, and content-type belongs on the content, so both
        // are skipped here even though they were signed.
        foreach (var (header, value) in headers)
            if (header is not ("host" or "content-type"))
                request.Headers.TryAddWithoutValidation(header, value);
        request.Headers.TryAddWithoutValidation("Authorization", authorization);
        request.Content = new StringContent(payload, Encoding.UTF8);
        // Replaces the "text/plain; charset=utf-8" that StringContent sets, so the sent
        // content-type matches the signed value exactly.
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-amz-json-1.1");

        using var response = await _http.SendAsync(request, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        JsonNode? json = null;
        // A body that isn't JSON is treated as null, so an error still throws AwsException with
        // the raw text as its message, and a success returns null.
        try { json = responseBody.Length == 0 ? null : JsonNode.Parse(responseBody); }
        catch (JsonException) { }
        if (response.IsSuccessStatusCode) return json;

        string Code()
        {
            // `__type` carries the exception name, possibly after a `#`-separated prefix.
            var type = json?["__type"]?.GetValue<string>() ?? response.StatusCode.ToString();
            // Keeps only the text after the last '#', so "a#b#Name" gives "Name". With no __type
            // the status name is used, such as "BadRequest".
            return type.Split('#').Last();
        }
        string Message()
        {
            var message = (json?["message"] ?? json?["Message"])?.GetValue<string>() ?? responseBody;
            // Messages are cut to 300 characters, so a large error page stays readable.
            return message.Length > 300 ? message[..300] : message;
        }
        throw new AwsException(Code(), Message());
    }

    /// <summary>The service's endpoint — the SDKs' custom-endpoint env vars (<c>$AWS_ENDPOINT_URL</c>,
    /// <c>$AWS_ENDPOINT_URL_SECRETS_MANAGER</c>) take precedence.</summary>
    internal Uri Endpoint(string service)
    {
        // Secrets Manager maps to an underscored name; any other service is upper-cased, so "logs"
        // reads AWS_ENDPOINT_URL_LOGS.
        var specific = "AWS_ENDPOINT_URL_" + (service == "secretsmanager" ? "SECRETS_MANAGER" : service.ToUpperInvariant());
        var endpoint = Environment.GetEnvironmentVariable(specific) ?? Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL");
        return new(string.IsNullOrEmpty(endpoint) ? $"https://{service}.{Region}.amazonaws.com/" : endpoint.TrimEnd('/') + "/");
    }

    private async Task<AwsCredentials> CredentialsAsync(CancellationToken cancellationToken)
    {
        // Refresh five minutes before a provider's expiry so the signed request outlives the call;
        // credentials without an expiry are kept.
        if (_cached is { } cached && (cached.Expiration is not { } expiration || expiration > _now().AddMinutes(5)))
            return cached;
        var resolved = await _credentials(cancellationToken);
        // Caches and returns in one step; a failing provider leaves the previous entry in place.
        return _cached = resolved;
    }

    /// <summary>The SigV4 <c>Authorization</c> header value for a request
    /// (<c>AWS4-HMAC-SHA256 Credential=...</c>) — a pure function over the inputs.</summary>
    internal static string Sign(
        string method, string path, string query, IReadOnlyDictionary<string, string> headers,
        string payload, AwsCredentials credentials, string region, string service, DateTime now)
    {
        var date = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var stamp = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        // Both the canonical header block and the SignedHeaders list come from this single
        // ordering, and a mismatch between them would break the signature.
        var sorted = headers.OrderBy(h => h.Key, StringComparer.Ordinal).ToList();
        var canonicalHeaders = string.Concat(sorted.Select(h => h.Key + ":" + h.Value.Trim() + "\n"));
        var signedHeaders = string.Join(';', sorted.Select(h => h.Key));
        var canonicalRequest =
            $"{method}\n{path}\n{query}\n{canonicalHeaders}\n{signedHeaders}\n{Hex(SHA256.HashData(Encoding.UTF8.GetBytes(payload)))}";
        // For region eu-west-1 and service secretsmanager this gives
        // "yyyyMMdd/eu-west-1/secretsmanager/aws4_request".
        var scope = $"{date}/{region}/{service}/aws4_request";
        var stringToSign =
            $"AWS4-HMAC-SHA256\n{stamp}\n{scope}\n{Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)))}";
        // The four inner HMACs derive the signing key from the date, region, service and
        // terminator, in that order; the outer HMAC signs stringToSign itself.
        var signing = Hmac(Hmac(Hmac(Hmac(Hmac(
            Encoding.UTF8.GetBytes("AWS4" + credentials.SecretAccessKey), date), region), service), "aws4_request"), stringToSign);
        return $"AWS4-HMAC-SHA256 Credential={credentials.AccessKeyId}/{scope}, SignedHeaders={signedHeaders}, Signature={Hex(signing)}";
    }

    private static byte[] Hmac(byte[] key, string data) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data));
    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>The default chain: the environment, the ECS/App Runner task role
    /// (<c>$AWS_CONTAINER_CREDENTIALS_RELATIVE_URI</c>/<c>$FULL_URI</c>), then (self-hosted) the
    /// EC2 instance profile via IMDSv2.</summary>
    private static async Task<AwsCredentials> DefaultCredentialsAsync(HttpClient http, CancellationToken cancellationToken)
    {
        // Both variables must be non-empty; with just one set, the chain moves on to the container
        // source.
        if (Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID") is { Length: > 0 } id
            && Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY") is { Length: > 0 } secret)
        {
            return new(id, secret, Environment.GetEnvironmentVariable("AWS_SESSION_TOKEN") is { Length: > 0 } token ? token : null, null);
        }

        string? container = null;
        // The relative URI wins when both container variables are set.
        if (Environment.GetEnvironmentVariable("AWS_CONTAINER_CREDENTIALS_RELATIVE_URI") is { Length: > 0 } relative)
            container = "http://169.254.170.2" + relative;
        else if (Environment.GetEnvironmentVariable("AWS_CONTAINER_CREDENTIALS_FULL_URI") is { Length: > 0 } full)
            container = full;
        if (container is not null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, container);
            // The token file is read on each fetch and trimmed, so a trailing newline is never
            // sent, and it takes precedence over the inline token.
            if (Environment.GetEnvironmentVariable("AWS_CONTAINER_AUTHORIZATION_TOKEN_FILE") is { Length: > 0 } tokenFile)
            {
                var authorization = (await File.ReadAllTextAsync(tokenFile, cancellationToken)).Trim();
                if (!string.IsNullOrEmpty(authorization))
                    request.Headers.TryAddWithoutValidation("Authorization", authorization);
            }
            else if (Environment.GetEnvironmentVariable("AWS_CONTAINER_AUTHORIZATION_TOKEN") is { Length: > 0 } authorization)
                request.Headers.TryAddWithoutValidation("Authorization", authorization);
            using var response = await http.SendAsync(request, cancellationToken);
            // A failed container fetch throws here and never falls back to instance metadata.
            response.EnsureSuccessStatusCode();
            return ParseCredentials(await response.Content.ReadAsStringAsync(cancellationToken));
        }

        // Self-hosted: the instance profile over IMDSv2.
        using var tokenRequest = new HttpRequestMessage(HttpMethod.Put, "http://169.254.169.254/latest/api/token");
        // IMDSv2 first needs a session token from a PUT, here with a lifetime of 21600 seconds
        // (six hours); later GETs must present it.
        tokenRequest.Headers.TryAddWithoutValidation("X-aws-ec2-metadata-token-ttl-seconds", "21600");
        using var tokenResponse = await http.SendAsync(tokenRequest, cancellationToken);
        tokenResponse.EnsureSuccessStatusCode();
        var imdsToken = await tokenResponse.Content.ReadAsStringAsync(cancellationToken);
        async Task<string> Imds(string path)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "http://169.254.169.254/latest/" + path);
            request.Headers.TryAddWithoutValidation("X-aws-ec2-metadata-token", imdsToken);
            using var response = await http.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(cancellationToken);
        }
        // The listing holds one role name per line, and the first non-empty line is used.
        var role = (await Imds("meta-data/iam/security-credentials/")).Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
            ?? throw new InvalidOperationException("This instance has no IAM role.");
        // Trimming removes any stray whitespace, such as a carriage return, before the name goes
        // into the path.
        return ParseCredentials(await Imds("meta-data/iam/security-credentials/" + role.Trim()));
    }

    /// <summary>A credential-provider response: <c>AccessKeyId</c>/<c>SecretAccessKey</c>/
    /// <c>Token</c> (or <c>SessionToken</c>)/<c>Expiration</c>.</summary>
    internal static AwsCredentials ParseCredentials(string json)
    {
        var parsed = JsonNode.Parse(json) ?? throw new InvalidOperationException("Empty AWS credentials.");
        // Times are read as UTC. A response without Expiration yields null, and CredentialsAsync
        // then keeps those credentials forever.
        var expiration = parsed["Expiration"]?.GetValue<string>() is { } raw
            ? (DateTime?)DateTime.Parse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal) : null;
        return new(
            parsed["AccessKeyId"]?.GetValue<string>() ?? throw new InvalidOperationException("No AccessKeyId in the AWS credentials."),
            parsed["SecretAccessKey"]?.GetValue<string>() ?? throw new InvalidOperationException("No SecretAccessKey in the AWS credentials."),
            parsed["Token"]?.GetValue<string>() ?? parsed["SessionToken"]?.GetValue<string>(),
            expiration);
    }

    /// <summary>
    /// Disposes only the HttpClient; an injected handler stays with its owner.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

/// <summary>AWS Secrets Manager — the runner's job-secret store under AWS.</summary>
public static class AwsSecrets
{
    /// <summary>Reads a secret's string value, signing with the client's region and credentials
    /// (<c>$AWS_REGION</c>).</summary>
    public static async Task<string> GetSecretStringAsync(string secretId, CancellationToken cancellationToken)
    {
        // No endpoint or signing can happen without a region, so a missing one fails before any
        // network call.
        var region = AwsClient.RegionFromEnvironment() ?? throw new InvalidOperationException("$AWS_REGION isn't set.");
        // A new client per read means credentials are resolved again for every secret.
        using var aws = new AwsClient(region);
        // The target prefix and action combine into the header "secretsmanager.GetSecretValue".
        var response = await aws.CallAsync("secretsmanager", "secretsmanager", "GetSecretValue",
            new() { ["SecretId"] = secretId }, cancellationToken);
        // A binary-only secret or an empty response has no SecretString, and both end in this
        // exception.
        return response?["SecretString"]?.GetValue<string>()
            ?? throw new InvalidOperationException("The job's secret has no value.");
    }
}
