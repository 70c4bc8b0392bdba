using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

public sealed class VersionCommand : Command
{
    public override int Execute(CommandContext context)
    {
        AnsiConsole.WriteLine($"fenrefen {CliVersion.Value}");
        return 0;
    }
}

/// <summary>
/// Recognises an invocation whose only argument is a version flag
/// (<c>--version</c>, <c>-v</c> or <c>-V</c>).
/// </summary>
public static class VersionFlag
{
    /// <summary>
    /// Only a single argument counts, compared case-sensitively. A version flag alongside other
    /// arguments is not a version invocation.
    /// </summary>
    public static bool IsVersionInvocation(IReadOnlyList<string> argv) =>
        argv.Count == 1 && argv[0] is "--version" or "-v" or "-V";
}
