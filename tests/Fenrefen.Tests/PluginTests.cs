/*
 * Drives the CLI's marketplace and plugin commands with colour off, building marketplaces on disk.
 * One is a plain folder. The other is a bare git repository reached through an https address that
 * the home's .gitconfig rewrites. A second test calls PluginHeaders.RunHelperAsync directly. It
 * checks that a header helper's shell command sees the variables passed in but not this process's
 * others, and that a failing helper's exit code and stderr become the problem text.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Services.Plugins;

namespace Fenrefen.Tests;

[Collection("AgentPaths")]
public class PluginTests
{
    /// <summary>
    /// NO_COLOR and a dumb TERM keep escape codes out of output, so plain substring checks work.
    /// </summary>
    private static readonly Dictionary<string, string> Plain = new() { ["NO_COLOR"] = "1", ["TERM"] = "dumb" };

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static void Git(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardError = true, RedirectStandardOutput = true };
        // The -c options give commits an author without relying on the machine's git config.
        foreach (var a in new[] { "-c", "user.name=t", "-c", "user.email=t@t" }.Concat(args)) start.ArgumentList.Add(a);
        using var git = Process.Start(start)!;
        git.WaitForExit();
        // A failing git command fails the test, with its stderr as the message.
        Assert.True(git.ExitCode == 0, git.StandardError.ReadToEnd());
    }

    [Fact]
    public void PluginsComeFromAFolderAndAGitRepositoryAndFollowItsUpdates()
    {
        var home = Cli.NewHome();
        Cli.Result Fenrefen(params string[] args) => Cli.RunIn(home, null, Plain, args);

        // A marketplace in a folder: a plugin in its own files asking for a value, one whose files a command prints, one on npm.
        var folder = Path.Combine(home, "market");
        Write(Path.Combine(folder, ".claude-plugin", "marketplace.json"), """
            {"name":"local-tools","plugins":[
              {"name":"hello","source":"./plugins/hello"},
              {"name":"built","source":{"source":"command","command":"echo BUILT"}},
              {"name":"pipeline","source":{"source":"npm","package":"selfish-pipeline","version":"1.3.0"}}]}
            """.Replace("BUILT", Path.Combine(home, "built")));
        Write(Path.Combine(folder, "plugins", "hello", ".claude-plugin", "plugin.json"),
            """{"name":"hello","version":"1.0.0","userConfig":{"greeting":{"type":"string","title":"Greeting","description":"What to say","required":true}}}""");
        Write(Path.Combine(home, "built", "commands", "b.md"), "Built.");

        Assert.Equal(0, Fenrefen("marketplace", "add", folder).ExitCode);
        Assert.Contains("Installed hello@local-tools 1.0.0", Fenrefen("plugin", "install", "hello").Stdout);
        Assert.Equal(0, Fenrefen("plugin", "config", "hello", "greeting=hi").ExitCode);
        Assert.Contains("greeting = hi", Fenrefen("plugin", "config", "hello").Stdout);
        // A settings file with a typo in it isn't written over, and its other settings stay.
        var settings = Path.Combine(home, ".fenrefen-cli", "settings.json");
        var saved = File.ReadAllText(settings);
        // Dropping the closing brace and adding a trailing comma makes invalid JSON; config must
        // exit with 1 and leave the file byte for byte.
        var typo = saved.TrimEnd().TrimEnd('}') + ", \"model\": \"alpha/mini\",";
        File.WriteAllText(settings, typo);
        Assert.Equal(1, Fenrefen("plugin", "config", "hello", "greeting=yo").ExitCode);
        Assert.Equal(typo, File.ReadAllText(settings));
        // The valid file goes back before the later steps.
        File.WriteAllText(settings, saved);

        // A command source runs only with the operator's OK.
        var refused = Fenrefen("plugin", "install", "built");
        Assert.Equal(1, refused.ExitCode);
        Assert.Contains("--yes' accepts it", refused.Stdout);
        Assert.Equal(0, Fenrefen("plugin", "install", "built", "--yes").ExitCode);

        // One published on npm (a Claude Code plugin package), fetched with npm itself.
        Assert.Contains("Installed pipeline@local-tools 1.3.0", Fenrefen("plugin", "install", "pipeline").Stdout);

        Assert.Equal(0, Fenrefen("plugin", "disable", "hello").ExitCode);
        Assert.Contains("off hello@local-tools", Fenrefen("plugin", "list").Stdout);
        Assert.Equal(0, Fenrefen("plugin", "uninstall", "hello", "--keep-data").ExitCode);
        // --keep-data leaves the plugin's data folder, named name_marketplace, in place.
        Assert.True(Directory.Exists(Path.Combine(home, ".fenrefen-cli", "plugins", "data", "hello_local-tools")));

        // A marketplace in a git repository (a bare one here, reached at its https address through git's insteadOf).
        var seed = Path.Combine(home, "seed");
        Write(Path.Combine(seed, ".claude-plugin", "marketplace.json"), """{"name":"acme","plugins":[{"name":"greet","source":"./greet"}]}""");
        Write(Path.Combine(seed, "greet", ".claude-plugin", "plugin.json"), """{"name":"greet","version":"0.1.0"}""");
        Write(Path.Combine(seed, "greet", "commands", "g.md"), "Greet.");
        // git init given a path creates seed from the home and makes main its branch.
        Git(home, "init", "-q", "-b", "main", seed);
        Git(seed, "add", "-A");
        Git(seed, "commit", "-qm", "v1");
        Git(home, "clone", "-q", "--bare", seed, Path.Combine(home, "remotes", "acme", "market.git"));
        // Maps the https prefix onto the local remotes folder, so the address given to marketplace
        // add resolves to the bare clone.
        Write(Path.Combine(home, ".gitconfig"), $"[url \"{Path.Combine(home, "remotes")}/\"]\n\tinsteadOf = https://git.example.test/\n");

        Assert.Equal(0, Fenrefen("plugin", "marketplace", "add", "https://git.example.test/acme/market.git").ExitCode);
        Assert.Contains("Installed greet@acme 0.1.0", Fenrefen("plugin", "install", "greet").Stdout);
        Write(Path.Combine(seed, "greet", ".claude-plugin", "plugin.json"), """{"name":"greet","version":"0.2.0"}""");
        Git(seed, "commit", "-qam", "v2");
        Git(seed, "push", "-q", Path.Combine(home, "remotes", "acme", "market.git"), "main");
        // After v2 is pushed to the bare clone, update fetches it, and installing greet@acme picks
        // up 0.2.0.
        Assert.Equal(0, Fenrefen("marketplace", "update", "acme").ExitCode);
        Assert.Contains("Installed greet@acme 0.2.0", Fenrefen("plugin", "install", "greet@acme").Stdout);

        Assert.Equal(0, Fenrefen("marketplace", "remove", "acme").ExitCode);
        var list = Fenrefen("plugin", "list").Stdout;
        // Removing a marketplace drops its plugin from the list while the folder marketplace's
        // built plugin stays on; updating the removed one then fails with 1.
        Assert.DoesNotContain("greet", list);
        Assert.Contains("on  built@local-tools", list);
        Assert.Equal(1, Fenrefen("marketplace", "update", "acme").ExitCode);
    }

    [Fact]
    public async Task AHeadersHelperRunsThroughTheShellWithoutCredentials()
    {
        Environment.SetEnvironmentVariable("PLUGIN_TEST_TOKEN", "secret");
        var (headers, problem) = await PluginHeaders.RunHelperAsync(
            """printf '{"X-Plugin":"%s","X-Token":"%s"}' "$CLAUDE_CODE_PLUGIN_NAME" "$PLUGIN_TEST_TOKEN" """,
            new Dictionary<string, string> { ["CLAUDE_CODE_PLUGIN_NAME"] = "hello" }, true, true, "hello", CancellationToken.None);
        Assert.Null(problem);
        Assert.Equal("hello", headers!["X-Plugin"]);
        // PLUGIN_TEST_TOKEN is set in this process yet comes out empty, so the helper's shell
        // doesn't inherit it.
        Assert.Equal("", headers["X-Token"]);

        var (_, failed) = await PluginHeaders.RunHelperAsync("echo no >&2; exit 3", new Dictionary<string, string>(), true, true, "hello", CancellationToken.None);
        // Exit code 3 and the stderr line "no" are combined into the problem message.
        Assert.Equal("hello's headersHelper exited with 3: no", failed);
    }
}
