using System.Text.Json.Serialization;

namespace Fenrefen.Agent.Core.Models;

/// <summary>
/// A file a turn changed, with both versions, so the checkpoint can be walked in either
/// direction without asking anyone.
/// </summary>
public sealed class CheckpointFile
{
    /// <summary>
    /// Missing in the JSON gives an empty path, not null.
    /// </summary>
    [JsonPropertyName("path")] public string Path { get; set; } = "";

    /// <summary>
    /// The file before the turn, or <c>null</c> when the turn created it. Kept rather than
    /// walked back from the working tree, because Ink's tools write without asking and its
    /// notity output does not say what it did.
    /// </summary>
    [JsonPropertyName("before")] public string? Before { get; set; }

    /// <summary>The file after the turn, or <c>null</c> when the turn deleted it.</summary>
    [JsonPropertyName("after")] public string? After { get; set; }
}

/// <summary>
/// What a turn changed in the working tree, so it can be rewound.
/// </summary>
/// <remarks>
/// Deliberately NOT git. Version control belongs to the developer and the tool will not touch
/// it: no stash, no reset, no checkout. This records file contents inside the workspace and
/// puts them back on request, leaving the repository exactly as the developer found it.
/// </remarks>
public sealed class SessionCheckpoint
{
    /// <summary>Where the conversation was, so rewinding the files rewinds what Ink has heard.</summary>
    [JsonPropertyName("historyIndex")] public int HistoryIndex { get; set; }

    [JsonPropertyName("prompt")] public string Prompt { get; set; } = "";
    [JsonPropertyName("atUtc")] public DateTime AtUtc { get; set; }

    /// <summary>
    /// Whether the turn ran a command. Listed so the rewind can say it is rewinding files and
    /// NOT what the command did, because a command's effect is not revertible in general.
    /// </summary>
    [JsonPropertyName("ranCommands")] public bool RanCommands { get; set; }

    /// <summary>
    /// Empty when the turn changed no files. Such a checkpoint can still carry RanCommands.
    /// </summary>
    [JsonPropertyName("files")] public List<CheckpointFile> Files { get; set; } = [];
}

/// <summary>
/// What a session has spent, by observation rather than by guess.
/// </summary>
/// <remarks>
/// Ink's client never asks for usage and its settings screen says so outright
/// (CopilotClient.ts carries no include_usage), so there is no meter to read. The server
/// reports per turn instead, and that is what this sums.
/// </remarks>
public sealed class SessionUsageTotal
{
    [JsonPropertyName("promptTokens")] public long PromptTokens { get; set; }
    [JsonPropertyName("completionTokens")] public long CompletionTokens { get; set; }
    [JsonPropertyName("cachedTokens")] public long CachedTokens { get; set; }
    [JsonPropertyName("costUsd")] public double CostUsd { get; set; }
    [JsonPropertyName("turns")] public int Turns { get; set; }

    /// <summary>
    /// What the turns run over a coding plan would have cost at API prices. Not an extra spend,
    /// and not counted in <see cref="CostUsd"/>.
    /// </summary>
    [JsonPropertyName("planValueUsd"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double PlanValueUsd { get; set; }

    /// <summary>
    /// True once a turn ran through a model the price list does not know. The figure is then
    /// what is known and nothing pretends to be the whole bill, because the message conflates
    /// "nothing spent" with "prices missing".
    /// </summary>
    [JsonPropertyName("costIncomplete")] public bool CostIncomplete { get; set; }

    /// <summary>
    /// Cached tokens are not added here; only prompt and completion count.
    /// </summary>
    public long TotalTokens => PromptTokens + CompletionTokens;

    public void Add(TokenUsage turn)
    {
        PromptTokens += turn.PromptTokens;
        CompletionTokens += turn.CompletionTokens;
        CachedTokens += turn.CachedTokens;
        // A turn without a price still adds its tokens and counts as a turn. Add never clears the
        // incomplete flag, so one unpriced turn marks the whole session.
        if (turn.CostUsd is { } cost) CostUsd += cost;
        else CostIncomplete = true;
        // A missing plan value is simply skipped and does not mark anything incomplete.
        if (turn.PlanValueUsd is { } planValue) PlanValueUsd += planValue;
        Turns++;
    }

    /// <summary>One line, for a window that is narrow and a person who is not reading a ledger.</summary>
    public string Describe()
    {
        var turns = Turns == 1 ? "1 turn" : $"{Turns} turns";
        // For example, 1.234 with an unpriced turn reads "at least $1.23". The decimal separator
        // follows the current culture.
        var cost = CostIncomplete ? $"at least ${CostUsd:0.00}" : $"${CostUsd:0.00}";
        // A zero plan value is also left out of the JSON, through WhenWritingDefault.
        if (PlanValueUsd > 0)
        {
            cost += $" (plus coding plan turns worth ${PlanValueUsd:0.00} at API prices)";
        }
        var cached = CachedTokens > 0 ? " (" + Tokens(CachedTokens) + " cached)" : "";
        // For example: "$0.42 over 3 turns · 12.3k tokens in (4k cached), 850 out".
        return $"{cost} over {turns} · {Tokens(PromptTokens)} tokens in{cached}, {Tokens(CompletionTokens)} out";
    }

    /// <summary>
    /// Examples: 999 gives "999", 1500 gives "1.5k", 12345 gives "12.3k". Only the below-1000
    /// branch is invariant-culture.
    /// </summary>
    public static string Tokens(long count) => count < 1000
        ? count.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : $"{count / 1000.0:0.#}k";
}
