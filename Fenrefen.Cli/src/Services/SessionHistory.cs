namespace Fenrefen.Cli.Services;


using Fenrefen.Agent.Core.Services;

/// <summary>
/// Lists and formats saved sessions for <c>--resume</c>, <c>fenrefen history</c>, and <c>--continue</c>.
/// </summary>
internal static class SessionHistory
{
    /// <summary>Saved sessions for a workspace, most recently used first.</summary>
    public static List<SessionData> ForWorkspace(string workspaceRoot)
    {
        // Both sides go through Normalize, so case and trailing separators don't split one
        // workspace. The filter keeps the order SessionStore.List returns.
        var root = Normalize(workspaceRoot);
        return SessionStore.List()
            .Where(s => s.WorkspaceRoot is not null && Normalize(s.WorkspaceRoot) == root)
            .ToList();
    }

    /// <summary>The most recently used saved session for a workspace, or null.</summary>
    public static SessionData? MostRecentFor(string workspaceRoot)
        => ForWorkspace(workspaceRoot).FirstOrDefault();

    /// <summary>One-line summary for the resume picker: age, title, turn count.</summary>
    public static string Describe(SessionData session)
    {
        // Only user messages count as turns, so a reply or tool message adds none.
        var turns = session.History.Count(m => m.Role == "user");
        var title = string.IsNullOrWhiteSpace(session.Title) ? "(untitled)" : session.Title!;
        if (title.Length > 60)
            title = title[..60] + "…";
        return $"{Ago(session.UpdatedAtUtc)}  {title}  ({turns} turn{(turns == 1 ? "" : "s")})";
    }

    private static string Ago(DateTime utc)
    {
        // Each relative form pads to nine characters so titles line up, and an unset time gets a
        // blank column. Example: 100 seconds ago gives "2 min ago".
        if (utc == default) return "         ";
        var delta = DateTime.UtcNow - utc;
        if (delta < TimeSpan.FromMinutes(1)) return "just now ";
        if (delta < TimeSpan.FromHours(1)) return $"{delta.TotalMinutes:0} min ago".PadRight(9);
        if (delta < TimeSpan.FromDays(1)) return $"{delta.TotalHours:0} h ago".PadRight(9);
        if (delta < TimeSpan.FromDays(30)) return $"{delta.TotalDays:0} d ago".PadRight(9);
        return utc.ToLocalTime().ToString("yyyy-MM-dd");
    }

    private static string Normalize(string path)
    {
        try
        {
            var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.ToLowerInvariant();
        }
        catch
        {
            return path;
        }
    }
}
