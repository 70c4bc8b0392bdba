namespace Fenrefen.Agent.Core.Services;

/// <summary>What a <c>/code-review</c> looks at.</summary>
public enum ReviewTargetKind { CurrentChanges, PullRequest, Branch, Range, Path }
