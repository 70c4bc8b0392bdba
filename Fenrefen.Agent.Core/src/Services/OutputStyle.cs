namespace Fenrefen.Agent.Core.Services;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Services.Plugins;

using static WorkspaceInstructions;

/// <summary>
/// An output style, a markdown file that replaces the system prompt's output-format
/// instructions for the session: the bit that decides how Fenrefen answers, not what
/// it's allowed to do. The same convention Claude Code uses, so a directory of its
/// styles drops straight in.
///
/// The file format: name, description, keep-coding-instructions and force-for-plugin
/// in frontmatter, the rest the behaviour. Where they're found: built-in first, then
/// ~/.claude/output-styles/ and ~/.fenrefen/output-styles/, the enabled plugins'
/// output-styles/, and the project's .claude/output-styles/ in each ancestor directory
/// and the workspace, then the workspace's .fenrefen/output-styles/; a later style
/// overrides an earlier one of the same name. A plugin's force-for-plugin: true wins
/// over whatever the settings pick; otherwise the outputStyle setting does, the last
/// settings file to set it winning, and with none at all the built-in Default.
/// </summary>
public sealed record OutputStyle(
    string Name,
    string Description,
    string Instructions,
    bool KeepCodingInstructions,
    string Source,
    string? FilePath = null,
    bool ForceForPlugin = false)
{
    /// <summary>The built-in default, what a session gets with no outputStyle setting: the prompt as written.</summary>
    public bool IsDefault => Source == "built-in" && Name == "Default";

    /// <summary>The system-prompt section the style replaces the output-format instructions with.</summary>
    public string PromptSection() => "Output style: " + Name + ". Follow these instructions for how you work and answer, over any earlier ones about response style:\n\n" + Instructions.Trim();
}

