using System.Linq;
using System.Text.RegularExpressions;

namespace Fenrefen.Agent.Core.Services;

/// <summary>One discovered skill.</summary>
public sealed record WorkspaceSkill(
    string Name,
    string Description,
    string Path,      // relative to the workspace it was found in, e.g. ".fenrefen/skills/git-hygiene/SKILL.md", or
                      // (outside one) "~/.fenrefen/skills/git-hygiene/SKILL.md"
    string Folder,
    string Source)    // the skills dir it came from, e.g. ".fenrefen/skills" or "~/.agents/skills"
{
    /// <summary>Filler a plugin's skill text goes through; null for skills that don't come from a plugin.</summary>
    public System.Func<string, string>? Fill { get; init; }
}

public static class WorkspaceSkills
{
    /// <summary>
    /// Read fresh on every Discover call rather than fixed at startup.
    /// </summary>
    internal static System.Func<System.Collections.Generic.IReadOnlyList<(string Folder, string RelativePath)>> UserSkillDirs { get; }
        = DefaultUserSkillDirs;

    private static System.Collections.Generic.IReadOnlyList<(string Folder, string RelativePath)> DefaultUserSkillDirs()
    {
        // Fenrefen's own dir first, the cross-tool agents convention second,
        // the global Claude dir last (the first one wins on a name clash).
        var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        return new[]
        {
            (System.IO.Path.Combine(AgentPaths.RootDir, "skills"), "~/" + AgentHost.RootDirName + "/skills"),
            (System.IO.Path.Combine(home, ".agents", "skills"), "~/.agents/skills"),
            (System.IO.Path.Combine(AgentPaths.ClaudeUserDir, "skills"), "~/.claude/skills")
        };
    }

