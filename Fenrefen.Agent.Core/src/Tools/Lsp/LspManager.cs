using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json.Nodes;

namespace Fenrefen.Agent.Core.Tools.Lsp;

/// <summary>
/// Owns the language-server processes for the session: one per configured server, started
/// on first use, shared by the `lsp` tool and by the diagnostics that ride along with file
/// writes. It lives outside any single run, so the `lsp` tool's AgentTool doesn't come from
/// AgentTool.CreateMany: a fresh instance per run would spawn a fresh server per run.
/// </summary>
public sealed partial class LspManager : IAsyncDisposable
{
    private readonly string _workspaceRoot;
    private readonly Func<IReadOnlyList<LspServerConfig>> _configs;
    private readonly Func<LspServerConfig, string, LspClient> _start;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Server names are matched without regard to case.
    /// </summary>
    private readonly Dictionary<string, Running> _running = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// What a file write waits for before reading diagnostics: cold start (server launch plus
    /// its first analysis of the workspace) gets the long wait, warm edits the short one.
    /// </summary>
    public static TimeSpan FirstDiagnosticsWait { get; } = TimeSpan.FromSeconds(8);

    public static TimeSpan DiagnosticsWait { get; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long after the last publish before declaring diagnostics settled. Servers send
    /// more than once (immediate syntax, then semantics), and the empty publish that clears
    /// stale ones ships separately. Cheap next to the debounced analysis they're waiting out.
    /// </summary>
    public static TimeSpan DiagnosticsSettle { get; } = TimeSpan.FromMilliseconds(300);

    public LspManager(
        string workspaceRoot,
        Func<IReadOnlyList<LspServerConfig>> configs,
        Func<LspServerConfig, string, LspClient>? start = null)
    {
        _workspaceRoot = workspaceRoot;
        _configs = configs;
        _start = start ?? LspClient.Start;
    }

    /// <summary>Whether any server is configured. When not, the `lsp` tool is filtered out.</summary>
    public bool HasServers => _configs().Count > 0;

    /// <summary>
    /// The first config that handles the path wins, so the order of the configured list decides
    /// overlaps.
    /// </summary>
    public LspServerConfig? ServerFor(string path) =>
        _configs().FirstOrDefault(c => c.Handles(path));

    /// <summary>
    /// Diagnostics for the file just written, formatted for the tool result, or null when
    /// there's nothing to say (no server, servers off, clean file, or the server failed).
    /// Opens the document the first time, syncs it after. <paramref name="content"/> is bytes
    /// already on disk: this reports the saved state, it doesn't lint the buffer.
    /// </summary>
    public async Task<string?> DiagnosticsAfterEditAsync(string fullPath, string content, CancellationToken ct)
    {
        var config = ServerFor(fullPath);
        // The server handles the file but has diagnostics turned off, so writes get nothing
        // appended.
        if (config == null || !config.Diagnostics)
            return null;
        try
        {
            var uri = Uri(fullPath);
            var (running, first, before) = await EnsureOpenAsync(config, fullPath, content, ct).ConfigureAwait(false);
            if (running == null)
                return null;

            if (!first)
            {
                // The snapshot is read before the change is sent, so only a publish after this
                // edit can end the wait.
                before = running.Client.DiagnosticsFor(uri).Item1;
                await ChangeAsync(running, fullPath, content, ct).ConfigureAwait(false);
            }

            var diagnostics = await WaitForDiagnosticsAsync(
                    running.Client, uri, before, first ? FirstDiagnosticsWait : DiagnosticsWait, ct)
                .ConfigureAwait(false);
            // The path is shown relative to the workspace, with forward slashes on every platform.
            return diagnostics is null ? null : Format(Path.GetRelativePath(_workspaceRoot, fullPath).Replace('\\', '/'), diagnostics, config.Name);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException or Win32Exception)
        {
            // The write already succeeded: losing the diagnostics mustn't turn it into a failure.
            return null;
        }
    }

    /// <summary>
    /// Runs one navigation request. Position is 1-based, as everywhere else in this tool
    /// layer; the LSP positions are 0-based on the wire.
    /// </summary>
    public async Task<string> RunToolAsync(
        string operation, string fullPath, int line, int character, string? query, CancellationToken ct)
    {
        var config = ServerFor(fullPath);
        if (config == null)
            return $"Error: no language server handles {Path.GetExtension(fullPath)} files here. Install a code intelligence plugin for the language (and its server), or add one under \"lspServers\" in your settings.";

        // A missing file is reported here rather than sent to the server.
        var content = File.Exists(fullPath) ? await File.ReadAllTextAsync(fullPath, ct).ConfigureAwait(false) : null;
        if (content == null)
            return $"Error: {Path.GetRelativePath(_workspaceRoot, fullPath)} doesn't exist.";

        var (running, first, _) = await EnsureOpenAsync(config, fullPath, content, ct).ConfigureAwait(false);
        if (running == null)
            return $"Error: the {config.Name} language server ({config.Command}) didn't start. Is it installed and on the PATH?";
        if (!first)
            await ChangeAsync(running, fullPath, content, ct).ConfigureAwait(false);

        var position = new JsonObject { ["line"] = Math.Max(0, line - 1), ["character"] = Math.Max(0, character - 1) };
        var document = new JsonObject { ["uri"] = Uri(fullPath) };
        // Each request gets clones because a JsonNode can only have one parent. Attaching the same
        // node to a second object throws.
        JsonObject TextDocumentPosition() =>
            new() { ["textDocument"] = document.DeepClone(), ["position"] = position.DeepClone() };
        var timeout = TimeSpan.FromMilliseconds(config.RequestTimeoutMs);

        switch (operation)
        {
            case "definition":
            case "implementation":
            {
                var method = operation == "definition" ? "textDocument/definition" : "textDocument/implementation";
                var result = await running.Client.RequestAsync(method, TextDocumentPosition(), timeout, ct).ConfigureAwait(false);
                return Locations(result, operation == "definition" ? "No definition found." : "No implementation found.");
            }
            case "references":
            {
                var request = TextDocumentPosition();
                // includeDeclaration makes the declaration itself appear among the references.
                request["context"] = new JsonObject { ["includeDeclaration"] = true };
                var result = await running.Client.RequestAsync("textDocument/references", request, timeout, ct).ConfigureAwait(false);
                return Locations(result, "No references found.");
            }
            case "hover":
            {
                var result = await running.Client.RequestAsync("textDocument/hover", TextDocumentPosition(), timeout, ct).ConfigureAwait(false);
                return HoverText(result);
            }
            case "document_symbols":
            {
                var result = await running.Client.RequestAsync(
                    "textDocument/documentSymbol",
                    new JsonObject { ["textDocument"] = document },
                    timeout, ct).ConfigureAwait(false);
                return Symbols(result);
            }
            case "workspace_symbols":
            {
                var result = await running.Client.RequestAsync(
                    "workspace/symbol",
                    new JsonObject { ["query"] = query ?? "" },
                    timeout, ct).ConfigureAwait(false);
                return Symbols(result);
            }
            default:
                return "Error: operation is one of definition, references, hover, document_symbols, workspace_symbols, implementation.";
        }
    }

    /// <summary>
    /// Returns the running server for <paramref name="config"/> and whether this call is the
    /// first to touch this document (so the content is already what the server needs: didOpen
    /// returns once the file has loaded). The snapshot diagnostics are compared against is
    /// taken under the gate, before any edit can land.
    /// </summary>
    private async Task<(Running? Running, bool First, long DiagnosticsBefore)> EnsureOpenAsync(
        LspServerConfig config, string fullPath, string content, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!_running.TryGetValue(config.Name, out var running) || running.Client.HasExited)
            {
                // A server that died is restarted on the next use. One that doesn't start never
                // takes the run down with it: a tool that comes back empty beats a dead session.
                if (running is { } dead && (!config.RestartOnCrash || dead.Restarts >= config.MaxRestarts))
                    return (null, false, 0);
                // A first start records 0 restarts and each crash-restart adds one to the dead
                // instance's count. With MaxRestarts 3, a server that has crashed after its third
                // restart (Restarts 3) is left down.
                var restarts = (running?.Restarts + 1) ?? 0;
                var client = await StartAsync(config, ct).ConfigureAwait(false);
                // Nothing is stored on a failed start, so the next call tries to launch again. A
                // dead entry that was already present keeps its restart count.
                if (client == null)
                    return (null, false, 0);
                // The new Running has an empty Versions map, so every document is reopened with
                // didOpen on the restarted server rather than sent a didChange it has never seen.
                running = new Running { Config = config, Client = client, Restarts = restarts };
                _running[config.Name] = running;
            }

            var uri = Uri(fullPath);
            if (running.Versions.ContainsKey(uri))
                return (running, false, 0);

            // The document is marked open under the gate before the notification, so a concurrent
            // caller for the same file takes the didChange path instead of opening it twice.
            running.Versions[uri] = 1;
            // The snapshot is taken before didOpen goes out, so the publish that the open triggers
            // is stamped newer than it and counts.
            var before = running.Client.DiagnosticsFor(uri).Item1;
            await running.Client.NotifyAsync(
                "textDocument/didOpen",
                new JsonObject
                {
                    ["textDocument"] = new JsonObject
                    {
                        ["uri"] = uri,
                        ["languageId"] = config.LanguageOf(fullPath),
                        ["version"] = 1,
                        ["text"] = content,
                    },
                },
                ct).ConfigureAwait(false);
            return (running, true, before);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ChangeAsync(Running running, string fullPath, string content, CancellationToken ct)
    {
        var uri = Uri(fullPath);
        int version;
        // The gate guards only the version bump. The notifications are sent outside it, so a slow
        // pipe doesn't block other files.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Versions only increase per document. After didOpen at 1, the first change sends 2,
            // the next 3.
            version = running.Versions[uri] = running.Versions.GetValueOrDefault(uri) + 1;
        }
        finally
        {
            _gate.Release();
        }

        // Full-document sync: servers that accept it only need the new text, not the edit.
        await running.Client.NotifyAsync(
            "textDocument/didChange",
            new JsonObject
            {
                ["textDocument"] = new JsonObject { ["uri"] = uri, ["version"] = version },
                ["contentChanges"] = new JsonArray { new JsonObject { ["text"] = content } },
            },
            ct).ConfigureAwait(false);
        // Saves go through the writing tools, so didSave is synthesized rather than waited on.
        await running.Client.NotifyAsync(
            "textDocument/didSave",
            new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = uri } },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for a publish newer than <paramref name="since"/> ("come back empty" counts: an
    /// empty set is a diagnostic, the one that clears the errors), then a short settle for
    /// the follow-up semantic publish. Null means the server never reported in the window,
    /// which stays silent rather than guessing. A throw here only loses the nicety: the
    /// caller's catch turns it into no diagnostics.
    /// </summary>
    private static async Task<IReadOnlyList<LspDiagnostic>?> WaitForDiagnosticsAsync(
        LspClient client, string uri, long since, TimeSpan wait, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + wait;
        var lastSeen = since;
        DateTime? settledAt = null;
        while (DateTime.UtcNow < deadline)
        {
            var (stamp, diagnostics) = client.DiagnosticsFor(uri);
            if (stamp > lastSeen)
            {
                lastSeen = stamp;
                // Every newer publish pushes the settle point out again. With publishes at 1.0 s
                // and 1.2 s, the result comes back near 1.5 s.
                settledAt = DateTime.UtcNow + DiagnosticsSettle;
            }
            if (settledAt is { } at && DateTime.UtcNow >= at)
                return diagnostics;
            // Polls every 50 ms. Cancellation throws out of here, and the caller's exception
            // filter doesn't catch it, so it reaches the caller.
            await Task.Delay(50, ct).ConfigureAwait(false);
        }
        // The deadline passed mid-settle. Whatever was published after the snapshot is returned as
        // it stands now, rather than dropped.
        return lastSeen > since ? client.DiagnosticsFor(uri).Item2 : null;
    }

    /// <summary>Errors and warnings only, capped: a noisy server shouldn't bury the result.</summary>
    internal static string? Format(string relativePath, IReadOnlyList<LspDiagnostic> items, string server)
    {
        // Severity 1 is error and 2 is warning. Errors are listed first, then by line.
        var shown = items
            .Where(d => d.Severity is 1 or 2)
            .OrderBy(d => d.Severity)
            .ThenBy(d => d.Line)
            .ToList();
        if (shown.Count == 0)
            return null;
        var errors = shown.Count(d => d.Severity == 1);
        // For example, "reports 2 errors and 1 warning". With only warnings it reads "reports 0
        // errors and 3 warnings". The "and" part is dropped when there are no warnings.
        var sb = new StringBuilder($"The {server} language server reports {Count(errors, "error")}{(shown.Count > errors ? $" and {Count(shown.Count - errors, "warning")}" : "")} in {relativePath} after this edit:");
        // Positions are shown 1-based, and multi-line messages are flattened onto one line.
        foreach (var d in shown.Take(20))
            sb.Append($"\n  {d.Line + 1}:{d.Character + 1} {(d.Severity == 1 ? "error" : "warning")}{(d.Code is { Length: > 0 } code ? $" {code}" : "")}: {d.Message.Replace('\n', ' ').Trim()}");
        if (shown.Count > 20)
            sb.Append($"\n  ({shown.Count - 20} more)");
        return sb.ToString();
    }

    private static string Count(int n, string what) => n == 1 ? $"1 {what}" : $"{n} {what}s";

    /// <summary>Definition/references: a JSON Location, an array of Locations, or nulls.</summary>
    private string Locations(JsonNode? result, string none)
    {
        // The result is normalised to a list: null gives none, and a single Location becomes a
        // one-item list.
        var list = result is JsonArray array ? array.ToList() : result == null ? [] : [result];
        var lines = new List<string>();
        foreach (var item in list)
        {
            // Location carries uri+range; LocationLink carries targetUri+targetSelectionRange.
            var uri = item?["uri"]?.GetValue<string>() ?? item?["targetUri"]?.GetValue<string>();
            // A LocationLink prefers the narrower selection range and falls back to the full
            // target range.
            var range = item?["range"] ?? item?["targetSelectionRange"] ?? item?["targetRange"];
            if (uri == null || range == null)
                continue;
            var line = range["start"]?["line"]?.GetValue<int>() ?? 0;
            var character = range["start"]?["character"]?.GetValue<int>() ?? 0;
            lines.Add($"{Display(uri)}:{line + 1}:{character + 1}{LineText(uri, line)}");
        }
        // At most 100 locations are shown, followed by a count of the rest.
        return lines.Count == 0 ? none : string.Join("\n", lines.Take(100)) + (lines.Count > 100 ? $"\n({lines.Count - 100} more)" : "");
    }

    private static string HoverText(JsonNode? result)
    {
        var contents = result?["contents"];
        var text = contents switch
        {
            JsonValue v => v.ToString(),
            JsonObject o => o["value"]?.GetValue<string>(),                       // MarkupContent
            JsonArray a => string.Join("\n\n", a.Select(x => x is JsonObject o ? o["value"]?.GetValue<string>() : x?.ToString())),
            _ => null,
        };
        return string.IsNullOrWhiteSpace(text) ? "Nothing to show at that position." : text.Trim();
    }

    private string Symbols(JsonNode? result)
    {
        var lines = new List<string>();
        void Walk(JsonNode? symbol, int depth)
        {
            if (symbol is not JsonObject o)
                return;
            var name = o["name"]?.GetValue<string>() ?? "?";
            // Kinds without an entry in KindName, and a missing or non-integer kind, both show as
            // "symbol".
            var kind = o["kind"] is JsonValue v && v.TryGetValue<int>(out var k) ? KindName(k) : "symbol";
            string where;
            if (o["location"] is JsonObject loc)      // SymbolInformation
                where = $"{Display(loc["uri"]?.GetValue<string>() ?? "")}:{(loc["range"]?["start"]?["line"]?.GetValue<int>() ?? 0) + 1}";
            else                                      // DocumentSymbol: same file, a range
                where = $"line {(o["selectionRange"]?["start"]?["line"]?.GetValue<int>() ?? o["range"]?["start"]?["line"]?.GetValue<int>() ?? 0) + 1}";
            lines.Add($"{new string(' ', depth * 2)}{kind} {name} ({where})");
            if (o["children"] is JsonArray children)
                foreach (var child in children)
                    Walk(child, depth + 1);
        }
        // A null or non-array result yields "No symbols found."
        foreach (var item in result as JsonArray ?? new JsonArray())
            Walk(item, 0);
        // The 200 cap counts nested children too, since the tree is flattened before it is cut.
        return lines.Count == 0 ? "No symbols found." : string.Join("\n", lines.Take(200)) + (lines.Count > 200 ? $"\n({lines.Count - 200} more)" : "");
    }

    private static string KindName(int kind) => kind switch
    {
        1 => "file", 2 => "module", 3 => "namespace", 4 => "package", 5 => "class",
        6 => "method", 7 => "property", 8 => "field", 9 => "constructor", 10 => "enum",
        11 => "interface", 12 => "function", 13 => "variable", 14 => "constant",
        22 => "enum member", 23 => "struct", 24 => "event", 25 => "operator", 26 => "type parameter",
        _ => "symbol"
    };

    /// <summary>A file:// uri shown relative to the workspace when it's inside it.</summary>
    private string Display(string uri)
    {
        try
        {
            var path = new System.Uri(uri).LocalPath;
            var relative = Path.GetRelativePath(_workspaceRoot, path);
            // A path outside the workspace is shown absolute instead of as a "../" chain.
            return (relative.StartsWith("..", StringComparison.Ordinal) ? path : relative).Replace('\\', '/');
        }
        catch (UriFormatException)
        {
            return uri;
        }
    }

    /// <summary>The source line a location points at, when the file's local: context for the model.</summary>
    private static string LineText(string uri, int line)
    {
        try
        {
            var path = new System.Uri(uri).LocalPath;
            if (!File.Exists(path))
                return "";
            // The LSP line is 0-based, so it is the number of lines to skip. A line past the end
            // gives no text.
            var text = File.ReadLines(path).Skip(line).FirstOrDefault()?.Trim();
            // Long lines are cut to 160 characters so a single location can't flood the result.
            return string.IsNullOrEmpty(text) ? "" : "  " + (text.Length > 160 ? text[..160] + "…" : text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UriFormatException)
        {
            return "";
        }
    }

    /// <summary>
    /// The path is normalised through GetFullPath so the same file always produces the same key for
    /// the ordinal Versions map.
    /// </summary>
    internal static string Uri(string path) => new System.Uri(Path.GetFullPath(path)).AbsoluteUri;

    /// <summary>Shuts the servers down: called when the REPL exits.</summary>
    public async ValueTask DisposeAsync()
    {
        // The list is taken under the gate and the servers are disposed outside it, so a slow
        // shutdown doesn't hold the gate. Later calls would start fresh servers.
        await _gate.WaitAsync().ConfigureAwait(false);
        List<Running> all;
        try
        {
            all = _running.Values.ToList();
            _running.Clear();
        }
        finally
        {
            _gate.Release();
        }
        foreach (var running in all)
        {
            // A server wedged on a blocking call can ignore the exit notification while the
            // kill lands just after the wait: it exits anyway, and must never take the parent
            // process's exit with it.
            try
            {
                await running.Client.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    private sealed class Running
    {
        [SuppressMessage("Minor Code Smell", "S6964:MarkMembersRequired",
            Justification = "Populated through the object initializer at the single construction site.")]
        public required LspServerConfig Config { get; init; }
        public required LspClient Client { get; set; }
        public int Restarts { get; set; }

        /// <summary>LSP document versions, keyed by uri, for didChange/didSave.</summary>
        public Dictionary<string, int> Versions { get; } = new(StringComparer.Ordinal);
    }
}
