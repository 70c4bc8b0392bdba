/*
 * Declares three sealed exception types that carry only a message, so that callers can catch each
 * of these runner failures separately by type.
 */
namespace Fenrefen.Cli.Runner;

public sealed class RunnerAuthException : Exception
{
    public RunnerAuthException(string message) : base(message) { }
}

public sealed class RunnerUpgradeRequiredException : Exception
{
    public RunnerUpgradeRequiredException(string message) : base(message) { }
}

public sealed class JobEndedException : Exception
{
    public JobEndedException(string message) : base(message) { }
}
