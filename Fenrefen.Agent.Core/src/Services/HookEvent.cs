namespace Fenrefen.Agent.Core.Services;

/// <summary>The events a hook in settings can fire on.</summary>
public enum HookEvent
{
    PreToolUse, PostToolUse, PostToolUseFailure, UserPromptSubmit, UserPromptExpansion, Stop, StopFailure,
    SubagentStart, SubagentStop, SessionStart, SessionEnd, Notification, PreCompact, PostCompact,
    PermissionRequest, PermissionDenied, InstructionsLoaded, DirectoryAdded, PreModelSwitch, PostModelSwitch,
    WorktreeCreate, WorktreeRemove, ConfigChange,
}
