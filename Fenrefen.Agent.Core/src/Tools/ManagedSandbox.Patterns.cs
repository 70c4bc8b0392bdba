using System.Text.RegularExpressions;

namespace Fenrefen.Agent.Core.Tools;

public sealed partial class ManagedSandbox
{
    /// <summary>
    /// One <c>sandbox.excludedCommands</c> entry against a command (spaces already collapsed), the way
    /// Claude Code writes them: <c>Bash(npm run dev:*)</c> or <c>npm run dev:*</c> for that command with
    /// any arguments, a <c>*</c> for any text at that place, anything else for exactly that command.
    /// </summary>
    private static bool BashPatternMatches(string pattern, string command)
    {
        var p = pattern.Trim();
        if (p.StartsWith("Bash(", StringComparison.OrdinalIgnoreCase) && p.EndsWith(')'))
            p = p[5..^1].Trim();
        p = Regex.Replace(p, @"[ \t]+", " ");
        if (p.Length == 0)
            return false;
        if (p.EndsWith(":*", StringComparison.Ordinal))
        {
            var prefix = p[..^2].TrimEnd();
            return prefix.Length > 0 && (command == prefix || command.StartsWith(prefix + " ", StringComparison.Ordinal));
        }
        if (p.Contains('*'))
            return Regex.IsMatch(command, "^" + Regex.Escape(p).Replace(@"\*", ".*") + "$", RegexOptions.Singleline);
        return command == p;
    }
}
