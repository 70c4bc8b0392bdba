using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Environments;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services;

/// The permission grammar across every scope and source. Each rule is a tool name or an MCP server
/// and, for shell commands and paths, a pattern in brackets. The `Allow` list keeps its earlier shape; this
/// adds the same list in `~/.claude/settings.json` and in each workspace's `.claude/settings.json` and
/// `.claude/settings.local.json`, reading the same array Claude Code does so a rule one writes once means
/// the same thing in both. MCP servers are plain names, since Claude Code passes each server's tools through
/// under a name of its own making.
public sealed class PermissionRuleSet
{
    /// <summary>
    /// With no rules, Evaluate returns null for every call.
    /// </summary>
    public static readonly PermissionRuleSet Empty = new([], []);

    public PermissionRuleSet(IReadOnlyList<PermissionRule> rules, IReadOnlyList<string> problems)
    {
        Rules = rules;
        Problems = problems;
    }

    public IReadOnlyList<PermissionRule> Rules { get; }

    /// Rules that would not parse (`run_command(npm t)`), with the file that holds them, so a typo names itself
    /// instead of allowing nothing silently. Claude Code's own grammar and an MCP rule are not problems
    /// (`mcp__github__create_issue` is matched by the server's own loop, `Linear(createIssue)` is a Claude Code
    /// tool that has nothing to do here).
    public IReadOnlyList<string> Problems { get; }

    /// The rules of each kind, in the order they were loaded.
    public IEnumerable<PermissionRule> Allows => Rules.Where(r => r.Kind == PermissionRuleKind.Allow);
    public IEnumerable<PermissionRule> Denies => Rules.Where(r => r.Kind == PermissionRuleKind.Deny);
    public IEnumerable<PermissionRule> Asks => Rules.Where(r => r.Kind == PermissionRuleKind.Ask);

    /// The settings file that turns the session bypass off, or null when none does.
    public string BypassDisabledBy { get; init; }

    /// The settings file that blocks reads or writes outside the working folders, or has a call denied instead
    /// of asked about, or null when none does.
    public string BlockReadsBy { get; init; }
    public string BlockWritesBy { get; init; }
    public string DenyInsteadOfPromptingBy { get; init; }

    /// Whether only the rules of managed settings are in force.
    public bool ManagedRulesOnly
    {
        init => managedRulesOnly = value;
    }
    private readonly bool managedRulesOnly;

    /// <summary>
    /// The lazy path stops at the first `:&lt;digits&gt;: `, so `src/a.cs:12: var x` gives
    /// `src/a.cs`.
    /// </summary>
    private static readonly Regex SearchLine = new(@"^(?<path>.+?):\d+: ", RegexOptions.Compiled);
    /// <summary>
    /// `src/a.cs:10-24 (score 0.81)` gives `src/a.cs`.
    /// </summary>
    private static readonly Regex SemanticHeader = new(@"^(?<path>.+?):\d+-\d+ \(score ", RegexOptions.Compiled);

    // ---- matching ----

    /// The *waiting* rules of the broader scopes, what the session did not load by widening, so the
    /// permissions window can say what opening the workspace would add, each with the file that holds it.
    public IReadOnlyList<string> WaitingAllows { get; init; } = [];

    /// The folders the settings grant beyond the workspace, each once.
    public IReadOnlyList<string> AdditionalDirectories { get; init; } = [];

    /// The same folders, each with the file that first names it.
    public IReadOnlyList<(string Root, string Label)> AdditionalDirectorySources { get; init; } = [];

    /// The folders an untrusted file names, each with the file that holds it.
    public IReadOnlyList<string> WaitingDirectories { get; init; } = [];

    /// The folders that only the project's own settings name.
    public IReadOnlyList<string> RepositoryOnlyDirectories { get; init; } = [];

    /// A call is checked against the deny, then the ask, then the allow rules, and the first that matches holds;
    /// what nothing covers returns null and falls to the mode's own default.
    public (PermissionRuleKind Kind, PermissionRule Rule)? Evaluate(string toolName, string argsJson, string workspaceRoot)
    {
        // Order decides the answer: a call matched by both a Deny and an Allow rule is denied.
        if (FindDeny(toolName, argsJson, workspaceRoot) is { } d) return (PermissionRuleKind.Deny, d);
        if (FindAsk(toolName, argsJson, workspaceRoot) is { } q) return (PermissionRuleKind.Ask, q);
        if (FindAllow(toolName, argsJson, workspaceRoot) is { } a) return (PermissionRuleKind.Allow, a);
        return null;
    }

