using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Fenrefen.Agent.Core.Environments;

/// <summary>
/// Runs the bootstrap script on a host over ssh, handed to that host's /bin/sh.
/// </summary>
public sealed class SshLauncher : IRemoteLauncher
{
    public string Host { get; }
    public string Program { get; } = "ssh";
    public IReadOnlyList<string> ExtraOptions { get; } = Array.Empty<string>();

    public SshLauncher(string host) => Host = host;

    public string Describe => $"ssh {Host}";

    /// <summary>
    /// An ssh_config(5) file to read instead of ~/.ssh/config, taken from FENREFEN_SSH_CONFIG - unset,
    /// empty or missing means ssh's default.
    /// </summary>
    public static string ConfigFileOverride
    {
        get
        {
            var path = Environment.GetEnvironmentVariable("FENREFEN_SSH_CONFIG");
            return string.IsNullOrEmpty(path) || !System.IO.File.Exists(path) ? null : path;
        }
    }

    /// <summary>
    /// The environment variable and the file's existence are checked on every read. -F goes before
    /// ExtraOptions.
    /// </summary>
    public IReadOnlyList<string> Options =>
        [..(ConfigFileOverride is { } cfg ? new[] { "-F", cfg } : Array.Empty<string>()), ..ExtraOptions];

    public ProcessStartInfo Create(string script)
    {
        var psi = RemoteProcess.NewStartInfo(Program);
        // -T: a bootstrap session never needs a terminal; BatchMode turns a host-key or password
        // question into a failed start instead.
        psi.ArgumentList.Add("-T");
        psi.ArgumentList.Add("-o");
        psi.ArgumentList.Add("BatchMode=yes");
        psi.ArgumentList.Add("-o");
        psi.ArgumentList.Add("ConnectTimeout=15");
        psi.ArgumentList.Add("-o");
        psi.ArgumentList.Add("ServerAliveInterval=30"); // a dead hop ends in minutes instead of never
        foreach (var extra in Options)
            psi.ArgumentList.Add(extra);
        // "--" ends ssh's options, so a host starting with '-' is read as the destination, not as
        // an option.
        psi.ArgumentList.Add("--");
        psi.ArgumentList.Add(Host);
        // ssh passes the command as a string that the remote login shell parses again, so it must
        // survive that shell's quoting.
        psi.ArgumentList.Add(LoginShellCommand(script));
        return psi;
    }

    // The script travels base64-encoded, so the remote login shell can't re-split or expand it.
    public static string LoginShellCommand(string script)
    {
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(script));
        // Base64 uses only letters, digits, '+', '/' and '=', so it sits safely inside single
        // quotes. For example, "echo hi" travels as ZWNobyBoaQ==.
        return "exec /bin/sh -c 'eval \"$(printf %s " + encoded + " | base64 -d)\"'";
    }
}

/// <summary>
/// Runs the bootstrap via wsl.exe -d &lt;distro&gt;, for a project that lives inside WSL.
/// </summary>
public sealed class WslLauncher : IRemoteLauncher
{
    public string Distro { get; }

    public WslLauncher(string distro)
    {
        Distro = distro;
    }

    public string Describe => $"wsl.exe -d {Distro}";

    public ProcessStartInfo Create(string script)
    {
        var psi = RemoteProcess.NewStartInfo("wsl.exe");
        psi.ArgumentList.Add("-d");
        psi.ArgumentList.Add(Distro);
        // `--exec`: runs /bin/sh directly rather than through the distro's default shell.
        psi.ArgumentList.Add("--exec");
        psi.ArgumentList.Add("/bin/sh");
        psi.ArgumentList.Add("-c");
        // With --exec, the script reaches /bin/sh as one argument and no base64 wrapping is
        // needed.
        psi.ArgumentList.Add(script);
        return psi;
    }
}

internal static class RemoteProcess
{
    internal static ProcessStartInfo NewStartInfo(string program)
    {
        return new ProcessStartInfo(program)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
    }
}
