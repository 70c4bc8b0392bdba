using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>What a side question came back with: its reply text and the token cost of it.</summary>
public sealed record SideAnswer(string Text, TokenUsage Usage);
