/*
 * Token counts and costs for a model round; the + operator merges two rounds into a new total,
 * leaving both operands unchanged.
 */
namespace Fenrefen.Agent.Core.Models;

public class TokenUsage
{
    public long PromptTokens { get; set; }
    public long CompletionTokens { get; set; }
    public long TotalTokens { get; set; }
    public long CachedTokens { get; set; }
    public double? CostUsd { get; set; }

    public string? Plan { get; set; }
    public string? PlanName { get; set; }
    public double? PlanValueUsd { get; set; }

    /// <summary>
    /// Costs are added with null as 0, so null + null gives CostUsd 0, while PlanValueUsd stays
    /// null only when both sides are null: null + 2.5 is 2.5.
    /// </summary>
    public static TokenUsage operator +(TokenUsage a, TokenUsage b) => new()
    {
        PromptTokens = a.PromptTokens + b.PromptTokens,
        CompletionTokens = a.CompletionTokens + b.CompletionTokens,
        TotalTokens = a.TotalTokens + b.TotalTokens,
        CachedTokens = a.CachedTokens + b.CachedTokens,
        CostUsd = (a.CostUsd ?? 0) + (b.CostUsd ?? 0),
        // the latest round's plan wins, and a round without one keeps the last seen plan
        Plan = b.Plan ?? a.Plan,
        PlanName = b.PlanName ?? a.PlanName,
        PlanValueUsd = a.PlanValueUsd is null && b.PlanValueUsd is null ? null : (a.PlanValueUsd ?? 0) + (b.PlanValueUsd ?? 0)
    };
}
