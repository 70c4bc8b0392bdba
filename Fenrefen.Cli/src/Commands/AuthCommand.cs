using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Cli.Rendering;
using Fenrefen.Cli.Services;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Fenrefen.Cli.Commands;

public sealed class AuthCommand : AsyncCommand<AuthCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "[licenseKey]")]
        [Description("Your Fenrefen license key. Omit it to sign in through your browser or paste the key at a prompt, so it doesn't end up in shell history.")]
        public string? LicenseKey { get; set; }

        [CommandOption("--browser")]
        [Description("Sign in through your browser without asking how: show a code to approve on the Fenrefen portal, from any device.")]
        public bool Browser { get; set; }
    }

    // The two ways to start sign-in when both are possible.
    private const string ChoiceBrowser = "Sign in with your browser (recommended)";
    /// <summary>
    /// These strings are both the menu text and the value compared after the choice, so editing one
    /// keeps the comparison in step.
    /// </summary>
    private const string ChoicePaste = "Paste a license key";

    /// <summary>True when this process can put up a menu and someone can answer it:
    /// a terminal in both directions, not governed by CI. A pipe, a cron job, or a CI
    /// run promises an answer it can't give, so those fail with a hint and exit code 2
    /// instead.</summary>
    internal static bool CanAsk =>
        Choose.IsPossible && !Console.IsInputRedirected && !Console.IsOutputRedirected && !EnvFlags.IsCi;

    /// <summary>
    /// Signs in at an interactive terminal: asks how (the portal, or a typed-in key).
    /// Returns 0 on success, 1 if the sign-in didn't go through.
    /// </summary>
    internal static async Task<int> SignInInteractivelyAsync(CancellationToken cancellationToken)
    {
        var how = Choose.One("How do you want to sign in?", [ChoiceBrowser, ChoicePaste]);
        return how == ChoiceBrowser
            ? await SignInWithBrowserAsync(cancellationToken).ConfigureAwait(false)
            : await SignInWithKeyAsync(AnsiConsole.Prompt(
                new TextPrompt<string>("Enter your Fenrefen license key:").PromptStyle("cyan"))).ConfigureAwait(false);
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        // A key on the command line wins over --browser. A whitespace-only key counts as no key
        // and falls through to the other paths.
        if (!string.IsNullOrWhiteSpace(settings.LicenseKey))
        {
            return await SignInWithKeyAsync(settings.LicenseKey).ConfigureAwait(false);
        }

        if (settings.Browser)
        {
            return await SignInWithBrowserAsync(CancellationToken.None).ConfigureAwait(false);
        }

        // Exit code 2 marks a call that can't proceed without input, apart from 1, which is a
        // sign-in that was tried and failed.
        if (!CanAsk)
        {
            AnsiConsole.MarkupLine("[red]No license key.[/] Pass one ([bold]fenrefen auth <key>[/]) or set [bold]FENREFEN_LICENSE_KEY[/].");
            AnsiConsole.MarkupLine("[grey]To sign in through a browser, run[/] [bold]fenrefen auth --browser[/] [grey]in a terminal.[/]");
            return 2;
        }

        return await SignInInteractivelyAsync(CancellationToken.None).ConfigureAwait(false);
    }

    private static async Task<int> SignInWithKeyAsync(string licenseKey)
    {
        var (valid, tier, error) = await AnsiConsole.Status()
            .StartAsync("Signing in...", _ => LicenseService.ValidateLicenseKeyAsync(licenseKey));

        if (!valid)
        {
            // Server error text is escaped so brackets in it aren't read as Spectre markup.
            AnsiConsole.MarkupLine("[red]Sign-in failed:[/] " + Markup.Escape(error ?? "unknown error"));
            return 1;
        }

        return await SignedInAsync(tier).ConfigureAwait(false);
    }

    /// <summary>
    /// RFC 8628 device authorization: no callback port to bind, so it works over SSH and in
    /// codespaces. Shows a short code, tries to open the portal page, and waits while the
    /// person signs in and approves — on any device.
    /// </summary>
    internal static async Task<int> SignInWithBrowserAsync(CancellationToken cancellationToken)
    {
        var (signIn, startError) = await AnsiConsole.Status()
            .StartAsync("Starting sign-in...", _ => LicenseService.StartDeviceSignInAsync(cancellationToken: cancellationToken));

        if (signIn is null)
        {
            AnsiConsole.MarkupLine("[red]Couldn't start browser sign-in:[/] " + Markup.Escape(startError ?? "unknown error"));
            AnsiConsole.MarkupLine("[grey]You can sign in with your license key instead:[/] [bold]fenrefen auth <key>[/]");
            return 1;
        }

        AnsiConsole.MarkupLine("To sign in, open this page and enter the code:");
        // The link target is the complete URI, which carries the code. The visible text is the
        // bare URI, so someone typing it on another device still needs the code shown below.
        AnsiConsole.MarkupLine($"  [link={Markup.Escape(signIn.VerificationUriComplete)}]{Markup.Escape(signIn.VerificationUri)}[/]");
        AnsiConsole.MarkupLine("  Code: [bold cyan]" + Markup.Escape(signIn.UserCode) + "[/]");
        if (BrowserOpener.CanOpen() && BrowserOpener.TryOpen(signIn.VerificationUriComplete))
        {
            AnsiConsole.MarkupLine("[grey]Opened in your browser. If it didn't open, use the address above on any device.[/]");
        }
        else
        {
            AnsiConsole.MarkupLine("[grey]Open it on any device, such as your phone.[/]");
        }

        // Whole minutes for the status line, never below 1. For example, 900 s shows 15, and 20 s
        // rounds to 0 and shows 1. Math.Round rounds halves to even, so 150 s (2.5 min) shows 2.
        var minutes = Math.Max(1, (int)Math.Round(signIn.ExpiresIn.TotalMinutes));
        var (outcome, tier, error) = await AnsiConsole.Status().StartAsync(
            $"Waiting for you to approve it ({minutes} minutes; Ctrl+C to stop)...",
            _ => LicenseService.CompleteDeviceSignInAsync(signIn, cancellationToken)).ConfigureAwait(false);

        // Every outcome other than Approved exits with 1. Only Expired gets the hint to start
        // over, because a fresh code fixes it.
        if (outcome != LicenseService.DeviceSignInOutcome.Approved)
        {
            AnsiConsole.MarkupLine("[red]Not signed in:[/] " + Markup.Escape(error ?? "the sign-in didn't complete."));
            if (outcome == LicenseService.DeviceSignInOutcome.Expired)
            {
                AnsiConsole.MarkupLine("[grey]Run[/] [bold]fenrefen auth[/] [grey]to get a new code.[/]");
            }

            return 1;
        }

        return await SignedInAsync(tier).ConfigureAwait(false);
    }

    private static async Task<int> SignedInAsync(LicenseTier tier)
    {
        // The license itself was accepted, so this still exits with 0. Model setup is skipped
        // because no plan means no catalog to check.
        if (tier == LicenseTier.None)
        {
            AnsiConsole.MarkupLine("[yellow]Signed in, but this license has no active plan.[/] Visit the Fenrefen web portal to subscribe.");
            return 0;
        }

        AnsiConsole.MarkupLine($"[green]Signed in.[/] Plan: [bold]{tier}[/]");
        await FinishSetupAsync().ConfigureAwait(false);

        return 0;
    }

    /// <summary>
    /// Signing in is only useful if a model can then be used, and a fresh account may
    /// have none. Checks the catalog and what you can do next: add a provider
    /// key, or pick a default --- but only when it looks like someone is watching and can
    /// answer, so a browser handoff left running finishes cleanly. Stops after a note
    /// when the check can't be made.
    /// </summary>
    internal static async Task FinishSetupAsync()
    {
        var models = await TryCatalogAsync().ConfigureAwait(false);
        if (models is null)
        {
            return;
        }

        if (models.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]Your account has no provider keys yet,[/] [grey]so no models are available and a turn would fail.[/]");
            // CanAsk is checked first, so Confirm never blocks a run where no one can answer.
            if (!CanAsk || !AnsiConsole.Confirm("Add a provider key now?", defaultValue: true))
            {
                AnsiConsole.MarkupLine("Add one with [bold]fenrefen keys add[/], then run [bold]fenrefen models[/] to see what you can use.");
                return;
            }

            await ProviderKeysFlow.AddAsync(provider: null, fromEnv: null, CancellationToken.None).ConfigureAwait(false);

            // Fetches again, since adding a key may make models available. A null result has
            // already printed its note. A still-empty list stops here with nothing more said.
            models = await TryCatalogAsync().ConfigureAwait(false);
            if (models is null || models.Count == 0)
            {
                return;
            }
        }

        var current = CliConfig.GetString("defaultModel");
        // The match ignores case. A saved default that is no longer in the catalog is treated as
        // unset, so the user is asked to pick again.
        if (!string.IsNullOrWhiteSpace(current) && models.Any(m => string.Equals(m.Id, current, StringComparison.OrdinalIgnoreCase)))
        {
            AnsiConsole.MarkupLine($"[grey]{models.Count} models available; your default is {Markup.Escape(current)}.[/] Run [bold]fenrefen[/] to start chatting.");
            return;
        }

        AnsiConsole.MarkupLine($"[grey]{models.Count} models available.[/]");
        if (!CanAsk || !AnsiConsole.Confirm("Pick a default model now?", defaultValue: true))
        {
            AnsiConsole.MarkupLine("Run [bold]fenrefen models[/] to see them, then [bold]fenrefen config set-model <id>[/].");
            return;
        }

        // Maps each menu label back to its model id. If two models share a label, the later id is
        // kept and only one entry is offered.
        var ids = new Dictionary<string, string>();
        foreach (var model in models)
        {
            ids[ModelChoices.Describe(model)] = model.Id;
        }

        var picked = Choose.One("[grey]Default model:[/]", ids.Keys.ToList(), pageSize: 15);
        // Stores the id, not the label the menu showed.
        CliConfig.SetString("defaultModel", ids[picked]);
        AnsiConsole.MarkupLine("[green]Default model set to " + Markup.Escape(ids[picked]) + ".[/] Run [bold]fenrefen[/] to start chatting.");
    }

    /// <summary>Fetches the catalog, or null when it can't be reached --- with a note on
    /// setting a default model by hand, so an unreachable server doesn't leave the last
    /// step of signing in unexplained.</summary>
    private static async Task<List<Fenrefen.Agent.Core.Models.ModelOption>?> TryCatalogAsync()
    {
        try
        {
            return await AnsiConsole.Status().StartAsync(
                "Checking which models your plan can use...",
                _ => ModelCatalogClient.ListAsync()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine("[yellow]Couldn't check your model catalog:[/] [grey]" + Markup.Escape(ex.Message) + "[/]");
            AnsiConsole.MarkupLine("Set a default model with [bold]fenrefen config set-model <id>[/], then run [bold]fenrefen[/] to start chatting.");
            return null;
        }
    }
}