    /// The tools whose whole name is denied outright, `edit` standing for every file-changing one.
    public IReadOnlyCollection<string> DeniedTools =>
        Denies.Where(r => r.CoversWholeTool).SelectMany(r => r.Tool == "edit" ? new[] { "write_file", "patch_file" } : [r.Tool])
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// A site drops out when any Deny or Ask rule matches it, tested with a call carrying only
    /// `site`. The null root is fine because the web_fetch case never reads it.
    /// </summary>
    public IReadOnlyList<string> AllowedSites =>
        Allows.Where(r => r.Tool == "web_fetch" && r.Pattern?.StartsWith("domain:", StringComparison.OrdinalIgnoreCase) == true)
            .Select(r => r.Pattern["domain:".Length..].Trim()).Where(s => s.Length > 0)
            .Where(s => !Rules.Any(r => r.Kind != PermissionRuleKind.Allow && Matches(r, "web_fetch", SiteArgs(s), null)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private static string SiteArgs(string site)
    {
        JsonNode argsNode = new JsonObject();
        argsNode["site"] = site;
        return argsNode.ToJsonString();
    }

    public PermissionRule FindDeny(string toolName, string argsJson, string workspaceRoot) =>
        Denies.FirstOrDefault(r => Matches(r, toolName, argsJson, workspaceRoot));
    public PermissionRule FindAsk(string toolName, string argsJson, string workspaceRoot) =>
        Asks.FirstOrDefault(r => Matches(r, toolName, argsJson, workspaceRoot));
    public PermissionRule FindAllow(string toolName, string argsJson, string workspaceRoot) =>
        Allows.FirstOrDefault(r => Matches(r, toolName, argsJson, workspaceRoot));
    /// <summary>
    /// The filter is applied before matching, so a rule it rejects never counts.
    /// </summary>
    public PermissionRule FindAllow(string toolName, string argsJson, string workspaceRoot, Func<PermissionRule, bool> which) =>
        Allows.FirstOrDefault(r => which(r) && Matches(r, toolName, argsJson, workspaceRoot));

    /// Whether any Deny rule keeps a read of this path out, `Read(src/a.env)` for every tool that reads.
    public bool DeniesRead(string path, string workspaceRoot) =>
        Denies.Any(r => r.Pattern != null && r.Tool.Equals("read_file", StringComparison.OrdinalIgnoreCase)
            && r.CoversPath(path, workspaceRoot));

    /// The search tools' own answers with the lines from denied files taken out, or the answer itself when no
    /// deny rule names a file.
    public string FilterSearchResult(string toolName, string result, string workspaceRoot)
    {
        // With no patterned read_file deny, nothing can be removed, so the answer comes back with
        // its line endings untouched.
        if (!Denies.Any(r => r.Pattern != null && r.Tool.Equals("read_file", StringComparison.OrdinalIgnoreCase))) return result;

        var lines = result.Replace("\r\n", "\n").Split('\n');
        var kept = new List<string>();
        var removed = 0;
        var skipping = false;
        foreach (var line in lines)
        {
            if (toolName == "search_files")
            {
                var m = SearchLine.Match(line);
                if (m.Success && DeniesRead(m.Groups["path"].Value, workspaceRoot)) { removed++; continue; }
            }
            else if (toolName == "semantic_search_files" && SemanticHeader.Match(line) is { Success: true } found)
            {
                // A header starts a block, and `skipping` persists over the following lines until
                // the next header decides again.
                skipping = DeniesRead(found.Groups["path"].Value, workspaceRoot);
                if (skipping) removed++;
            }
            if (toolName == "semantic_search_files" && skipping) continue;
            // Lines holding a colon are not treated as paths and are always kept.
            if (toolName == "list_files" && line.Length > 0 && !line.Contains(':') && DeniesRead(line.Trim(), workspaceRoot)) { removed++; continue; }
            kept.Add(line);
        }
        // When nothing matched, the original text is returned rather than the rejoined one.
        if (removed == 0) return result;
        var text = string.Join("\n", kept).TrimEnd();
        // Two removed lines give "(2 results from files a permission rule keeps from being read
        // were left out.)".
        return text + $"\n({removed} result{(removed == 1 ? "" : "s")} from files a permission rule keeps from being read {(removed == 1 ? "was" : "were")} left out.)";
    }

    /// The rule that `/permissions` asks about for a tool the session's own modes put nowhere: the command's
    /// own prefix, or the file path, so allowing it once trusts that and nothing wider. A destructive
    /// command gets none, and an MCP tool gets its own whole name.
    public static string SuggestAllowRule(string toolName, string argsJson)
    {
        switch (toolName)
        {
            case "run_command":
            {
                var command = ApprovalService.ExtractStringArg(argsJson, "command")?.Trim();
                // A destructive command gets no suggestion, nor does one for which no prefix is
                // derived.
                if (string.IsNullOrEmpty(command) || CommandSafety.IsDestructiveCommand(command)) return null;
                var prefix = CommandSafety.DeriveSessionCommandPrefix(command);
                return prefix == null ? null : $"run_command({prefix})";
            }
            case "write_file" or "patch_file"
                when ApprovalService.ExtractStringArg(argsJson, "path") is { } path:
                var normalized = path.Trim().Replace('\\', '/');
                return normalized.Length == 0 ? null : $"edit({normalized})";
            case "run_tests":
                return "run_tests";
            case "web_fetch" when ApprovalService.ExtractStringArg(argsJson, "site") is { } site
                && !string.IsNullOrWhiteSpace(site):
                return $"web_fetch(domain:{site})";
            // An MCP tool is suggested by its whole name, so allowing it trusts that one tool and
            // not its server.
            case var name when name.Contains("__", StringComparison.Ordinal):
                return name;
            default:
                return null;
        }
    }

    /// Parses one rule as a host types it, `name` or `name(pattern)`. Null with the reason when it is
    /// not a rule at all, since a typed rule fails at the caller rather than being dropped silently, but is
    /// accepted blind when it names no known tool: that is Claude Code's own grammar or an MCP server.
    /// A tool spelled Claude's way is folded to Fenrefen's own name before it is compared, so
    /// the rule one writes once holds for the other too.
    public static (PermissionRule Rule, string Error) Parse(string text, PermissionRuleKind kind, string source)
    {
        var s = (text ?? "").Trim();
        var m = RuleShape.Match(s);
        if (s.Length == 0 || !m.Success) return (null, "isn't a rule: write a tool name, or a tool and a pattern in brackets");

        var tool = m.Groups["tool"].Value;
        // `Bash()` counts as no pattern and so covers the whole tool.
        string pattern = m.Groups["pattern"].Success ? m.Groups["pattern"].Value.Trim() : null;
        if (pattern == "") pattern = null;

        var mapped = MapTool(tool);
        // Claude Code tools with no counterpart here, such as `Task` or `Glob`, end here.
        if (mapped == null) return (null, "Fenrefen has no tool called " + tool);
        if (mapped == "run_command" && pattern != null)
        {
            // Claude Code's `*` (or `:*`, a prefix written with a colon) matches anything, and so does having
            // no pattern at all, so `run_command(*)` holds for every command rather than being a parse error.
            pattern = pattern.EndsWith(":*", StringComparison.Ordinal) ? pattern[..^2] : pattern.TrimEnd('*');
            pattern = pattern.Trim();
            if (pattern.Length == 0) pattern = null;
        }
        if (mapped == "web_fetch" && pattern != null && !pattern.StartsWith("domain:", StringComparison.OrdinalIgnoreCase))
            return (null, "a web_fetch rule names a site as domain:example.com");
        // Any mapped name outside KnownTools is an MCP server or tool, and those take no pattern.
        if (!KnownTools.Contains(mapped) && pattern != null)
            return (null, "an MCP rule is server__tool or a server name, without brackets");

        return (new PermissionRule(kind, mapped, pattern, s, source), null);
    }

    /// Every scope and source merged: each rule keeps the file that holds it and which of the lists it is
    /// in.
    public static PermissionRuleSet Load(IEnumerable<string> userAllow, IEnumerable<string> userDeny, string workspaceRoot,
        bool trustWorkspaceAllows = false, string projectRoot = null, IEnumerable<string> userAsk = null, string userSettingsFile = null)
    {
        var rules = new List<PermissionRule>();
        var problems = new List<string>();
        // `WaitingAllows` is the `allow` of a scope the session holds back; `WaitingDirectories` the folders
        // that scope names.
        var waiting = new List<string>();
        var waitingAdditions = new List<string>();

        var policy = SettingsScopes.ReadManagedPolicy();

        // The directories and the settings keys are the same ones Claude Code reads: a folder a
        // workspace file names is relative to the workspace, one any other file names to the user's home.
        var additions = new List<(string Root, string Label)>();
        string bypassBy = null, readsBy = null, writesBy = null, promptsBy = null;
        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var file in SettingsScopes.Files(workspaceRoot, projectRoot, userSettingsFile))
        {
            var parsed = ReadPermissions(file.Path);
            if (parsed.Error != null) problems.Add(file.Path + ": " + parsed.Error);
            // Each rule keeps which kind of file it came from, since Claude's own files are read best effort.
            var source = file.Scope == SettingsScope.Managed ? "managed" : file.Label == "~/.claude/settings.json" ? "claude-user" : file.Scope == SettingsScope.User ? "user-settings" : file.Path.Replace('\\', '/').Contains("/.claude/", StringComparison.Ordinal) ? "claude" : "workspace";
            // Deny and Ask rules apply whatever the trust. Only a scope's allows and folders wait
            // for it.
            Add(parsed.Deny, PermissionRuleKind.Deny, source, file.Label, file.Scope);
            Add(parsed.Ask, PermissionRuleKind.Ask, source, file.Label, file.Scope);
            // A folder named by a workspace file is resolved against the workspace, and one named
            // by any other file against the home folder.
            var root = file.NeedsTrust ? workspaceRoot : userProfile;
            var scopeRoot = SettingsScopes.ReadRoot(file.Path).Item1;
            var directories = SettingsScopes.AdditionalDirectories(scopeRoot, root);
            // The first file in `SettingsScopes.Files` order that sets a flag is the one named.
            // Files later in that order cannot change it.
            bypassBy ??= SettingsScopes.DisablesBypass(scopeRoot) ? file.Label : null;
            readsBy ??= PermissionFlag(scopeRoot, "blockReadsOutsideWorkingDirectories") ? file.Label : null;
            writesBy ??= PermissionFlag(scopeRoot, "blockWritesOutsideWorkingDirectories") ? file.Label : null;
            // Only managed and user-scope files may set this; a workspace file cannot.
            promptsBy ??= (promptsBy == null && file.Scope is SettingsScope.Managed or SettingsScope.User)
                          && PermissionFlag(scopeRoot, "denyInsteadOfPrompting") ? file.Label : null;
            // A folder and a rule of its own trust sets for Claude Code too; one the user writes is their
            // own grant, so it never waits.
            if (!file.NeedsTrust || trustWorkspaceAllows)
            {
                Add(parsed.Allow, PermissionRuleKind.Allow, source, file.Label, file.Scope);
                additions.AddRange(directories.Select(d => (d, file.Label)));
            }
            else
            {
                // Under a managed-only policy, held-back allows are not listed, since Add would
                // drop them even if trusted.
                if (!policy.AllowManagedPermissionRulesOnly) waiting.AddRange(parsed.Allow.Select(a => $"{a} ({file.Label})"));
                waitingAdditions.AddRange(directories.Select(d => $"{d} ({file.Label})"));
            }
        }
        // `sandbox.filesystem`'s own root, the same one the shell's container reads.
        foreach (var (text, kind, except) in ManagedSandbox.Current.DenyRules())
        {
            var parsed = Parse(text, kind, "managed");
            // Sandbox rules skip Add, so the managed-only policy never drops them. A text that
            // fails to parse is left out without a problem.
            if (parsed.Rule != null) rules.Add(parsed.Rule with { Origin = "sandbox.filesystem (managed-settings.json)", Scope = SettingsScope.Managed, Except = except });
        }
        // The config.json lists go through Add with the default User scope, so a managed-only
        // policy drops them too.
        Add(userDeny, PermissionRuleKind.Deny, "user", "config.json");
        Add(userAsk ?? [], PermissionRuleKind.Ask, "user", "config.json");
        Add(userAllow, PermissionRuleKind.Allow, "user", "config.json");
        // Each folder is kept once, with the label of the first file that named it.
        var additional = additions.GroupBy(a => a.Root, PathSafety.PathComparer).Select(g => g.First()).ToList();
        var projectLabels = SettingsScopes.Files(workspaceRoot, projectRoot, userSettingsFile)
            .Where(f => f.Scope == SettingsScope.Project).Select(f => f.Label).ToHashSet(StringComparer.Ordinal);
        return new PermissionRuleSet(rules, problems)
        {
            WaitingAllows = waiting, WaitingDirectories = waitingAdditions,
            AdditionalDirectories = additional.Select(a => a.Root).ToList(), AdditionalDirectorySources = additional,
            ManagedRulesOnly = policy.AllowManagedPermissionRulesOnly,
            BypassDisabledBy = bypassBy, BlockReadsBy = readsBy, BlockWritesBy = writesBy, DenyInsteadOfPromptingBy = promptsBy,
            // Folders that only the project's own settings name.
            RepositoryOnlyDirectories = additions.GroupBy(a => a.Root, PathSafety.PathComparer)
                .Where(g => g.All(d => projectLabels.Contains(d.Item2))).Select(g => g.Key).ToList(),
        };

        void Add(IEnumerable<string> texts, PermissionRuleKind kind, string source, string origin, SettingsScope scope = SettingsScope.User)
        {
            // Managed rules are the only ones in force, so a user rule at any scope has no standing left.
            if (policy.AllowManagedPermissionRulesOnly && scope != SettingsScope.Managed) return;
            foreach (var text in texts)
            {
                var (rule, error) = Parse(text, kind, source);
                if (rule != null) rules.Add(rule with { Origin = origin, Scope = scope });
                else if (!IsClaudeSource(source)) problems.Add($"{text} ({origin}): {error}");
            }
        }
    }

    /// A boolean under the settings file's own `permissions`.
    private static bool PermissionFlag(JsonElement? root, string name) =>
        root is { } r && r.TryGetProperty("permissions", out var p) && p.ValueKind == JsonValueKind.Object
        && p.TryGetProperty(name, out var flag) && flag.ValueKind == JsonValueKind.True;

    /// A Claude source's rules are best effort: a rule neither grammar knows is Claude Code's own
    /// business, not a typo the user wrote.
    internal static bool IsClaudeSource(string source) => source is "claude" or "claude-user" or "managed";

    public sealed record SettingsPermissions(IReadOnlyList<string> Allow, IReadOnlyList<string> Ask, IReadOnlyList<string> Deny, string Error);

    /// Reads a settings file's top-level `permissions`, all three lists, as Claude Code's permission rules.
    /// A file that fails to parse carries its error rather than raising.
    public static SettingsPermissions ReadPermissions(string path)
    {
        IReadOnlyList<string> Strings(JsonElement parent, string name) =>
            parent.TryGetProperty(name, out var array) && array.ValueKind == JsonValueKind.Array
                ? array.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()).ToList()
                : Array.Empty<string>();

        var (root, error) = SettingsScopes.ReadRoot(path);
        // A file that reads but has no `permissions` object yields empty lists and a null error.
        if (root is not { } document || !document.TryGetProperty("permissions", out var permissions) || permissions.ValueKind != JsonValueKind.Object)
            return new SettingsPermissions(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), error);

