/*
 * Builds OpenTelemetry metric and log-event pipelines for the agent from TelemetrySettings and a
 * TelemetryClient identity. The constructor creates one Meter with eight counters. It builds a
 * MeterProvider only when OTLP or console metrics are enabled or a metrics callback is passed, and
 * a logger factory under the matching conditions for logs. Both pipelines share the resource made
 * by BuildResource. StartSession hands this instance to a TelemetrySession, which can use the
 * counters, StandardTags and Emit. Emit numbers events from one counter shared across sessions.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Globalization;
using System.Runtime.InteropServices;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using Microsoft.Extensions.Logging;

namespace Fenrefen.Agent.Core.Services.Telemetry;

/// <summary>
/// Record of the service identity stamped on every metric and event; TerminalType, AccountId and
/// OrganizationId can be set after construction, through init.
/// </summary>
public sealed record TelemetryClient(string ServiceName, string Version) {
    public string ServiceName { get; } = ServiceName;

    public string Version { get; } = Version;

    public string? TerminalType { get; init; }

    public string? AccountId { get; init; }

    public string? OrganizationId { get; init; }

    /// <summary>
    /// Checks TERM_PROGRAM first, then WT_SESSION, then TERM, and treats empty values as unset. For
    /// example, with TERM_PROGRAM unset, WT_SESSION="x" and TERM="xterm", the result is
    /// "windows-terminal". When all three are empty the result is null.
    /// </summary>
    public static string? DetectTerminal() {
        var program = Environment.GetEnvironmentVariable("TERM_PROGRAM");
        if (!string.IsNullOrEmpty(program)) {
            return program;
        }

        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WT_SESSION"))) {
            return "windows-terminal";
        }

        var term = Environment.GetEnvironmentVariable("TERM");
        return string.IsNullOrEmpty(term) ? null : term;
    }
}

public sealed class AgentTelemetry : IDisposable {
    private readonly TextWriter _console;
    private readonly Meter _meter;
    private readonly MeterProvider? _meterProvider;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly ILogger? _events;
    /// <summary>
    /// Shared by every session on this instance. Emit increments it with Interlocked, so concurrent
    /// events still get distinct numbers that start at 1.
    /// </summary>
    private long _sequence;

    internal readonly Counter<long> Sessions;
    internal readonly Counter<long> LinesOfCode;
    internal readonly Counter<long> PullRequests;
    internal readonly Counter<long> Commits;
    internal readonly Counter<double> Cost;
    internal readonly Counter<long> Tokens;
    internal readonly Counter<long> CodeEditDecisions;
    internal readonly Counter<double> ActiveTime;

    public TelemetrySettings Settings { get; }

    public TelemetryClient Client { get; }

    // Null when the settings export nothing.
    public static AgentTelemetry? Create(TelemetrySettings settings, TelemetryClient client) {
        return settings.ExportsAnything ? new AgentTelemetry(settings, client) : null;
    }

    /// <summary>
    /// The callbacks and writer are optional extension points. A non-null callback alone is enough
    /// to build that pipeline, even when the settings disable both its exporters. Console output
    /// defaults to standard error.
    /// </summary>
    internal AgentTelemetry(
        TelemetrySettings settings,
        TelemetryClient client,
        Action<MeterProviderBuilder>? configureMetrics = null,
        Action<OpenTelemetryLoggerOptions>? configureLogs = null,
        TextWriter? console = null) {
        Settings = settings;
        Client = client;
        _console = console ?? Console.Error;

        // The name must match the one passed to AddMeter below, or the provider will not collect
        // these counters.
        _meter = new Meter("io.temprhq.fenrefen", client.Version);
        Sessions = _meter.CreateCounter<long>("fenrefen.session.count", description: "Count of CLI sessions started");
        LinesOfCode = _meter.CreateCounter<long>("fenrefen.lines_of_code.count", description: "Count of lines of code modified");
        PullRequests = _meter.CreateCounter<long>("fenrefen.pull_request.count", description: "Number of pull requests created");
        Commits = _meter.CreateCounter<long>("fenrefen.commit.count", description: "Number of git commits created");
        Cost = _meter.CreateCounter<double>("fenrefen.cost.usage", "USD", "Cost of the Fenrefen session");
        Tokens = _meter.CreateCounter<long>("fenrefen.token.usage", "tokens", "Number of tokens used");
        CodeEditDecisions = _meter.CreateCounter<long>("fenrefen.code_edit_tool.decision", description: "Count of code editing tool permission decisions");
        ActiveTime = _meter.CreateCounter<double>("fenrefen.active_time.total", "s", "Total active time in seconds");

        var resource = BuildResource(settings, client);

        if (settings.MetricsOtlp || settings.MetricsConsole || configureMetrics is not null) {
            var builder = Sdk.CreateMeterProviderBuilder()
                .SetResourceBuilder(resource)
                .AddMeter("io.temprhq.fenrefen");
            // Decided once and given to both the OTLP reader and the console reader, so both
            // report the same delta or cumulative values.
            var temporality = settings.CumulativeTemporality
                ? MetricReaderTemporalityPreference.Cumulative
                : MetricReaderTemporalityPreference.Delta;

            // OTLP needs both the flag and an endpoint. With the flag set but no endpoint, no OTLP
            // exporter is added, yet the provider is still built.
            if (settings.MetricsOtlp && settings.MetricsEndpoint is { } metricsEndpoint) {
                builder = builder.AddOtlpExporter((exporter, reader) => {
                    Configure(exporter, metricsEndpoint, settings.MetricsProtocol, settings.MetricsHeaders);
                    reader.TemporalityPreference = temporality;
                    reader.PeriodicExportingMetricReaderOptions.ExportIntervalMilliseconds = settings.MetricExportIntervalMs;
                });
            }

            if (settings.MetricsConsole) {
                builder = builder.AddReader(new PeriodicExportingMetricReader(
                    new ConsoleMetricExporter(_console), settings.MetricExportIntervalMs) {
                    TemporalityPreference = temporality,
                });
            }

            // Runs after the built-in exporters are added, so it can extend the builder before
            // Build.
            configureMetrics?.Invoke(builder);
            _meterProvider = builder.Build();
        }

        if (settings.LogsOtlp || settings.LogsConsole || configureLogs is not null) {
            _loggerFactory = LoggerFactory.Create(logging => logging
                .SetMinimumLevel(LogLevel.Information)
                .AddOpenTelemetry(options => {
                    options.SetResourceBuilder(resource);
                    // Emit passes a formatter that returns an empty string. The event body travels
                    // in the {OriginalFormat} attribute instead of a formatted message.
                    options.IncludeFormattedMessage = false;
                    options.IncludeScopes = false;

                    // Same rule as metrics: with no logs endpoint, the OTLP log exporter is
                    // skipped.
                    if (settings.LogsOtlp && settings.LogsEndpoint is { } logsEndpoint) {
                        options.AddOtlpExporter(exporter => {
                            Configure(exporter, logsEndpoint, settings.LogsProtocol, settings.LogsHeaders);
                            exporter.BatchExportProcessorOptions.ScheduledDelayMilliseconds = settings.LogsExportIntervalMs;
                        });
                    }

                    if (settings.LogsConsole) {
                        options.AddProcessor(new BatchLogRecordExportProcessor(
                            new ConsoleLogExporter(_console),
                            scheduledDelayMilliseconds: settings.LogsExportIntervalMs));
                    }

                    configureLogs?.Invoke(options);
                }));

            // Stays null when the logs pipeline is not built, which makes Emit return at once.
            _events = _loggerFactory.CreateLogger("io.temprhq.fenrefen");
        }
    }

    private static void Configure(OtlpExporterOptions exporter, Uri endpoint, OtlpProtocol protocol, string? headers) {
        exporter.Endpoint = endpoint;
        // Every protocol value other than Grpc maps to HTTP/protobuf.
        exporter.Protocol = protocol == OtlpProtocol.Grpc ? OtlpExportProtocol.Grpc : OtlpExportProtocol.HttpProtobuf;
        // Null headers leave the exporter's own Headers value unchanged.
        if (headers is not null) {
            exporter.Headers = headers;
        }
    }

    // Adds host/os attributes. User-supplied resource attributes win over the derived ones.
    private static ResourceBuilder BuildResource(TelemetrySettings settings, TelemetryClient client) {
        var attributes = new Dictionary<string, object>();

        var resourceAttributes = settings.ResourceAttributes;
        // A user-supplied service.name replaces the client's name in AddService. The loop below
        // also copies it into the attribute dictionary.
        var serviceName = resourceAttributes.TryGetValue("service.name", out var overrideName)
            ? overrideName
            : client.ServiceName;

        // Every OS that is neither Windows nor macOS reports "linux".
        attributes["os.type"] = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "darwin" : "linux";
        attributes["os.version"] = Environment.OSVersion.Version.ToString();
        // Unlisted architectures fall back to the lowercased enum name; for example,
        // Architecture.S390x gives "s390x".
        attributes["host.arch"] = RuntimeInformation.OSArchitecture switch {
            Architecture.X64 => "amd64",
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            Architecture.Arm => "arm32",
            var other => other.ToString().ToLowerInvariant(),
        };

        // Copied after the derived values, so a user key such as "os.type" overwrites the detected
        // one.
        foreach (var (key, value) in settings.ResourceAttributes) {
            attributes[key] = value;
        }

        // Starts from an empty builder and disables the generated service instance id. The
        // resource therefore gets the service name and version plus the attributes built above.
        return ResourceBuilder.CreateEmpty()
            .AddService(serviceName, serviceVersion: client.Version, autoGenerateServiceInstanceId: false)
            .AddAttributes(attributes);
    }

    public TelemetrySession StartSession(
        AgentTurnRunner runner,
        string sessionId,
        string startType = "fresh") => new(this, runner, sessionId, startType);

    // Standard dimensions attached to metric points and events: session id, version,
    // organization, account and terminal, each when enabled or known.
    internal TagList StandardTags(string sessionId) {
        // Organization and terminal tags are added whenever the client knows them. The account tag
        // also requires IncludeAccountUuid.
        var tags = new TagList();
        if (Settings.IncludeSessionId) {
            tags.Add("session.id", sessionId);
        }
        if (Settings.IncludeVersion) {
            tags.Add("app.version", Client.Version);
        }
        if (Client.OrganizationId is { } org) {
            tags.Add("organization.id", org);
        }
        if (Settings.IncludeAccountUuid && Client.AccountId is { } account) {
            tags.Add("user.account_uuid", account);
        }
        if (Client.TerminalType is { } terminal) {
            tags.Add("terminal.type", terminal);
        }
        return tags;
    }

    /// <summary>
    /// A no-op when logs are disabled. The name comes without the prefix, so "commit" gives
    /// event.name "commit" and body "fenrefen.commit".
    /// </summary>
    internal void Emit(string name, string sessionId, string? promptId, IEnumerable<KeyValuePair<string, object?>> attributes) {
        if (_events is null) {
            return;
        }

        // The state list runs in a fixed order: event fields, standard tags, prompt id, caller
        // attributes, and then the body marker last.
        var eventName = $"fenrefen.{name}";
        var state = new List<KeyValuePair<string, object?>> {
            new("event.name", name),
            new("event.timestamp", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)),
            new("event.sequence", Interlocked.Increment(ref _sequence)),
            new("session.id", sessionId),
        };

        foreach (var tag in StandardTags(sessionId)) {
            // Skipped here because session.id was already added above, which would otherwise give
            // a duplicate key.
            if (tag.Key != "session.id") {
                state.Add(new KeyValuePair<string, object?>(tag.Key, tag.Value));
            }
        }
        if (promptId is not null) {
            state.Add(new KeyValuePair<string, object?>("prompt.id", promptId));
        }
        // Caller attributes are appended as given. A key that repeats a standard tag appears twice
        // in the list.
        state.AddRange(attributes);

        // "{OriginalFormat}" carries fenrefen.<name> as the event body.
        state.Add(new KeyValuePair<string, object?>("{OriginalFormat}", eventName));
        // The EventId name is also "fenrefen.<name>", which the console log exporter prints when a
        // record has no body.
        _events.Log(LogLevel.Information, new EventId(0, eventName), state, null, (_, _) => "");
    }

    /// <summary>
    /// Errors from the provider and factory are swallowed so that the meter is still disposed last.
    /// </summary>
    public void Dispose() {
        try {
            _meterProvider?.Dispose();
        } catch {
        }
        try {
            _loggerFactory?.Dispose();
        } catch {
        }
        _meter.Dispose();
    }

}
