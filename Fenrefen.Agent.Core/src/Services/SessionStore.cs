using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// One row the UIs read from the session list: the scalar
/// <see cref="SessionData"/> properties, without the conversation itself.
/// </summary>
public sealed class SessionHeader
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("createdAtUtc")] public DateTime CreatedAtUtc { get; set; }
    [JsonPropertyName("updatedAtUtc")] public DateTime UpdatedAtUtc { get; set; }
    [JsonPropertyName("model")] public string? Model { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("workspaceRoot")] public string? WorkspaceRoot { get; set; }
    [JsonPropertyName("projectRoot")] public string? ProjectRoot { get; set; }
    [JsonPropertyName("environment")] public string? Environment { get; set; }
    [JsonPropertyName("isPinned")] public bool IsPinned { get; set; }
    [JsonPropertyName("isArchived")] public bool IsArchived { get; set; }
    [JsonPropertyName("isUnread")] public bool IsUnread { get; set; }
    [JsonPropertyName("groupId")] public string? GroupId { get; set; }
    [JsonPropertyName("pullRequestUrl")] public string? PullRequestUrl { get; set; }

    /// <summary>
    /// Builds a header from a fully-loaded <see cref="SessionData"/>,
    /// copying only the fields above. Used by
    /// <see cref="SessionStore.Save"/> to refresh the cache without a
    /// second deserialize.
    /// </summary>
    public static SessionHeader From(SessionData s) => new()
    {
        Id = s.Id,
        CreatedAtUtc = s.CreatedAtUtc,
        UpdatedAtUtc = s.UpdatedAtUtc,
        Model = s.Model,
        Title = s.Title,
        WorkspaceRoot = s.WorkspaceRoot,
        ProjectRoot = s.ProjectRoot,
        Environment = s.Environment,
        IsPinned = s.IsPinned,
        IsArchived = s.IsArchived,
        IsUnread = s.IsUnread,
        GroupId = s.GroupId,
        PullRequestUrl = s.PullRequestUrl,
    };
}

/// <summary>
/// A single transcript event, persisted alongside SessionData so a reopened
/// chat can show what happened.
/// </summary>
public sealed class TranscriptEntry
{
    [JsonPropertyName("createdAtUtc")] public DateTime CreatedAtUtc { get; set; }

    [JsonPropertyName("kind")] public string Kind { get; set; } = "";

    [JsonPropertyName("agent")] public string? Agent { get; set; }

    [JsonPropertyName("parentCallId")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ParentCallId { get; set; }

    [JsonPropertyName("text")] public string Text { get; set; } = "";

    [JsonPropertyName("toolName")] public string? ToolName { get; set; }

    [JsonPropertyName("toolCallId")]
    public string? ToolCallId { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("statusDetail")]
    public string? StatusDetail { get; set; }

    [JsonPropertyName("notAllowedByToolPacks")]
    public bool NotAllowedByToolPacks { get; set; }

    [JsonPropertyName("requestAccessUrl")]
    public string? RequestAccessUrl { get; set; }

    [JsonPropertyName("detail")]
    public string? Detail { get; set; }

    /// <summary>Position of this event in SessionData.History. Lets Fork
    /// keep the transcript aligned with a cut point.</summary>
    [JsonPropertyName("historyIndex")]
    public int? HistoryIndex { get; set; }
}

public static class SessionStore
{
    /// <summary>
    /// Indentation affects only writing; property names come from the JsonPropertyName attributes
    /// both ways.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Format is a yyyyMMdd-HHmmss UTC stamp, a hyphen, then the first 8 hex digits of a GUID (24
    /// characters). Ids sort by creation second, and the GUID part separates ids made within the
    /// same second.
    /// </summary>
    public static string NewSessionId()
        => DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];

    private static string PathFor(string id)
        => System.IO.Path.Combine(AgentPaths.SessionsDir, SanitizeId(id) + ".json");

