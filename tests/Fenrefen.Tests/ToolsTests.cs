using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Services.Scheduling;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Agent.Core.Tools.Lsp;

namespace Fenrefen.Tests;

/// The built-in tools, each called the way the agent loop calls it: through ToolExecutor with the
/// arguments its spec declares, on a workspace the test makes.
[Collection("AgentPaths")]
public class ToolsTests
{
    [ModuleInitializer]
    internal static void InitializeCore()
    {
        AgentHost.Initialize(".fenrefen-tests", "fenrefen-tests", "sign in", "sign in again", "allow it", (_, _) => { });
        AgentPaths.SetRootOverride(Directory.CreateTempSubdirectory("fenrefen-tests-root-").FullName);
        // The server address is read once per process: in-process callers go to this machine, where
        // SemanticSearchAgainstTheStandIn starts the vendor-server stand-in.
        if (Environment.GetEnvironmentVariable("TEMPRAPP_SERVER_URL") is null)
            Environment.SetEnvironmentVariable("TEMPRAPP_SERVER_URL", $"http://127.0.0.1:{RunnerHosts.FreePort()}");
    }

    private static string Workspace(params (string Path, string Text)[] files)
    {
        var root = Directory.CreateTempSubdirectory("fenrefen-ws-").FullName;
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return root;
    }

    private static Task<string> Run(string root, string tool, object args, ApprovalService? approval = null, bool bypass = false,
        BackgroundCommands? background = null, LspManager? lsp = null) =>
        ToolExecutor.ExecuteAsync(tool, JsonSerializer.Serialize(args), root, approval ?? new ApprovalService(ApprovalMode.Interactive, root),
            new EmbeddingsClient(), bypass, null, CancellationToken.None, null, background, lsp);

    [Fact]
    public async Task ListReadAndSearchFiles()
    {
        var root = Workspace(("src/App.cs", "one\ntwo\nthree\n"), ("README.md", "hello"));
        Assert.Contains("src/App.cs", (await Run(root, "list_files", new { pattern = "*.cs" })).Replace('\\', '/'));
        var read = await Run(root, "read_file", new { path = "src/App.cs", offset = 2, limit = 1 });
        Assert.Contains("2: two", read);
        Assert.DoesNotContain("three", read);
        Assert.Contains("App.cs:3: three", await Run(root, "search_files", new { query = "THREE" }));
    }

    [Fact]
    public async Task WritesAndPatchesStayInTheWorkspaceAndProtectedFilesAsk()
    {
        var root = Workspace(("a.txt", "old text"));
        Assert.StartsWith("Wrote", await Run(root, "write_file", new { path = "b/new.txt", content = "hi" }));
        Assert.Equal("hi", File.ReadAllText(Path.Combine(root, "b/new.txt")));
        Assert.StartsWith("Patched", await Run(root, "patch_file", new { path = "a.txt", old_text = "old", new_text = "new" }));
        Assert.Equal("new text", File.ReadAllText(Path.Combine(root, "a.txt")));
        Assert.StartsWith("Error", await Run(root, "write_file", new { path = "../outside.txt", content = "x" }));
        Assert.False(File.Exists(Path.Combine(root, "..", "outside.txt")));

        // Even in autopilot, a write to git's config or a settings file asks the person; a plain file doesn't.
        var approval = new ApprovalService(ApprovalMode.Autopilot, root);
        Assert.True(approval.NeedsConfirmation("write_file", """{"path":".git/config"}""", out _));
        Assert.True(approval.NeedsConfirmation("patch_file", """{"path":".claude/settings.json"}""", out _));
        Assert.False(approval.NeedsConfirmation("write_file", """{"path":"src/x.cs"}""", out _));
    }

