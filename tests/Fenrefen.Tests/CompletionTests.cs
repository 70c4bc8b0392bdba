/*
 * Prints fenrefen's bash completion script and runs it in a real bash to check the completions it
 * offers; an unknown shell must be refused with exit code 2.
 */
using System.Diagnostics;

namespace Fenrefen.Tests;

public class CompletionTests
{
    /// Loads the bash script fenrefen prints into bash and asks it to complete the given words.
    private static string BashCompletes(string script, params string[] words)
    {
        var file = Path.Combine(Cli.NewHome(), "fenrefen.bash");
        File.WriteAllText(file, script);
        var line = string.Join(' ', words.Select(w => $"'{w}'"));
        var start = new ProcessStartInfo("bash") { RedirectStandardOutput = true };
        start.ArgumentList.Add("-c");
        // Fills COMP_WORDS and COMP_CWORD the way bash does during completion, with the last word
        // as the one being completed, then calls _fenrefen and prints COMPREPLY separated by
        // spaces.
        start.ArgumentList.Add($"source '{file}'; COMP_WORDS=({line}); COMP_CWORD={words.Length - 1}; _fenrefen; echo \"${{COMPREPLY[*]}}\"");
        using var p = Process.Start(start)!;
        var output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return output;
    }

    [Fact]
    public void BashCompletesCommandsAndSubcommands()
    {
        var result = Cli.Run("completion", "bash");
        Assert.Equal(0, result.ExitCode);
        // Both commands starting with "h" are offered, in this order.
        Assert.Equal("history hooks", BashCompletes(result.Stdout, "fenrefen", "h"));
        Assert.Equal("set-model", BashCompletes(result.Stdout, "fenrefen", "config", "set-m"));
        // After `usage`, the word "x" gets no completions at all.
        Assert.Equal("", BashCompletes(result.Stdout, "fenrefen", "usage", "x"));
    }

    [Fact]
    public void AnUnknownShellIsRefused()
    {
        var result = Cli.Run("completion", "tcsh");
        Assert.Equal(2, result.ExitCode);
        Assert.Contains("Unknown shell", result.Stdout);
    }
}
