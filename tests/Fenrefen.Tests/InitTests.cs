/*
 * Checks that init --print only prints an AGENTS.md draft built from package.json, whose test
 * script comes out as "npm test". Plain init must write that same text. A second init exits with 2
 * and leaves an edited file alone, until --force replaces it.
 */
namespace Fenrefen.Tests;

public class InitTests
{
    [Fact]
    public void InitDraftsAgentsMdAndKeepsAnExistingOne()
    {
        var home = Cli.NewHome();
        File.WriteAllText(Path.Combine(home, "package.json"), """{ "name": "demo", "scripts": { "build": "tsc", "test": "vitest" } }""");

        var printed = Cli.RunIn(home, null, null, "init", "--print");
        Assert.Equal(0, printed.ExitCode);
        Assert.Contains("npm test", printed.Stdout);
        Assert.False(File.Exists(Path.Combine(home, "AGENTS.md")));

        Assert.Equal(0, Cli.RunIn(home, null, null, "init").ExitCode);
        var agentsMd = Path.Combine(home, "AGENTS.md");
        Assert.Equal(printed.Stdout.TrimEnd(), File.ReadAllText(agentsMd).TrimEnd());

        File.WriteAllText(agentsMd, "mine");
        Assert.Equal(2, Cli.RunIn(home, null, null, "init").ExitCode);
        Assert.Equal("mine", File.ReadAllText(agentsMd));
        Assert.Equal(0, Cli.RunIn(home, null, null, "init", "--force").ExitCode);
        Assert.NotEqual("mine", File.ReadAllText(agentsMd));
    }
}
