namespace Fenrefen.Agent.Core.Services.Telemetry;

/// <summary>How OTLP data is sent (mirrors the exporter's own choice).</summary>
public enum OtlpProtocol { Grpc, HttpProtobuf }

/// <summary>
/// Where Fenrefen's own telemetry goes: nowhere unless asked for.
///
/// Claude Code's switch
/// (<a href="https://code.claude.com/docs/en/monitoring-usage">the
/// monitoring page</a>) turns it on as well as Fenrefen's own, and the
/// <c>OTEL_*</c> variables are read as they are there, so one
/// collector can watch both.
///
/// Prometheus wants a scrape Fenrefen doesn't serve; <c>http/json</c>
/// is sent as protobuf, which every collector takes on the same port.
/// </summary>
public sealed record TelemetrySettings
{
    /// <summary>The variables <see cref="From"/> reads.</summary>
    public static readonly IReadOnlyList<string> Variables =
    [
        "CLAUDE_CODE_ENABLE_TELEMETRY", "FENREFEN_ENABLE_TELEMETRY",
        "OTEL_METRICS_EXPORTER", "OTEL_LOGS_EXPORTER",
        "OTEL_EXPORTER_OTLP_PROTOCOL", "OTEL_EXPORTER_OTLP_ENDPOINT",
        "OTEL_EXPORTER_OTLP_HEADERS",
        "OTEL_EXPORTER_OTLP_METRICS_PROTOCOL",
        "OTEL_EXPORTER_OTLP_METRICS_ENDPOINT",
        "OTEL_EXPORTER_OTLP_METRICS_HEADERS",
        "OTEL_EXPORTER_OTLP_LOGS_PROTOCOL",
        "OTEL_EXPORTER_OTLP_LOGS_ENDPOINT",
        "OTEL_EXPORTER_OTLP_LOGS_HEADERS",
        "OTEL_EXPORTER_OTLP_METRICS_TEMPORALITY_PREFERENCE",
        "OTEL_METRIC_EXPORT_INTERVAL", "OTEL_LOGS_EXPORT_INTERVAL",
        "OTEL_LOG_USER_PROMPTS", "OTEL_LOG_TOOL_DETAILS",
        "OTEL_METRICS_INCLUDE_SESSION_ID",
        "OTEL_METRICS_INCLUDE_VERSION",
        "OTEL_METRICS_INCLUDE_ACCOUNT_UUID",
        "OTEL_RESOURCE_ATTRIBUTES"
    ];

    /// <summary>
    /// All defaults, with Enabled false, so ExportsAnything is false and Problems is empty.
    /// </summary>
    public static readonly TelemetrySettings Off = new();

    const string HttpJsonNoted = "OTLP http/json is sent as http/protobuf: "
        + "Fenrefen's exporter has no JSON encoding, and collectors take both "
        + "on the same port.";

    public bool Enabled { get; init; }
    public bool MetricsOtlp { get; init; }
    public bool MetricsConsole { get; init; }
    public bool LogsOtlp { get; init; }
    public bool LogsConsole { get; init; }
    public OtlpProtocol MetricsProtocol { get; init; } = OtlpProtocol.HttpProtobuf;
    public OtlpProtocol LogsProtocol { get; init; } = OtlpProtocol.HttpProtobuf;
    public Uri? MetricsEndpoint { get; init; }
    public Uri? LogsEndpoint { get; init; }
    public string? MetricsHeaders { get; init; }
    public string? LogsHeaders { get; init; }
    public bool CumulativeTemporality { get; init; }
    public int MetricExportIntervalMs { get; init; } = 60_000;
    public int LogsExportIntervalMs { get; init; } = 5_000;
    public bool LogUserPrompts { get; init; }
    public bool LogToolDetails { get; init; }
    public bool IncludeSessionId { get; init; } = true;
    public bool IncludeVersion { get; init; }
    public bool IncludeAccountUuid { get; init; } = true;
    public IReadOnlyDictionary<string, string> ResourceAttributes { get; init; }
        = new Dictionary<string, string>();
    public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Enabled alone exports nothing. With no exporter variable set, every exporter flag stays
    /// false.
    /// </summary>
    public bool ExportsAnything => Enabled
        && (MetricsOtlp || MetricsConsole || LogsOtlp || LogsConsole);

