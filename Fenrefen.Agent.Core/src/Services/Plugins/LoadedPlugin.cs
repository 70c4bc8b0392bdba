namespace Fenrefen.Agent.Core.Services.Plugins;

/// <summary>A plugin known to a session; <see cref="DataDir"/> is the directory it keeps its data in.</summary>
public sealed record LoadedPlugin(string Id, string Name, string Root, PluginManifest Manifest)
{
    /// <summary>
    /// Follows the Id, so renaming the plugin keeps its data.
    /// </summary>
    public string DataDir => PluginStore.DataDir(Id);
}
