using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// <c>fenrefen logout</c> ends this machine's browser sign-in: it signs the session out with the
/// server (best effort; a failure just means the session expires on its own) and clears the cached
/// organization agent config.
/// </summary>
public sealed class LogoutCommand : AsyncCommand
{
    public override async Task<int> ExecuteAsync(CommandContext context)
    {
        var wasSignedIn = TokenStore.Load() is not null;
        // The && short-circuits, so the server is contacted only when a token was stored. When
        // signed out, revoked stays false.
        var revoked = wasSignedIn && await LicenseService.SignOutAsync();

        if (!wasSignedIn)
        {
            // Already signed out, but a key refused during the last sign-in could still be stored:
            // clearing it is what an explicit "sign out" is for.
            TokenStore.Delete();
            LicenseKeyStore.Delete();
        }

        // The cached organization config is cleared in every case, including when already signed
        // out.
        OrgAgentConfigClient.Shared.Clear();

        // Three outcomes: already signed out, signed out with the server, or signed out locally
        // only because the server call failed.
        AnsiConsole.MarkupLine(!wasSignedIn
            ? "[grey]Already signed out.[/]"
            : revoked
                ? "[green]Signed out.[/]"
                : "[green]Signed out on this machine.[/] [grey](Couldn't reach the server to end the session; it expires on its own.)[/]");
        return 0;
    }
}
