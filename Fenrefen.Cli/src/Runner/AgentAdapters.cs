using System.Text.Json;

namespace Fenrefen.Cli.Runner;

/// <summary>
/// What's needed to spawn an agent: the command, and what it wants put in its environment.
/// Passed as an array — never through a shell — so the prompt and every argument are taken
/// literally how ever many quotes they contain.
/// </summary>
public sealed record AgentInvocation(
    string Program,
    IReadOnlyList<string> Args,
    IReadOnlyDictionary<string, string> Environment);

/// <summary>What a job's JSON turns into as it runs.</summary>
public sealed class AgentRunState
{
    public string? SessionId { get; set; }
    public decimal CostUsd { get; set; }
    public int Turns { get; set; }
    public int ToolCalls { get; set; }

    /// <summary>The prose the agent wrote last — the best summary of what it did.</summary>
    public string? FinalText { get; set; }

    /// <summary>A plan the agent posted — what Plan mode is for.</summary>
    public string? Plan { get; set; }

    /// <summary>Files the agent wrote, as they appeared in its tool calls.</summary>
    public HashSet<string> FilesTouched { get; } = new(StringComparer.Ordinal);

    public bool ReportedError { get; set; }
}

/// <summary>Starts an agent and turns what it says into the log the API stores.</summary>
public static class AgentAdapters
{
    /// <summary>
    /// Any other name throws, so a job naming an unknown agent fails before anything is written.
    /// </summary>
    public static IAgentAdapter For(string agent) => agent switch
    {
        "claude-code" => new ClaudeCodeAdapter(),
        "opencode" => new OpenCodeAdapter(),
        "fenrefen" => new FenrefenAdapter(),
        _ => throw new ArgumentException($"'{agent}' isn't an agent this runner can start.", nameof(agent)),
    };

    /// <summary>
    /// Given to every gateway request so the gateway attributes the spend to the task. A JSON
    /// object rather than its own header because the adapters write the headers into their
    /// settings, and a value inside an object never has to be escaped.
    /// </summary>
    internal static string MetadataHeader(Wire.JobSpec job) =>
        JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["task_id"] = job.TaskId.ToString(),
            ["repo"] = job.Repo,
            ["source"] = "cloud-agent",
        });

    /// <summary>A tool result can be a whole file — the log only needs to show what it was.</summary>
    internal static string Short(string? text, int max = 300) =>
        text is null ? string.Empty : text.Length <= max ? text : text[..max] + "…";

    /// <summary>Remembers a path as the agent wrote it, relative to the checkout.</summary>
    internal static void NoteFile(AgentRunState state, string? path, string repoDirectory)
    {
        // Blank or null paths are ignored. The set is ordinal, so a file written twice is recorded
        // once, but paths differing only in case are kept apart.
        if (string.IsNullOrWhiteSpace(path)) return;
        // The directory prefix is removed and leading slashes are trimmed. With "/work/repo",
        // "/work/repo/src/a.cs" becomes "src/a.cs".
        var relative = path.StartsWith(repoDirectory, StringComparison.Ordinal)
            ? path[repoDirectory.Length..].TrimStart('/') : path;
        // This drops the checkout root itself (an empty result) and any path that climbs out of
        // it.
        if (relative.Length > 0 && !relative.StartsWith("..", StringComparison.Ordinal))
            state.FilesTouched.Add(relative);
    }
}

/// <summary>
/// Claude Code, pointed at the gateway and at Fenrefen's MCP servers — the tools the product is
/// about. Each server is reached through the gateway's proxy with the gateway key.
/// </summary>
public sealed class ClaudeCodeAdapter : IAgentAdapter
{
    public string Name => "claude-code";

