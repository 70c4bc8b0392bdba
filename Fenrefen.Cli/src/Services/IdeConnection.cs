using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Fenrefen.Cli.Services;

/// <summary>
/// The link /ide opens to an editor's extension: HTTP on the loopback port its lock file names, each request
/// carrying the lock's auth token. GET /ping, GET /selection, POST /diff (filePath, newContents, title; the
/// answer's "accepted" is true, false or null), POST /diffs/close.
/// </summary>
internal sealed class IdeConnection(IdeLock ideLock, HttpMessageHandler? handler = null) : IIdeConnection, IDisposable
{
    private readonly HttpClient _http = new(handler ?? new HttpClientHandler())
    {
        BaseAddress = new Uri(ideLock.Url.TrimEnd('/') + "/"),
        DefaultRequestHeaders = { Authorization = new("Bearer", ideLock.AuthToken) },
    };

    public IdeLock Lock => ideLock;

    public async Task<IdeSelection> GetSelectionAsync(CancellationToken cancellationToken)
    {
        var o = await _http.GetFromJsonAsync<JsonObject>("selection", cancellationToken).ConfigureAwait(false);
        return new IdeSelection(
            o?["filePath"]?.GetValue<string>() ?? "",
            o?["startLine"]?.GetValue<int>() ?? 0,
            o?["endLine"]?.GetValue<int>() ?? 0,
            o?["text"]?.GetValue<string>() ?? "");
    }

    public async Task<bool?> OpenDiffAsync(string filePath, string newContents, string title, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync("diff",
            new JsonObject { ["filePath"] = filePath, ["newContents"] = newContents, ["title"] = title }, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var o = await response.Content.ReadFromJsonAsync<JsonObject>(cancellationToken).ConfigureAwait(false);
        return o?["accepted"] is JsonValue v && v.TryGetValue<bool>(out var accepted) ? accepted : null;
    }

    public async Task CloseDiffsAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var _ = await _http.PostAsync("diffs/close", null, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            // An editor that went away has no diffs left open.
        }
    }

    public async Task<bool> PingAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.GetAsync("ping", cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            return false;
        }
    }

    public void Dispose() => _http.Dispose();
}
