namespace Fenrefen.Agent.Core.Services.LocalModels;

/// <summary>An OpenAI-compatible server on this machine or the network (Ollama, LM Studio, a settings entry).</summary>
public sealed record LocalProvider(
    string Id,
    string Name,
    string BaseUrl,
    string? ApiKey,
    IReadOnlyDictionary<string, string> Headers,
    IReadOnlyList<LocalModel> Models,
    bool BuiltIn = false);

/// <summary>A model a local provider serves, with the limits its settings entry gives.</summary>
public sealed record LocalModel(
    string Id,
    string? Name = null,
    int? ContextWindow = null,
    int? MaxOutputTokens = null,
    IReadOnlyList<string>? ReasoningLevels = null);