    public AgentInvocation Prepare(AgentContext context, string prompt, string? resumeSessionId)
    {
        var job = context.Job;
        // Without a small model, the main model also handles the cheap background calls.
        var smallModel = job.SmallModel ?? job.Model;

        // MCP servers come from a config file rather than `claude mcp add -s project`, which
        // writes .mcp.json next to the checkout. A run must leave the repository untouched, so
        // everything the runner writes goes under the directory it was handed, and its path is
        // passed on the command line.
        var mcpConfig = Path.Combine(context.ConfigDirectory, "mcp.json");
        // ToDictionary throws on a repeated slug, so the job's server list must not contain
        // duplicates.
        var servers = job.McpServers.ToDictionary(
            slug => slug,
            slug => (object)new
            {
                type = "http",
                url = $"{job.Gateway.BaseUrl}/mcp/proxy/{slug}",
                headers = new Dictionary<string, string>
                {
                    ["Authorization"] = $"Bearer {job.Gateway.Key}",
                },
            });
        File.WriteAllText(mcpConfig, JsonSerializer.Serialize(new
        {
            mcpServers = servers,
        }));

        var environment = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // Claude Code talks the Anthropic API, which the gateway serves.
            ["ANTHROPIC_BASE_URL"] = job.Gateway.BaseUrl,
            ["ANTHROPIC_AUTH_TOKEN"] = job.Gateway.Key,
            ["ANTHROPIC_MODEL"] = job.Model,
            ["ANTHROPIC_DEFAULT_OPUS_MODEL"] = job.Model,
            ["ANTHROPIC_DEFAULT_SONNET_MODEL"] = job.Model,
            ["ANTHROPIC_DEFAULT_HAIKU_MODEL"] = smallModel,
            ["ANTHROPIC_SMALL_FAST_MODEL"] = smallModel,
            ["CLAUDE_CODE_SUBAGENT_MODEL"] = job.Model,
            ["ANTHROPIC_CUSTOM_HEADERS"] = $"x-fenrefen-metadata: {AgentAdapters.MetadataHeader(job)}",
            // Nobody is at this terminal: no updates, no telemetry, no error reports.
            ["DISABLE_AUTOUPDATER"] = "1",
            ["CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC"] = "1",
            ["DISABLE_TELEMETRY"] = "1",
            ["DISABLE_ERROR_REPORTING"] = "1",
        };

        var args = new List<string>
        {
            "-p", prompt,
            "--output-format", "stream-json",
            "--verbose",
            "--model", job.Model,
            "--max-turns", context.MaxTurns.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--permission-mode", context.PlanOnly ? "plan" : "bypassPermissions",
            "--append-system-prompt-file", context.InstructionsFile,
            "--mcp-config", mcpConfig, "--strict-mcp-config",
            // The gateway also enforces this per request; passing it here just stops the run
            // earlier than waiting for the first gateway call to be refused.
            "--max-budget-usd", context.BudgetUsd.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
        };
        if (resumeSessionId is not null)
        {
            args.Add("--resume");
            args.Add(resumeSessionId);
        }
        if (context.SettingsFile is not null)
        {
            args.Add("--settings");
            args.Add(context.SettingsFile);
        }

