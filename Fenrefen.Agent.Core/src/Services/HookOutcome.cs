using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenrefen.Agent.Core.Services;

/// <summary>One hook execution: the definition, raw result, and whether it timed out.</summary>
public sealed record HookRun(HookDefinition Hook, int ExitCode, string Stdout, string Stderr, bool TimedOut, TimeSpan Took);

/// <summary>
/// HookOutcome is what a hook run feeds back into the session loop.
/// </summary>
public sealed class HookOutcome
{
    /// <summary>A PreToolUse hook's answer to "may this tool use run?" — allow / deny / ask, or null when no opinion was expressed.</summary>
    public string? PermissionDecision { get; internal set; }

    /// <summary>True when a Stop hook asked the agent to keep working.</summary>
    public bool Blocked { get; internal set; }

    /// <summary>Why the agent was told to keep working — fed back into the model as steering.</summary>
    public string? Reason { get; internal set; }

    /// <summary>Feedback the agent should see alongside a block/decision.</summary>
    public List<string> UserMessages { get; } = new();

    /// <summary>True when a hook asked for the whole turn to stop.</summary>
    public bool StopTurn { get; internal set; }

    public string? StopReason { get; internal set; }

    /// <summary>A hook's replacement for the tool's "output" (PostToolUse updatedToolOutput).</summary>
    public string? UpdatedToolOutput { get; internal set; }

    /// <summary>Hook-provided context to surface to the model (UserPromptSubmit and friends).</summary>
    public List<string> AdditionalContext { get; } = new();

    /// <summary>All hook runs in event order.</summary>
    internal IReadOnlyList<HookRun> Runs { set => runs = value; }

    /// <summary>
    /// Starts empty so the run list is never null before the write-only setter is used.
    /// </summary>
    private IReadOnlyList<HookRun> runs = Array.Empty<HookRun>();

    /// <summary>A PreToolUse hook replacing the tool's arguments before it runs (hookSpecificOutput.updatedInput).</summary>
    public JsonObject? UpdatedInput { get; internal set; }

    /// <summary>A PreToolUse hook deferring the call to its caller (hookSpecificOutput.permissionDecision "defer").</summary>
    public bool Deferred { get; internal set; }

    /// <summary>A PermissionRequest hook's decision on the prompt (hookSpecificOutput.decision.behavior).</summary>
    public string? PermissionBehavior { get; internal set; }

    /// <summary>A PermissionRequest/PostToolUseFailure hook's reason (the deny's message).</summary>
    public string? PermissionMessage { get; internal set; }

    /// <summary>A hook asking that the run be interrupted.</summary>
    public bool Interrupt { get; internal set; }

    /// <summary>An InstructionsLoaded hook asking that this file be (re)loaded now.</summary>
    public bool Retry { get; internal set; }

    /// <summary>A WorktreeCreate hook reporting back the directory it created.</summary>
    public string? WorktreePath { get; internal set; }

    /// <summary>
    /// One shared instance for "nothing to report". Its setters are internal, but UserMessages and
    /// AdditionalContext are plain lists, so anything added to them here shows up for every caller
    /// that uses None.
    /// </summary>
    public static readonly HookOutcome None = new();
}
