using Fenrefen.Agent.Core.Environments;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// The built-in tools the client runs (<see cref="ToolExecutor"/>), as the model is offered them: each
/// spec names exactly the arguments its handler reads. Which ones are offered depends on the sandbox
/// (run_command's outside_sandbox), a remote environment (the repo tools that only run locally drop out)
/// and the workspace's projects (the .NET tools need a .NET project).
/// </summary>
public static class ToolSpecs
{
    /// <summary>Tools the server runs itself; an allow-list or disable-list can still switch them off.</summary>
    public static IReadOnlyList<string> ServerToolNames { get; } = ["web_fetch", "web_search", "delegate_to_agent", "lookup_package"];

    /// <summary>Tools that need a .NET project (the solution graph and dotnet test).</summary>
    private static readonly HashSet<string> DotNetOnly = new(StringComparer.Ordinal)
    {
        "get_solution", "get_projects", "get_project_references", "get_tests", "run_tests", "get_test_results",
    };

    /// <summary>Whether a tool does anything for these projects: the .NET tools with a .NET project,
    /// get_diagnostics with a .NET project or a TypeScript root; everything else always.</summary>
    public static bool AppliesTo(string? toolName, WorkspaceProjects projects) => toolName switch
    {
        null => true,
        "get_diagnostics" => projects.HasDotNet || projects.RootHasTsconfig,
        _ when DotNetOnly.Contains(toolName) => projects.HasDotNet,
        _ => true,
    };

    /// <summary>The built-in specs for a session with this sandbox (null: none) and environment (null: this machine).</summary>
    public static IEnumerable<object> GetBuiltInToolSpecs(CommandSandbox? sandbox, RemoteEnvironment? environment)
    {
        var all = new List<ToolSpec>
        {
            ToolSpec.Create("list_files",
                "List the workspace's files (generated folders such as bin, obj and node_modules left out). A pattern with * matches file names (\"*.cs\"); one without matches anywhere in the relative path (\"src/api\").",
                new() { ["pattern"] = Str("File-name glob or path fragment; omit to list everything.") }),
            ToolSpec.Create("read_file",
                "Read a text file, with line numbers. Long files come in windows: pass offset (1-based first line) and limit (lines) to read further.",
                new() { ["path"] = Str("Path relative to the workspace root."), ["offset"] = Int("First line to read, 1-based. Default 1."), ["limit"] = Int("How many lines to read.") },
                ["path"]),
            ToolSpec.Create("search_files",
                "Search the workspace's source files for a piece of text (case-insensitive); answers path:line: text for each hit.",
                new() { ["query"] = Str("The text to look for.") }, ["query"]),
            ToolSpec.Create("semantic_search_files",
                "Search the workspace by meaning rather than exact text: the passages closest to a description of what you're looking for.",
                new() { ["query"] = Str("What you're looking for, in words."), ["top_k"] = Int("How many passages. Default 8.") }, ["query"]),
            ToolSpec.Create("write_file",
                "Create a file or replace its whole content. Prefer patch_file for a change to part of an existing file.",
                new() { ["path"] = Str("Path relative to the workspace root."), ["content"] = Str("The file's new content.") }, ["path", "content"]),
            ToolSpec.Create("patch_file",
                "Replace one exact piece of a file's text: old_text must appear exactly once (include surrounding lines to make it unique).",
                new() { ["path"] = Str("Path relative to the workspace root."), ["old_text"] = Str("The exact text to replace."), ["new_text"] = Str("What to put in its place.") },
                ["path", "old_text", "new_text"]),
            RunCommand(sandbox),
            ToolSpec.Create("command_output",
                "Read what a background command (started with run_command and run_in_background) printed since the last read.",
                new() { ["id"] = Str("The command's id, e.g. bg-1."), ["wait_seconds"] = Int("Wait up to this long (at most 60) for new output when there is none yet.") }, ["id"]),
            ToolSpec.Create("stop_command",
                "Stop a background command and everything it started; answers its last output.",
                new() { ["id"] = Str("The command's id, e.g. bg-1.") }, ["id"]),
            ToolSpec.Create("get_diagnostics",
                "Build the workspace (or one project, solution or file's project) and list the compiler's errors and warnings as path(line,col): code: message.",
                new() { ["path"] = Str("A project, solution or source file, relative to the workspace root; omit for the whole workspace.") }),
            ToolSpec.Create("search_symbols",
                "Find where a name is declared, then where it is used (a lexical search on whole words).",
                new() { ["query"] = Str("The exact name, e.g. ParseOptions."), ["top_k"] = Int("How many lines at most. Default 8.") }, ["query"]),
            ToolSpec.Create("get_callers",
                "Lines that call a function or method: its name followed by ( or a space.",
                new() { ["symbol"] = Str("The function's name."), ["top_k"] = Int("How many lines at most. Default 20.") }, ["symbol"]),
            ToolSpec.Create("get_callees",
                "What a function or method in a file calls, with line numbers.",
                new() { ["file"] = Str("The file, relative to the workspace root."), ["symbol"] = Str("The function's name.") }, ["file", "symbol"]),
            ToolSpec.Create("get_solution",
                "The workspace's .NET solutions and the projects each one holds.", new()),
            ToolSpec.Create("get_projects",
                "The workspace's .NET projects: path, target frameworks, output type, and whether it is a test project.", new()),
            ToolSpec.Create("get_project_references",
                "A .NET project's project and package references (every project's when no path is given).",
                new() { ["path"] = Str("The project file, relative to the workspace root.") }),
            ToolSpec.Create("get_tests",
                "List the tests dotnet test finds (from the last build), optionally filtered.",
                new() { ["filter"] = Str("A dotnet test --filter expression, e.g. FullyQualifiedName~Parser.") }),
            ToolSpec.Create("run_tests",
                "Run dotnet test (optionally filtered) and answer the results: passed, failed with their messages, skipped.",
                new() { ["filter"] = Str("A dotnet test --filter expression.") }),
            ToolSpec.Create("get_test_results",
                "The results of the last test run (its .trx file), without running anything.",
                new() { ["run_dir"] = Str("The results folder, relative to the workspace root. Default AgentTestResults.") }),
        };
        return environment is null ? all : all.Where(s => !ToolExecutor.NotAvailableRemotely.Contains(s.Name));
    }

