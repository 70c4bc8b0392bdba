/*
 * Builds the local model's system prompt by appending sections in a fixed order: the persona or a
 * default identity, one instruction paragraph chosen by mode and offerTools, optional notes for
 * later turns and concise replies, then workspace sections and a skills list. Each optional
 * section is added only when its value is present and non-empty, and sections are separated by
 * blank lines.
 */
using System.Text;

namespace Fenrefen.Agent.Core.Services.LocalModels;

/// <summary>
/// The system prompt a local model runs with, in place of the one the server writes for a cloud run: who it is, how to
/// work with the tools it is offered, the workspace's context and instructions, and the skills it may read.
/// </summary>
public static class LocalAgentPrompt
{
    public static string Build(string mode, string? personaPrompt, RunWorkspaceContext? workspaceContext, bool concise,
        IReadOnlyList<RunWorkspaceSkill>? skills, bool firstTurn, bool offerTools)
    {
        var sb = new StringBuilder();
        sb.Append(string.IsNullOrWhiteSpace(personaPrompt)
            ? "You are Fenrefen, a coding agent working in the user's workspace on their machine."
            : personaPrompt.Trim());
        sb.Append("\n\n");
        // Mode "ask" is checked before offerTools, so an ask exchange always tells the model it
        // has no tools, even if tools were offered.
        if (mode == "ask")
            sb.Append("Answer the user's question from the conversation and what you know. You have no tools in this exchange, so don't write tool calls or offer to look anything up.");
        else if (offerTools)
            sb.Append("Use the tools you are offered to read, search and change files and to run commands; call a tool rather than guessing what a file says. "
                + "Call tools through the tool-calling interface, one call per step when each depends on the last. "
                + "When the task is done, answer in plain text without a tool call: say what you did and what you found.");
        else
            sb.Append("No tools are available to you here: you can't read or change files or run commands. Answer from what you know, and say what the user would need to do.");
        // This reminder appears only on turns after the first, and only when tools are offered.
        if (!firstTurn && offerTools)
            sb.Append("\n\nThe results of the tools you already called in this turn are in the conversation: build on them, and don't repeat a call that already answered.");
        if (concise)
            sb.Append("\n\nBe concise: short answers, no preamble, no restating the question.");

        // A null context or an empty string skips that heading entirely; each section's body is
        // trimmed before it is appended.
        if (workspaceContext?.Environment is { Length: > 0 } environment)
            sb.Append("\n\n# Environment\n\n").Append(environment.Trim());
        if (workspaceContext?.ProjectContext is { Length: > 0 } project)
            sb.Append("\n\n# Project\n\n").Append(project.Trim());
        if (workspaceContext?.WorkspaceInstructions is { Length: > 0 } instructions)
            sb.Append("\n\n# Instructions for this workspace\n\n").Append(instructions.Trim());
        if (skills is { Count: > 0 })
        {
            sb.Append("\n\n# Skills\n\nRead a skill with the skill tool when the task matches it:\n");
            // Each skill becomes one line of the form "- name: description".
            foreach (var skill in skills)
                sb.Append("- ").Append(skill.Name).Append(": ").Append(skill.Description).Append('\n');
        }
        // The trim drops the newline left after the last skill line, or any other trailing
        // whitespace.
        return sb.ToString().TrimEnd();
    }
}