    public static System.Collections.Generic.IReadOnlyList<WorkspaceSkill> Discover(string workspaceRoot)
    {
        // When the policy locks "skills", workspace and user skills are skipped entirely and only
        // plugin skills are listed.
        var all = Fenrefen.Agent.Core.Services.Plugins.PluginPolicy.Current.Locks("skills")
            ? new System.Collections.Generic.List<WorkspaceSkill>()
            : Discover(workspaceRoot, UserSkillDirs()).ToList();
        // Seeded with the workspace/user names. A plugin skill clashes only when its prefixed name
        // equals one of them.
        var seen = all.Select(s => s.Name).ToHashSet(System.StringComparer.Ordinal);
        // Plugin tier after the workspace/user tiers — the user's own copy wins a name clash.
        foreach (var (root, dir, prefix, rootIsSkill, fill) in Fenrefen.Agent.Core.Services.Plugins.PluginRegistry.SkillRoots())
        {
            // The cap is checked once per plugin root, so all skills inside one root are still
            // added.
            if (all.Count >= 200)
            {
                break;
            }

            System.Collections.Generic.IEnumerable<string> subs;
            try
            {
                // A root that is itself a skill is read as one folder. Otherwise each subfolder is
                // a candidate, in ordinal order so the first-wins rule is deterministic.
                if (!rootIsSkill)
                {
                    // ToList materialises the listing inside the try. A lazy enumeration would
                    // throw its IO errors in the foreach below, past these catches.
                    subs = !System.IO.Directory.Exists(root) ? System.Array.Empty<string>() : System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.IO.Directory.EnumerateDirectories(root), d => d, System.StringComparer.Ordinal));
                }
                else
                {
                    subs = new[] { root };
                }
            }
            catch (System.IO.IOException)
            {
                continue;
            }
            catch (System.UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var folder in subs)
            {
                // The folder == name rule is waived when the root itself is the skill, since that
                // folder's name is not the skill's own.
                var skill = TryRead(folder, dir, null, nameMatchesFolder: !rootIsSkill);
                if (skill is null)
                {
                    continue;
                }
                // Name, Path and Fill go together: on a name clash the first one wins whole.
                var cand = skill with { Name = prefix + skill.Name, Path = dir + "/" + skill.Name + "/SKILL.md", Fill = fill };
                if (seen.Add(cand.Name))
                {
                    all.Add(cand);
                }
            }
        }

        return all.OrderBy(s => s.Name, System.StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Tier order is workspace .fenrefen, .agents, .claude, then the user dirs. The first tier
    /// holding a name keeps it. A blank workspaceRoot skips the workspace tiers.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<WorkspaceSkill> Discover(string workspaceRoot, System.Collections.Generic.IReadOnlyList<(string Folder, string RelativePath)> userDirs)
    {
        var tiers = new System.Collections.Generic.List<(string Folder, string Dir, string? RootLabel)>();
        if (!string.IsNullOrWhiteSpace(workspaceRoot))
        {
            foreach (var dir in new[] { ".fenrefen", ".agents", ".claude" })
            {
                // The workspace root becomes the base for a relative path like
                // ".fenrefen/skills/x/SKILL.md".
                tiers.Add((System.IO.Path.Combine(workspaceRoot, dir, "skills"), dir + "/skills", workspaceRoot));
            }
        }
        foreach (var (folder, relativeDir) in userDirs)
        {
            tiers.Add((folder, relativeDir, null));
        }

        var found = new System.Collections.Generic.Dictionary<string, WorkspaceSkill>(System.StringComparer.Ordinal);
        foreach (var (tierFolder, tierDir, root) in tiers)
        {
            // Counts distinct names kept, not folders scanned.
            if (found.Count >= 200) // cap against accidentally scanning your home full of skills
            {
                break;
            }
            if (!System.IO.Directory.Exists(tierFolder))
            {
                continue;
            }

            System.Collections.Generic.List<string> subdirs;
            try
            {
                // Ordinal sort makes the duplicate that wins independent of filesystem order.
                // ToList keeps enumeration errors inside the try.
                subdirs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.IO.Directory.EnumerateDirectories(tierFolder), d => d, System.StringComparer.Ordinal));
            }
            catch (System.IO.IOException)
            {
                continue;
            }
            catch (System.UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var folder in subdirs)
            {
                if (found.Count >= 200)
                {
                    break;
                }
                // Folder and `name` must match (the spec's rule).
                var skill = TryRead(folder, tierDir, root);
                if (skill is not null && !found.ContainsKey(skill.Name))
                {
                    found[skill.Name] = skill;
                }
            }
        }

        return found.Values.OrderBy(s => s.Name, System.StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Lowercase letters and digits in hyphen-separated runs. "git-hygiene" passes, while
    /// "Git_Hygiene", "-x" and "a--b" fail.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NamePattern =
        new(@"^[a-z0-9]+(-[a-z0-9]+)*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <param name="nameMatchesFolder">The spec's folder == name rule.</param>
    private static WorkspaceSkill? TryRead(string folder, string sourceLabel, string? relativeTo, bool nameMatchesFolder = true)
    {
        try
        {
            var skillFile = System.IO.Path.Combine(folder, "SKILL.md");
            var info = new System.IO.FileInfo(skillFile);
            // Files over 65,536 bytes are rejected before being read.
            if (!info.Exists || info.Length > 64 * 1024)
            {
                return null;
            }

            // BOM stripped and CRLF folded to LF, so the "---\n" fence checks hold for
            // Windows-edited files.
            var text = System.IO.File.ReadAllText(skillFile).TrimStart('\uFEFF').Replace("\r\n", "\n");
            if (!TryReadFrontmatter(text, out var fields))
            {
                return null;
            }

            fields.TryGetValue("name", out var rawName);
            fields.TryGetValue("description", out var rawDescription);
            // A missing key becomes empty and is rejected below.
            var name = rawName?.Trim() ?? string.Empty;
            var description = rawDescription?.Trim() ?? string.Empty;
            var dirName = System.IO.Path.GetFileName(folder);
            if (name.Length == 0 || name.Length > 64 || !NamePattern.IsMatch(name))
            {
                return null; // a model sends this back as an argument/resource id — no sloppy names
            }
            if (nameMatchesFolder && !string.Equals(name, dirName, System.StringComparison.Ordinal))
            {
                return null;
            }
            if (description.Length == 0)
            {
                return null;
            }
            // Cap at 1024 characters.
            if (description.Length > 1024)
            {
                description = description.Substring(0, 1024);
            }

            // User-level skills get a path under their source label; inside a workspace the path stays relative.
            var path = relativeTo is null
                ? sourceLabel + "/" + dirName + "/SKILL.md"
                : System.IO.Path.GetRelativePath(relativeTo, skillFile).Replace('\\', '/');
            return new WorkspaceSkill(name, description, path, folder, sourceLabel);
        }
        catch (System.IO.IOException)
        {
            return null;
        }
        catch (System.UnauthorizedAccessException)
        {
            return null;
        }
        catch (System.Text.DecoderFallbackException)
        {
            return null; // not UTF-8 — none of our business
        }
    }

    /// <summary>Everything after the closing fence — what gets rendered when the skill is called. The whole text
    /// if there is no frontmatter.</summary>
    public static string Body(string skillMarkdown)
    {
        // Null is treated as empty, with the same BOM/CRLF normalisation as TryRead.
        var text = (skillMarkdown ?? string.Empty).TrimStart('\uFEFF').Replace("\r\n", "\n");
        if (!text.StartsWith("---\n", System.StringComparison.Ordinal))
        {
            return text;
        }

        var end = text.IndexOf("\n---", 4, System.StringComparison.Ordinal);
        if (end < 0)
        {
            return text;
        }

        // end + 4 skips "\n---" to the end of the fence line. With no newline after it, the body
        // is empty. Blank lines right after the fence are dropped.
        var afterFence = text.IndexOf('\n', end + 4);
        return afterFence < 0 ? string.Empty : text[(afterFence + 1)..].TrimStart('\n');
    }

    /// <summary>
    /// Reads the leading `---` … `---` block: top-level `key: value` pairs. Folded (`>`), literal
    /// (`|`) and quoted scalars, including continuation lines. Not a full YAML parser.
    /// </summary>
    internal static bool TryReadFrontmatter(string text, out System.Collections.Generic.Dictionary<string, string> fields)
    {
        fields = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        if (!text.StartsWith("---\n", System.StringComparison.Ordinal))
        {
            return false;
        }

        // Searching from 3 finds an empty block. "---\n---\nbody" gives close = 3, and Max(0, 3 -
        // 4) = 0 below, so there are no fields but the parse still succeeds.
        var close = text.IndexOf("\n---", 3, System.StringComparison.Ordinal);
        if (close < 0)
        {
            return false;
        }

        var lines = text.Substring(4, System.Math.Max(0, close - 4)).Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.Length == 0 || line[0] == ' ' || line[0] == '\t' || line.TrimStart().StartsWith('#'))
            {
                continue; // continuation of the previous key, or a comment
            }

            var colon = line.IndexOf(':');
            // Splits at the first colon: "description: a: b" yields value "a: b". A line starting
            // with ':' is skipped.
            if (colon <= 0)
            {
                continue;
            }

            var key = line.Substring(0, colon).Trim();
            var value = line.Substring(colon + 1).Trim();
            // Chomping indicators are accepted but not honoured, and only folded versus literal
            // matters.
            var blockScalar = value is "|" or ">" or "|-" or ">-" or "|+" or ">+";
            if (blockScalar)
            {
                var folded = value[0] == '>';
                var parts = new System.Collections.Generic.List<string>();
                // Takes following empty or indented lines. Each is trimmed, so inner indentation
                // is lost. "description: >" then "  one", "  two" gives "one two".
                while (i + 1 < lines.Length && (lines[i + 1].Length == 0 || lines[i + 1][0] == ' ' || lines[i + 1][0] == '\t'))
                {
                    parts.Add(lines[++i].Trim());
                }

                value = folded ? string.Join(" ", parts.Where(p => p.Length > 0)) : string.Join("\n", parts).Trim('\n');
            }
            else if (value.Length >= 2 && ((value[0] == '"' && value[value.Length - 1] == '"') || (value[0] == '\'' && value[value.Length - 1] == '\'')))
            {
                // Double quotes unescape only \", \n and \\. Single quotes only turn '' into '.
                value = value[0] == '"'
                    ? value[1..^1].Replace("\\\"", "\"").Replace("\\n", "\n").Replace("\\\\", "\\")
                    : value[1..^1].Replace("''", "'");
            }
            else
            {
                // An indented line not starting with '-' continues a plain value, joined by a
                // space. An empty line ends it.
                while (i + 1 < lines.Length && lines[i + 1].Length > 0 && (lines[i + 1][0] == ' ' || lines[i + 1][0] == '\t') && !lines[i + 1].TrimStart().StartsWith('-'))
                {
                    value += " " + lines[++i].Trim();
                }
            }

            // A repeated key keeps its last value.
            fields[key] = value;
        }

        return true;
    }
}
