using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>Result of running one full turn.</summary>
public sealed class TurnResult
{
    /// <summary>The turn's final assistant text output.</summary>
    public string AssistantText { get; init; } = "";

    /// <summary>Tokens consumed by this run.</summary>
    public TokenUsage Usage { get; init; }

    /// <summary>True when the safety cap on tool-call iterations was hit.</summary>
    public bool ReachedIterationLimit { get; init; }

    /// <summary>Non-null when this turn produced an approved plan.</summary>
    public string? ApprovedPlan { get; init; }

    /// <summary>
    /// Approval mode carried with the turn's result, or null when none was set. It has no
    /// initializer, so a result built without setting it reports null rather than any default mode.
    /// </summary>
    public ApprovalMode? ImplementIn { get; init; }

    /// <summary>
    /// Set when a hook blocked the turn; carries the hook's message.
    /// </summary>
    public string? BlockedByHook { get; init; }

    /// <summary>
    /// Set when a hook vetoed the model's natural end-of-turn. The text is
    /// guidance to feed back to the model.
    /// </summary>
    public string? ContinueForHook { get; init; }
}