        return new SettingsPermissions(Strings(permissions, "allow"), Strings(permissions, "ask"), Strings(permissions, "deny"), null);
    }

    /// Folds a rule's tool name to Fenrefen's own, so the same rule is written once for either host holding it.
    /// A tool that needs nothing from a rule maps to none, and an MCP name passes with any `mcp__`
    /// prefix taken off.
    private static string MapTool(string tool)
    {
        // `mcp__github__create_issue` becomes `github__create_issue` and `mcp__github` becomes
        // `github`, matching how a bare MCP name is written.
        if (tool.StartsWith("mcp__", StringComparison.Ordinal)) return tool["mcp__".Length..];
        return tool.ToLowerInvariant() switch
        {
            "bash" or "run_command" or "command" => "run_command",
            "edit" or "multiedit" => "edit",
            "write" or "write_file" => "write_file",
            "patch_file" => "patch_file",
            "read" or "read_file" => "read_file",
            "web_fetch" or "webfetch" => "web_fetch",
            "websearch" or "web_search" => "web_search",
            "run_tests" or "skill" or "list_files" or "todo_write" or "search_files" or "semantic_search_files"
                or "get_diagnostics" or "lookup_package" or "ask_user_question" => tool.ToLowerInvariant(),
            "askuserquestion" => "ask_user_question",
            "task" or "glob" or "grep" or "todowrite" or "notebookedit" or "notebookread" or "exitplanmode" or "ls" => null,
            // A name with `__` is a server's own tool, a plain lowercase name with no underscore is a server.
            _ => tool.Contains("__", StringComparison.Ordinal) || IsMcpServerName(tool) ? tool : null,
        };
    }

    private static bool IsMcpServerName(string name)
    {
        // The regex admits `_`, but the check after it rejects any underscore, so `my-server` is a
        // server name and `my_server` is not.
        return Regex.IsMatch(name, @"^[a-z0-9][a-z0-9_.-]*$") && !name.Contains('_');
    }

    private static bool Matches(PermissionRule rule, string toolName, string argsJson, string workspaceRoot)
    {
        if (!CoversTool(rule.Tool, toolName)) return false;
        // A rule without a pattern covers every call of its tool.
        if (rule.Pattern == null) return true;

        switch (toolName)
        {
            case "run_command":
            {
                var command = (ApprovalService.ExtractStringArg(argsJson, "command") ?? "").Trim();
                if (command == rule.Pattern) return true;
                // Equality is checked first, so when the prefix test passes the command is longer
                // than the pattern and the index is in range. The next character must be
                // whitespace: `git` matches `git status` but not `gitk`.
                if (!(command.StartsWith(rule.Pattern, StringComparison.Ordinal)
                    && char.IsWhiteSpace(command[rule.Pattern.Length]))) return false;
                // An allowed prefix holds for that command's own arguments, not for further commands chained,
                // piped, substituted or redirected after it.
                return rule.Kind != PermissionRuleKind.Allow || !ChainsCommands(command[rule.Pattern.Length..]);
            }
            case "write_file" or "patch_file" or "read_file" when ApprovalService.ExtractStringArg(argsJson, "path") is { } p:
                return rule.CoversPath(p, workspaceRoot);
            case "web_fetch":
                var site = ApprovalService.ExtractStringArg(argsJson, "site") ?? HostOf(ApprovalService.ExtractStringArg(argsJson, "url"));
                // Parse accepts a web_fetch pattern only when it starts with `domain:`, so this
                // slice never runs short.
                var allowed = rule.Pattern["domain:".Length..].Trim();
                // The leading dot keeps `example.com` matching `api.example.com` but not
                // `badexample.com`.
                return site != null && (site.Equals(allowed, StringComparison.OrdinalIgnoreCase)
                    || site.EndsWith("." + allowed, StringComparison.OrdinalIgnoreCase));
            // A patterned rule for any other tool never matches. So does a file rule when the call
            // carries no `path`, because the `when` clause fails and control lands here.
            default:
                return false;
        }
    }

    /// <summary>
    /// Only Allow rules are refused on these characters. A Deny or Ask prefix still catches `rm -rf
    /// x; ls`, while an allowed `git status` holds for `git status -s` but not for `git status; rm
    /// x` or `git status &gt; out`.
    /// </summary>
    private static bool ChainsCommands(string rest) =>
        rest.IndexOfAny([';', '&', '|', '`', '\n', '\r', '<', '>']) >= 0 || rest.Contains("$(", StringComparison.Ordinal);

    private static bool CoversTool(string ruleTool, string toolName)
    {
        if (ruleTool.Equals(toolName, StringComparison.OrdinalIgnoreCase)) return true;
        // `edit` is Claude Code's `Edit` and `MultiEdit`, so it covers every file-changing Fenrefen tool.
        if (ruleTool == "edit") return toolName is "write_file" or "patch_file";
        // A bare server rule such as `github` covers each of that server's tools,
        // `github__create_issue` among them, in any case.
        return toolName.StartsWith(ruleTool + "__", StringComparison.OrdinalIgnoreCase);
    }

    private static string HostOf(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : null;

    /// Whether a path is the file a `Read`/`Edit` rule names, both tried against the absolute path and against
    /// the path relative to the open folder, since Claude Code writes rules either way.
    public static bool PathMatches(string pattern, string path, string workspaceRoot)
    {
        var glob = pattern.Replace('\\', '/');
        if (glob.StartsWith("~/", StringComparison.Ordinal))
            glob = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Replace('\\', '/') + glob[1..];
        if (glob.StartsWith("./", StringComparison.Ordinal)) glob = glob[2..];
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(workspaceRoot) && WorkspaceFiles.IsRemote(workspaceRoot))
        {
            // A remote workspace's paths are POSIX paths on its own host.
            var root = PosixPath.Normalize(workspaceRoot);
            var full = PosixPath.InWorkspace(root, path);
            candidates.Add(full);
            var rel = PosixPath.Relative(root, full);
            if (rel != null && rel != ".") candidates.Add(rel);
        }
        else if (!string.IsNullOrWhiteSpace(workspaceRoot) && PathSafety.InAdditionalDirectory(workspaceRoot, path) is { } included)
        {
            // A path in a folder `additionalDirectories` grants is matched as that folder names it.
            candidates.Add(included.Item2.Replace('\\', '/'));
        }
        else if (!string.IsNullOrWhiteSpace(workspaceRoot))
        {
            try
            {
                // Leading slashes are trimmed, so `/src/a.env` resolves under the workspace rather
                // than at the drive root.
                var full = Path.GetFullPath(Path.Combine(workspaceRoot, path.TrimStart('/', '\\')));
                candidates.Add(full.Replace('\\', '/'));
                var rel = Path.GetRelativePath(workspaceRoot, full).Replace('\\', '/');
                // A relative candidate exists only for a path inside the workspace. One that
                // climbs out with `../` is matched by its full path alone.
                if (rel != ".." && !rel.StartsWith("../", StringComparison.Ordinal) && !Path.IsPathRooted(rel)) candidates.Add(rel);
            }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { }
        }
        // This covers no workspace root and a path that would not resolve. The path is then
        // matched as written, less any `./`.
        if (candidates.Count == 0)
        {
            var raw = path.Replace('\\', '/');
            if (raw.StartsWith("./", StringComparison.Ordinal)) raw = raw[2..];
            candidates.Add(raw);
        }
        var regex = GlobToRegex(glob);
        if (candidates.Any(c => regex.IsMatch(c))) return true;
        // A bare name with no directory in it matches that file whichever folder holds it.
        return !glob.Contains('/') && candidates.Any(c => regex.IsMatch(c[(c.LastIndexOf('/') + 1)..]));
    }

    private static Regex GlobToRegex(string glob)
    {
        var sb = new StringBuilder("^");
        for (var i = 0; i < glob.Length; i++)
        {
            var c = glob[i];
            if (c == '*' && i + 1 < glob.Length && glob[i + 1] == '*')
            {
                if (i + 2 < glob.Length && glob[i + 2] == '/') { sb.Append("(?:.*/)?"); i += 2; }
                else { sb.Append(".*"); i++; }
            }
            else if (c == '*') sb.Append("[^/]*");
            else if (c == '?') sb.Append("[^/]");
            else sb.Append(Regex.Escape(c.ToString()));
        }
        // Case is ignored, so `*.ENV` denies `a.env` too.
        return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase);
    }

    /// One rule as a host writes it: a tool name, optionally a pattern in brackets, an MCP server named on
    /// its own.
    private static readonly Regex RuleShape = new(@"^(?<tool>[A-Za-z0-9_.\-]+)(\((?<pattern>.*)\))?$", RegexOptions.Compiled);

    /// The names Fenrefen's catalog gives a tool, the only ones that take a pattern between the brackets.
    private static readonly HashSet<string> KnownTools =
        new(StringComparer.Ordinal) { "run_command", "edit", "write_file", "patch_file", "read_file", "web_fetch", "web_search", "run_tests", "list_files", "search_files", "semantic_search_files", "get_diagnostics", "lookup_package", "skill", "todo_write", "ask_user_question" };
}
