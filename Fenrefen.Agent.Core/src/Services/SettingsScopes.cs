using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Environments;

namespace Fenrefen.Agent.Core.Services;

/// <summary>The settings scopes Fenrefen reads, as Claude Code names them.</summary>
/// <remarks>
/// Claude Code reads several scopes (managed → project → local → user), each its own file,
/// none replacing another: arrays concatenate across files, flags hold when any scope sets them.
/// This class carries the per-file parts: the file paths, the managed-policy flags and the
/// unhonoured-managed warning.
/// </remarks>
public static class SettingsScopes
{
    /// <summary>The managed settings directory a test rebinds, if any.</summary>
    private static string? managedDirOverride;

    /// <summary>The managed settings directory override, or null when none is set.</summary>
    public static string? ManagedDirOverride => managedDirOverride;

    /// <summary>
    /// The managed settings directory: where Claude Code's managed scope reads from
    /// (<c>ClaudeCode</c> under the program files folder on Windows, /Library/Application Support/ClaudeCode on
    /// macOS, /etc/claude-code on Linux). No managed settings on the machine → the files simply do not
    /// exist, and the reads find nothing.
    /// </summary>
    public static string ManagedDir =>
        ManagedDirOverride ?? (OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ClaudeCode")
            : OperatingSystem.IsMacOS() ? "/Library/Application Support/ClaudeCode" : "/etc/claude-code");

    /// <summary>
    /// Claude Code's own user settings, in its home directory (<c>~/.claude/settings.json</c>).
    /// </summary>
    public static string ClaudeUserSettingsFile =>
        Path.Combine(AgentPaths.ClaudeUserDir, "settings.json");

