/*
 * Sends a batch of strings to the server's embeddings endpoint in one POST and returns one float
 * vector per input, in input order. The request names a fixed local model, and each response item
 * is placed by its "index" field rather than by its position in the "data" array, so the server
 * may return items in any order.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Fetches text embeddings from the server's embeddings endpoint (<c>POST …/embeddings</c>).
/// </summary>
public sealed class EmbeddingsClient
{
    private static string ServerEmbeddingsEndpoint => ServerConfig.BaseUrl + "/embeddings";

    private readonly HttpClient _http = new(new FenrefenAuthHandler()) { Timeout = TimeSpan.FromSeconds(90) };

    public async Task<List<float[]>> GetEmbeddingsAsync(List<string> inputs, CancellationToken cancellationToken)
    {
        // An empty batch returns an empty list without any network call.
        if (inputs.Count == 0) return [];

        var body = JsonSerializer.Serialize(new EmbeddingsRequest { Model = "local/minilm-l6-v2", Input = inputs });
        using var req = new HttpRequestMessage(HttpMethod.Post, ServerEmbeddingsEndpoint);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        req.Headers.Add("X-Title", AgentHost.ProductName);

        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var responseText = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // A non-success status throws with the response body in the message, so the server's error
        // detail is kept.
        if (!resp.IsSuccessStatusCode){
             throw new InvalidOperationException($"Embeddings request failed: {resp.StatusCode} {responseText}");
        }

        using var jsonDoc = JsonDocument.Parse(responseText);
        var root = jsonDoc.RootElement;
        var dataArray = root.GetProperty("data");
        
        var outputs = new float[inputs.Count][];
        foreach (var item in dataArray.EnumerateArray())
        {
            var idx = item.GetProperty("index").GetInt32();
            var embeddingArray = item.GetProperty("embedding");
            // Values are read as doubles and narrowed to float. A slot whose index the response
            // never names stays null, and an index at or beyond inputs.Count throws.
            outputs[idx] = embeddingArray.EnumerateArray().Select(e => (float)e.GetDouble()).ToArray();
        }

        return outputs.ToList();
    }
}
