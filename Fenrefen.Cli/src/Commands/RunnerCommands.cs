using System.ComponentModel;
using System.Runtime.InteropServices;
using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Cli.Runner;
using Fenrefen.Cli.Runner.Wire;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// Options shared by the "fenrefen runner …" commands.
/// </summary>
public class RunnerSettings : CommandSettings
{
    [CommandOption("--server <URL>")]
    [Description("The Fenrefen API. Default: $FENREFEN_RUNNER_URL, else https://api.runner-host.example.")]
    public string? Server { get; set; }

    public Uri ServerUri =>
        new((Server ?? Environment.GetEnvironmentVariable("FENREFEN_RUNNER_URL")
                    ?? "https://api.runner-host.example").TrimEnd('/') + "/");
}

internal static partial class RunnerHost
{
    /// <summary>The environment variable holding the runner's API token.</summary>
    public const string TokenVariable = "FENREFEN_RUNNER_TOKEN";

    /// <summary>The environment variable holding a registration token.</summary>
    public const string RegistrationTokenVariable = "FENREFEN_RUNNER_REGISTRATION_TOKEN";

    /// <summary>
    /// This is kept in a static field so the registration stays reachable; once it is disposed or
    /// finalized, SIGTERM no longer reaches the handler. Calling StopOnSignal again replaces the
    /// one held here.
    /// </summary>
    private static PosixSignalRegistration? _terminateRegistration;

    public static void Log(string message) =>
        Console.Error.WriteLine($"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ} [runner] {message}");

    /// <summary>geteuid, the thing that says whether setuid can work.</summary>
    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint GetEuid();

    /// <summary>getpwnam: a named user's passwd entry, or null when there's no such user.</summary>
    [DllImport("libc", EntryPoint = "getpwnam")]
    private static extern IntPtr GetPwNam(string name);

    public static bool IsRoot => OperatingSystem.IsLinux() && GetEuid() == 0;

    /// <summary>
    /// Who a sandbox runs as: a Linux user. Off Linux there's none, and the
    /// reason comes back instead.
    /// </summary>
    public static ((int Uid, int Gid)? Ids, string? Error) ResolveRunAs(string? name)
    {
        if (!OperatingSystem.IsLinux()) return (null, "not Linux");
        // Unnamed, a root runner hands jobs to the image's 'agent' user; any other runner keeps them as itself.
        name ??= IsRoot ? "agent" : null;
        if (name is null) return (null, Environment.UserName);
        if (!IsRoot) return (null, $"{Environment.UserName}; only root can run jobs as {name}");
        var entry = GetPwNam(name);
        // struct passwd: pw_name and pw_passwd (two pointers), then pw_uid and pw_gid.
        return entry == IntPtr.Zero
            ? (null, $"{Environment.UserName}; there's no user {name}")
            : ((Marshal.ReadInt32(entry, 2 * IntPtr.Size), Marshal.ReadInt32(entry, 2 * IntPtr.Size + 4)), null);
    }

    /// <summary>
    /// A token from a file beats one from the environment. null when there
    /// isn't one.
    /// </summary>
    public static string? ReadToken(string? file, string variable)
    {
        // If a file is named but doesn't exist, the result is null, and the environment variable
        // is not tried instead.
        if (file != null)
        {
            // Trim drops the newline that WriteToken appends.
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }
        var environment = Environment.GetEnvironmentVariable(variable);
        // A value that is only whitespace counts as no token.
        return string.IsNullOrWhiteSpace(environment) ? null : environment.Trim();
    }

    public static void WriteToken(string file, string token)
    {
        // GetFullPath comes first so that a bare file name still yields its folder. The folder is
        // null only for a filesystem root.
        var folder = Path.GetDirectoryName(Path.GetFullPath(file));
        if (folder != null)
        {
            Directory.CreateDirectory(folder);
        }
        File.WriteAllText(file, token + "\n");
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows the file is left readable and writable by its owner only (600), as
            // --token-file promises.
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    /// <summary>
    /// Ctrl+C or SIGTERM cancels the returned token instead of ending the
    /// process, so the runner can stop gracefully.
    /// </summary>
    public static CancellationToken StopOnSignal()
    {
        var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel keeps the process alive, so the cancelled token is the only effect of
            // Ctrl+C.
            e.Cancel = true;
            stop.Cancel();
        };
        _terminateRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            stop.Cancel();
        });
        return stop.Token;
    }

    /// <summary>
    /// The directory that keeps repository caches between jobs, after
    /// clearing unused ones. null when it is unset or missing.
    /// </summary>
    public static string? CacheRoot()
    {
        var root = Environment.GetEnvironmentVariable("FENREFEN_RUNNER_CACHE_DIR");
        // A variable that is unset or empty, or that names no existing directory, means no cache;
        // nothing is created.
        if (root is not { Length: > 0 } || !Directory.Exists(root))
        {
            return null;
        }
        var swept = JobCaches.Sweep(root, DateTime.UtcNow);
        if (swept > 0)
        {
            Log($"cleared {swept} unused repository cache(s)");
        }
        return root;
    }

    /// <summary>
    /// GitHub's API root: $FENREFEN_GITHUB_API_URL when set (GitHub Enterprise, or a stand-in), else
    /// api.github.com.
    /// </summary>
    public static string GitHubApiOrigin =>
        Environment.GetEnvironmentVariable("FENREFEN_GITHUB_API_URL") is { Length: > 0 } api ? api.TrimEnd('/') + "/" : "https://api.github.com/";

    /// <summary>
    /// Where a GitHub repository clones from: under $FENREFEN_GITHUB_URL when set (any URL or path git
    /// understands), else github.com. GitLab repositories clone from their own host.
    /// </summary>
    public static string CloneUrl(string repo) =>
        Environment.GetEnvironmentVariable("FENREFEN_GITHUB_URL") is { Length: > 0 } git && !GitWorkspace.IsGitLab(repo)
            ? $"{git.TrimEnd('/')}/{repo}.git" : GitWorkspace.CloneUrl(repo);

    /// <summary>
    /// For example, "gpu, linux,,x86" gives [gpu, linux, x86]. An explicit empty --labels is not
    /// null, so it hides the environment variable and gives an empty list.
    /// </summary>
    public static List<string> Labels(string? csv) =>
        (csv ?? Environment.GetEnvironmentVariable("FENREFEN_RUNNER_LABELS") ?? string.Empty)
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .ToList();
}

