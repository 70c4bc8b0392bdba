using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using static Fenrefen.Agent.Core.Services.TokenStore;
using Fenrefen.Cli.Commands;

namespace Fenrefen.Cli.Acp;

/// <summary>
/// The seams the ACP adapter uses for credentials, the model catalog and the run client.
/// </summary>
/// <param name="SignedIn">
/// The run's credentials: the stored token, refreshed first, else the credentials
/// taken from the environment.  Null when neither is available.
/// </param>
/// <param name="Catalog">
/// Reads the costed model catalog.  Throws when the endpoint cannot be reached.
/// </param>
internal sealed record AcpServices(
    Func<Task<TokenData?>> SignedIn,
    Func<CancellationToken, Task<IReadOnlyList<ModelOption>>> Catalog,
    Func<IRunClient> RunClient)
{
    /// <summary>
    /// The real seams: <see cref="TokenStore.Load"/> and the environment for credentials,
    /// a refreshed read of <see cref="ModelCatalogClient"/> for the catalog, and a new
    /// <see cref="RunClient"/> per call.
    /// </summary>
    public static AcpServices Real { get; } = new(
        SignedIn: () => SignedInAsync(TokenStore.Load, AuthTokenProvider.GetAccessTokenAsync, ChatCommand.SignInFromEnvironmentAsync),
        Catalog: async ct => await ModelCatalogClient.GetModelsAsync(ct, true).ConfigureAwait(false),
        RunClient: () => new RunClient());

    /// <summary>
    /// The run's credentials: when a token is stored it is refreshed and returned; when
    /// the refresh is unavailable the stored token is returned as it is.  Otherwise the
    /// credentials come from the environment.
    /// </summary>
    internal static async Task<TokenData?> SignedInAsync(
        Func<TokenData?> load, Func<Task<string>> accessToken, Func<Task<TokenData?>> fromEnvironment)
    {
        if (load() is not null)
        {
            // A NotSignedInException falls through to the environment credentials, while any other
            // exception propagates to the caller.
            try
            {
                // The returned string is discarded; the call is made only for its refresh.
                await accessToken().ConfigureAwait(false);
                // Reads the store again so the token returned is the one left after the refresh;
                // if nothing is stored by then, the environment is used instead.
                if (load() is { } fresh) return fresh;
            }
            catch (NotSignedInException)
            {
            }
            catch (SessionRefreshUnavailableException)
            {
                // The stored token is returned as it is, without trying the environment.
                return load();
            }
        }

        return await fromEnvironment().ConfigureAwait(false);
    }
}
