namespace Fenrefen.Agent.Core.Services;

/// <summary>What rewinding did to one file: put back, left alone because it changed since, or failed.</summary>
public enum RewindOutcome { Restored, Skipped, Failed }
