/*
 * Lists, adds and removes the account's provider keys, turning each outcome into an ExitCodes
 * value. Each public method wraps its work in a try whose filter, IsExpected, catches server and
 * session errors and hands them to Failed for a message and exit code; any other exception leaves
 * the method. AddAsync runs in order: fetch the supported providers, resolve one with
 * PickProviderAsync, turn away plan and portal providers, read the key with ReadKey, check it
 * under a spinner, save it when the check hasn't already, and report. PickProviderAsync, ReadKey
 * and Refused print their own reason before returning a null or error value, so callers only map
 * it to a code.
 */
using Spectre.Console;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Cli.Rendering;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// <c>fenrefen keys</c>, <c>/keys</c> and the key step of the setup after sign-in: lists, adds and
/// removes the provider API keys kept on the account, through <see cref="ProviderKeysClient"/>.
/// A key comes from <c>--from-env</c>, from standard input when it is piped, or from a hidden
/// prompt; it is checked with the provider before it counts as saved.
/// </summary>
public static class ProviderKeysFlow
{
    /// <summary>
    /// The configured list must load or the method fails; the supported list only adds display
    /// names and the "Also available" line, so its failure or null leaves them out.
    /// </summary>
    public static async Task<int> ShowAsync(CancellationToken ct = default)
    {
        try
        {
            var configured = await ProviderKeysClient.ListConfiguredAsync(ct).ConfigureAwait(false);
            IReadOnlyList<ProviderKeysClient.ProviderInfo> supported;
            try { supported = await ProviderKeysClient.ListSupportedAsync(ct).ConfigureAwait(false) ?? []; }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException) { supported = []; }

            if (configured.Count == 0)
            {
                AnsiConsole.MarkupLine("[yellow]No provider keys on your account yet.[/] Add one with [bold]fenrefen keys add[/].");
            }
            else
            {
                AnsiConsole.MarkupLine("[bold]Provider keys on your account[/]");
                foreach (var id in configured)
                {
                    // The display name is found by case-insensitive id, and shown in brackets only
                    // when it differs from the id by ordinal comparison: id "openai" with name
                    // "OpenAI" prints both.
                    var name = supported.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))?.Name;
                    AnsiConsole.MarkupLine("  [green]" + Markup.Escape(id) + "[/]" + (name is null || name == id ? "" : " [grey](" + Markup.Escape(name) + ")[/]"));
                }
            }

            // Supported providers not on the account, compared without case; plan and portal
            // providers are included here.
            var open = supported.Where(p => !configured.Contains(p.Id, StringComparer.OrdinalIgnoreCase)).ToList();
            if (open.Count > 0)
            {
                AnsiConsole.MarkupLine("[grey]Also available: " + Markup.Escape(string.Join(", ", open.Select(p => p.Id))) + "[/]");
            }

            return ExitCodes.Success;
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            return Failed(ex);
        }
    }

    /// <param name="fromEnv">The environment variable holding the key (<c>--from-env</c>), or null.</param>
    public static async Task<int> AddAsync(string? provider, string? fromEnv, CancellationToken ct, bool force = false)
    {
        try
        {
            // The list may be null; PickProviderAsync then takes a named provider as given.
            var supported = await ProviderKeysClient.ListSupportedAsync(ct).ConfigureAwait(false);
            var info = await PickProviderAsync(provider, supported, ct).ConfigureAwait(false);
            if (info is null)
            {
                // With no provider named, the user was told to name one, so Usage; a named one
                // that didn't match is Error.
                return provider is null ? ExitCodes.Usage : ExitCodes.Error;
            }

            // Plan and portal providers can't take a pasted key: their note says what to do instead.
            if (info.IsPlan || info.NeedsPortal)
            {
                AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(info.Name)} doesn't take a key here.[/] "
                    + Markup.Escape(info.Note ?? (info.IsPlan ? "It comes with your plan." : "Set it up on the Fenrefen portal first.")));
                return ExitCodes.Error;
            }

            var key = ReadKey(info, fromEnv);
            if (key is null)
            {
                return ExitCodes.Usage;
            }

            // ValidateAsync returns a pair: the check's result, or a refusal shaped like a save
            // result, which goes to Refused.
            var (check, refused) = await AnsiConsole.Status().StartAsync($"Checking the key with {info.Name}...",
                _ => ProviderKeysClient.ValidateAsync(info.Id, key, ct)).ConfigureAwait(false);
            if (refused is not null)
            {
                return Refused(info, refused);
            }

            // Without a refusal the check is read as present. A rejected key stops here unless
            // force is set; with force it falls through to be saved.
            if (check!.Outcome == ProviderKeysClient.CheckOutcome.Rejected && !force)
            {
                AnsiConsole.MarkupLine($"[red]{Markup.Escape(info.Name)} refused the key, so it wasn't saved:[/] {Markup.Escape(check.Message ?? "")}");
                AnsiConsole.MarkupLine("[grey]Add --force to save it anyway.[/]");
                return ExitCodes.Error;
            }

            // The check keeps only a key the provider took; any other is saved as it stands.
            if (check.Outcome != ProviderKeysClient.CheckOutcome.Valid)
            {
                // Reached for a key forced past a rejection or one the check couldn't judge; a
                // valid key isn't saved a second time.
                var saved = await ProviderKeysClient.SaveAsync(info.Id, key, ct).ConfigureAwait(false);
                if (saved.Outcome != ProviderKeysClient.SaveOutcome.Saved)
                {
                    return Refused(info, saved);
                }
            }

            // The Rejected arm is reachable only with force, since an unforced rejection returned
            // above.
            AnsiConsole.MarkupLine(check.Outcome switch
            {
                ProviderKeysClient.CheckOutcome.Valid => $"[green]Saved the {Markup.Escape(info.Name)} key.[/] " + Markup.Escape(check.Message ?? ""),
                ProviderKeysClient.CheckOutcome.Rejected => $"[yellow]Saved the {Markup.Escape(info.Name)} key, though {Markup.Escape(info.Name)} refused it:[/] " + Markup.Escape(check.Message ?? ""),
                _ => $"[green]Saved the {Markup.Escape(info.Name)} key[/] [grey](not checked: {Markup.Escape(check.Message ?? "")})[/]",
            });
            AnsiConsole.MarkupLine("[grey]Run[/] [bold]fenrefen models[/] [grey]to see the models it opens.[/]");
            return ExitCodes.Success;
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            return Failed(ex);
        }
    }

    /// <summary>
    /// The name is only trimmed, not looked up in the supported list; the server decides whether it
    /// exists.
    /// </summary>
    public static async Task<int> RemoveAsync(string provider, CancellationToken ct = default)
    {
        try
        {
            await ProviderKeysClient.RemoveAsync(provider.Trim(), ct).ConfigureAwait(false);
            AnsiConsole.MarkupLine($"[green]Removed the {Markup.Escape(provider.Trim())} key from your account.[/]");
            return ExitCodes.Success;
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            return Failed(ex);
        }
    }

    /// <summary>The named provider, or one picked from the list; null (said why) when neither can be had.</summary>
    private static async Task<ProviderKeysClient.ProviderInfo?> PickProviderAsync(string? provider,
        IReadOnlyList<ProviderKeysClient.ProviderInfo>? supported, CancellationToken ct)
    {
        // A whitespace-only name counts as none and goes to the picker.
        if (!string.IsNullOrWhiteSpace(provider))
        {
            // A server without a listing takes the name as given.
            if (supported is null)
            {
                // The trimmed name serves as both id and display name, and the provider is taken
                // to accept a pasted key.
                return new ProviderKeysClient.ProviderInfo(provider.Trim(), provider.Trim(), NeedsPortal: false);
            }

            // The first provider whose id or display name matches, ignoring case, so "OpenAI" and
            // "openai" both find the same entry.
            var match = supported.FirstOrDefault(p => string.Equals(p.Id, provider.Trim(), StringComparison.OrdinalIgnoreCase)
                                                      || string.Equals(p.Name, provider.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                // The error is printed here; the null returned below carries it back to AddAsync.
                AnsiConsole.MarkupLine($"[red]Unknown provider '{Markup.Escape(provider.Trim())}'.[/] Known: {Markup.Escape(string.Join(", ", supported.Select(p => p.Id)))}");
            }

            return match;
        }

        // No picker without a list, without any provider that takes a pasted key, or without a way
        // to ask; the hint lists the known ids when the list has any.
        if (supported is null || !supported.Any(p => !p.NeedsPortal && !p.IsPlan) || !AuthCommand.CanAsk)
        {
            AnsiConsole.MarkupLine("[red]Name the provider:[/] [bold]fenrefen keys add <provider>[/]"
                + (supported is { Count: > 0 } ? " (" + Markup.Escape(string.Join(", ", supported.Select(p => p.Id))) + ")" : ""));
            return null;
        }

        // Only the providers that take a pasted key are offered; the others say so when named.
        var labels = supported.Where(p => !p.NeedsPortal && !p.IsPlan)
            .ToDictionary(p => Markup.Escape(p.Name == p.Id ? p.Id : $"{p.Name} ({p.Id})"), p => p);
        // The picked label is one of the dictionary's keys, so the lookup below finds its
        // provider.
        var picked = await Choose.OneAsync("Which provider is the key for?", labels.Keys.ToList(), ct).ConfigureAwait(false);
        return labels[picked];
    }

    /// <summary>The key from the variable, the pipe or the prompt, trimmed; null (said why) when there is none.</summary>
    private static string? ReadKey(ProviderKeysClient.ProviderInfo info, string? fromEnv)
    {
        // Sources are tried in order: --from-env, then piped standard input, then the hidden
        // prompt; the first that applies decides, with no fallback to the next.
        string? key;
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            key = Environment.GetEnvironmentVariable(fromEnv.Trim());
            if (string.IsNullOrWhiteSpace(key))
            {
                AnsiConsole.MarkupLine($"[red]{Markup.Escape(fromEnv.Trim())} is not set or empty.[/]");
                return null;
            }
        }
        else if (Console.IsInputRedirected)
        {
            // Only the first line of the piped input is read.
            key = Console.In.ReadLine();
            if (string.IsNullOrWhiteSpace(key))
            {
                AnsiConsole.MarkupLine("[red]Nothing came in on standard input.[/]");
                return null;
            }
        }
        else if (AuthCommand.CanAsk)
        {
            key = AnsiConsole.Prompt(new TextPrompt<string>($"Paste your {Markup.Escape(info.Name)} API key:").Secret());
        }
        else
        {
            AnsiConsole.MarkupLine("[red]No key:[/] pipe it in, or pass [bold]--from-env <VARIABLE>[/].");
            return null;
        }

        // Trimming drops the spaces and newline a paste or pipe can bring along.
        return key.Trim();
    }

    private static int Refused(ProviderKeysClient.ProviderInfo info, ProviderKeysClient.SaveResult refused)
    {
        // An organization-managed plan and a portal-only provider get a yellow notice; any other
        // outcome is shown as a red failure, with a fallback text when the server gave no message.
        AnsiConsole.MarkupLine(refused.Outcome switch
        {
            ProviderKeysClient.SaveOutcome.TeamPlan => $"[yellow]{Markup.Escape(refused.Message ?? "Your organization manages provider keys.")}[/]",
            ProviderKeysClient.SaveOutcome.NeedsPortal => $"[yellow]{Markup.Escape(info.Name)} is set up on the portal:[/] {Markup.Escape(refused.Message ?? "")}",
            _ => $"[red]The key wasn't saved:[/] {Markup.Escape(refused.Message ?? "the server refused it")}",
        });
        return ExitCodes.Error;
    }

    /// <summary>What a server or a session can answer; anything else is a fault for the crash handler.</summary>
    private static bool IsExpected(Exception ex) =>
        ex is NotSignedInException or SessionRefreshUnavailableException or HttpRequestException
            or InvalidOperationException or TaskCanceledException or System.Text.Json.JsonException;

    /// <summary>
    /// Sign-in errors print the exception's own message and return NotAuthenticated; every other
    /// expected error gets a general prefix and Error.
    /// </summary>
    private static int Failed(Exception ex)
    {
        if (ex is NotSignedInException)
        {
            AnsiConsole.MarkupLine("[red]" + Markup.Escape(ex.Message) + "[/]");
            return ExitCodes.NotAuthenticated;
        }

        AnsiConsole.MarkupLine("[red]Couldn't manage provider keys:[/] " + Markup.Escape(ex.Message));
        return ExitCodes.Error;
    }
}
