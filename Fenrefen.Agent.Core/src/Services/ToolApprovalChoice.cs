namespace Fenrefen.Agent.Core.Services;

/// <summary>What the user answered to a tool-approval request.</summary>
public enum ToolApprovalChoice { Approve, ApproveAndTrustForSession, Reject, Decline }
