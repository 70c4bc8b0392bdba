using System.Globalization;
using System.Text.RegularExpressions;

namespace Fenrefen.Cli.Runner;

/// <summary>
/// One command from .fenrefen/agent.yml's setup and checks lists: the name it's shown by, the command text,
/// and how long it may run.
/// </summary>
public sealed record AgentYamlStep(string Name, string Run, TimeSpan Timeout);

/// <summary>
/// A secret agent.yml asks the workflow for: which commands (setup, checks) and/or the agent may see it —
/// so a step that has no use for a credential can't read it.
/// </summary>
public sealed record AgentYamlSecret(string Name, bool Setup, bool Checks, bool Agent);

/// <summary>
/// The repository's own statement of how Fenrefen should work on it: the agent, its model, its setup and
/// verification commands, where it may reach, and how its change is published.
///
/// Deliberately a small subset of YAML: comments,
/// `key: value` pairs, and lists — inline (`[a, b]`) or one per line (`- a`). A file that doesn't
/// follow it fails the run with a message rather than being guessed at, and one that names
/// something this runner doesn't know is read over with a warning.
/// </summary>
public sealed class AgentYaml
{
    /// <summary>
    /// The file's place in a repository: .fenrefen/agent.yml, at the root.
    /// </summary>
    public const string Path = ".fenrefen/agent.yml";

    /// <summary>How many commands setup or checks takes.</summary>
    public const int MaxSteps = 20;

    /// <summary>How long one command's text may be, in characters.</summary>
    public const int MaxCommandLength = 4000;

    /// <summary>How many secrets the file may name: 20, the same as the most commands setup or checks takes.</summary>
    public const int MaxSecrets = 20;

    /// <summary>How long one command runs, by default — 10 minutes: timeout: names another, up to <see cref="MaxStepTimeout"/>.</summary>
    public static readonly TimeSpan DefaultStepTimeout = TimeSpan.FromMinutes(10);

    /// <summary>The longest one command may ask to run — an hour.</summary>
    public static readonly TimeSpan MaxStepTimeout = TimeSpan.FromHours(1);

    /// <summary>The agent the repository names — claude-code, opencode or fenrefen — or null when the file names none.</summary>
    public string? Agent { get; private set; }

    /// <summary>The model the agent is asked for, as the agent names its own.</summary>
    public string? Model { get; private set; }

    /// <summary>How long the agent may run, when the file names a limit.</summary>
    public TimeSpan? MaxRuntime { get; private set; }

    /// <summary>How much the agent may spend on this fix, in dollars, when the file names an amount above zero.</summary>
    public decimal? MaxCostUsd { get; private set; }

    /// <summary>Whether the file asks for the agent's plan to be approved (require_plan_approval).</summary>
    public bool RequirePlanApproval { get; private set; }

    /// <summary>The file's format version; 1 is the only one read.</summary>
    public int Version { get; private set; } = 1;

    /// <summary>The commands that prepare the repository before the agent runs.</summary>
    public List<AgentYamlStep> Setup { get; } = [];

    /// <summary>The commands that verify the agent's change.</summary>
    public List<AgentYamlStep> Checks { get; } = [];

    /// <summary>What to make of a checks command failing — draft opens the change as a draft pull request,
    /// abandon leaves the change unpublished.</summary>
    public string OnCheckFailure { get; private set; } = "draft";

    /// <summary>Where the agent may reach: host names (and *.suffix names, any of a host's subdomains) only.</summary>
    public List<string> NetworkAllow { get; } = [];

    /// <summary>The MCP servers the file names, trimmed and lowercased, each once.</summary>
    public List<string> McpServers { get; } = [];

    /// <summary>When the change is published as a pull request: as a draft (the default, draft: false changes it), with these
    /// labels and these reviewers.</summary>
    public bool PullRequestDraft { get; private set; } = true;

    /// <summary>
    /// Labels are kept as written: not trimmed, lowercased or deduplicated.
    /// </summary>
    public List<string> PullRequestLabels { get; } = [];

    /// <summary>
    /// Reviewers are kept as written, like labels.
    /// </summary>
    public List<string> PullRequestReviewers { get; } = [];

