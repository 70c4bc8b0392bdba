namespace Fenrefen.Tests;

/// Signing in and out with `fenrefen` against the vendor-server stand-in.
public class AccountSignInTests : IClassFixture<AccountStandIn>
{
    private readonly AccountStandIn _server;

    public AccountSignInTests(AccountStandIn server) => _server = server;

    [Fact]
    public void DeviceSignInSavesTheSessionThenOffersSetup()
    {
        var home = Cli.NewHome();
        // The callback approves with the default Free tier, which is what the printed plan and
        // tokens[4] are checked against.
        var result = _server.DeviceSignIn(home, code => _server.Approve(code));

        Assert.Equal(0, result.ExitCode);
        Assert.Contains(_server.Url + "/device", result.Stdout);
        Assert.Contains("Signed in. Plan: Free", result.Stdout);
        // No provider key on a new account: the setup step says how to add one.
        Assert.Contains("fenrefen keys add", result.Stdout);
        var tokens = AccountStandIn.Tokens(home);
        Assert.Equal("Free", tokens[4]);
        Assert.Equal(3, tokens[0].Split('.').Length);
    }

    [Fact]
    public void ADeniedCodeEndsUnsigned()
    {
        var home = Cli.NewHome();
        var result = _server.DeviceSignIn(home, code => _server.SendAsync(HttpMethod.Post, "/device/deny", new { userCode = code }));

        Assert.Equal(1, result.ExitCode);
        Assert.Contains("denied", result.Stdout);
        Assert.False(File.Exists(Path.Combine(home, ".fenrefen-cli", "tokens.dat")));
    }

    [Fact]
    public void AnExpiredCodeAsksForANewOne()
    {
        using var shortLived = new AccountStandIn("--DeviceCodeSeconds=2");
        var result = shortLived.DeviceSignIn(Cli.NewHome(), null);

        Assert.Equal(1, result.ExitCode);
        Assert.Contains("expired", result.Stdout);
        Assert.Contains("to get a new code", result.Stdout);
    }

    [Fact]
    public void ALicenseKeyIsRefused()
    {
        var home = Cli.NewHome();
        // Passing a key-shaped argument to auth must leave neither a session file nor a licence
        // file behind.
        var result = _server.Run(home, "auth", "FEN-1234-5678-ABCD");

        Assert.Equal(1, result.ExitCode);
        Assert.Contains("Sign-in failed", result.Stdout);
        Assert.Contains("isn't valid", result.Stdout);
        Assert.False(File.Exists(Path.Combine(home, ".fenrefen-cli", "tokens.dat")));
        Assert.False(File.Exists(Path.Combine(home, ".fenrefen-cli", "license.dat")));
    }

    [Fact]
    public async Task LogoutEndsTheSessionOnTheServer()
    {
        var home = _server.SignedInHome();
        var refreshToken = AccountStandIn.Tokens(home)[1];
        // Running `rules` first makes sure agent-config.json exists, so the checks below can show
        // that logout removes it.
        Assert.Equal(0, _server.Run(home, "rules").ExitCode); // caches the org config
        Assert.True(File.Exists(Path.Combine(home, ".fenrefen-cli", "agent-config.json")));

        var result = _server.Run(home, "logout");

        Assert.Equal(0, result.ExitCode);
        Assert.Contains("Signed out.", result.Stdout);
        Assert.False(File.Exists(Path.Combine(home, ".fenrefen-cli", "tokens.dat")));
        Assert.False(File.Exists(Path.Combine(home, ".fenrefen-cli", "agent-config.json")));
        // Logout must end the session on the server as well as delete local files: the old refresh
        // token now gets 401.
        Assert.Equal(401, (await _server.SendAsync(HttpMethod.Post, "/auth/refresh", new { refreshToken })).Status);
        Assert.Contains("Already signed out", _server.Run(home, "logout").Stdout);
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRenewedOnceAndARefusedRenewalAsksForSignIn()
    {
        // Access tokens last one second, and the 1.5-second delay makes sure the saved one has
        // expired before `keys` runs.
        var home = _server.SignedInHome(accessTokenSeconds: 1);
        var before = AccountStandIn.Tokens(home);
        await Task.Delay(1500);

        var renewed = _server.Run(home, "keys");

        Assert.Equal(0, renewed.ExitCode);
        var after = AccountStandIn.Tokens(home);
        Assert.NotEqual(before[1], after[1]);
        // The spent refresh token no longer works: the renewal went through /auth/refresh once.
        Assert.Equal(401, (await _server.SendAsync(HttpMethod.Post, "/auth/refresh", new { refreshToken = before[1] })).Status);

        // The session ended elsewhere: the refresh is refused and the user is sent to sign in again.
        await _server.SendAsync(HttpMethod.Post, "/auth/signout", new { refreshToken = after[1] });
        var refused = _server.Run(home, "keys");

        Assert.Equal(3, refused.ExitCode);
        Assert.Contains("fenrefen auth to sign in again", refused.Stdout.ReplaceLineEndings(""));
        // The hint after "Your session has expired ..." doesn't say so again.
        Assert.Equal(2, refused.Stdout.Split("expired").Length);
    }
}