    /// <summary>
    /// Removes every character not allowed in a file name, directory separators included. Ids that
    /// differ only in removed characters map to the same file.
    /// </summary>
    private static string SanitizeId(string id)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        return new string(id.Where(c => !invalid.Contains(c)).ToArray());
    }

    public static void Save(SessionData session)
    {
        System.IO.Directory.CreateDirectory(AgentPaths.SessionsDir);
        // Stamped before serializing so that the file, the cached header and the newest-first
        // order in List all see the same time.
        session.UpdatedAtUtc = DateTime.UtcNow;
        var json = JsonSerializer.Serialize(session, JsonOptions);
        // Encrypt at rest - sessions can contain pasted secrets
        // from tool results (see DataProtection).
        var path = PathFor(session.Id);
        var blob = DataProtection.Protect(Encoding.UTF8.GetBytes(json));
        AtomicFile.WriteAllBytes(path, blob, true);
        AfterSaveWriteForTest?.Invoke(path);
        // The header comes from the in-memory session, and the file length is checked against the
        // encrypted blob that was written.
        RememberHeader(path, SessionHeader.From(session), blob.Length);
    }

    /// <summary>
    /// Test-only hook: invoked after the file is written, before the
    /// header cache entry is published.
    /// </summary>
    internal static Action<string>? AfterSaveWriteForTest { get; set; }

    private static void RememberHeader(string path, SessionHeader header, long writtenLength)
    {
        // Stamp from the file instead of clocking the header: a concurrent
        // Save of the same session can land between WriteAllBytes and here,
        // and a header stamped with our own row but that winner's bytes
        // would read back as a bogus cache hit.
        try
        {
            var info = new FileInfo(path);
            info.Refresh();
            // A length that differs from what we wrote means another writer's bytes are on disk,
            // so no row is cached for this path.
            if (info.Exists && info.Length == writtenLength)
                HeaderCache[path] = new CachedHeader(info.LastWriteTimeUtc, info.Length, header);
            else
                HeaderCache.TryRemove(path, out _);
        }
        catch (IOException)
        {
            HeaderCache.TryRemove(path, out _);
        }
    }

    public static SessionData? Load(string id)
    {
        var path = PathFor(id);
        return System.IO.File.Exists(path) ? TryReadSessionFile(path) : null;
    }

    public static bool Delete(string id)
    {
        var path = PathFor(id);
        if (!System.IO.File.Exists(path)) return false;
        System.IO.File.Delete(path);
        // Drops the cached row so no list shows a deleted session.
        HeaderCache.TryRemove(path, out _);
        return true;
    }

    public static List<SessionData> List()
    {
        // A sessions directory that does not exist yet gives an empty list.
        if (!System.IO.Directory.Exists(AgentPaths.SessionsDir)) return new List<SessionData>();
        var list = new List<SessionData>();
        foreach (var file in System.IO.Directory.GetFiles(AgentPaths.SessionsDir, "*.json"))
        {
            // Every file is fully decrypted and deserialized here, and files that fail are left
            // out.
            var session = TryReadSessionFile(file);
            if (session != null) list.Add(session);
        }
        return list.OrderByDescending(s => s.UpdatedAtUtc).ToList();
    }

    /// <summary>
    /// Process-wide <see cref="SessionHeader"/> cache, keyed by session
    /// file path and validated against its (length, last-write).
    /// </summary>
    private sealed record CachedHeader(
        DateTime WrittenUtc, long Length, SessionHeader Header);

    /// <summary>
    /// Case-insensitive keys, so two spellings of one path share a single entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedHeader> HeaderCache =
        new(StringComparer.OrdinalIgnoreCase);

    private static SessionData? TryReadSessionFile(string path)
    {
        byte[] payload;
        try
        {
            // An unreadable file yields null, so Load reports it as missing and List skips it.
            payload = System.IO.File.ReadAllBytes(path);
        }
        catch { return null; }

        try
        {
            // If decryption or parsing fails, the raw bytes are tried as plain JSON. If that also
            // fails, the result is null.
            var plain = DataProtection.Unprotect(payload);
            return JsonSerializer.Deserialize<SessionData>(Encoding.UTF8.GetString(plain));
        }
        catch
        {
            // Legacy plaintext session files.
            try { return JsonSerializer.Deserialize<SessionData>(Encoding.UTF8.GetString(payload)); }
            catch { return null; }
        }
    }

    /// <summary>
    /// Derives a title from the first non-blank user turn in history.
    /// </summary>
    public static string DeriveTitle(List<AgentMessage> history)
    {
        // Whitespace-only user turns are skipped, so the title comes from the first user turn with
        // real text.
        var firstUser = history.FirstOrDefault(m => m.Role == "user" && !string.IsNullOrWhiteSpace(m.Content));
        return DeriveTitle(firstUser?.Content);
    }

    public static string DeriveTitle(string? firstUserMessage)
    {
        if (string.IsNullOrWhiteSpace(firstUserMessage))
            return "(empty)";

        // The text is trimmed first and only '\n' is replaced. A 100-character message becomes its
        // first 60 characters plus "…", 61 in all.
        var t = firstUserMessage.Trim().Replace('\n', ' ');
        if (t.Length <= 60) return t;
        return t[..60] + "…";
    }

    public static bool Rename(string id, string title)
    {
        var data = Load(id);
        if (data is null) return false;
        data.Title = title;
        // Save also refreshes UpdatedAtUtc, so a renamed session moves to the top of List.
        Save(data);
        return true;
    }

    /// <summary>
    /// Duplicates a session (new Id, same history/workspace/model). The copy is
    /// unpinned, unarchived and not a group member.
    /// </summary>
    /// <param name="beforeHistoryIndex">
    /// Branch at a history position instead of duplicating the whole
    /// conversation: History is cut at that position. A value at/after the
    /// end of history duplicates the whole session; a negative value clamps
    /// to 0.
    /// </param>
    public static SessionData? Fork(string id, int? beforeHistoryIndex = null)
    {
        var source = Load(id);
        if (source is null) return null;

        if (beforeHistoryIndex is int cut && cut < source.History.Count)
        {
            cut = Math.Max(0, cut);
            // Trimming the loaded copy never touches the source file, because Load deserializes a
            // fresh object each call and this copy is never saved.
            source.History = source.History.Take(cut).ToList();
            if (source.Transcript != null)
            {
                // Keep the entries before the first one anchored at or after the cut.
                var keep = source.Transcript.FindIndex(e => e.HistoryIndex is int i && i >= cut);
                source.Transcript = keep >= 0 ? source.Transcript.Take(keep).ToList() : source.Transcript;
            }

            // Todos belong to the dropped part of the conversation.
            source.Todos = null;
        }

        var now = DateTime.UtcNow;
        // Pinned, archived, unread, group and pull-request fields are left at their defaults here,
        // which is what makes the copy unpinned, unarchived and ungrouped.
        var fork = new SessionData
        {
            Id = NewSessionId(),
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
            Model = source.Model,
            Persona = source.Persona,
        };
        // A blank title is kept as it is rather than becoming " (copy)".
        fork.Title = string.IsNullOrWhiteSpace(source.Title)
            ? source.Title : source.Title + " (copy)";
        fork.WorkspaceRoot = source.WorkspaceRoot;
        fork.ProjectRoot = source.ProjectRoot;
        fork.Environment = source.Environment;
        fork.History = new List<AgentMessage>(source.History);
        // Copy the transcript too; entries are shared, hence a shallow copy.
        fork.Transcript = source.Transcript is null ? null : new List<TranscriptEntry>(source.Transcript);
        // Deep-copy todos so the fork doesn't alias the source's items (a later
        // status change on the agent's fork list would otherwise mutate both).
        fork.Todos = source.Todos?.Select(t => new TodoItem { Text = t.Text, Status = t.Status }).ToList();
        // Save stamps UpdatedAtUtc again, so the fork lists first.
        Save(fork);
        return fork;
    }
}
