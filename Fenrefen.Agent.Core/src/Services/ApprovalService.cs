using System.Text.Json;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// How tool calls are screened before they run: from the approval mode, the permission
/// rules, the command sandbox, the protected files and what the session has already
/// allowed, it decides whether a call needs the user's confirmation.
/// </summary>
public sealed class ApprovalService
{
    /// <summary>
    /// Holds keys from GetToolAllowKey, compared ignoring case, so a grant also covers the same
    /// command text in other casing.
    /// </summary>
    private readonly HashSet<string> _sessionAllowedTools = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _sessionAllowedCommandPrefixes = [];
    private readonly List<string> _sessionDirectories = [];
    // Bounded buffer of what the session refused (see DeniedAction) — transient, like the allow lists.
    private readonly List<DeniedAction> _recentDenials = [];

    private ApprovalMode _mode = ApprovalMode.Interactive;

    /// <summary>
    /// Set when <see cref="Rules"/> carries <see cref="PermissionRuleSet.BypassDisabledBy"/>:
    /// <see cref="Mode"/> can then not be set to Autopilot and falls back to Interactive.
    /// </summary>
    public string? AutopilotDisabledBy => _rules?.BypassDisabledBy;

    public ApprovalMode Mode
    {
        get => _mode;
        // Autopilot becomes Interactive while the rules disable it. Interactive and Bypass are
        // always stored as given.
        set => _mode = value == ApprovalMode.Autopilot && AutopilotDisabledBy != null
            ? ApprovalMode.Interactive
            : value;
    }

    public string? WorkspaceRoot { get; }
    public IReadOnlyList<string> UserAllowedPrefixes { get; }

    /// <summary>
    /// The session's granted command prefixes (see <see cref="TrustCommandPrefixForSession"/>),
    /// as a copy taken under the lock.
    /// </summary>
    public IReadOnlyList<string> SessionAllowedCommandPrefixes
    {
        get
        {
            // The list is its own lock, shared with TrustCommandPrefixForSession. Readers get a
            // snapshot, so enumerating never races a concurrent add.
            lock (_sessionAllowedCommandPrefixes)
                return [.. _sessionAllowedCommandPrefixes];
        }
    }

    /// <summary>
    /// The OS-level sandbox for shell commands (run_command), if this session has one; null
    /// means no sandbox.
    /// </summary>
    public CommandSandbox? Sandbox { get; set; }

    /// <summary>Why shell commands are refused, or null.</summary>
    public string? CommandsRefusedBecause { get; private set; }

    /// <summary>
    /// The permission rules for this session — consulted before a call is auto-approved or
    /// prompted for. Setting it re-applies the approval mode and points
    /// <see cref="PathSafety"/>' read denies at it.
    /// </summary>
    public PermissionRuleSet? Rules
    {
        get => _rules;
        set
        {
            _rules = value;
            // Re-assigning the current mode runs the setter's check against the new rules, so
            // Autopilot drops to Interactive if the merged set disables it.
            Mode = _mode;   // honour any disabled mode just merged in
            // ??= keeps the first non-null source. A later rule set, or null, never replaces or
            // clears it.
            BlockReadsBy ??= value?.BlockReadsBy;
            BlockWritesBy ??= value?.BlockWritesBy;
            SyncDirectories();
        }
    }
    private PermissionRuleSet? _rules;

    /// <summary>What the rules blocking reads are set by, kept from the first rule set that names it.</summary>
    public string? BlockReadsBy { get; private set; }

    /// <summary>What the rules blocking writes are set by, kept from the first rule set that names it.</summary>
    public string? BlockWritesBy { get; private set; }

    public string? DenyInsteadOfPromptingBy => _rules?.DenyInsteadOfPromptingBy;

    /// <summary>
    /// The tool result for a call denied because this session has no approval surface to
    /// prompt with. It tells the model what just happened and not to retry.
    /// </summary>
    public string DenyInsteadOfPromptingResult =>
        "Permission for this tool use was denied. It requires approval, and this session has" +
        " no approval surface (permissions.denyInsteadOfPrompting in " + DenyInsteadOfPromptingBy + ")." +
        " Don't retry it; carry on without it, and say in your answer what you'd need approved.";

