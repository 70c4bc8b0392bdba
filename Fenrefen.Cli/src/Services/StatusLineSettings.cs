namespace Fenrefen.Cli.Services;

using System.Text.Json;

using Fenrefen.Agent.Core.Services;

/// <summary>
/// A status line command read from the <c>statusLine</c> settings key, with its padding,
/// optional refresh interval, and the settings file it came from.
/// </summary>
internal sealed record StatusLineConfig(
    string Command,
    int Padding,
    int? RefreshSeconds,
    string SourceFile);

/// <summary>
/// Settings-based status line configuration, including the workspace-trust gate: project-shared
/// settings files need a trusted workspace, since the command is a shell snippet.
/// </summary>
internal static class StatusLineSettings
{
    public const string SettingKey = "statusLine";

    /// <summary>
    /// The effective status line command. Last non-null value in the merge order wins, so a
    /// later settings file overrides an earlier one. <paramref name="onlyManaged"/>
    /// restricts the lookup to managed settings files;
    /// <paramref name="disabled"/> suppresses any value.
    /// </summary>
    public static StatusLineConfig? Load(string? workspaceRoot, string projectRoot, bool workspaceTrusted,
        bool onlyManaged = false, bool disabled = false)
    {
        if (disabled) return null;
        var comparer = StringComparer.OrdinalIgnoreCase;
        // With no workspace root nothing counts as project-shared, so the trust gate skips no
        // file.
        var project = string.IsNullOrWhiteSpace(workspaceRoot)
            ? new HashSet<string>(comparer)
            : new HashSet<string>(HookSet.WorkspaceSettingsFiles(workspaceRoot, projectRoot), comparer);
        var managed = new HashSet<string>(SettingsScopes.ManagedFiles(), comparer);

        StatusLineConfig? result = null;
        // Files arrive in merge order. A file with no usable statusLine leaves an earlier result
        // in place instead of clearing it.
        foreach (var file in OutputStyles.SettingsFiles(workspaceRoot, projectRoot))
        {
            // The managed-only filter runs before the trust gate, and either one drops a file
            // without reading it.
            if (onlyManaged && !managed.Contains(file))
                continue;
            if (!workspaceTrusted && project.Contains(file))
                continue;
            var fromFile = Read(file);
            if (fromFile is not null)
                result = fromFile;
        }

        return result;
    }

    internal static StatusLineConfig? Read(string file)
    {
        var (root, _) = SettingsScopes.ReadRoot(file);
        if (root is not { ValueKind: JsonValueKind.Object } doc
            || !doc.TryGetProperty(SettingKey, out var spec)
            || spec.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A missing type is accepted, but a present one must be the string "command".
        if (spec.TryGetProperty("type", out var type)
            && (type.ValueKind != JsonValueKind.String || type.GetString() != "command"))
        {
            return null;
        }

        if (!spec.TryGetProperty("command", out var command)
            || command.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(command.GetString()))
        {
            return null;
        }

        // Padding is clamped to 0..40, so 55 gives 40 and -3 gives 0. A non-integer such as 2.5
        // gives 0.
        var padding = spec.TryGetProperty("padding", out var paddingElem)
                      && paddingElem.ValueKind == JsonValueKind.Number
                      && paddingElem.TryGetInt32(out var pad)
            ? Math.Clamp(pad, 0, 40)
            : 0;
        // An interval below one second becomes 1, and an absent or non-integer value leaves it
        // null.
        int? refresh = spec.TryGetProperty("refreshInterval", out var refreshElem)
                       && refreshElem.ValueKind == JsonValueKind.Number
                       && refreshElem.TryGetInt32(out var seconds)
            ? Math.Max(1, seconds)
            : null;
        return new StatusLineConfig(command.GetString()!, padding, refresh, file);
    }
}
