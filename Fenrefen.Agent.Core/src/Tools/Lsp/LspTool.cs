/*
 * Exposes the language server to the model as the `lsp` tool. Spec publishes the argument schema,
 * Describe turns a call's arguments into a short progress label, and ExecuteAsync checks the
 * arguments and forwards the query to LspManager. Both Describe and ExecuteAsync parse arguments
 * through Read, which falls back to empty strings and position 1 when the JSON is malformed.
 * ExecuteAsync returns the failures it handles as text starting with "Error:" rather than
 * throwing.
 */
using System.Text.Json;
using Microsoft.Extensions.AI;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools.Lsp;

/// <summary>
/// <c>lsp</c>: ask the language server for code intelligence — where something <i>is</i> (definition), what uses
/// it (references), what it is (hover), what implements it (implementation), the symbols in a file
/// (document_symbols) or a symbol by name anywhere (workspace_symbols).
/// </summary>
public static class LspTool
{
    public static ToolSpec Spec()
    {
        // These names only constrain the schema's enum; ExecuteAsync does not check them and
        // passes the operation to RunToolAsync unchanged.
        var operations = new[] { "definition", "references", "hover", "implementation", "document_symbols", "workspace_symbols" };
        return ToolSpec.Create(
            "lsp",
            "Ask the language server for code intelligence: where something is defined (definition), every use of it " +
            "(references), its type and docs (hover), what implements it (implementation), the symbols in a file " +
            "(document_symbols), or a symbol by name anywhere (workspace_symbols, with query). Positions are 1-based " +
            "line and character. More precise than searching text.",
            new Dictionary<string, object?>
            {
                ["operation"] = new Dictionary<string, object?> { ["type"] = "string", ["enum"] = operations, ["description"] = "What to ask." },
                ["path"] = new Dictionary<string, object?> { ["type"] = "string", ["description"] = "The file, relative to the workspace (for workspace_symbols, any file of the language)." },
                ["line"] = new Dictionary<string, object?> { ["type"] = "integer", ["description"] = "1-based line of the symbol (not for document_symbols or workspace_symbols)." },
                ["character"] = new Dictionary<string, object?> { ["type"] = "integer", ["description"] = "1-based column of the symbol on that line." },
                ["query"] = new Dictionary<string, object?> { ["type"] = "string", ["description"] = "workspace_symbols: the name to look for." },
            },
            new[] { "operation", "path" });
    }

    public static string Describe(string argsJson)
    {
        // The character is discarded because the label only shows path and line.
        var (operation, path, line, _, query) = Read(argsJson);
        return operation switch
        {
            "workspace_symbols" => $"Looking up symbol “{query}”",
            "document_symbols" => $"Listing symbols in {path}",
            _ => $"Asking for the {operation} at {path}:{line}",
        };
    }

    public static async Task<string> ExecuteAsync(
        string argsJson, string workspaceRoot, LspManager? lsp, PermissionRuleSet? rules, CancellationToken ct)
    {
        // A null manager and one with no servers both end here, and the pattern lets the compiler
        // treat lsp as non-null below.
        if (lsp is not { HasServers: true })
        {
            return "Error: no language server is configured here.";
        }
        var (operation, path, line, character, query) = Read(argsJson);
        if (string.IsNullOrWhiteSpace(operation) || string.IsNullOrWhiteSpace(path))
        {
            return "Error: operation and path are required.";
        }
        string absolute;
        // Only InvalidOperationException from path resolution becomes an error string; any other
        // exception reaches the caller.
        try { absolute = PathSafety.ResolveSafePath(workspaceRoot, path); }
        catch (InvalidOperationException ex) { return "Error: " + ex.Message; }

        // The permission rule sees the path as the model wrote it, not the resolved absolute one,
        // and a null rule set skips the check.
        if (rules?.DeniesRead(path, workspaceRoot) == true)
        {
            return $"Error: a permission rule keeps {path} from being read.";
        }
        try
        {
            return await lsp.RunToolAsync(operation, absolute, line, character, query, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or InvalidOperationException)
        {
            return "Error: the language server didn't answer: " + ex.Message;
        }
    }

    private static (string Operation, string Path, int Line, int Character, string? Query) Read(string argsJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
            var root = doc.RootElement;
            string Str(string key)
                => root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            // Missing, non-numeric or out-of-range values become 1, so "line": 3.5 reads as 1.
            // Zero and negatives pass through unchanged.
            int Int(string key)
                => root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 1;
            return (Str("operation"), Str("path"), Int("line"), Int("character"),
                root.TryGetProperty("query", out var q) && q.ValueKind == JsonValueKind.String ? q.GetString() : null);
        }
        catch (JsonException)
        {
            // Empty operation and path here make ExecuteAsync report them as required.
            return ("", "", 1, 1, null);
        }
    }
}
