using System.Linq;
using System.Text.Json;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// The built-in <c>todo_write</c> tool, handled inside the agent loop (like <c>web_fetch</c>): it sets the
/// session's todo list, which reaches the UI and the banner.
/// </summary>
public static class TodoTool
{
    private const int MaxItems = 30;

    public static ToolSpec Spec() => ToolSpec.Create("todo_write",
        "Keep a checklist of the steps of a task with three or more steps, and keep it current: mark a step in_progress "
        + "just before you start it and done as soon as it's finished, one in_progress at a time. Each call replaces the "
        + "whole list. The user sees it while you work. Skip it for small tasks.",
        new Dictionary<string, object>
        {
            ["items"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["description"] = "The whole list, in order.",
                ["items"] = new Dictionary<string, object?>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object?>
                    {
                        ["text"] = new Dictionary<string, object?> { ["type"] = "string", ["description"] = "The step, in a few words." },
                        ["status"] = new Dictionary<string, object?> { ["type"] = "string", ["enum"] = new[] { "pending", "in_progress", "done" } },
                    },
                    ["required"] = new[] { "text", "status" },
                },
            },
        }, required: ["items"]);

    /// <summary>Parses the tool call's arguments into the new todo list. A malformed call gets an error, not an empty list;
    /// an empty list clears it. A status other than the known ones counts as pending.</summary>
    public static (IReadOnlyList<TodoItem>? Items, string? Error) Parse(string argsJson)
    {
        JsonDocument doc;
        // The document is declared outside the try so that the using block below can dispose it;
        // only parsing is guarded. Blank or whitespace arguments parse as "{}", so they get the
        // missing-'items' error rather than a JSON error.
        try { doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson); }
        catch (JsonException) { return (null, "Error: the arguments aren't valid JSON."); }

        using (doc)
        {
            // A root that isn't an object, or a missing or non-array 'items', is an error with no
            // list. An empty array is valid and clears the list.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return (null, "Error: 'items' is required: the whole list, as [{\"text\": \"...\", \"status\": \"pending\"}].");

            var items = new List<TodoItem>();
            foreach (var el in arr.EnumerateArray())
            {
                // Entries that aren't objects, or have no text after trimming, are dropped
                // silently instead of failing the whole call.
                if (el.ValueKind != JsonValueKind.Object) continue;
                var text = el.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()?.Trim() : null;
                if (string.IsNullOrEmpty(text)) continue;
                var status = el.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
                // A missing or non-string status reaches ParseStatus as null and becomes Pending.
                items.Add(new TodoItem { Text = text!, Status = ParseStatus(status) });
            }

            // The cap counts only the kept entries. For example, 35 entries of which 6 have blank
            // text leave 29, which is accepted.
            if (items.Count > MaxItems) return (null, $"Error: keep the list to {MaxItems} steps or fewer; group the small ones.");
            return (items, null);
        }
    }

    /// <summary>Anything but "in_progress"/"done" is pending: don't flag a step done because the model spelled it oddly.</summary>
    private static TodoStatus ParseStatus(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "in_progress" or "in-progress" or "inprogress" or "doing" => TodoStatus.InProgress,
        "done" or "completed" or "complete" => TodoStatus.Done,
        _ => TodoStatus.Pending,
    };

    /// <summary>The tool result: a summary line the model reads back, so it knows the list was saved and where it stands.</summary>
    public static string ResultFor(IReadOnlyList<TodoItem> items) =>
        items.Count == 0 ? "The todo list is now empty." : $"Todo list updated: {Progress(items)}.";

    /// <summary>What ToolCallResult shows instead of the raw call.</summary>
    public static string Describe(IReadOnlyList<TodoItem>? items) => items is null ? "Tried to update the todo list"
        : items.Count == 0 ? "Cleared the todo list" : $"Updated the todo list ({Progress(items)})";

    /// <summary>"2 of 5 done".</summary>
    public static string Progress(IReadOnlyList<TodoItem> items) =>
        $"{items.Count(i => i.Status == TodoStatus.Done)} of {items.Count} done";
}
