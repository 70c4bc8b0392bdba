namespace Fenrefen.Agent.Core.Services;

/// <summary>How tool calls are approved: asked for, approved except what stays refused, or all approved.</summary>
public enum ApprovalMode { Interactive, Autopilot, Bypass }
