/*
 * Holds one usage record: time, model, token counts, cost in US dollars and workspace.
 */
namespace Fenrefen.Agent.Core.Services;

public sealed record UsageEntry(
    DateTime TsUtc,
    string Model,
    long PromptTokens,
    long CompletionTokens,
    long CachedTokens,
    double CostUsd,
    string Workspace);
