namespace FenrefenServer;

/// The stand-in's model catalog: what /models lists and what /runs prices usage by.
/// Prices are US dollars per million tokens.
public sealed record CatalogModel(string Id, string Name, double PromptPricePerMillion, double CompletionPricePerMillion,
    int ContextLength, bool SupportsTools = true);

public static class Catalog
{
    public static readonly IReadOnlyList<CatalogModel> Models =
    [
        new("fenrefen/standard", "Fenrefen Standard", 1.0, 4.0, 200_000),
        new("fenrefen/mini", "Fenrefen Mini", 0.2, 0.8, 128_000),
        new("fenrefen/free", "Fenrefen Free", 0, 0, 32_000),
    ];

    public static CatalogModel? Find(string? id) => Models.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));

    /// Cost of a step: tokens times the model's prices; an unknown model costs what the standard one does.
    public static double CostOf(string? modelId, int promptTokens, int completionTokens)
    {
        var model = Find(modelId) ?? Models[0];
        return (promptTokens * model.PromptPricePerMillion + completionTokens * model.CompletionPricePerMillion) / 1_000_000;
    }
}
