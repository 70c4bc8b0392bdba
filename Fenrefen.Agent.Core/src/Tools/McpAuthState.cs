namespace Fenrefen.Agent.Core.Tools;

/// <summary>A server's sign-in as the manager shows it (<see cref="McpOAuth.StateOf"/>).</summary>
public enum McpAuthState
{
    /// <summary>The server doesn't sign in over OAuth: a local one, or one that sends its own header.</summary>
    None,
    /// <summary>Fenrefen holds its tokens.</summary>
    SignedIn,
    /// <summary>It could sign in, and hasn't.</summary>
    NotSignedIn,
    /// <summary>A start found it asking for a sign-in, whatever tokens are held.</summary>
    NeedsLogin,
}
