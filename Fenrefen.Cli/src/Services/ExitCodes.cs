using System.Collections.Generic;

namespace Fenrefen.Cli.Services;

/// <summary>
/// The exit codes a command can finish with, which are part of how Fenrefen works in a script -- a pipeline can tell "the server rejected it" from "the
/// turn stopped early" without parsing the error text. Written down in one place so the commands and the agent loop all mean the same thing by a number.
/// </summary>
public static class ExitCodes
{
    /// <summary>The turn ran to a finish.</summary>
    public const int Success = 0;

    /// <summary>Something went wrong on the way -- the server, the network, the proxy, or an unhandled error.</summary>
    public const int Error = 1;

    /// <summary>The command line didn't make sense.</summary>
    public const int Usage = 2;

    /// <summary>Not signed in, the session expired, or there's no active plan to run against.</summary>
    public const int NotAuthenticated = 3;

    /// <summary>Hit the step limit with work still to do.</summary>
    public const int StepLimitReached = 4;

    /// <summary>
    /// A tool call was refused and the turn carried on without what it would have produced. Separate from <see cref="Success"/> so a script can tell a run
    /// that did the whole job from one that skipped part of it.
    /// </summary>
    public const int ToolRefused = 5;

    /// <summary>Stopped because the next step would push the run past the --max-cost it was given.</summary>
    public const int CostLimitReached = 6;

    /// <summary>
    /// <c>--sandbox</c> was asked for and none of the sandbox backends this OS has could start, so nothing ran. A script can tell this from a task
    /// that actually failed.
    /// </summary>
    public const int SandboxUnavailable = 7;

    /// <summary>
    /// The model's coding plan is used up for now; <c>--model</c> is the way to carry on.
    /// </summary>
    public const int CodingPlanUsedUp = 8;

    /// <summary>Ctrl+C. 128 + SIGINT, the convention a shell's `$?` reports.</summary>
    public const int Interrupted = 130;

    /// <summary>Every exit a command can finish with, in order, with what it means.</summary>
    public static IReadOnlyList<(int Code, string Meaning)> All { get; } =
    [
        (Success, "the turn finished"),
        (Error, "something went wrong (server, network, tool, unhandled error)"),
        (Usage, "the command line didn't make sense"),
        (NotAuthenticated, "not signed in, session expired, or no active plan"),
        (StepLimitReached, "hit the step limit with work still to do"),
        (ToolRefused, "a tool call was refused and the turn carried on without it"),
        (CostLimitReached, "stopped at --max-cost"),
        (SandboxUnavailable, "the sandbox was asked for and can't run here, so nothing ran"),
        (CodingPlanUsedUp, "the model's coding plan is used up for now; run again with another --model"),
        (Interrupted, "interrupted (Ctrl+C)"),
    ];
}
