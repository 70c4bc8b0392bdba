/*
 * Drives the config subcommands through the built program, each in a fresh HOME, and reads
 * config.json back. It checks that each value is saved in normalized form, that a refused value
 * leaves no file behind, and that --config moves the file elsewhere.
 */
using System.Text.Json;

namespace Fenrefen.Tests;

public class ConfigTests
{
    private static string ConfigFile(string home) => Path.Combine(home, ".fenrefen-cli", "config.json");

    /// <summary>
    /// Runs one command with no extra environment. When it exits non-zero, the assertion fails with
    /// the arguments and both streams.
    /// </summary>
    private static void Ok(string home, params string[] args)
    {
        var result = Cli.RunIn(home, null, null, args);
        Assert.True(result.ExitCode == 0, string.Join(' ', args) + ": " + result.Stdout + result.Stderr);
    }

    [Fact]
    public void EachConfigCommandSavesWhatItSays()
    {
        var home = Cli.NewHome();
        // A config whose root isn't an object reads as empty, and the first save writes over it.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile(home))!);
        File.WriteAllText(ConfigFile(home), "[]");
        Ok(home, "config", "set-model", "openai/gpt-4o");
        Ok(home, "config", "set-approval-mode", "Autopilot");
        Ok(home, "config", "allow-command", "aws s3");
        Ok(home, "config", "allow-command", "npm test");
        // Disallowing removes the earlier allow, so only "npm test" stays in
        // extraAllowedCommandPrefixes.
        Ok(home, "config", "disallow-command", "aws s3");
        Ok(home, "config", "allow-site", "https://Docs.Example.com/");
        Ok(home, "config", "allow-site", "*.example.org");
        // Site entries match regardless of case and a trailing dot, so this removes
        // "*.example.org". The first site is saved as "docs.example.com", without its scheme,
        // slash or capitals.
        Ok(home, "config", "disallow-site", "*.EXAMPLE.org.");
        // Values are normalized on save: " Yes " and "enabled" become "on", sandbox "default"
        // becomes "auto", "Autopilot" becomes "autopilot", and crash reports "on" is stored as
        // autoErrorReporting true.
        Ok(home, "config", "set-web-search", " Yes ");
        Ok(home, "config", "set-idle-compaction", "off");
        Ok(home, "config", "set-sandbox", "default");
        Ok(home, "config", "set-notifications", "enabled");
        Ok(home, "config", "set-crash-reports", "on");

        var saved = JsonDocument.Parse(File.ReadAllText(ConfigFile(home))).RootElement;
        string[] Strings(string key) => saved.GetProperty(key).EnumerateArray().Select(e => e.GetString()!).ToArray();
        Assert.Equal("openai/gpt-4o", saved.GetProperty("defaultModel").GetString());
        Assert.Equal("autopilot", saved.GetProperty("approvalMode").GetString());
        Assert.Equal(["npm test"], Strings("extraAllowedCommandPrefixes"));
        Assert.Equal(["docs.example.com"], Strings("allowedSites"));
        Assert.Equal("on", saved.GetProperty("webSearch").GetString());
        Assert.Equal("off", saved.GetProperty("idleCompaction").GetString());
        Assert.Equal("auto", saved.GetProperty("sandbox").GetString());
        Assert.Equal("on", saved.GetProperty("notifications").GetString());
        Assert.True(saved.GetProperty("autoErrorReporting").GetBoolean());
    }

    /// <summary>
    /// A value the command refuses exits 1, while a site with a port and set-notifications with no
    /// value exit 2. In every case no config.json may appear.
    /// </summary>
    [Theory]
    [InlineData(1, "set-model", " ")]
    [InlineData(1, "set-approval-mode", "sometimes")]
    [InlineData(1, "set-web-search", "maybe")]
    [InlineData(1, "set-sandbox", "strict")]
    [InlineData(2, "allow-site", "localhost:8080")]
    [InlineData(2, "set-notifications")]
    public void ABadValueIsRefusedAndNothingIsSaved(int exitCode, params string[] args)
    {
        var home = Cli.NewHome();
        var result = Cli.RunIn(home, null, null, ["config", .. args]);
        Assert.Equal(exitCode, result.ExitCode);
        Assert.False(File.Exists(ConfigFile(home)));
    }

    [Fact]
    public void ConfigOptionKeepsStateInTheGivenFolder()
    {
        var home = Cli.NewHome();
        // --config comes before the subcommand and gives a relative folder. The folder resolves
        // under HOME because Cli starts the program with HOME as its working folder.
        Ok(home, "--config", "elsewhere", "config", "set-model", "vertex/claude-opus-4-6");
        Assert.Contains("\"vertex/claude-opus-4-6\"", File.ReadAllText(Path.Combine(home, "elsewhere", "config.json")));
        Assert.False(File.Exists(ConfigFile(home)));
    }
}
