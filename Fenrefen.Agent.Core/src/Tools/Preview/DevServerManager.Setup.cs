namespace Fenrefen.Agent.Core.Tools.Preview;

public sealed partial class DevServerManager
{
    /// <summary>A manager for one project's servers, started through <paramref name="factory"/>, ports checked through <paramref name="ports"/>.</summary>
    public DevServerManager(IDevServerProcessFactory factory, IPortProbe ports, string projectRoot)
    {
        _factory = factory;
        _ports = ports;
        ProjectRoot = Path.GetFullPath(projectRoot);
    }

    /// <summary>Raised when a server starts, stops, fails or prints, so a panel can repaint.</summary>
    public event Action? Changed;

    /// <summary>The folder whose .agent/launch.json the servers come from.</summary>
    public string ProjectRoot { get; }

    /// <summary>
    /// preview_start runs a command, so it asks first when the call comes from outside this project (a
    /// subagent's checkout, another folder); the trusted launch.json is the project's own consent.
    /// Stopping, reading logs and listing never ask.
    /// </summary>
    public bool NeedsConfirmation(string toolName, string? workspaceRoot) =>
        toolName == "preview_start" && (workspaceRoot is null || !PathSafety.IsWithin(ProjectRoot, workspaceRoot));
}
