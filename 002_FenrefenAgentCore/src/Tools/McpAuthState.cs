namespace Fenrefen.Agent.Core.Tools;

/// <summary>Where an MCP server stands on OAuth sign-in (<see cref="McpOAuth.StateOf"/>).</summary>
public enum McpAuthState { None, NeedsLogin, SignedIn, NotSignedIn }

/// <summary>A start that can't go on without a sign-in nobody is there to give.</summary>
public sealed class McpSignInNeededException(string server) : Exception($"{server} needs sign-in")
{
    public string Server { get; } = server;
}