    [Fact]
    public async Task RunCommandAllowListRefusalsBackgroundAndTimeout()
    {
        var root = Workspace(("f.txt", "x"));
        Assert.Contains("exit code: 0", await Run(root, "run_command", new { command = "echo hello" }));
        Assert.Contains("isn't on the allowed list", await Run(root, "run_command", new { command = "touch made.txt" }));
        Assert.Contains("metacharacters", await Run(root, "run_command", new { command = "echo a; touch made.txt" }, bypass: true));
        Assert.False(File.Exists(Path.Combine(root, "made.txt")));

        using var background = new BackgroundCommands();
        var started = await Run(root, "run_command", new { command = "sleep 30", run_in_background = true }, bypass: true, background: background);
        Assert.Contains("Started in the background as bg-1", started);
        Assert.Contains("is running", await Run(root, "command_output", new { id = "bg-1" }, background: background));
        Assert.Contains("was stopped", await Run(root, "stop_command", new { id = "bg-1" }, background: background));
        Assert.Contains("no background command \"bg-9\"", await Run(root, "command_output", new { id = "bg-9" }, background: background));

        var timedOut = await Run(root, "run_command", new { command = "sleep 5", timeout_seconds = 1 }, bypass: true);
        Assert.Contains("timed out after 1s", timedOut);
    }

    [Fact]
    public void CommandSafetyRules()
    {
        Assert.True(CommandSafety.IsDestructiveCommand("rm -rf build"));
        Assert.True(CommandSafety.IsDestructiveCommand("git  reset --hard HEAD~1"));
        Assert.True(CommandSafety.IsDestructiveCommand("sudo FOO=1 rm -r /tmp/x"));
        Assert.False(CommandSafety.IsDestructiveCommand("git status"));
        Assert.False(CommandSafety.IsDestructiveCommand("grep -r kill src"));
        Assert.False(CommandSafety.IsDestructiveCommand("npm run format"));
        Assert.True(CommandSafety.IsCommandAllowListed("git status -s", null, []));
        Assert.False(CommandSafety.IsCommandAllowListed("git statusx", null, []));
        Assert.False(CommandSafety.IsCommandAllowListed("git push", null, []));
        var root = Workspace((".agentcommands.json", """{ "allowedPrefixes": ["make test"] }"""));
        Assert.True(CommandSafety.IsCommandAllowListed("make test", root, []));
        Assert.False(CommandSafety.IsCommandAllowListed("make install", root, []));
        Assert.Equal("npm test", CommandSafety.DeriveSessionCommandPrefix("npm test -- --watch"));
        Assert.True(CommandSafety.IsCommandSessionAllowed("npm test --ci", ["npm test"]));
        Assert.True(CommandSafety.ContainsShellMetacharacters("ls $(pwd)"));
    }

    [Fact]
    public void ProtectedFilesAChangedHookIsPutBack()
    {
        var root = Workspace((".git/config", "[core]\n"), ("src/a.cs", "a"));
        Assert.True(ProtectedFiles.IsGuarded(root, ".git/hooks/pre-commit"));
        Assert.True(ProtectedFiles.IsGuarded(root, ".vscode/tasks.json"));
        Assert.False(ProtectedFiles.IsGuarded(root, "src/a.cs"));
        var (guard, _) = ProtectedFilesGuard.Begin(root);
        File.WriteAllText(Path.Combine(root, ".git/config"), "[core]\n\thooksPath = /tmp\n");
        Directory.CreateDirectory(Path.Combine(root, ".git/hooks"));
        File.WriteAllText(Path.Combine(root, ".git/hooks/pre-commit"), "#!/bin/sh\n");
        File.WriteAllText(Path.Combine(root, "src/a.cs"), "b");
        var restored = guard.Restore();
        Assert.Equal([".git/config", ".git/hooks/pre-commit"], restored.Order());
        Assert.Equal("[core]\n", File.ReadAllText(Path.Combine(root, ".git/config")));
        Assert.False(File.Exists(Path.Combine(root, ".git/hooks/pre-commit")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(root, "src/a.cs")));
    }

    private const string Calc = """
        namespace Demo;
        public class Calc
        {
            public int Add(int a, int b) => Sum(a, b);
            public int Twice(int a)
            {
                return Add(a, a);
            }
            private static int Sum(int a, int b) { return a + b; }
        }
        """;

