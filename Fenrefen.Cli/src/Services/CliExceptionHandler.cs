/*
 * Turns an exception that escaped a command into console output and a process exit code.
 * CommandAppException is a command-line usage error: it prints its ready-made rendering and gives
 * Usage. Any other exception prints an escaped one-line error, and the full exception when verbose
 * is set. If it counts as a crash, a report gets up to five seconds before Error is returned. The
 * public overload takes the verbose flag and the reporter from Logger, and the internal one lets
 * both be passed in.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

using PrettyPrompt;
using Spectre.Console;
using Spectre.Console.Cli;
using Spectre.Console.Rendering;

using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Services;

public static class CliExceptionHandler
{
    public static int Handle(Exception ex, IAnsiConsole console)
        => Handle(ex, console, Logger.Verbose, Logger.SendCrashReportAsync);

    internal static int Handle(Exception ex, IAnsiConsole console, bool verbose, Func<string, Exception, Task>? report)
    {
        if (ex is CommandAppException cae)
        {
            if (cae.Pretty is { } pretty)
                console.Write(pretty);
            else
                console.MarkupLine($"[red]Error:[/] {Markup.Escape(ex.Message)}");
            return ExitCodes.Usage;
        }

        console.MarkupLine($"[red]Error:[/] {Markup.Escape(ex.Message)}");
        if (verbose)
            console.WriteException(ex, ExceptionFormats.ShortenEverything);

        if (report is not null && IsCrash(ex))
        {
            try
            {
                // The wait is bounded by ReportWait, and a slow or failing report is swallowed, so
                // an exit code is always returned.
                report("Unhandled exception in a command", ex).Wait(ReportWait);
            }
            catch
            {
            }
        }
        return ExitCodes.Error;
    }

    /// <summary>
    /// Type patterns also match subclasses, so TaskCanceledException, which derives from
    /// OperationCanceledException, isn't reported either.
    /// </summary>
    internal static bool IsCrash(Exception ex) => ex is not (OperationCanceledException or NotSignedInException or HttpRequestException);

    private static readonly TimeSpan ReportWait = TimeSpan.FromSeconds(5);
}
