namespace Fenrefen.Agent.Core.Services;

/// <summary>What a code review looks at.</summary>
public enum ReviewTargetKind { CurrentChanges, PullRequest, Branch, Range, Path }