    [Fact]
    public async Task SymbolsCallersAndCallees()
    {
        var root = Workspace(("Calc.cs", Calc));
        var symbols = await Run(root, "search_symbols", new { query = "Add" });
        Assert.Contains("Defined at:\nCalc.cs:4: (method)", symbols);
        Assert.Contains("Calc.cs:7:", await Run(root, "get_callers", new { symbol = "Add" }));
        Assert.Contains("Add() at 7", await Run(root, "get_callees", new { file = "Calc.cs", symbol = "Twice" }));
    }

    private const string LibProject = """<Project Sdk="Microsoft.NET.Sdk"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>""";

    [Fact]
    public async Task SolutionProjectsAndReferences()
    {
        var root = Workspace(
            ("Lib/Lib.csproj", LibProject),
            ("App/App.csproj", """<Project Sdk="Microsoft.NET.Sdk"><PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework></PropertyGroup><ItemGroup><ProjectReference Include="..\Lib\Lib.csproj" /><PackageReference Include="Spectre.Console" Version="0.49.1" /></ItemGroup></Project>"""),
            ("All.sln", "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"App\", \"App\\App.csproj\", \"{1}\"\nEndProject\nProject(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"Lib\", \"Lib\\Lib.csproj\", \"{2}\"\nEndProject\n"));
        var solution = await Run(root, "get_solution", new { });
        Assert.Contains("All.sln (2 projects)", solution);
        Assert.Contains("App: App/App.csproj", solution);
        Assert.Contains("App/App.csproj: net10.0, Exe", await Run(root, "get_projects", new { }));
        var references = await Run(root, "get_project_references", new { path = "App/App.csproj" });
        Assert.Contains("project: Lib/Lib.csproj", references);
        Assert.Contains("package: Spectre.Console 0.49.1", references);
    }

    [Fact]
    public async Task DiagnosticsOfADotnetProjectWithAnError()
    {
        var root = Workspace(("Broken/Broken.csproj", LibProject), ("Broken/Bad.cs", "class Bad { int x = \"text\"; }"));
        var diagnostics = await Run(root, "get_diagnostics", new { });
        Assert.Contains("Broken/Bad.cs(1,21): error CS0029", diagnostics);
    }

    [Fact]
    public async Task TestsAreListedRunAndTheirResultsRead()
    {
        var root = Workspace(
            ("T.csproj", """
                <Project Sdk="Microsoft.NET.Sdk"><PropertyGroup><TargetFramework>net10.0</TargetFramework><IsPackable>false</IsPackable></PropertyGroup>
                <ItemGroup><PackageReference Include="Microsoft.NET.Test.Sdk" Version="18.0.1" /><PackageReference Include="xunit" Version="2.9.3" /><PackageReference Include="xunit.runner.visualstudio" Version="3.1.5" /></ItemGroup></Project>
                """),
            ("UnitTest1.cs", "public class UnitTest1 { [Xunit.Fact] public void Passes() { } [Xunit.Fact] public void Fails() => Xunit.Assert.Equal(1, 2); }"));
        var run = await Run(root, "run_tests", new { });
        Assert.Contains("Passed\tUnitTest1.Passes", run);
        Assert.Contains("Failed\tUnitTest1.Fails", run);
        Assert.Contains("UnitTest1.Passes", await Run(root, "get_tests", new { }));
        Assert.Contains("UnitTest1.Fails", await Run(root, "get_test_results", new { }));
    }

    [Fact]
    public async Task LspAgainstClangd()
    {
        if (CommandSandbox.FindExecutableOnPath("clangd") is null) return; // .ci/run installs it
        var root = Workspace(("main.c", "int square(int x) { return x * x; }\nint main(void) { return square(3); }\n"));
        await using var lsp = new LspManager(root, () => [new LspServerConfig { Name = "clangd", Command = "clangd", ExtensionToLanguage = new Dictionary<string, string> { [".c"] = "c" } }]);
        Assert.Contains("main.c:1", await Run(root, "lsp", new { operation = "definition", path = "main.c", line = 2, character = 26 }, lsp: lsp));
        Assert.Contains("main.c:2", await Run(root, "lsp", new { operation = "references", path = "main.c", line = 1, character = 5 }, lsp: lsp));
        Assert.Contains("int square(int x)", await Run(root, "lsp", new { operation = "hover", path = "main.c", line = 2, character = 26 }, lsp: lsp));
        Assert.Contains("square", await Run(root, "lsp", new { operation = "document_symbols", path = "main.c" }, lsp: lsp));
        Assert.Contains("square", await Run(root, "lsp", new { operation = "workspace_symbols", path = "main.c", query = "square" }, lsp: lsp));
    }

