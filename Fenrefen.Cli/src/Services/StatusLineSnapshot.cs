/*
 * Holds the input handed to the status-line command: an immutable snapshot of session, model and
 * mode fields, plus a mutable usage accumulator. Each StatusLineUsage.Add call takes one usage
 * payload, overwrites the last-turn token counts and adds them to running totals and cost. Add
 * never changes Turns.
 */
namespace Fenrefen.Cli.Services;

using System.Text.Json;


/// <summary>
/// The status-line command's input: session identity, model/context/usage gauges, and the
/// optional fields the local shell has — worktree session, vim mode, output style and effort.
/// Optional fields may be null.
/// </summary>
internal sealed record StatusLineSnapshot
{
    public required string SessionId { get; init; }
    public string? SessionName { get; init; }
    public required string Cwd { get; init; }
    public string? ProjectDir { get; init; }
    public IReadOnlyList<string> AddedDirs { get; init; } = [];
    public required string Version { get; init; }
    public required string ModelId { get; init; }
    public int? ContextWindowSize { get; init; }
    public string? Effort { get; init; }
    public string? OutputStyle { get; init; }
    public string? Persona { get; init; }
    public required string ApprovalMode { get; init; }
    public WorktreeSession.Opened? Worktree { get; init; }
    public string? VimMode { get; init; }
    public TimeSpan Duration { get; init; }
    /// <summary>
    /// Defaults to a fresh accumulator, so a snapshot built without usage reports Seen false and
    /// all zeros.
    /// </summary>
    public StatusLineUsage Usage { get; init; } = new();
}

/// <summary>
/// Accumulates per-turn usage from <see cref="ChatUsageReported"/> events over the session.
/// </summary>
internal sealed class StatusLineUsage
{
    public bool Seen { get; private set; }
    public int Turns { get; set; }
    public long LastPromptTokens { get; private set; }
    public long LastCompletionTokens { get; private set; }
    public long LastCachedTokens { get; private set; }
    public long TotalInputTokens { get; private set; }
    public long TotalOutputTokens { get; private set; }
    public double TotalCostUsd { get; private set; }

    public void Add(JsonElement payload)
    {
        // A non-object payload is ignored, leaving Seen and every total unchanged.
        if (payload.ValueKind != JsonValueKind.Object)
            return;
        Seen = true;
        LastPromptTokens = Long(payload, "promptTokens");
        LastCompletionTokens = Long(payload, "completionTokens");
        LastCachedTokens = Long(payload, "cachedTokens");
        // Totals add the just-read values. For example, prompt counts of 100 then 250 give
        // TotalInputTokens 350 and LastPromptTokens 250.
        TotalInputTokens += LastPromptTokens;
        TotalOutputTokens += LastCompletionTokens;
        // Cost is added only when costUsd is a number, while token counts still update.
        if (payload.TryGetProperty("costUsd", out var cost) && cost.ValueKind == JsonValueKind.Number)
            TotalCostUsd += cost.GetDouble();
    }

    /// <summary>
    /// A missing or non-numeric field yields 0, and a fractional value such as 12.7 truncates to
    /// 12.
    /// </summary>
    private static long Long(JsonElement payload, string name)
    {
        return payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? (long)value.GetDouble()
            : 0;
    }
}
