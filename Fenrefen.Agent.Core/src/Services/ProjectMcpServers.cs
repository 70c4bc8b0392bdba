using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Environments;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// One shared server's config, together with its entry as it was written in the file.
/// </summary>
public sealed record ProjectMcpServer(McpServerConfig Config, string Written)
{
  /// <summary>A one-line summary: the server's address, or its command and arguments.</summary>
  public string Describe() =>
    Config.Url is { } url ? $"{Config.Name}: {url}" : $"{Config.Name}: {Config.Command} {string.Join(' ', Config.Args)}".TrimEnd();
}

/// <summary>
/// Reads the project's shared server list (<c>.mcp.json</c>), filling <c>${SETTING}</c> and
/// <c>${SETTING:-default}</c> from the environment, so the file can be shared in the repo without
/// holding the values themselves.
/// </summary>
public static class ProjectMcpServers
{
  private static readonly Regex NotAllowed = new("[^A-Za-z0-9_-]");
  /// <summary>
  /// A default runs up to the first '}', so a default can't contain one.
  /// </summary>
  private static readonly Regex Variable = new(@"\$\{(?<name>[A-Za-z_][A-Za-z0-9_]*)(?::-(?<default>[^}]*))?\}");

  public static string FilePath(string workspaceRoot) => Path.Combine(workspaceRoot, ".mcp.json");

