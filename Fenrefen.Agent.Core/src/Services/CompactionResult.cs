using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>What compacting the conversation did: the summary that replaced it, or why nothing changed.</summary>
public sealed record CompactionResult(bool Compacted, string? Summary, int MessagesBefore, TokenUsage? Usage, string? Problem);
