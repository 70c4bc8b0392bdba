namespace Fenrefen.Tests;

/// Provider keys, the model catalog, doctor and the organization playbook, with `fenrefen` against the
/// vendor-server stand-in.
public class AccountCatalogTests : IClassFixture<AccountStandIn>
{
    private readonly AccountStandIn _server;

    public AccountCatalogTests(AccountStandIn server) => _server = server;

    [Fact]
    public void KeysAddListRemoveOpenAndCloseModels()
    {
        var home = _server.SignedInHome();

        var fromEnv = Cli.RunIn(home, null, _server.Env(("ALPHA_KEY", "sk-alpha-0123456789abcdef")), "keys", "add", "alpha", "--from-env", "ALPHA_KEY");
        Assert.Equal(0, fromEnv.ExitCode);
        Assert.Contains("Saved the Alpha AI key", fromEnv.Stdout);
        Assert.Equal("alpha/mini\n", _server.Run(home, "models", "mini", "--ids-only").Stdout);
        // A refused key costs the account nothing: the working alpha key stays.
        Assert.Equal(1, Cli.RunIn(home, "short\n", _server.Env(), "keys", "add", "alpha").ExitCode);
        Assert.Equal("alpha/mini\n", _server.Run(home, "models", "mini", "--ids-only").Stdout);

        // A piped key the provider refuses isn't kept, unless --force says so.
        var refused = Cli.RunIn(home, "short\n", _server.Env(), "keys", "add", "beta");
        Assert.Equal(1, refused.ExitCode);
        Assert.Contains("--force", refused.Stdout);
        Assert.DoesNotContain("beta", _server.Run(home, "keys").Stdout.Split("Also available")[0]);
        Assert.Equal(0, Cli.RunIn(home, "short\n", _server.Env(), "keys", "add", "beta", "--force").ExitCode);
        Assert.Contains("beta/large", _server.Run(home, "models").Stdout);

        Assert.Equal(0, _server.Run(home, "keys", "remove", "beta").ExitCode);
        Assert.DoesNotContain("beta/large", _server.Run(home, "models").Stdout);
        Assert.Equal(1, _server.Run(home, "keys", "remove", "beta").ExitCode);
        Assert.Equal(1, _server.Run(home, "models", "nothing-like-this").ExitCode);
    }

    [Fact]
    public void DoctorPassesAgainstTheServerAndNamesTheCheckThatFails()
    {
        var home = _server.SignedInHome();
        Cli.RunIn(home, null, _server.Env(("K", "sk-alpha-0123456789abcdef")), "keys", "add", "alpha", "--from-env", "K");
        File.WriteAllText(Path.Combine(home, ".fenrefen-cli", "config.json"), """{"defaultModel":"alpha/mini"}""");

        var ok = _server.Run(home, "doctor", "--skip-mcp");
        Assert.True(ok.ExitCode == 0, ok.Stdout);
        Assert.Contains("Signed in: tier Free", ok.Stdout);

        var down = Cli.RunIn(home, null, _server.Env(("TEMPRAPP_SERVER_URL", "http://127.0.0.1:9")), "doctor", "--skip-mcp");
        Assert.Equal(1, down.ExitCode);
        Assert.Contains("✗ Server reachable", down.Stdout);
    }

    [Fact]
    public async Task RulesAndSkillsSwitchOnThisMachineOnly()
    {
        await _server.SendAsync(HttpMethod.Put, "/admin/config/agent", new
        {
            rules = new object[] { new { id = "r1", title = "Use tabs", body = "Indent with tabs.", required = false }, new { id = "r2", title = "No secrets", body = "-", required = true } },
            skills = new object[] { new { name = "deploy", description = "How to deploy", required = false } },
        });
        var home = _server.SignedInHome();
        // A config.json whose root isn't an object is written over.
        File.WriteAllText(Path.Combine(home, ".fenrefen-cli", "config.json"), "[]");

        Assert.Equal(0, _server.Run(home, "rules", "off", "Use", "tabs").ExitCode);
        Assert.Contains("Use tabs  Recommended (off)", _server.Run(home, "rules").Stdout);
        Assert.Equal(1, _server.Run(home, "rules", "off", "No secrets").ExitCode);
        Assert.Equal(0, _server.Run(home, "skills", "off", "deploy").ExitCode);
        Assert.Contains("deploy  organization (off)", _server.Run(home, "skills", "list").Stdout);
        Assert.Equal(0, _server.Run(home, "skills", "on", "deploy").ExitCode);
        Assert.Contains("deploy  organization  How", _server.Run(home, "skills").Stdout);
    }
}
