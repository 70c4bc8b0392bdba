namespace FenrefenServer;

/// The stand-in's model catalog: what /models lists and what /runs prices usage by.
/// Prices are US dollars per million tokens, null where a model's price isn't known. A model's provider is its id's first segment; a signed-in
/// account sees the models of the providers it holds a key for (plus the plan's models on Pro), an
/// anonymous caller only the models not marked Authed.
public sealed record CatalogModel(string Id, string Name, double? PromptPricePerMillion, double? CompletionPricePerMillion,
    int ContextLength, bool SupportsTools = true, bool SupportsVision = false, bool Authed = true,
    string[]? ReasoningLevels = null, string? Plan = null, string? PlanName = null)
{
    public string Provider => Id.Split('/')[0];
}

/// A provider a key can be kept for (GET /providers): Setup "key" takes a pasted key, "portal" must be set up
/// on the web portal first, Kind "plan" is a coding plan whose keys come with the plan.
public sealed record CatalogProvider(string Id, string Name, string Setup = "key", string Kind = "byok", string? Note = null);

public static class Catalog
{
    public static readonly IReadOnlyList<CatalogModel> Models =
    [
        new("alpha/standard", "Alpha Standard", 1.0, 4.0, 200_000, ReasoningLevels: ["low", "medium", "high"]),
        new("alpha/mini", "Alpha Mini", 0.2, 0.8, 128_000),
        new("alpha/preview", "Alpha Preview", null, null, 128_000),
        new("beta/large", "Beta Large", 3.0, 15.0, 200_000, SupportsVision: true, ReasoningLevels: ["minimal", "low", "medium", "high"]),
        new("beta/think", "Beta Think", 2.0, 8.0, 128_000, ReasoningLevels: ["low", "high"]),
        new("codeplan/coder", "Code Plan Coder", 0, 0, 256_000, Plan: "codeplan", PlanName: "Code Plan"),
        new("fenrefen/free", "Fenrefen Free", 0, 0, 32_000, SupportsTools: false, Authed: false),
    ];

    public static readonly IReadOnlyList<CatalogProvider> Providers =
    [
        new("alpha", "Alpha AI"),
        new("beta", "Beta Labs"),
        new("gamma", "Gamma Cloud", Setup: "portal", Note: "Set up on the portal first: it needs an endpoint and a deployment."),
        new("codeplan", "Code Plan", Kind: "plan", Note: "Comes with the Pro plan; no key of your own."),
    ];

    public static CatalogModel? Find(string? id) => Models.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));

    public static CatalogProvider? FindProvider(string? id) => Providers.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// Cost of a step: tokens times the model's prices, null when they aren't known; an unknown model costs what the
    /// standard one does.
    public static double? CostOf(string? modelId, int promptTokens, int completionTokens)
    {
        var model = Find(modelId) ?? Models[0];
        return (promptTokens * model.PromptPricePerMillion + completionTokens * model.CompletionPricePerMillion) / 1_000_000;
    }
}
