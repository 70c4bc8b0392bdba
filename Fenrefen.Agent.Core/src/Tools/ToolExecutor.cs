using System.Text.Json;
using Fenrefen.Agent.Core.Environments;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// Routes one tool call by name to its handler. Failures come back as "Error: ..." text the model
/// reads, not as exceptions, except where a cancellation is rethrown.
/// </summary>
public static class ToolExecutor
{

    /// <summary>
    /// Order matters. MCP tools get the raw argsJson before any parsing, so their arguments are
    /// never checked here. Everything else is parsed once, then sent to the remote workspace if
    /// there is one, and only then handled locally.
    /// </summary>
    public static async Task<string> ExecuteAsync(
        string toolName,
        string argsJson,
        string workspaceRoot,
        ApprovalService approval,
        EmbeddingsClient embeddingsClient,
        bool bypassCommandAllowList,
        McpToolBridge? mcp,
        CancellationToken cancellationToken,
        Action<string>? onOutput = null,
        BackgroundCommands? background = null,
        Lsp.LspManager? lsp = null)
    {
        // Tools kept on the MCP servers that provide them, not reimplemented here:
        // these names are routed back to those servers instead.
        if (mcp is not null && mcp.IsMcpTool(toolName))
            return await mcp.ExecuteAsync(toolName, argsJson, cancellationToken).ConfigureAwait(false);
        // Parse the incoming JSON exactly once.
        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
            // Clone is required because the document is disposed when this block ends, and root is
            // used after it.
            root = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            return $"Error: the tool-call arguments JSON was malformed. Please re-issue the tool call with complete, valid JSON arguments. Parser error: {ex.Message}";
        }