    /// <summary>Variables the file's env: section names, with their values as text.</summary>
    public Dictionary<string, string> Env { get; } = new(StringComparer.Ordinal);

    /// <summary>Which secrets the run may see (see AgentYamlSecret): names, not values.</summary>
    public List<AgentYamlSecret> Secrets { get; } = [];

    /// <summary>What the file said that this runner doesn't know: top-level keys and versions it reads over — not a failure.</summary>
    public List<string> Warnings { get; } = [];

    /// <summary>An empty agent.yml: no steps, nowhere to reach, one draft pull request.</summary>
    public static AgentYaml Empty() => new();

    /// <summary>Reads agent.yml's text: the settings, or a message saying what's wrong with the file.</summary>
    public static ParseResult Parse(string text)
    {
        object? value;
        try
        {
            value = MiniYaml.Parse(text);
        }
        catch (MiniYaml.YamlException error)
        {
            return new ParseResult(null, $"{Path} {error.Message}");
        }
        var config = new AgentYaml();
        // An empty or comment-only file gives the defaults: draft pull requests, no steps and no
        // hosts.
        if (value is null) return new ParseResult(config, null);   // a comment-only file reads as the stock one
        if (value is not Dictionary<string, object?> map)
            return new ParseResult(null, $"{Path} must be a set of keys, like 'agent: claude-code'.");
        try
        {
            // An unknown key is only warned about, and the rest of the file is still read.
            // KnownKeys compares exactly, so 'Agent' counts as unknown.
            foreach (var key in map.Keys.Where(k => !KnownKeys.Contains(k)))
                config.Warnings.Add($"'{key}' isn't a setting this runner knows; it was left out.");
            // Version is compared as text, so '1.0' draws the warning. A list or map here fails
            // the run, and Version stays 1 either way.
            if (map.TryGetValue("version", out var version) && version is not null && Text(version, "version") != "1")
                config.Warnings.Add("version isn't 1; reading it as version 1.");
            // Lowercased before the check, so 'Claude-Code' is accepted and stored as claude-code.
            config.Agent = OptionalText(map, "agent")?.ToLowerInvariant();
            if (config.Agent is not (null or "claude-code" or "opencode" or "fenrefen"))
                throw new FormatException("agent is claude-code, opencode or fenrefen.");
            config.Model = OptionalText(map, "model");
            if (OptionalText(map, "max_runtime") is { } runtimeText)
                config.MaxRuntime = ParseDuration(runtimeText, "max_runtime");
            if (OptionalText(map, "max_cost") is { } costText)
            {
                if (!MiniYaml.TryDecimal(costText, out var dollars) || dollars <= 0)
                    throw new FormatException("max_cost is a dollar amount above zero, like 5.00.");
                config.MaxCostUsd = dollars;
            }
            ReadSteps(map, "setup", config.Setup);
            ReadSteps(map, "checks", config.Checks);
            if (OptionalText(map, "on_check_failure") is { } failureText)
            {
                config.OnCheckFailure = failureText.ToLowerInvariant();
                if (config.OnCheckFailure is not ("draft" or "abandon")) throw new FormatException("on_check_failure is draft or abandon.");
            }
            if (map.TryGetValue("network", out var networkValue) && networkValue is not null)
            {
                if (networkValue is not Dictionary<string, object?> network)
                    throw new FormatException("network is a set of keys, like 'allow: [registry.npmjs.org]'.");
                foreach (var entry in Strings(network.GetValueOrDefault("allow"), "network.allow"))
                {
                    var host = entry.Trim().ToLowerInvariant();
                    if (!HostPattern.IsMatch(host))
                        throw new FormatException($"network.allow: '{entry}' isn't a host name, like registry.npmjs.org or *.example.com.");
                    // Matching happens after trimming and lowercasing, so 'Example.com' and
                    // 'example.com ' count as one host.
                    if (!config.NetworkAllow.Contains(host)) config.NetworkAllow.Add(host); // twice, read once
                }
            }
            config.McpServers.AddRange(Strings(map.GetValueOrDefault("mcp_servers"), "mcp_servers")
                .Select(s => s.Trim().ToLowerInvariant()).Distinct());   // read once, too, by the same rule
            if (map.TryGetValue("pull_request", out var pullRequestValue) && pullRequestValue is not null)
            {
                if (pullRequestValue is not Dictionary<string, object?> pullRequest)
                    throw new FormatException("pull_request is a set of keys.");
                if (OptionalText(pullRequest, "draft") is { } draft)
                    config.PullRequestDraft = MiniYaml.TryBool(draft, out var isDraft) ? isDraft
                        : throw new FormatException("pull_request.draft is true or false.");
                config.PullRequestLabels.AddRange(Strings(pullRequest.GetValueOrDefault("labels"), "pull_request.labels"));
                config.PullRequestReviewers.AddRange(Strings(pullRequest.GetValueOrDefault("reviewers"), "pull_request.reviewers"));
            }
            // This has to come before ReadSecrets, which refuses a secret whose name is already in
            // Env; swapped, that check would always see an empty Env. Env compares names exactly,
            // so NPM_TOKEN in secrets and npm_token in env both pass.
            ReadEnv(map, config);
            ReadSecrets(map, config);
            if (OptionalText(map, "require_plan_approval") is { } approvalText)
                config.RequirePlanApproval = MiniYaml.TryBool(approvalText, out var approved) ? approved
                    : throw new FormatException("require_plan_approval is true or false.");
        }
        catch (FormatException error)
        {
            // Any refused setting discards the whole result, warnings included, so no partly read
            // settings come back.
            return new ParseResult(null, $"{Path}: {error.Message}");
        }
        return new ParseResult(config, null);
    }

