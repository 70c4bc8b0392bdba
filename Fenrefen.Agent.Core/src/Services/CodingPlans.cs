/*
 * Decides from a model's coding plan whether work nobody is watching may run on it, and formats a
 * cost line when plan usage is involved. The public overload looks up the model's plan through
 * ModelCatalogClient.PlanOf and hands it to the internal overload, which applies the rule.
 * DescribeCost reads only the TokenUsage it is given and uses the catalogue only to name a plan.
 */
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>A plan and how it's shown to a person: an id for the code, a name for the words.</summary>
/// <param name="Plan">Stable id (<c>cline-pass</c>); what the catalogue's <c>plan</c> carries.</param>
/// <param name="Name">For showing, in the picker, the cost line and the refusal below.</param>
public sealed record CodingPlanRef(string Plan, string Name);

/// <summary>
/// What a coding plan's terms mean for an unattended run: the check that stops work nobody is
/// watching from running on a plan meant for interactive use, and the cost line for plan usage.
/// </summary>
public static class CodingPlans
{
    /// <summary>
    /// The refusal for a model whose plan doesn't allow unattended use, or <c>null</c>
    /// when the model isn't on a plan, or is on one whose terms allow it.
    /// </summary>
    public static string? UnattendedRefusal(string model) =>
        UnattendedRefusal(ModelCatalogClient.PlanOf(model));

    /// <summary>
    /// No plan passes, as with a model on an API key, and so does the one allowed plan id compared
    /// without regard to case; any other plan returns the refusal naming the plan's Name.
    /// </summary>
    internal static string? UnattendedRefusal(CodingPlanRef? plan) =>
        plan is { } p && !string.Equals(p.Plan, "cline-pass", StringComparison.OrdinalIgnoreCase)
            ? $"{p.Name} is for your own interactive use, so a loop, a scheduled task or other "
              + "work nobody is watching can't run on it. Pick a model on an API key for it "
              + "(ClinePass is the one coding plan that allows this)."
            : null;

    /// <summary>
    /// Cost for showing when a coding plan is involved: the dollar amount and the plan's name,
    /// plus what the tokens would have cost at API prices when that's known. <c>null</c> when
    /// no plan is involved.
    /// </summary>
    public static string? DescribeCost(TokenUsage usage, string format = "0.00")
    {
        // Either field marks plan usage: with neither, there is no cost line to show.
        if (usage.Plan is null && usage.PlanValueUsd is null)
            return null;

        // A missing CostUsd shows as 0, and the invariant culture keeps a "." decimal point
        // whatever the machine's locale.
        var dollars = (usage.CostUsd ?? 0).ToString(format, System.Globalization.CultureInfo.InvariantCulture);
        // Name order: the usage's own PlanName, then the catalogue's name for the plan id, then
        // the words "coding plan" when only PlanValueUsd is set.
        var plan = usage.PlanName ?? (usage.Plan is { } id ? ModelCatalogClient.PlanNameOf(id) : "coding plan");

        // The format argument applies only to the dollar amount, and the API value always has two
        // decimals: a cost of 0 and a value of 1.234 give "$0.00 (name, worth $1.23 at API
        // prices)".
        return usage.PlanValueUsd is { } value
            ? $"${dollars} ({plan}, worth ${value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} at API prices)"
            : $"${dollars} ({plan})";
    }
}
