using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Fenrefen.Agent.Core.Services.Plugins;

/// <summary>
/// The headers a marketplace or plugin source sends - those a settings file or a helper command names,
/// and the command itself - and the commands both read from.
/// </summary>
internal static class PluginHeaders
{
    // How long a helper's answer for the same source and command is reused before the helper runs again.
    internal static readonly TimeSpan MarketplaceHelperReuse = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The token characters a header name allows; a space, colon or empty name doesn't match.
    /// </summary>
    private static readonly Regex HeaderName = new("^[!#$%&'*+.^_`|~0-9A-Za-z-]+$", RegexOptions.Compiled);

    // Headers that say where the request goes or how it's routed, rather than who's asking. `Host` in
    // particular overrides the request URI's own host.
    private static readonly HashSet<string> RoutingHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host", "Cookie", "Cookie2", "Forwarded", "Via",
        "X-Real-IP", "X-Client-IP", "True-Client-IP", "CF-Connecting-IP",
        "X-Original-URL", "X-Rewrite-URL", "X-Host", "X-HTTP-Method-Override", "X-HTTP-Method", "X-Method-Override",
        "Connection", "Keep-Alive", "Transfer-Encoding", "TE", "Trailer", "Upgrade", "Content-Length",
        "Origin", "Referer", "User-Agent"
    };

    // The variables that hold a credential rather than name one.
    private static readonly HashSet<string> CredentialVariables = new(StringComparer.Ordinal)
    {
        "ANTHROPIC_CUSTOM_HEADERS", "OTEL_EXPORTER_OTLP_HEADERS", "OTEL_EXPORTER_OTLP_TRACES_HEADERS",
        "OTEL_EXPORTER_OTLP_METRICS_HEADERS", "OTEL_EXPORTER_OTLP_LOGS_HEADERS",
        "AWS_BEARER_TOKEN_BEDROCK", "GOOGLE_APPLICATION_CREDENTIALS", "AZURE_CLIENT_CERTIFICATE_PATH",
        "NPM_CONFIG__PASSWORD", "PGPASSFILE", "DATABASE_URL"
    };

    /// <summary>
    /// Whether a header with this name is one a request's routing carries rather than identifies the sender
    /// with - dropped from a helper's headers when routing headers are to be left out.
    /// </summary>
    internal static bool IsRoutingHeader(string name)
        => RoutingHeaders.Contains(name) || name.StartsWith("X-Forwarded-", StringComparison.OrdinalIgnoreCase)
                                         || name.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Why a header can't be sent: its name isn't a valid header name, or its value has a line break in it.
    /// </summary>
    internal static string? HeaderProblem(string name, string value)
    {
        if (!HeaderName.IsMatch(name)) return $"\"{name}\" isn't a header name";

        // A line break would end the request the header is joined into: text after it would be read as the
        // next header, or as the request itself.
        return value.IndexOfAny(['\r', '\n', '\0']) >= 0
            ? $"the {name} header's value has a line break in it"
            : null;
    }

    /// <summary>
    /// Reads a JSON object of header names and string values. A missing or null value is no headers at all.
    /// </summary>
    internal static (Dictionary<string, string>?, string?) Read(JsonElement? value, string what, bool dropRouting)
    {
        // No headers and no problem; an empty object instead gives an empty dictionary.
        if (value is null || value.Value.ValueKind == JsonValueKind.Null) return (null, null);

        var element = value.Value;
        if (element.ValueKind != JsonValueKind.Object)
            return (null, $"{what}'s \"headers\" isn't an object of header names and values");

        // Names are compared ignoring case, so a later "x-api" replaces an earlier "X-Api" and
        // only one is sent.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in element.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.String)
                return (null, $"{what}'s \"headers\" has a value that isn't a string ({property.Name})");
            // Checked before routing headers are dropped, so a bad routing header still fails the
            // whole object rather than being skipped.
            if (HeaderProblem(property.Name, property.Value.GetString()!) is { } problem)
                return (null, $"{what}'s \"headers\": {problem}");
            if (!dropRouting || !IsRoutingHeader(property.Name))
                headers[property.Name] = property.Value.GetString()!;
        }

        return (headers, null);
    }

    /// <summary>Why a helper command can't be run, as a reason to show: at most 500 printable ASCII characters.</summary>
    internal static string? CommandProblem(string command)
        => string.IsNullOrWhiteSpace(command) || command.Length > 500
            || command.Any(c => c is < ' ' or > '~') || command.Contains("    ", StringComparison.Ordinal)
                ? "must be printable ASCII, at most 500 characters, with no run of four spaces"
                : null;

    /// <summary>A variable whose name says it holds a credential rather than names one - decided by the name,
    /// not the value.</summary>
    /// <remarks>Not <c>GIT_CONFIG_KEY_n</c>: with <c>GIT_CONFIG_COUNT</c> that variable names a git config key,
    /// not a credential, even though its name contains <c>KEY</c>.</remarks>
    internal static bool LooksLikeCredential(string name)
    {
        // Anchored, so only a numeric suffix is exempt: GIT_CONFIG_KEY_0 is kept, GIT_CONFIG_KEY_A
        // falls through and is dropped for containing KEY.
        if (Regex.IsMatch(name, @"^GIT_CONFIG_KEY_\d+$")) return false;

        // Upper-cased first, so "github_token" matches; CredentialVariables is compared against
        // this upper-cased name, so its entries have to be upper case.
        var n = name.ToUpperInvariant();
        return n.Contains("TOKEN", StringComparison.Ordinal) || n.Contains("SECRET", StringComparison.Ordinal)
            || n.Contains("PASSWORD", StringComparison.Ordinal) || n.Contains("KEY", StringComparison.Ordinal)
            || n.Contains("AUTH", StringComparison.Ordinal) || CredentialVariables.Contains(n);
    }

    /// <summary>
    /// Runs a helper and reads the JSON object of header names and values it prints. With
    /// <paramref name="withoutCredentials"/> the variables that look like credentials are left out of its
    /// environment; <paramref name="variables"/> are set on top of it.
    /// </summary>
    internal static async Task<(Dictionary<string, string>? Headers, string? Problem)> RunHelperAsync(
        string command, IReadOnlyDictionary<string, string> variables, bool withoutCredentials,
        bool dropRouting, string what, CancellationToken ct)
    {
        if (CommandProblem(command) is { } c) return (null, $"{what}'s headersHelper {c}");

        var dir = AgentPaths.RootDir;
        try { Directory.CreateDirectory(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, $"{what}'s headersHelper couldn't run: {ex.Message}");
        }

        // /d skips cmd's AutoRun commands; /s makes cmd strip only the outer quotes of the command
        // after /c. Elsewhere the command goes to /bin/sh -c as one argument.
        var (exitCode, output, errorOutput) = await PluginSources.RunAsync(OperatingSystem.IsWindows() ? Path.Combine(Environment.SystemDirectory, "cmd.exe") : "/bin/sh",
            OperatingSystem.IsWindows() ? ["/d", "/s", "/c", command] : ["-c", command], dir, TimeSpan.FromSeconds(10), ct, raw: OperatingSystem.IsWindows(),
            configure: start =>
            {
                // Credentials are removed before the variables are set, so a given variable is
                // always present even if its name looks like a credential.
                if (withoutCredentials)
                    foreach (var k in start.Environment.Keys.Where(LooksLikeCredential).ToList())
                        start.Environment.Remove(k);
                foreach (var (k, v) in variables)
                    start.Environment[k] = v;
            }).ConfigureAwait(false);
        if (exitCode is null) return (null, $"{what}'s headersHelper didn't finish within 10 s");
        if (exitCode != 0)
        {
            // The last non-empty line of the helper's error output, trimmed so a trailing \r from
            // CRLF output isn't shown.
            var last = errorOutput.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
            return (null, $"{what}'s headersHelper exited with {exitCode}{(last is null ? "" : ": " + last)}");
        }

        try
        {
            // Empty or whitespace-only output becomes "", which Parse rejects with a JsonException
            // like any other non-JSON output.
            using var json = JsonDocument.Parse(output.Trim());
            var (parsed, problem) = Read(json.RootElement.Clone(), $"{what}'s headersHelper", dropRouting);
            // The helper prints the object itself, not a "headers" property, so its messages speak
            // of the output instead.
            if (problem is not null) return (null, problem.Replace("\"headers\"", "output", StringComparison.Ordinal));
            // Read gives null headers only when the output is JSON null, so a helper printing
            // "null" adds no headers and isn't an error.
            return (parsed ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), null);
        }
        catch (JsonException)
        {
            return (null, $"{what}'s headersHelper didn't print a JSON object of header names and values");
        }
    }

    // How a helper's answer is kept between runs, keyed on the source's URL and the command.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string,
        (DateTime At, Dictionary<string, string> Headers)> MarketplaceHelperRuns =
            new(StringComparer.Ordinal);

    /// <summary>
    /// The headers a marketplace source has to be sent for this request: the ones its settings file names, then
    /// whatever its headersHelper prints on top.
    /// </summary>
    /// <remarks>Headers are only sent over https, and a helper isn't run when the managed policy disables
    /// command sources.</remarks>
    internal static async Task<(Dictionary<string, string>? Headers, string? Problem)> ForMarketplaceAsync(
        MarketplaceSource source, string? name, CancellationToken ct)
    {
        // Only url sources take headers; any other kind gets none and no problem.
        if (source.Kind != "url") return (null, null);

        // A copy with a case-insensitive comparer, so Merge can write into it without changing
        // source.Headers.
        var fromFile = new Dictionary<string, string>(
            source.Headers ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        var what = name ?? source.Location;
        // This comes before the helper, so a helper never runs for a source that isn't https.
        if (fromFile.Count > 0 || source.HeadersHelper is not null)
            if (!source.Location.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return (null, $"{what} has headers, which are sent only over https, and its URL starts with http://");

        if (source.HeadersHelper is not { Length: > 0 } command)
            return (fromFile.Count > 0 ? fromFile : null, null);

        // Checked before the cache, so an answer saved earlier isn't used once the policy disables
        // command sources.
        if (PluginPolicy.Current is { CommandSourcesDisabled: true } policy)
            return (null, $"{what} gets its headers from a command (headersHelper), which your organization's managed settings don't allow ({policy.CommandSourcesReason}).");

        // Keyed on the url and the command both, so a changed command or url runs the helper again.
        var key = $"{source.Location}\n{command}";
        // The window is inclusive: an answer saved at 12:00:00 is still reused at 12:01:00
        // exactly.
        if (MarketplaceHelperRuns.TryGetValue(key, out var saved) && DateTime.UtcNow - saved.At <= MarketplaceHelperReuse)
            return Merge(fromFile, saved.Headers);

        var variables = new Dictionary<string, string> { ["CLAUDE_CODE_MARKETPLACE_URL"] = source.Location };
        if (name is not null) variables["CLAUDE_CODE_MARKETPLACE_NAME"] = name;
        var (fromHelper, problem) = await RunHelperAsync(command, variables, withoutCredentials: false,
            dropRouting: false, what, ct).ConfigureAwait(false);
        // A failed run isn't cached, so the next request runs the helper again.
        if (fromHelper is null) return (null, problem);
        // The dictionary is cached before Merge, and Merge writes into fromFile, so file headers
        // never end up in a cached answer.
        MarketplaceHelperRuns[key] = (DateTime.UtcNow, fromHelper);
        return Merge(fromFile, fromHelper);

        static (Dictionary<string, string>?, string?) Merge(Dictionary<string, string> from,
            Dictionary<string, string> helper)
        {
            // Helper values win on a name both give, matched ignoring case; the key keeps the
            // file's spelling, so file "X-Api: a" and helper "x-api: b" send "X-Api: b".
            foreach (var (k, v) in helper) from[k] = v;
            return (from, null);
        }
    }

    /// <summary>Whether two URLs are the same scheme, host and port - the path isn't part of an origin, so it
    /// isn't compared at all.</summary>
    /// <remarks>Host compared on its IDNA form, ignoring case, so the same host in two cases or as its Unicode
    /// and ASCII spellings is one server.</remarks>
    internal static bool SameOrigin(Uri a, Uri b)
        => string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase)
           && string.Equals(a.IdnHost, b.IdnHost, StringComparison.OrdinalIgnoreCase) && a.Port == b.Port;

    /// <summary>
    /// Sets the request's headers, replacing any header of the same name already on it. Returns why a header
    /// couldn't be added, or null.
    /// </summary>
    internal static string? Apply(HttpRequestMessage request, IReadOnlyDictionary<string, string>? headers)
    {
        if (headers is not null)
            foreach (var (name, value) in headers)
            {
                // A repeated call has to send the headers it's given now, not the ones an earlier call added.
                try { request.Headers.Remove(name); }
                catch (InvalidOperationException) { return $"the {name} header can't be sent with a download"; }
                // Stops at the first header that can't be added, such as a content header like
                // Content-Type; headers set before it stay on the request.
                if (!request.Headers.TryAddWithoutValidation(name, value)) return $"the {name} header can't be sent with a download";
            }
        return null;
    }

    /// <summary>A header list like the one a settings file takes: one "Name: value" line per header.</summary>
    internal static (Dictionary<string, string>?, string?) ParseLines(IEnumerable<string> lines)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            // Split at the first colon, so "Authorization: Bearer a:b" keeps "Bearer a:b" as the
            // value. No colon, or one at the start, leaves no name.
            var colon = line.IndexOf(':');
            if (colon <= 0) return (null, $"\"{line}\" isn't a header: write it as \"Name: value\"");
            var name = line[..colon].Trim();
            // Trimming removes a trailing \r or \n before HeaderProblem looks; a break inside the
            // value is still refused.
            var value = line[(colon + 1)..].Trim();
            if (HeaderProblem(name, value) is { } lineProblem) return (null, lineProblem);
            headers[name] = value;
        }

        return (headers, null);
    }
}
