using System.Text.Json;
using System.Text.Json.Serialization;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>One saved chat.</summary>
public sealed class SessionData
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>
    /// Export calls ToLocalTime on this, which treats an Unspecified kind as UTC.
    /// </summary>
    [JsonPropertyName("createdAtUtc")]
    public DateTime CreatedAtUtc { get; set; }

    [JsonPropertyName("updatedAtUtc")]
    public DateTime UpdatedAtUtc { get; set; }

    [JsonPropertyName("model")]
    public string? Model { get; set; }

    [JsonPropertyName("persona")]
    public string? Persona { get; set; }

    /// <summary>
    /// Null or blank titles get default text in export headings and file names; search treats null
    /// as empty.
    /// </summary>
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("workspaceRoot")]
    public string? WorkspaceRoot { get; set; }

    /// <summary>
    /// Export shows this in place of WorkspaceRoot when both are set.
    /// </summary>
    [JsonPropertyName("projectRoot")]
    public string? ProjectRoot { get; set; }

    [JsonPropertyName("environment")]
    public string? Environment { get; set; }

    [JsonPropertyName("isPinned")]
    public bool IsPinned { get; set; }

    [JsonPropertyName("isArchived")]
    public bool IsArchived { get; set; }

    [JsonPropertyName("isUnread")]
    public bool IsUnread { get; set; }

    [JsonPropertyName("groupId")]
    public string? GroupId { get; set; }

    /// <summary>
    /// Search and export read this only when Transcript is null or empty; from it they take just
    /// user and assistant messages.
    /// </summary>
    [JsonPropertyName("history")]
    public List<AgentMessage> History { get; set; } = [];

    // The conversation as the user sees it, including tool activity. Null for chats
    // without one, which fall back to History.
    [JsonPropertyName("transcript")]
    public List<TranscriptEntry>? Transcript { get; set; }

    // To-do list for this chat; null for chats that never made one.
    [JsonPropertyName("todos")]
    public List<TodoItem>? Todos { get; set; }

    // Checkpoints of this chat; null for chats that never made one.
    [JsonPropertyName("checkpoints")]
    public List<SessionCheckpoint>? Checkpoints { get; set; }

    [JsonPropertyName("pullRequestUrl")]
    public string? PullRequestUrl { get; set; }

    /// <summary>
    /// Export adds a Branch entry whenever this isn't null.
    /// </summary>
    [JsonPropertyName("worktreeBranch")]
    public string? WorktreeBranch { get; set; }

    [JsonPropertyName("openableUrls")]
    public List<string> OpenableUrls { get; set; } = [];

    [JsonPropertyName("usageTotal")]
    public SessionUsageTotal? UsageTotal { get; set; }

    /// <summary>
    /// Brings what is saved up to date with the chat: the title from its history when none is set, the model and persona in use, and
    /// the turns that can be undone (null rather than an empty list when there are none). False for a chat nobody
    /// typed into, which leaves nothing on disk.
    /// </summary>
    public bool TakeStateFrom(string model, string? persona, TurnCheckpoints checkpoints)
    {
        if (History.Count == 0) return false;
        Title ??= SessionStore.DeriveTitle(History);
        Model = model;
        Persona = persona;
        Checkpoints = checkpoints.Turns.Count == 0 ? null : [.. checkpoints.Turns];
        return true;
    }
}
