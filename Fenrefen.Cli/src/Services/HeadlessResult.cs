/*
 * Holds the final result of a headless run and serializes it with System.Text.Json, keyed by the
 * attribute names; token usage is copied into the nested UsageDto through From. Null optional
 * fields are dropped, while the strings and the file list start non-null, so they are always
 * written.
 */
using System.Text.Json.Serialization;

namespace Fenrefen.Cli.Services;

/// <summary>
/// Final machine-readable result of a headless run, emitted as the last <c>--output-format json</c>
/// object. CI & scripts parse <see cref="Status"/> instead of grepping rendered chat output.
/// </summary>
public sealed class HeadlessResult
{
    /// <summary>
    /// Get-only but still serialized, so every output carries kind "result".
    /// </summary>
    [JsonPropertyName("kind")] public string Kind => "result";
    /// <summary>
    /// Starts as "ok" with ExitCode 0, so a run reads as a success unless a caller overwrites both.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "ok";
    [JsonPropertyName("exitCode")] public int ExitCode { get; set; }
    [JsonPropertyName("summary")] public string Summary { get; set; } = "";
    /// <summary>
    /// Omitted when null, like Usage and SpentUsd.
    /// </summary>
    [JsonPropertyName("error")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Error { get; set; }
    [JsonPropertyName("model")] public string Model { get; set; } = "";
    [JsonPropertyName("sessionId")] public string SessionId { get; set; } = "";
    /// <summary>
    /// Starts empty, so a run with no changed files serializes as [] rather than null.
    /// </summary>
    [JsonPropertyName("filesChanged")] public List<string> FilesChanged { get; set; } = [];
    [JsonPropertyName("usage")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public UsageDto? Usage { get; set; }
    /// <summary>Dollars this run cost. Absent when nothing was priced (a local model).</summary>
    [JsonPropertyName("spentUsd")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? SpentUsd { get; set; }
    /// <summary>
    /// Default options give compact single-line JSON.
    /// </summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this);

    public sealed class UsageDto
    {
        [JsonPropertyName("promptTokens")] public long PromptTokens { get; set; }
        [JsonPropertyName("completionTokens")] public long CompletionTokens { get; set; }
        [JsonPropertyName("totalTokens")] public long TotalTokens { get; set; }
        [JsonPropertyName("costUsd")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? CostUsd { get; set; }
        [JsonPropertyName("plan")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Plan { get; set; }
        [JsonPropertyName("planValueUsd")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? PlanValueUsd { get; set; }

        /// <summary>
        /// Copies each field one to one; null pricing or plan values stay null and are then
        /// omitted.
        /// </summary>
        public static UsageDto From(Fenrefen.Agent.Core.Models.TokenUsage usage) => new()
        {
            PromptTokens = usage.PromptTokens,
            CompletionTokens = usage.CompletionTokens,
            TotalTokens = usage.TotalTokens,
            CostUsd = usage.CostUsd,
            Plan = usage.Plan,
            PlanValueUsd = usage.PlanValueUsd,
        };
    }
}
