using System.Text.Json;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// A run's error that carries the server's code (and, for a coding plan's refusal, which plan), so callers can
/// tell a used-up plan or a refused model from any other failure.
/// </summary>
public sealed class RunErrorException(string message, string code, string? plan = null, string? planName = null)
    : InvalidOperationException(message)
{
    public string Code { get; } = code;
    public string? Plan { get; } = plan;
    public string? PlanName { get; } = planName;

    /// <summary>
    /// Reads a run-error payload (<c>{message, code, plan, planName}</c>) or an error body
    /// (<c>{"error": {code, message}}</c>); null when it carries no code.
    /// </summary>
    public static RunErrorException? From(JsonElement payload, string? message)
    {
        if (payload.ValueKind != JsonValueKind.Object) return null;
        if (payload.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object) payload = error;
        string? Str(string name) => payload.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return Str("code") is { Length: > 0 } code
            ? new RunErrorException(message ?? Str("message") ?? code, code, Str("plan"), Str("planName"))
            : null;
    }
}
