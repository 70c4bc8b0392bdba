/*
 * Picks the product label for a run: "CLI-Headless" or "CLI" from the CI flag, JSON mode and
 * redirection, or "SDK" for an ACP client whose name is on a known list.
 */
using System;
using System.Collections.Generic;

namespace Fenrefen.Cli.Services;

internal static class CliIdentity
{
    public static string ProductAtStart(bool ci)
        => ci ? "CLI-Headless" : "CLI";

    public static string ForChat(bool ci, bool interactive, bool json, bool inputRedirected, bool outputRedirected)
    {
        // A non-interactive run with only stdout piped is headless, while an interactive run stays
        // "CLI" even when redirected.
        return ci || json || (!interactive && (inputRedirected || outputRedirected))
            ? "CLI-Headless" : "CLI";
    }

    public static string ForAcp(string? clientName, bool ci)
        => clientName is not null && SdkClientNames.Contains(clientName.Trim())
            ? "SDK"
            : ProductAtStart(ci);

    /// <summary>
    /// Names are trimmed and compared ignoring case, so " Fenrefen-SDK " matches.
    /// </summary>
    internal static readonly IReadOnlySet<string> SdkClientNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "@fenrefen/sdk",
        "fenrefen-sdk",
    };
}
