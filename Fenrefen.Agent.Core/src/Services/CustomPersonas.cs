namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// A user-defined persona loaded from a Markdown file — basically a subagent with its own
/// system prompt and tool whitelist. They live in the global agents dir (all workspaces) or
/// in the workspace's agents dirs (this workspace only); Claude Code agent files are read too.
/// Format:
/// <code>
/// ---
/// name: reviewer   (read from Claude Code files only — otherwise the file name is the name)
/// description: Reviews a diff and lists concrete problems
/// allowed-tools: file_read, repo_search, repo_list
/// model: gpt-5   (optional — which model this subagent runs on, when spawned as one)
/// ---
/// You are a senior code reviewer. Examine the changes via `bash` (git …) and read files…
/// </code>
/// The body (after the front matter) is the persona's system prompt. A tool list may also be
/// written as "- item" lines below an empty tools key.
/// </summary>
public sealed record CustomPersona(string Name, string Description, string SystemPrompt, IReadOnlyList<string> AllowedTools, string? Model, PersonaScope Scope, string? From = null)
{
    /// <summary>False for a file imported from Claude Code (read-only here — edit it there).</summary>
    public bool IsEditable => From is null;

    /// <summary>Where the persona came from, as shown in the list (global / workspace / Claude Code, …).</summary>
    public string SourceText => From is null ? Scope.ToString() : $"Claude Code, {From}";

    public Persona ToPersona()
        => new(Name, Description, SystemPrompt, AllowedTools);
}

