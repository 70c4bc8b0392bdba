using System.Text;
using System.Text.Json;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services;

public sealed partial class AgentTurnRunner
{
    private sealed class IdleSummary
    {
        public required CancellationTokenSource Cancel { get; init; }
        public required Task<(string Text, TokenUsage Usage)> Summary { get; init; }
        public required int Count { get; init; }
        public required AgentMessage Last { get; init; }
        public required DateTime IdleSinceUtc { get; init; }
    }

    private sealed class TurnState
    {
        public readonly StringBuilder TopLevelAssistantText = new();
        public readonly Dictionary<string, string> BubbleAgentNames = new();
        public readonly StringBuilder Reasoning = new();
        public bool Unattended;
        public bool ReachedIterationLimit;
        public TokenUsage Usage;
        public DateTime? ThinkingStartedUtc;
        public readonly HashSet<string> ClientHandledCallIds = new();
        public readonly HashSet<string> ServerStartedCallIds = new();
        /// <summary>Prompt approvals already acted on this turn, so a second event for the same call re-attaches instead of prompting twice.</summary>
        public readonly HashSet<string> AnsweredApprovals = new(StringComparer.Ordinal);
        public IReadOnlyList<WorkspaceSkill> WorkspaceSkills = Array.Empty<WorkspaceSkill>();
        /// <summary>The plan this turn carries to its save.</summary>
        public string? ApprovedPlan;
        /// <summary>What to do with an accepted plan this turn, or null.</summary>
        public ApprovalMode? ImplementIn;
        /// <summary>The server's run id for this turn (null on an in-process turn).</summary>
        public string? RunId;
        /// <summary>This turn's run token, paired with <see cref="RunId"/> (null on an in-process turn).</summary>
        public string? RunToken;
        /// <summary>
        /// Continuations run asynchronously, so whatever awaits this does not run inline on the
        /// thread that completes it.
        /// </summary>
        public readonly TaskCompletionSource ForegroundDone = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Volatile so a change made on one thread is seen by readers on another.
        /// </summary>
        public volatile bool Detached;
    }

    /// <summary>Run one tool of a named MCP server in this chat; the flag tells whether the result is an error.</summary>
    private async Task<(string Text, bool IsError)> CallMcpToolAsync(string server, string tool, string? argsJson, CancellationToken ct)
    {
        // Read once so the check and the calls below use the same instance.
        var mcp = Mcp;
        // Failures come back as error results rather than exceptions.
        if (mcp == null)
            return ("no MCP servers are running in this chat", true);
        // Server "git" and tool "status" give "git__status".
        var qualifiedName = server + "__" + tool;
        if (!mcp.IsMcpTool(qualifiedName))
            return ($"the MCP server \"{server}\" isn't running or has no tool \"{tool}\"", true);
        var result = await mcp.ExecuteAsync(qualifiedName, argsJson, ct).ConfigureAwait(false);
        // Any result whose text starts with "Error" in any letter case counts as an error, so
        // "error: timed out" sets the flag; the error flag rests on this prefix alone.
        return (result, result.StartsWith("Error", StringComparison.OrdinalIgnoreCase));
    }
}
