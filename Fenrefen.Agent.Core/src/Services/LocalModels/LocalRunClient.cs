using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services.LocalModels;

/// <summary>
/// <see cref="IRunClient"/> for models on the user's local OpenAI-compatible providers: the model is called directly from this
/// machine and its tool calls are handed to the app, instead of a cloud run.
/// </summary>
public sealed partial class LocalRunClient : IRunClient
{
    /// <summary>
    /// Models that refused a request carrying tools, remembered process-wide. Ids compare ignoring case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> NoTools = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Models that refused a request carrying <c>stream_options.include_usage</c>, remembered process-wide. Ids compare ignoring case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> NoStreamOptions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Models for which the small Ollama context window notice has been shown in this process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> SmallContextTold = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null run id is not a local run.
    /// </summary>
    public static bool IsLocalRun(string runId) => runId?.StartsWith("local-", StringComparison.Ordinal) == true;

    public async Task RunAgentTurnAsync(
        string mode,
        string? persona,
        string model,
        IEnumerable<AgentMessage> history,
        AgentMessage userMessage,
        List<object> toolManifest,
        RunWorkspaceContext? workspaceContext,
        Dictionary<string, string> personaModels,
        IReadOnlyList<RunPersona>? customPersonas,
        RunClient.RunPrefs? prefs,
        Func<RunEvent, Task> onEvent,
        Action<StartedRun>? onRunCreated,
        CancellationToken cancellationToken,
        RunWebAccess? webAccess = null,
        Dictionary<string, string>? mcpServerSlugs = null,
        RunPlaybook? playbook = null)
    {
        if (!LocalProviders.TryResolve(model, out LocalProvider provider, out string providerModel))
        {
            throw new InvalidOperationException($"{model} isn't a model on a local provider.");
        }

        // The chat's run id: "local-" so the rest of the app can tell; a local run has no run token.
        string runId = $"local-{Guid.NewGuid():N}";
        // The run id is reported before any model request is made.
        onRunCreated?.Invoke(new StartedRun { RunId = runId, RunToken = "" });

        // A custom persona with the same name, compared ignoring case, wins over the built-in
        // catalog. There is no persona prompt outside persona mode.
        string? personaPrompt = mode == "persona" && persona is not null
            ? ((customPersonas?.FirstOrDefault(p => string.Equals(p.Name, persona, StringComparison.OrdinalIgnoreCase))?.SystemPrompt)
                ?? PersonaCatalog.Find(persona)?.SystemPrompt)
            : null;
        // Concise mode is on unless a preference turns it off.
        bool concise = prefs?.UseConciseMode ?? true;

        var messages = new JsonArray();
        foreach (AgentMessage message in history)
        {
            messages.Add(ToWire(message));
        }
        messages.Add(ToWire(userMessage));

        // Ask mode never offers tools. The manifest is round-tripped through JSON into a
        // JsonArray. Anything that isn't an array leaves tools null.
        JsonArray? tools = mode != "ask" && toolManifest.Count > 0
            ? JsonNode.Parse(JsonSerializer.Serialize(toolManifest)) as JsonArray
            : null;
        // The playbook's skills only go into the prompt when the `skill` tool is offered.
        List<RunWorkspaceSkill>? skills = tools?.Any(t => t?["function"]?["name"] is JsonValue v && v.TryGetValue<string>(out var n) && n == "skill") == true
            ? playbook?.WorkspaceSkills
            : null;
        // A missing, zero or negative preference falls back to 100 iterations.
        int iterationLimit = prefs?.MaxTopLevelIterations is > 0 ? prefs.MaxTopLevelIterations.Value : 100;
        string? effort = LocalProviders.EffortToSend(prefs?.ReasoningEfforts?.GetValueOrDefault(model));
        // Ids the model minted are kept as-is; an id that is empty or already taken in this run gets a fresh random one.
        var usedCallIds = new HashSet<string>(StringComparer.Ordinal);
        // This flag is shared by reference with CallAsync, so the no-tools notice is emitted at
        // most once per run, whichever side sets it.
        var toldNoTools = new StrongBox<bool>();
        bool truncationNoticed = false;
        for (int iteration = 0; iteration < iterationLimit; iteration++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool firstTurn = iteration == 0;
            if (tools is { Count: > 0 } && NoTools.ContainsKey(model) && !toldNoTools.Value)
            {
                // A model remembered as refusing tools answers without them: say so once per run.
                toldNoTools.Value = true;
                await Emit(onEvent, "notice", new JsonObject
                {
                    ["message"] = "This model can't call tools here, so it's answering without them: it can't read or change files. Pick a model that supports tool calling for agent work.",
                }).ConfigureAwait(false);
            }
            (LocalChatResult result, int promptChars) = await CallAsync(provider, providerModel, model, offerTools =>
            {
                var request = new JsonArray
                {
                    new JsonObject
                    {
                        ["role"] = "system",
                        ["content"] = LocalAgentPrompt.Build(mode, personaPrompt, workspaceContext, concise, offerTools ? skills : null, firstTurn, offerTools),
                    },
                };
                foreach (JsonNode? node in messages)
                {
                    // A JsonNode can have only one parent, so each history node is cloned before
                    // it goes into the request array. Adding the original would throw.
                    request.Add(node!.DeepClone());
                }
                return request;
            }, tools, prefs, effort, runId, iteration, toldNoTools, onEvent, cancellationToken).ConfigureAwait(false);
            long tokens = result.PromptTokens;
            // Ollama serves a model with the context window it was started with. A small one drops the head of the prompt, so the user is
            // told once per model, and once per run when this request (estimated at four characters a token) didn't fit.
            if (LocalProviders.IsOllama(provider))
            {
                int? contextLength = await LocalProviders.OllamaContextAsync(provider, providerModel, cancellationToken).ConfigureAwait(false);
                if (contextLength is { } window)
                {
                    // TryAdd succeeds only the first time a model is seen, so this notice appears
                    // once per model per process.
                    if (window < 8192 && SmallContextTold.TryAdd(model, true))
                    {
                        await Emit(onEvent, "notice", new JsonObject { ["message"] = SmallContextNotice(providerModel, window) }).ConfigureAwait(false);
                    }
                    // For example, 40,000 characters estimate to 10,000 tokens. With a window of
                    // 8,192, the limit of 90% is 7,372.8, so the request counts as not fitting.
                    int estimate = promptChars / 4;
                    if (estimate > window * 0.9)
                    {
                        // The reported usage is raised to at least the estimate.
                        tokens = Math.Max(tokens, estimate);
                        if (!truncationNoticed)
                        {
                            truncationNoticed = true;
                            await Emit(onEvent, "notice", new JsonObject { ["message"] = TruncatedNotice(providerModel, estimate, window) }).ConfigureAwait(false);
                        }
                    }
                }
            }
            // No usage event is emitted when both counts are zero.
            if (tokens > 0 || result.CompletionTokens > 0)
            {
                await Emit(onEvent, "usage", new JsonObject
                {
                    ["promptTokens"] = tokens,
                    ["completionTokens"] = result.CompletionTokens,
                    ["costUsd"] = 0,
                }).ConfigureAwait(false);
            }

            // A reply with no tool calls ends the turn.
            if (result.ToolCalls.Count == 0)
            {
                return;
            }

            // Record this iteration's assistant message (its text, if any, with its tool calls), then the result of each call.
            var assistant = new JsonObject
            {
                ["role"] = "assistant",
                ["content"] = result.Text.Length > 0 ? result.Text : null,
            };
            var calls = new JsonArray();
            var pending = new List<LocalToolCall>();
            foreach (LocalToolCall call in result.ToolCalls)
            {
                // usedCallIds.Add only runs for a non-empty id. An empty or repeated id falls
                // through to a fresh one, which keeps every tool_call_id unique within the run.
                string id = call.Id.Length > 0 && usedCallIds.Add(call.Id) ? call.Id : NewCallId(usedCallIds);
                pending.Add(call with { Id = id });
                calls.Add(new JsonObject
                {
                    ["id"] = id,
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = call.Name, ["arguments"] = call.Arguments },
                });
            }
            assistant["tool_calls"] = calls;
            messages.Add(assistant);

            foreach (LocalToolCall call in pending)
            {
                // RunContinuationsAsynchronously keeps TrySetResult in PostToolResultAsync from
                // running this loop's continuation inline on the poster's thread.
                var completion = new TaskCompletionSource<(string Content, bool IsError)>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Registered before the request event is emitted, so a result posted while that
                // event is handled finds its completion source.
                _results[call.Id] = completion;
                try
                {
                    await Emit(onEvent, "tool-call-request", new JsonObject
                    {
                        ["callId"] = call.Id,
                        ["name"] = call.Name,
                        ["argumentsJson"] = call.Arguments,
                    }).ConfigureAwait(false);

                    // The result is posted back while the request event is handled; a call still unanswered afterwards didn't run.
                    string content = completion.Task.IsCompleted
                        ? (await completion.Task.ConfigureAwait(false)).Content
                        : "Error: the tool call didn't run.";
                    messages.Add(new JsonObject
                    {
                        ["role"] = "tool",
                        ["tool_call_id"] = call.Id,
                        ["content"] = content,
                    });
                }
                finally
                {
                    // Removed afterwards, so a result posted late for this id finds nothing and is
                    // ignored.
                    _results.TryRemove(call.Id, out _);
                }
            }
        }

