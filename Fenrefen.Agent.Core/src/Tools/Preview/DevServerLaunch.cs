namespace Fenrefen.Agent.Core.Tools.Preview;

/// <summary>
/// How to start a dev server for a project.
/// </summary>
/// <param name="Name">The server's key.</param>
/// <param name="Executable">What to start.</param>
/// <param name="Arguments">The executable's arguments.</param>
/// <param name="WorkingDirectory">Where to start it.</param>
/// <param name="Environment">Extra environment variables.</param>
/// <param name="Port">The port it is expected to listen on.</param>
public sealed record DevServerLaunch(
    string Name,
    string Executable,
    System.Collections.Generic.IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    System.Collections.Generic.IReadOnlyDictionary<string, string> Environment,
    int Port);
