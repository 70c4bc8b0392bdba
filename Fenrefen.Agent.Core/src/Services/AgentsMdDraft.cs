namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// A first AGENTS.md, written from what the workspace actually contains. <see cref="ProjectDetection"/> knows
/// what kind of projects this workspace holds; this turns that into the file <c>/init</c> drops at the workspace root.
/// </summary>
/// <remarks>
/// Everything detection cannot see — naming, where tests live, which directories are generated — is marked as the
/// author's to fill in rather than guessed at.
/// </remarks>
public static class AgentsMdDraft
{
    /// <summary>The draft for this workspace, ready to write to its root as <c>AGENTS.md</c>.</summary>
    public static string Draft(string workspaceRoot)
    {
        var projects = ProjectDetection.Detect(workspaceRoot);
        var sb = new System.Text.StringBuilder();

        // Trailing separators are trimmed first. Otherwise "/src/app/" would give an empty title
        // instead of "app".
        sb.AppendLine($"# {Path.GetFileName(workspaceRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))}");
        sb.AppendLine();
        sb.AppendLine("Instructions for AI agents working in this repository. Fenrefen sends this file with every");
        sb.AppendLine("turn, and so do most other agent tools. Keep it short: it competes with the conversation");
        sb.AppendLine("for room in the prompt.");
        sb.AppendLine();

        sb.AppendLine("## What this is");
        sb.AppendLine();
        sb.AppendLine("<!-- One or two sentences: what this project does, and for whom. -->");
        sb.AppendLine();

        // No placeholders here: detection is the one part of this file that is actually known, and a list with
        // an empty bullet would tell the author the file was already done.
        var built = DescribeStack(projects);
        // The heading is written only when detection found something, so the file never shows an
        // empty list.
        if (built.Count > 0)
        {
            sb.AppendLine("## Built with");
            sb.AppendLine();
            foreach (var line in built)
            {
                sb.AppendLine($"- {line}");
            }
            sb.AppendLine();
        }

        var commands = SuggestCommands(projects);
        // Same rule: no commands found means no Build and test section at all.
        if (commands.Count > 0)
        {
            sb.AppendLine("## Build and test");
            sb.AppendLine();
            sb.AppendLine("```");
            foreach (var line in commands)
            {
                sb.AppendLine(line);
            }
            sb.AppendLine("```");
            sb.AppendLine();
            sb.AppendLine("<!-- Correct these if they're wrong, and add the ones a scan couldn't see. -->");
            sb.AppendLine();
        }

        sb.AppendLine("## Conventions");
        sb.AppendLine();
        sb.AppendLine("<!-- The things a newcomer gets wrong. Naming, error handling, where tests live, what not");
        sb.AppendLine("     to touch. Be specific: \"write tests beside the code, not in a tests/ folder\" beats");
        sb.AppendLine("     \"follow existing patterns\". -->");
        sb.AppendLine();

        sb.AppendLine("## Don't");
        sb.AppendLine();
        sb.AppendLine("<!-- Anything that would be expensive to undo: generated files to leave alone, a");
        sb.AppendLine("     migration that must not be edited, a directory that isn't yours. -->");
        sb.AppendLine();

        return sb.ToString();
    }

    /// <summary>What each project is built with, one line each: "a .NET console app, with two C# projects".</summary>
    private static List<string> DescribeStack(WorkspaceProjects projects)
    {
        // A project at the workspace root has an empty folder and gets no location suffix. One in
        // "api" becomes "…, in `api/`".
        var lines = projects.Projects.Select(p => p.Folder.Length == 0
            ? p.Summary
            : $"{p.Summary}, in `{p.Folder}/`").ToList();
        // Extras come after every project line.
        lines.AddRange(projects.Extras);
        return lines;
    }

    /// <summary>Every command detection found, in project order, as it would be typed from the workspace root.</summary>
    private static List<string> SuggestCommands(WorkspaceProjects projects)
    {
        var lines = new List<string>();
        foreach (var project in projects.Projects)
        {
            // Projects without commands add neither a header nor a blank line.
            if (project.Commands.Count == 0)
            {
                continue;
            }
            if (project.Folder.Length > 0)
            {
                // A blank line between one project's commands and the next.
                if (lines.Count > 0)
                {
                    lines.Add("");
                }
                // A comment line inside the code block tells which folder the commands that follow
                // must run from.
                lines.Add($"# in {project.Folder}/");
            }
            else if (lines.Count > 0)
            {
                // A root-level project after another project gets the blank separator but no
                // folder header.
                lines.Add("");
            }
            lines.AddRange(project.Commands.Select(c => c.Command));
        }
        return lines;
    }
}
