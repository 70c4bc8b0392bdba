using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Services.Telemetry;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Commands;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Acp;

/// <summary>
/// The Agent Client Protocol behind the connection: <c>initialize</c>, <c>authenticate</c>, <c>session/new</c>,
/// <c>session/load</c>, <c>session/prompt</c>, <c>session/cancel</c>, <c>session/set_mode</c> and
/// <c>session/set_config_option</c>. Each thread is an <see cref="AcpSession"/> over its own runner.
/// </summary>
internal sealed class AcpServer : IAsyncDisposable
{
    /// <summary>The protocol version this side speaks.</summary>
    private const int ProtocolVersion = 1;

    private readonly JsonRpcConnection _rpc;
    private readonly AcpServices _services;
    private readonly ConcurrentDictionary<string, AcpSession> _sessions = new();

    // What the editor said it can do, from initialize.
    private bool _booleanOptions;
    private string? _terminalOutput;

    public AcpServer(JsonRpcConnection connection, AcpServices? services = null)
    {
        _rpc = connection;
        _services = services ?? AcpServices.Real;
        connection.OnRequest = HandleAsync;
        connection.OnNotification = (method, parameters) =>
        {
            if (method == "session/cancel") Find(parameters)?.Cancel();
        };
    }

    public AgentTelemetry? Telemetry { get; set; }

    private async Task<JsonNode?> HandleAsync(string method, JsonNode? parameters, CancellationToken cancellationToken)
    {
        switch (method)
        {
            case "initialize":
                return Initialize(parameters);
            case "authenticate":
                await SignedInAsync().ConfigureAwait(false);
                return new JsonObject();
            case "session/new":
                return await OpenAsync(parameters, null, cancellationToken).ConfigureAwait(false);
            case "session/load":
                var id = Str(parameters?["sessionId"]) ?? throw new JsonRpcException(-32602, "session/load needs a sessionId.");
                var saved = SessionStore.Load(id) ?? throw new JsonRpcException(-32602, "No such session: " + id);
                return await OpenAsync(parameters, saved, cancellationToken).ConfigureAwait(false);
            case "session/prompt":
                return await Session(parameters).PromptAsync((JsonObject)parameters!, cancellationToken).ConfigureAwait(false);
            case "session/cancel":
                Session(parameters).Cancel();
                return null;
            case "session/set_mode":
                Session(parameters).SetMode(Str(parameters?["modeId"]) ?? "");
                return null;
            case "session/set_config_option":
                return Session(parameters).SetConfigOption((JsonObject)parameters!);
            default:
                throw new JsonRpcException(-32601, "Unknown method: " + method);
        }
    }

    private JsonObject Initialize(JsonNode? parameters)
    {
        var capabilities = parameters?["clientCapabilities"];
        _booleanOptions = capabilities?["session"]?["configOptions"]?["boolean"] is JsonObject;
        _terminalOutput = AcpSessionOptions.TerminalOutputKey(capabilities?["_meta"]);
        ClientIdentity.SetProduct(CliIdentity.ForAcp(Str(parameters?["clientInfo"]?["name"]), EnvFlags.IsCi));
        return new JsonObject
        {
            ["protocolVersion"] = ProtocolVersion,
            ["agentCapabilities"] = new JsonObject
            {
                ["loadSession"] = true,
                ["promptCapabilities"] = new JsonObject { ["image"] = true, ["embeddedContext"] = true },
                ["mcpCapabilities"] = new JsonObject { ["http"] = true, ["sse"] = true },
            },
            ["authMethods"] = new JsonArray(new JsonObject
            {
                ["id"] = "fenrefen",
                ["name"] = "Fenrefen account",
                ["description"] = "Run `fenrefen auth` in a terminal, or set FENREFEN_LICENSE_KEY.",
            }),
            ["agentInfo"] = new JsonObject { ["name"] = "fenrefen", ["title"] = "Fenrefen", ["version"] = CliVersion.Value },
        };
    }

    private async Task<TokenStore.TokenData> SignedInAsync() =>
        await _services.SignedIn().ConfigureAwait(false)
        ?? throw new JsonRpcException(-32000, "Not signed in. Run fenrefen auth in a terminal, or set FENREFEN_LICENSE_KEY.");

