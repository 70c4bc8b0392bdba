using Spectre.Console;

using Fenrefen.Agent.Core.Services;
using Fenrefen.Cli.Rendering;

namespace Fenrefen.Cli.Services;

/// <summary>
/// The config key for crash reports. It defaults to off: the first time it matters it gets asked in plain words.
/// Stored on disk, so "never again" survives restarts; <c>FENREFEN_NO_CRASH_REPORTS</c> still wins over it, for one
/// command or for a shell that never asked.
/// </summary>
public static class CrashReporting
{
    internal const string ConfigKey = "autoErrorReporting";
    public const string WhatIsSent = "the error type and message, the stack trace, the CLI version and your OS version";

    /// <summary>
    /// Stays false until it's set. While it's false, nothing is asked and nothing is sent.
    /// </summary>
    public static bool CanAsk { get; set; }

    /// <summary>No point asking a question whose answer can't take effect.</summary>
    public static bool DisabledByEnvironment
        => EnvFlags.IsTruthy("FENREFEN_NO_CRASH_REPORTS") || EnvFlags.IsTruthy("DO_NOT_TRACK") || EnvFlags.IsCi;

    /// <summary>
    /// Off unless every gate passes, in this order: the environment, CanAsk, the notices service's
    /// switch, then the stored answer. A failed read counts as off.
    /// </summary>
    public static bool IsEnabled()
    {
        if (DisabledByEnvironment)
            return false;
        if (!CanAsk)
            return false;
        try
        {
            if (ClientNoticesClient.Shared.IsOff(ConfigKey))
                return false;
        }
        catch
        {
            return false;
        }
        try
        {
            return CliConfig.GetBool(ConfigKey, defaultValue: false);
        }
        catch
        {
            return false;
        }
    }

    public static System.Threading.Tasks.Task AskOnFirstInteractiveRunAsync()
    {
        // Asked at most once: a stored answer of either kind skips the question.
        if (!CanAsk || DisabledByEnvironment || HasBeenAsked())
            return System.Threading.Tasks.Task.CompletedTask;

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[grey]When the CLI crashes, it can send Fenrefen a report containing[/]");
        AnsiConsole.MarkupLine("[grey]the error type and message, the stack trace, the CLI version and your OS version. Stack traces can include local file paths.[/]");
        AnsiConsole.MarkupLine("[grey]Nothing else is sent, and you can change this later with 'fenrefen config set-crash-reports on|off'.[/]");
        var answer = Choose.One("Send crash reports?", ["No", "Yes"], 10);
        // Stored either way, so a "No" also counts as having been asked.
        CliConfig.SetBool(ConfigKey, answer == "Yes");
        AnsiConsole.WriteLine();
        return System.Threading.Tasks.Task.CompletedTask;
    }

    private static bool HasBeenAsked()
    {
        try
        {
            // Nothing stored reads as whichever default is asked for, so a stored answer is one both reads agree on.
            return CliConfig.GetBool(ConfigKey, defaultValue: true) == CliConfig.GetBool(ConfigKey, defaultValue: false);
        }
        catch
        {
            // An unreadable config counts as asked, rather than prompting on every run.
            return true;
        }
    }
}
