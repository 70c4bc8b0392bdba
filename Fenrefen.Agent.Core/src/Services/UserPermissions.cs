namespace Fenrefen.Agent.Core.Services;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Which way a permission rule decides: allow, deny or ask.</summary>
public enum PermissionRuleKind { Allow, Deny, Ask }

/// <summary>
/// A null Pattern covers the whole tool, and CoversPath is then always false. A path matching any
/// Except pattern falls outside the rule even when Pattern matches it. A null or empty Except
/// excludes nothing.
/// </summary>
public sealed record PermissionRule(PermissionRuleKind Kind, string Tool, string? Pattern, string Text, string Source)
{
    /// <summary>The file a persisted rule came from.</summary>
    public string Origin { get; init; } = "config.json";

    /// <summary>Which settings scope the rule's file belongs to.</summary>
    public SettingsScope Scope { get; init; } = SettingsScope.User;

    /// <summary>Patterns for paths this rule doesn't cover even though its Pattern does.</summary>
    public IReadOnlyList<string>? Except { get; init; }

    /// <summary>True when the rule has no argument: it decides for the whole tool.</summary>
    public bool CoversWholeTool => Pattern == null;

    /// <summary>True when this rule decides for the path <c>path</c>.</summary>
    internal bool CoversPath(string path, string workspaceRoot)
        => Pattern != null && PermissionRuleSet.PathMatches(Pattern, path, workspaceRoot)
           && !(Except?.Any(e => PermissionRuleSet.PathMatches(e, path, workspaceRoot)) ?? false);
}