    /// <summary>
    /// The managed-settings files present on this machine, in merge order: the base file first,
    /// then the drop-in directory's <c>*.json</c> files in ordinal file-name order. Only files that
    /// exist are listed; a drop-in directory that cannot be listed is not an error.
    /// </summary>
    public static IReadOnlyList<string> ManagedFiles()
    {
        List<string> files = new();
        string dir = ManagedDir;
        string basePath = Path.Combine(dir, "managed-settings.json");
        if (File.Exists(basePath))
        {
            files.Add(basePath);
        }

        // The try covers both the existence check and the enumeration, because
        // Directory.EnumerateFiles can fail lazily while AddRange drains it.
        try
        {
            string dropIn = Path.Combine(dir, "managed-settings.d");
            if (Directory.Exists(dropIn))
            {
                // OrderBy buffers the whole listing before the first file is added, so a listing
                // error leaves only the base file and no partial drop-in set. Ordinal order does
                // not depend on culture and compares character codes: "10-a.json" sorts before
                // "9-a.json", and "B.json" before "a.json".
                files.AddRange(Directory.EnumerateFiles(dropIn, "*.json")
                    .OrderBy(static f => f, StringComparer.Ordinal));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A drop-in directory we cannot list is the same as one not there.
        }

        return files;
    }

    /// <summary>
    /// The settings files that apply on this machine, in the order Claude Code merges them:
    /// managed, then — only with a workspace open — the workspace's project and local files,
    /// then Claude Code's user file, then the agent host's user file. A null
    /// <paramref name="workspaceRoot"/> gives the user-only view.
    /// </summary>
    public static IReadOnlyList<SettingsFileRef> Files(string? workspaceRoot, string? projectRoot = null,
        string? userSettingsFile = null)
    {
        List<SettingsFileRef> files = new();

        foreach (string managed in ManagedFiles())
        {
            // The base file keeps its bare name as the label. Drop-ins get a forward-slash
            // "managed-settings.d/" prefix on every OS, so labels read the same everywhere.
            files.Add(new SettingsFileRef(managed, SettingsScope.Managed,
                Path.GetFileName(managed) == "managed-settings.json"
                    ? "managed-settings.json"
                    : "managed-settings.d/" + Path.GetFileName(managed), NeedsTrust: false));
        }

        // A whitespace-only root gets the same user-only view as null.
        if (!string.IsNullOrWhiteSpace(workspaceRoot))
        {
            // The files are taken in the reverse of the order HookSet returns them; changing this
            // changes which file BypassPermissionsDisabledBy reports first.
            foreach (string file in HookSet.WorkspaceSettingsFiles(workspaceRoot, projectRoot).Reverse())
            {
                // Scope is decided by an ordinal, case-sensitive file-name suffix. Every workspace
                // file needs trust, unlike the managed and user files.
                files.Add(new SettingsFileRef(
                    file, file.EndsWith("settings.local.json", StringComparison.Ordinal) ? SettingsScope.Local : SettingsScope.Project,
                    HookSet.SourceName(file, workspaceRoot, projectRoot), NeedsTrust: true));
            }
        }

        // Claude Code's user file comes before the agent host's, so the host's file is last in
        // merge order.
        files.Add(new SettingsFileRef(ClaudeUserSettingsFile, SettingsScope.User, "~/.claude/settings.json", NeedsTrust: false));
        string userFile = userSettingsFile ?? HookSet.UserSettingsFile;
        files.Add(new SettingsFileRef(userFile, SettingsScope.User, "~/" + AgentHostRootName() + "/settings.json",
            NeedsTrust: false));

        return files;
    }

    /// <summary>The agent host's root directory name, for the scope's label; the default when the host is not set up.</summary>
    private static string AgentHostRootName()
    {
        try
        {
            return AgentHost.RootDirName;
        }
        catch (InvalidOperationException)
        {
            return ".fenrefen";
        }
    }

    /// <summary>Reads a settings file as a JSON object. Returns null when the file is absent or
    /// reads as nothing, and a non-null diagnostic when it cannot be read or does not hold a JSON
    /// object. A remote workspace file is read through the workspace's file service.</summary>
    public static (JsonElement? Root, string? Error) ReadRoot(string path)
    {
        bool remote = WorkspaceFiles.IsRemote(path);
        // No local File.Exists for a remote path: the read below goes to that machine, and a null
        // read is the absent-file result.
        if (!remote && !File.Exists(path))
        {
            return (null, null);
        }

        try
        {
            string? text = remote
                ? WorkspaceFiles.ReadAllTextOrNull(path)
                : File.ReadAllText(path);
            // A null remote read is treated as an absent file, not as an error.
            if (text is null)
            {
                return (null, null);
            }

            using JsonDocument doc = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            JsonElement root = doc.RootElement;
            // The root is cloned because the document is disposed when the using scope ends, and
            // an element from it would no longer be readable. A root that is an array or scalar
            // parses but is reported as not an object.
            return root.ValueKind == JsonValueKind.Object ? (root.Clone(), null) : (null, "isn't a JSON object");
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // A parse failure gets fixed wording instead of the exception text; IO and access
            // errors pass their message through.
            return (null, e is JsonException ? "isn't valid JSON" : e.Message);
        }
    }

    /// <summary>True when a settings file sets <paramref name="name"/> to exactly <c>true</c> at
    /// its top level.</summary>
    public static bool Flag(JsonElement? root, string name)
        => root is { } value && value.TryGetProperty(name, out JsonElement flag)
           && flag.ValueKind == JsonValueKind.True;

    /// <summary>The managed scope's restrictions, read across every managed settings file: a flag
    /// set in any file holds.</summary>
    public static ManagedPolicy ReadManagedPolicy()
    {
        // Present turns true only for a file that parsed to an object. An unreadable or malformed
        // managed file leaves every flag as it was.
        ManagedPolicy policy = new(Present: false, AllowManagedHooksOnly: false,
            AllowManagedPermissionRulesOnly: false, DisableAllHooks: false);
        foreach (string file in ManagedFiles())
        {
            (JsonElement? root, _) = ReadRoot(file);
            if (root is null)
            {
                continue;
            }

            // Flags are ORed, so a later managed file can never clear a flag an earlier one set.
            policy = policy with
            {
                Present = true,
                AllowManagedHooksOnly = policy.AllowManagedHooksOnly || Flag(root, "allowManagedHooksOnly"),
                AllowManagedPermissionRulesOnly =
                    policy.AllowManagedPermissionRulesOnly || Flag(root, "allowManagedPermissionRulesOnly"),
                DisableAllHooks = policy.DisableAllHooks || Flag(root, "disableAllHooks")
            };
        }

        return policy;
    }

    /// <summary>The sandbox keys Fenrefen honours: the unix-socket network keys plus the keys the
    /// managed sandbox applies.</summary>
    public static readonly IReadOnlyList<string> HonouredSandboxKeys =
        new[] { "sandbox.network.allowUnixSockets", "sandbox.network.allowAllUnixSockets" }
        .Concat(Tools.ManagedSandbox.AppliedKeys).ToList();

    /// <summary>The array keys the allow-list reads take entries from.</summary>
    public static readonly IReadOnlyList<string> AllowListKeys =
        new[] { "allowedMcpServers", "allowedHttpHookUrls", "httpHookAllowedEnvVars" };

    /// <summary>Managed keys whose presence the warning names. For <c>sandbox</c> only the
    /// sub-keys Fenrefen does not honour are named.</summary>
    public static readonly IReadOnlyList<string> UnhonouredManagedKeys =
        new[] { "sandbox", "policyHelper", "forceLoginMethod", "forceLoginOrgUUID", "channelsEnabled" };

    /// <summary>A user-notice line naming the managed keys Fenrefen does not apply, or null when
    /// none are present.</summary>
    public static string? UnhonouredManagedWarning()
    {
        List<string> present = new();
        foreach (string file in ManagedFiles())
        {
            (JsonElement? root, _) = ReadRoot(file);
            if (root is not { } value)
            {
                continue;
            }

            foreach (string key in UnhonouredManagedKeys)
            {
                // A dotted key walks nested objects one name at a time; every key in the current
                // list is a single name.
                string[] parts = key.Split('.');
                JsonElement node = value;
                bool found = true;
                foreach (string part in parts)
                {
                    // The kind check must come first, because TryGetProperty throws on a
                    // non-object element. On a miss it also overwrites node with a default
                    // element, which is why found stops the walk.
                    if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(part, out node))
                    {
                        found = false;
                        break;
                    }
                }

                if (!found)
                {
                    continue;
                }

                // Of the sandbox block only what is present but not applied is named.
                if (key == "sandbox")
                {
                    // Whether the domain rule applies and whether the network is blocked come from
                    // ManagedSettings, not from this file's sandbox node.
                    ManagedSettings managed = ManagedSettings.Read();
                    foreach (string unhonoured in UnhonouredSandboxKeys(node,
                                 Tools.ManagedSandbox.NetworkRuleApplies(managed),
                                 Tools.ManagedSandbox.From(managed).BlockNetwork))
                    {
                        // Several managed files can name the same key; each is listed once, in
                        // first-seen order.
                        if (!present.Contains(unhonoured))
                        {
                            present.Add(unhonoured);
                        }
                    }

                    continue;
                }

                if (!present.Contains(key))
                {
                    present.Add(key);
                }
            }
        }

        return present.Count == 0
            ? null
            : "Your organization's managed settings set " + string.Join(", ", present.Distinct())
              + ", which Fenrefen doesn't apply yet; the rest of the managed settings apply.";
    }

