namespace Fenrefen.Agent.Core.Tools;

/// <summary>Thrown from the OAuth callback of a start that may not open a browser, so the start
/// reads as "needs sign-in" (<see cref="McpOAuth.IsSignInNeeded"/>).</summary>
public sealed class McpSignInNeededException(string server) : Exception($"{server} needs sign-in")
{
    public string Server { get; } = server;
}
