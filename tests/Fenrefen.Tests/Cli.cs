using System.Diagnostics;

namespace Fenrefen.Tests;

/// Runs the built fenrefen program as a user would, with HOME in a fresh temp folder.
public static class Cli
{
    public sealed record Result(int ExitCode, string Stdout, string Stderr);

    public static string NewHome() => Directory.CreateTempSubdirectory("fenrefen-home-").FullName;

    public static Result Run(params string[] args) => RunIn(NewHome(), null, null, args);

    public static Result RunIn(string home, string? stdin, IDictionary<string, string>? env, params string[] args)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "fenrefen.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = home };
        start.ArgumentList.Add(dll);
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["HOME"] = home;
        start.Environment["USERPROFILE"] = home;
        start.Environment["FENREFEN_NO_UPDATE_CHECK"] = "1";
        start.Environment["FENREFEN_NO_CRASH_REPORTS"] = "1";
        start.Environment["DO_NOT_TRACK"] = "1";
        start.Environment["FENREFEN_NO_BROWSER"] = "1";
        start.Environment["FENREFEN_NO_LOGO"] = "1";
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) start.Environment[k] = v;
        using var p = Process.Start(start)!;
        if (stdin is not null) p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException("fenrefen " + string.Join(' ', args)); }
        return new Result(p.ExitCode, stdout.Result, stderr.Result);
    }
}