/// <summary>
/// fenrefen runner register: redeems a registration token and prints the
/// runner's token. One line on stdout, so it scripts; --token-file writes
/// it to a file instead.
/// </summary>
public sealed class RunnerRegisterCommand : AsyncCommand<RunnerRegisterCommand.Settings>
{
    public sealed class Settings : RunnerSettings
    {
        [CommandOption("--registration-token <TOKEN>")]
        [Description("A trr_ token from the Portal. Default: $FENREFEN_RUNNER_REGISTRATION_TOKEN.")]
        public string? RegistrationToken { get; set; }

        [CommandOption("--name <NAME>")]
        public string? Name { get; set; }

        [CommandOption("--labels <LIST>")]
        [Description("Comma-separated labels, added to the registration token's.")]
        public string? Labels { get; set; }

        [CommandOption("--token-file <PATH>")]
        [Description("Write the runner token here (mode 600) instead of printing it.")]
        public string? TokenFile { get; set; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        // A flag value is used as given; only the environment fallback is trimmed and checked for
        // blanks.
        var registrationToken = settings.RegistrationToken
            ?? RunnerHost.ReadToken(null, RunnerHost.RegistrationTokenVariable);
        if (registrationToken == null)
        {
            AnsiConsole.MarkupLine("[red]Give a registration token: --registration-token trr_… or $FENREFEN_RUNNER_REGISTRATION_TOKEN.[/]");
            // Exit code 2 means no registration token was found.
            return 2;
        }

        using var api = new ControlPlaneClient(settings.ServerUri);
        try
        {
            var registered = await api.RegisterAsync(new RegisterRequest
            {
                RegistrationToken = registrationToken,
                Name = settings.Name ?? Environment.MachineName,
                Labels = RunnerHost.Labels(settings.Labels),
                Runner = RunnerHost.Report(1, null),
            }, CancellationToken.None);

            if (settings.TokenFile != null)
            {
                RunnerHost.WriteToken(settings.TokenFile, registered.RunnerToken);
                // The path is escaped so that brackets in it aren't read as Spectre markup.
                AnsiConsole.MarkupLine($"Registered runner [bold]{registered.RunnerId}[/]; its token is in {Markup.Escape(settings.TokenFile)}.");
            }
            else
            {
                // stdout, so "fenrefen runner register > runner.token" works.
                Console.WriteLine(registered.RunnerToken);
            }
            return 0;
        }
        catch (RunnerAuthException e)
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(e.Message)}[/]");
            // Exit code 3 is used only for RunnerAuthException; any other exception from
            // RegisterAsync propagates.
            return 3;
        }
    }
}

/// <summary>
/// fenrefen runner cache clean: deletes the repository caches no job has used
/// for two weeks, as the runner does at startup. Prints how many went.
/// </summary>
public sealed class RunnerCacheCleanCommand : Command<RunnerCacheCleanCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandOption("--cache-dir <PATH>")]
        [Description("The runner's cache directory. Default: $FENREFEN_RUNNER_CACHE_DIR.")]
        public string? CacheDir { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        var root = settings.CacheDir ?? Environment.GetEnvironmentVariable(JobCaches.RootVariable);
        if (string.IsNullOrEmpty(root))
        {
            AnsiConsole.MarkupLine($"[red]Give the cache directory: --cache-dir or ${JobCaches.RootVariable}.[/]");
            return 2;
        }
        var removed = JobCaches.Sweep(root, DateTime.UtcNow);
        AnsiConsole.MarkupLine($"Removed {removed} repository cache(s) unused for {JobCaches.KeepUnusedFor.TotalDays:0} days from {Markup.Escape(root)}.");
        return 0;
    }
}
