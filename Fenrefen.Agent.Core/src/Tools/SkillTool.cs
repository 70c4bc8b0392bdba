namespace Fenrefen.Agent.Core.Tools;

using System.Text;
using System.Text.Json;
using Fenrefen.Agent.Core.Services;

/// <summary>
/// Reads a skill's instructions. Workspace skills live on disk beside SYSTEM.md: the folder name is the
/// skill's name, a skill is complete on its own (its SKILL.md carries its procedures), and the rest of
/// the folder holds the material SKILL.md points at. Given a skill's name, the main agent reads its
/// SKILL.md, or any file inside the skill folder.
/// </summary>
public static class SkillTool
{
    public static ToolSpec Spec() => ToolSpec.Create(
        name: "skill",
        description:
            "Read one of the skills listed in your instructions: its SKILL.md, or another file it " +
            "mentions. Call it before starting a task that matches a skill's description, then follow " +
            "what it says.",
        properties: new()
        {
            ["name"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "The skill's name, exactly as listed." },
            ["file"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "A file inside the skill, such as references/api.md. Omit for SKILL.md." }
        },
        required: new[] { "name" });

    /// <summary>
    /// Unparsable or non-object JSON gives a null name, which becomes "" so the label still renders
    /// as "Skill: ".
    /// </summary>
    public static string Describe(string argsJson)
    {
        var (name, file) = ReadArgs(argsJson);
        name ??= "";
        return string.IsNullOrWhiteSpace(file) ? $"Skill: {name}" : $"Skill: {name} · {file}";
    }

    public static string Execute(string argsJson, IReadOnlyList<WorkspaceSkill> skills)
    {
        var (name, file) = ReadArgs(argsJson);
        if (string.IsNullOrWhiteSpace(name))
            return "Error: 'name' is required: one of the skills listed in your instructions.";

        // Tolerate the old "workspace:" prefix the system prompt used to mark these skills with.
        var wanted = name!.StartsWith("workspace:", StringComparison.Ordinal)
            ? name["workspace:".Length..].Trim()
            : name;

        // The match is ordinal and case-sensitive, and uses the name with any "workspace:" prefix
        // removed.
        var skill = skills.FirstOrDefault(s =>
            string.Equals(s.Name, wanted, StringComparison.Ordinal));
        if (skill is null)
            return $"Error: there's no skill called '{name}'. Use one of the skills listed in your instructions.";

        // An empty 'file', or "SKILL.md" in any casing, gets the filled body plus the file
        // listing; any other path is returned raw, without Fill.
        if (string.IsNullOrWhiteSpace(file) || string.Equals(file.Trim(), "SKILL.md", StringComparison.OrdinalIgnoreCase))
            return ReadSkillMarkdown(skill);

        // A path that would leave the skill folder gets the same reply as a file that doesn't
        // exist.
        var path = ResolveInside(skill.Folder, file!);
        if (path is null || !File.Exists(path))
            return $"Error: skill '{wanted}' has no file '{file}'.";

        // Read with our own limits rather than routing through read_file: that tool is constrained to
        // the workspace being edited, and a skill lives in its own folder (e.g. ~/.fenrefen/...).
        byte[] bytes;
        try
        {
            // Size is checked before reading, so nothing over 262,144 bytes (256 KiB) is ever
            // loaded.
            if (new FileInfo(path).Length > 256 * 1024)
                return $"Error: '{file}' isn't a text file this tool can read.";
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"Error: skill '{wanted}' has no file '{file}'.";
        }

        if (Array.IndexOf(bytes, (byte)0) >= 0) // NUL byte: binary file.
            return $"Error: '{file}' isn't a text file this tool can read.";

        // The BOM is stripped after decoding, and CRLF becomes LF, so output is the same whichever
        // way the file was saved.
        var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF').Replace("\r\n", "\n");
        return $"File {file} of skill '{wanted}':\n\n{text}";
    }

    private static string ReadSkillMarkdown(WorkspaceSkill skill)
    {
        string raw;
        // An unreadable SKILL.md is reported as if the skill didn't exist.
        try { raw = File.ReadAllText(Path.Combine(skill.Folder, "SKILL.md")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"Error: there's no skill called '{skill.Name}'. Use one of the skills listed in your instructions.";
        }

        // Fill runs on the whole raw text, before WorkspaceSkills.Body and the trim.
        var body = skill.Fill is null ? raw : skill.Fill(raw); // resolve `{var}` references from SYSTEM.md

        var sb = new StringBuilder($"Skill '{skill.Name}' (from the workspace):\n\n")
            .Append(WorkspaceSkills.Body(body).Trim());

        // Tell the agent what else is in the folder. Without this it has no way to know anything beside
        // SKILL.md exists, and a skill's references are never consulted.
        var files = ListFiles(skill.Folder);
        if (files.Count > 0)
        {
            sb.Append("\n\nFiles in this skill: ").Append(string.Join(", ", files))
              .Append(". Read one with the skill tool, passing this skill's name and the file's path as 'file'; read_file won't find it at that path.");
        }

        return sb.ToString();
    }

    /// <summary>Files inside a skill folder other than its SKILL.md, as paths relative to it.</summary>
    internal static List<string> ListFiles(string folder)
    {
        var found = new List<string>();
        try
        {
            foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                // Separators are normalised to '/' so listed paths are the same form ResolveInside
                // accepts back.
                var rel = Path.GetRelativePath(folder, path).Replace('\\', '/');
                // Only the top-level SKILL.md is skipped. The test is ordinal, so "skill.md" or a
                // nested "docs/SKILL.md" is still listed.
                if (string.Equals(rel, "SKILL.md", StringComparison.Ordinal)) continue;
                var segments = rel.Split('/');
                // Only directory segments are tested, so a dot-file such as ".notes" is still
                // listed unless it sits in a dotted folder.
                if (segments.Take(segments.Length - 1).Any(s => s.StartsWith('.'))) continue; // skip hidden dirs
                found.Add(rel);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* folder vanished or unreadable */ }

        // Sorting before the cap keeps the listing stable: the first 100 paths in ordinal order,
        // and those found before an I/O error.
        return found.OrderBy(f => f, StringComparer.Ordinal).Take(100).ToList();
    }

    /// <summary>
    /// Resolves a relative path inside a skill folder, or null when it would escape that folder (an
    /// absolute path, or one climbing out with "..").
    /// </summary>
    internal static string? ResolveInside(string folder, string file)
    {
        var rel = file.Replace('\\', '/').Trim();
        // A leading '/' or any ':' (as in "C:/x") marks an absolute path and is refused.
        if (rel.Length == 0 || rel.StartsWith('/') || rel.Contains(':')) return null;

        var segments = rel.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // "." and ".." segments are rejected outright, not normalised; empty segments from "a//b"
        // are dropped.
        if (segments.Length == 0 || segments.Any(s => s is ".." or ".")) return null;

        var root = Path.GetFullPath(folder);
        var path = Path.GetFullPath(Path.Combine(new[] { root }.Concat(segments).ToArray()));

        // The trailing separator stops a sibling prefix from passing: root "/s/foo" must not
        // accept "/s/foobar/x".
        var rootWithSep = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        return path.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase) ? path : null;
    }

    private static (string? Name, string? File) ReadArgs(string argsJson)
    {
        try
        {
            // Empty arguments parse as "{}", so both values come back null instead of throwing.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return (null, null);
            // A non-string value counts as absent; string values are trimmed.
            static string? S(string prop, JsonDocument d) =>
                d.RootElement.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()?.Trim() : null;
            return (S("name", doc), S("file", doc));
        }
        catch (JsonException) { return (null, null); }
    }
}
