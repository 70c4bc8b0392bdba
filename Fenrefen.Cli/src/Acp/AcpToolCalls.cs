using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Cli.Acp;

/// <summary>The pieces of an ACP <c>tool_call</c> update: its kind, its input, where it points, what it shows.</summary>
internal static class AcpToolCalls
{
    /// <summary>A text block of a tool call's content.</summary>
    public static JsonObject TextContent(string text) => new()
    {
        ["type"] = "content",
        ["content"] = new JsonObject { ["type"] = "text", ["text"] = text },
    };

    /// <summary>The ACP tool kind an editor picks its icon by.</summary>
    public static string KindOf(string toolName) => toolName switch
    {
        "write_file" or "patch_file" => "edit",
        "read_file" or "list_files" or "command_output" or "get_diagnostics" or "get_solution" or "get_projects"
            or "get_project_references" or "get_tests" or "get_test_results" or "lsp" or "skill" => "read",
        "search_files" or "semantic_search_files" or "search_symbols" or "get_callers" or "get_callees" => "search",
        "run_command" or "run_tests" or "stop_command" => "execute",
        "web_fetch" or "web_search" or "lookup_package" => "fetch",
        "todo_write" => "think",
        "exit_plan_mode" => "switch_mode",
        _ => "other",
    };

    /// <summary>The call's arguments as JSON, or as the text they came as when they aren't JSON.</summary>
    public static JsonNode? RawInput(string argsJson)
    {
        try
        {
            return JsonNode.Parse(argsJson);
        }
        catch (JsonException)
        {
            return JsonValue.Create(argsJson);
        }
    }

    /// <summary>The file the call is about, as an absolute path, when its arguments name one.</summary>
    public static JsonArray Locations(string argsJson, string workspaceRoot)
    {
        var path = ApprovalService.ExtractStringArg(argsJson, "path");
        if (string.IsNullOrWhiteSpace(path))
        {
            return [];
        }
        return [new JsonObject { ["path"] = Path.GetFullPath(Path.Combine(workspaceRoot, path)) }];
    }

    /// <summary>The change a file edit proposes, as a <c>diff</c> block; null for other tools and edits that can't be previewed.</summary>
    public static JsonObject? Diff(string toolName, string argsJson, string workspaceRoot)
    {
        if (ProposedEdit.For(workspaceRoot, toolName, argsJson) is not { After: { } after } edit)
        {
            return null;
        }
        return new JsonObject
        {
            ["type"] = "diff",
            ["path"] = Path.GetFullPath(Path.Combine(workspaceRoot, edit.RelativePath)),
            ["oldText"] = edit.Before,
            ["newText"] = after,
        };
    }
}
