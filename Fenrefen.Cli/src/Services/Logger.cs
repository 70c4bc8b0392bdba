using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Services;

/// <summary>
/// The CLI's own log: errors go to <c>fenrefen.log</c> under the config folder, and to stderr as
/// well with <c>--verbose</c>. Logging never throws.
/// </summary>
public static class Logger
{
    private static readonly object Gate = new();

    public static bool Verbose { get; set; }

    public static string LogFile => Path.Combine(AgentPaths.RootDir, "fenrefen.log");

    public static void Error(string message, Exception? ex = null)
    {
        var line = $"{DateTime.UtcNow:O} ERROR {message}{(ex is null ? "" : Environment.NewLine + ex)}";
        lock (Gate)
        {
            try
            {
                AgentPaths.EnsureRootDir();
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
            catch
            {
            }
        }
        if (Verbose)
        {
            Console.Error.WriteLine(line);
        }
    }

    /// <summary>Sends a crash report where the user allowed it (AutoErrorReports.IsAllowed); never throws.</summary>
    public static Task SendCrashReportAsync(string context, Exception ex)
    {
        Error(context, ex);
        return AutoErrorReports.ReportAsync(context, ex);
    }
}