        // Reached only when every iteration ended with tool calls.
        await Emit(onEvent, "iteration-limit-reached", new JsonObject()).ConfigureAwait(false);
    }

    internal static string SmallContextNotice(string model, int window) =>
        $"Ollama runs {model} with a {window:N0}-token context window, small for agent work: the instructions and tools take about 2,000 of it, and a longer conversation won't fit. Start Ollama with OLLAMA_CONTEXT_LENGTH=32768 (or more).";

    internal static string TruncatedNotice(string model, int estimate, int window) =>
        $"This request (about {estimate:N0} tokens) didn't fit {model}'s {window:N0}-token context window, so Ollama dropped its beginning, where the instructions and tools are. /compact shortens the conversation; a larger OLLAMA_CONTEXT_LENGTH gives the model more room.";

    /// <summary>The names of the offered tools' functions.</summary>
    static HashSet<string> ToolNames(JsonArray? tools)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Null tools give an empty set.
        foreach (JsonNode? tool in tools ?? new JsonArray())
        {
            if (tool?["function"]?["name"] is JsonValue value && value.TryGetValue<string>(out string? name))
            {
                names.Add(name);
            }
        }
        return names;
    }

    /// <summary>
    /// Completed by <see cref="PostToolResultAsync"/> when a tool call's result arrives. Keyed by the tool calls' own ids, compared ordinally.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<(string Content, bool IsError)>> _results = new(StringComparer.Ordinal);

    public Task PostToolResultAsync(string runId, string runToken, string callId, string content, bool isError, CancellationToken cancellationToken)
    {
        // An unknown or already removed id is ignored. TrySetResult makes a second post for the
        // same call a no-op.
        if (_results.TryGetValue(callId, out TaskCompletionSource<(string, bool)>? pending))
        {
            pending.TrySetResult((content, isError));
        }
        return Task.CompletedTask;
    }
    // A local run has no server to acknowledge, approve or cancel with.
    public Task AckToolCallAsync(string runId, string runToken, string callId, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task PostApprovalAsync(string runId, string runToken, string approvalId, string decision, string message, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task CancelRunAsync(string runId, string runToken) => Task.CompletedTask;

    /// <summary>
    /// A fresh id for a call whose own id was empty or already taken: <c>call_</c> followed by 12 hex characters.
    /// </summary>
    static string NewCallId(HashSet<string> taken)
    {
        string id;
        do
        {
            // Each candidate is 12 hex characters of a new GUID. The loop retries until the id is
            // new to the set, and adding it also reserves it.
            id = "call_" + Guid.NewGuid().ToString("N")[..12];
        } while (!taken.Add(id));
        return id;
    }

    /// <summary>Turns a conversation history message into its OpenAI wire shape, with the user text and its attached images.</summary>
    internal static JsonObject ToWire(AgentMessage message)
    {
        var wire = new JsonObject { ["role"] = message.Role };
        if (message.ImageDataUrls is { Count: > 0 } images)
        {
            // The text part always comes first, as an empty string when the message has no
            // content.
            var content = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = message.Content ?? "" } };
            foreach (string url in images)
            {
                content.Add(new JsonObject
                {
                    ["type"] = "image_url",
                    ["image_url"] = new JsonObject { ["url"] = url },
                });
            }
            wire["content"] = content;
        }
        else
        {
            wire["content"] = message.Content ?? "";
        }
        if (message.ToolCallId is not null)
        {
            wire["tool_call_id"] = message.ToolCallId;
        }
        return wire;
    }

    /// <summary>Hands one run event to the listener, its payload as a detached JSON element.</summary>
    private static Task Emit(Func<RunEvent, Task> onEvent, string kind, JsonObject payload)
    {
        using JsonDocument document = JsonDocument.Parse(payload.ToJsonString());
        return onEvent(new RunEvent { Kind = kind, Payload = document.RootElement.Clone() });
    }

    /// <summary>
    /// Streams one request's assistant text and reasoning to the chat as events, in order. While deciding, text is held back until it is
    /// clear whether it is prose or a tool call written as text.
    /// </summary>
    private sealed class Transcript(
        Func<RunEvent, Task> onEvent, CancellationToken ct, Task pending,
        bool started, string bubbleId, bool deciding, StringBuilder held)
    {
        public Task Pending { get => pending; private set => pending = value; }

        /// <summary>
        /// Each event is chained after the previous one's task, so events go out in order even
        /// though callers don't await them. If ct is cancelled, the continuation is cancelled, and
        /// so is every event chained after it.
        /// </summary>
        void Emit(string kind, JsonObject payload)
        {
            // Each event is sent after the previous one, so they arrive in order.
            Pending = pending.ContinueWith(_ => LocalRunClient.Emit(onEvent, kind, payload), ct,
                TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }

        public void AppendText(string text)
        {
            // assistant-start is sent once per transcript, before the first delta.
            if (!started)
            {
                started = true;
                Emit("assistant-start", new JsonObject { ["id"] = bubbleId });
            }
            Emit("assistant-delta", new JsonObject { ["id"] = bubbleId, ["textDelta"] = text });
        }

        public void OnDelta(string text)
        {
            if (deciding)
            {
                held.Append(text);
                // The held text is classified again with each delta; once decided, it is released and later text goes straight through.
                if (TextToolCalls.Classify(held.ToString()) == TextToolCalls.Verdict.Hold) { return; }
                deciding = false;
                text = held.ToString();
                held.Clear();
            }
            AppendText(text);
        }
        public void OnReasoning(string reasoning) => Emit("reasoning-delta", new JsonObject { ["textDelta"] = reasoning });
    }
}