    /// <summary>A new thread, or a saved one opened again (its history replayed before the answer).</summary>
    private async Task<JsonObject> OpenAsync(JsonNode? parameters, SessionData? saved, CancellationToken cancellationToken)
    {
        var tokens = await SignedInAsync().ConfigureAwait(false);
        var cwd = Str(parameters?["cwd"]) ?? saved?.WorkspaceRoot;
        if (string.IsNullOrWhiteSpace(cwd) || !Path.IsPathFullyQualified(cwd) || !Directory.Exists(cwd))
        {
            throw new JsonRpcException(-32602, $"cwd has to be an absolute path to a folder, not \"{cwd}\".");
        }

        IReadOnlyList<ModelOption> catalog;
        try
        {
            catalog = await _services.Catalog(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Without the catalog the thread still runs on the saved model; the selects show only it.
            Logger.Error("ACP: the model catalog couldn't be read", e);
            catalog = [];
        }

        var model = saved?.Model ?? CliConfig.GetString("editorModel") ?? CliConfig.GetString("defaultModel") ?? catalog.FirstOrDefault()?.Id;
        if (string.IsNullOrWhiteSpace(model))
        {
            throw new JsonRpcException(-32602, "No model configured: run fenrefen config set-model <id> in a terminal.");
        }
        if (ModelPolicy.Current.WhyBlocked(model) is { } blocked)
        {
            throw new JsonRpcException(-32602, blocked);
        }

        var hooks = ChatCommand.LoadHooks(cwd, null, canAsk: false, json: true);
        var approval = new ApprovalService(ChatCommand.ResolveApprovalMode(false), cwd, CliConfig.GetStringArray("extraAllowedCommandPrefixes"));
        approval.Rules = PermissionRuleSet.Load([], [], cwd, trustWorkspaceAllows: hooks.WorkspaceTrusted);
        // Set again now the rules are in: a saved autopilot falls back to interactive where they disable it.
        approval.Mode = approval.Mode;

        var data = saved ?? new SessionData { Id = SessionStore.NewSessionId(), CreatedAtUtc = DateTime.UtcNow };
        data.Model = model;
        data.WorkspaceRoot = cwd;

        // One process serves every folder here, so the settings' variables go to the MCP servers themselves.
        var mcp = new McpToolBridge(null, cwd) { ServerVariables = ChatCommand.LoadSettingsEnvironment(cwd, null, canAsk: false, json: true).Variables };
        var runner = new AgentTurnRunner(_services.RunClient(), model, approval, new EmbeddingsClient(), mcp, [], tokens.Tier, cwd)
        {
            SessionId = data.Id,
            ReasoningEfforts = ChatCommand.BuildReasoningEfforts(model),
            WebSearch = ChatCommand.ResolveWebSearch(false, false, false, CliConfig.GetString(ChatCommand.WebSearchConfigKey)),
            PersonaModels = ChatCommand.BuildPersonaModels(cwd),
            CustomPersonas = CustomPersonaStore.List(cwd).Select(p => p.ToPersona()).ToList(),
            IdleCompaction = ChatCommand.IdleCompactionSetting(),
            AllowedSites = CliConfig.GetStringArray("allowedSites") is { Count: > 0 } sites ? sites : null,
            Hooks = hooks,
            StickyPersona = data.Persona,
        };

        var options = new AcpSessionOptions(catalog, _booleanOptions, CliConfig.GetString(ChatCommand.SandboxConfigKey) ?? "off",
            AcpMcpServers.Read(parameters?["mcpServers"]), _terminalOutput);
        var session = new AcpSession(_rpc, runner, mcp, data, options)
        {
            Telemetry = Telemetry?.StartSession(runner, data.Id, saved is null ? "fresh" : "resume"),
        };
        try
        {
            session.ApplySandbox();
        }
        catch
        {
            await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        session.StartMcp();
        _sessions[data.Id] = session;

        if (saved is not null)
        {
            session.Replay();
        }
        _rpc.AfterAnswer(session.SendAvailableCommands);
        return session.Describe(new JsonObject { ["sessionId"] = data.Id });
    }

    private AcpSession Session(JsonNode? parameters) =>
        Find(parameters) ?? throw new JsonRpcException(-32602, "No such session: " + Str(parameters?["sessionId"]));

    private AcpSession? Find(JsonNode? parameters) =>
        Str(parameters?["sessionId"]) is { } id && _sessions.TryGetValue(id, out var session) ? session : null;

    private static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public async ValueTask DisposeAsync()
    {
        foreach (var session in _sessions.Values)
        {
            await session.DisposeAsync().ConfigureAwait(false);
        }
        _sessions.Clear();
    }
}
