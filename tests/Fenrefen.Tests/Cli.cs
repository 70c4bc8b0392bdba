using System.Diagnostics;

namespace Fenrefen.Tests;

/// Runs the built fenrefen program as a user would, with HOME in a fresh temp folder.
public static class Cli
{
    public sealed record Result(int ExitCode, string Stdout, string Stderr);

    public static string NewHome() => Directory.CreateTempSubdirectory("fenrefen-home-").FullName;

    public static Result Run(params string[] args) => RunIn(NewHome(), null, null, args);

    public static Result RunIn(string home, string? stdin, IDictionary<string, string>? env, params string[] args) =>
        RunProgramIn("fenrefen.dll", home, stdin, env, args);

    /// One of the built programs (fenrefen.dll, examples' DesktopHost.dll) run in HOME to its end.
    public static Result RunProgramIn(string program, string home, string? stdin, IDictionary<string, string>? env, params string[] args)
    {
        using var p = StartProgram(program, home, env, args);
        if (stdin is not null) p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException(program + " " + string.Join(' ', args)); }
        return new Result(p.ExitCode, stdout.Result, stderr.Result);
    }

    /// fenrefen started in HOME (its working folder too), with no update check, crash reports, telemetry, browser or
    /// logo, its three streams left to the caller.
    public static Process Start(string home, IDictionary<string, string>? env, params string[] args) =>
        StartProgram("fenrefen.dll", home, env, args);

    private static Process StartProgram(string program, string home, IDictionary<string, string>? env, string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = home };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["HOME"] = home;
        start.Environment["USERPROFILE"] = home;
        foreach (var flag in new[] { "FENREFEN_NO_UPDATE_CHECK", "FENREFEN_NO_CRASH_REPORTS", "DO_NOT_TRACK", "FENREFEN_NO_BROWSER", "FENREFEN_NO_LOGO" }) start.Environment[flag] = "1";
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) start.Environment[k] = v;
        return Process.Start(start)!;
    }
}