    /// <summary>Reads the configuration from wherever
    /// <paramref name="lookup"/> reads from. It takes a lookup
    /// rather than the environment itself so the application's
    /// <c>settings.env</c> — and a test — can stand in for what
    /// Fenrefen runs under; <see cref="Layered"/> is the reading
    /// that combines the environment with it.</summary>
    public static TelemetrySettings From(Func<string, string?> lookup)
    {
        var environment = lookup;
        string? Read(string name)
        {
            // Trimming makes a whitespace-only value count as unset.
            var value = environment(name)?.Trim();
            return value is { Length: > 0 } ? value : null;
        }

        // Either switch alone turns telemetry on. With neither, the shared Off instance comes back
        // before any other variable is read, so a bad setting raises no problem while telemetry is
        // off.
        if (!IsTrue(Read("CLAUDE_CODE_ENABLE_TELEMETRY"))
            && !IsTrue(Read("FENREFEN_ENABLE_TELEMETRY")))
            return Off;

        var problems = new List<string>();
        var (metricsOtlp, metricsConsole) = Exporters(
            Read("OTEL_METRICS_EXPORTER"),
            "OTEL_METRICS_EXPORTER", problems);
        var (logsOtlp, logsConsole) = Exporters(
            Read("OTEL_LOGS_EXPORTER"),
            "OTEL_LOGS_EXPORTER", problems);
        var generic = Read("OTEL_EXPORTER_OTLP_PROTOCOL");
        var metricsProtocol = Protocol(Read(
            "OTEL_EXPORTER_OTLP_METRICS_PROTOCOL") ?? generic,
            problems);
        var logsProtocol = Protocol(Read(
            "OTEL_EXPORTER_OTLP_LOGS_PROTOCOL") ?? generic, problems);
        var endpoint = Read("OTEL_EXPORTER_OTLP_ENDPOINT");
        var headers = Read("OTEL_EXPORTER_OTLP_HEADERS");
        var temporality = Read(
            "OTEL_EXPORTER_OTLP_METRICS_TEMPORALITY_PREFERENCE");
        // An unrecognised temporality is noted and then leaves CumulativeTemporality false, which
        // means delta.
        if (temporality is not null
            && !temporality.Equals("delta",
                   StringComparison.OrdinalIgnoreCase)
            && !temporality.Equals("cumulative",
                   StringComparison.OrdinalIgnoreCase))
            problems.Add("OTEL_EXPORTER_OTLP_METRICS_TEMPORALITY_PREFERENCE is "
                + "delta or cumulative, not '" + temporality + "'; using delta.");

        var settings = new TelemetrySettings
        {
            Enabled = true,
            MetricsOtlp = metricsOtlp, MetricsConsole = metricsConsole,
            LogsOtlp = logsOtlp, LogsConsole = logsConsole,
            MetricsProtocol = metricsProtocol, LogsProtocol = logsProtocol,
            MetricsEndpoint = metricsOtlp
                ? Endpoint(Read("OTEL_EXPORTER_OTLP_METRICS_ENDPOINT"),
                      endpoint, metricsProtocol, "v1/metrics", problems)
                : null,
            LogsEndpoint = logsOtlp
                ? Endpoint(Read("OTEL_EXPORTER_OTLP_LOGS_ENDPOINT"),
                      endpoint, logsProtocol, "v1/logs", problems)
                : null,
            // Headers set once hold for both signals, and a
            // signal's merge with them wins on a shared name.
            MetricsHeaders = Headers(headers,
                Read("OTEL_EXPORTER_OTLP_METRICS_HEADERS")),
            LogsHeaders = Headers(headers,
                Read("OTEL_EXPORTER_OTLP_LOGS_HEADERS")),
            CumulativeTemporality = string.Equals(temporality, "cumulative",
                StringComparison.OrdinalIgnoreCase),
            MetricExportIntervalMs = Interval(
                Read("OTEL_METRIC_EXPORT_INTERVAL"), 60_000,
                "OTEL_METRIC_EXPORT_INTERVAL", problems),
            LogsExportIntervalMs = Interval(
                Read("OTEL_LOGS_EXPORT_INTERVAL"), 5_000,
                "OTEL_LOGS_EXPORT_INTERVAL", problems),
            LogUserPrompts = IsTrue(Read("OTEL_LOG_USER_PROMPTS")),
            LogToolDetails = IsTrue(Read("OTEL_LOG_TOOL_DETAILS")),
            IncludeSessionId = Read("OTEL_METRICS_INCLUDE_SESSION_ID")
                is not { } include || IsTrue(include),
            IncludeVersion = IsTrue(Read("OTEL_METRICS_INCLUDE_VERSION")),
            IncludeAccountUuid =
                Read("OTEL_METRICS_INCLUDE_ACCOUNT_UUID") is not { } account
                || IsTrue(account),
            ResourceAttributes = ParseResourceAttributes(
                Read("OTEL_RESOURCE_ATTRIBUTES")),
            Problems = problems
        };
        return settings;
    }