    /// <summary>
    /// A file's env: section: NAME: value pairs, values as text.
    /// </summary>
    private static void ReadEnv(Dictionary<string, object?> map, AgentYaml config)
    {
        if (!map.TryGetValue("env", out var value) || value is null) return;
        if (value is not Dictionary<string, object?> pairs)
            throw new FormatException("env is a set of NAME: value pairs.");
        // The count is checked before any name, so 51 variables fail on the count alone.
        if (pairs.Count > MaxVariables)
            throw new FormatException($"env has at most {MaxVariables} variables.");
        foreach (var (name, raw) in pairs)
        {
            CheckName(name, "env");
            // A key with nothing after it ('FOO:') reads as an empty value, not a failure.
            var text = raw switch { null => string.Empty, string s => s, _ => throw new FormatException($"env.{name} is a single value.") };
            if (text.Length > MaxValueLength)
                throw new FormatException($"env.{name} is longer than {MaxValueLength} characters.");
            config.Env[name] = text;
        }
    }

    /// <summary>
    /// A file's secrets: section: names, bare or as { name, for: [setup, checks, agent] }.
    /// </summary>
    private static void ReadSecrets(Dictionary<string, object?> map, AgentYaml config)
    {
        if (!map.TryGetValue("secrets", out var value) || value is null) return;
        // Unlike labels or network.allow, a single bare name here is refused; secrets must be a
        // list.
        if (value is not List<object?> list) throw new FormatException("secrets is a list of names, like [NPM_TOKEN].");
        // The count is checked before the entries, so 21 names fail even if all are valid.
        if (list.Count > MaxSecrets) throw new FormatException($"secrets has at most {MaxSecrets} names.");
        for (var i = 0; i < list.Count; i++)
        {
            string name;
            // A bare name, or one without 'for:', reaches setup only; checks and the agent don't
            // see it.
            var audience = new[] { "setup" };   // absent 'for:', setup only
            switch (list[i])
            {
                case string bare:
                    name = bare.Trim();
                    break;
                case Dictionary<string, object?> secret:
                    name = (OptionalText(secret, "name") ?? throw new FormatException($"secrets[{i + 1}] needs 'name'.")).Trim();
                    // 'for:' may be one value ('for: agent') or a list. An empty list, or any
                    // other word, is refused. Repeats are harmless.
                    if (secret.ContainsKey("for"))
                        if ((audience = Strings(secret["for"], $"secrets[{i + 1}].for").Select(a => a.Trim().ToLowerInvariant()).ToArray()) is { Length: 0 } || audience.Any(a => a is not ("setup" or "checks" or "agent")))
                            throw new FormatException($"secrets[{i + 1}].for is a list of setup, checks and agent.");
                    break;
                default:
                    throw new FormatException($"secrets[{i + 1}] is a name, or 'name:' with an optional 'for:'.");
            }
            CheckName(name, $"secrets[{i + 1}]");
            if (config.Env.ContainsKey(name)) throw new FormatException($"{name} is in both env and secrets.");
            // Duplicates are matched exactly, case included.
            if (config.Secrets.Any(s => s.Name == name)) throw new FormatException($"secrets names {name} twice.");
            config.Secrets.Add(new AgentYamlSecret(name, audience.Contains("setup"), audience.Contains("checks"), audience.Contains("agent")));
        }
    }

