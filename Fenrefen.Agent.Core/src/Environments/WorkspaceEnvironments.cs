using System.Collections.Concurrent;
using System.Diagnostics;

namespace Fenrefen.Agent.Core.Environments;

/// <summary>
/// Which remote environment (WSL, SSH) a workspace folder lives in. A chat registers its folder once it
/// has connected; during a turn <see cref="Use"/> makes the chat's environment the one every tool sees.
/// </summary>
public static class WorkspaceEnvironments
{
    private static readonly ConcurrentDictionary<string, RemoteEnvironment> _registered = new(StringComparer.Ordinal);
    private static readonly AsyncLocal<RemoteEnvironment?> _current = new();

    /// <summary>
    /// The environment <paramref name="workspaceRoot"/> lives in; null for this machine. Where folders of
    /// several environments hold the path, the one in <see cref="Use"/> wins; a path outside every
    /// registered folder (the user's own settings and instructions) stays on this machine.
    /// </summary>
    public static RemoteEnvironment? For(string? workspaceRoot)
    {
        if (string.IsNullOrEmpty(workspaceRoot)) return null;
        var path = PosixPath.Normalize(workspaceRoot);
        RemoteEnvironment? found = null;
        foreach (var (root, environment) in _registered)
        {
            if (!PosixPath.IsWithin(root, path)) continue;
            if (ReferenceEquals(environment, _current.Value)) return environment;
            found ??= environment;
        }
        return found;
    }

    /// <summary>Makes <paramref name="environment"/> the one seen by this flow until the scope is disposed.</summary>
    public static IDisposable Use(RemoteEnvironment? environment)
    {
        var previous = _current.Value;
        _current.Value = environment;
        return new Scope(() => _current.Value = previous);
    }

    /// <summary>Why <paramref name="root"/> can't be registered for <paramref name="environment"/>; null when it can.</summary>
    public static string? WhyNotRegistrable(string root, RemoteEnvironment environment) =>
        _registered.TryGetValue(PosixPath.Normalize(root), out var other) && !ReferenceEquals(other, environment)
            ? $"{root} is already open in {other.DisplayName}."
            : null;

    public static void Register(string root, RemoteEnvironment environment) => _registered[PosixPath.Normalize(root)] = environment;

    public static bool IsRegistered(RemoteEnvironment environment, string? workspaceRoot) =>
        workspaceRoot is not null && _registered.TryGetValue(PosixPath.Normalize(workspaceRoot), out var registered)
        && ReferenceEquals(registered, environment);

    /// <summary>
    /// The command that runs <paramref name="program"/> in the remote environment of <paramref name="workingDirectory"/>;
    /// null when that folder is on this machine.
    /// </summary>
    public static ProcessStartInfo? RemoteStartInfo(string workingDirectory, string program, IEnumerable<string> args)
    {
        if (For(workingDirectory) is not { } remote) return null;
        var command = string.Join(' ', new[] { program }.Concat(args).Select(PosixPath.Quote));
        return remote.ShellCommand(command, PosixPath.Normalize(workingDirectory));
    }

    private sealed class Scope(Action end) : IDisposable
    {
        public void Dispose() => end();
    }
}