  /// <summary>
  /// A missing file means nobody shared one; an unreadable file is reported so a typo doesn't remove
  /// every shared server without saying why.
  /// </summary>
  public static IReadOnlyList<ProjectMcpServer> Read(string workspaceRoot, List<string> problems, Func<string, string?>? environment = null)
  {
    var path = FilePath(workspaceRoot);
    JsonObject? servers;
    try
    {
      var text = WorkspaceFiles.IsRemote(workspaceRoot) ? WorkspaceFiles.ReadAllTextOrNull(path) : File.Exists(path) ? File.ReadAllText(path) : null;
      if (text is null) return [];
      // Comments and trailing commas are accepted. A missing or non-object "mcpServers" yields no
      // servers.
      servers = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })?["mcpServers"] as JsonObject;
    }
    catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
    {
      problems.Add(".mcp.json: " + (ex is JsonException ? "isn't valid JSON" : ex.Message));
      return [];
    }
    if (servers is null) return [];
    var found = FromMap(servers, workspaceRoot, problems, environment ?? Environment.GetEnvironmentVariable, ".mcp.json");
    // Only servers read from the file are marked as coming from the workspace.
    foreach (var saved in found) saved.Config.FromWorkspace = true;
    return found;
  }

  /// <summary>The same sanity checks as any other extra server — name that survives as a tool prefix,
  /// one transport, and a variable that's missing is reported rather than silently messed up.</summary>
  public static IReadOnlyList<ProjectMcpServer> FromMap(JsonObject servers, string? cwd, List<string> problems, Func<string, string?> environment, string label)
  {
    var found = new List<ProjectMcpServer>();
    foreach (var (serverName, node) in servers)
    {
      // Entries that aren't objects are skipped without a report.
      if (node is not JsonObject config) continue;
      var name = ToolSafeName(serverName);
      var missing = new SortedSet<string>(StringComparer.Ordinal);
      string Expand(string? text) => ProjectMcpServers.Expand(text ?? "", environment, missing);

      McpServerConfig? server;
      var kind = Str(config["type"])?.ToLowerInvariant();
      // A url with no type means http. Every http type except "sse" is stored as "http".
      if (kind is "http" or "streamable-http" or "sse" || (kind is null && Str(config["url"]) is not null))
      {
        var address = Expand(Str(config["url"]));
        // The address is checked after expansion, so an unset variable can leave no valid address.
        // That entry is then reported only as lacking one, and its missing-variable note is
        // skipped.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var at) || at.Scheme is not ("http" or "https"))
        {
          problems.Add($"{label}: {serverName} has no http(s) address");
          continue;
        }
        server = new McpServerConfig { Name = name, Url = address, Headers = Pairs(config["headers"], Expand), Type = kind == "sse" ? "sse" : "http", OAuth = OAuthOf(config["oauth"]) };
      }
      else if (kind is null or "stdio" && Str(config["command"]) is { Length: > 0 } command)
      {
        server = new McpServerConfig { Name = name, Command = Expand(command), Args = [.. ((config["args"] as JsonArray) ?? []).Select(arg => Str(arg)).OfType<string>().Select(Expand)], Env = Pairs(config["env"], Expand) ?? [], Cwd = cwd };
      }
      else
      {
        problems.Add($"{label}: {serverName} has no command to run or address to reach");
        continue;
      }

      if (missing.Count > 0) problems.Add($"{label}: {serverName} needs {string.Join(", ", missing)} set in the environment");
      // Written keeps the entry as it stands in the file, before any environment values are filled
      // in.
      found.Add(new ProjectMcpServer(server, serverName + "=" + config.ToJsonString()));
    }
    return found;
  }

  /// <summary>Keeps only letters, digits, <c>_</c> and <c>-</c>, collapses repeated underscores and
  /// caps the result at 32 characters, so the name can prefix the server's tool names.</summary>
  public static string ToolSafeName(string name, string fallback = "server")
  {
    // Each disallowed character becomes '_'. " my server! " gives "my_server_", and trimming then
    // leaves "my_server".
    var cleaned = NotAllowed.Replace(name.Trim(), "_");
    while (cleaned.Contains("__", StringComparison.Ordinal)) cleaned = cleaned.Replace("__", "_", StringComparison.Ordinal);
    cleaned = cleaned.Trim('_');
    // A name with nothing usable, such as "!!!", falls back. The cap applies after the trim.
    return cleaned.Length == 0 ? fallback : cleaned.Length > 32 ? cleaned[..32] : cleaned;
  }

  internal static string Expand(string? text, Func<string, string?> environment, ISet<string> missing) =>
    Variable.Replace(text!, match =>
    {
      var value = environment(match.Groups["name"].Value);
      // An empty value counts as unset, so NAME="" with ${NAME:-x} gives "x".
      if (!string.IsNullOrEmpty(value)) return value;
      if (match.Groups["default"].Success) return match.Groups["default"].Value;
      missing.Add(match.Groups["name"].Value);
      // The server is still kept with an empty string here. Its name is recorded so the entry is
      // reported rather than failing silently.
      return "";
    });

  private static Dictionary<string, string>? Pairs(JsonNode? node, Func<string, string> fill)
  {
    if (node is not JsonObject pairs) return null;
    var found = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var (key, value) in pairs)
    {
      if (Str(value) is { } text) found[key] = fill(text);
    }
    return found;
  }

  /// <summary>
  /// Numbers and booleans count as absent, not as text.
  /// </summary>
  private static string? Str(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

  /// <summary>Only a <c>callbackPort</c> to listen on, a client id and scopes; an <c>oauth</c> object
  /// with none of them gives no config at all.</summary>
  internal static McpOAuthConfig? OAuthOf(JsonNode? node)
  {
    if (node is not JsonObject oauth) return null;
    // Only an integer from 1 to 65535 is kept. Any other value drops the port without a report.
    int? port = oauth["callbackPort"] is JsonValue number && number.TryGetValue<int>(out var value) && value is > 0 and <= ushort.MaxValue ? value : null;
    var config = new McpOAuthConfig
    {
      ClientId = Str(oauth["clientId"]) is { Length: > 0 } id ? id : null,
      CallbackPort = port,
      Scopes = Str(oauth["scopes"]) is { Length: > 0 } scopes ? scopes : null
    };
    return config.ClientId is null && config.CallbackPort is null && config.Scopes is null ? null : config;
  }
}

/// <summary>Removes a marker the model wrote, together with the spaces around it, and trims the result.</summary>
public static class PromptTokens
{
  public static string Remove(string text, string tokenPattern, RegexOptions options = RegexOptions.None)
  {
    // The group keeps alternation inside the pattern from splitting the three outer alternatives.
    var token = "(?:" + tokenPattern + ")";
    // A token between words loses its trailing spaces, and one at a line end loses its leading
    // ones, so "fix @x now" becomes "fix now" rather than "fix  now". Multiline makes ^ and $
    // match per line, and \r? covers CRLF endings.
    var whole = new Regex(
      $@"(?<=^|[ \t]){token}[ \t]*(?=[^\s])|[ \t]*{token}[ \t]*(?=\r?$)|{token}",
      options | RegexOptions.Multiline);
    return whole.Replace(text, "").Trim();
  }
}
