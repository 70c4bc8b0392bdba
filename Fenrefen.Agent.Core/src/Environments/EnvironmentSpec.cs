namespace Fenrefen.Agent.Core.Environments;

/// <summary>Where a session's agent keeps the folder it works in: on this machine, inside a WSL distro, or on an SSH host.</summary>
public enum EnvironmentKind { Local, Wsl, Ssh }

/// <summary>
/// Where a thread runs: the setting that decides which filesystem and which shell the agent works with.
/// </summary>
public sealed record EnvironmentSpec(EnvironmentKind Kind, string Target)
{
    /// <summary>
    /// One shared instance; records compare by value, so any other Local spec equals it anyway.
    /// </summary>
    public static EnvironmentSpec Local { get; } = new(EnvironmentKind.Local, "");

    /// <summary>True for the kinds whose files and commands live somewhere the agent can't reach directly.</summary>
    public bool IsRemote => Kind != EnvironmentKind.Local;

    /// <summary>The stable identifier: <c>local</c>, <c>wsl:&lt;distro&gt;</c> or <c>ssh:&lt;host&gt;</c>.</summary>
    public string Id => Kind switch
    {
        EnvironmentKind.Wsl => $"wsl:{Target}",
        EnvironmentKind.Ssh => $"ssh:{Target}",
        _ => "local",
    };

    /// <summary>What to show for it ("Local", "WSL: Ubuntu-24.04", "SSH: devbox").</summary>
    public string DisplayName => Kind switch
    {
        EnvironmentKind.Wsl => $"WSL: {Target}",
        EnvironmentKind.Ssh => $"SSH: {Target}",
        _ => "Local",
    };

    public override string ToString() => Id;

    /// <summary>
    /// Reads an environment's identifier, normalized, or says why it can't.
    /// A WSL distro name can't contain whitespace, quotes or a path separator; ssh's argument can't start with a dash
    /// and gets only the characters a host name or <c>user@host</c> is made of.
    /// </summary>
    public static EnvironmentSpec? Parse(string? text, out string? error)
    {
        error = null;
        // Null, empty and whitespace-only text all mean local, as does "local" in any casing.
        var raw = (text ?? "").Trim();
        if (raw.Length == 0 || raw.Equals("local", StringComparison.OrdinalIgnoreCase))
            return Local;

        var colon = raw.IndexOf(':');
        // No colon, or nothing before it (":x"), leaves no kind to read.
        if (colon <= 0)
        {
            error = $"'{raw}' isn't an environment: use local, wsl:<distro> or ssh:<host>.";
            return null;
        }

        // Only the kind is lowercased: "WSL:Ubuntu" parses and the distro keeps its case.
        var kind = raw[..colon].ToLowerInvariant();
        // Only the first colon splits, so the target keeps any later ones, as a bracketed IPv6
        // host like ssh:[::1] needs.
        var target = raw[(colon + 1)..].Trim();
        if (target.Length == 0)
        {
            error = $"'{raw}' names no {(kind == "wsl" ? "distro" : "host")}: use {kind}:<{(kind == "wsl" ? "distro" : "host")}>.";
            return null;
        }

        switch (kind)
        {
            case "wsl" when target.Any(c => char.IsWhiteSpace(c) || c is '/' or '\\' or '"' or '\''):
                error = $"'{target}' isn't a WSL distro name.";
                return null;
            case "wsl":
                return new EnvironmentSpec(EnvironmentKind.Wsl, target);

            // A target starting with a dash would be read by ssh as an option, so it is refused
            // before the character check.
            case "ssh" when target.StartsWith('-') ||
                            target.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_' or ':' or '@' or '[' or ']')):
                error = $"'{target}' isn't an ssh host: use a Host name from ~/.ssh/config or user@host.";
                return null;
            case "ssh":
                return new EnvironmentSpec(EnvironmentKind.Ssh, target);

            default:
                error = $"'{raw}' isn't an environment: use local, wsl:<distro> or ssh:<host>.";
                return null;
        }
    }
}
