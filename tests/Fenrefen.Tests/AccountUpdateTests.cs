using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Tests;

/// `fenrefen update`, the once-a-day notices at a terminal, and which notices reach which client.
public class AccountUpdateTests : IClassFixture<AccountStandIn>
{
    private readonly AccountStandIn _server;

    public AccountUpdateTests(AccountStandIn server) => _server = server;

    [Fact]
    public async Task UpdateCheckReadsTheLatestVersionFromTheSetting()
    {
        var home = Cli.NewHome();
        // No version has been published yet, so the check says so and exits with 0.
        var none = _server.Run(home, "update", "--check");
        Assert.Equal(0, none.ExitCode);
        Assert.Contains("hasn't published a version", none.Stdout);

        await _server.SendAsync(HttpMethod.Put, "/admin/latest-version", new { version = "99.0.0" });
        var newer = _server.Run(home, "update", "--check");
        // Exit code 1 means a newer version exists.
        Assert.Equal(1, newer.ExitCode);
        Assert.Contains("A newer version is available", newer.Stdout);
        Assert.Contains("99.0.0", newer.Stdout);
        Assert.Contains("install.sh | sh", newer.Stdout.ReplaceLineEndings(""));

        // Pointing the update URL at an unused loopback port makes the download host unreachable.
        var down = Cli.RunIn(home, null, _server.Env(("FENREFEN_UPDATE_CHECK_URL", "http://127.0.0.1:9/latest.json")), "update");
        Assert.Equal(1, down.ExitCode);
        Assert.Contains("Couldn't reach the download host", down.Stdout);
    }

    [Fact]
    public void NoticesMatchTheirProductAndVersionRange()
    {
        var file = ClientNoticeMatcher.Sanitize(new ClientNoticesFile
        {
            SchemaVersion = 1,
            Notices =
            [
                new() { Id = "all", Message = "a" },
                new() { Id = "runner", Message = "r", Products = ["Fenrefen.Runner"] },
                new() { Id = "old", Message = "o", Below = "1.2.0" },
                new() { Id = "new", Message = "n", From = "1.2.0-rc.1", Severity = "loud" },
                new() { Id = "", Message = "no id" },
            ],
            Switches = [new() { Id = "s", Feature = "autoErrorReporting", Products = ["fenrefen.cli"], From = "1.0" }],
        });

        // At 1.2.0, "all" has no filters and applies, "runner" names another product, "old"
        // applies only below 1.2.0, "new" starts at 1.2.0-rc.1 so it includes 1.2.0, and the
        // notice with an empty id is gone.
        var (notices, switches) = ClientNoticeMatcher.Match(file, "Fenrefen.Cli", "1.2.0");

        Assert.Equal(["all", "new"], notices.Select(n => n.Id));
        // The unknown severity "loud" comes back as "info".
        Assert.Equal("info", notices[1].Severity);
        // The switch names its product in lower case yet matches "Fenrefen.Cli", so product names
        // are compared without regard to case.
        Assert.Equal("s", Assert.Single(switches).Id);
        // At 1.1.9 the ranges flip: "old" applies, and "new", which starts at 1.2.0-rc.1, doesn't.
        Assert.Equal(["all", "old"], ClientNoticeMatcher.Match(file, "Fenrefen.Cli", "1.1.9").Notices.Select(n => n.Id));
        // A file with schema version 2 is refused as a whole, with null.
        Assert.Null(ClientNoticeMatcher.Sanitize(new ClientNoticesFile { SchemaVersion = 2 }));
    }
}