    /// <summary>
    /// A variable or secret this file may name: an environment variable's name, and not one the runner owns.
    /// </summary>
    private static void CheckName(string name, string where)
    {
        if (!VariableName.IsMatch(name))
            throw new FormatException($"{where}: '{name}' isn't a variable name (letters, digits and _, not starting with a digit).");
        if (IsReserved(name))
            throw new FormatException($"{where}: {name} is set by the runner itself.");
    }

    public const int MaxVariables = 50;
    public const int MaxValueLength = 4000;

    /// <summary>
    /// Names the runner owns — the process's own paths and proxies, and the runner's and agents' prefixes — which this file may not set.
    /// </summary>
    public static bool IsReserved(string name)
    {
        // Reserved names are compared case-insensitively, so 'path' and 'Fenrefen_x' are refused
        // just as PATH and FENREFEN_X are.
        var upper = name.ToUpperInvariant();
        return upper is "PATH" or "HOME" or "TMPDIR"
                   or "HTTP_PROXY" or "HTTPS_PROXY" or "NO_PROXY" or "ALL_PROXY" or "NPM_CONFIG_PROXY" or "NPM_CONFIG_HTTPS_PROXY"
               || upper.StartsWith("FENREFEN_", StringComparison.Ordinal) || upper.StartsWith("ANTHROPIC_", StringComparison.Ordinal) || upper.StartsWith("CLAUDE_", StringComparison.Ordinal)
               || upper.StartsWith("OPENCODE_", StringComparison.Ordinal) || upper.StartsWith("LD_", StringComparison.Ordinal);
    }

