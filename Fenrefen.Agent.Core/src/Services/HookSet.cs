using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// The hooks a workspace's settings files define, loaded into the shape Claude Code and Cursor use:
/// <code>{ "hooks": { "PreToolUse": [ { "matcher": "...", "hooks": [ { "type": "command", "command": "..." } ] } ] } }</code>
/// One configuration fits more than one client, so the same stop hook can block an agent that's about
/// to say it's finished.
/// </summary>
/// <remarks>
/// Five kinds of hook fire here: shell commands, prompt hooks (a model asked “is everything in place”
/// that answers with yes or no), agent hooks (the same question put to an agent), HTTP hooks (the event
/// is POSTed as JSON to a URL and the reply's status and body are read as the hook's answer) and
/// mcp_tool hooks (a tool of a connected MCP server, called with values from the event).
///
/// Some of Claude Code's events are never raised here; <see cref="NotRaised"/> says why for each one.
///
/// Timeouts: Claude Code's default of 600 seconds is kept, except on the events a user waits on before
/// a turn goes on, which get 30 (<see cref="DefaultTimeoutSeconds"/>). A timeout can still be given
/// explicitly.
/// </remarks>
public sealed class HookSet
{
    /// <summary>A hook that's been timed out, or has no output reading for it, gets this much time to finish its streams before it's given up on.</summary>
    /// <remarks>
    /// A hook commonly spawns a background process that inherits its stdout and never closes it
    /// (a background build watcher, a detached monitor). The parent exits, but the redirected streams
    /// still have a writer on the far end, so draining them to end-of-file waits on that background
    /// process forever. Two seconds is plenty for a reply that was already on its way when the process
    /// went; a process that's still holding the streams open after that is a leak to count, not wait on.
    /// </remarks>
    static readonly TimeSpan OutputDrain = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Keys must match event names exactly (ordinal).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NotRaised = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Setup"] = "Fenrefen has no --init or --maintenance mode.",
        ["PostToolBatch"] = "the server runs the agent loop and hands the client one call at a time, so the client never sees a batch end.",
        ["TaskCreated"] = "Fenrefen has no TaskCreate tool; todo_write replaces the whole list.",
        ["TaskCompleted"] = "Fenrefen has no TaskCreate tool; todo_write replaces the whole list.",
        ["TeammateIdle"] = "Fenrefen has no agent teams.",
        ["MessageDisplay"] = "each client renders the assistant's text itself.",
        ["Elicitation"] = "Fenrefen's MCP client doesn't take elicitation requests.",
        ["ElicitationResult"] = "Fenrefen's MCP client doesn't take elicitation requests.",
        ["FileChanged"] = "the engine has no file watcher.",
        ["CwdChanged"] = "a chat's folder never changes: run_command takes a working_directory per call and keeps no cd between calls.",
    };

    /// <summary>
    /// No hooks and no fingerprint, and counted as trusted.
    /// </summary>
    public static readonly HookSet Empty = new([], [], [], [], null, true, []);

    /// <summary>One client shared by every set's HTTP hooks, for when no <see cref="Http"/> is given.</summary>
    static readonly Lazy<HttpClient> SharedHttp = new(() =>
    {
        // Infinite so that each request's own token sets the limit per hook; a client-wide timeout
        // would cap every hook at one value.
        var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Fenrefen-hooks/1.0");
        return http;
    });

    /// <summary>
    /// A HTTP hook's environment references, which only ever name a variable: <c>$VAR</c> and
    /// <c>${VAR}</c>. Anything else that opens with a brace, including an MCP reference like
    /// <c>${CLAUDE_PLUGIN_OPTION_X}</c>, is left exactly as written.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex EnvReference = new(
        @"\$\{(?<a>[A-Za-z_][A-Za-z0-9_]*)\}|\$(?<b>[A-Za-z_][A-Za-z0-9_]*)",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>The dotted path a <c>${...}</c> reference names inside a <c>tool_input</c> template.</summary>
    static readonly System.Text.RegularExpressions.Regex InputReference = new(
        @"\$\{(?<path>[A-Za-z0-9_.]+)\}",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Each event's own budget, in seconds.
    /// </summary>
    /// <remarks>
    /// A submitted prompt, its expansion and a model switch hold up what the user is waiting on, so a
    /// hook there gets 30 seconds. Every other event keeps Claude Code's default of 600.
    /// </remarks>
    public static int DefaultTimeoutSeconds(HookEvent hookEvent) =>
        hookEvent is HookEvent.UserPromptSubmit or HookEvent.UserPromptExpansion or HookEvent.PostModelSwitch ? 30 : 600;

    /// <summary>
    /// True when the event's hooks can't hold the work they vetoed: the hook saying no arrives after
    /// the thing has already happened, so blocking would mean undoing it.
    /// </summary>
    internal static bool CannotBlock(HookEvent hookEvent) => hookEvent is HookEvent.SessionStart
        or HookEvent.Notification or HookEvent.SessionEnd or HookEvent.PostCompact
        or HookEvent.SubagentStart or HookEvent.PermissionRequest or HookEvent.PermissionDenied
        or HookEvent.StopFailure or HookEvent.InstructionsLoaded or HookEvent.DirectoryAdded
        or HookEvent.PostModelSwitch;

    /// <summary>
    /// What's configured down each of this project's remote connections (<c>mcp.json</c> at the project
    /// root and in <c>.claude</c>, checked in like the hooks beside them), and what's configured on this
    /// device, where it never asks about itself. <see cref="McpJsonApproval.Starts"/> reads the difference.
    /// </summary>
    public McpJsonApproval McpJson { get; private set; } = McpJsonApproval.None;

    private ManagedPolicy Policy { set => _policy = value; }
    private ManagedPolicy _policy = new(false, false, false, false);

    /// <summary>
    /// True when <c>allowManagedHooksOnly</c> is set, or a user or workspace file sets
    /// <c>disableAllHooks</c>, and hooks aren't all disabled: only the managed settings files' hooks run.
    /// </summary>
    public bool OnlyManagedHooks { get; private set; }

    /// <summary><c>disableAllHooks</c>: nothing configured anywhere is offered, and a managed file set it.</summary>
    public bool HooksDisabled { get; private set; }

    /// <summary>
    /// Each entry carries its source suffix; empty unless the workspace needed trust.
    /// </summary>
    public IReadOnlyList<string> WorkspaceAllowListEntries { get; private set; } = [];

    /// <summary>The servers declared by the plugins installed on this device.</summary>
    public IReadOnlyList<McpServerConfig> PluginMcpServers { get; private set; } = [];

    /// <param name="hooks">Every hook that will run.</param>
    private HookSet(IReadOnlyList<HookDefinition> hooks, IReadOnlyList<HookDefinition> untrusted,
        IReadOnlyList<string> workspaceAllowRules, IReadOnlyList<ProjectMcpServer> workspaceMcpServers,
        string? fingerprint, bool workspaceTrusted,
        IReadOnlyList<string> problems)
    {
        Hooks = hooks;
        Untrusted = untrusted;
        WorkspaceAllowRules = workspaceAllowRules;
        WorkspaceMcpServers = workspaceMcpServers;
        WorkspaceFingerprint = fingerprint;
        WorkspaceTrusted = workspaceTrusted;
        Problems = problems;
    }

    /// <summary>
    /// The hooks that run: the managed files' first, then the user's and the plugins', then the
    /// workspace's once it has passed its trust prompt.
    /// </summary>
    public IReadOnlyList<HookDefinition> Hooks { get; }

    /// <summary>The hooks that will run once the workspace passes its trust prompt.</summary>
    public IReadOnlyList<HookDefinition> Untrusted { get; }

    /// <summary>The workspace's permission allow rules, each with the file it came from.</summary>
    public IReadOnlyList<string> WorkspaceAllowRules { get; }

    /// <summary>The servers the workspace's committed files declare, whether or not they're trusted yet.</summary>
    public IReadOnlyList<ProjectMcpServer> WorkspaceMcpServers { get; }

    /// <summary>
    /// The servers an agent can use: the workspace's that <see cref="McpJson"/> lets start, and the
    /// plugins' declarations.
    /// </summary>
    public IReadOnlyList<McpServerConfig> TrustedMcpServers => [
        .. WorkspaceMcpServers.Where(s => McpJson.Starts(s.Config.Name, WorkspaceTrusted)).Select(s => s.Config),
        .. PluginMcpServers
    ];

    /// <summary>
    /// Which version of the workspace's hooks the user has looked at: the part of the stored trust entry
    /// after the path, or null when there are no committed hooks to approve. Shown to the user so they
    /// can tell two prompts apart when the file's contents, rather than the workspace, have changed.
    /// </summary>
    public string? WorkspaceFingerprint { get; }

    /// <summary>True when the workspace's settings have been trusted, or it has none that need trust.</summary>
    public bool WorkspaceTrusted { get; }

    /// <summary>Files that were found but couldn't be read as JSON, in a form the client can show the user.</summary>
    public IReadOnlyList<string> Problems { get; }

    /// <summary>
    /// Runs a prompt hook's model: given the prompt, the model the hook names and a token, returns the
    /// model's reply. The hook fails when none is given.
    /// </summary>
    public Func<string, string?, CancellationToken, Task<string>>? PromptEvaluator { get; set; }

    /// <summary>
    /// Runs an agent hook: given the prompt, the model the hook names and a token, returns the agent's
    /// final reply. The hook fails when none is given.
    /// </summary>
    public Func<string, string?, CancellationToken, Task<string>>? AgentEvaluator { get; set; }

    /// <summary>
    /// Counts only Hooks, so an untrusted workspace's hooks don't make this true.
    /// </summary>
    public bool Has(HookEvent hookEvent) => Hooks.Any(h => h.Event == hookEvent);

    /// <summary>This device's own settings file.</summary>
    public static string UserSettingsFile => Path.Combine(AgentPaths.RootDir, "settings.json");

    /// <summary>
    /// The workspace's settings files: <c>.fenrefen/settings.json</c> (Fenrefen's own),
    /// <c>.claude/settings.json</c> (committed), then <c>.claude/settings.local.json</c> (untracked).
    /// </summary>
    /// <param name="workspaceRoot">The chat's working directory (<c>PromptSource.WorkspacePath</c>).</param>
    /// <param name="projectRoot">
    /// The session's <c>projectPath</c>, where the local file is looked for when it's given.
    /// </param>
    public static IReadOnlyList<string> WorkspaceSettingsFiles(string workspaceRoot, string? projectRoot = null) =>
    [
        Path.Combine(workspaceRoot, ".fenrefen", "settings.json"),
        Path.Combine(workspaceRoot, ".claude", "settings.json"),
        Path.Combine(string.IsNullOrWhiteSpace(projectRoot) ? workspaceRoot : projectRoot, ".claude", "settings.local.json"),
    ];

    /// <summary>
    /// Loads the hooks every eligible source declares, in Claude Code's order: managed policy first,
    /// then the user's own settings, Fenrefen's and Claude Code's, and the plugins', then the workspace's
    /// committed and local files.
    ///
    /// What a file can say about itself:
    /// <list type="bullet">
    /// <item><c>disableAllHooks</c> in a user or workspace file leaves only the managed hooks; in the
    /// managed policy it turns every hook off.</item>
    /// <item><c>allowManagedHooksOnly</c> set in a MANAGED file drops everything else.</item>
    /// <item><c>allowedHttpHookUrls</c>/<c>httpHookAllowedEnvVars</c>, narrowing a declared hook's URL
    /// and environment references.</item>
    /// <item>Permission rules, additional directories and allow-list entries, which are part of what
    /// the workspace's trust prompt covers.</item>
    /// </list>
    /// </summary>
    public static HookSet Load(
        string workspaceRoot,
        IEnumerable<string> trusted,
        string? userSettingsFile = null,
        string? projectRoot = null)
    {
        var problems = new List<string>();
        var policy = SettingsScopes.ReadManagedPolicy();
        var managed = new List<HookDefinition>();
        foreach (var file in SettingsScopes.ManagedFiles())
        {
            // Every managed file carries the same source label, so IsClaudeFile treats each of
            // them as such and unknown event names in them aren't reported.
            managed.AddRange(ReadFile(file, "managed-settings.json", problems));
        }

        var user = ReadFile(userSettingsFile ?? UserSettingsFile, "user", problems);
        user.AddRange(ReadFile(SettingsScopes.ClaudeUserSettingsFile, "~/.claude/settings.json", problems));
        var disableAll = SettingsFileDisablesHooks(userSettingsFile ?? UserSettingsFile)
                     || SettingsFileDisablesHooks(SettingsScopes.ClaudeUserSettingsFile);

        var workspace = new List<HookDefinition>();
        var permissionRules = new List<string>();
        var additionalDirectories = new List<string>();
        var workspaceAllowList = new List<string>();
        // Project scope's MCP servers are only looked for when there's a real root to search: a plain
        // chat not tied to a project has none.
        IReadOnlyList<ProjectMcpServer> workspaceMcpServers = string.IsNullOrWhiteSpace(workspaceRoot)
            ? []
            : ProjectMcpServers.Read(workspaceRoot, problems);
        if (!string.IsNullOrWhiteSpace(workspaceRoot))
        {
            // Each file says which folder it came from.
            foreach (var file in WorkspaceSettingsFiles(workspaceRoot, projectRoot))
            {
                var source = SourceName(file, workspaceRoot, projectRoot);
                // A workspace file's disableAllHooks counts even before the workspace is trusted,
                // leaving only managed hooks.
                disableAll |= SettingsFileDisablesHooks(file);
                workspace.AddRange(ReadFile(file, source, problems));
                // Each rule is suffixed with its source: rule R in .claude/settings.json becomes
                // "R (.claude/settings.json)".
                permissionRules.AddRange(PermissionRuleSet.ReadPermissions(file).Allow.Select(a => a + " (" + source + ")"));
                var settings = SettingsScopes.ReadRoot(file).Root;
                var added = SettingsScopes.AdditionalDirectories(settings, workspaceRoot);
                additionalDirectories.AddRange(added.Select(d => $"additionalDirectories: {d} ({source})"));
                workspaceAllowList.AddRange(SettingsScopes.AllowListEntries(settings).Select(e => e + " (" + source + ")"));
            }
        }

        // A plugin policy that locks hooks leaves only the plugins' own.
        if (Plugins.PluginPolicy.Current.Locks("hooks"))
        {
            // Cleared before the plugins' hooks are added below, so those survive the lock.
            user.Clear();
            workspace.Clear();
        }

        user.AddRange(Plugins.PluginRegistry.Hooks(workspaceRoot, problems));
        var pluginMcpServers = Plugins.PluginRegistry.McpServers(workspaceRoot, problems);

        // Any permission rule, server, directory or allow-list entry needs trust even with no
        // hooks at all. Hooks that a plugin lock cleared above no longer count.
        var hasAnythingRunnable = workspace.Count > 0 || permissionRules.Count > 0
                                  || workspaceMcpServers.Count > 0
                                  || additionalDirectories.Count > 0
                                  || workspaceAllowList.Count > 0;
        string? fingerprint = null;
        var workspaceTrusted = true;
        if (hasAnythingRunnable)
        {
            // Built from the workspace hooks before http.Apply narrows them, so it tracks what the
            // files say. Rules, directories and allow-list entries carry their source suffix, so
            // moving one between files changes the digest.
            fingerprint = Fingerprint(workspace, [.. permissionRules, .. additionalDirectories, .. workspaceAllowList], workspaceMcpServers.Select(s => s.Written));
            // The trust key is the project root (Claude Code's checkHasTrustDialogAccepted), so an
            // isolated copy finds the same entry the user trusted for the original project.
            var trustRoot = string.IsNullOrWhiteSpace(projectRoot) ? workspaceRoot : projectRoot;
            // Compared case-insensitively, so an entry recorded for "C:\Repo" also covers
            // "c:\repo".
            workspaceTrusted = trusted.Contains(TrustEntry(trustRoot, fingerprint), StringComparer.OrdinalIgnoreCase);
        }

        // Takes workspaceTrusted, so it has to follow the trust check.
        var http = HttpHookPolicy.Load(workspaceRoot, projectRoot, userSettingsFile, workspaceTrusted);
        // A managed hook's URL, headers, environment references and MCP calls are the machine's, so the
        // policy narrows it just the same; whatever a managed file names that the policy allows is the
        // policy saying yes to the machine.
        managed = http.Apply(managed, problems);
        // The user list already holds the plugins' hooks, so they are narrowed too.
        user = http.Apply(user, problems);

        // disableAllHooks in a user or workspace file leaves only managed hooks. Only the managed
        // policy's own flag clears those.
        var onlyManaged = policy.AllowManagedHooksOnly || disableAll;
        if (policy.DisableAllHooks) managed.Clear();
        // The plugins' hooks are in user, so this drops them as well.
        if (onlyManaged || policy.DisableAllHooks) user.Clear();

        // When false, the workspace's hooks are in neither Hooks nor Untrusted. Its permission
        // rules and servers still go through trust.
        var agentHooksMayRun = !onlyManaged && !policy.DisableAllHooks;
        // A workspace's hooks stay where the user saw them: behind its trust prompt.
        HookSet set;
        if (!hasAnythingRunnable)
        {
            // Nothing here needs approval: no fingerprint, and trusted. Distinct keeps the first
            // of each event, trimmed matcher and trimmed command (plugin hooks also by source), so
            // with managed listed first a managed copy wins over a user one.
            set = new HookSet(Distinct([.. managed, .. user]), [], [], [], null, true, problems);
        }
        else
        {
            var trusting = agentHooksMayRun ? http.Apply(workspace, problems) : [];
            set = workspaceTrusted
                ? new HookSet(Distinct([.. managed, .. user, .. trusting]), [], permissionRules, workspaceMcpServers, fingerprint, true, problems)
                : new HookSet(Distinct([.. managed, .. user]), trusting, permissionRules, workspaceMcpServers, fingerprint, false, problems);
        }
        set.PluginMcpServers = pluginMcpServers;
        if (hasAnythingRunnable) set.WorkspaceAllowListEntries = workspaceAllowList;
        set.McpJson = McpJsonApproval.Load(workspaceRoot, projectRoot, userSettingsFile);
        set.Policy = policy;
        // Keeps OnlyManagedHooks and HooksDisabled from ever both being true.
        set.OnlyManagedHooks = onlyManaged && !policy.DisableAllHooks;
        set.HooksDisabled = policy.DisableAllHooks;
        return set;
    }

    /// <summary>True when a settings file sets <c>disableAllHooks</c>.</summary>
    internal static bool SettingsFileDisablesHooks(string path) =>
        SettingsScopes.Flag(SettingsScopes.ReadRoot(path).Root, "disableAllHooks");

    /// <summary>Which file a hook was read from, as the user would recognise it.</summary>
    internal static string SourceName(string file, string workspaceRoot, string? projectRoot) =>
        Path.GetRelativePath(
            !string.IsNullOrWhiteSpace(projectRoot) && file.StartsWith(projectRoot, StringComparison.OrdinalIgnoreCase)
                ? projectRoot
                : workspaceRoot,
            file).Replace('\\', '/');

    /// <summary>One use apiece, in the order they were found, so two files that repeat each other run it once.</summary>
    static List<HookDefinition> Distinct(IEnumerable<HookDefinition> hooks) =>
        hooks
            .GroupBy(h => (h.Event, (h.Matcher ?? "").Trim(), h.Command.Trim(), h.Source.StartsWith("plugin:", StringComparison.Ordinal) ? h.Source : "",
                h.Args is { } argv ? string.Join('\x1f', argv) : null, h.Shell, TrustDetail(h)))
            .Select(g => g.First())
            .ToList();

    /// <summary>
    /// The entry a trust prompt records and the lookup checks: the workspace's own path, then the
    /// fingerprint, so a copy of one workspace's settings under a different path is still a new prompt.
    /// </summary>
    public static string TrustEntry(string workspaceRoot, string fingerprint)
    {
        string canonical;
        try { canonical = Path.GetFullPath(workspaceRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { canonical = workspaceRoot; }
        // "/work/repo/" and "/work/repo" both give "/work/repo|" followed by the fingerprint.
        // GetFullPath throws on a malformed path, and the raw text is used then.
        return canonical + "|" + fingerprint;
    }

    /// <summary>
    /// A digest of what would run, so the trust prompt can say whether the version of a workspace's
    /// hooks the user has seen is still the one on disk. A hook's <c>Source</c> is part of it: the same
    /// command written into another workspace's settings, or a different file in the same one, is a
    /// hook different enough to ask about. The MCP server declarations are part of it too, so adding one
    /// to a workspace that's already been trusted is asked about.
    /// </summary>
    public static string Fingerprint(IEnumerable<HookDefinition> hooks, IEnumerable<string>? allowRules = null, IEnumerable<string>? mcpServers = null)
    {
        var lines = string.Join("\n", hooks.Select(h =>
            $"{h.Source}|{h.Event}|{h.Matcher}|{h.TimeoutSeconds}|{h.Shell}|{h.Command}" +
            (h.Args is { } argv ? "|args:" + string.Join('\x1f', argv) : "") +
            TrustDetail(h)));
        // The "--" section is always present, even when there are no rules.
        lines += "\n--\n" + string.Join("\n", allowRules ?? []);
        // The MCP section is added only when there are servers, so a workspace without any keeps
        // the same digest whether or not servers are passed.
        if (mcpServers is not null && mcpServers.Any())
        {
            lines += "\n--mcp--\n" + string.Join("\n", mcpServers);
        }
        // Keeps 16 of SHA-256's 64 hex characters (64 bits), lowercased. A digest starting "3FA0"
        // gives "3fa0".
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lines)))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// What of a hook beyond its command and arguments a change is worth asking about: an http hook's
    /// headers and the environment variables it may read, and an mcp_tool hook's input template.
    /// </summary>
    static string TrustDetail(HookDefinition h)
    {
        if (h.IsHttp)
        {
            return "|headers:" + string.Join('\x1f', (h.Headers ?? new Dictionary<string, string>())
                       .Select(p => p.Key + "=" + p.Value))
                   + "|env:" + string.Join(',', h.AllowedEnvVars ?? []);
        }
        return h.IsMcpTool ? "|input:" + h.McpInput?.ToJsonString() : string.Empty;
    }

    public static List<HookDefinition> ReadFile(string path, string source, List<string> problems)
    {
        var remote = Environments.WorkspaceFiles.IsRemote(path);
        // Remote paths skip the existence check; a missing remote file reads as null and yields no
        // hooks.
        if (!remote && !File.Exists(path)) return [];
        try
        {
            var text = remote ? Environments.WorkspaceFiles.ReadAllTextOrNull(path) : File.ReadAllText(path);
            if (text is null) return [];
            // Comments and trailing commas are accepted.
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            // A root that isn't an object, or has no "hooks", yields nothing and adds no problem.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("hooks", out var hooks))
            {
                return [];
            }
            return Parse(hooks, source, problems);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A parse error shows a fixed phrase rather than JsonException's message; other
            // failures show their own message.
            problems.Add($"{path}: {(ex is JsonException ? "isn't valid JSON" : ex.Message)}");
            return [];
        }
    }

    /// <summary>True for a settings file inside a workspace (<c>.claude/settings.json</c>,
    /// <c>.claude/settings.local.json</c> or <c>.fenrefen/settings.json</c>): one the workspace wrote.</summary>
    internal static bool IsWorkspaceSource(string source) =>
        source.StartsWith(".claude/", StringComparison.Ordinal) || source.StartsWith(".fenrefen/", StringComparison.Ordinal);

    /// <summary>
    /// True for a file in Claude Code's own places (<c>.claude/…</c>, <c>~/.claude/settings.json</c>,
    /// <c>managed-settings.d/…</c>, <c>managed-settings.json</c>), which may name events Fenrefen doesn't have.
    /// </summary>
    internal static bool IsClaudeFile(string source) =>
        source.StartsWith(".claude", StringComparison.Ordinal)
        || source == "~/.claude/settings.json"
        || source == "managed-settings.json"
        || source.StartsWith("managed-settings.d/", StringComparison.Ordinal);

    public static List<HookDefinition> Parse(JsonElement hooks, string source, List<string> problems)
    {
        var result = new List<HookDefinition>();
        if (hooks.ValueKind != JsonValueKind.Object) return result;

        foreach (var eventProperty in hooks.EnumerateObject())
        {
            // Names match case-sensitively, so "pretooluse" is not an event.
            if (!Enum.TryParse<HookEvent>(eventProperty.Name, ignoreCase: false, out var hookEvent))
            {
                // A Claude Code file copied verbatim names events Fenrefen may not have, which is not a
                // problem with the file: Claude Code skips one it doesn't recognise the same way.
                if (!IsClaudeFile(source))
                {
                    problems.Add($"{source}: \"{eventProperty.Name}\" isn't an event Fenrefen runs hooks for ({string.Join(", ", Enum.GetNames<HookEvent>())}).");
                }
                continue;
            }
            // Wrong shapes from here on are skipped without a problem entry.
            if (eventProperty.Value.ValueKind != JsonValueKind.Array) continue;

            foreach (var group in eventProperty.Value.EnumerateArray())
            {
                if (group.ValueKind != JsonValueKind.Object) continue;

                string? matcher = group.TryGetProperty("matcher", out var Matcher) && Matcher.ValueKind == JsonValueKind.String
                    ? Matcher.GetString() : null;

                if (!group.TryGetProperty("hooks", out var commands) || commands.ValueKind != JsonValueKind.Array) continue;

                foreach (var command in commands.EnumerateArray())
                {
                    // A local function, so it runs only after the object check below;
                    // TryGetProperty throws on a non-object element. "timeout": 7200 becomes 3600,
                    // and 0, -5 or 1.5 fall back to the event's default.
                    int Timeout() => command.TryGetProperty("timeout", out var t) && t.ValueKind == JsonValueKind.Number && t.TryGetInt32(out var seconds) && seconds > 0
                        ? Math.Min(seconds, 3600) : DefaultTimeoutSeconds(hookEvent);

                    if (command.ValueKind != JsonValueKind.Object) continue;

                    var kind = command.TryGetProperty("type", out var k) && k.ValueKind == JsonValueKind.String
                        ? k.GetString() : "command";

                    // A prompt or agent hook on an event that TakesPrompts rejects falls through
                    // to the type check below, which reports it as skipped.
                    if (kind is "prompt" or "agent" && HookDefinition.TakesPrompts(hookEvent))
                    {
                        var prompt = command.TryGetProperty("prompt", out var p) && p.ValueKind == JsonValueKind.String
                            ? p.GetString() : null;
                        if (string.IsNullOrWhiteSpace(prompt)) continue;
                        var agent = kind == "agent";
                        // An agent hook is the whole loop, so it's given a minute by default.
                        var timeout = command.TryGetProperty("timeout", out var pt) && pt.ValueKind == JsonValueKind.Number
                                      && pt.TryGetInt32(out var ps) && ps > 0
                            ? Math.Min(ps, 600) : agent ? 60 : 30;
                        var model = command.TryGetProperty("model", out var mo) && mo.ValueKind == JsonValueKind.String
                            ? mo.GetString() : null;
                        // An agent hook always continues on a block; a prompt hook only when it says so.
                        var continueOnBlock = agent || (command.TryGetProperty("continueOnBlock", out var cb) && cb.ValueKind is JsonValueKind.True);
                        // The "agent: " or "prompt: " prefix on Command keeps an agent hook and a
                        // prompt hook with the same text apart, both in Distinct and in
                        // Fingerprint.
                        result.Add(new HookDefinition(hookEvent, matcher, (agent ? "agent: " : "prompt: ") + prompt.Trim(), timeout, source,
                            Prompt: prompt, Model: string.IsNullOrWhiteSpace(model) ? null : model, ContinueOnBlock: continueOnBlock)
                            { IsAgentHook = agent });
                        continue;
                    }

                    // Only the exact string "block" sets this. Prompt and agent hooks have already
                    // continued above, so they never carry OnFailureBlock.
                    var onFailureBlock = command.TryGetProperty("onFailure", out var onFail)
                        && onFail.ValueKind == JsonValueKind.String && onFail.GetString() == "block";

                    if (kind == "http")
                    {
                        var url = command.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String
                            ? u.GetString() : null;
                        // Uri.TryCreate fails on a null url, so a missing "url" lands here too.
                        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
                        {
                            problems.Add(source + ": a " + eventProperty.Name
                                         + " http hook was skipped; its \"url\" isn't an http or https address.");
                            continue;
                        }
                        // Header values that aren't strings are dropped.
                        var headers = command.TryGetProperty("headers", out var hs) && hs.ValueKind == JsonValueKind.Object
                            ? hs.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String)
                                .ToDictionary(p => p.Name, p => p.Value.GetString()!)
                            : null;
                        var allow = command.TryGetProperty("allowedEnvVars", out var av) && av.ValueKind == JsonValueKind.Array
                            ? av.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
                            : null;
                        result.Add(new HookDefinition(hookEvent, matcher, "http: " + url, Timeout(), source)
                        {
                            Url = url, Headers = headers, AllowedEnvVars = allow, OnFailureBlock = onFailureBlock,
                        });
                        continue;
                    }

                    // A tool of a connected server, called with no model at all.
                    if (kind == "mcp_tool")
                    {
                        var server = command.TryGetProperty("server", out var sv) && sv.ValueKind == JsonValueKind.String
                            ? sv.GetString() : null;
                        var tool = command.TryGetProperty("tool", out var tv) && tv.ValueKind == JsonValueKind.String
                            ? tv.GetString() : null;
                        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(tool))
                        {
                            problems.Add(source + ": a " + eventProperty.Name
                                         + " mcp_tool hook was skipped; it needs a \"server\" and a \"tool\".");
                            continue;
                        }
                        JsonObject? template = command.TryGetProperty("input", out var iv) && iv.ValueKind == JsonValueKind.Object
                            ? JsonNode.Parse(iv.GetRawText(), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject : null;
                        result.Add(new HookDefinition(hookEvent, matcher, "mcp_tool: " + server + "/" + tool,
                            Timeout(), source)
                        {
                            McpServer = server, McpTool = tool, McpInput = template, OnFailureBlock = onFailureBlock,
                        });
                        continue;
                    }

                    if (kind != "command")
                    {
                        problems.Add(kind is "prompt" or "agent"
                            ? $"{source}: a {eventProperty.Name} hook of type \"{kind}\" was skipped; prompt and agent hooks run for PreToolUse, PostToolUse, PostToolUseFailure, UserPromptSubmit, UserPromptExpansion, Stop and SubagentStop."
                            : $"{source}: a {eventProperty.Name} hook of type \"{kind}\" was skipped; the types are \"command\", \"http\", \"mcp_tool\", \"prompt\" and \"agent\".");
                        continue;
                    }
                    var text = command.TryGetProperty("command", out var c) && c.ValueKind == JsonValueKind.String
                        ? c.GetString() : null;
                    if (string.IsNullOrWhiteSpace(text)) continue;

                    var shell = command.TryGetProperty("shell", out var sh) && sh.ValueKind == JsonValueKind.String
                        ? sh.GetString() : null;

                    // An exec-form hook, for a file someone else wrote: the file names the program and its
                    // arguments rather than a shell's quoting of them, so a hook's path with a space in it
                    // runs as itself instead of as the space is split.
                    var argv = command.TryGetProperty("args", out var argsElement) && argsElement.ValueKind == JsonValueKind.Array
                        ? argsElement.EnumerateArray().Select(a => a.ValueKind == JsonValueKind.String ? a.GetString()! : a.GetRawText()).ToList()
                        : null;
                    // With Args set, RunOneAsync runs Command as the program itself and ignores
                    // Shell.
                    result.Add(new HookDefinition(hookEvent, matcher, text, Timeout(), source, Shell: shell) { Args = argv, OnFailureBlock = onFailureBlock });
                }
            }
        }
        return result;
    }

    /// <summary>Runs every matching hook for <paramref name="hookEvent"/> and combines what they returned.</summary>
    public async Task<HookOutcome> RunAsync(HookEvent hookEvent, JsonObject input, string workspaceRoot, CancellationToken ct, params string[] matchValues)
    {
        // Only Hooks is searched, so Untrusted never runs from here.
        var matching = Hooks.Where(h => h.Event == hookEvent && h.Matches(matchValues)).ToList();
        if (matching.Count == 0) return HookOutcome.None;

        // These two overwrite keys in the caller's own object, which the mcp_tool hooks below also
        // read.
        input["hook_event_name"] = hookEvent.ToString();
        input["cwd"] = workspaceRoot;
        var json = input.ToJsonString();

        // WhenAll returns results in the order of matching, not of finishing. Combine therefore
        // joins reasons and applies last-wins fields in configuration order. mcp_tool hooks get
        // the JsonObject so their templates can look up paths; the others get the serialised text.
        var runs = await Task.WhenAll(matching.Select(h => h.IsPrompt ? RunPromptAsync(h, json, ct) : h.IsHttp ? RunHttpAsync(h, json, ct) : h.IsMcpTool ? RunMcpToolAsync(h, input, ct) : RunOneAsync(h, json, workspaceRoot, ct))).ConfigureAwait(false);
        return Combine(hookEvent, runs);
    }

    HttpClient? _http;

    public HttpClient? Http => _http;

    /// <summary>
    /// Calls one tool of a server the machine runs, with the input the client filled in, for an
    /// <c>mcp_tool</c> hook. Given the server name as the connections list it, its tool, and the tool's
    /// arguments; returns the tool's text and whether it said no to running. Null means this host has no
    /// connections of its own: the hook fails then, it doesn't run against nothing.
    /// </summary>
    public Func<string, string, string, CancellationToken, Task<(string Text, bool Denied)>>? McpToolCaller { get; set; }

    /// <summary>Expands <c>$VAR</c> and <c>${VAR}</c> in a header value from the variables the file allows.</summary>
    /// <remarks>
    /// A variable not in <c>allowedEnvVars</c> is replaced with nothing, which is Claude Code's
    /// "variables not listed ... are replaced with empty strings": a header that asks for a secret the
    /// file never said it could have gets an empty one, and the request goes out without the header
    /// rather than with somebody else's value in it. An <paramref name="allowed"/> list of null means
    /// none were listed, so every reference is empty.
    /// </remarks>
    internal static string ExpandHeader(string value, IReadOnlyList<string>? allowed) =>
        EnvReference.Replace(value, m =>
        {
            // Group a is the braced form and b the bare one. "Bearer ${TOKEN}" with allowedEnvVars
            // ["TOKEN"] and TOKEN=abc gives "Bearer abc"; with TOKEN not listed it gives "Bearer
            // ".
            var name = m.Groups["a"].Success ? m.Groups["a"].Value : m.Groups["b"].Value;
            if (allowed is null || !allowed.Contains(name, StringComparer.Ordinal)) return "";
            return Environment.GetEnvironmentVariable(name) ?? "";
        });

    async Task<HookRun> RunHttpAsync(HookDefinition hook, string inputJson, CancellationToken ct)
    {
        var started = Stopwatch.StartNew();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(hook.TimeoutSeconds));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, hook.Url)
            {
                Content = new StringContent(inputJson, Encoding.UTF8, "application/json"),
            };
            foreach (var (name, value) in hook.Headers ?? new Dictionary<string, string>())
            {
                // Expanded per request, so the environment is read when the hook runs, not when
                // the file loads.
                request.Headers.TryAddWithoutValidation(name, ExpandHeader(value, hook.AllowedEnvVars));
            }

            // The shared client has an infinite timeout, so the linked token is the only limit.
            // HttpClient's default of 100 seconds would otherwise cut short a hook allowed up to
            // 3600.
            using var response = await (Http ?? SharedHttp.Value).SendAsync(request, timeout.Token).ConfigureAwait(false);
            var body = (await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false)).Trim();
            if (!response.IsSuccessStatusCode)
            {
                // A failing status is exit code 1, not 2, so status alone never blocks. A block
                // needs a 2xx reply whose JSON says so, or "onFailure": "block", which Combine
                // turns into exit 2.
                return new(hook, 1, "", $"HTTP {(int)response.StatusCode}{(body.Length > 0 ? ": " + Clip(FirstLine(body)) : "")}", false, started.Elapsed);
            }
            if (body.Length == 0) return new(hook, 0, "", "", false, started.Elapsed);
            // The same contract as a command hook's stdout: the JSON that can pause or reshape what's
            // happening. Anything else counts as the hook failing.
            return TryParseObject(body) is null ? new(hook, 1, "", "the reply wasn't a JSON object", false, started.Elapsed)
                : new(hook, 0, body, "", false, started.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // Cancellation by the caller rethrows. Reaching the next line means this hook's own
            // CancelAfter fired, and that is reported as a timeout rather than an error.
            ct.ThrowIfCancellationRequested();
            return new(hook, -1, "", "", true, started.Elapsed);
        }
        catch (HttpRequestException ex)
        {
            return new(hook, 1, "", "couldn't reach " + hook.Url + ": " + ex.Message, false, started.Elapsed);
        }
    }

    /// <summary>
    /// The tool's input: the template the file gave, with any <c>${path}</c> in it replaced by what the
    /// hook's event carries at that path, so a hook can pass on the tool's own arguments. Inside longer
    /// text a path the event doesn't have becomes an empty string; a whole <c>${path}</c> that is the
    /// value carries the value as written (a number stays a number), or null when the event lacks it.
    /// </summary>
    internal static JsonObject FillMcpInput(JsonObject? template, JsonObject eventInput)
    {
        JsonNode? Fill(JsonNode? node) => node switch
        {
            JsonObject o => new JsonObject(o.Select(p => KeyValuePair.Create(p.Key, Fill(p.Value)))),
            JsonArray a => new JsonArray(a.Select(Fill).ToArray()),
            JsonValue v when v.TryGetValue<string>(out var text) => Whole(text, out var path)
                ? Lookup(path)?.DeepClone()
                : JsonValue.Create(InputReference.Replace(text, m => Lookup(m.Groups["path"].Value) switch
                {
                    null => "",
                    JsonValue value when value.TryGetValue<string>(out var s) => s,
                    var other => other.ToJsonString(),
                })),
            _ => node?.DeepClone(),
        };

        JsonNode? Lookup(string path)
        {
            JsonNode? current = eventInput;
            foreach (var part in path.Split('.'))
            {
                // A step through anything but an object, or a missing key, makes the whole path
                // null.
                current = current is JsonObject o && o.TryGetPropertyValue(part, out var next) ? next : null;
            }
            return current;
        }

        // A reference that is the entire string: "${input.offset}" stays a number.
        bool Whole(string text, out string path)
        {
            // Match finds only the first reference, so a string holding two references is never
            // whole.
            var match = InputReference.Match(text);
            path = match.Groups["path"].Value;
            return match.Success && match.Length == text.Length;
        }

        // A null template gives {}.
        return Fill(template ?? new JsonObject()) as JsonObject ?? new JsonObject();
    }

    async Task<HookRun> RunMcpToolAsync(HookDefinition hook, JsonObject input, CancellationToken ct)
    {
        var started = Stopwatch.StartNew();
        // Fails at once with exit 1 rather than waiting out the timeout.
        if (McpToolCaller is not { } caller) return new(hook, 1, "", "mcp_tool hooks need the chat's MCP servers, and none were given here", false, started.Elapsed);
        // "plugin:tools:db" becomes "db", the last colon-separated part.
        var server = hook.McpServer!.StartsWith("plugin:", StringComparison.Ordinal)
            ? hook.McpServer[(hook.McpServer.LastIndexOf(':') + 1)..] : hook.McpServer!;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(hook.TimeoutSeconds));
        try
        {
            var (text, denied) = await caller(server, hook.McpTool!, FillMcpInput(hook.McpInput, input).ToJsonString(), timeout.Token).ConfigureAwait(false);
            // A denial becomes exit 1 with the tool's text as the message. A normal reply is
            // stdout, which Combine reads as hook JSON.
            return denied ? new(hook, 1, "", string.IsNullOrWhiteSpace(text) ? "the tool returned an error" : text.Trim(), false, started.Elapsed)
                : new(hook, 0, text ?? "", "", false, started.Elapsed);
        }
        catch (OperationCanceledException)
        {
            ct.ThrowIfCancellationRequested();
            return new(hook, -1, "", "", true, started.Elapsed);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new(hook, 1, "", "the tool couldn't be called: " + ex.Message, false, started.Elapsed);
        }
    }

    /// <summary>
    /// What the matching hooks returned, worked out the same way Claude Code does: an exit code of 2
    /// and a JSON body that says <c>{"continue": false}</c> both stop; a deny beats an allow beats
    /// anything else; context is gathered rather than overwritten.
    /// </summary>
    internal static HookOutcome Combine(HookEvent hookEvent, IReadOnlyList<HookRun> runs)
    {
        var outcome = new HookOutcome { Runs = runs };
        var decisions = new List<string>();
        var kept = new List<string>();

        // "defer" belongs only to PreToolUse (the noninteractive-session tool pause); the others treat
        // it like "allow" or nothing, so only here does a lone "defer" mean "step aside without
        // deciding" rather than carrying a vote of its own.
        var preTool = hookEvent is HookEvent.PreToolUse or HookEvent.PreModelSwitch;

        foreach (var each in runs)
        {
            var run = each;
            // Messages quote the command cut to 60 characters plus an ellipsis.
            var command = run.Hook.Command.Length > 60 ? run.Hook.Command[..60] + "…" : run.Hook.Command;

            // A hook declared with "onFailure": "block" turns a failure or a timeout into a block, as if
            // it had exited with 2, on every event but Stop and SubagentStop.
            var blockingFailure = run.Hook.OnFailureBlock
                && (run.TimedOut || run.ExitCode != 0 && run.ExitCode != 2)
                && hookEvent is not (HookEvent.Stop or HookEvent.SubagentStop);
            if (blockingFailure)
            {
                run = run with
                {
                    ExitCode = 2,
                    TimedOut = false,
                    Stderr = run.TimedOut ? $"the hook \"{command}\" didn't finish in {run.Hook.TimeoutSeconds} s"
                        : run.Stderr.Trim().Length > 0 ? run.Stderr : $"the hook \"{command}\" failed",
                };
            }

            if (run.TimedOut)
            {
                // A hook that didn't answer is reported to the user and otherwise ignored.
                outcome.UserMessages.Add($"The {hookEvent} hook \"{command}\" didn't finish in {run.Hook.TimeoutSeconds} s and was stopped.");
                if (hookEvent is HookEvent.WorktreeCreate or HookEvent.PreModelSwitch)
                {
                    // Both of these must actually produce something: a worktree that was never created, or
                    // a switch that never answered, is treated as blocked.
                    outcome.Blocked = true;
                    outcome.Reason = Join(outcome.Reason, $"the hook \"{command}\" didn't answer in time");
                    if (preTool) decisions.Add("deny");
                }
            }
            else if (run.ExitCode == 2)
            {
                var blame = run.Stderr.Trim().Length > 0 ? run.Stderr.Trim() : $"the hook \"{command}\" said no";
                // On these events an exit 2 is shown to the user and never blocks.
                if (CannotBlock(hookEvent))
                {
                    outcome.UserMessages.Add($"The {hookEvent} hook \"{command}\": {Clip(blame)}");
                }
                else
                {
                    outcome.Blocked = true;
                    outcome.Reason = Join(outcome.Reason, blame);
                    // A block on a PreToolUse is also a deny vote.
                    if (preTool) decisions.Add("deny");
                }
            }
            else
            {
                if (run.ExitCode != 0)
                {
                    outcome.UserMessages.Add($"The {hookEvent} hook \"{command}\" failed (exit code {run.ExitCode}){(run.Stderr.Trim().Length > 0 ? ": " + Clip(FirstLine(run.Stderr)) : ".")}");
                    // Any other failure only stops a model switch or a worktree creation; elsewhere the
                    // run goes on and what the hook printed is still read.
                    if (hookEvent is HookEvent.PreModelSwitch or HookEvent.WorktreeCreate)
                    {
                        outcome.Blocked = true;
                        outcome.Reason = Join(outcome.Reason, run.Stderr.Trim().Length > 0 ? FirstLine(run.Stderr) : $"the hook \"{command}\" failed");
                        // The continue skips reading stdout, so JSON printed by a failed
                        // model-switch or worktree hook is ignored.
                        continue;
                    }
                }

                var stdout = run.Stdout.Trim();
                // Reached for every exit code but 2, so a hook that exits 1 with JSON on stdout
                // still has that JSON read.
                if (TryParseObject(stdout) is { } output)
                {
                    if (output.TryGetProperty("continue", out var cont) && cont.ValueKind == JsonValueKind.False)
                    {
                        outcome.StopTurn = true;
                        outcome.StopReason = Join(outcome.StopReason, Text(output, "stopReason"));
                    }
                    if (Text(output, "systemMessage") is { } warning) outcome.UserMessages.Add(warning);
                    var decision = Text(output, "decision");
                    // A JSON block on an event that CannotBlock is dropped without a message. An
                    // exit 2 there is at least shown to the user.
                    if (decision == "block" && !CannotBlock(hookEvent))
                    {
                        outcome.Blocked = true;
                        outcome.Reason = Join(outcome.Reason, Text(output, "reason") ?? $"the hook \"{command}\" blocked it");
                        // The top-level {"decision":"block"} form is the same PreToolUse vote as exit 2, only
                        // spelled as JSON.
                        if (preTool) decisions.Add("deny");
                    }
                    else if (decision == "approve" && hookEvent == HookEvent.PreToolUse)
                    {
                        // The older form of a decision ({"decision":"approve"}) lands as an allow vote too.
                        decisions.Add("allow");
                    }

                    if (output.TryGetProperty("hookSpecificOutput", out var specific) && specific.ValueKind == JsonValueKind.Object)
                    {
                        if (preTool && Text(specific, "permissionDecision") is { } verdict
                            && (verdict is "allow" or "deny" or "ask"
                                || verdict is "defer" && hookEvent == HookEvent.PreToolUse))
                        {
                            // Only a tool call or a model switch has a decision to make; a permission decision
                            // arriving on any other event's output means nothing and is dropped.
                            // An unrecognised word is not a decision either: a hook misspelling one of these
                            // says nothing about the call, and the hooks that did decide decide it.
                            decisions.Add(verdict);
                            if (verdict is "deny" or "ask" && Text(specific, "permissionDecisionReason") is { } why)
                                outcome.Reason = Join(outcome.Reason, why);
                        }
                        if (Text(specific, "additionalContext") is { } context && context.Length > 0) outcome.AdditionalContext.Add(context);
                        // UpdatedToolOutput and UpdatedInput are last-wins in run order.
                        // Additional context, by contrast, is gathered from any event.
                        if (hookEvent == HookEvent.PostToolUse && Text(specific, "updatedToolOutput") is { } updatedOutput) outcome.UpdatedToolOutput = updatedOutput;
                        if (hookEvent == HookEvent.PreToolUse && specific.TryGetProperty("updatedInput", out var changed) && changed.ValueKind == JsonValueKind.Object)
                            outcome.UpdatedInput = JsonNode.Parse(changed.GetRawText()) as JsonObject;

                        // A PermissionRequest hook answers the request itself: allow or deny.
                        if (hookEvent == HookEvent.PermissionRequest && specific.TryGetProperty("decision", out var answer)
                            && answer.ValueKind == JsonValueKind.Object && Text(answer, "behavior") is "allow" or "deny")
                        {
                            var behavior = Text(answer, "behavior")!;
                            kept.Add(behavior);
                            if (behavior == "allow" && answer.TryGetProperty("updatedInput", out var asked) && asked.ValueKind == JsonValueKind.Object)
                                outcome.UpdatedInput = JsonNode.Parse(asked.GetRawText()) as JsonObject;
                            if (behavior == "deny")
                            {
                                outcome.PermissionMessage = Join(outcome.PermissionMessage, Text(answer, "message"));
                                if (answer.TryGetProperty("interrupt", out var stop) && stop.ValueKind == JsonValueKind.True)
                                    outcome.Interrupt = true;
                            }
                        }
                        if (hookEvent == HookEvent.PermissionDenied && specific.TryGetProperty("retry", out var retry) && retry.ValueKind == JsonValueKind.True)
                            outcome.Retry = true;
                        if (hookEvent == HookEvent.WorktreeCreate && Text(specific, "worktreePath") is { Length: > 0 } path)
                            outcome.WorktreePath = path;
                    }
                }
                else if (run.ExitCode == 0 && stdout.Length > 0 && hookEvent == HookEvent.WorktreeCreate)
                {
                    // WorktreeCreate's unstructured form: the path of the directory created is what it printed.
                    outcome.WorktreePath = stdout.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
                }
                else if (run.ExitCode == 0 && stdout.Length > 0
                         && hookEvent is HookEvent.UserPromptSubmit or HookEvent.SessionStart or HookEvent.UserPromptExpansion or HookEvent.PostModelSwitch)
                {
                    // Plain text becomes context only on exit 0 and only on these four events;
                    // elsewhere, stdout that isn't JSON is dropped.
                    outcome.AdditionalContext.Add(stdout);
                }
            }
        }

        // Deny wins, then an explicit defer (PreToolUse only), then ask, then allow: the strictest
        // verdict wins, and "defer" outranks the looser words. A deferred vote must resolve to nothing
        // rather than leaking a "defer" string to consumers.
        outcome.PermissionDecision = decisions.Contains("deny") ? "deny"
            : decisions.Contains("defer") ? null
            : decisions.Contains("ask") ? "ask"
            : decisions.Contains("allow") ? "allow"
            : null;
        // Deferred is set only when no deny outvoted the defer. [allow, defer] gives null with
        // Deferred true; [defer, deny] gives "deny" with Deferred false; [allow, ask] gives "ask".
        outcome.Deferred = outcome.PermissionDecision is null && decisions.Contains("defer");
        // Filled only from PermissionRequest answers, and deny beats allow across hooks.
        outcome.PermissionBehavior = kept.Contains("deny") ? "deny" : kept.Contains("allow") ? "allow" : null;
        // Installing an updated tool input for a tool that's now denied would leak hook-set data
        if (outcome.PermissionBehavior == "deny") outcome.UpdatedInput = null;

        return outcome;
    }

    /// <summary>
    /// Which shell to run a hook with: POSIX <c>sh</c> on Unix; on Windows Git Bash when it's installed
    /// and PowerShell wasn't asked for, otherwise PowerShell.
    /// </summary>
    public static (string FileName, string[] ArgsBefore) ResolveShell(string? requested)
    {
        // Off Windows the requested shell is ignored and /bin/sh always runs the command.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return ("/bin/sh", ["-c"]);

        // PowerShell is what's left when PowerShell is asked for by name or no Git Bash is found.
        var powerShell = Tools.RunCommandTool.IsOnPath("pwsh") ? "pwsh" : "powershell.exe";
        var fallback = (powerShell, new[] { "-NoProfile", "-NonInteractive", "-Command" });
        // Any other request, including none, tries bash first.
        if (string.Equals(requested, "powershell", StringComparison.OrdinalIgnoreCase)) return fallback;

        var bash = GitBash();
        return bash is null ? fallback : (bash, ["-c"]);
    }

    static string? _gitBash;
    static bool _gitBashLooked;

    /// <summary>The first Git for Windows bash found, checked in the order its installers write to.</summary>
    internal static string? GitBash()
    {
        // Cached for the life of the process, a null result too, so bash installed later isn't
        // seen until restart.
        if (_gitBashLooked) return _gitBash;
        var candidates = new List<string>();
        foreach (var root in new[] { Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs") })
        {
            if (!string.IsNullOrEmpty(root)) candidates.Add(Path.Combine(root, "Git", "bin", "bash.exe"));
        }
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // git.exe found in C:\Tools\Git\cmd suggests C:\Tools\Git\bin\bash.exe.
            if (File.Exists(Path.Combine(dir, "git.exe")) && Directory.GetParent(dir) is { } parent)
                candidates.Add(Path.Combine(parent.FullName, "bin", "bash.exe"));
        }
        // The fixed install roots are tried before anything found through PATH.
        _gitBash = candidates.FirstOrDefault(File.Exists);
        _gitBashLooked = true;
        return _gitBash;
    }

    /// <summary>
    /// The first non-blank line, trimmed; "" when there is none.
    /// </summary>
    static string FirstLine(string text) => text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";

    async Task<HookRun> RunPromptAsync(HookDefinition hook, string inputJson, CancellationToken ct)
    {
        var started = Stopwatch.StartNew();
        if ((hook.IsAgentHook ? AgentEvaluator : PromptEvaluator) is not { } ask)
        {
            return new(hook, 1, "", (hook.IsAgentHook ? "agent" : "prompt") + " hooks need a model, and none was given here", false, started.Elapsed);
        }

        // Every "$ARGUMENTS" is replaced with the event JSON; without one, the JSON follows after
        // a blank line.
        var prompt = hook.Prompt!.Contains("$ARGUMENTS", StringComparison.Ordinal)
            ? hook.Prompt.Replace("$ARGUMENTS", inputJson, StringComparison.Ordinal)
            : hook.Prompt + "\n\n" + inputJson;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(hook.TimeoutSeconds));
        string reply;
        try
        {
            reply = await ask(prompt
                + "\n\nReply with JSON only, no other text: {\"ok\": true} when it's fine, or "
                + "{\"ok\": false, \"reason\": \"why, in a sentence\"} when it isn't. For a Stop check, "
                + "add \"impossible\": true when what's missing can't be done at all.", hook.Model, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            ct.ThrowIfCancellationRequested();
            return new(hook, -1, "", "", true, started.Elapsed);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new(hook, 1, "", "the model couldn't be asked: " + ex.Message, false, started.Elapsed);
        }

        var verdict = TryParseVerdict(reply);
        if (verdict is null) return new(hook, 1, "", "the model's answer wasn't the JSON it was asked for", false, started.Elapsed);
        var (ok, reason, impossible) = verdict.Value;
        // "impossible" turns a Stop or SubagentStop refusal into success only for prompt hooks; an
        // agent hook's refusal stands.
        if (ok || (hook.Event is HookEvent.Stop or HookEvent.SubagentStop && impossible && !hook.IsAgentHook))
            return new(hook, 0, "", "", false, started.Elapsed);

        var why = string.IsNullOrWhiteSpace(reason) ? "the prompt hook said no" : reason!;
        // UserPromptSubmit, Stop and SubagentStop answer with exit 2, which Combine turns into a
        // block with the reason. PostToolUse without ContinueOnBlock, and every other event, fall
        // to the last arm and stop the turn. Agent hooks always have ContinueOnBlock, so on
        // PreToolUse they only vote deny.
        return hook.Event switch
        {
            HookEvent.UserPromptSubmit or HookEvent.Stop or HookEvent.SubagentStop
                => new(hook, 2, "", why, false, started.Elapsed),
            HookEvent.PostToolUse when hook.ContinueOnBlock
                => new(hook, 0, TextAnswer(new JsonObject { ["decision"] = "block", ["reason"] = why }), "", false, started.Elapsed),
            // As a vote: a model that's in the way of a tool call is refusing it.
            HookEvent.PreToolUse when hook.ContinueOnBlock
                => new(hook, 0, TextAnswer(new JsonObject
                    {
                        ["hookSpecificOutput"] = new JsonObject
                        {
                            ["hookEventName"] = "PreToolUse",
                            ["permissionDecision"] = "deny",
                            ["permissionDecisionReason"] = why,
                        },
                    }), "", false, started.Elapsed),
            // Otherwise the refusal also stops the turn.
            HookEvent.PreToolUse
                => new(hook, 0, TextAnswer(new JsonObject
                {
                    ["continue"] = false,
                    ["stopReason"] = why,
                    ["hookSpecificOutput"] = new JsonObject
                    {
                        ["hookEventName"] = "PreToolUse",
                        ["permissionDecision"] = "deny",
                        ["permissionDecisionReason"] = why,
                    },
                }), "", false, started.Elapsed),
            _ => new(hook, 0, TextAnswer(new JsonObject { ["continue"] = false, ["stopReason"] = why }), "", false, started.Elapsed),
        };
    }

    internal static string TextAnswer(JsonObject o) => o.ToJsonString();

    /// <summary>
    /// Reads a model's verdict: the JSON object between the first <c>{</c> and the last <c>}</c> of its
    /// reply, with <c>ok</c>, and optionally <c>reason</c> and <c>impossible</c>. Null when there's none.
    /// </summary>
    internal static (bool Ok, string? Reason, bool Impossible)? TryParseVerdict(string reply)
    {
        if (string.IsNullOrWhiteSpace(reply)) return null;
        // 'Sure. {"ok": false, "reason": "tests fail"} Done.' yields (false, "tests fail", false).
        int start = reply.IndexOf('{'), end = reply.LastIndexOf('}');
        if (start < 0 || end <= start) return null;
        try
        {
            var json = reply.Substring(start, end - start + 1);
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // "ok" must be a JSON boolean; "ok": "true" is rejected and the hook fails.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ok", out var okElement)
                || okElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return null;
            }
            var reason = root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
            var impossible = root.TryGetProperty("impossible", out var i) && i.ValueKind == JsonValueKind.True;
            return (okElement.ValueKind == JsonValueKind.True, reason, impossible);
        }
        catch (JsonException) { return null; }
    }

    static async Task<HookRun> RunOneAsync(HookDefinition hook, string inputJson, string workspaceRoot, CancellationToken ct)
    {
        var started = Stopwatch.StartNew();

        var startInfo = new ProcessStartInfo
        {
            WorkingDirectory = Directory.Exists(workspaceRoot) ? workspaceRoot : Environment.CurrentDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        if (hook.Args is { } args)
        {
            // The exec form runs the program itself, with no shell in between.
            startInfo.FileName = hook.Command;
            foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        }
        else
        {
            var (shell, shellArgs) = ResolveShell(hook.Shell);
            startInfo.FileName = shell;
            foreach (var arg in shellArgs) startInfo.ArgumentList.Add(arg);
            // The whole command is one argument after -c or -Command; the shell does its own
            // splitting.
            startInfo.ArgumentList.Add(hook.Command);
        }
        Tools.CommandEnvironment.ApplySettingsVariables(startInfo, workspaceRoot, includeWorkspace: false);
        // Set after the settings variables, so these win over any variable of the same name.
        startInfo.Environment["CLAUDE_PROJECT_DIR"] = workspaceRoot;
        startInfo.Environment["FENREFEN_PROJECT_DIR"] = workspaceRoot;
        if (hook.Env is not null)
        {
            foreach (var (name, value) in hook.Env)
            {
                // A hook's env can't replace CLAUDE_PROJECT_DIR, but it can replace
                // FENREFEN_PROJECT_DIR, since only the first name is skipped.
                if (name != "CLAUDE_PROJECT_DIR") startInfo.Environment[name] = value;
            }
        }

        var remote = Environments.WorkspaceEnvironments.For(workspaceRoot);
        // Only hooks from the workspace's own files run in its remote environment. Managed, user
        // and plugin hooks run on this machine even when the workspace is remote.
        if (remote is not null && IsWorkspaceSource(hook.Source))
        {
            var variables = new Dictionary<string, string>(Tools.CommandEnvironment.SettingsVariablesFor(workspaceRoot) ?? new Dictionary<string, string>())
            {
                ["CLAUDE_PROJECT_DIR"] = Environments.PosixPath.Normalize(workspaceRoot),
                ["FENREFEN_PROJECT_DIR"] = Environments.PosixPath.Normalize(workspaceRoot),
            };
            foreach (var (name, value) in hook.Env ?? new Dictionary<string, string>())
            {
                if (name != "CLAUDE_PROJECT_DIR") variables[name] = value;
            }
            var command = hook.Args is { } argv
                ? string.Join(' ', new[] { hook.Command }.Concat(argv).Select(Environments.PosixPath.Quote))
                : hook.Command;
            try
            {
                // The remote start info replaces the local one wholesale. The working directory
                // and environment set above don't reach the remote side; the variables dictionary
                // carries them instead.
                startInfo = await remote.ShellCommandAsync(
                    command,
                    Environments.PosixPath.Normalize(workspaceRoot),
                    variables,
                    passInput: true,
                    ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or Environments.RemoteEnvironmentException)
            {
                // A remote start failure is exit -1 and not a timeout.
                return new(hook, -1, "", $"couldn't start it in {remote.DisplayName}: {ex.Message}", false, started.Elapsed);
            }
        }

        using var process = new Process { StartInfo = startInfo };
        try
        {
            if (!process.Start())
            {
                return new(hook, -1, "", "couldn't start the shell", false, started.Elapsed);
            }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Win32Exception covers a program that can't be found or run.
            return new(hook, -1, "", ex.Message, false, started.Elapsed);
        }

        // The clock starts only once the process is running, so remote setup and process start
        // don't count against the hook's timeout.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(hook.TimeoutSeconds));

        // The readers stop when the hook times out, or when the drain below gives up on them.
        using var reading = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
        var stdoutText = new StringBuilder();
        var stderrText = new StringBuilder();
        // Both readers start before stdin is written. A hook that prints a lot before reading its
        // input would otherwise fill the pipe and stall, while this side stalls writing to it.
        var stdout = PumpAsync(process.StandardOutput, stdoutText, reading.Token);
        var stderr = PumpAsync(process.StandardError, stderrText, reading.Token);

        // The payload is what the hook reads as JSON; closing stdin is how it knows there's no more.
        // A hook that exits without reading it (most logging hooks) must not fail because the pipe
        // broke behind it.
        try
        {
            await process.StandardInput.WriteAsync(inputJson.AsMemory(), timeout.Token).ConfigureAwait(false);
            // Closing stdin signals the end of input. Cancelled or broken writes are ignored.
            process.StandardInput.Close();
        }
        catch (IOException) { }
        catch (OperationCanceledException) { }

        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            // The process has exited; its streams get a short while to finish.
            try
            {
                // Two limits race here. OutputDrain raises TimeoutException, which is handled
                // below. The hook's own timeout raises OperationCanceledException, which reaches
                // the outer catch, kills the process and reports a timeout.
                await Task.WhenAll([stdout, stderr]).WaitAsync(OutputDrain, timeout.Token).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // A reader that didn't come back in time is cut off: the hook is being given up on either way.
                reading.Cancel();
            }
            // Returns the exit code and whatever the readers gathered, even when the drain cut
            // them off.
            return new(hook, process.ExitCode, Text(stdoutText), Text(stderrText), false, started.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // Kill can throw when the process has already exited, and that is ignored. The whole
            // tree goes, so children the hook spawned don't outlive it.
            try { process.Kill(entireProcessTree: true); } catch { }
            // Cancellation by the caller propagates. Only the hook's own timeout becomes a
            // timed-out run.
            ct.ThrowIfCancellationRequested();
            return new(hook, -1, "", "", true, started.Elapsed);
        }
    }

    /// <summary>
    /// Reads a pipe to its end, for <see cref="RunOneAsync"/>; a cancelled read ends it early and keeps
    /// what was already read.
    /// </summary>
    static async Task PumpAsync(StreamReader reader, StringBuilder into, CancellationToken ct)
    {
        var buffer = new char[4096];
        while (true)
        {
            int read;
            try
            {
                read = await reader.ReadAsync(buffer, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The hook didn't finish in time; what it had already written still counts.
                return;
            }
            // A zero-length read is end of stream.
            if (read == 0) return;
            // Locked because Text(StringBuilder) can read the builder while a reader that the
            // drain gave up on is still appending.
            lock (into) into.Append(buffer, 0, read);
        }
    }

    static string Text(StringBuilder text) { lock (text) return text.ToString(); }

    /// <summary>Parses a hook's output as a JSON object, or <c>null</c> when it isn't one.</summary>
    static JsonElement? TryParseObject(string text)
    {
        // Callers trim first, and text with anything before the brace isn't treated as a JSON
        // object.
        if (!text.StartsWith('{')) return null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Cloned because the document is disposed on return.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    static string? Text(JsonElement element, string property) =>
        element.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Join("a", " ") is "a"; Join("a", "b") is "a\nb".
    /// </summary>
    static string? Join(string? first, string? second) =>
        string.IsNullOrWhiteSpace(first) ? second
        : string.IsNullOrWhiteSpace(second) ? first
        : first + "\n" + second;

    /// <summary>
    /// Keeps 300 characters, with an ellipsis after a cut.
    /// </summary>
    static string Clip(string text) => text.Length <= 300 ? text : text[..300] + "…";
}
