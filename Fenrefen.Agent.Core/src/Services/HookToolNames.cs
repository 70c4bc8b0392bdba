using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Maps fenrefen's built-in tools onto Claude Code's tool names, and their arguments onto hook JSON and back.
/// </summary>
public static class HookToolNames
{
    /// <summary>The fenrefen tool a Claude Code hook's <c>tool_name</c> refers to, or null.</summary>
    public static string? ClaudeName(string fenrefenName) => fenrefenName switch
    {
        "run_command" => "Bash",
        "read_file" => "Read",
        "write_file" => "Write",
        "patch_file" => "Edit",
        "search_files" => "Grep",
        "list_files" => "Glob",
        "web_fetch" => "WebFetch",
        "web_search" => "WebSearch",
        "command_output" => "TaskOutput",
        "stop_command" => "TaskStop",
        "lsp" => "LSP",
        "todo_write" => "TodoWrite",
        "ask_user_question" => "AskUserQuestion",
        "schedule_create" => "CronCreate",
        "schedule_list" => "CronList",
        "schedule_delete" => "CronDelete",
        var n when n.Contains("__", StringComparison.Ordinal) => "mcp__" + n,
        _ => null,
    };

    /// <summary>
    /// A tool's call arguments in terms of Claude Code's *tool's* schema.
    /// Claude's hooks normally read <c>tool_input.command</c> for Bash, <c>tool_input.file_path</c>
    /// for Read/Write/Edit, and <c>tool_input.old_string</c>/<c>new_string</c> for Edit, so fenrefen's
    /// argument schema (command, path, old_text, new_text) is translated into those names.
    /// </summary>
    public static JsonObject ToolInput(string sessionId, string fenrefenName, string argsJson,
        string workspaceRoot, string permissionMode, string? toolUseId = null)
    {
        // Blank or unparseable argument JSON becomes an empty object, so a hook still gets a
        // well-formed payload. Valid JSON that isn't an object (an array, say) is kept and passed
        // through as tool_input.
        JsonNode? args;
        try { args = JsonNode.Parse(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson); }
        catch (JsonException) { args = new JsonObject(); }
        return new JsonObject
        {
            ["session_id"] = sessionId,
            ["permission_mode"] = permissionMode,
            ["tool_name"] = ClaudeName(fenrefenName) ?? fenrefenName,
            // A path argument is re-expressed the way Claude Code presents it: a relative one is resolved against the workspace.
            ["tool_input"] = ClaudeInput(fenrefenName, args as JsonObject, workspaceRoot) ?? args?.DeepClone(),
            // Kept too, in fenrefen's own schema, for hooks that want to know which tool this was.
            ["fenrefen_tool_name"] = fenrefenName,
            ["fenrefen_tool_input"] = args?.DeepClone(),
            ["tool_use_id"] = toolUseId,
        };
    }

