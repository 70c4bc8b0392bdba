/*
 * Defines the data shapes that System.Text.Json turns into and out of the agent's run traffic,
 * with each property bound to a fixed camelCase JSON name by its attribute. CreateRunRequest is
 * the root. It nests one RunMessage as the new user turn, the earlier RunMessages as history,
 * optional workspace, persona, web-access and playbook blocks, and the tool manifest. RunMessage
 * can carry RunToolCall entries, while RunApproval and RunToolResult are separate payloads for a
 * decision and a tool outcome. Members marked WhenWritingNull disappear from the JSON when null;
 * the others serialize with whatever values the initializers give them.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Body for starting a run. UserMessage starts as null!, so a caller has to assign it before
/// serializing. History and ToolManifest start as empty lists, so an untouched request writes them
/// as [] rather than null.
/// </summary>
public sealed class CreateRunRequest
{
    [System.Text.Json.Serialization.JsonPropertyName("persona")]
    public string? Persona { get; set; }

    /// <summary>
    /// Defaults to "agent" when the caller doesn't choose a mode.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("mode")]
    public string Mode { get; set; } = "agent";

    [System.Text.Json.Serialization.JsonPropertyName("model")]
    public string Model { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("userMessage")]
    public RunMessage UserMessage { get; set; } = null!;

    [System.Text.Json.Serialization.JsonPropertyName("history")]
    public List<RunMessage> History { get; set; } = [];

    [System.Text.Json.Serialization.JsonPropertyName("workspaceContext")]
    public RunWorkspaceContext? WorkspaceContext { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("personaModels")]
    public Dictionary<string, string>? PersonaModels { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("customPersonas")]
    public IReadOnlyList<RunPersona>? CustomPersonas { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("prefs")]
    public RunClient.RunPrefs? Prefs { get; set; }

    /// <summary>
    /// Entries are declared as object, so System.Text.Json writes each one by its runtime type,
    /// which lets tool descriptions of different shapes share one list.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("toolManifest")]
    public List<object> ToolManifest { get; set; } = [];

    [System.Text.Json.Serialization.JsonPropertyName("webAccess")]
    public RunWebAccess? WebAccess { get; set; }

    /// <summary>
    /// Left out of the JSON entirely when null, as Playbook below is too.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("mcpServerSlugs")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? McpServerSlugs { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("playbook")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public RunPlaybook? Playbook { get; set; }
}

/// <summary>
/// Rules and skills switched off by name, plus skills found in the workspace; each list starts
/// empty, so a playbook sent without changes writes three empty arrays.
/// </summary>
public sealed class RunPlaybook
{
    [System.Text.Json.Serialization.JsonPropertyName("disabledRules")]
    public List<string> DisabledRules { get; set; } = [];

    [System.Text.Json.Serialization.JsonPropertyName("disabledSkills")]
    public List<string> DisabledSkills { get; set; } = [];

    [System.Text.Json.Serialization.JsonPropertyName("workspaceSkills")]
    public List<RunWorkspaceSkill> WorkspaceSkills { get; set; } = [];
}

public sealed class RunWorkspaceSkill
{
    [System.Text.Json.Serialization.JsonPropertyName("path")]
    public string Path { get; set; } = null!;

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// OpenableUrls and AllowedSites start as null!, so whoever builds this must fill both lists.
/// </summary>
public sealed class RunWebAccess
{
    [System.Text.Json.Serialization.JsonPropertyName("openableUrls")]
    public List<string> OpenableUrls { get; set; } = null!;

    [System.Text.Json.Serialization.JsonPropertyName("allowedSites")]
    public List<string> AllowedSites { get; set; } = null!;

    [System.Text.Json.Serialization.JsonPropertyName("canAsk")]
    public bool CanAsk { get; set; }
}

/// <summary>
/// A reply to an approval prompt. Decision starts as "deny", so an approval sent without setting it
/// refuses.
/// </summary>
public sealed class RunApproval
{
    [System.Text.Json.Serialization.JsonPropertyName("decision")]
    public string Decision { get; set; } = "deny";

    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string? Message { get; set; }
}

/// <summary>
/// One conversation turn. Role starts as "user", and ToolCallId is dropped from the JSON when null,
/// so ordinary turns carry no tool link.
/// </summary>
public sealed class RunMessage
{
    [System.Text.Json.Serialization.JsonPropertyName("role")]
    public string Role { get; set; } = "user";

    /// <summary>
    /// Starts as null!, so every message needs its text assigned.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("content")]
    public string Content { get; set; } = null!;

    [System.Text.Json.Serialization.JsonPropertyName("toolCallId")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ToolCallId { get; set; }

    /// <summary>
    /// Calls the assistant made this turn. Omitted when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("toolCalls")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<RunToolCall>? ToolCalls { get; set; }

    /// <summary>
    /// Images the user attached this turn, as data: URLs. Omitted when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("imageDataUrls")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? ImageDataUrls { get; set; }
}

public sealed class RunToolCall
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; } = null!;

    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = null!;

    /// <summary>
    /// The arguments are kept as JSON text, so they serialize as a quoted string rather than as a
    /// nested object.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("argumentsJson")]
    public string ArgumentsJson { get; set; } = null!;
}

/// <summary>
/// Each of the three texts is omitted when null, so a context with none set serializes as {}.
/// </summary>
public sealed class RunWorkspaceContext
{
    [System.Text.Json.Serialization.JsonPropertyName("workspaceInstructions")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? WorkspaceInstructions { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("projectContext")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ProjectContext { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("environment")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Environment { get; set; }
}

/// <summary>
/// A persona defined on the client; its name, description and prompt default to empty strings
/// rather than null.
/// </summary>
public sealed class RunPersona
{
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("systemPrompt")]
    public string SystemPrompt { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("allowedTools")]
    public List<string>? AllowedTools { get; set; }
}

/// <summary>
/// Outcome of a tool call. IsError defaults to false, so a result counts as a success unless it is
/// set.
/// </summary>
public sealed class RunToolResult
{
    [System.Text.Json.Serialization.JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("isError")]
    public bool IsError { get; set; }
}
