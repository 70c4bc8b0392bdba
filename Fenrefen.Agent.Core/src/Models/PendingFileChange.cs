namespace Fenrefen.Agent.Core.Models;

/// <summary>
/// A mutation applied to a file inside the workspace. Recorded so the user can review,
/// accept, reverse, or open at any time.
/// </summary>
/// <remarks>
/// Legacy name retained so the several consumers that already key off it keep working;
/// dreamer-code has no confirm gate, so "pending" no longer means waiting for approval.
/// At minimum it means the user can open the file, and it is drawn as a diff panel.
/// </remarks>
public sealed record PendingFileChange(
    string CallId,
    string ToolName,
    string RelativePath,
    string BeforeContent,
    string AfterContent);
