using Fenrefen.Cli.Commands;

namespace Fenrefen.Tests;

public class VersionTests
{
    [Fact]
    public void VersionPrintsProgramAndVersion()
    {
        var result = Cli.Run("version");
        Assert.Equal(0, result.ExitCode);
        Assert.Matches(@"^fenrefen \d+\.\d+\.\d+", result.Stdout);
        Assert.Equal(result.Stdout, Cli.Run("-V").Stdout);
    }

    [Fact]
    public void OnlyALoneVersionFlagIsAVersionInvocation()
    {
        Assert.True(VersionFlag.IsVersionInvocation(["-v"]));
        Assert.False(VersionFlag.IsVersionInvocation(["-v", "hi"]));
        Assert.False(VersionFlag.IsVersionInvocation(["--Version"]));
    }
}
