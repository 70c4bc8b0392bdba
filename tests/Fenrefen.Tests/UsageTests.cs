/*
 * Seeds four turns into a fresh home's usage log and runs the usage command there: the theory
 * checks the --json report per range, the fact checks the default table and an unknown range.
 */
using System.Text.Json;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Tests;

public class UsageTests
{
    /// A usage log with one turn now and others 3, 20 and 100 days back, in the form UsageStore writes it.
    private static string HomeWithUsage()
    {
        var home = Cli.NewHome();
        var dir = Directory.CreateDirectory(Path.Combine(home, ".fenrefen-cli")).FullName;
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        // Turns 0 and 3 days old get openai/gpt-4o, and those 20 and 100 days old get the claude
        // model; each one carries 1000 plus 500 tokens.
        var lines = new[] { 0, 3, 20, 100 }.Select(days => JsonSerializer.Serialize(
            new UsageEntry(DateTime.UtcNow.AddDays(-days).AddMinutes(-1), days < 10 ? "openai/gpt-4o" : "vertex/claude-opus-4-6", 1000, 500, 0, 0.25, home), options));
        File.WriteAllLines(Path.Combine(dir, "usage.jsonl"), lines);
        return home;
    }

    [Theory]
    [InlineData("today", 1, "Today")]
    [InlineData("week", 2, "Last7Days")]
    [InlineData("month", 3, "Last30Days")]
    [InlineData("all", 4, "AllTime")]
    public void UsageTotalsTheTurnsInTheRange(string range, int runs, string name)
    {
        var result = Cli.RunIn(HomeWithUsage(), null, null, "usage", "--range", range, "--json");
        Assert.Equal(0, result.ExitCode);
        var report = JsonDocument.Parse(result.Stdout).RootElement;
        Assert.Equal(name, report.GetProperty("range").GetString());
        // Today holds the 0-day turn; week adds the 3-day turn, month the 20-day turn, and all the
        // 100-day turn.
        Assert.Equal(runs, report.GetProperty("runs").GetInt32());
        // Each turn counts 1500 tokens, so month expects 3 × 1500 = 4500.
        Assert.Equal(runs * 1500, report.GetProperty("totalTokens").GetInt64());
    }

    [Fact]
    public void UsageTableDefaultsToTheWeekAndRefusesAnUnknownRange()
    {
        var home = HomeWithUsage();
        var table = Cli.RunIn(home, null, null, "usage");
        Assert.Equal(0, table.ExitCode);
        Assert.Contains("openai/gpt-4o", table.Stdout);
        // Two week turns of 1500 tokens give 3000, shown as 3k; both claude turns are older than a
        // week.
        Assert.Contains("3k", table.Stdout);
        Assert.DoesNotContain("claude", table.Stdout);

        var bad = Cli.RunIn(home, null, null, "usage", "--range", "year");
        Assert.Equal(2, bad.ExitCode);
        Assert.Contains("Unknown range", bad.Stdout);
    }
}
