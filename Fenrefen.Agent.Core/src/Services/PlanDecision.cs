/*
 * Records the user's ruling on a proposed plan: approval carries the approval mode to implement
 * in, and keep-planning carries optional feedback.
 */
namespace Fenrefen.Agent.Core.Services;

public enum PlanDecisionKind { Approve, KeepPlanning }

/// <summary>What the user decided about a proposed plan.</summary>
public sealed record PlanDecision(
    PlanDecisionKind Kind,
    ApprovalMode? ImplementIn = null,
    string? Feedback = null)
{
    /// <summary>
    /// Feedback stays null.
    /// </summary>
    public static PlanDecision Approve(ApprovalMode implementIn) =>
        new(PlanDecisionKind.Approve, implementIn);

    /// <summary>
    /// ImplementIn stays null, and the feedback may be null or blank.
    /// </summary>
    public static PlanDecision KeepPlanning(string? feedback = null) =>
        new(PlanDecisionKind.KeepPlanning, Feedback: feedback);
}
