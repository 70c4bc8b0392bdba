using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Services.LocalModels;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

public sealed class DoctorCommand : AsyncCommand<DoctorCommand.Settings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        var allOk = true;

        // The `&=` on bools never short-circuits, so every check runs and prints even after an
        // earlier one has failed. The run fails if any single check fails.
        allOk &= Check("Config directory writable", () =>
        {
            AgentPaths.EnsureRootDir();
            // Writing and then deleting the probe shows the directory allows both. If either
            // throws, the check fails with that exception's message.
            var probe = Path.Combine(AgentPaths.RootDir, ".doctor-probe");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return (true, AgentPaths.RootDir);
        });

        allOk &= await CheckAsync("Server reachable", async () =>
        {
            // The 10-second timeout keeps an unreachable server from holding up the rest of
            // doctor.
            using var http = new HttpClient(new ClientIdentityHandler()) { Timeout = TimeSpan.FromSeconds(10) };
            using var response = await http.GetAsync($"{ServerConfig.BaseUrl}/ping");
            return response.IsSuccessStatusCode
                ? (true, $"{ServerConfig.BaseUrl} ({(int)response.StatusCode})")
                : (false, $"{ServerConfig.BaseUrl}/ping answered {(int)response.StatusCode}. " +
                          "Is TEMPRAPP_SERVER_URL (or serverUrl in config.json) pointing at a Fenrefen API?");
        });

        var tokens = TokenStore.Load();
        allOk &= Check("Signed in", () =>
            tokens is null
                ? (false, $"not signed in: {AgentHost.SignInHint}")
                : tokens.Tier == LicenseTier.None
                    ? (false, "tier None: this license has no active subscription, so no models and no personas are available")
                    : (true, $"tier {tokens.Tier}"));

        // Without stored tokens, "Signed in" has already failed, and there is no session to
        // exercise.
        if (tokens is not null)
        {
            allOk &= await CheckAsync("Session usable", async () =>
            {
                await AuthTokenProvider.GetAccessTokenAsync();
                // `tokens` was loaded before `GetAccessTokenAsync` ran, so this compares the
                // stored expiry as it was at load time, not after the call.
                return (true, tokens.AccessTokenExpiresAt <= DateTime.UtcNow ? "refreshed an expired access token" : "access token valid");
            });
        }

        List<ModelOption> catalog = [];
        allOk &= await CheckAsync("Models available", async () =>
        {
            catalog = await ModelCatalogClient.ListAsync();
            return catalog.Count > 0
                ? (true, $"{catalog.Count} model{(catalog.Count == 1 ? "" : "s")} entitled")
                : (false, "the catalog is empty: add a provider key with 'fenrefen keys add', then try again");
        });

        allOk &= Check("Default model configured", () =>
        {
            var model = CliConfig.GetString("defaultModel");
            if (string.IsNullOrWhiteSpace(model))
                return (false, "none: run 'fenrefen config set-model <id>'");
            // A local model isn't in the hosted catalog at all: its provider is checked just below.
            if (LocalProviders.IsLocal(model))
                return (true, $"{model} (local)");
            // `catalog` stays empty when the listing above threw or came back empty. That failure
            // is already reported, so the default model passes here rather than failing a second
            // time for the same cause.
            return catalog.Count == 0 || catalog.Any(m => string.Equals(m.Id, model, StringComparison.OrdinalIgnoreCase))
                ? (true, model)
                : (false, $"{model} isn't in your catalog; run 'fenrefen models' to see what is");
        });

        var model = CliConfig.GetString("defaultModel");

        // Your organization's admins own the model policy and local-model settings, so load them before
        // checking whether the default model is allowed.
        //
        // Bounded: these settings are optional and the rest of doctor doesn't need them, so a dead server here just costs a line
        // rather than stopping the command.
        await OrgAgentConfigClient.Shared.LoadAndRefreshAsync(TimeSpan.FromSeconds(3));

        // Client notices are refreshed when stale. Bounded, because nothing here needs it.
        try
        {
            await ClientNoticesClient.Shared.RefreshIfStaleAsync().WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch (Exception)
        {
            // Swallow it. A notice nobody saw, or saw stale, is the right trade.
        }

        // Only the first two branches fail the run. An organization-wide switch-off, or a paused
        // provider, is only printed, and only when neither of the first two applies.
        var policyProblem = ModelPolicy.Current.WhyBlocked(model);
        if (policyProblem is not null)
            allOk &= CheckResult("Default model allowed", (false, policyProblem));
        else if (LocalProviders.IsTurnedOffFor(model))
            allOk &= CheckResult("Default model allowed", (false, $"{model}: {LocalProviders.OffMessage}"));
        else if (LocalProviders.TurnedOffByOrganization)
            AnsiConsole.MarkupLine("[grey]Local models: your organization has turned them off.[/]");
        else if (LocalProviders.PausedMessage is { } localUnreachable)
            AnsiConsole.MarkupLine($"[grey]Local models: {Markup.Escape(localUnreachable)}[/]");

        // Only the provider the default model needs counts as a check; the others are just listed.
        _ = LocalProviders.TryResolve(model, out var defaultProvider, out _);
        foreach (var provider in LocalProviders.Configured())
        {
            var (models, error) = await LocalProviders.ListModelsAsync(provider);
            var summary = error ?? $"{models.Count} model{(models.Count == 1 ? "" : "s")} at {provider.BaseUrl}";

            // `defaultProvider` is null when the default model isn't local. Then no provider
            // matches, and every provider is only listed.
            if (string.Equals(provider.Id, defaultProvider?.Id, StringComparison.OrdinalIgnoreCase))
                allOk &= CheckResult($"Local provider {provider.Name} (your default model's)", (error is null, summary));
            else
                AnsiConsole.MarkupLine($"[grey]Local provider {Markup.Escape(provider.Name)}: {Markup.Escape(error is null ? summary : "not running")}[/]");
        }

        var servers = McpConfigStore.Load();
        var enabled = servers.Count(s => s.Enabled);
        // With nothing enabled there is nothing to start, so the count is printed instead of
        // running a check.
        if (settings.SkipMcp || enabled == 0)
        {
            // "not started" is added only when `--skip-mcp` actually held back an enabled server.
            AnsiConsole.MarkupLine($"[grey]MCP servers configured: {servers.Count} ({enabled} enabled{(settings.SkipMcp && enabled > 0 ? ", not started: --skip-mcp" : "")})[/]");
        }
        else
        {
            allOk &= await CheckAsync($"MCP servers start ({enabled} enabled)", async () =>
            {
                // Start the servers and report any that failed to start.
                await using var bridge = new McpToolBridge();
                // One 30-second budget covers starting every enabled server. If startup throws,
                // `CheckAsync` turns that into a failed check.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var specs = await bridge.StartAndGetToolSpecsAsync(cts.Token);
                return bridge.StartupErrors.Count == 0
                    ? (true, $"{specs.Count} tool{(specs.Count == 1 ? "" : "s")} from {enabled} server{(enabled == 1 ? "" : "s")}")
                    : (false, string.Join("; ", bridge.StartupErrors));
            });
        }

        var instructions = WorkspaceInstructions.Load(Directory.GetCurrentDirectory());
        AnsiConsole.MarkupLine($"[grey]Instructions here: {Markup.Escape(MemoryListing.Summary(instructions, Directory.GetCurrentDirectory()))}[/]");

        // "auto", the default, only turns the sandbox on under --yolo, and only where it can run. Say so
        // here rather than staying silent, so a missing layer isn't a surprise under --yolo.
        var sandboxSetting = CliConfig.GetString("sandbox")?.Trim().ToLowerInvariant();

        // `sandbox.enabled` in managed settings, the admin's own word, ranks above the local setting.
        var managedSandbox = ManagedSandbox.Current;
        // `Enabled` has three states. False and true are the organization's word; null falls
        // through to the local `sandbox` setting.
        if (managedSandbox.Enabled == false)
        {
            // Forcing it off ranks above everything writable, so `sandbox on` here sandboxes nothing.
            AnsiConsole.MarkupLine(
                $"[grey]Sandbox: off, set by your organization's managed settings (sandbox.enabled in " +
                $"{Markup.Escape(managedSandbox.Source ?? "")}); {Markup.Escape(CommandSandbox.DescribeSupport())}[/]");
        }
        else if (managedSandbox.Enabled == true)
        {
            // A forced sandbox the machine can't provide is a failed check when `failIfUnavailable` is set
            // or a sandbox is asked for locally; otherwise it's only reported.
            var networkBlocked = managedSandbox.BlockNetwork || sandboxSetting == "on";
            // `Source` isn't escaped here because the whole label is escaped later, by `Report` or
            // on the line below. Escaping it here as well would print the escapes.
            var managedLabel = $"always on, set by your organization's managed settings (sandbox.enabled in {managedSandbox.Source})" +
                (networkBlocked ? ", network off" : "");

            if (managedSandbox.FailIfUnavailable || sandboxSetting is "on" or "network")
            {
                allOk &= Check($"Sandbox ({managedLabel})", () =>
                {
                    var whyUnavailable = CommandSandbox.WhyUnavailable(networkBlocked);
                    return whyUnavailable is null
                        ? (true, CommandSandbox.DescribeSupport())
                        : (false, whyUnavailable);
                });
            }
            else
            {
                AnsiConsole.MarkupLine(
                    $"[grey]Sandbox: {Markup.Escape(managedLabel)}, and chats run without it where it can't; " +
                    $"{Markup.Escape(CommandSandbox.DescribeSupport())}[/]");
            }
        }
        else if (sandboxSetting is "on" or "network")
        {
            allOk &= Check($"Sandbox ({sandboxSetting})", () =>
            {
                var blockNetwork = sandboxSetting == "on";
                var whyUnavailable = CommandSandbox.WhyUnavailable(blockNetwork);
                return whyUnavailable is null
                    ? (true, CommandSandbox.DescribeSupport())
                    : (false, whyUnavailable);
            });
        }
        else
        {
            // Anything other than "off" is reported as auto, including an unset or unrecognised
            // value.
            var posture = sandboxSetting == "off" ? "off" : "auto, on for --yolo and CI where it can run";
            AnsiConsole.MarkupLine($"[grey]Sandbox: {posture}; {Markup.Escape(CommandSandbox.DescribeSupport())}[/]");
        }

        // The Unix sockets the sandbox would let through in this folder.
        var unixSockets = CommandSandbox.DescribeUnixSockets(Directory.GetCurrentDirectory());
        if (unixSockets is not null)
            AnsiConsole.MarkupLine($"[grey]Sandbox, {Markup.Escape(unixSockets)}[/]");

        // Which policy levels are switched off, so a "why didn't anything pick this up?"
        // question is answered by the output.
        foreach (var reason in ManagedSettings.DescribeLocks())
            AnsiConsole.MarkupLine($"[grey]Locked by managed settings: {Markup.Escape(reason)}[/]");

        if (SettingsScopes.UnhonouredManagedWarning() is { } managedIgnored)
            AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(managedIgnored)}[/]");

        var keys = KeyMap.Load();
        if (keys.SourceFile is not null)
        {
            // Examples: 1 problem gives ", 1 entry skipped", and 3 give ", 3 entries skipped".
            var skipped = keys.Problems.Count == 0 ? "" : $", {keys.Problems.Count} entr{(keys.Problems.Count == 1 ? "y" : "ies")} skipped";
            AnsiConsole.MarkupLine($"[grey]Keybindings: {Markup.Escape(keys.SourceFile)}{skipped}[/]");
        }
        // Problems are listed even when no keybinding file was found.
        foreach (var problem in keys.Problems)
            AnsiConsole.MarkupLine($"[yellow]  Keybinding skipped: {Markup.Escape(problem)}[/]");

        var sessions = SessionStore.List();
        AnsiConsole.MarkupLine($"[grey]Saved sessions: {sessions.Count}[/]");

        if (!allOk)
            AnsiConsole.MarkupLine("\n[red]Some checks failed.[/] Exit code 1, safe to gate a CI job on.");

        // 0 only when every counted check passed. Lines printed in grey never affect the code.
        return allOk ? 0 : 1;
    }

    /// <summary>Runs one probe, printing a green check or a red cross. A probe that throws fails its check rather than the command.</summary>
    private static bool Check(string label, Func<(bool Ok, string Detail)> probe)
    {
        (bool Ok, string Detail) outcome;
        try
        {
            // Any exception becomes a failed outcome whose detail is its message, so one bad probe
            // can't stop the remaining checks.
            outcome = probe();
        }
        catch (Exception ex)
        {
            outcome = (false, ex.Message);
        }

        Report(label, outcome);
        return outcome.Ok;
    }

    private static async Task<bool> CheckAsync(string label, Func<Task<(bool Ok, string Detail)>> probe)
    {
        (bool Ok, string Detail) outcome;
        try
        {
            outcome = await probe();
        }
        catch (Exception ex)
        {
            outcome = (false, ex.Message);
        }

        Report(label, outcome);
        return outcome.Ok;
    }

    /// <summary>
    /// For outcomes already worked out by the caller. Nothing here is guarded, so the value must be
    /// computed before the call.
    /// </summary>
    private static bool CheckResult(string label, (bool Ok, string Detail) result)
    {
        Report(label, result);
        return result.Ok;
    }

    private static void Report(string label, (bool Ok, string Detail) result)
    {
        // Labels and details can hold brackets, which Spectre reads as markup tags, so both are
        // escaped.
        AnsiConsole.MarkupLine($"[{(result.Ok ? "green" : "red")}]{(result.Ok ? "✓" : "✗")}[/] {Markup.Escape(label)}: {Markup.Escape(result.Detail)}");
    }

    public sealed class Settings : CommandSettings
    {
        [CommandOption("--skip-mcp")]
        [Description("Don't start the configured MCP servers. They can take several seconds each; skip when you only want the local and account checks.")]
        public bool SkipMcp { get; set; }
    }
}
