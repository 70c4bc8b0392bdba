/*
 * Runs memory in a home holding two instruction files and checks their sizes in bytes, e.g. "Use
 * tabs." is 9 B. It also checks that CLAUDE.local.md is listed as not created yet.
 */
namespace Fenrefen.Tests;

public class MemoryTests
{
    [Fact]
    public void MemoryListsTheInstructionFilesTurnsSend()
    {
        var home = Cli.NewHome();
        File.WriteAllText(Path.Combine(home, "AGENTS.md"), "Use tabs.");
        File.WriteAllText(Path.Combine(home, "CLAUDE.md"), "Prefer small commits.");

        var result = Cli.RunIn(home, null, null, "memory");
        Assert.Equal(0, result.ExitCode);
        // Strips ANSI colour escapes before matching.
        var listing = System.Text.RegularExpressions.Regex.Replace(result.Stdout, @"\e\[[0-9;]*m", "");
        Assert.Contains("AGENTS.md (9 B)", listing);
        Assert.Contains("CLAUDE.md (21 B)", listing);
        Assert.Contains("CLAUDE.local.md (not created yet)", listing);
    }
}
