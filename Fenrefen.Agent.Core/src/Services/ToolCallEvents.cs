using Fenrefen.Agent.Core.Tools;
namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Raised when a tool call needs user confirmation.
/// </summary>
/// <param name="CallId">Correlates the <see cref="ToolCallCompletedEvent"/> once approved.</param>
/// <param name="ToolName">Tool to execute once approved.</param>
/// <param name="ArgsJson">Arguments the model passed.</param>
/// <param name="Summary">Human-readable one-line preview for the approval dialog and timeline.</param>
public sealed record ToolApprovalRequest(string CallId, string ToolName, string ArgsJson, string Summary)
{
    /// <summary>
    /// The permission rule that made this approval necessary, if any.
    /// </summary>
    public string? AskRule { get; init; }

    /// <summary>
    /// The rule's reason text, if any.
    /// </summary>
    public string? AskReason { get; init; }

    /// <summary>
    /// Workspace root this approval applies to, if any.
    /// </summary>
    public string? Root { get; init; }
}

/// <summary>
/// A streamed delta from the assistant's text output for the current iteration.
/// Multiple deltas are emitted per message; callers should concatenate them in order.
/// </summary>
/// <param name="BubbleId">Identifies the in-progress assistant message so the UI can update a single bubble.</param>
/// <param name="AgentName">Friendly label for who is performing the action, e.g. "Subagent plan" or "Subagent plan:git". Null for the top-level agent.</param>
/// <param name="Delta">New text fragment to append to the in-progress message.</param>
public sealed record AssistantTextDeltaEvent(string BubbleId, string? AgentName, string Delta);

/// <summary>
/// Emitted once the assistant's text for this iteration is complete.
/// </summary>
/// <param name="BubbleId">Same id used for the delta events of this message.</param>
/// <param name="AgentName">Same label as the deltas for this message.</param>
/// <param name="FinalText">The complete assistant text.</param>
public sealed record AssistantTextDoneEvent(string BubbleId, string? AgentName, string FinalText);

/// <summary>
/// Emitted when a tool begins executing. Pair with <see cref="ToolCallCompletedEvent"/>
/// (matched on <see cref="CallId"/>) to render a collapsible "tool call in progress" bubble.
/// </summary>
/// <param name="CallId">Provider-assigned identifier correlating this event with its completion.</param>
/// <param name="ToolName">Tool name as the model called it.</param>
/// <param name="ArgsJson">Raw JSON argument object the model passed.</param>
/// <param name="Summary">Human-readable one-line preview, e.g. "bash: git status".</param>
public sealed record ToolCallStartedEvent(
    string CallId,
    string ToolName,
    string ArgsJson,
    string Summary)
{
    /// <summary>Friendly label of the agent running this tool. Null for top-level.</summary>
    public string? AgentName { get; init; }

    /// <summary>
    /// When this call was issued by a subagent, the parent's call id. Null for
    /// top-level calls. Lets the UI nest subagent tool calls under the right parent.
    /// </summary>
    public string? ParentCallId { get; init; }
}

/// <summary>
/// Emitted when a tool finishes.
/// </summary>
/// <param name="CallId">Matches the <see cref="ToolCallStartedEvent.CallId"/>.</param>
/// <param name="IsError">True when the result should be rendered as an error.</param>
/// <param name="Result">The tool's textual output.</param>
/// <param name="Status">Outcome status of the call, e.g. <c>ok</c>.</param>
/// <param name="SignIn">
/// Structured MCP sign-in request when the call awaits sign-in, else null.
/// </param>
/// <param name="NotAllowed">
/// True when the tool or server was withheld.
/// </param>
/// <param name="RequestAccessUrl">
/// Link that files an access request for the withheld tool or server, carried
/// alongside <see cref="NotAllowed"/>. Null when no request can be addressed.
/// </param>
public sealed record ToolCallCompletedEvent(
    string CallId,
    bool IsError,
    string? Result = null,
    string? Status = null,
    McpSignInRequired.Request? SignIn = null,
    bool NotAllowed = false,
    string? RequestAccessUrl = null);

/// <summary>
/// A chunk of streaming output from a running tool call.
/// Emitted between <see cref="ToolCallStartedEvent"/> and
/// <see cref="ToolCallCompletedEvent"/> for the same <see cref="CallId"/>.
/// </summary>
/// <param name="CallId">Matches the <see cref="ToolCallStartedEvent.CallId"/>.</param>
/// <param name="Chunk">
/// A flushed chunk of output text. UIs that only want to render final output
/// can ignore this event.
/// </param>
public sealed record ToolCallOutputEvent(string CallId, string Chunk);