    /// <summary>What Fenrefen feeds its OTLP exporters: its own
    /// environment first, and then whatever the application's
    /// <c>settings.env</c> declares. A value set to nothing is
    /// unset in both places.</summary>
    public static Func<string, string?> Layered(
        IReadOnlyDictionary<string, string?>? settingsEnv,
        Func<string, string?>? environment = null)
    {
        environment ??= Environment.GetEnvironmentVariable;
        return name =>
        {
            var value = environment(name);
            // An environment value counts only when it is non-empty. An empty variable falls
            // through to settings.env.
            if (value is { Length: > 0 }) return value;
            return settingsEnv is not null
                && settingsEnv.TryGetValue(name, out var fromSettings)
                ? fromSettings : null;
        };
    }

    /// <summary>Whether a value reads as on: <c>1</c>, <c>true</c>,
    /// <c>yes</c> or <c>on</c>.</summary>
    internal static bool IsTrue(string? value)
        => value is not null && (value == "1"
            || value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || value.Equals("on", StringComparison.OrdinalIgnoreCase));

    static (bool Otlp, bool Console) Exporters(
        string? value, string variable, List<string> problems)
    {
        var otlp = false;
        var console = false;
        // Exporters are combined with commas; an unknown one is
        // noted rather than swallowed.
        foreach (var part in (value ?? "").Split(',',
                     StringSplitOptions.TrimEntries
                     | StringSplitOptions.RemoveEmptyEntries))
            switch (part.ToLowerInvariant())
            {
                // "none" only contributes nothing. "none,otlp" still turns otlp on.
                case "none": break;
                case "otlp": otlp = true; break;
                case "console": console = true; break;
                case "prometheus":
                    problems.Add(variable + "=prometheus isn't supported by "
                        + "Fenrefen; export with otlp to a collector that "
                        + "serves Prometheus.");
                    break;
                default:
                    problems.Add(variable + ": unknown exporter '" + part
                        + "' (otlp, console or none).");
                    break;
            }
        return (otlp, console);
    }

    static OtlpProtocol Protocol(string? value, List<string> problems)
    {
        switch (value?.ToLowerInvariant())
        {
            case "grpc": return OtlpProtocol.Grpc;
            // Unset means http/protobuf. Values are matched lowercased, so "GRPC" counts as grpc.
            case null or "http/protobuf": return OtlpProtocol.HttpProtobuf;
            case "http/json":
                // Both signals may ask for http/json, but the note is recorded once.
                if (!problems.Contains(HttpJsonNoted))
                    problems.Add(HttpJsonNoted);
                return OtlpProtocol.HttpProtobuf;
            default:
                problems.Add("Unknown OTLP protocol '" + value
                    + "' (grpc, http/protobuf or http/json); using "
                    + "http/protobuf.");
                return OtlpProtocol.HttpProtobuf;
        }
    }

