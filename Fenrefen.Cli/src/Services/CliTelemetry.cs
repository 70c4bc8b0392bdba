/*
 * Builds the telemetry object for a CLI run, or gives null when telemetry is off or fails to
 * start. Settings are layered over the user-settings environment. Configuration problems are
 * printed to stderr but don't stop startup. An exception while starting the client is printed and
 * logged, and yields null rather than propagating.
 */
using System;
using System.Collections.Generic;

using Fenrefen.Agent.Core.Services.Telemetry;

namespace Fenrefen.Cli.Services;

internal static class CliTelemetry
{
    public static AgentTelemetry? Create(IReadOnlyDictionary<string, string> userSettingsEnv, string? terminalType = null)
    {
        var configured = Fenrefen.Agent.Core.Services.Telemetry.TelemetrySettings.Layered(userSettingsEnv);
        var settings = TelemetrySettings.From(configured);
        if (!settings.Enabled)
            return null;
        // Problems are printed only once telemetry is known to be enabled, so a disabled setup
        // stays silent.
        foreach (var problem in settings.Problems)
            Console.Error.WriteLine("[telemetry] " + problem);
        try
        {
            var client = new TelemetryClient("fenrefen", CliVersion.Value)
            {
                TerminalType = terminalType ?? TelemetryClient.DetectTerminal(),
            };
            return AgentTelemetry.Create(settings, client);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[telemetry] Couldn't start the OpenTelemetry export: " + ex.Message);
            Logger.Error("Telemetry didn't start", ex);
            return null;
        }
    }

    /// <summary>
    /// continued takes precedence: with both flags true the result is "continue".
    /// </summary>
    public static string StartType(bool continued, bool resumed)
        => continued ? "continue" : resumed ? "resume" : "fresh";
}
