using System.Text.Json;

namespace Fenrefen.Agent.Core.Services;

/// <summary>Where a '<see cref="AgentHost.ProductName"/>' host keeps its config, tokens, MCP servers, sessions and instructions, on any OS.</summary>
public static class AgentPaths
{
    /// <summary>
    /// Made absolute when set, so a relative --root is resolved against the current directory at
    /// that moment.
    /// </summary>
    private static string? _overrideRootDir;

    /// <summary>
    /// Points the whole thing at an explicit folder — <c>--root &lt;path&gt;</c>, Fenrefen Code's profile folder — instead of
    /// the platform's default. Every directory below reads <see cref="RootDir"/>, so none of them needs to know a
    /// root was overridden at all. Passing null (or whitespace) puts things back.
    /// </summary>
    public static void SetRootOverride(string? path)
        => _overrideRootDir = string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);

    /// <summary>
    /// A fallback root, used when no explicit override is set. Kept separate from <see cref="_overrideRootDir"/> so
    /// <see cref="DefaultRootDir"/> can still say where this process's root would be by default.
    /// </summary>
    private static string? _fallbackRootDir;

    /// <summary>
    /// An explicit override wins over the fallback, and the fallback wins over the profile default.
    /// </summary>
    public static string RootDir => _overrideRootDir ?? _fallbackRootDir ?? DefaultRootDir;

    /// <summary>
    /// This throws until AgentHost.Initialize has run, because the directory name comes from the
    /// host.
    /// </summary>
    public static string DefaultRootDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), AgentHost.RootDirName);

    /// <summary>
    /// Every path below is recomputed on each read, so changing the root later moves all of them at
    /// once.
    /// </summary>
    public static string ConfigFile => Path.Combine(RootDir, "config.json");
    public static string TokensFile => Path.Combine(RootDir, "tokens.dat");
    public static string McpConfigFile => Path.Combine(RootDir, "mcp.json");
    public static string SessionsDir => Path.Combine(RootDir, "sessions");
    public static string GlobalInstructionsFile => Path.Combine(RootDir, "AGENTS.md");

    public static string EmbeddingsCacheDir => Path.Combine(RootDir, "embeddings-cache");
    public static string UsageLogFile => Path.Combine(RootDir, "usage.jsonl");
    public static string GlobalCommandsDir => Path.Combine(RootDir, "commands");
    public static string GlobalAgentsDir => Path.Combine(RootDir, "agents");

    /// <summary>Which "/models" entry each coworker persona keeps using.</summary>
    public static string PersonaModelsFile => Path.Combine(RootDir, "persona-models.json");

    /// <summary>Where worktree checkouts live.</summary>
    public static string WorktreesDir => Path.Combine(RootDir, "worktrees");

    /// <summary><c>.fenrefen/commands/</c> under a workspace — commands defined for one codebase and committed with it.</summary>
    public static string WorkspaceCommandsDir(string workspaceRoot)
        => Path.Combine(workspaceRoot, ".fenrefen", "commands");
    /// <summary><c>.fenrefen/agents/</c> under a workspace — agents defined for one codebase and committed with it.</summary>
    public static string WorkspaceAgentsDir(string workspaceRoot)
        => Path.Combine(workspaceRoot, ".fenrefen", "agents");

    /// <summary>The <c>.claude</c> directory under the overridden root, or under the user's home.</summary>
    public static string ClaudeUserDir
        => Path.Combine(_overrideRootDir ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");

    /// <summary>
    /// Creates any missing parent directories and does nothing when the root already exists.
    /// </summary>
    public static void EnsureRootDir() => Directory.CreateDirectory(RootDir);

    /// <summary>
    /// Reads the product's config.json. A missing or corrupt file just means "nothing configured yet".
    /// </summary>
    public static JsonElement? LoadConfig()
    {
        // A missing file means nothing is configured yet.
        if (!File.Exists(ConfigFile))
        {
            return null;
        }
        try
        {
            // Parsing is strict, unlike the language-server settings file: a comment or trailing
            // comma makes the whole config read as null, and so does a root that isn't an object.
            // Only JsonException is caught, so read errors still reach the caller.
            using var document = JsonDocument.Parse(File.ReadAllText(ConfigFile));
            // Cloned because the document is disposed when this block ends.
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
