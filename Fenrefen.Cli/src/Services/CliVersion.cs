/*
 * Derives the version shown for the CLI, and an optional commit, once per process from the
 * assembly's informational version. It falls back to the assembly version and then to "0.0.0".
 */
using System;
using System.Reflection;

namespace Fenrefen.Cli.Services;

public static class CliVersion
{
    public static string Value { get; }
    public static string? CommitSha { get; }

    private static readonly string Informational;

    static CliVersion()
    {
        var info = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        Informational = info ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
        // "1.4.2+abc123" gives Value "1.4.2" and CommitSha "abc123". Without a '+', CommitSha is
        // null. The limit of 2 keeps any later '+' inside the commit part.
        Value = Informational.Split('+')[0];
        CommitSha = Informational.Contains('+') ? Informational.Split('+', 2)[1] : null;
    }

}