    /// <summary>Whether the path names a settings file.</summary>
    internal static bool IsSettingsFile(string fullPath)
    {
        var p = fullPath.Replace('\\', '/');
        // Slashes are normalized first, so backslash paths match too. Case sensitivity follows
        // PathSafety.PathComparison.
        return p.EndsWith("/.claude/settings.json", PathSafety.PathComparison)
            || p.EndsWith("/.claude/settings.local.json", PathSafety.PathComparison)
            || p.EndsWith("/.fenrefen/settings.json", PathSafety.PathComparison);
    }

    /// <summary>
    /// What <see cref="AddSessionDirectory"/> added, this session only — compare <see cref="AdditionalDirectories"/>.
    /// </summary>
    public IReadOnlyList<string> SessionDirectories => _sessionDirectories;

    /// <summary>
    /// Extra trusted directories, merged from the rules' additional directories and
    /// <see cref="AddSessionDirectory"/>, without duplicates.
    /// </summary>
    public IReadOnlyList<string> AdditionalDirectories => (_rules?.AdditionalDirectories ?? [])
        .Concat(_sessionDirectories).Distinct(PathSafety.PathComparer).ToList();

    /// <summary>
    /// Trust a directory for this session. Anything that isn't a directory, or that is
    /// nested in the workspace or an already trusted directory, is dropped.
    /// </summary>
    public bool AddSessionDirectory(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath) || !Directory.Exists(fullPath))
            return false;
        // Full path without a trailing separator, so "C:\tools\" and "C:\tools" are judged as one
        // directory.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(fullPath));
        if (!string.IsNullOrWhiteSpace(WorkspaceRoot) && PathSafety.IsWithin(WorkspaceRoot, full))
            return false;
        // Nested directories are refused, so a new entry never sits inside one already trusted.
        if (AdditionalDirectories.Any(d => PathSafety.IsWithin(d, full)))
            return false;
        _sessionDirectories.Add(full);
        // Pushes the grown list to PathSafety, as the Rules setter does.
        SyncDirectories();
        return true;
    }

    /// <summary>Re-point the path layer at the current workspace and trusted directories.</summary>
    private void SyncDirectories()
    {
        PathSafety.SetAdditionalDirectories(WorkspaceRoot, AdditionalDirectories);
        // Only read_file denies with a pattern matter here. Those without Except go to the plain
        // deny list. Those with Except go through ManagedSandbox.ReadLayers so their carve-outs
        // are kept.
        var readDenies = _rules?.Denies.Where(r => r.Pattern != null && r.Tool.Equals("read_file", StringComparison.OrdinalIgnoreCase)).ToList() ?? [];
        PathSafety.SetDeniedReadPatterns(WorkspaceRoot,
            readDenies.Where(r => (r.Except?.Count ?? 0) == 0).Select(r => r.Pattern!));
        PathSafety.SetReadLayers(WorkspaceRoot,
            ManagedSandbox.ReadLayers(readDenies.Where(r => (r.Except?.Count ?? 0) > 0).Select(r => (r.Pattern!, r.Except!)),
                                      WorkspaceRoot));
    }

    /// <summary>True when a run_command that didn't ask to run outside the sandbox is on the managed sandbox's excluded list.</summary>
    public bool IsExcludedFromSandbox(string toolName, string? argsJson) =>
        Sandbox is not null && toolName == "run_command"
        && !ExtractBoolArg(argsJson, "outside_sandbox")   // the escape's own spelling
        && ManagedSandbox.Current.Excludes(ExtractStringArg(argsJson, "command"));

    /// <summary>The local or user allow rule that would let the excluded command run, or null if none.</summary>
    public PermissionRule? ExcludedCommandAllowRule(string? argsJson, string? root = null) =>
        Rules?.FindAllow("run_command", argsJson, root ?? WorkspaceRoot, r => r.Scope is SettingsScope.Local or SettingsScope.User);

    /// <summary>True when <paramref name="toolName"/>(<paramref name="argsJson"/>) will not run inside the sandbox.</summary>
    public bool RunsOutsideSandbox(string toolName, string? argsJson) =>
        Sandbox is not null && toolName == "run_command"
        && (ExtractBoolArg(argsJson, "outside_sandbox") || IsExcludedFromSandbox(toolName, argsJson));

    /// <summary>The ask rule keeping this call behind the user, or null.</summary>
    /// <param name="root">The workspace to judge against; defaults to the session's.</param>
    public PermissionRule? AskRuleFor(string toolName, string? argsJson, string? root = null) =>
        _rules?.Evaluate(toolName, argsJson, root ?? WorkspaceRoot) is (PermissionRuleKind.Ask, var rule)
            ? rule : null;

    /// <summary>What the session refused, oldest first, at most the last 50.</summary>
    public IReadOnlyList<DeniedAction> RecentDenials
    {
        get { lock (_recentDenials) return [.. _recentDenials]; }
    }

    public void RecordDenial(DeniedAction denial)
    {
        lock (_recentDenials)
        {
            _recentDenials.Add(denial);
            // Trims from the front, so the newest 50 stay. At 51 entries, the oldest is dropped.
            if (_recentDenials.Count > 50)
                _recentDenials.RemoveRange(0, _recentDenials.Count - 50);
        }
    }

    public ApprovalService(ApprovalMode mode, string? workspaceRoot, IReadOnlyList<string>? userAllowedPrefixes = null)
    {
        // Runs before any rules exist, so Autopilot is accepted here. The Rules setter re-checks
        // it later.
        Mode = mode;
        WorkspaceRoot = workspaceRoot;
        UserAllowedPrefixes = userAllowedPrefixes ?? [];
    }

    /// <summary>
    /// Decides whether a tool call needs user confirmation. NeedsConfirmation never blocks;
    /// the caller awaits the user's answer.
    /// </summary>
    /// <param name="sessionPrefixApproved">
    /// Out - true when a shell command was let through by an allow rule or by a prefix the
    /// session granted (<see cref="TrustCommandPrefixForSession"/>).
    /// </param>
    /// <param name="root">The workspace to judge against; defaults to the session's.</param>
    public bool NeedsConfirmation(string toolName, string? argsJson, out bool sessionPrefixApproved,
        string? root = null)
    {
        sessionPrefixApproved = false;
        root ??= WorkspaceRoot;
        // An ask rule beats every mode.
        if (AskRuleFor(toolName, argsJson, root) is not null)
            return true;

        // Writes aimed at protected files require confirmation in every mode.
        if ((toolName is "write_file" or "patch_file") && ProtectedFiles.IsGuarded(root, ExtractStringArg(argsJson, "path")))
            return true;

        // git configuration changes that can run commands or load further config files confirm.
        if (toolName == "run_command" && ChangesGitCodeConfig(ExtractStringArg(argsJson, "command")))
            return true;

        // An MCP call whose path arguments reach a protected file confirms.
        if (toolName.Contains("__", StringComparison.Ordinal) && McpArgumentsReachGuardedFile(argsJson, root))
            return true;

        // run_tests counts as a write: it is never let through as a read, and Interactive keys it
        // by its filter.
        var isWrite = toolName is "write_file" or "patch_file" or "run_tests";
        var isShell = toolName == "run_command";
        var isMcp = toolName.Contains("__", StringComparison.Ordinal);

        // read_file/list_files/search_files are always safe — never prompt.
        if (!isWrite && !isShell && !isMcp)
            return false;

        // Missing args are never destructive. A command that can't be extracted is tested as "".
        var destructive = isShell && !string.IsNullOrWhiteSpace(argsJson)
            && CommandSafety.IsDestructiveCommand(ExtractStringArg(argsJson, "command") ?? "");
        var excluded = isShell && IsExcludedFromSandbox(toolName, argsJson);

        // Excluded commands never reach the sandbox branch or the mode switch. An allow rule
        // releases them, or they confirm, in every mode.
        if (excluded)
        {
            // A command excluded from the sandbox runs unprompted only when it isn't
            // destructive and a local or user allow rule covers it.
            if (!destructive && ExcludedCommandAllowRule(argsJson, root) is not null)
            {
                sessionPrefixApproved = true;
                return false;
            }
            return true;
        }

        // A sandboxed shell command runs unprompted unless it is destructive or asked to run
        // outside the sandbox; test runs don't prompt under the sandbox.
        if (Sandbox is not null && !excluded && ManagedSandbox.Current.AutoAllowIfSandboxed)
        {
            if (isShell)
                return destructive || ExtractBoolArg(argsJson, "outside_sandbox");
            if (toolName == "run_tests")
                return false;
        }
        else if (Sandbox is not null && isShell && ExtractBoolArg(argsJson, "outside_sandbox"))
            return true;

        // A non-destructive call covered by an allow rule runs unprompted.
        if (!destructive && Rules?.FindAllow(toolName, argsJson, root) is not null)
        {
            // Only shell calls report that an allow rule let them through.
            sessionPrefixApproved = isShell;
            return false;
        }

        // For run_command, check the command against the prefixes the session granted
        // (TrustCommandPrefixForSession).
        var sessionAllowed = false;
        var sessionCommandAllowed = false;
        if (!destructive && isShell)
        {
            // Prefixes are matched against the whole command. An empty command never matches.
            if (ExtractStringArg(argsJson, "command") is { } fullCmd
                && !string.IsNullOrWhiteSpace(fullCmd)
                && CommandSafety.IsCommandSessionAllowed(fullCmd, SessionAllowedCommandPrefixes))
            {
                sessionAllowed = sessionCommandAllowed = true;
            }
        }

        switch (Mode)
        {
            case ApprovalMode.Autopilot:
                // Destructive commands confirm even in Autopilot.
                if (destructive) return true;
                // MCP calls reaching this point have already passed the protected-path check
                // above.
                if (isMcp) return false;
                if (sessionCommandAllowed)
                {
                    sessionPrefixApproved = true;
                    return false;
                }
                // Commands already on the allow list are safe — skip confirmation.
                if (isShell
                    && !CommandSafety.IsCommandAllowListed(
                        ExtractStringArg(argsJson, "command") ?? "", root, UserAllowedPrefixes))
                {
                    return true;
                }
                return false;

            case ApprovalMode.Bypass:
                // Returns before session grants are consulted: shell and MCP calls confirm, while
                // write_file, patch_file and run_tests do not.
                return isShell || isMcp;

            default: // Interactive.
                // Session-allowed tools skip confirmation (except destructive
                // commands, which still confirm so the user sees the risk).
                if (destructive) return true;

                // A null key (no args, a destructive command, or an unkeyed tool) can never match
                // a grant.
                var key = GetToolAllowKey(toolName, argsJson);
                if (key != null)
                {
                    lock (_sessionAllowedTools)
                    {
                        if (_sessionAllowedTools.Contains(key))
                            return false;
                    }
                }

                // Only set for non-destructive shell calls whose command matched a session prefix.
                if (sessionAllowed)
                {
                    sessionPrefixApproved = sessionCommandAllowed;
                    return false;
                }

                return true;
        }
    }

    /// <summary>Remember this <paramref name="toolName"/> (and args, for run_command) so it won't be prompted for again.</summary>
    public void TrustForSession(string toolName, string? argsJson)
    {
        // A call without arguments, or a destructive command, gets no key and is never remembered.
        var key = GetToolAllowKey(toolName, argsJson);
        if (key == null) return;
        lock (_sessionAllowedTools)
            _sessionAllowedTools.Add(key);
    }

    /// <summary>Remember the resolved command prefix so future calls in this session with the same prefix skip confirmation.</summary>
    public void TrustCommandPrefixForSession(string command)
    {
        // A null prefix means there is nothing to trust, so nothing is stored.
        var prefix = CommandSafety.DeriveSessionCommandPrefix(command);
        if (prefix is null)
            return;
        lock (_sessionAllowedCommandPrefixes)
        {
            // Compared ignoring case, so the list grows by at most one entry per distinct prefix.
            if (!_sessionAllowedCommandPrefixes.Contains(prefix, StringComparer.OrdinalIgnoreCase))
                _sessionAllowedCommandPrefixes.Add(prefix);
        }
    }

    /// <summary>A canonical key for "this exact kind of call", shared by the confirmation check and "allow for this session".</summary>
    internal static string? GetToolAllowKey(string toolName, string? argsJson)
    {
        if (string.IsNullOrWhiteSpace(argsJson))
            return null;

        switch (toolName)
        {
            case "run_command":
            {
                // Destructive commands never get a key, so they are never trusted for the
                // session. The working_directory is part of the key: trusting a command in
                // one directory doesn't trust it in another.
                var cmd = ExtractStringArg(argsJson, "command")?.Trim();
                if (!string.IsNullOrEmpty(cmd) && CommandSafety.IsDestructiveCommand(cmd))
                    return null;
                // Slashes become backslashes and the outer ones are trimmed, so "src/", "src" and
                // "\src" give one key. "" and "." add no suffix.
                var dir = NormalizePath(ExtractStringArg(argsJson, "working_directory")).Trim('\\');
                // For example, {"command":"npm test","working_directory":"web/"} gives
                // "run_command:npm test @web".
                return "run_command:" + cmd + (dir is "" or "." ? "" : " @" + dir);
            }
            case "write_file":
            case "patch_file":
                // Slash direction is folded, but relative and absolute spellings of one file stay
                // separate keys.
                return toolName + ":" + NormalizePath(ExtractStringArg(argsJson, "path"));
            case "run_tests":
                // A missing filter gives "run_tests:", which is one grant for all unfiltered runs.
                return "run_tests:" + ExtractStringArg(argsJson, "filter")?.Trim();
            default:
                // MCP tools are keyed by name alone, so one grant covers every argument set.
                if (toolName.Contains("__", StringComparison.Ordinal))
                    return toolName;
                return null;
        }
    }

    private static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "";
        return path.Trim().Replace('/', '\\');
    }

    /// <summary>A boolean argument of the call, false when absent or not one (a lenient "true" is taken too — models ship those).</summary>
    public static bool ExtractBoolArg(string? argsJson, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(argsJson))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(argsJson);
            // Only JSON true, or the string "true" in any case, counts. "1", "yes" and non-object
            // roots are false.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(propertyName, out var value)
                && (value.ValueKind == JsonValueKind.True
                    || (value.ValueKind == JsonValueKind.String
                        && string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase)));
        }
        catch (JsonException) { return false; }
    }

    /// <summary>A git invocation that changes configuration able to run commands or load
    /// further config files (core.*, include.*, includeIf.*) — set through -c, --config-env
    /// or `git config`. Conservative: an unrecognized spelling of such a key confirms.</summary>
    internal static bool ChangesGitCodeConfig(string? command)
    {
        // String tokenization is deliberately coarse: words split on whitespace and quotes
        // are stripped, but an expansion that builds `core.*` through string concatenation
        // or variable interpolation is not reassembled.
        if (string.IsNullOrWhiteSpace(command))
            return false;
        // default(char[]) splits on any whitespace. Quotes are trimmed only at word ends, so
        // "core.pager=less" in quotes still yields the key.
        var words = command.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)
                           .Select(w => w.Trim('"', '\''))
                           .ToList();
        // The git executable: strip the extension and directory so `Git.exe` and
        // `/usr/bin/git` still count.
        int gi = words.FindIndex(w => Path.GetFileNameWithoutExtension(w.Replace('\\', '/').Split('/').Last())
            .Equals("git", StringComparison.OrdinalIgnoreCase));
        if (gi < 0)
            return false;

        // Global options sit between `git` and the subcommand (`git --no-pager config --get`),
        // so walk past them to find the real subcommand rather than matching it positionally.
        int i = gi + 1;
        string? sub = null;
        for (; i < words.Count; i++)
        {
            var w = words[i];
            if (w == "-c" && i + 1 < words.Count)
            {
                // "-c key=value": the next word is consumed, and only the part before '=' is
                // tested.
                if (IsCodeConfigKey(words[++i].Split('=')[0])) return true;
            }
            else if (w.StartsWith("-c", StringComparison.Ordinal) && w.Length > 2
                && !w.StartsWith("--", StringComparison.Ordinal)
                && IsCodeConfigKey(w[2..].Split('=')[0]))
            {
                return true;
            }
            else if (w.StartsWith("--config-env=", StringComparison.Ordinal)
                && IsCodeConfigKey(w["--config-env=".Length..].Split('=')[0]))
            {
                return true;
            }
            else if ((w is "-C" or "--git-dir" or "--work-tree" or "--namespace" or "--config-env")
                && i + 1 < words.Count)
            {
                // These options take the next word as their value.
                if (w == "--config-env" && IsCodeConfigKey(words[i + 1].Split('=')[0])) return true;
                i++;   // this option's value is no subcommand
            }
            else if (!w.StartsWith('-'))
            {
                sub = w;
                break;
            }
        }
        // Without a config subcommand, only the overrides handled in the loop can confirm.
        if (!string.Equals(sub, "config", StringComparison.OrdinalIgnoreCase))
            return false;

        // i is where the loop broke, so rest starts after "config".
        var rest = words.Skip(i + 1).ToList();
        // -e/--edit opens the file whatever else the arguments say.
        if (rest.Any(w => w is "-e" or "--edit" or "edit"))
            return true;
        // Wholly read-only: nothing to set.
        bool readOnly = rest.Any(w => w is "--get" or "--get-all" or "--get-regexp" or "--get-urlmatch" or "--list" or "-l" or "get" or "list");
        // The named alteration is a write whatever file scopes it.
        bool alters = rest.Any(w => w is "--add" or "unset" or "--unset" or "--unset-all" or "--replace-all"
            or "set" or "--rename-section" or "--remove-section" or "rename-section" or "remove-section");
        // Gather the positionals: anything that takes a value consumes the word after it,
        // which may look like a key (git config --file core.foo get core.bar reads core.bar).
        var positional = new List<string>();
        for (int a = 0; a < rest.Count; a++)
        {
            var w = rest[a];
            // Value-taking options skip their value, so a file name or default that looks like a
            // key isn't counted.
            if (w is "-f" or "--file" or "--blob" or "--type" or "--default" or "--comment" or "--value")
                { a++; continue; }
            if (!w.StartsWith('-') && w is not ("set" or "unset" or "get" or "list" or "rename-section" or "remove-section"))
                positional.Add(w);
        }
        // Bare "core" counts too, as a section name for rename-section or remove-section.
        if (!positional.Any(p => IsCodeConfigKey(p) || p.Equals("core", StringComparison.OrdinalIgnoreCase)))
            return false;
        // A plain read has one positional, and a set has key and value. For example, "git config
        // core.pager less" has two and confirms, but "git config core.pager" does not.
        return alters || (!readOnly && positional.Count >= 2);
    }

    /// <summary>Keys whose values execute (core.pager, core.sshCommand) or load further
    /// config files (include rules) — so changing them confirms.</summary>
    internal static bool IsCodeConfigKey(string key) =>
        key.StartsWith("core.", StringComparison.OrdinalIgnoreCase)
        || key.StartsWith("include.", StringComparison.OrdinalIgnoreCase)
        || key.StartsWith("includeif.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether an argument NAME promises a path — the only arguments of an MCP call worth
    /// checking against the protection list. Everything else (read-query's query, a run's
    /// code) stays unscanned, or the list would confirm arbitrary text.
    /// </summary>
    internal static bool IsPathLikeArgName(string name)
    {
        // Substring match, so names like filePath, output_dir and even profile count.
        var n = name.ToLowerInvariant();
        return n.Contains("path") || n.Contains("file") || n.Contains("dir")
            || n is "source" or "target" or "destination" or "src" or "dst" or "uri" or "dest" or "from" or "to";
    }

    /// <summary>
    /// Whether an MCP tool's arguments name a protected file under the workspace. Walks
    /// every string value of the arguments recursively; a string counts when its argument
    /// name promises a path, or when it is a file:// URI. Arguments that aren't valid JSON
    /// count as not reaching one.
    /// </summary>
    internal bool McpArgumentsReachGuardedFile(string? argsJson, string? root = null)
    {
        root ??= WorkspaceRoot;
        if (string.IsNullOrWhiteSpace(argsJson) || string.IsNullOrWhiteSpace(root))
            return false;

        // Only strings under a path-like argument name are checked: a query or message that
        // merely names a protected file is text.
        bool Guarded(JsonElement element, string? name)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    // Each property passes its own name down. Array elements inherit the name of
                    // the array holding them.
                    return element.EnumerateObject().Any(p => Guarded(p.Value, p.Name));
                case JsonValueKind.Array:
                    return element.EnumerateArray().Any(e => Guarded(e, name));
                case JsonValueKind.String:
                    var text = element.GetString() ?? "";
                    if (text.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                    {
                        if (Uri.TryCreate(text, UriKind.Absolute, out var uri))
                            text = uri.LocalPath;   // file:// as an MCP tool's path spelling is not unusual
                    }
                    else if (name == null || !IsPathLikeArgName(name))
                    {
                        return false;
                    }
                    // Empty strings and strings of 4096 characters or more are never checked.
                    return text.Length is > 0 and < 4096 && ProtectedFiles.IsGuarded(root, text);
                default:
                    return false;
            }
        }

        try
        {
            using var doc = JsonDocument.Parse(argsJson);
            return Guarded(doc.RootElement, null);
        }
        catch (JsonException) { return false; }
    }

    private static readonly HashSet<string> ReadTools = new(StringComparer.Ordinal)
    {
        "read_file", "list_files", "search_files", "lsp",
    };

    private readonly HashSet<string> _sessionAllowedSites = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Sites the person let the agent open for the rest of this session (the preview browser's external pages).</summary>
    public IReadOnlyCollection<string> SessionAllowedSites { get { lock (_sessionAllowedSites) return [.. _sessionAllowedSites]; } }

    /// <summary>Trusts a site for the rest of this session.</summary>
    public void AllowSite(string site)
    {
        if (string.IsNullOrWhiteSpace(site)) return;
        lock (_sessionAllowedSites) _sessionAllowedSites.Add(site.Trim());
    }

    /// <summary>
    /// Why a file tool (or an MCP tool's path arguments) may not reach where it points, under
    /// permissions.blockReadsOutsideWorkingDirectories / blockWritesOutsideWorkingDirectories: outside the
    /// workspace and the additional directories, or, for a write, a settings file. Null when it may.
    /// </summary>
    public string? WhyRefusedOutsideWorkingFolders(string toolName, string argsJson, string root)
    {
        var isMcp = toolName.Contains("__", StringComparison.Ordinal);
        var writes = toolName is "write_file" or "patch_file";
        var setBy = writes ? BlockWritesBy : ReadTools.Contains(toolName) ? BlockReadsBy : isMcp ? BlockWritesBy ?? BlockReadsBy : null;
        if (setBy is null || string.IsNullOrWhiteSpace(root)) return null;
        var key = writes || (isMcp && BlockWritesBy is not null) ? "permissions.blockWritesOutsideWorkingDirectories" : "permissions.blockReadsOutsideWorkingDirectories";

        var paths = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String && (isMcp ? IsPathLikeArgName(p.Name) : p.Name is "path" or "file")
                        && p.Value.GetString() is { Length: > 0 and < 4096 } text)
                        paths.Add(text.StartsWith("file://", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri.LocalPath : text);
        }
        catch (JsonException) { return null; }

        foreach (var path in paths)
        {
            string full;
            try { full = Path.GetFullPath(Path.IsPathFullyQualified(path) ? path : Path.Combine(root, path)); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            if (!PathSafety.IsWithin(root, full) && !AdditionalDirectories.Any(d => PathSafety.IsWithin(d, full)))
                return $"Error: {path} is outside the working folders, which the settings keep {(writes ? "writes" : "file tools")} to ({key} in {setBy}).";
            if ((writes || isMcp) && BlockWritesBy is not null && IsSettingsFile(full))
                return $"Error: {path} is a settings file, which file tools may not write ({key} in {setBy}).";
        }
        return null;
    }

    public static string? ExtractStringArg(string? argsJson, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(argsJson))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(argsJson);
            // Non-string values give null, as a missing property or invalid JSON does.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
