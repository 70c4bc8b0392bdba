using System;

namespace Fenrefen.Cli.Services;

/// <summary>How an environment variable is read as a flag, the same way everywhere: set and not spelled as "0" or "false".</summary>
internal static class EnvFlags
{
    public static bool IsTruthy(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // Unset, blank, "0" and any casing of "false" are off. Everything else is on, "no" and
        // "off" included.
        return !string.IsNullOrWhiteSpace(value)
            && !value.Equals("0", StringComparison.Ordinal)
            && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether this is <i>known</i> to be an unattended process, going by <c>CI</c>.
    /// </summary>
    public static bool IsCi => IsTruthy("CI");
}