        return new AgentInvocation("claude", args, environment);
    }

    public void OnLine(string line, AgentRunState state, Action<string, object?> emit)
    {
        if (!TryParse(line, out var root))
        {
            // A non-JSON line is kept as text, capped at 2000 characters.
            emit("log-chunk", new { text = AgentAdapters.Short(line, 2000) });
            return;
        }

        switch (Str(root, "type"))
        {
            case "system":
                if (Str(root, "subtype") == "init")
                {
                    // An init line without an id keeps whatever id was already known.
                    state.SessionId = Str(root, "session_id") ?? state.SessionId;
                    emit("step", new { label = "agent started", model = Name, resolvedModel = Str(root, "model") });
                }
                break;

            case "assistant" when root.TryGetProperty("message", out var message):
                // Every assistant message counts as a turn, even one that holds only tool calls.
                state.Turns++;
                foreach (var block in Blocks(message))
                {
                    if (Str(block, "type") == "tool_use")
                    {
                        state.ToolCalls++;
                        var tool = Str(block, "name") ?? "tool";
                        var input = block.TryGetProperty("input", out var i) ? i : default;
                        if (tool == "ExitPlanMode")
                        {
                            var plan = Str(input, "plan");
                            if (!string.IsNullOrEmpty(plan)) state.Plan = plan;
                        }
                        if (tool == "Bash")
                            emit("command", new
                            {
                                command = AgentAdapters.Short(Str(input, "command"), 500),
                                description = Str(input, "description"),
                            });
                        else
                        {
                            // Different tools name their target differently, so the first key
                            // present wins.
                            var path = Str(input, "file_path") ?? Str(input, "path") ?? Str(input, "notebook_path");
                            if (tool is "Edit" or "Write" or "MultiEdit" or "NotebookEdit")
                                AgentAdapters.NoteFile(state, path, "");
                            emit("tool", new { tool, path });
                        }
                    }
                    else if (Str(block, "type") == "text")
                    {
                        var text = Str(block, "text");
                        // Each text block overwrites the last. The result line's own text replaces
                        // it again at the end.
                        if (!string.IsNullOrEmpty(text)) state.FinalText = text;
                    }
                }
                break;

            case "result":
                state.SessionId = Str(root, "session_id") ?? state.SessionId;
                // Claude Code reports the run's total here, so the cost is replaced rather than
                // added.
                if (root.TryGetProperty("total_cost_usd", out var cost) && cost.ValueKind == JsonValueKind.Number)
                    state.CostUsd = cost.GetDecimal();
                if (Str(root, "result") is { Length: > 0 } final) state.FinalText = final;
                // && binds tighter than ||. So the run is an error when is_error is true, or when
                // a subtype is present and isn't "success". A result with no subtype and no
                // is_error is not an error.
                state.ReportedError = root.TryGetProperty("is_error", out var isError)
                    && isError.ValueKind == JsonValueKind.True
                    || Str(root, "subtype") is { } subtype and not "success";
                emit("cost", new
                {
                    usd = state.CostUsd,
                    turns = root.TryGetProperty("num_turns", out var n) && n.ValueKind == JsonValueKind.Number
                        ? n.GetInt32() : state.Turns,
                });
                break;
        }
    }

    internal static bool TryParse(string line, out JsonElement root)
    {
        root = default;
        // This is a cheap filter so plain output lines skip the cost of an exception. A line that
        // starts with whitespace or a bracket counts as non-JSON and goes to the log as text.
        if (line.Length == 0 || line[0] != '{') return false;
        try
        {
            using var document = JsonDocument.Parse(line);
            // Clone is required because the document is disposed when this block ends. Without it,
            // root would point into memory that has already been returned.
            root = document.RootElement.Clone();
            return root.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// This returns null for a missing property, a non-string value, or an element that isn't an
    /// object, including a default one. That is why callers can pass `default` when a parent
    /// property was absent and chain lookups without checks.
    /// </summary>
    internal static string? Str(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static IEnumerable<JsonElement> Blocks(JsonElement message)
    {
        if (!message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            return [];
        return content.EnumerateArray();
    }
}

/// <summary>
/// opencode, pointed at the gateway through a `fenrefen` provider in its settings file. Its MCP
/// entries are remote and carry the same bearer header Claude Code is given.
/// </summary>
public sealed class OpenCodeAdapter : IAgentAdapter
{
    public string Name => "opencode";

    public AgentInvocation Prepare(AgentContext context, string prompt, string? resumeSessionId)
    {
        var job = context.Job;
        var smallModel = job.SmallModel ?? job.Model;

        var models = new Dictionary<string, object> { [job.Model] = new { name = job.Model } };
        // When there is no separate small model, or it equals the main one, the provider lists a
        // single model.
        if (!models.ContainsKey(smallModel)) models[smallModel] = new { name = smallModel };

        var settings = new Dictionary<string, object?>
        {
            ["$schema"] = "https://opencode.ai/config.json",
            ["provider"] = new Dictionary<string, object>
            {
                ["fenrefen"] = new
                {
                    npm = "@ai-sdk/openai-compatible",
                    name = "Fenrefen Gateway",
                    options = new
                    {
                        baseURL = job.Gateway.BaseUrl + "/v1",
                        apiKey = "{env:FENREFEN_API_KEY}",
                        headers = new Dictionary<string, string>
                        {
                            ["x-fenrefen-metadata"] = AgentAdapters.MetadataHeader(job),
                        },
                    },
                    models,
                },
            },
            ["model"] = "fenrefen/" + job.Model,
            ["small_model"] = "fenrefen/" + smallModel,
            ["autoupdate"] = false,
            ["share"] = "disabled",
            ["instructions"] = new[] { context.InstructionsFile },
            ["permission"] = context.PlanOnly
                ? new Dictionary<string, object?> { ["edit"] = "deny", ["bash"] = "deny", ["webfetch"] = "allow" }
                : new Dictionary<string, object?> { ["edit"] = "allow", ["bash"] = "allow", ["webfetch"] = "allow" },
            ["mcp"] = job.McpServers.ToDictionary(
                slug => slug,
                slug => (object)new
                {
                    type = "remote",
                    url = $"{job.Gateway.BaseUrl}/mcp/proxy/{slug}",
                    headers = new Dictionary<string, string> { ["Authorization"] = "Bearer {env:FENREFEN_API_KEY}" },
                }),
        };

        // A file per run rather than one shared path: opencode merges OPENCODE_CONFIG into its
        // normal settings, and two runs on one machine must not read each other's.
        var configFile = Path.Combine(context.ConfigDirectory, "opencode.json");
        File.WriteAllText(configFile, JsonSerializer.Serialize(settings));

        // FENREFEN_API_KEY fills the {env:FENREFEN_API_KEY} references in the settings file, so
        // the key itself isn't written into it.
        var environment = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["OPENCODE_CONFIG"] = configFile,
            ["FENREFEN_API_KEY"] = job.Gateway.Key,
            ["OPENCODE_DISABLE_AUTOUPDATE"] = "1",
            ["OPENCODE_DISABLE_MODELS_FETCH"] = "1",
        };

        var args = new List<string>
        {
            "run", "--format", "json",
            "-m", "fenrefen/" + job.Model,
        };
        if (context.PlanOnly)
        {
            // Plan mode — read and plan, call nothing that writes.
            args.Add("--agent");
            args.Add("plan");
        }
        if (resumeSessionId is not null)
        {
            args.Add("--session");
            args.Add(resumeSessionId);
        }
        // The prompt goes last and as a single argument: opencode takes the rest of the line
        // as the message, and an array never re-splits it.
        args.Add(prompt);

        return new AgentInvocation("opencode", args, environment);
    }

    public void OnLine(string line, AgentRunState state, Action<string, object?> emit)
    {
        if (!ClaudeCodeAdapter.TryParse(line, out var root))
        {
            emit("log-chunk", new { text = AgentAdapters.Short(line, 2000) });
            return;
        }

        // Any line may carry the session id. A line without one keeps the last id seen.
        state.SessionId = ClaudeCodeAdapter.Str(root, "sessionID") ?? state.SessionId;
        // A missing part becomes default. The object checks below are needed because
        // TryGetProperty throws on anything that isn't an object.
        var part = root.TryGetProperty("part", out var p) ? p : default;

        switch (ClaudeCodeAdapter.Str(root, "type"))
        {
            case "step_start":
                state.Turns++;
                // Every step counts as a turn, but only the first announces the start.
                if (state.Turns == 1) emit("step", new { label = "agent started", model = Name });
                break;

            case "tool_use":
            {
                state.ToolCalls++;
                var tool = ClaudeCodeAdapter.Str(part, "tool") ?? "tool";
                var input = part.ValueKind == JsonValueKind.Object
                    && part.TryGetProperty("state", out var toolState)
                    && toolState.ValueKind == JsonValueKind.Object
                    && toolState.TryGetProperty("input", out var i)
                        ? i
                        : default;
                // opencode names its tools in lower case, unlike Claude Code.
                if (tool == "bash")
                    emit("command", new
                    {
                        command = AgentAdapters.Short(ClaudeCodeAdapter.Str(input, "command"), 500),
                        exitCode = part.ValueKind == JsonValueKind.Object
                            && part.TryGetProperty("state", out var ts)
                            && ts.ValueKind == JsonValueKind.Object
                            && ts.TryGetProperty("metadata", out var md)
                            && md.TryGetProperty("exit", out var ec)
                            && ec.ValueKind == JsonValueKind.Number ? ec.GetInt32() : (int?)null,
                    });
                else
                {
                    var path = ClaudeCodeAdapter.Str(input, "filePath") ?? ClaudeCodeAdapter.Str(input, "path");
                    if (tool is "edit" or "write" or "patch") AgentAdapters.NoteFile(state, path, "");
                    emit("tool", new { tool, path });
                }
                break;
            }

            case "text":
                if (ClaudeCodeAdapter.Str(part, "text") is { Length: > 0 } text) state.FinalText = text;
                break;

            case "step_finish":
                if (part.ValueKind == JsonValueKind.Object && part.TryGetProperty("cost", out var cost)
                    && cost.ValueKind == JsonValueKind.Number)
                {
                    // opencode reports cost per step, so the steps are summed. Four steps costing
                    // 0.01 each give 0.04.
                    state.CostUsd += cost.GetDecimal();
                    emit("cost", new { usd = state.CostUsd, turns = state.Turns });
                }
                break;

            case "error":
                // This marks the run as failed and logs the raw line, since no single field is
                // read for the message.
                state.ReportedError = true;
                emit("error", new { message = AgentAdapters.Short(line, 1000) });
                break;
        }
    }
}

/// <summary>
/// Fenrefen's own agent, given the access token file and the server address in its environment.
/// </summary>
public sealed class FenrefenAdapter : IAgentAdapter
{
    private readonly string _program;
    private readonly string? _assembly;

    /// <summary>
    /// The native build is its own executable. Run under `dotnet`, the assembly goes first in
    /// the arguments. Anything else falls back to `fenrefen` on the path.
    /// </summary>
    /// <param name="program">The CLI's own executable; tests run the build directly.</param>
    public FenrefenAdapter(string? program = null)
    {
        // An explicit program wins, then the running executable if it is the native build, then
        // `dotnet` plus this assembly, and finally `fenrefen` from the path.
        if (program is not null)
        {
            _program = program;
            return;
        }
        var path = Environment.ProcessPath;
        if (path is not null && Path.GetFileNameWithoutExtension(path) == "fenrefen")
        {
            _program = path;
            return;
        }
        // Assembly.Location is empty in a single-file build. In that case there is no assembly to
        // pass, and the path fallback is used.
        if (path is not null && Path.GetFileNameWithoutExtension(path) == "dotnet"
            && typeof(FenrefenAdapter).Assembly.Location is { Length: > 0 } location)
        {
            _program = path;
            _assembly = location;
            return;
        }
        _program = "fenrefen";
    }

    public string Name => "fenrefen";

    public AgentInvocation Prepare(AgentContext context, string prompt, string? resumeSessionId)
    {
        // The check runs before anything is written, so a job missing either value leaves no
        // prompt file behind.
        if (context.FenrefenServerUrl is null || context.FenrefenTokenFile is null)
            throw new InvalidOperationException("Fenrefen's agent needs the task's access token and the API's address.");

        // The instructions and the goal are one prompt — the CLI has no separate system slot.
        var promptFile = Path.Combine(context.ConfigDirectory, "fenrefen-prompt.md");
        // On a resumed turn the instructions are already part of the session's history —
        // repeating them in every follow-up spends the user's budget to say what the agent
        // has already read.
        File.WriteAllText(
            promptFile,
            resumeSessionId is null
                ? File.ReadAllText(context.InstructionsFile).TrimEnd() + "\n\n---\n\n" + prompt
                : prompt);

        var environment = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["TEMPRAPP_SERVER_URL"] = context.FenrefenServerUrl,
            ["FENREFEN_ACCESS_TOKEN_FILE"] = context.FenrefenTokenFile,
            // Nobody is at this terminal: plain text, no tracking, no browser.
            ["CI"] = "1",
            ["DO_NOT_TRACK"] = "1",
            ["NO_COLOR"] = "1",
            ["FENREFEN_NO_LOGO"] = "1",
            ["FENREFEN_NO_BROWSER"] = "1",
        };

        var args = new List<string>();
        // Under `dotnet` the assembly must be the first argument, ahead of every CLI flag.
        if (_assembly is not null) args.Add(_assembly);
        args.AddRange([
            "--json",
            "-m", context.Job.Model,
            "--prompt-file", promptFile,
            "--max-turns", context.MaxTurns.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--max-cost", context.BudgetUsd.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
        ]);
        // Exactly one of the two modes is always passed.
        args.Add(context.PlanOnly ? "--plan" : "--yolo");
        if (resumeSessionId is not null)
        {
            args.Add("--id");
            args.Add(resumeSessionId);
        }

        return new AgentInvocation(_program, args, environment);
    }

    public void OnLine(string line, AgentRunState state, Action<string, object?> emit)
    {
        if (!ClaudeCodeAdapter.TryParse(line, out var root))
        {
            emit("log-chunk", new { text = AgentAdapters.Short(line, 2000) });
            return;
        }

        var payload = root.TryGetProperty("payload", out var p) ? p : default;

        switch (ClaudeCodeAdapter.Str(root, "kind"))
        {
            case "session":
                state.SessionId = ClaudeCodeAdapter.Str(payload, "sessionId") ?? state.SessionId;
                emit("step", new
                {
                    label = "agent started",
                    model = Name,
                    resolvedModel = ClaudeCodeAdapter.Str(payload, "model"),
                });
                break;

            case "assistant-start":
                state.Turns++;
                break;

            case "assistant-done":
                if (ClaudeCodeAdapter.Str(payload, "finalText") is { Length: > 0 } text) state.FinalText = text;
                break;

            case "tool-call-start":
            case "tool-call-request":
            {
                state.ToolCalls++;
                var tool = ClaudeCodeAdapter.Str(payload, "name") ?? "tool";
                var args = ArgumentsOf(payload);
                if (tool == "run_command")
                    emit("command", new { command = AgentAdapters.Short(ClaudeCodeAdapter.Str(args, "command"), 500) });
                else
                {
                    var path = ClaudeCodeAdapter.Str(args, "path") ?? ClaudeCodeAdapter.Str(args, "file_path");
                    if (tool is "write_file" or "patch_file") AgentAdapters.NoteFile(state, path, "");
                    emit("tool", new { tool, path });
                }
                break;
            }

            // Errors here are only logged. Whether the run failed is decided by the result line.
            case "turn-error" or "run-error":
                emit("error", new { message = AgentAdapters.Short(ClaudeCodeAdapter.Str(payload, "message"), 1000) });
                break;

            case "result":
                // An empty sessionId keeps the one from the session line instead of clearing it.
                state.SessionId = ClaudeCodeAdapter.Str(root, "sessionId") is { Length: > 0 } id ? id : state.SessionId;
                if (ClaudeCodeAdapter.Str(root, "summary") is { Length: > 0 } summary) state.FinalText = summary;

                // The run's total spend is preferred; without it, the usage's cost is added.
                if (root.TryGetProperty("spentUsd", out var spent) && spent.ValueKind == JsonValueKind.Number)
                    state.CostUsd = spent.GetDecimal();
                else if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object
                    && usage.TryGetProperty("costUsd", out var cost) && cost.ValueKind == JsonValueKind.Number)
                    state.CostUsd += cost.GetDecimal();

                // The result's list of changed files adds to those seen in the tool calls.
                if (root.TryGetProperty("filesChanged", out var files) && files.ValueKind == JsonValueKind.Array)
                    foreach (var file in files.EnumerateArray())
                        if (file.ValueKind == JsonValueKind.String) AgentAdapters.NoteFile(state, file.GetString(), "");

                // This is reassigned, never accumulated. Only the result's status decides, and a
                // result without a status is not an error. Earlier turn-error or run-error lines
                // leave it unchanged.
                state.ReportedError = ClaudeCodeAdapter.Str(root, "status") is { } status and not "ok";
                // A failed run's error is the last thing that says why.
                if (state.ReportedError && ClaudeCodeAdapter.Str(root, "error") is { Length: > 0 } error)
                    emit("error", new { message = AgentAdapters.Short(error, 1000) });
                emit("cost", new { usd = state.CostUsd, turns = state.Turns });
                break;
        }
    }

    private static JsonElement ArgumentsOf(JsonElement payload)
    {
        // The arguments come as a JSON string inside the payload. If it is malformed or not an
        // object, the result is default, so every Str on it yields null.
        if (ClaudeCodeAdapter.Str(payload, "argumentsJson") is { Length: > 0 } raw
            && ClaudeCodeAdapter.TryParse(raw, out var parsed)) return parsed;
        return default;
    }
}
