namespace Fenrefen.Agent.Core.Services;

/// <summary>Where a custom slash command came from; BuiltIn (the default) is one the program ships.</summary>
public enum CommandScope { BuiltIn, Workspace, Personal, Organization, Global }

/// <summary>A custom slash command: its Body holds $ARGUMENTS where the user's words go.</summary>
public sealed record CommandTemplate(string Name, string Description, string? ArgumentHint, string Body, CommandScope Scope, string? From);

/// <summary>A slash command expanded into the prompt the agent gets.</summary>
public sealed record PromptExpansion(string Prompt, string CommandName, string CommandArgs, string CommandSource);