/// <summary>
/// Merges personas from every source into one name-keyed map, compared case-insensitively. A later
/// source replaces an earlier entry with the same name, so the loop order below sets precedence.
/// </summary>
public static class CustomPersonaStore
{
    // Plugin personas come first; on-disk ones with the same name override them, unless the policy locks agents.
    // Then from lowest to highest precedence: Claude Code (user dir, then workspace .claude), and Fenrefen's own dirs
    //      (global, then the shared workspace dir, then the agent-specific workspace dir).
    public static IReadOnlyList<CustomPersona> List(string? workspaceRoot)
    {
        var policy = Plugins.PluginPolicy.Current;
        var byName = new Dictionary<string, CustomPersona>(StringComparer.OrdinalIgnoreCase);

        foreach (var p in Plugins.PluginRegistry.Agents())
            byName[p.Name] = p;
        // With agents locked, only plugin personas are returned, and no persona folder on disk is
        // read.
        if (policy.Locks("agents")) return byName.Values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

        foreach (var p in ReadClaudeDir(ClaudeCodeFiles.UserDir("agents"), PersonaScope.Global,
            "~/.claude/agents"))
            byName[p.Name] = p;
        foreach (var p in ReadDir(GlobalDir(), PersonaScope.Global)) byName[p.Name] = p;
        if (!string.IsNullOrWhiteSpace(workspaceRoot))
        {
            foreach (var p in ReadClaudeDir(ClaudeCodeFiles.WorkspaceDir(workspaceRoot, "agents"), PersonaScope.Workspace,
                ".claude/agents"))
                byName[p.Name] = p;
            foreach (var p in ReadDir(SharedWorkspaceDir(workspaceRoot), PersonaScope.Workspace)) byName[p.Name] = p;
            // The agent-specific workspace dir is read last, so its files win over the shared
            // workspace dir.
            foreach (var p in ReadDir(WorkspaceDir(workspaceRoot), PersonaScope.Workspace)) byName[p.Name] = p;
        }

        return byName.Values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The per-persona model overrides, as the registry's name → model map.</summary>
    public static Dictionary<string, string> ModelOverrides(string? workspaceRoot)
        => List(workspaceRoot)
           .Where(p => !string.IsNullOrWhiteSpace(p.Model))
           .ToDictionary(p => p.Name, p => p.Model!, StringComparer.OrdinalIgnoreCase);

    internal static string GlobalDir() => AgentPaths.GlobalAgentsDir;
    internal static string WorkspaceDir(string workspaceRoot) => Path.Combine(workspaceRoot, AgentHost.WorkspaceDirName, "agents");
    internal static string SharedWorkspaceDir(string workspaceRoot) => AgentPaths.WorkspaceAgentsDir(workspaceRoot);

    private static IEnumerable<CustomPersona> ReadDir(string dir, PersonaScope scope)
    {
        if (!Directory.Exists(dir)) yield break;
        foreach (var file in Directory.EnumerateFiles(dir, "*.md"))
        {
            CustomPersona? p = null;
            // Any failure while reading or parsing skips just that file, so one bad file never
            // stops the listing.
            try { p = Parse(Path.GetFileNameWithoutExtension(file), File.ReadAllText(file), scope); } catch { }
            if (p is not null) yield return p;
        }
    }

    /// <summary>Parses a Claude Code agent file — name/description/tools/model FM keys translated.</summary>
    public static CustomPersona? FromClaudeFile(string name, string path, PersonaScope scope, string from)
    {
        // keepName makes Parse ignore the name key, so the caller's name always stands. Only IO
        // and access errors give null; other exceptions propagate.
        try { return Parse(name, File.ReadAllText(path), scope, claude: true, keepName: true) with { From = from }; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static IEnumerable<CustomPersona> ReadClaudeDir(string dir, PersonaScope scope, string label)
    {
        foreach (var (file, from) in ClaudeCodeFiles.MarkdownFiles(dir, label))
        {
            CustomPersona? p = null;
            try { p = Parse(Path.GetFileNameWithoutExtension(file), File.ReadAllText(file), scope, claude: true) with { From = from }; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            // Drops entries whose name came out empty, e.g. a file named just ".md" with no usable
            // name key.
            if (p is not null && p.Name.Length > 0) yield return p;
        }
    }

    /// <summary>
    /// Front matter is read only when the text starts with "---" and a later line starts with
    /// "---". Otherwise the whole text becomes the system prompt, with no tools and "(no
    /// description)".
    /// </summary>
    private static CustomPersona Parse(string name, string text, PersonaScope scope, bool claude = false, bool keepName = false)
    {
        string description = "", model = "";
        List<string> tools = [];

        string body = text ?? "";
        if (body.StartsWith("---", StringComparison.Ordinal))
        {
            // The search starts at 3 so the opening fence is not matched. The leading "\n"
            // requires the closing fence to begin a line, and end + 4 skips past "\n---".
            int end = body.IndexOf("\n---", 3, StringComparison.Ordinal);
            if (end > 0)
            {
                string fm = body[3..end];
                body = body[(end + 4)..].TrimStart('\r', '\n');
                string? listKey = null;
                foreach (var rawLine in fm.Split('\n'))
                {
                    // "- item" lines are collected only directly after an empty list key. Any
                    // other line ends the list.
                    if (listKey is not null && rawLine.TrimStart().StartsWith("- ", StringComparison.Ordinal))
                    {
                        tools.Add(ClaudeCodeFiles.Unquote(rawLine.TrimStart()[2..]));
                        continue;
                    }
                    listKey = null;
                    var parts = rawLine.Split(':', 2);
                    // Lines without a colon are skipped. Splitting into at most 2 parts keeps
                    // later colons in the value.
                    if (parts.Length != 2) continue;
                    string key = parts[0].Trim().ToLowerInvariant(), val = ClaudeCodeFiles.Unquote(parts[1]);
                    switch (key)
                    {
                        // The name key counts only for Claude files read without keepName. "My
                        // Reviewer!" sanitizes to "MyReviewer", and a result with no valid
                        // characters keeps the file name.
                        case "name":        if (!claude || keepName) continue; name = Sanitize(val).Length > 0 ? Sanitize(val) : name; break;
                        case "description": description = val; break;
                        case "model":       model = val; break;
                        case "tools": case "allowed-tools": case "allowedtools":
                            // Bare "tools" is honoured only in Claude files. Fenrefen files must
                            // use allowed-tools.
                            if (key == "tools" && !claude) continue;
                            if (val.Length == 0) listKey = key;
                            // Commas and spaces both separate, so "a, b c" gives a, b and c.
                            tools.AddRange(val.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                            break;
                    }
                }
            }
        }

        // Claude tool and model names are translated. For Fenrefen files a blank model becomes
        // null, which keeps it out of ModelOverrides.
        return new CustomPersona(name, string.IsNullOrWhiteSpace(description) ? "(no description)" : description, body.Trim(),
            claude ? ClaudeCodeFiles.FenrefenTools(tools) : tools, claude ? ClaudeCodeFiles.FenrefenModel(model) : string.IsNullOrWhiteSpace(model) ? null : model, scope);
    }

    /// <summary>
    /// Keeps only letters, digits, '-' and '_'. Null gives "".
    /// </summary>
    private static string Sanitize(string? name) => new string((name ?? "").Trim().Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
}