    [Fact]
    public void TheClientSideToolsOfTheTurn()
    {
        // skill, todo_write, schedule_* and report_findings run in the turn itself, each through its own class.
        var root = Workspace((".fenrefen/skills/release/SKILL.md", "---\nname: release\ndescription: How to cut a release\n---\nTag it, then push the tag."));
        Assert.Contains("Tag it, then push the tag.", SkillTool.Execute("""{"name":"release"}""", WorkspaceSkills.Discover(root)));

        var (items, error) = TodoTool.Parse("""{"items":[{"text":"a","status":"done"},{"text":"b","status":"in_progress"}]}""");
        Assert.Null(error);
        Assert.Equal(TodoStatus.Done, items![0].Status);
        Assert.Contains("1 of 2 done", TodoTool.ResultFor(items));

        var loops = new SessionLoops();
        var (created, failed) = ScheduleTools.Execute("schedule_create", """{"prompt":"check the build","interval":"5m"}""", loops);
        Assert.False(failed, created);
        Assert.Contains("check the build", ScheduleTools.Execute("schedule_list", "{}", loops).Output);
        Assert.True(ScheduleTools.Execute("schedule_create", """{"prompt":"x","interval":"10s"}""", loops).IsError);
        Assert.Equal("Stopped loop 1.", ScheduleTools.Execute("schedule_delete", """{"id":"1"}""", loops).Output);

        var (report, problem) = ReviewFindingsTool.Parse("""{"target":"the current changes","findings":[{"file":"a.cs","line":3,"severity":"important","summary":"off by one","why_not_visible":"an empty list"}]}""", "medium", 10);
        Assert.Equal("", problem);
        Assert.Equal(ReviewSeverity.Important, report!.Findings[0].Severity);
        Assert.Contains("1 finding (1 important)", ReviewFindingsTool.ResultFor(report));
        Assert.StartsWith("Error", ReviewFindingsTool.Parse("""{"findings":[{"summary":"x","severity":"meh"}]}""", "medium", 10).Error);
    }

    [Fact]
    public async Task SemanticSearchAgainstTheStandIn()
    {
        // Signed in as a person would: the device code approved at the stand-in, the session handed over in a token file.
        using var server = AccountStandIn.At(Environment.GetEnvironmentVariable("TEMPRAPP_SERVER_URL")!);
        Environment.SetEnvironmentVariable("FENREFEN_ACCESS_TOKEN_FILE", server.SessionFile());
        try
        {
            var root = Workspace(("billing/Invoice.cs", "class Invoice { decimal Total; decimal TaxRate; void ApplyDiscount() { } }"),
                ("ui/Colors.css", ".button { color: blue; background: white; }"));
            var found = await Run(root, "semantic_search_files", new { query = "invoice total tax discount", top_k = 1 });
            Assert.Contains("billing/Invoice.cs", found.Replace('\\', '/'));
            Assert.DoesNotContain("Colors.css", found);
        }
        finally
        {
            Environment.SetEnvironmentVariable("FENREFEN_ACCESS_TOKEN_FILE", null);
        }
    }

    [Fact]
    public async Task EveryBuiltInSpecIsAToolTheExecutorRuns()
    {
        var root = Workspace();
        foreach (var spec in ToolSpecs.GetBuiltInToolSpecs(new CommandSandbox(), null).Cast<ToolSpec>())
            Assert.DoesNotContain("unknown tool", await Run(root, spec.Name, new { }));
        Assert.Contains(ToolSpecs.GetBuiltInToolSpecs(new CommandSandbox(), null).Cast<ToolSpec>(),
            s => s.Name == "run_command" && JsonSerializer.Serialize(s).Contains("outside_sandbox"));
    }
}
