using System.Text.Json;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// The change a <c>write_file</c> or <c>patch_file</c> call proposes, before anything is
/// written. This builds the before against the after from the call's own arguments, so the
/// change can be shown instead of the raw argument text.
/// </summary>
public sealed record ProposedEdit(
    string RelativePath,
    string? Before,
    string? After,
    string? Problem = null)
{
    public static bool IsEditTool(string toolName)
        => toolName is "write_file" or "patch_file";

    /// <summary>The change this call proposes, or null when it isn't an edit call.
    /// Reads the file as it currently stands; never throws — a file that can't be read
    /// comes back with a <see cref="Problem"/> instead, which is itself information.</summary>
    public static ProposedEdit? For(string workspaceRoot, string toolName, string argsJson)
    {
        if (!IsEditTool(toolName))
            return null;
        // A call without a path yields no preview at all rather than a Problem.
        string? rel = ApprovalService.ExtractStringArg(argsJson, "path");
        if (string.IsNullOrWhiteSpace(rel))
            return null;

        string? before;
        try
        {
            string full = PathSafety.ResolveSafePath(workspaceRoot, rel);
            // A missing file gives a null before. For write_file this shows the edit as a new
            // file.
            before = File.Exists(full) ? File.ReadAllText(full) : null;
        }
        catch (Exception ex)
        {
            // Refusals from ResolveSafePath (escape, link, remote, colon) surface here as the
            // Problem text.
            return new ProposedEdit(rel, null, null, $"Couldn't preview this edit: {ex.Message}");
        }

        if (toolName == "write_file")
            return new ProposedEdit(rel, before, ApprovalService.ExtractStringArg(argsJson, "content") ?? "");

        string? oldText = ApprovalService.ExtractStringArg(argsJson, "old_text");
        string newText = ApprovalService.ExtractStringArg(argsJson, "new_text") ?? "";
        if (before is null)
            return new ProposedEdit(rel, null, null, "The file this patch edits doesn't exist.");
        if (string.IsNullOrEmpty(oldText))
            return new ProposedEdit(rel, before, null, "The patch doesn't say what text it replaces.");

        int hit = before.IndexOf(oldText, StringComparison.Ordinal);
        if (hit < 0)
            return new ProposedEdit(rel, before, null,
                "The text this patch replaces isn't in the file any more.");
        // The second search starts after the first hit, so overlapping repeats are not counted:
        // "aa" in "aaa" matches once.
        if (before.IndexOf(oldText, hit + oldText.Length, StringComparison.Ordinal) >= 0)
            return new ProposedEdit(rel, before, null,
                "The text this patch replaces is in the file more than once, so the edit will be refused.");
        // Exactly one occurrence is replaced, with the text around it kept as is.
        return new ProposedEdit(rel, before,
            string.Concat(before.AsSpan(0, hit), newText, before.AsSpan(hit + oldText.Length)));
    }
}
