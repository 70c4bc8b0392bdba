using System.Text.Json.Serialization;

namespace Fenrefen.Agent.Core.Models;

/// <summary>A persona from the organization policy. It rides every run as system direction.</summary>
public sealed class OrgPersonaInfo
{
    /// <summary>
    /// Missing fields deserialize to empty strings, not null, so callers can use these text values
    /// without null checks.
    /// </summary>
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("systemPrompt")] public string SystemPrompt { get; set; } = "";

    /// <summary>A Material icon name rendered next to the persona in the composer's picker. Optional.</summary>
    [JsonPropertyName("icon")] public string? Icon { get; set; }

    /// <summary>The icon font: <c>filled</c> (the default) or <c>outlined</c>.</summary>
    [JsonPropertyName("iconFont")] public string? IconFont { get; set; }

    /// <summary>A color for the icon. Optional.</summary>
    [JsonPropertyName("iconColor")] public string? IconColor { get; set; }

    /// <summary>
    /// Tools this persona may use. Enforced on the GAAP API; on the VS Code extension (Ink's v1
    /// SDK) they're advisory — the system prompt tells the model.
    /// </summary>
    [JsonPropertyName("allowedTools")] public List<string>? AllowedTools { get; set; }
}

/// <summary>A slash command from the organization policy.</summary>
public sealed class OrgSlashCommandInfo
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("promptPrefix")] public string PromptPrefix { get; set; } = "";
    /// <summary>
    /// Absent in the JSON means false.
    /// </summary>
    [JsonPropertyName("requiresContext")] public bool RequiresContext { get; set; }
}
