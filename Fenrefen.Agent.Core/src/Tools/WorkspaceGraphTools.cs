using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// get_solution, get_projects and get_project_references: the .NET solution graph read from the
/// .sln/.slnx and project files themselves (no build), paths relative to the workspace.
/// </summary>
public static class WorkspaceGraphTools
{
    private static readonly string[] ProjectExtensions = [".csproj", ".fsproj", ".vbproj"];
    private static readonly Regex SlnProject = new(@"^Project\(""\{[^}]+\}""\)\s*=\s*""(?<name>[^""]+)""\s*,\s*""(?<path>[^""]+)""", RegexOptions.Multiline);

    /// <summary>Each solution and the projects it holds.</summary>
    public static string GetSolution(string workspaceRoot)
    {
        var solutions = Files(workspaceRoot).Where(f => f.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)
            || f.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase)).ToList();
        if (solutions.Count == 0)
        {
            var projects = Projects(workspaceRoot).Count;
            return projects == 0 ? "No solution or .NET project found in the workspace." : $"No solution file; {projects} project(s): use get_projects.";
        }
        var text = new StringBuilder();
        foreach (var sln in solutions)
        {
            var entries = ReadSolution(sln);
            text.AppendLine($"{Rel(workspaceRoot, sln)} ({entries.Count} project{(entries.Count == 1 ? "" : "s")})");
            foreach (var (name, path) in entries)
                text.AppendLine($"  {name}: {Rel(workspaceRoot, path)}" + (File.Exists(path) ? "" : " (missing)"));
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>Every project: its path, target frameworks, output type and whether it is a test project.</summary>
    public static string GetProjects(string workspaceRoot)
    {
        var projects = Projects(workspaceRoot);
        if (projects.Count == 0) return "No .NET projects found in the workspace.";
        var text = new StringBuilder();
        foreach (var project in projects)
        {
            var doc = Load(project);
            if (doc is null) { text.AppendLine($"{Rel(workspaceRoot, project)}: (couldn't be read)"); continue; }
            var frameworks = Property(doc, "TargetFramework") ?? Property(doc, "TargetFrameworks") ?? "?";
            var output = Property(doc, "OutputType") ?? "Library";
            var isTest = string.Equals(Property(doc, "IsTestProject"), "true", StringComparison.OrdinalIgnoreCase)
                || Items(doc, "PackageReference").Any(p => p.Include.Equals("Microsoft.NET.Test.Sdk", StringComparison.OrdinalIgnoreCase));
            text.AppendLine($"{Rel(workspaceRoot, project)}: {frameworks}, {output}{(isTest ? ", test project" : "")}");
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>A project's (or every project's) project references and package references.</summary>
    public static string GetProjectReferences(string workspaceRoot, string? path)
    {
        List<string> projects;
        if (!string.IsNullOrWhiteSpace(path))
        {
            string full;
            try { full = PathSafety.ResolveSafePath(workspaceRoot, path); }
            catch (InvalidOperationException ex) { return "Error: " + ex.Message; }
            if (!File.Exists(full)) return "Error: project not found: " + path;
            projects = [full];
        }
        else projects = Projects(workspaceRoot);
        if (projects.Count == 0) return "No .NET projects found in the workspace.";
        var text = new StringBuilder();
        foreach (var project in projects)
        {
            var doc = Load(project);
            if (doc is null) { text.AppendLine($"{Rel(workspaceRoot, project)}: (couldn't be read)"); continue; }
            text.AppendLine(Rel(workspaceRoot, project));
            var refs = Items(doc, "ProjectReference").ToList();
            var packages = Items(doc, "PackageReference").ToList();
            if (refs.Count == 0 && packages.Count == 0) text.AppendLine("  (no references)");
            foreach (var r in refs)
            {
                var target = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(project)!, r.Include.Replace('\\', '/')));
                text.AppendLine($"  project: {Rel(workspaceRoot, target)}" + (File.Exists(target) ? "" : " (missing)"));
            }
            foreach (var p in packages)
                text.AppendLine($"  package: {p.Include}" + (p.Version is { Length: > 0 } v ? " " + v : ""));
        }
        return text.ToString().TrimEnd();
    }

    private static List<(string Name, string Path)> ReadSolution(string sln)
    {
        var dir = Path.GetDirectoryName(sln)!;
        try
        {
            if (sln.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase))
                return XDocument.Load(sln).Descendants("Project")
                    .Select(p => (string?)p.Attribute("Path")).OfType<string>()
                    .Select(p => (Path.GetFileNameWithoutExtension(p), Path.GetFullPath(Path.Combine(dir, p.Replace('\\', '/'))))).ToList();
            return SlnProject.Matches(File.ReadAllText(sln))
                .Where(m => ProjectExtensions.Contains(Path.GetExtension(m.Groups["path"].Value), StringComparer.OrdinalIgnoreCase))
                .Select(m => (m.Groups["name"].Value, Path.GetFullPath(Path.Combine(dir, m.Groups["path"].Value.Replace('\\', '/'))))).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException) { return []; }
    }

    private static List<string> Files(string root) =>
        FileTools.EnumerateAllFiles(root).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();

    private static List<string> Projects(string root) =>
        Files(root).Where(f => ProjectExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)).ToList();

    private static XDocument? Load(string project)
    {
        try { return XDocument.Load(project); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException) { return null; }
    }

    private static string? Property(XDocument doc, string name) =>
        doc.Descendants().FirstOrDefault(e => e.Name.LocalName == name && e.Parent?.Name.LocalName == "PropertyGroup")?.Value.Trim();

    private static IEnumerable<(string Include, string? Version)> Items(XDocument doc, string item) =>
        doc.Descendants().Where(e => e.Name.LocalName == item)
            .Select(e => ((string?)e.Attribute("Include") ?? "", (string?)e.Attribute("Version") ?? e.Elements().FirstOrDefault(c => c.Name.LocalName == "Version")?.Value))
            .Where(i => i.Item1.Length > 0);

    private static string Rel(string root, string path) => FileTools.MakeRelative(root, path).Replace('\\', '/');
}
