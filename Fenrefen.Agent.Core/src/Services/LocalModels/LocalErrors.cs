/*
 * Turns a local provider's failures into single readable messages that name the provider with its
 * address or model and suggest what to try. MessageOf pulls the human-readable part out of an
 * error body, and Failed uses it.
 */
using System.Net;
using System.Text.Json;

namespace Fenrefen.Agent.Core.Services.LocalModels;

/// <summary>How a local provider's failures read: which provider, at which address, and what to try.</summary>
public static class LocalErrors
{
    public static string Unreachable(LocalProvider provider, Exception ex) =>
        $"Couldn't reach {provider.Name} at {provider.BaseUrl} ({ex.GetBaseException().Message}). Is it running? Start it, or check the address in settings.json.";

    public static string ConnectTimedOut(LocalProvider provider) =>
        $"{provider.Name} at {provider.BaseUrl} didn't accept the connection in time. Is it running, and is the address right?";

    /// <summary>The message an error body carries (OpenAI's {"error":{"message"}}, {"error":"..."}, {"message"} or {"detail"}), else the body itself, cut short.</summary>
    public static string MessageOf(string? detail)
    {
        var text = detail?.Trim() ?? "";
        // A null, empty or whitespace-only detail yields this fixed phrase instead of an empty
        // message.
        if (text.Length == 0) return "no details given";
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // Shapes are tried in order: "error" as a string, then "error.message", then a
                // top-level "message", then "detail". The first string found wins, so
                // {"error":{"message":"model not found"}} gives "model not found".
                if (root.TryGetProperty("error", out var error))
                {
                    if (error.ValueKind == JsonValueKind.String) return error.GetString()!;
                    if (error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                        return m.GetString()!;
                }
                foreach (var name in new[] { "message", "detail" })
                    if (root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString()!;
            }
        }
        catch (JsonException) { }
        // Bodies that aren't JSON, or JSON of no known shape, fall through to the raw text, cut at
        // 300 characters: a 500-character HTML page keeps its first 300 plus an ellipsis.
        return text.Length > 300 ? text[..300] + "…" : text;
    }

    public static string Failed(LocalProvider provider, string model, HttpStatusCode status, string? detail) =>
        $"{provider.Name} couldn't answer with {model} ({(int)status} {status}): {MessageOf(detail)}"
        + (status == HttpStatusCode.NotFound ? $" Is {model} installed there?" : "");

    public static string NoAnswer(LocalProvider provider, string model, TimeSpan wait) =>
        $"{provider.Name} didn't start answering with {model} within {wait.TotalMinutes:0} minutes. It may still be loading the model; try again, or pick a smaller one.";

    public static string Stalled(LocalProvider provider, string model, TimeSpan wait) =>
        $"{model} on {provider.Name} stopped answering for {wait.TotalMinutes:0} minutes, so the reply was given up.";
}
