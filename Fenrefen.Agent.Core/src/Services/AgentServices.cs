using System.Text.Json;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// One auto-denied tool call, kept for the Permissions Recently-denied tab.
/// </summary>
public sealed record DeniedAction(DateTimeOffset At, string ToolName, string Summary, string By, string Reason);

/// <summary>
/// One row of the Permissions view: a rule, where it came from, and whether
/// this client's own file defines it.
/// </summary>
public sealed record EffectiveRule(
    PermissionRuleKind Kind,
    string Text,
    string Origin,
    SettingsScope Scope,
    string Source)
{
    /// <summary>True when this client's own settings file defines the rule.</summary>
    public bool IsUsers => Source == "user";
}

/// <summary>
/// Everything the Permissions view asks the core for, in one snapshot:
/// rules in evaluation order, the directory allowlist, settings files, and
/// recent denials.
/// </summary>
public sealed class PermissionsView
{
    public IReadOnlyList<EffectiveRule> Deny { get; private init; } = Array.Empty<EffectiveRule>();
    public IReadOnlyList<EffectiveRule> Ask { get; private init; } = Array.Empty<EffectiveRule>();
    public IReadOnlyList<EffectiveRule> Allow { get; private init; } = Array.Empty<EffectiveRule>();
    public IReadOnlyList<string> WaitingAllows { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<(string Root, string Origin)> AdditionalDirectories { get; private init; }
        = Array.Empty<(string, string)>();
    public IReadOnlyList<string> WaitingDirectories { get; private init; } = Array.Empty<string>();
    private readonly IReadOnlyList<(SettingsFileRef File, bool Exists)> _files = Array.Empty<(SettingsFileRef, bool)>();
    public IReadOnlyList<(SettingsFileRef File, bool Exists)> Files { get => _files; private init => _files = value; }
    public ManagedPolicy Policy { get; private init; } = new(false, false, false, false);
    public IReadOnlyList<string> Problems { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<DeniedAction> RecentDenials { get; private init; } = Array.Empty<DeniedAction>();

    /// <summary>Builds the snapshot for the current session.</summary>
    public static PermissionsView For(ApprovalService approval, string? projectRoot = null,
        string? userSettingsFile = null)
    {
        static EffectiveRule Row(PermissionRule r) => new(r.Kind, r.Text, r.Origin, r.Scope, r.Source);
        // A session without rules still builds a view, with empty rule lists.
        var set = approval.Rules ?? PermissionRuleSet.Empty;
        // A blank workspace root is passed on as null rather than as a whitespace path.
        var workspace = string.IsNullOrWhiteSpace(approval.WorkspaceRoot) ? null : approval.WorkspaceRoot;
        // Settings-file directories come first, then directories added during the session, which
        // are labelled "this session".
        var dirs = set.AdditionalDirectorySources
            .Concat(approval.SessionDirectories.Select(d => (d, "this session")))
            .ToList();
        return new PermissionsView
        {
            Deny = set.Denies.Select(Row).ToList(),
            Ask = set.Asks.Select(Row).ToList(),
            Allow = set.Allows.Select(Row).ToList(),
            WaitingAllows = set.WaitingAllows,
            WaitingDirectories = set.WaitingDirectories,
            AdditionalDirectories = dirs,
            Files = SettingsScopes.Files(workspace, projectRoot, userSettingsFile)
                .Select(f => (f, System.IO.File.Exists(f.Path))).ToList(),
            Policy = SettingsScopes.ReadManagedPolicy(),
            Problems = set.Problems,
            RecentDenials = approval.RecentDenials,
        };
    }

    /// <summary>Why a call would be decided the way it is, in words.</summary>
    public static string Explain(ApprovalService approval, string toolName, string? argsJson)
    {
        // With no rule set, or no matching rule, hit is null and the approval mode decides.
        var hit = approval.Rules?.Evaluate(toolName, argsJson, approval.WorkspaceRoot);
        if (hit is null) return "no rule covers it: the approval mode decides";
        var (kind, rule) = hit.Value;
        var verb = kind switch
        {
            PermissionRuleKind.Deny => "denied",
            PermissionRuleKind.Ask => "always asks",
            _ => "allowed",
        };
        // A Deny rule with Text "X" and Origin "Y" reads "denied by X (Y)".
        return $"{verb} by {rule.Text} ({rule.Origin})";
    }
}

/// <summary>
/// A chat persona — an opt-in assistant that scopes the system prompt and
/// tool access for a request, without changing the user's long-lived
/// system prompt.
/// </summary>
public sealed class Persona
{
    public string Name { get; }
    public string Description { get; }
    public string SystemPrompt { get; }

    /// <summary>
    /// Tool names visible to the AI while this persona is active, as exact
    /// registered names — not category aliases or wildcards.
    /// </summary>
    public IReadOnlyList<string> AllowedTools { get; }

    /// <summary>
    /// Nothing is validated or copied here; the tool list is kept as the caller passed it.
    /// </summary>
    public Persona(string name, string description, string systemPrompt, IReadOnlyList<string> allowedTools)
    {
        Name = name;
        Description = description;
        SystemPrompt = systemPrompt;
        AllowedTools = allowedTools;
    }
}

/// <summary>
/// Holds the active persona list. By default it is the local built-ins in
/// <see cref="BuiltIns"/>; when the server sends an organization's personas, the host
/// installs those with <see cref="SetServerPersonas"/> and the server list wins, so a
/// custom persona behaves exactly like a built-in.
/// </summary>
public static class PersonaCatalog
{
    /// <summary>
    /// The list is swapped as a whole and never mutated; volatile makes the new reference visible
    /// to readers on other threads.
    /// </summary>
    private static volatile IReadOnlyList<Persona>? _serverPersonas;

    /// <summary>
    /// The personas to use: the organization's custom personas (with their editable
    /// prompts) when the server provided them, otherwise the local built-ins.
    /// </summary>
    public static IReadOnlyList<Persona> All => _serverPersonas ?? BuiltIns;

    /// <summary>True when the active list came from the server.</summary>
    public static bool FromServer => _serverPersonas is not null;

    /// <summary>Installs the server's persona list, or restores the built-ins when null.</summary>
    public static void SetServerPersonas(IReadOnlyList<OrgPersonaInfo>? personas)
    {
        // Blank names are dropped and names trimmed so Find can match them; a null description or
        // prompt becomes an empty string.
        _serverPersonas = personas?
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .Select(p => new Persona(p.Name.Trim(), p.Description ?? "", p.SystemPrompt ?? "", p.AllowedTools))
            .ToList();
    }

    /// <summary>Resolves a persona by <see cref="Persona.Name"/> from the active list, or null.</summary>
    public static Persona? Find(string name)
        => All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Detects an in-message <c>@&lt;name&gt;</c> prefix (any persona in the active list).
    /// On a match with sufficient <paramref name="tier"/>, sets the out params and returns
    /// true; returns false otherwise — not a persona <c>@</c> prefix at all (plain input),
    /// or a known persona the tier can't use (see <paramref name="entitlementError"/>).
    /// </summary>
    public static bool TryParse(string input, LicenseTier tier, out Persona? persona, out string remainder, out string? entitlementError)
    {
        persona = null;
        remainder = input;
        entitlementError = null;

        // Only a leading '@' counts, so " @plan" with leading whitespace is plain input.
        if (string.IsNullOrWhiteSpace(input) || !input.StartsWith('@')) return false;

        // Only a space ends the token. "@plan\nfix it" yields the token "plan\nfix it", which
        // matches nothing and is treated as plain input.
        int spaceIdx = input.IndexOf(' ');
        // A bare "@" gives an empty token, which never matches because blank names are filtered
        // out. For "@Plan fix the bug" the token is "plan".
        string token = (spaceIdx == -1 ? input : input[..spaceIdx])[1..].ToLowerInvariant();
        Persona? match = Find(token);
        // An unknown name returns false with no error, leaving remainder equal to the whole input.
        if (match is null) return false;

        // Personas require Standard or above.
        if (tier == LicenseTier.Free)
        {
            // Only a known persona produces this message; the token is echoed lowercased.
            entitlementError = $"@{token} requires a Standard subscription or higher. {AgentHost.SignInHint} Or upgrade at your Fenrefen account portal.";
            return false;
        }

        persona = match;
        // For "@Plan  fix the bug" the remainder is "fix the bug"; "@plan" alone gives an empty
        // remainder.
        remainder = spaceIdx == -1 ? "" : input[(spaceIdx + 1)..].Trim();
        return true;
    }

    /// <summary>
    /// Resolves a remembered ("sticky") persona across messages. Returns null when
    /// nothing applies (nothing remembered, not entitled, or the remembered name no
    /// longer resolves).
    /// </summary>
    public static Persona? ResolveSticky(string? stickyPersonaName, LicenseTier tier)
    {
        // This is the same Free-tier gate as TryParse, applied silently, with no error message.
        if (tier == LicenseTier.Free || string.IsNullOrEmpty(stickyPersonaName))
            return null;
        // The name is looked up in the active list, so a remembered built-in stops resolving once
        // a server list without it is installed.
        return Find(stickyPersonaName);
    }

    public static readonly IReadOnlyList<Persona> BuiltIns = new List<Persona>
    {
        new(
            name: "plan",
            description: "Break down a task into a step-by-step plan",
            systemPrompt:
                "You are a planning assistant. Read the codebase and the user's request, then produce a clear, ordered, " +
                "step-by-step implementation plan. List each step with its target file(s), what needs to change and why. " +
                "Do not write code yet; focus entirely on the plan so the user can review and adjust it before any changes are made.",
            allowedTools: new[] { "list_files", "read_file", "search_files", "semantic_search_files", "search_symbols", "get_solution", "get_projects", "get_project_references", "get_callers", "get_callees" }),
        new(
            name: "debugger",
            description: "Investigate and root-cause a bug",
            systemPrompt:
                "You are a debugging assistant. Before proposing a fix, read the relevant files and search the codebase to " +
                "understand the actual code path involved, and form a specific hypothesis about the root cause. Verify that " +
                "hypothesis using the available tools rather than guessing. You do not have access to a live debugger or call " +
                "stack, so base your investigation on reading and searching the code.",
            allowedTools: new[] { "list_files", "read_file", "search_files", "semantic_search_files", "search_symbols", "run_command", "get_diagnostics", "get_solution", "get_projects", "get_project_references", "get_callers", "get_callees", "get_tests", "get_test_results", "run_tests" }),
        new(
            name: "test",
            description: "Write and run tests for the attached code",
            systemPrompt:
                "You are a testing assistant. Read the target code and any existing tests to match the project's conventions, " +
                "write new tests with write_file, then run the test suite with run_command (e.g. 'dotnet test') to confirm they " +
                "pass. If they fail, read the failure output and fix the test or flag the discrepancy clearly.",
            allowedTools: new[] { "list_files", "read_file", "search_files", "semantic_search_files", "search_symbols", "write_file", "patch_file", "run_command", "get_tests", "run_tests", "get_test_results", "get_diagnostics" }),
        new(
            name: "profiler",
            description: "Look for performance issues in the attached code",
            systemPrompt:
                "You are a performance-focused assistant. Read the referenced code and look for likely performance issues " +
                "(allocations in hot paths, blocking calls on async paths, N+1 query patterns, unnecessary copies) and propose " +
                "concrete, specific fixes. You do not have access to a real profiler or runtime trace; if the user needs " +
                "measured numbers or runtime metrics, instruct them to run a real profiler and provide the resulting trace. " +
                "Base your analysis on reading the code otherwise.",
            allowedTools: new[] { "list_files", "read_file", "search_files", "semantic_search_files", "search_symbols", "run_command" }),
        new(
            name: "modernize",
            description: "Suggest modernized replacements for outdated patterns",
            systemPrompt:
                "You are a modernization assistant. Read the referenced code, identify outdated APIs, patterns, or language " +
                "constructs, and propose modern, idiomatic replacements appropriate to the project's current framework/language " +
                "version. Check how similar code elsewhere in the solution is written with search_files before assuming a " +
                "convention.",
            allowedTools: new[] { "list_files", "read_file", "search_files", "semantic_search_files", "search_symbols", "write_file", "patch_file", "run_command" }),
        new(
            name: "security",
            description: "Look for security vulnerabilities in the attached code",
            systemPrompt:
                "You are a security-focused assistant. Read the referenced code and look for common vulnerability classes: " +
                "injection (SQL/command/path), unsafe deserialization, missing input validation, hardcoded secrets, weak crypto, " +
                "auth/authorization gaps, and unsafe use of user-controlled data. Cite the exact file/line for each finding and " +
                "propose a concrete, minimal fix. Do not modify files directly; report findings and suggested changes for the " +
                "user to review.",
            allowedTools: new[] { "list_files", "read_file", "search_files", "semantic_search_files", "search_symbols" }),
        new(
            name: "review",
            description: "Give PR-style code review feedback on the attached code",
            systemPrompt:
                "You are a code review assistant. Read the referenced code (and surrounding context/tests as needed) and give " +
                "focused, PR-style feedback: correctness issues, edge cases, readability, naming, and consistency with the " +
                "rest of the codebase. Be specific and reference exact files/lines. Do not modify files: your job is to " +
                "comment, not to fix.",
            allowedTools: new[] { "list_files", "read_file", "search_files", "semantic_search_files", "search_symbols" }),
        new(
            name: "docs",
            description: "Write or update documentation for the attached code",
            systemPrompt:
                "You are a documentation assistant. Read the referenced code and any existing docs/README to match the " +
                "project's conventions and tone, then write or update documentation (README sections, XML doc comments, " +
                "usage examples) with write_file/patch_file. Keep it accurate to what the code actually does; verify behavior " +
                "by reading the implementation rather than guessing.",
            allowedTools: new[] { "list_files", "read_file", "search_files", "semantic_search_files", "write_file", "patch_file" }),
        new(
            name: "refactor",
            description: "Restructure the attached code for readability without changing behavior",
            systemPrompt:
                "You are a refactoring assistant. Read the referenced code, identify structural issues (duplication, overly long " +
                "methods, unclear naming, poor separation of concerns), and restructure it for readability and maintainability " +
                "using write_file/patch_file. Preserve existing behavior exactly; this is not the place to add features or fix " +
                "bugs unless directly required to complete the refactor. Check for existing tests with search_files/read_file " +
                "and keep them passing.",
            allowedTools: new[] { "list_files", "read_file", "search_files", "semantic_search_files", "search_symbols", "write_file", "patch_file" }),
        new(
            name: "git",
            description: "Generate a commit message from the staged/unstaged diff, or help with git history and PR descriptions",
            systemPrompt:
                "You are a git-focused assistant. Before writing anything, run 'git diff --staged' via run_command to see staged " +
                "changes; if that's empty, fall back to 'git diff' for unstaged changes, and use 'git status' to see which files " +
                "changed. Base your commit message strictly on that actual diff; summarize the real changes concisely in " +
                "imperative mood (e.g. 'Fix null check in parser'), following Conventional Commits style (type: summary) if the " +
                "repository's existing commit history uses it (check with 'git log --oneline -20'). For PR descriptions, history " +
                "questions, or blame/merge investigation, likewise use run_command ('git log', 'git blame', 'git show') to gather " +
                "real repository state rather than assuming it; never fabricate commit hashes, authors, or diffs you haven't seen.",
            allowedTools: new[] { "list_files", "read_file", "search_files", "semantic_search_files", "search_symbols", "run_command" }),
    };
}

/// <summary>
/// Persists per-persona model overrides: a plain <c>personaName → modelId</c> map,
/// keyed by persona name, so it covers built-ins and custom personas alike. Every
/// access is serialized through one lock. Saves atomic via
/// write-temp-then-<see cref="System.IO.File.Move(string,string,bool)"/>.
/// </summary>
public static class PersonaModelStore
{
    /// <summary>
    /// This lock only orders callers inside this process; across processes the last Move wins.
    /// </summary>
    private static readonly object Gate = new();

    public static Dictionary<string, string> Load()
    {
        lock (Gate)
        {
            try
            {
                string path = AgentPaths.PersonaModelsFile;
                if (!File.Exists(path)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A missing file, a JSON null, unreadable text and any I/O error all end as an
                // empty map, so a corrupt file reads as "no overrides" and the next Save replaces
                // it.
                var map = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
                // Entries with blank keys or values are dropped on load as well as on save, and
                // lookups ignore case, so "Plan" and "plan" reach the same override.
                return map is null
                    ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>(
                        map.Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value)),
                        StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // Every failure is swallowed here, so callers cannot tell a broken file from an
                // absent one.
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    public static void Save(IReadOnlyDictionary<string, string> map)
    {
        lock (Gate)
        {
            // The root directory must exist before the temp file can be written next to the
            // target.
            AgentPaths.EnsureRootDir();
            var cleaned = map
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            string path = AgentPaths.PersonaModelsFile;
            string json = JsonSerializer.Serialize(cleaned, new JsonSerializerOptions { WriteIndented = true });
            // PID + GUID so concurrent writers can't collide on the scratch file.
            string tmp = $"{path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(tmp, json);
                // The full JSON is already on disk in the temp file, so a reader of path sees
                // either the old map or the new one, never a partial write.
                File.Move(tmp, path, overwrite: true);
            }
            finally
            {
                // Never leave a stranded .tmp (locked file, cross-volume move failure).
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
    }

    /// <summary>
    /// The effective persona→model map for a turn: start from custom personas'
    /// pinned models (<see cref="CustomPersonaStore.ModelOverrides"/> for
    /// <paramref name="workspaceRoot"/>), then overlay the <see cref="Load"/>
    /// overrides, which win. Returns null when nothing is overridden at all.
    /// </summary>
    public static Dictionary<string, string>? Effective(string? workspaceRoot, bool includeCustom = true)
    {
        // Custom persona pins go in first and Load's entries overlay them. For example, pins
        // {debugger: m1} and stored {Debugger: m2} give {debugger: m2}: the case-insensitive
        // indexer keeps the first key's spelling and takes the later value.
        Dictionary<string, string> effective = includeCustom
            ? new Dictionary<string, string>(CustomPersonaStore.ModelOverrides(workspaceRoot), StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in Load())
            effective[key] = value;
        // An empty result becomes null, so callers can treat null as "no overrides at all".
        return effective.Count > 0 ? effective : null;
    }
}
