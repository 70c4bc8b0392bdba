using Fenrefen.Agent.Core.Services;
using System.Text.Json.Nodes;

namespace Fenrefen.Agent.Core.Tools.Lsp;

public sealed partial class LspManager
{
    /// <summary>
    /// Starts one server and runs the LSP handshake (initialize, then initialized, then its settings)
    /// within its startup timeout. Null when it can't be started or doesn't answer: the caller carries on without it.
    /// </summary>
    private async Task<LspClient?> StartAsync(LspServerConfig config, CancellationToken ct)
    {
        var root = string.IsNullOrWhiteSpace(config.WorkspaceFolder)
            ? _workspaceRoot
            : Path.GetFullPath(Path.Combine(_workspaceRoot, config.WorkspaceFolder));
        LspClient client;
        try { client = _start(config, root); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            AgentHost.LogError($"The language server {config.Name} ({config.Command}) didn't start", ex);
            return null;
        }
        client.WorkspaceUri = Uri(root);
        client.Settings = config.Settings;
        try
        {
            var capabilities = new JsonObject
            {
                ["workspace"] = new JsonObject { ["configuration"] = true, ["workspaceFolders"] = true, ["symbol"] = new JsonObject() },
                ["textDocument"] = new JsonObject
                {
                    ["synchronization"] = new JsonObject { ["didSave"] = true },
                    ["publishDiagnostics"] = new JsonObject(),
                    ["hover"] = new JsonObject { ["contentFormat"] = new JsonArray("plaintext", "markdown") },
                    ["definition"] = new JsonObject(), ["references"] = new JsonObject(), ["implementation"] = new JsonObject(),
                    ["documentSymbol"] = new JsonObject { ["hierarchicalDocumentSymbolSupport"] = true },
                },
            };
            var parameters = new JsonObject
            {
                ["processId"] = Environment.ProcessId,
                ["rootUri"] = client.WorkspaceUri,
                ["rootPath"] = root,
                ["workspaceFolders"] = new JsonArray(new JsonObject { ["uri"] = client.WorkspaceUri, ["name"] = Path.GetFileName(root) }),
                ["capabilities"] = capabilities,
                ["initializationOptions"] = config.InitializationOptions?.DeepClone(),
            };
            await client.RequestAsync("initialize", parameters, TimeSpan.FromMilliseconds(config.StartupTimeoutMs), ct).ConfigureAwait(false);
            await client.NotifyAsync("initialized", new JsonObject(), ct).ConfigureAwait(false);
            if (config.Settings is not null)
                await client.NotifyAsync("workspace/didChangeConfiguration", new JsonObject { ["settings"] = config.Settings.DeepClone() }, ct).ConfigureAwait(false);
            return client;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { await client.DisposeAsync().ConfigureAwait(false); throw; }
        catch (Exception ex)
        {
            AgentHost.LogError($"The language server {config.Name} didn't answer initialize", ex);
            await client.DisposeAsync().ConfigureAwait(false);
            return null;
        }
    }
}
