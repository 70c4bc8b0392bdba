using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Picks, from the client notices file, the notices and switches meant for one product and
/// version: a scope names the products it is for (all when it names none) and the versions from
/// <see cref="IClientNoticeScope.From"/> up to, not including, <see cref="IClientNoticeScope.Below"/>.
/// </summary>
public static class ClientNoticeMatcher
{
    /// <summary>The newest file layout this client reads.</summary>
    private const int SchemaVersion = 1;

    /// <summary>
    /// The file with the entries a client can act on: null for no file or a newer layout; null
    /// lists become empty, entries without an id are dropped, and unknown severities read as info.
    /// </summary>
    public static ClientNoticesFile? Sanitize(ClientNoticesFile? file)
    {
        if (file is null || file.SchemaVersion > SchemaVersion)
        {
            return null;
        }

        file.Notices = (file.Notices ?? []).Where(n => n is not null && !string.IsNullOrWhiteSpace(n.Id)).ToList();
        foreach (var notice in file.Notices)
        {
            notice.Message ??= "";
            if (notice.Severity is not ("info" or "warning" or "critical"))
            {
                notice.Severity = "info";
            }
        }

        file.Switches = (file.Switches ?? [])
            .Where(s => s is not null && !string.IsNullOrWhiteSpace(s.Id) && !string.IsNullOrWhiteSpace(s.Feature))
            .ToList();
        return file;
    }

    public static (IReadOnlyList<ClientNotice> Notices, IReadOnlyList<ClientSwitch> Switches) Match(
        ClientNoticesFile? file, string product, string version)
    {
        if (file is null)
        {
            return ([], []);
        }

        return ((file.Notices ?? []).Where(n => n is not null && Applies(n, product, version)).ToList(),
            (file.Switches ?? []).Where(s => s is not null && Applies(s, product, version)).ToList());
    }

    private static bool Applies(IClientNoticeScope scope, string product, string version)
    {
        if (scope.Products is { Count: > 0 } products
            && !products.Any(p => string.Equals(p?.Trim(), product, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // A bound that doesn't parse, or a version that doesn't, leaves that bound unchecked.
        var current = Parse(version);
        if (current is null)
        {
            return true;
        }

        if (Parse(scope.From) is { } from && current < from)
        {
            return false;
        }

        return Parse(scope.Below) is not { } below || current < below;
    }

    /// <summary>"1.2.3", "v1.2", "1.2.3-beta+abc": the numeric part, missing parts as 0.</summary>
    private static Version? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var core = text.Trim().TrimStart('v', 'V').Split('-', '+')[0];
        var parts = core.Split('.');
        if (parts.Length is < 1 or > 4)
        {
            return null;
        }

        var numbers = new int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], out numbers[i]) || numbers[i] < 0)
            {
                return null;
            }
        }

        return new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
    }
}
