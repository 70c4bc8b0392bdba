/*
 * Maps the organization's agent configuration onto plain objects for System.Text.Json. It carries
 * rules and skills, plus optional persona and slash-command lists, each paired with a flag saying
 * whether it came from the organization. SupportedSchemaVersion is a constant kept beside
 * SchemaVersion; the class itself never compares the two.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Fenrefen.Agent.Core.Models;

/// <summary>
/// Wire shape of GET /api/agent/config?v=1. Only fields the client acts on are modeled; other fields are ignored.
/// </summary>
public sealed class OrgAgentConfig
{
    public const int SupportedSchemaVersion = 1;

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("organization")]
    public bool Organization { get; set; }

    [JsonPropertyName("rules")]
    public List<OrgRuleInfo> Rules { get; set; } = new();

    [JsonPropertyName("skills")]
    public List<OrgSkillInfo> Skills { get; set; } = new();

    /// <summary>
    /// Unlike Rules and Skills, which start as empty lists, Personas and SlashCommands stay null
    /// when the field is absent. A caller can therefore tell "not sent" apart from "sent empty".
    /// </summary>
    [JsonPropertyName("personas")]
    public List<OrgPersonaInfo>? Personas { get; set; }

    [JsonPropertyName("personasFromOrganization")]
    public bool PersonasFromOrganization { get; set; }

    [JsonPropertyName("slashCommands")]
    public List<OrgSlashCommandInfo>? SlashCommands { get; set; }

    [JsonPropertyName("slashCommandsFromOrganization")]
    public bool SlashCommandsFromOrganization { get; set; }

    /// <summary>
    /// Defaults to true, so a response that omits the field allows local models; only an explicit
    /// false turns them off.
    /// </summary>
    [JsonPropertyName("localModelsAllowed")]
    public bool LocalModelsAllowed { get; set; } = true;
}

public sealed class OrgRuleInfo
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("body")]
    public string Body { get; set; } = "";

    [JsonPropertyName("required")]
    public bool Required { get; set; }
}

public sealed class OrgSkillInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("required")]
    public bool Required { get; set; }

    [JsonPropertyName("hash")]
    public string? Hash { get; set; }

    /// <summary>Paths of every file in the skill (e.g. "SKILL.md", "references/style.md").</summary>
    [JsonPropertyName("files")]
    public List<string> Files { get; set; } = new();
}
