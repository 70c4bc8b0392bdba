/*
 * Gathers environment variables from the "env" objects of user, managed and workspace settings
 * files and merges them by precedence into one case-insensitive view. Load reads each file through
 * ReadFile, fingerprints the workspace variables and checks that fingerprint against trust
 * entries, so workspace values count only once their exact content is trusted. ApplyToProcess
 * keeps prior values in shared static state so a later call can restore them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

public sealed class SettingsEnvironment
{
	/// <summary>
	/// User lays managed values over user ones; Variables layers user, then workspace only when
	/// trusted, then managed, so managed is applied last and wins.
	/// </summary>
	private SettingsEnvironment(IReadOnlyDictionary<string, string> user, IReadOnlyList<Variable> workspace,
		string? fingerprint, bool workspaceTrusted, IReadOnlyList<string> problems,
		IReadOnlyDictionary<string, string>? managed = null)
	{
		managed ??= new Dictionary<string, string>();

		var userView = new Dictionary<string, string>(user, NameComparer);
		foreach (var (name, value) in managed)
			userView[name] = value;

		User = userView;
		Workspace = workspace;
		Fingerprint = fingerprint;
		WorkspaceTrusted = workspaceTrusted;
		Problems = problems;

		var merged = new Dictionary<string, string>(user, NameComparer);

		if (workspaceTrusted)
		{
			foreach (var variable in workspace)
				merged[variable.Name] = variable.Value;
		}

		foreach (var (name, value) in managed)
			merged[name] = value;

		Variables = merged;
	}

	private static StringComparer NameComparer => StringComparer.OrdinalIgnoreCase;

	public IReadOnlyDictionary<string, string> User { get; }

	public IReadOnlyList<Variable> Workspace { get; }

	public string? Fingerprint { get; }

	public bool WorkspaceTrusted { get; }

	public static SettingsEnvironment Load(string workspaceRoot, IEnumerable<string> trusted,
		string? userSettingsFile = null, string? projectRoot = null)
	{
		var problems = new List<string>();
		var user = new Dictionary<string, string>(NameComparer);

		// Entries from the second user file, read later, replace same-named ones from the first,
		// with names compared without case.
		foreach (var variable in ReadFile(userSettingsFile ?? HookSet.UserSettingsFile, "user", problems))
			user[variable.Name] = variable.Value;

		foreach (var variable in ReadFile(SettingsScopes.ClaudeUserSettingsFile, "~/.claude/settings.json", problems))
			user[variable.Name] = variable.Value;

		var managed = new Dictionary<string, string>(NameComparer);

		foreach (var file in SettingsScopes.ManagedFiles())
		{
			foreach (var variable in ReadFile(file, "managed-settings.json", problems))
				managed[variable.Name] = variable.Value;
		}

		var workspace = new List<Variable>();

		if (!string.IsNullOrWhiteSpace(workspaceRoot))
		{
			foreach (var file in HookSet.WorkspaceSettingsFiles(workspaceRoot, projectRoot))
				workspace.AddRange(ReadFile(file, HookSet.SourceName(file, workspaceRoot, projectRoot), problems));
		}

		// With no workspace variables there is nothing to trust, so the environment counts as
		// trusted and has no fingerprint.
		if (workspace.Count == 0)
			return new SettingsEnvironment(user, workspace, null, true, problems, managed);

		var fingerprint = FingerprintOf(workspace);
		var root = string.IsNullOrWhiteSpace(projectRoot) ? workspaceRoot : projectRoot;
		// Any change to a workspace variable's name, value or source gives a new fingerprint, so
		// this lookup fails until that exact content is trusted again.
		var isTrusted = trusted.Contains(TrustEntry(root, fingerprint), StringComparer.OrdinalIgnoreCase);

		return new SettingsEnvironment(user, workspace, fingerprint, isTrusted, problems, managed);
	}

	/// <summary>The user's and the managed settings only, for a process that has no workspace of its own.</summary>
	public static SettingsEnvironment Load() => Load("", []);

	public static string TrustEntry(string workspaceRoot, string fingerprint) =>
		HookSet.TrustEntry(workspaceRoot, "env:" + fingerprint);

	internal static string FingerprintOf(IEnumerable<Variable> variables)
	{
		// Each variable becomes a "source|name=value" line, so reordering files or entries changes
		// the hash; the result is the first 16 lowercase hex digits of the SHA-256.
		var joined = string.Join("\n", variables.Select(v => $"{v.Source}|{v.Name}={v.Value}"));

		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined))).Substring(0, 16).ToLowerInvariant();
	}

	internal static IReadOnlyList<Variable> ReadFile(string path, string source, List<string> problems)
	{
		var found = new List<Variable>();

		try
		{
			// A missing file yields no variables and no problem.
			if (!File.Exists(path))
				return found;

			using var document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
			{
				CommentHandling = JsonCommentHandling.Skip,
				AllowTrailingCommas = true
			});

			// A non-object root or absent "env" is also silent; only a present but malformed "env"
			// or entry is reported.
			if (document.RootElement.ValueKind != JsonValueKind.Object ||
			    !document.RootElement.TryGetProperty("env", out var env))
				return found;

			if (env.ValueKind != JsonValueKind.Object)
			{
				problems.Add($"{source}: \"env\" isn't an object of names and values");

				return found;
			}

			foreach (var item in env.EnumerateObject())
			{
				if (item.Name.Length == 0 || item.Name.Contains('=') || item.Name.Contains('\0'))
				{
					problems.Add($"{source}: \"{item.Name}\" isn't a variable name");
					continue;
				}

				// Numbers keep their JSON text, so 1.50 stays "1.50"; null, arrays and objects
				// give null and are reported below.
				var text = item.Value switch
				{
					{ ValueKind: JsonValueKind.String } value => value.GetString(),
					{ ValueKind: JsonValueKind.Number } value => value.GetRawText(),
					{ ValueKind: JsonValueKind.True } => "true",
					{ ValueKind: JsonValueKind.False } => "false",
					_ => null
				};

				if (text is null)
				{
					problems.Add($"{source}: env \"{item.Name}\" isn't a string, number or boolean");
					continue;
				}

				found.Add(new Variable(item.Name, text, source));
			}
		}
		catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
		{
		}

		return found;
	}

	public static IReadOnlyList<McpServerConfig> WithVariables(IReadOnlyList<McpServerConfig> servers,
		IReadOnlyDictionary<string, string> variables)
	{
		// With no variables the same list comes back uncopied.
		if (variables.Count == 0)
			return servers;

		return servers.Select(server =>
		{
			var env = new Dictionary<string, string>(variables);

			// A server's own Env entries override settings variables of the same name, and each
			// server gets a new Env dictionary set on its copy.
			foreach (var (name, value) in server.Env)
				env[name] = value;

			var copy = server.Copy();
			copy.Env = env;

			return copy;
		}).ToList();
	}

	public static void ApplyToProcess(IReadOnlyDictionary<string, string> variables)
	{
		lock (ProcessGate)
		{
			// Names applied by an earlier call but absent now get back the value they had before
			// they were first applied.
			foreach (var (name, original) in ProcessOriginals.ToList())
			{
				if (variables.ContainsKey(name))
					continue;

				Environment.SetEnvironmentVariable(name, original);
				ProcessOriginals.Remove(name);
			}

			foreach (var (name, value) in variables)
			{
				// The original is captured only on first set, so repeated calls never record an
				// applied value as the original.
				if (!ProcessOriginals.ContainsKey(name))
					ProcessOriginals[name] = Environment.GetEnvironmentVariable(name);

				Environment.SetEnvironmentVariable(name, value);
			}
		}
	}

	public sealed record Variable(string Name, string Value, string Source);

	/// <summary>
	/// No variables or problems, and counted as trusted.
	/// </summary>
	public static readonly SettingsEnvironment Empty = new(new Dictionary<string, string>(), [],
		null, true, Array.Empty<string>());

	private static readonly object ProcessGate = new();

	/// <summary>
	/// Pre-application values by name, null where the variable was unset; shared across calls and
	/// guarded by ProcessGate.
	/// </summary>
	private static readonly Dictionary<string, string?> ProcessOriginals = new();

	public IReadOnlyDictionary<string, string> Variables { get; }

	public IReadOnlyList<string> Problems { get; }
}
