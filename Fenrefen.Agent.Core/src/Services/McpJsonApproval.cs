using System.Text.Json;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Which servers from a project's MCP configuration may start. It holds three things, each
/// gathered from the settings scopes: the servers explicitly enabled, the servers explicitly
/// disabled, and whether every project server is enabled.
///
/// A disable always wins. A grant (an enabled name or the enable-all flag) only counts when
/// it comes from a settings file that does not need folder trust.
/// </summary>
public sealed record McpJsonApproval(
    IReadOnlySet<string> Enabled,
    IReadOnlySet<string> Disabled,
    bool EnableAll)
{
    /// <summary>Nothing approved and nothing rejected.</summary>
    public static readonly McpJsonApproval None =
        new(new HashSet<string>(), new HashSet<string>(), EnableAll: false);

    /// <summary>
    /// Gathers from <strong>every settings scope</strong> (<see cref="SettingsScopes"/>).
    /// <c>disabledMcpjsonServers</c> is read from every scope that has a readable file.
    ///
    /// <c>enabledMcpjsonServers</c> and <c>enableAllProjectMcpServers</c> are GRANTS, and a
    /// grant found in a file that needs folder trust is dropped: a capability is never
    /// granted by a file whose trust is unknown.
    ///
    /// <paramref name="projectRoot"/> and <paramref name="userSettingsFile"/> are passed on to
    /// <see cref="SettingsScopes"/> as they are.
    /// </summary>
    public static McpJsonApproval Load(string workspaceRoot, string? projectRoot = null, string? userSettingsFile = null)
    {
        // Ordinal, so server names match case-sensitively: "Foo" and "foo" are separate entries in
        // both sets.
        var enabled = new HashSet<string>(StringComparer.Ordinal);
        var disabled = new HashSet<string>(StringComparer.Ordinal);
        var enableAll = false;

        foreach (var file in SettingsScopes.Files(workspaceRoot, projectRoot, userSettingsFile))
        {
            // The second value from ReadRoot is ignored, and a file with no readable root adds
            // nothing to any of the three results.
            var (root, _) = SettingsScopes.ReadRoot(file.Path);
            if (root is not { } r)
                continue;

            // ENFORCEMENT — union across every scope, because anyone who sets it means it.
            disabled.UnionWith(Strings(r, "disabledMcpjsonServers"));
            // The disable list is read before this check, so a file that needs trust can still
            // disable servers but can never grant one.
            if (file.NeedsTrust)
                continue;

            enabled.UnionWith(Strings(r, "enabledMcpjsonServers"));
            // Once any grant-eligible scope sets the flag, no later scope can clear it.
            enableAll |= SettingsScopes.Flag(r, "enableAllProjectMcpServers");
        }

        return new McpJsonApproval(enabled, disabled, enableAll);
    }

    /// <summary>
    /// A missing key or a non-array value yields nothing, and non-string elements are dropped. For
    /// example, ["a", 1, null] gives only "a".
    /// </summary>
    private static IEnumerable<string> Strings(JsonElement root, string key) =>
        root.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!)
            : [];

    /// <summary>
    /// Whether <paramref name="name"/> is allowed to start. The hard disable wins; otherwise
    /// the server starts when the folder is trusted, when all servers are enabled, or when
    /// it is named in <see cref="Enabled"/>.
    /// </summary>
    public bool Starts(string name, bool folderTrusted) =>
        !Disabled.Contains(name)
        && (folderTrusted || EnableAll || Enabled.Contains(name));
}
