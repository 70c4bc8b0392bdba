using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// The "env" variables of the settings files, put on the commands the agent and the hooks start, and
/// the line that tells the model what machine and shell its commands run on. A session registers the
/// environment it loaded (with the folder's variables when they were trusted) through <see cref="Use"/>;
/// a workspace nobody registered gets the user and managed variables only.
/// </summary>
public static class CommandEnvironment
{
    private static readonly ConcurrentDictionary<string, SettingsEnvironment> Registered = new(PathSafety.PathComparer);

    /// <summary>The environment a session loaded for a workspace, from then on used for its commands.</summary>
    public static void Use(string workspaceRoot, SettingsEnvironment environment) =>
        Registered[Path.GetFullPath(workspaceRoot)] = environment;

    /// <summary>
    /// Puts the settings variables on a start info. Without <paramref name="includeWorkspace"/> only the
    /// user's and the managed ones, never a folder's (a hook from outside the folder isn't the folder's to steer).
    /// </summary>
    public static void ApplySettingsVariables(ProcessStartInfo startInfo, string workspaceRoot, bool includeWorkspace = true)
    {
        var environment = For(workspaceRoot);
        // The folder's own variables may have reached this process (SettingsEnvironment.ApplyToProcess):
        // without them, those names go back to the user's value or away.
        if (!includeWorkspace)
            foreach (var variable in environment.Workspace.Where(v => !environment.User.ContainsKey(v.Name)))
                startInfo.Environment.Remove(variable.Name);
        foreach (var (name, value) in includeWorkspace ? environment.Variables : environment.User)
            startInfo.Environment[name] = value;
    }

    /// <summary>All the settings variables for the workspace's commands; null when there are none.</summary>
    public static IReadOnlyDictionary<string, string>? SettingsVariablesFor(string workspaceRoot)
    {
        var variables = For(workspaceRoot).Variables;
        return variables.Count > 0 ? variables : null;
    }

    /// <summary>The machine the commands run on, for the model: system, shell and folder, and which variables the settings set.</summary>
    public static string Describe(string? workspaceRoot)
    {
        var system = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsLinux() ? "Linux" : RuntimeInformation.OSDescription;
        var shell = OperatingSystem.IsWindows()
            ? (RunCommandTool.IsOnPath("pwsh") ? "PowerShell 7 (pwsh)" : "Windows PowerShell")
            : "/bin/sh";
        var text = $"Commands run on {system} ({RuntimeInformation.OSArchitecture}) through {shell}";
        if (!string.IsNullOrWhiteSpace(workspaceRoot))
        {
            text += $", in {workspaceRoot}";
            if (SettingsVariablesFor(workspaceRoot) is { } variables)
                text += $"; the settings set {string.Join(", ", variables.Keys.Order(StringComparer.Ordinal))}";
        }
        return text + ".";
    }

    private static SettingsEnvironment For(string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot)) return SettingsEnvironment.Empty;
        return Registered.TryGetValue(Path.GetFullPath(workspaceRoot), out var environment)
            ? environment
            : SettingsEnvironment.Load(workspaceRoot, []);
    }
}
