/*
 * Defines System.Text.Json shapes for run output lines and a usage report. SessionStartLine and
 * ToolResultLine each pair a fixed kind string with a typed payload. RunEventLine instead holds a
 * sequence number, an optional kind and an untyped payload, so a line of any kind can be read into
 * it. UsageReport carries overall totals plus a per-model list of UsageReportModel rows.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenrefen.Cli.Models;

public sealed class SessionStartLine
{
    /// <summary>
    /// Kind has only a getter, so System.Text.Json writes the constant "session" but never sets it
    /// when reading.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind => "session";

    [JsonPropertyName("payload")]
    public SessionStartPayload Payload { get; init; } = new();
}

public sealed class SessionStartPayload
{
    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = "";

    [JsonPropertyName("model")]
    public string Model { get; init; } = "";

    [JsonPropertyName("workspace")]
    public string Workspace { get; init; } = "";

    /// <summary>
    /// An unset environment or sandbox serializes as "local" or "off" rather than as an empty
    /// string.
    /// </summary>
    [JsonPropertyName("environment")]
    public string Environment { get; init; } = "local";

    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("approvalMode")]
    public string ApprovalMode { get; init; } = "";

    [JsonPropertyName("webSearch")]
    public bool WebSearch { get; init; }

    [JsonPropertyName("sandbox")]
    public string Sandbox { get; init; } = "off";

    /// <summary>
    /// When null, the maxCostUsd key is left out of the JSON instead of being written as null.
    /// </summary>
    [JsonPropertyName("maxCostUsd")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? MaxCostUsd { get; init; }
    
}

public sealed class ToolResultLine
{
    [JsonPropertyName("kind")]
    public string Kind => "tool-result";

    [JsonPropertyName("payload")]
    public ToolResultPayload Payload { get; init; } = new();
}

public sealed class ToolResultPayload
{
    /// <summary>
    /// Being a const, this value is never part of the serialized payload.
    /// </summary>
    public const int MaxOutputChars = 32_000;

    [JsonPropertyName("callId")]
    public string CallId { get; init; } = "";

    [JsonPropertyName("isError")]
    public bool IsError { get; init; }

    [JsonPropertyName("output")]
    public string Output { get; init; } = "";

    [JsonPropertyName("truncated")]
    public bool Truncated { get; init; }
}

public sealed class RunEventLine
{
    [JsonPropertyName("seq")]
    public long Seq { get; init; }

    [JsonPropertyName("kind")]
    public string? Kind { get; init; }

    /// <summary>
    /// Kept as a raw JsonElement so the payload stays unparsed whatever its kind. If the key is
    /// absent on read, it stays default, whose ValueKind is Undefined.
    /// </summary>
    [JsonPropertyName("payload")]
    public JsonElement Payload { get; init; }
}

public sealed class UsageReport
{
    [JsonPropertyName("range")]
    public string Range { get; init; } = "";

    [JsonPropertyName("runs")]
    public int Runs { get; init; }

    [JsonPropertyName("promptTokens")]
    public long PromptTokens { get; init; }

    [JsonPropertyName("completionTokens")]
    public long CompletionTokens { get; init; }

    [JsonPropertyName("totalTokens")]
    public long TotalTokens { get; init; }

    [JsonPropertyName("costUsd")]
    public double CostUsd { get; init; }

    /// <summary>
    /// Starts as an empty list, so byModel serializes as [] rather than null when no rows are
    /// added.
    /// </summary>
    [JsonPropertyName("byModel")]
    public List<UsageReportModel> ByModel { get; init; } = new();
}

public sealed class UsageReportModel
{
    [JsonPropertyName("model")]
    public string Model { get; init; } = "";

    [JsonPropertyName("runs")]
    public int Runs { get; init; }

    [JsonPropertyName("totalTokens")]
    public long TotalTokens { get; init; }

    [JsonPropertyName("costUsd")]
    public double CostUsd { get; init; }
}