    private static ToolSpec RunCommand(CommandSandbox? sandbox)
    {
        var properties = new Dictionary<string, object>
        {
            ["command"] = Str("One command with its arguments; no ;, |, &, `, $, parentheses, < or >."),
            ["working_directory"] = Str("A folder inside the workspace to run it in. Default the workspace root."),
            ["timeout_seconds"] = Int("Kill it after this many seconds (at most 600). Default 120."),
            ["run_in_background"] = Bool("Start it and answer with an id right away (a server, a watch): read it with command_output, end it with stop_command."),
        };
        var description = "Run a shell command in the workspace and answer its exit code, stdout and stderr. " +
            "Outside the sandbox a command must be on the allowed list or be approved by the person.";
        if (sandbox is not null)
        {
            description = "Run a shell command in the workspace and answer its exit code, stdout and stderr. It runs in the sandbox: " +
                "it can change files only in the workspace and the temp folders" + (sandbox.BlockNetwork ? ", and has no network" : "") + ".";
            if (ManagedSandbox.Current.AllowUnsandboxedCommands)
                properties["outside_sandbox"] = Bool("Run this one call outside the sandbox, which asks the person first. Only when the sandbox is why it failed.");
        }
        return ToolSpec.Create("run_command", description, properties, ["command"]);
    }

    private static Dictionary<string, object> Str(string description) => new() { ["type"] = "string", ["description"] = description };
    private static Dictionary<string, object> Int(string description) => new() { ["type"] = "integer", ["description"] = description };
    private static Dictionary<string, object> Bool(string description) => new() { ["type"] = "boolean", ["description"] = description };
}
