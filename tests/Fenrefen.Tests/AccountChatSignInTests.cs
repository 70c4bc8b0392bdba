namespace Fenrefen.Tests;

/// A run that brings its own licence key: the key is refused, so the run ends not signed in (exit 3).
public class AccountChatSignInTests : IClassFixture<AccountStandIn>
{
    private readonly AccountStandIn _server;

    public AccountChatSignInTests(AccountStandIn server) => _server = server;

    [Fact]
    public void ALicenseKeyFromTheEnvironmentIsRejected()
    {
        var result = Cli.RunIn(Cli.NewHome(), null, _server.Env(("FENREFEN_LICENSE_KEY", "FEN-AAAA-BBBB-CCCC")), "hi");

        Assert.Equal(3, result.ExitCode);
        Assert.Contains("FENREFEN_LICENSE_KEY was rejected", result.Stdout);
    }
}