    /// <summary>The endpoint each exporter posts to. The
    /// OTLP/HTTP specification fixes the paths under a generic
    /// endpoint for http/protobuf — <c>v1/metrics</c> and
    /// <c>v1/logs</c> — while OTLP/gRPC takes the endpoint as
    /// it stands, since a gRPC collector serves its method on
    /// its own path. The signal variable is taken as-is either
    /// way (the SDK manual's rule).</summary>
    internal static Uri? Endpoint(
        string? signal, string? generic, OtlpProtocol protocol,
        string path, List<string> problems)
    {
        // A signal endpoint that is set but unusable gives null. It does not fall back to the
        // generic endpoint.
        if (signal is not null)
        {
            if (Uri.TryCreate(signal, UriKind.Absolute, out var own)
                && own.Scheme is "http" or "https")
                return own;
            problems.Add("'" + signal + "' isn't an http(s) address for an "
                + "OTLP endpoint.");
            return null;
        }
        // 4317 and 4318 are the standard OTLP ports for gRPC and HTTP.
        var address = generic ?? (protocol == OtlpProtocol.Grpc
            ? "http://localhost:4317" : "http://localhost:4318");
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            problems.Add("'" + address + "' isn't an http(s) address for an "
                + "OTLP endpoint.");
            return null;
        }
        return protocol == OtlpProtocol.Grpc
            ? uri
            : new Uri(uri.ToString().TrimEnd('/') + "/" + path);
    }

    /// <summary>The merged header string for one signal: the
    /// generic headers keep their place, but a name the signal
    /// sets carries the signal's value (and keeps the place
    /// its first mention had).</summary>
    static string? Headers(string? generic, string? signal)
    {
        // When only one side is set, its string is passed on as written, without parsing or
        // dropping malformed pairs.
        if (generic is null) return signal;
        if (signal is null) return generic;
        var merged = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        // Generic pairs go first, so a signal pair with the same name overwrites the value but
        // keeps the generic slot. Names match ignoring case. For example, "a=1,b=2" with "B=3,c=4"
        // gives "a=1,b=3,c=4".
        foreach (var pair in (generic + "," + signal).Split(',',
                     StringSplitOptions.TrimEntries
                     | StringSplitOptions.RemoveEmptyEntries))
        {
            var split = pair.IndexOf('=');
            // A pair with no '=' or with an empty name is dropped from the merged string.
            if (split <= 0) continue;
            var name = pair[..split].Trim();
            if (!merged.ContainsKey(name)) order.Add(name);
            merged[name] = pair[(split + 1)..].Trim();
        }
        return string.Join(",", order.Select(name => name + "="
            + merged[name]));
    }

    static int Interval(string? value, int fallback, string variable,
        List<string> problems)
    {
        if (value is null) return fallback;
        // Only a positive whole number is taken. "0", "-5" and "1.5" each add a note and use the
        // fallback.
        if (int.TryParse(value, System.Globalization
                .NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var ms) && ms > 0)
            return ms;
        problems.Add($"{variable} is a number of milliseconds, not '{value}'; "
            + $"using {fallback}.");
        return fallback;
    }

    /// <summary>The <c>OTEL_RESOURCE_ATTRIBUTES</c> form:
    /// comma-separated <c>key=value</c> pairs with
    /// percent-encoding. A pair without a name is skipped, and a
    /// name given twice keeps its last value.</summary>
    internal static IReadOnlyDictionary<string, string> ParseResourceAttributes(
        string? value)
    {
        // Attribute names are case-sensitive here, unlike header names.
        var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var element in (value ?? "").Split(',',
                     StringSplitOptions.TrimEntries
                     | StringSplitOptions.RemoveEmptyEntries))
        {
            var split = element.IndexOf('=');
            if (split <= 0) continue;
            // Unescaping happens after the split, so "%2C" stays inside a value as a comma. "%3D"
            // also stays in the name or value rather than splitting it.
            attributes[Uri.UnescapeDataString(element[..split].Trim())] =
                Uri.UnescapeDataString(element[(split + 1)..].Trim());
        }
        return attributes;
    }
}