    /// <summary>The sandbox keys present in a managed <c>sandbox</c> block that Fenrefen does not
    /// honour, one level of nesting deep. The values are never echoed.</summary>
    private static IEnumerable<string> UnhonouredSandboxKeys(JsonElement sandbox, bool domainRuleApplies,
        bool networkBlocked)
    {
        // A sandbox value that is not an object is named as a whole.
        if (sandbox.ValueKind != JsonValueKind.Object)
        {
            yield return "sandbox";
            yield break;
        }

        foreach (JsonProperty item in sandbox.EnumerateObject())
        {
            string key = "sandbox." + item.Name;
            // Honoured keys are full dotted paths. "sandbox.network" itself is not among them, so
            // that block falls through to the per-sub-key check.
            if (HonouredSandboxKeys.Contains(key))
            {
                continue;
            }

            // Only one level is inspected. An empty nested object names nothing, and a deeper
            // object is named by its second-level key.
            if (item.Value.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty nested in item.Value.EnumerateObject())
                {
                    string nestedKey = key + "." + nested.Name;
                    if (HonouredSandboxKeys.Contains(nestedKey))
                    {
                        continue;
                    }

                    // For example, {"network":{"allowUnixSockets":true,"deniedDomains":[]}} names
                    // only "sandbox.network.deniedDomains", and not even that when the network is
                    // blocked.
                    if (domainRuleApplies && nestedKey == "sandbox.network.allowManagedDomainsOnly")
                    {
                        continue;
                    }

                    if (networkBlocked && nestedKey == "sandbox.network.deniedDomains")
                    {
                        continue;
                    }

                    yield return nestedKey;
                }

                continue;
            }

            // A top-level sandbox sub-key holding a scalar or array is named whole.
            yield return key;
        }
    }

    /// <summary>
    /// True when the file sets <c>permissions.disableBypassPermissionsMode</c> to
    /// <c>"disable"</c> (case-insensitive). Any other value, or none, is not disablement.
    /// </summary>
    public static bool DisablesBypass(JsonElement? root)
    {
        if (root is { } value && value.TryGetProperty("permissions", out JsonElement permissions)
                              && permissions.ValueKind == JsonValueKind.Object
                              && permissions.TryGetProperty("disableBypassPermissionsMode", out JsonElement flag)
                              && flag.ValueKind == JsonValueKind.String)
        {
            // Matching ignores case, so "Disable" counts; a boolean true or any other kind does
            // not.
            return string.Equals(flag.GetString(), "disable", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// The label of the first settings file in <paramref name="workspaceRoot"/>'s merged view
    /// that disables autopilot (<see cref="DisablesBypass"/>), or null when none does.
    /// </summary>
    public static string? BypassPermissionsDisabledBy(string workspaceRoot, string? projectRoot = null,
        string? userSettingsFile = null)
    {
        // The first file in merge order wins, so a managed file is reported ahead of workspace and
        // user files. A file that cannot be read or parsed counts as not disabling.
        foreach (SettingsFileRef file in Files(workspaceRoot, projectRoot, userSettingsFile))
        {
            if (DisablesBypass(ReadRoot(file.Path).Root))
            {
                return file.Label;
            }
        }

        return null;
    }

    /// <summary>The one sentence a chat says when autopilot is ruled out, naming where
    /// the ruling comes from.</summary>
    public static string AutopilotDisabledMessage(string disabledBy)
        => $"Autopilot is turned off by {disabledBy} (permissions.disableBypassPermissionsMode is \"disable\").";

    /// <summary>
    /// Every array entry under the allow-list keys (<see cref="AllowListKeys"/>) in one settings
    /// file, each prefixed with its key (<c>"allowedMcpServers: name"</c>).
    /// </summary>
    public static IEnumerable<string> AllowListEntries(JsonElement? root)
    {
        if (root is not { } value)
        {
            yield break;
        }

        foreach (string key in AllowListKeys)
        {
            if (!value.TryGetProperty(key, out JsonElement array) || array.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (JsonElement element in array.EnumerateArray())
            {
                // Strings appear unquoted and any other kind as raw JSON. A number 5 gives
                // "allowedMcpServers: 5", and an object gives its JSON text.
                yield return key + ": " + (element.ValueKind == JsonValueKind.String
                    ? element.GetString()
                    : element.GetRawText());
            }
        }
    }

    /// <summary>
    /// Combines per-file allow-list entries by concatenating them across files. Entries from files
    /// that need trust count only when the workspace is trusted; they are returned alone only when
    /// no other file contributed. The result is null when no file contributed anything.
    /// </summary>
    public static List<T>? CombineAllowList<T>(
        IEnumerable<(SettingsFileRef File, IReadOnlyList<T>? Entries)> perFile, bool workspaceTrusted)
    {
        List<T>? allowed = null;
        List<T>? waiting = null;
        foreach ((SettingsFileRef file, IReadOnlyList<T>? entries) in perFile)
        {
            // Null means the file declared nothing, which is distinct from an empty list.
            if (entries is null)
            {
                continue;
            }

            if (file.NeedsTrust && !workspaceTrusted)
            {
                (waiting ??= new List<T>()).AddRange(entries);
            }
            else
            {
                (allowed ??= new List<T>()).AddRange(entries);
            }
        }

        // An empty but non-null list from a file that needs no trust still counts as a
        // contribution. For example, a user file with [] and an untrusted project file with ["a"]
        // yield an empty list, not ["a"].
        return allowed ?? waiting;
    }

    /// <summary>
    /// The resolved directories a settings file declares under <c>permissions.additionalDirectories</c>,
    /// relative entries resolved against <paramref name="relativeTo"/>. Entries that are not
    /// non-empty strings, or that do not resolve, are skipped.
    /// </summary>
    public static IReadOnlyList<string> AdditionalDirectories(JsonElement? root, string relativeTo)
    {
        if (root is not { } value || !value.TryGetProperty("permissions", out JsonElement permissions)
                                  || permissions.ValueKind != JsonValueKind.Object
                                  || !permissions.TryGetProperty("additionalDirectories", out JsonElement array)
                                  || array.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        List<string> resolved = new();
        foreach (JsonElement element in array.EnumerateArray())
        {
            // Whitespace-only strings pass this check but are dropped by ResolveDirectory after
            // trimming.
            if (element.ValueKind != JsonValueKind.String || element.GetString() is not { Length: > 0 } text)
            {
                continue;
            }

            if (ResolveDirectory(text, relativeTo) is { } path)
            {
                resolved.Add(path);
            }
        }

        return resolved;
    }

    /// <summary>One declared entry resolved to an absolute directory: a leading <c>~</c> is the
    /// user's home, other relative spellings resolve against <paramref name="relativeTo"/>. Null
    /// when the entry is empty or cannot be resolved.</summary>
    public static string? ResolveDirectory(string text, string relativeTo)
    {
        string entry = text.Trim();
        if (entry.Length == 0)
        {
            return null;
        }

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Only "~" alone or "~" followed by a separator is expanded; "~name" resolves as an
        // ordinary relative path.
        if (entry == "~")
        {
            entry = home;
        }
        else if (entry.StartsWith("~/", StringComparison.Ordinal) || entry.StartsWith("~\\", StringComparison.Ordinal))
        {
            entry = Path.Combine(home, entry[2..]);
        }

        try
        {
            // GetFullPath folds "." and ".." segments, and the trailing separator is removed while
            // a bare root keeps its own. For example, relativeTo "/w" with "sub/../x/" gives
            // "/w/x".
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(
                Path.IsPathRooted(entry) ? entry : Path.Combine(relativeTo, entry)));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
