namespace Fenrefen.Agent.Core.Services;

/// <summary>The period a usage report covers.</summary>
public enum UsageRange { Today, Last7Days, Last30Days, AllTime }
