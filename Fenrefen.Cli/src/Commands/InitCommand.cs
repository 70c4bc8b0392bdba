/*
 * Drafts an AGENTS.md for the current directory through AgentsMdDraft.Draft, then either writes it
 * beside the code or, with --print, sends it to stdout. Writing refuses to replace an existing
 * file unless --force is given, and exits with 2 in that case.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// <c>fenrefen init</c> drafts an <c>AGENTS.md</c> for the folder from a scan of what's in it. It's a
/// draft for you to correct and keep.
/// </summary>
public sealed class InitCommand : Command<InitCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandOption("--force")]
        [Description("Overwrite an existing AGENTS.md instead of refusing.")]
        public bool Force { get; set; }

        [CommandOption("--print")]
        [Description("Write the draft to stdout instead of to a file.")]
        public bool Print { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        var root = Directory.GetCurrentDirectory();
        var target = Path.Combine(root, "AGENTS.md");

        // The existence check is skipped under --print because nothing is written. For example, an
        // existing AGENTS.md with no flags returns 2, the same file with --print returns 0, and
        // with --force it is overwritten.
        if (!settings.Print && File.Exists(target) && !settings.Force)
        {
            AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(target)} already exists.[/] [grey]Pass --force to replace it, or --print to see the draft.[/]");
            return 2;
        }

        var draft = Draft(root);
        if (settings.Print)
        {
            // Plain Console output keeps any brackets in the draft verbatim instead of parsing
            // them as markup.
            Console.WriteLine(draft);
            return 0;
        }

        File.WriteAllText(target, draft);
        AnsiConsole.MarkupLine($"[green]Wrote {Markup.Escape(Path.GetFileName(target))}.[/]");
        AnsiConsole.MarkupLine("[grey]It's a draft from a scan of this folder: read it, correct it, and keep the parts that are true.[/]");
        AnsiConsole.MarkupLine("[grey]Every turn carries it from now on, in this workspace and in Fenrefen Code.[/]");
        return 0;
    }

    /// <summary>
    /// Kept internal and static so other code can produce the same draft without running the
    /// command.
    /// </summary>
    internal static string Draft(string workspaceRoot) => AgentsMdDraft.Draft(workspaceRoot);
}
