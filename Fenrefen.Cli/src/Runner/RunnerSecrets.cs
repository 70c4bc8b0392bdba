using System.Text;
using System.Text.Json;

namespace Fenrefen.Cli.Runner;

/// Reads secrets from operator-specified sources, in this order: a read-only directory of
/// per-secret files (systemd LoadCredential / Kubernetes secret volumes), an AWS Secrets Manager
/// secret holding a JSON object, and NAME environment variables (FENREFEN_SECRET_NAME for
/// FENREFEN_SECRET(NAME)). Without a source nothing resolves and every use fails unavailable: the
/// shared container design is unchanged for installations that never configure this.
public sealed class RunnerSecrets : IRunnerSecrets
{
    public const string DirectoryVariable = "FENREFEN_RUNNER_SECRETS_DIR";
    public const string AwsSecretVariable = "FENREFEN_RUNNER_SECRETS_ARN";
    public const string VariablePrefix = "FENREFEN_SECRET_";
    public const string DefaultDirectory = "/run/fenrefen-secrets";
    /// AWS Secrets Manager secrets are cached for this long: the secret is read once per
    /// refresh instead of on every job, and a value rotation is picked up within the period.
    private static readonly TimeSpan AwsCacheFor = TimeSpan.FromMinutes(5);

    private readonly string? _directory;
    private readonly IReadOnlyDictionary<string, string> _variables;
    private readonly Func<CancellationToken, Task<string>>? _awsSecret;
    private (DateTime Read, Dictionary<string, string> Values)? _awsCache;

    public RunnerSecrets(string? directory, IReadOnlyDictionary<string, string> variables,
        Func<CancellationToken, Task<string>>? awsSecret = null)
    {
        _directory = directory;
        _variables = variables;
        _awsSecret = awsSecret;
    }

    public static RunnerSecrets FromEnvironment()
    {
        // An empty value counts as unset and falls back to the default directory.
        string directory = Environment.GetEnvironmentVariable(DirectoryVariable) is { Length: > 0 } configured
            ? configured : DefaultDirectory;
        Dictionary<string, string> variables = new(StringComparer.Ordinal);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            // The prefix is stripped: FENREFEN_SECRET_NPM_TOKEN is stored under NPM_TOKEN.
            if (entry.Key is not string key || !key.StartsWith(VariablePrefix, StringComparison.Ordinal)) continue;
            if (entry.Value is string value) variables[key[VariablePrefix.Length..]] = value;
        }
        // FENREFEN_RUNNER_SECRETS_ARN points at an AWS Secrets Manager SECRET whose string value
        // is a JSON object mapping secret names to values - one operator setting instead of
        // per-secret mounts, and rotation takes effect within the cache period.
        string? arn = Environment.GetEnvironmentVariable(AwsSecretVariable);
        Func<CancellationToken, Task<string>>? awsSecret = arn is { Length: > 0 }
            ? ct => AwsSecrets.GetSecretStringAsync(arn, ct) : null;
        // A directory that is missing now disables the file source for this instance, even if it
        // appears later.
        return new RunnerSecrets(Directory.Exists(directory) ? directory : null, variables, awsSecret);
    }

    /// The part after FENREFEN_SECRET_: ASCII alphanumerics and `_` only. `.` and `-` vanish into
    /// `_`, so `A.B` and `A_B` both resolve to FENREFEN_SECRET_A_B.
    public static string VariableName(string name)
    {
        // Non-ASCII letters also become '_'. For repo "org/app" and name "API.KEY", the scoped
        // name is "org__app__API.KEY" and its variable form is "org__app__API_KEY".
        var letters = name.Select(c => char.IsAsciiLetterOrDigit(c) || c == '_' ? c : '_').ToArray();
        return new string(letters);
    }

    /// Builds the private runner's provider-scoped identity: a job may resolve one of its own
    /// organization secrets without shadowing another provider's synchronized secret.
    public static string ScopedName(string repo, string name) =>
        repo.ToLowerInvariant().Replace("/", "__", StringComparison.Ordinal) + "__" + name;

    public async Task<string?> GetAsync(string? repo, string name, CancellationToken cancellationToken)
    {
        // A repository-scoped value wins and does not affect another provider or repository's use of
        // the same synchronized name. Lookup is still admission-gated first by the control plane.
        string scoped = repo is null ? name : ScopedName(repo, name);
        // Sources are tried in a fixed order: files, then AWS, then variables. Each source checks
        // the scoped name before the plain one, so the first source holding either form wins, even
        // over a scoped value further down.
        if (_directory is not null)
        {
            // A file can only be read with a flat file NAME. `/` is filename-impossible (the
            // kernel rejects it in pathnames), so org/repo is encoded with `__`.
            foreach (string candidate in new[] { scoped, name })
            {
                string path = Path.Combine(_directory, candidate);
                if (File.Exists(path))
                    return TrimNewline(await File.ReadAllTextAsync(path, cancellationToken));
            }
        }
        if (_awsSecret is not null)
        {
            Dictionary<string, string> values = await AwsValuesAsync(cancellationToken);
            // A JSON value that is a string but empty still counts as found.
            if (values.TryGetValue(scoped, out string? value) || values.TryGetValue(name, out value))
                return value;
        }
        // The scoped name in its variable form first, then the exact name.
        return _variables.TryGetValue(VariableName(scoped), out string? variable)
            || _variables.TryGetValue(name, out variable) ? variable : null;
    }

    /// Parses the secret's JSON object once per cache period. The period bounds both the
    /// Secrets Manager API rate and how long a rotated value keeps being served from memory.
    private async Task<Dictionary<string, string>> AwsValuesAsync(CancellationToken cancellationToken)
    {
        // Within 5 minutes of the last successful parse, the cached map is returned without
        // fetching.
        if (_awsCache is { } cached && DateTime.UtcNow - cached.Read < AwsCacheFor)
            return cached.Values;
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        using JsonDocument document = JsonDocument.Parse(await _awsSecret!(cancellationToken));
        // A non-object root throws before anything is cached, so the next call fetches again.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException(
                "The runner's secrets in $FENREFEN_RUNNER_SECRETS_ARN aren't a JSON object of NAME: value.");
        // Non-string values are skipped, not converted: {"A":"x","B":1} yields only A.
        foreach (JsonProperty property in document.RootElement.EnumerateObject())
            if (property.Value.ValueKind == JsonValueKind.String)
                values[property.Name] = property.Value.GetString()!;
        // Stamped only after a successful parse, so a failed fetch never refreshes the cache.
        _awsCache = (DateTime.UtcNow, values);
        return values;
    }

    /// One trailing newline is file-write artifact (echo, heredocs), never part of the credential.
    private static string TrimNewline(string text) =>
        text.EndsWith("\r\n", StringComparison.Ordinal) ? text[..^2]
        : text.EndsWith('\n') ? text[..^1] : text;
}
