using System.Collections.Generic;

namespace Fenrefen.Agent.Core.Models;

/// <summary>
/// A model selectable in the client, whichever provider it comes from, so the rest of the code never has to know which one.
/// </summary>
public sealed class ModelOption
{
    public required string Id { get; init; }
    // Nullable on purpose: whether an unpriced model is actually FREE is exactly what the user needs to know,
    // and a `0` default would say "free" when it means "nobody knows".
    public double? PromptPricePerMillion { get; init; }
    public double? CompletionPricePerMillion { get; init; }
    public int? ContextLength { get; init; }
    public bool? SupportsVision { get; init; }
    public bool? SupportsTools { get; init; }
    public bool IsLocal { get; init; }
    public string? ProviderName { get; init; }
    public string? DisplayName { get; init; }

    /// <summary>"plan" for a model served by a coding plan.</summary>
    public string? Billing { get; init; }
    /// <summary>The key of the plan serving this model.</summary>
    public string? Plan { get; init; }
    public string? PlanName { get; init; }
    /// <summary>
    /// Case-insensitive, so "Plan" and "PLAN" both count.
    /// </summary>
    public bool IsPlan => string.Equals(Billing, "plan", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Reasoning levels the model offers.</summary>
    public IReadOnlyList<string> ReasoningLevels { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Checks run in order: plan first, then local, then prices. Both prices must be known, for
    /// example 0.5 and 1.5 gives "$0.50 in / $1.50 out per M tok". If only one price is known, the
    /// label is "pricing unknown".
    /// </summary>
    public string PriceLabel => IsPlan
        ? "Plan · " + (PlanName ?? Plan ?? "coding plan")
        : IsLocal
            ? $"{ProviderName ?? "local"} · free"
            : PromptPricePerMillion is { } prompt && CompletionPricePerMillion is { } completion
                ? prompt == 0 && completion == 0
                    ? "free"
                    : $"${prompt:0.00} in / ${completion:0.00} out per M tok"
                : "pricing unknown";

    /// <summary>
    /// The label is added only for a plan model or when at least one price is known. A local model
    /// with no prices shows just its Id.
    /// </summary>
    public override string ToString() => IsPlan || PromptPricePerMillion is not null || CompletionPricePerMillion is not null
        ? $"{Id} ({PriceLabel})"
        : Id;
}
