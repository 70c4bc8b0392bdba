/*
 * Reports whether a newer release exists and prints the command that would install it, never
 * replacing files itself. ExecuteAsync detects the install kind, fetches the latest published
 * version, compares it with the running one through UpdateCheck.IsNewer, then prints the command
 * ReleaseChannel.UpdateCommandFor gives for that kind.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

public sealed class UpdateCommand : AsyncCommand<UpdateCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandOption("--check")]
        [Description("Only report whether a newer version exists; don't install anything. Exits 0 when up to date, 1 when an update is available.")]
        public bool CheckOnly { get; set; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        var kind = ReleaseChannel.DetectInstallKind();

        string? latest;
        // Any exception from the fetch exits 1 with its message, while a null result means nothing
        // is published yet and exits 0.
        try { latest = await ReleaseChannel.FetchLatestVersionAsync(); }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Couldn't reach the download host:[/] {Markup.Escape(ex.Message)}");
            return 1;
        }

        if (latest is null)
        {
            AnsiConsole.MarkupLine("[yellow]The download host hasn't published a version yet.[/]");
            return 0;
        }

        // When IsNewer returns false the command exits 0 here, so nothing below runs for an
        // up-to-date copy.
        if (!UpdateCheck.IsNewer(latest, CliVersion.Value))
        {
            AnsiConsole.MarkupLine($"[green]fenrefen {Markup.Escape(CliVersion.Value)} is up to date.[/]");
            return 0;
        }

        AnsiConsole.MarkupLine($"A newer version is available: [bold]{Markup.Escape(latest)}[/] (you have {Markup.Escape(CliVersion.Value)}).");

        // Resolved before the --check branch because the check-only output and both install
        // branches print this same string.
        var command = ReleaseChannel.UpdateCommandFor(kind);
        if (settings.CheckOnly)
        {
            AnsiConsole.MarkupLine($"Update with: [bold]{Markup.Escape(command)}[/]");
            // Exit 1 means an update is available, as the --check description promises.
            return 1;
        }

        // Describe is only reached for non-Standalone kinds, so its fallback arm covers any kind
        // it doesn't name.
        if (kind != ReleaseChannel.InstallKind.Standalone)
        {
            AnsiConsole.MarkupLine($"This copy was installed with {Describe(kind)}, so it updates itself:");
            AnsiConsole.MarkupLine($"  [bold]{Markup.Escape(command)}[/]");
            return 0;
        }

        // Script-managed install: print the one-liner rather than replacing the
        // running executable.
        AnsiConsole.MarkupLine("Run this to update in place:");
        AnsiConsole.MarkupLine($"  [bold]{Markup.Escape(command)}[/]");
        AnsiConsole.MarkupLine("[grey](The CLI doesn't replace its own running executable; the install script does it cleanly.)[/]");
        return 0;
    }

    /// <summary>
    /// Any kind not listed here, including Standalone, is described as the install script.
    /// </summary>
    private static string Describe(ReleaseChannel.InstallKind kind) => kind switch
    {
        ReleaseChannel.InstallKind.DotnetTool => "'dotnet tool install'",
        ReleaseChannel.InstallKind.Homebrew => "Homebrew",
        ReleaseChannel.InstallKind.Scoop => "Scoop",
        ReleaseChannel.InstallKind.Winget => "winget",
        ReleaseChannel.InstallKind.Npm => "npm",
        _ => "the install script",
    };
}
