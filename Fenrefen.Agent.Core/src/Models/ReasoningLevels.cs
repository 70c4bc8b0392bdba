namespace Fenrefen.Agent.Core.Models;

/// <summary>
/// How the composer's reasoning control works. The sentinel is below because a model's own
/// null already means "use backendDefaultReasoningLevel", a third thing the picker must be
/// able to say.
/// </summary>
public static class ReasoningLevels
{
    /// <summary>No override: send nothing and let the model say which level to run.</summary>
    public const string Default = "default";

    /// <summary>
    /// Matched exactly and case-sensitively, so "High" is not pickable, and neither is Default.
    /// </summary>
    static readonly string[] Known = [
        "none", "minimal", "low", "medium", "high", "xhigh", "max", "on",
    ];

    /// <summary>Whether this is a level the picker should offer.</summary>
    public static bool IsPickable(string? level) => level is not null && Array.IndexOf(Known, level) >= 0;

    /// <summary>How a level is labelled. Unknown values pass through untouched.</summary>
    public static string Label(string? level)
        => level switch
        {
            Default or null => "Default",
            "none" => "Off",
            "minimal" => "Minimal",
            "low" => "Low",
            "medium" => "Medium",
            "high" => "High",
            "xhigh" => "Extra high",
            "max" => "Max",
            "on" => "On",
            _ => level,
        };

    /// <summary>
    /// The level to send for <paramref name="model"/>. Nothing copes with a level a model
    /// doesn't take: GAAP falls back for some providers and rejects the run for others.
    /// </summary>
    public static string? Current(ModelOption? model, string? picked)
        => model is not null && picked is not null && Enumerable.Contains(model.ReasoningLevels, picked)
            ? picked
            : Default;

    /// <summary>
    /// The picks that still belong to the current catalog: each model's own levels, so a model
    /// that caps out keeps its level without every model doing that.
    /// </summary>
    public static Dictionary<string, string> Shown(
        IReadOnlyDictionary<string, string> picks, IEnumerable<ModelOption> catalog)
    {
        // Copied under a case-insensitive comparer so a pick keyed "GPT-X" still finds model
        // "gpt-x". Two picks differing only by case make this constructor throw.
        var byId = new Dictionary<string, string>(picks, StringComparer.OrdinalIgnoreCase);
        var shown = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var model in catalog)
        {
            // Picks for models no longer in the catalog are dropped here.
            if (!byId.TryGetValue(model.Id, out var level)) continue;
            // A pick survives only if this model still offers that exact level; the level compare
            // stays case-sensitive.
            if (Enumerable.Contains(model.ReasoningLevels, level)) shown[model.Id] = level;
        }
        return shown;
    }

    /// <summary>The levels a model takes, plain-language first.</summary>
    public static IReadOnlyList<ReasoningChoice> Choices(ModelOption? model)
    {
        // Default always comes first, so a null model still yields a one-row picker.
        var choices = new List<ReasoningChoice> { new(Default) };
        if (model is not null)
            choices.AddRange(model.ReasoningLevels.Select(level => new ReasoningChoice(level)));
        return choices;
    }
}

/// <summary>One row of the reasoning picker, carrying its own label so Avalonia can bind it.</summary>
public sealed record ReasoningChoice(string Level)
{
    /// <summary>
    /// Unknown levels show their raw string, because Label passes them through.
    /// </summary>
    public override string ToString() => ReasoningLevels.Label(Level);
}