    /// <summary>
    /// Null for a tool with no Claude schema, or for arguments that aren't an object; the caller
    /// then sends fenrefen's arguments unchanged.
    /// </summary>
    private static JsonObject? ClaudeInput(string name, JsonObject? args, string workspaceRoot)
    {
        if (args == null) return null;
        // Null when the key is missing or its value isn't a string, so a numeric "path" maps to a
        // null file_path.
        string? Text(string key) => args.TryGetPropertyValue(key, out var v) && v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;
        string? Absolute(string? relative) // fenrefen's relative, claude's absolute path
        {
            // If resolving against the workspace throws, the path goes out as given rather than
            // failing the hook call.
            if (string.IsNullOrWhiteSpace(relative)) return relative;
            try { return PathSafety.ResolveSafePath(workspaceRoot, relative); }
            catch (InvalidOperationException) { return relative; }
            catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException) { return relative; }
        }
        switch (name)
        {
            case "run_command":
                var run = new JsonObject { ["command"] = Text("command") };
                // The flag is added only when it is literally true; false, missing or non-boolean
                // values leave it out.
                if (args.TryGetPropertyValue("run_in_background", out var rib)
                    && rib is JsonValue rv && rv.TryGetValue<bool>(out var bg) && bg)
                    run["run_in_background"] = true;
                return run;
            case "read_file":
                var read = new JsonObject { ["file_path"] = Absolute(Text("path")) };
                // Offset and limit are copied as they are, including JSON null or non-numbers.
                if (args.TryGetPropertyValue("offset", out var o)) read["offset"] = o?.DeepClone();
                if (args.TryGetPropertyValue("limit", out var l)) read["limit"] = l?.DeepClone();
                return read;
            case "write_file":
                return new JsonObject { ["file_path"] = Absolute(Text("path")), ["content"] = Text("content") };
            case "patch_file":
                return new JsonObject { ["file_path"] = Absolute(Text("path")), ["old_string"] = Text("old_text"), ["new_string"] = Text("new_text") };
            case "search_files":
                // Search always reports the workspace root as its path, whatever fenrefen's own
                // arguments say.
                return new JsonObject { ["pattern"] = Text("query"), ["path"] = workspaceRoot };
            case "list_files":
                return new JsonObject { ["pattern"] = Text("pattern") ?? "**/*", ["path"] = workspaceRoot };
            case "web_fetch":
                return new JsonObject { ["url"] = Text("url") };
            default:
                return null;
        }
    }

    /// <summary>A hook's corrected tool_input turned back into fenrefen arguments.</summary>
    public static string FenrefenArgs(string fenrefenName, JsonObject updated, string originalArgsJson, string workspaceRoot)
    {
        JsonObject args;
        // A non-object parse result also falls back to an empty object, so the hook's keys always
        // land in an object.
        try { args = JsonNode.Parse(string.IsNullOrWhiteSpace(originalArgsJson) ? "{}" : originalArgsJson) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { args = new JsonObject(); }
        // Whether the hook answered in Claude's key names for this tool. A search_files update
        // that already carries "query" is taken as fenrefen's schema and copied verbatim.
        bool touches = fenrefenName switch
        {
            "run_command" => updated.ContainsKey("command"),
            "read_file" or "write_file" or "patch_file" => updated.ContainsKey("file_path") || updated.ContainsKey("old_string") || updated.ContainsKey("new_string"),
            "search_files" => updated.ContainsKey("pattern") && !updated.ContainsKey("query"),
            _ => false,
        };
        // Keys in the update overwrite same-named original arguments; every other original
        // argument is kept.
        if (!touches)
        {
            // No schema to map onto: the keys the hook's corrected input uses and fenrefen's are assumed to be the same.
            foreach (var (key, value) in updated) args[key] = value?.DeepClone();
            return args.ToJsonString();
        }
        void map(string claudeKey, string fenrefenKey, bool isPath = false)
        {
            // A key the hook left out keeps the original argument. A key present with JSON null
            // sets the argument to null.
            if (!updated.TryGetPropertyValue(claudeKey, out var v)) return;
            // Only string paths are converted back; any other value is copied as it is.
            args[fenrefenKey] = isPath && v is JsonValue jv && jv.TryGetValue<string>(out var s) ? (JsonNode)ToFenrefenPath(s) : v?.DeepClone();
        }
        switch (fenrefenName)
        {
            case "run_command": map("command", "command"); map("run_in_background", "run_in_background"); break;
            case "read_file": map("file_path", "path", true); map("offset", "offset"); map("limit", "limit"); break;
            case "write_file": map("file_path", "path", true); map("content", "content"); break;
            case "patch_file": map("file_path", "path", true); map("old_string", "old_text"); map("new_string", "new_text"); break;
            case "search_files": map("pattern", "query"); break;
        }
        return args.ToJsonString();

        // Turns a Claude path back into fenrefen's form. With root /w, "/w/src/a.cs" becomes
        // "src/a.cs" and "/other/x" stays absolute.
        string? ToFenrefenPath(string claudePath)
        {
            // Relative or blank paths are already in fenrefen's form.
            if (string.IsNullOrWhiteSpace(claudePath) || !Path.IsPathRooted(claudePath)) return claudePath;
            try
            {
                var rel = Path.GetRelativePath(workspaceRoot, claudePath);
                // A result that climbs out of the root ("../x") or is still rooted (another drive)
                // keeps the absolute path. Backslashes become '/'.
                return rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel) ? claudePath : rel.Replace('\\', '/');
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return claudePath; }
        }
    }
}