    private static readonly HashSet<string> KnownKeys = new(StringComparer.Ordinal)
    {
        "version", "agent", "model", "small_model", "max_runtime", "max_cost", "runner_labels",
        "setup", "checks", "on_check_failure", "network", "mcp_servers", "triggers",
        "pull_request", "require_plan_approval", "env", "secrets",
    };
    /// <summary>
    /// A name is one leading letter or _ plus up to 99 more characters, so at most 100.
    /// </summary>
    private static readonly Regex VariableName = new(@"^[A-Za-z_][A-Za-z0-9_]{0,99}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A host needs at least two labels, so 'localhost' is refused. '*.' is allowed only at the
    /// front, and a :port of one to five digits may follow. Input is lowercased before it is
    /// matched, so only lowercase is listed here.
    /// </summary>
    private static readonly Regex HostPattern =
        new(@"^(\*\.)?[a-z0-9]([a-z0-9-]*[a-z0-9])?(\.[a-z0-9]([a-z0-9-]*[a-z0-9])?)+(:\d{1,5})?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A duration as a repository writes one: plain seconds, or '30m', '1h', '1h30m', '90s'.
    /// </summary>
    public static TimeSpan ParseDuration(string text, string field)
    {
        text = text.Trim().ToLowerInvariant();
        // NumberStyles.None allows digits only, with no sign or spaces. '0' fails the seconds > 0
        // test and then fails the pattern too, because a bare number has no unit.
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) && seconds > 0)
            return TimeSpan.FromSeconds(seconds);
        // Units come in the order h, m, s, each at most once, so '30m1h' is refused. The pattern
        // also matches the empty string, which is why the length is checked below.
        var match = Regex.Match(text, @"^(?:(\d+)h)?(?:(\d+)m)?(?:(\d+)s)?$", RegexOptions.CultureInvariant);
        // This only reads match; it is called only after match.Success is checked below.
        int Part(int group) => match.Groups[group].Success
            ? int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture) : 0;
        if (!match.Success || text.Length == 0) throw new FormatException($"{field} is a duration like 45m, 1h30m or 90s.");
        // Each part may exceed its unit, since TimeSpan carries the overflow: '90m' is 1h30m, and
        // '1h30m' is 5400 seconds. '0h0m' comes to zero and is refused on the next line.
        var span = new TimeSpan(Part(1), Part(2), Part(3));
        if (span <= TimeSpan.Zero) throw new FormatException($"{field} must be longer than zero.");
        return span;
    }

    /// <summary>A setup/checks list: each entry is a command, or an object with run (and optionally name and timeout).</summary>
    private static void ReadSteps(Dictionary<string, object?> map, string key, List<AgentYamlStep> steps)
    {
        if (!map.TryGetValue(key, out var value) || value is null) return;
        // A single command written without a list is refused; setup and checks must be lists.
        if (value is not List<object?> list) throw new FormatException($"{key} is a list of commands.");
        if (list.Count > MaxSteps) throw new FormatException($"{key} has at most {MaxSteps} commands.");
        for (var i = 0; i < list.Count; i++)
        {
            string run;
            string? name = null;
            var timeout = DefaultStepTimeout;
            switch (list[i])
            {
                case string bare:
                    run = bare;
                    break;
                case Dictionary<string, object?> step:
                    run = OptionalText(step, "run") ?? throw new FormatException($"{key}[{i + 1}] needs 'run'.");
                    name = OptionalText(step, "name");
                    if (OptionalText(step, "timeout") is { } timeoutText)
                        timeout = ParseDuration(timeoutText, $"{key}[{i + 1}].timeout");
                    break;
                default:
                    throw new FormatException($"{key}[{i + 1}] is a command, or 'run:' with an optional 'name:' and 'timeout:'.");
            }
            // Trimming comes before both checks, so a whitespace-only command counts as empty, and
            // surrounding spaces don't count toward the 4000.
            run = run.Trim();
            if (run.Length == 0) throw new FormatException($"{key}[{i + 1}] is empty.");
            if (run.Length > MaxCommandLength) throw new FormatException($"{key}[{i + 1}] is longer than {MaxCommandLength} characters.");
            // This limit applies to steps only; max_runtime above has no upper bound here.
            if (timeout > MaxStepTimeout) throw new FormatException($"{key}[{i + 1}].timeout is at most 1h.");
            // A step given no name is shown by its command's first line.
            steps.Add(new AgentYamlStep(name ?? FirstLine(run), run, timeout));
        }
    }

    private static string FirstLine(string run)
    {
        // Trim drops the '\r' that a CRLF file leaves before the '\n'.
        var line = run.Split('\n')[0].Trim();
        // A name is at most 60 characters plus the ellipsis, so 61 at most.
        return line.Length <= 60 ? line : line[..60] + "…";
    }

    /// <summary>
    /// A key set to nothing reads the same as a missing key.
    /// </summary>
    private static string? OptionalText(Dictionary<string, object?> map, string key)
        => map.TryGetValue(key, out var value) && value is not null ? Text(value, key) : null;

    /// <summary>
    /// A list or map where text is expected fails the run, naming the key.
    /// </summary>
    private static string Text(object value, string key)
        => value as string ?? throw new FormatException($"{key} is a single value, not {MiniYaml.Describe(value)}.");

    /// <summary>A list of text values, or that single value on its own.</summary>
    private static IEnumerable<string> Strings(object? value, string key) => value switch
    {
        null => [],
        string single => [single],
        List<object?> list => list.Select((item, i) =>
            item as string ?? throw new FormatException($"{key}[{i + 1}] is a single value.")),
        _ => throw new FormatException($"{key} is a list."),
    };

    /// <summary>The settings read from the file, or the message saying why they couldn't be.</summary>
    public sealed record ParseResult(AgentYaml? Config, string? Error);
}
