/*
 * Runs the CLI with version and help arguments, checking the exit code and printed text, and calls
 * VersionFlag.IsVersionInvocation directly.
 */
using Fenrefen.Cli.Commands;

namespace Fenrefen.Tests;

public class VersionTests
{
    [Theory]
    [InlineData("version")]
    [InlineData("--version")]
    public void VersionPrintsProgramAndVersion(string arg)
    {
        var result = Cli.Run(arg);
        Assert.Equal(0, result.ExitCode);
        // The whole output must be the program name and a three-part number.
        Assert.Matches(@"^fenrefen \d+\.\d+\.\d+\s*$", result.Stdout);
    }

    [Fact]
    public void HelpListsTheCommands()
    {
        var result = Cli.Run("--help");
        Assert.Equal(0, result.ExitCode);
        // Strips ANSI colour codes so the patterns see plain text.
        var help = System.Text.RegularExpressions.Regex.Replace(result.Stdout, @"\e\[[0-9;]*m", "");
        Assert.Contains("USAGE:", help);
        foreach (var command in new[] { "config", "history", "usage", "init", "completion", "version" })
            Assert.Matches($@"(?m)^\s+{command}\s", help);
    }

    [Fact]
    public void OnlyALoneVersionFlagIsAVersionInvocation()
    {
        Assert.True(VersionFlag.IsVersionInvocation(["-v"]));
        // An extra argument or a different letter case means no version request.
        Assert.False(VersionFlag.IsVersionInvocation(["-v", "hi"]));
        Assert.False(VersionFlag.IsVersionInvocation(["--Version"]));
    }
}
