namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// The chain refused to open without sign-in details.
/// </summary>
public sealed class NotSignedInException : InvalidOperationException
{
    /// <summary>
    /// The message is passed through unchanged. The exception can be caught as
    /// InvalidOperationException.
    /// </summary>
    public NotSignedInException(string message) : base(message) { }
}
