namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// A model the organization's policy forbids was refused (see ModelPolicy).
/// </summary>
public sealed class ModelNotAllowedException : InvalidOperationException
{
    /// <summary>
    /// The message is passed through unchanged. The exception can be caught as
    /// InvalidOperationException.
    /// </summary>
    public ModelNotAllowedException(string message) : base(message) { }
}