        // A workspace on a remote is read and edited there instead; the shell commands go through their own tools.
        if (WorkspaceEnvironments.For(workspaceRoot) is { } remote && !RunsTheSameRemotely(toolName))
        {
            // Cancellation is rethrown so the agent loop can stop. Any other failure from the
            // remote side becomes error text.
            try { return await ExecuteRemoteAsync(remote, toolName, root, workspaceRoot, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { return "Error: " + ex.Message; }
        }

        try
        {
            switch (toolName)
            {
                case "list_files":
                    return FileTools.ListFiles(workspaceRoot, GetStr(root, "pattern"));
                case "read_file":
                    return FileTools.ReadFile(workspaceRoot, GetStr(root, "path") ?? "", GetInt(root, "offset"), GetInt(root, "limit"));
                case "search_files":
                    return FileTools.SearchFiles(workspaceRoot, GetStr(root, "query") ?? "");
                case "semantic_search_files":
                    // Vector search over the workspace index.
                    var topK = GetInt(root, "top_k");
                    // A top_k that is missing, zero or negative means 8.
                    return await SemanticSearchTool.SearchAsync(workspaceRoot, GetStr(root, "query") ?? "",
                        topK > 0 ? topK : 8, embeddingsClient, cancellationToken).ConfigureAwait(false);
                case "write_file":
                    // The write runs first. Its result text decides whether a protected file gets
                    // recorded as accepted.
                    return AcceptGuardedWrite(workspaceRoot, GetStr(root, "path"),
                        FileTools.WriteFile(workspaceRoot, GetStr(root, "path") ?? "", GetStr(root, "content")));
                case "patch_file":
                    return AcceptGuardedWrite(workspaceRoot, GetStr(root, "path"),
                        FileTools.PatchFile(workspaceRoot, GetStr(root, "path") ?? "", GetStr(root, "old_text") ?? "", GetStr(root, "new_text")));
                case "run_command":
                    // Under the sandbox the model can ask for one call to run outside it (outside_sandbox).
                    var timeoutSeconds = GetSeconds(root, "timeout_seconds");
                    // run_in_background starts it and returns an id right away, so a build, a server or a tunnel
                    // doesn't hold up the rest of the work; the result then points at command_output / stop_command.
                    var runInBackground = ApprovalService.ExtractBoolArg(argsJson, "run_in_background");
                    // A null timeoutSeconds leaves the command tool's own cap in place.
                    return await RunCommandTool.RunAsync(workspaceRoot, GetStr(root, "command") ?? "", bypassCommandAllowList, approval.UserAllowedPrefixes, approval.SessionAllowedCommandPrefixes, cancellationToken, timeoutSeconds, GetStr(root, "working_directory"), approval.Sandbox, approval.RunsOutsideSandbox("run_command", argsJson), onOutput, background, runInBackground).ConfigureAwait(false);
                case "lsp":
                    return await Lsp.LspTool.ExecuteAsync(argsJson, workspaceRoot, lsp, approval.Rules, cancellationToken).ConfigureAwait(false);
                case "command_output":
                    if (background is null) return "Error: there are no background commands here.";
                    var waitSeconds = GetInt(root, "wait_seconds");
                    // A null result means the id names no command. The error then lists the ones
                    // that exist.
                    return await background.ReadAsync(GetStr(root, "id") ?? "", waitSeconds, cancellationToken).ConfigureAwait(false) ?? UnknownBackgroundCommand(background, GetStr(root, "id"));
                case "stop_command":
                    if (background is null) return "Error: there are no background commands here.";
                    return background.Stop(GetStr(root, "id") ?? "") ?? UnknownBackgroundCommand(background, GetStr(root, "id"));
                // Structured repo understanding: diagnostics, symbols, the solution's projects and its tests.
                case "get_diagnostics":
                    return await DiagnosticsTool.GetDiagnosticsAsync(workspaceRoot, GetStr(root, "path"), cancellationToken, approval.Sandbox).ConfigureAwait(false);
                case "search_symbols":
                    var symbolTopK = GetInt(root, "top_k");
                    // The default is 8 here and 20 for callers, applied when the value isn't
                    // positive.
                    return SymbolTools.SearchSymbols(workspaceRoot, GetStr(root, "query") ?? "", symbolTopK > 0 ? symbolTopK : 8);
                case "get_callers":
                    var callersTopK = GetInt(root, "top_k");
                    return SymbolTools.GetCallers(workspaceRoot, GetStr(root, "symbol") ?? "", callersTopK > 0 ? callersTopK : 20);
                case "get_callees":
                    return SymbolTools.GetCallees(workspaceRoot, GetStr(root, "file"), GetStr(root, "symbol"));
                case "get_solution":
                    return WorkspaceGraphTools.GetSolution(workspaceRoot);
                case "get_projects":
                    return WorkspaceGraphTools.GetProjects(workspaceRoot);
                case "get_project_references":
                    return WorkspaceGraphTools.GetProjectReferences(workspaceRoot, GetStr(root, "path"));
                case "get_tests":
                    return await TestTools.GetTestsAsync(workspaceRoot, GetStr(root, "filter"), approval.UserAllowedPrefixes, approval.SessionAllowedCommandPrefixes, cancellationToken, approval.Sandbox).ConfigureAwait(false);
                case "run_tests":
                    return await TestTools.RunTestsAsync(workspaceRoot, GetStr(root, "filter"), approval.UserAllowedPrefixes, approval.SessionAllowedCommandPrefixes, cancellationToken, approval.Sandbox, onOutput).ConfigureAwait(false);
                case "get_test_results":
                    return TestTools.GetTestResults(workspaceRoot, GetStr(root, "run_dir"));
                default:
                    return $"Error: unknown tool '{toolName}'.";
            }
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    /// <summary>The shell commands run where they run, so a remote workspace uses its own process tools.</summary>
    private static bool RunsTheSameRemotely(string toolName) =>
        toolName is "run_command" or "command_output" or "stop_command";

    /// <summary>On a remote workspace's machine the files and the shell are there, the rest isn't.</summary>
    private static async Task<string> ExecuteRemoteAsync(
        RemoteEnvironment remote, string toolName, JsonElement root, string workspaceRoot, CancellationToken ct) => toolName switch
    {
        "list_files" => await RemoteFileTools.ListFilesAsync(remote, workspaceRoot, GetStr(root, "pattern"), ct).ConfigureAwait(false),
        "read_file" => await RemoteFileTools.ReadFileAsync(remote, workspaceRoot, GetStr(root, "path") ?? "",
            GetInt(root, "offset"), GetInt(root, "limit"), ct).ConfigureAwait(false),
        "search_files" => await RemoteFileTools.SearchFilesAsync(remote, workspaceRoot, GetStr(root, "query") ?? "", ct).ConfigureAwait(false),
        "write_file" => await RemoteFileTools.WriteFileAsync(remote, workspaceRoot, GetStr(root, "path") ?? "",
            GetStr(root, "content"), ct).ConfigureAwait(false),
        "patch_file" => await RemoteFileTools.PatchFileAsync(remote, workspaceRoot, GetStr(root, "path") ?? "",
            GetStr(root, "old_text") ?? "", GetStr(root, "new_text"), ct).ConfigureAwait(false),
        _ when NotAvailableRemotely.Contains(toolName) =>
            $"Error: {toolName} isn't available in {remote.DisplayName} yet; use read_file, search_files and run_command there instead.",
        _ => $"Error: unknown tool '{toolName}'.",
    };

    /// <summary>What a tool is for, as one human line, for the banner the user watches while the agent works. Falls back to the raw call.</summary>
    public static string DescribeCall(string toolName, string argsJson) => DescribeCall(toolName, argsJson, null);

    /// <summary>The same line, with the sandbox hop shown where it's chosen: the session's sandbox is on and this
    /// is where the model chose to step outside it. Passed by the agent loop, which already knows.</summary>
    public static string DescribeCall(string toolName, string argsJson, bool? outsideSandbox)
    {
        // This never throws. Unparseable arguments or any other failure give "toolName(...)".
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
            var a = doc.RootElement;
            // For run_command, run_in_background takes the label over the sandbox hop. An
            // outsideSandbox passed by the loop overrides the outside_sandbox argument. Unknown
            // names containing "__" are labelled as MCP tools. Any other unknown name shows the
            // raw arguments, cut to 90 characters.
            return toolName switch
            {
                "list_files" => "Listing files (" + OrElse(Truncate(GetStr(a, "pattern")), "all files") + ")",
                "read_file" => "Reading " + ShortPath(GetStr(a, "path")),
                "search_files" => "Searching for “" + Truncate(GetStr(a, "query")) + "”",
                "semantic_search_files" => "Searching (semantic) for “" + Truncate(GetStr(a, "query")) + "”",
                "write_file" => "Writing " + ShortPath(GetStr(a, "path")),
                "patch_file" => "Patching " + ShortPath(GetStr(a, "path")),
                "run_command" => (ApprovalService.ExtractBoolArg(argsJson, "run_in_background") ? "Starting in the background: "
                    : (outsideSandbox ?? ApprovalService.ExtractBoolArg(argsJson, "outside_sandbox")) ? "Running outside the sandbox: " : "Running: ")
                    + Truncate(GetStr(a, "command")) + InFolder(GetStr(a, "working_directory")),
                "command_output" => "Reading the output of " + (GetStr(a, "id") ?? "a background command"),
                "lsp" => Lsp.LspTool.Describe(argsJson),
                "stop_command" => "Stopping " + (GetStr(a, "id") ?? "a background command"),
                "get_diagnostics" => "Getting diagnostics",
                "search_symbols" => "Searching symbols for “" + Truncate(GetStr(a, "query")) + "”",
                "get_callers" => "Finding callers of " + Truncate(GetStr(a, "symbol")),
                "get_callees" => "Finding callees in " + ShortPath(GetStr(a, "file")),
                "get_solution" => "Getting solution summary",
                "get_projects" => "Listing projects",
                "get_project_references" => "Getting references for " + ShortPath(GetStr(a, "path")),
                "get_tests" => "Listing tests",
                "run_tests" => "Running tests",
                "get_test_results" => "Getting test results",
                "delegate_to_agent" => "Delegating to @" + GetStr(a, "persona") + ": " + Truncate(GetStr(a, "task")),
                "web_fetch" => "Fetching " + Truncate(GetStr(a, "url")),
                "lookup_package" => "Looking up " + GetStr(a, "ecosystem") + " package " + Truncate(GetStr(a, "name")),
                "skill" => SkillTool.Describe(argsJson),
                "web_search" => "Searching the web for \"" + Truncate(GetStr(a, "query")) + "\"",
                _ => toolName.Contains("__") ? "Calling MCP tool " + toolName : toolName + "(" + Truncate(argsJson) + ")",
            };
        }
        catch { return toolName + "(...)"; }
    }

    /// <summary>Long arguments (a command, a URL) are cut so the line stays one line.</summary>
    private static string? Truncate(string? s) =>
        !string.IsNullOrEmpty(s) && s.Length > 90 ? s[..90] + "…" : s;

    /// <summary>A path for the banner: the file and its folder, not the drive and every folder above it.</summary>
    internal static string? ShortPath(string? path)
    {
        // An example: "src/app/Models/User.cs" becomes "Models/User.cs". A bare "User.cs" has no
        // folder and stays as it is.
        if (string.IsNullOrEmpty(path)) return path;
        var name = System.IO.Path.GetFileName(path);
        // Backslashes become '/', so the last-folder split below works for either separator.
        var dir = System.IO.Path.GetDirectoryName(path)?.Replace('\\', '/');
        if (string.IsNullOrEmpty(dir)) return name;
        return (dir.Contains('/') ? dir[(dir.LastIndexOf('/') + 1)..] : dir) + "/" + name;
    }

    /// <summary>"(in code/integrate/guard)" for one the model ran in a subfolder rather than the workspace root.</summary>
    private static string InFolder(string? folder) =>
        !string.IsNullOrWhiteSpace(folder) && folder.Trim() != "." && folder.Trim() != "./" && folder.Trim() != ".\\"
            ? " (in " + Truncate(folder.Trim()) + ")" : "";

    /// <summary>Substitutes a phrase for a call with no arguments worth showing.</summary>
    private static string OrElse(string? text, string fallback) => string.IsNullOrWhiteSpace(text) ? fallback : text;

    /// <summary>A timeout from the tool call, in seconds, rounded up so a short one still gets the time asked for.
    /// Anything missing, not a number, or not positive is absent and the tool's own cap applies.</summary>
    internal static int? GetSeconds(JsonElement root, string prop)
    {
        // Both a JSON number and a numeric string are accepted, e.g. 30 or "30".
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(prop, out var v)) return null;
        double d;
        // Strings parse with the invariant culture, so "2.5" reads the same under any locale.
        if (v.ValueKind == JsonValueKind.Number) d = v.GetDouble();
        else if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var p)) d = p;
        else return null;
        // Zero, negatives and NaN mean no timeout was given.
        if (double.IsNaN(d) || d <= 0) return null;
        // Values are rounded up, so 2.5 gives 3. Anything at or above int.MaxValue, including
        // infinity, is clamped to int.MaxValue so the cast can't overflow.
        return d >= int.MaxValue ? int.MaxValue : (int)Math.Ceiling(d);
    }

    /// <summary>A successful write to one of the agent's own protected definitions is recorded (by real path)
    /// as accepted, so the catalog reloads it instead of quarantining it. A failed or invalid write changes
    /// nothing on disk and records nothing.</summary>
    private static string AcceptGuardedWrite(string workspaceRoot, string? path, string result)
    {
        // A result starting with "Error" means the write didn't happen, so nothing is recorded.
        if (result.StartsWith("Error", StringComparison.Ordinal) || !ProtectedFiles.IsGuarded(workspaceRoot, path))
            return result;
        try
        {
            // The real path follows links to where the write actually landed.
            var full = PathSafety.ResolveSafePath(workspaceRoot, path!);
            var real = PathSafety.ResolveRealPath(full, path!);
            var realRoot = PathSafety.ResolveRealRoot(workspaceRoot);
            // When that lies under the real root, it is re-expressed under the workspace root as
            // passed in. For example, with root "/ws" linking to "/data/ws", the real path
            // "/data/ws/x/a.md" is recorded as "/ws/x/a.md". Otherwise the resolved safe path is
            // recorded.
            if (real.StartsWith(realRoot, PathSafety.PathComparison))
                full = Path.Combine(Path.GetFullPath(workspaceRoot),
                    Path.GetRelativePath(realRoot, real));
            ProtectedFilesGuard.Accept(workspaceRoot, full);
        }
        // The write itself succeeded; a path that somehow doesn't resolve can't be recorded, and
        // mislabelling a good write as an error is worse than quarantining normally.
        catch (InvalidOperationException) { }
        return result;
    }

    /// <summary>
    /// The error for an id that names no background command. It lists the ones started in this session,
    /// so the model can pick the right one instead of retrying the same wrong id.
    /// </summary>
    private static string UnknownBackgroundCommand(BackgroundCommands background, string? id)
    {
        // Both running and ended commands are listed, each with its id and command.
        var present = background.List();
        if (present.Count > 0)
            return $"Error: there's no background command \"{id}\". The ones started in this session: {string.Join(", ", present.Select(c => $"{c.Id} ({c.Command}, {(c.Running ? "running" : "ended")})"))}.";
        return $"Error: there's no background command \"{id}\"; none has been started in this session.";
    }

    /// <summary>
    /// Reads a string argument. Returns null when the property is missing or isn't a JSON string.
    /// </summary>
    private static string? GetStr(JsonElement root, string prop)
    {
        // A root that isn't an object, e.g. arguments sent as an array, gives null for every
        // property.
        if (root.ValueKind != JsonValueKind.Object) return null;
        return root.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>
    /// Reads numeric argument. Returns 0 when the property is missing or isn't a JSON number. All call sites treat 0
    /// as "default". They fall back to their own default when the value isn't > 0.
    /// </summary>
    private static int GetInt(JsonElement root, string prop)
    {
        // As with GetStr, a root that isn't an object reads as 0, which callers take as their
        // default.
        if (root.ValueKind != JsonValueKind.Object) return 0;
        return root.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
    }

    /// <summary>
    /// Tools about the repo that aren't built for a remote workspace yet. They say so rather than reaching
    /// for the local filesystem.
    /// </summary>
    public static readonly IReadOnlySet<string> NotAvailableRemotely = new HashSet<string>(StringComparer.Ordinal)
    {
        "semantic_search_files", "get_diagnostics", "search_symbols", "get_callers", "get_callees",
        "get_solution", "get_projects", "get_project_references", "get_tests", "run_tests", "get_test_results",
        "lsp",
    };
}
