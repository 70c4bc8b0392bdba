namespace Fenrefen.Agent.Core.Services;

/// <summary>A project found in the workspace, with the commands to work on it.</summary>
public sealed record DetectedProject(
    string Folder,
    Ecosystem Ecosystem,
    string Summary,
    IReadOnlyList<ProjectCommand> Commands)
{
    /// <summary>The folder for display: "the workspace root" when the project sits in the workspace root.</summary>
    public string FolderLabel => Folder.Length == 0 ? "the workspace root" : Folder;
}

/// <summary>One command for a project.</summary>
public sealed record ProjectCommand(ProjectCommandKind Kind, string Command);

/// <summary>The projects detected in a workspace, and what runs, builds and checks them.</summary>
public sealed class WorkspaceProjects
{
    /// <summary>The recognized projects.</summary>
    public IReadOnlyList<DetectedProject> Projects { get; }

    /// <summary>Cross-cutting tools that are present — say eslint or coverlet.</summary>
    public IReadOnlyList<string> Extras { get; }

    public WorkspaceProjects(
        IReadOnlyList<DetectedProject> projects,
        IReadOnlyList<string> extras,
        bool rootHasTsconfig)
    {
        // Describe lists projects in this order and stops after the first ten.
        Projects = projects;
        Extras = extras;
        RootHasTsconfig = rootHasTsconfig;
    }

    /// <summary>Whether any .NET project was detected.</summary>
    public bool HasDotNet => Projects.Any(p => p.Ecosystem == Ecosystem.DotNet);

    /// <summary>Whether the workspace root holds a tsconfig.json.</summary>
    public bool RootHasTsconfig { get; }

    /// <summary>The block injected into the system prompt: what exists, and how to address
    /// each project from a single working directory. Null when there is nothing to say.</summary>
    public string? Describe()
    {
        // With no projects there is no block at all, rather than a bare heading.
        if (Projects.Count == 0) return null;

        var text = new System.Text.StringBuilder("Projects in this workspace, detected from their build files:");
        // Caps the prompt's size. With 13 projects, ten are listed and the line "and 3 more, not
        // listed." follows.
        const int limit = 10;
        foreach (var project in Projects.Take(limit))
        {
            // An empty Folder marks the workspace root and prints as "(root)", shorter than
            // FolderLabel's wording.
            text.Append("\n- ").Append(project.Folder.Length == 0 ? "(root)" : project.Folder)
                .Append(": ").Append(project.Summary).Append('.');
            // Every command but install, which isn't what tells the agent how to act on the project.
            foreach (var command in project.Commands.Where(c => c.Kind != ProjectCommandKind.Install))
                text.Append(' ').Append(KindLabel(command.Kind)).Append(": ").Append(command.Command).Append('.');
        }
        if (Projects.Count > limit)
            text.Append($"\n- and {Projects.Count - limit} more, not listed.");

        // The hint only matters when some project sits below the root. The check covers every
        // project, including ones past the limit.
        if (Projects.Any(p => p.Folder.Length > 0))
            text.Append("\nRun a project's commands with run_command's working_directory set to its folder.");

        return text.ToString();
    }

    /// <summary>
    /// Any kind without its own case, including one added later, is labelled "Type-check".
    /// </summary>
    internal static string KindLabel(ProjectCommandKind kind) => kind switch
    {
        ProjectCommandKind.Install => "Install",
        ProjectCommandKind.Build => "Build",
        ProjectCommandKind.Test => "Test",
        ProjectCommandKind.Lint => "Lint",
        _ => "Type-check",
    };

    /// <summary>No projects found anywhere.</summary>
    public static readonly WorkspaceProjects None =
        new([], [], rootHasTsconfig: false);
}