/// <summary>
/// Finds output styles in every source, picks the one a session uses, and saves a choice to the
/// project-local settings file.
/// </summary>
public static class OutputStyles
{
    /// <summary>
    /// Sources are read from lowest to highest precedence, so a source read later wins any name
    /// clash with one read earlier.
    /// </summary>
    public static IReadOnlyList<OutputStyle> List(string workspaceRoot)
    {
        var styles = new List<OutputStyle>(BuiltIn);
        void AddFrom(string dir, string source, IReadOnlyList<string> allowedRoots)
        {
            // A folder that is missing, or that doesn't stay inside its allowed roots, adds no
            // styles.
            if (!Directory.Exists(dir) || !InstructionFileReader.FolderStaysInside(dir, allowedRoots)) return;
            foreach (var (file, _) in ClaudeCodeFiles.MarkdownFiles(dir, source))
            {
                // A file that reads as empty or whitespace-only adds nothing and leaves any
                // earlier style of that name in place.
                if (ReadOrEmpty(file, allowedRoots) is not { Length: > 0 } text || string.IsNullOrWhiteSpace(text)) continue;
                if (Parse(file, text, source) is not { } style) continue;
                // Removing before adding puts the newest style last. The match ignores case, so
                // "explanatory" replaces the built-in "Explanatory". The LastOrDefault lookups in
                // Find and Resolve rely on this order.
                styles.RemoveAll(s => string.Equals(s.Name, style.Name, StringComparison.OrdinalIgnoreCase));
                styles.Add(style);
            }
        }
        var user = InstructionFileReader.UserRoots;
        AddFrom(Path.Combine(AgentPaths.ClaudeUserDir, "output-styles"), "user", user);
        // This folder is read after the one above, so its styles win a clash with it.
        AddFrom(Path.Combine(AgentPaths.RootDir, "output-styles"), "user", user);
        try
        {
            // Each plugin's styles must stay inside that plugin's own root. The catch wraps the
            // whole loop, so one failure drops the plugins after it but keeps the styles already
            // gathered.
            foreach (var plugin in PluginRegistry.Enabled().Plugins)
                AddFrom(Path.Combine(plugin.Root, "output-styles"), "plugin:" + plugin.Name, [plugin.Root]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        // A blank workspace root means no project styles are read.
        if (!string.IsNullOrWhiteSpace(workspaceRoot))
        {
            var ancestors = ClaudeMemory.ParentDirs(workspaceRoot);
            var importRoot = ClaudeMemory.ProjectImportRoot(workspaceRoot, ancestors);
            // The workspace is read after its ancestors, so its styles override theirs.
            foreach (var dir in ancestors.Append(workspaceRoot))
                AddFrom(Path.Combine(dir, ".claude", "output-styles"), "project", [ClaudeMemory.AllowedRootFor(dir, importRoot)]);
            // This folder is read after every .claude folder, so it beats them.
            AddFrom(Path.Combine(workspaceRoot, ".fenrefen", "output-styles"), "project", [importRoot]);
        }
        return styles;
    }

    internal static OutputStyle? Parse(string filePath, string text, string source)
    {
        // Only "true" in any case counts. Values like "yes" or "1", or a missing key, read as
        // false.
        static bool Flag(Dictionary<string, string> f, string key)
            => f.TryGetValue(key, out var v) && v.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        // CRLF is normalised first so the "\n---" search also works on files saved with Windows
        // line endings.
        var normalised = text.Replace("\r\n", "\n");
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var body = normalised;
        if (WorkspaceSkills.TryReadFrontmatter(normalised, out var parsed))
        {
            fields = parsed;
            // The search starts at index 3, past the opening "---". For "---\nname: x\n---\nbody",
            // close is 11 and afterClose is 15, so the body is "body". A file ending on the
            // closing line has an empty body.
            var close = normalised.IndexOf("\n---", 3, StringComparison.Ordinal);
            var afterClose = normalised.IndexOf('\n', close + 4);
            body = afterClose < 0 ? "" : normalised.Substring(afterClose + 1);
        }
        // A missing or blank name falls back to the file name, so "terse.md" becomes "terse".
        var name = fields.TryGetValue("name", out var n) && n.Trim().Length > 0 ? n.Trim() : Path.GetFileNameWithoutExtension(filePath);
        // The result is null only when both are empty, for example a file named ".md" with no name
        // field.
        return name.Length == 0 ? null : new OutputStyle(
            name,
            fields.TryGetValue("description", out var d) ? d.Trim() : "",
            body.Trim(),
            Flag(fields, "keep-coding-instructions"),
            source, filePath,
            // force-for-plugin only means anything for a style a plugin brings in;
            // everywhere else it's an ordinary style.
            ForceForPlugin: source.StartsWith("plugin:", StringComparison.Ordinal) && Flag(fields, "force-for-plugin"));
    }

    /// <summary>
    /// An exact-case match beats a case-insensitive one, and within each kind the last match wins.
    /// Surrounding whitespace in the name is ignored.
    /// </summary>
    public static OutputStyle? Find(IReadOnlyList<OutputStyle> styles, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var wanted = name.Trim();
        return styles.LastOrDefault(s => s.Name == wanted)
            ?? styles.LastOrDefault(s => string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The order is precedence: user files first, then the workspace's, then managed files last so
    /// they override the rest.
    /// </summary>
    public static IReadOnlyList<string> SettingsFiles(string? workspaceRoot, string? projectRoot)
    {
        var files = new List<string> { HookSet.UserSettingsFile, SettingsScopes.ClaudeUserSettingsFile };
        if (!string.IsNullOrWhiteSpace(workspaceRoot)) files.AddRange(HookSet.WorkspaceSettingsFiles(workspaceRoot, projectRoot));
        files.AddRange(SettingsScopes.ManagedFiles());
        return files;
    }

    /// <summary>The setting as the settings files leave it, the last one to set it winning; null when none does.</summary>
    public static string? ConfiguredName(string? workspaceRoot, string? projectRoot)
    {
        string? chosen = null;
        // A file that is missing, unreadable or has no string outputStyle leaves the earlier
        // choice in place.
        foreach (var file in SettingsFiles(workspaceRoot, projectRoot)) if (ReadSetting(file) is { } name) chosen = name;
        return chosen;
    }

    public static OutputStyle Resolve(string? workspaceRoot, string? projectRoot)
    {
        var styles = List(workspaceRoot ?? "");
        // A forcing plugin style beats the settings, the last one listed winning. A configured
        // name that matches no style falls back to Default, which is BuiltIn[0].
        return styles.LastOrDefault(s => s.ForceForPlugin)
            ?? Find(styles, ConfiguredName(workspaceRoot, projectRoot) ?? "")
            ?? BuiltIn[0];
    }

    /// <summary>Records the choice in the project-local settings file and returns that file's path.</summary>
    public static string Save(string? workspaceRoot, string? projectRoot, OutputStyle style)
    {
        // The project root is used when given, otherwise the workspace root.
        var file = Path.Combine(string.IsNullOrWhiteSpace(projectRoot) ? workspaceRoot! : projectRoot!, ".claude", "settings.local.json");
        JsonObject root;
        if (File.Exists(file))
        {
            try
            {
                // Comments and trailing commas are accepted so hand-edited files still load. A
                // root that isn't an object stops the save rather than overwriting the file.
                root = JsonNode.Parse(File.ReadAllText(file), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                    as JsonObject ?? throw new InvalidOperationException(file + " isn't a JSON object, so the style wasn't saved.");
            }
            catch (JsonException ex) { throw new InvalidOperationException(file + " isn't valid JSON (" + ex.Message + "), so the style wasn't saved."); }
        }
        else
            root = [];
        // Every other key in the file is kept. Only the name is stored, so a style later deleted
        // resolves to Default.
        root["outputStyle"] = style.Name;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        AtomicFile.WriteAllText(file, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\r\n");
        return file;
    }

    private static string? ReadSetting(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            // These options match Save's, so any file Save accepts is read here too. Any failure
            // yields null so one bad file doesn't stop the others.
            using var doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("outputStyle", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The built-in styles; the first, Default, is what a session gets with no outputStyle setting, its Instructions empty so it replaces nothing.</summary>
    public static IReadOnlyList<OutputStyle> BuiltIn { get; } = new[]
    {
        new OutputStyle("Default", "Completes coding tasks efficiently, with concise answers (Fenrefen's usual prompt)", "",
            true, "built-in"),
        new OutputStyle("Explanatory", "Explains its implementation choices and the codebase's patterns as it works",
            "Do the task as you normally would, and along the way help the user understand the codebase and the choices you make.\n\nBefore and after you write code, give a brief explanation of the implementation choices that matter, in this form (with the backticks):\n`★ Insight ─────────────────────────────────────`\n[2-3 key points]\n`─────────────────────────────────────────────────`\n\nInsights go in the conversation, never in the code or other files. Focus on what's specific to this codebase or to the code you just wrote rather than general programming concepts. Insights may make an answer longer than usual; keep them focused and relevant.",
            true, "built-in"),
        new OutputStyle("Learning", "Pauses to have you write small, meaningful pieces of code yourself, for hands-on practice",
            "Work on the task together with the user, so they learn by doing as well as by reading.\n\n- Explain as in the Explanatory style: before and after you write code, give the key educational points in this form (with the backticks):\n`★ Insight ─────────────────────────────────────`\n[2-3 key points]\n`─────────────────────────────────────────────────`\n- When the task needs a meaningful piece of code where a design decision matters (business logic, an algorithm with trade-offs, how errors are handled, a choice of data structure) and it's about 2 to 10 lines, ask the user to write it. Prepare the code around it, leave one `TODO(human)` comment where their code goes, then stop and ask in a short \"Learn by Doing\" section: the context, exactly what to write and where (the file and the TODO(human)), and the trade-offs to weigh. Wait for them before going on.\n- Write the boilerplate, the repetitive and the routine parts yourself.\n- When they've written their part, connect it to the bigger picture in an Insight.",
            true, "built-in"),
        new OutputStyle("Proactive", "Gets on with the work without routine questions; checks in only before risky actions",
            "Act on the task without stopping for routine questions: make reasonable assumptions, say which ones you made, and keep going until it's done. Don't stop to propose a plan or switch to plan mode unless the user asks for one. Do check in first before anything that deletes data, can't be undone, or touches production or other shared systems.",
            true, "built-in"),
        new OutputStyle("Concise", "Leads with the result; no preamble or recap",
            "Lead with the result: the answer, the change made, or what you found. No preamble, no restating the question, and no recap of what you did unless asked. Use the fewest words that stay clear. Give the full detail when the user asks for it, or when safety or correctness needs it.",
            true, "built-in"),
    };
}
