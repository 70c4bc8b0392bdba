using Fenrefen.Agent.Core.Services.Plugins;

namespace Fenrefen.Agent.Core.Tools.Lsp;

/// <summary>
/// Where language servers come from: the servers declared by plugins for the workspace, and those in the user's settings file.
/// </summary>
public static class LspConfigs
{
    // Replaces what is read from files for as long as it lives
    internal static Func<IReadOnlyList<LspServerConfig>>? Override { get; }

    /// <returns>the servers declared by plugins for the workspace, followed by those configured in the user's settings file.</returns>
    public static IReadOnlyList<LspServerConfig> Load(string? workspaceRoot)
    {
        // The override replaces both sources.
        if (Override is { } forTests) return forTests();
        var problems = new List<string>();
        var configs = new List<LspServerConfig>();
        // Plugin servers come before those from the settings file, and the order is kept.
        configs.AddRange(PluginRegistry.LspServers(workspaceRoot, problems));
        configs.AddRange(LspServerConfig.FromSettingsFile(Services.HookSet.UserSettingsFile, problems));
        return configs;
    }
}
