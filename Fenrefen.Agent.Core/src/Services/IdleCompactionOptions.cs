namespace Fenrefen.Agent.Core.Services;
/// <summary>
/// Policy for the idle-time auto-compaction pass.
/// </summary>
public sealed record IdleCompactionOptions
{
    /// <summary>Master switch. False disables idle compaction entirely.</summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Minimum context occupancy (in raw tokens) before idle compaction triggers.
    /// </summary>
    public long MinContextTokens { get; } = 200_000;

    /// <summary>
    /// Estimated total lifetime of the prompt cache on the host provider.
    /// </summary>
    public TimeSpan CacheLifetime { get; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long before the estimated cache lifetime the pass should start compacting.
    /// </summary>
    public TimeSpan SummarizeBeforeExpiry { get; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Disabled baseline.
    /// </summary>
    public static readonly IdleCompactionOptions Off = new();
}
