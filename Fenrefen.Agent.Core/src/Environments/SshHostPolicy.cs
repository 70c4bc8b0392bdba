using System.Text.Json;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Environments;

/// <summary>
/// The organization's managed rule on which SSH hosts an environment may use (<c>allowedSshHosts</c>: host
/// names, <c>*</c> wildcards allowed). Without the key every host may be used.
/// </summary>
public sealed class SshHostPolicy
{
    private static readonly SshHostPolicy None = new(null, null);
    private readonly IReadOnlyList<string>? _allowed;
    private readonly string? _source;

    private SshHostPolicy(IReadOnlyList<string>? allowed, string? source)
    {
        _allowed = allowed;
        _source = source;
    }

    /// <summary>Managed settings are read again on every access.</summary>
    public static SshHostPolicy Current => From(ManagedSettings.Read());

    public static SshHostPolicy From(ManagedSettings managed)
    {
        if (managed.Get("allowedSshHosts") is not { } setting) return None;
        // A value that isn't a list fails closed: no host is allowed until it's fixed.
        var hosts = setting.Value.ValueKind == JsonValueKind.Array
            ? setting.Value.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!.Trim()).Where(h => h.Length > 0).ToList()
            : [];
        return new SshHostPolicy(hosts, setting.Source);
    }

    public string? Describe() => _allowed is null
        ? null
        : $"SSH: environments connect only to {(_allowed.Count == 0 ? "no host" : string.Join(", ", _allowed))} (allowedSshHosts, {_source})";

    /// <summary>Why <paramref name="host"/> may not be used, or null when it may.</summary>
    public Task<string?> WhyBlockedAsync(string host, string program, IReadOnlyList<string> options, CancellationToken ct)
    {
        if (_allowed is null || _allowed.Any(pattern => McpServerPolicy.Glob(pattern, host, ignoreCase: true)))
            return Task.FromResult<string?>(null);
        return Task.FromResult<string?>($"{host} isn't one of the SSH hosts your organization allows ({_source}).");
    }
}
