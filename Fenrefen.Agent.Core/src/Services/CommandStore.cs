using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services.Plugins;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Custom slash commands, Claude Code's way: a Markdown file per command (its name the file's, a subfolder's name
/// before a colon), optional front matter with description and argument-hint, and a body where $ARGUMENTS (and $1..$9)
/// take what was typed after the name. Looked up in the workspace (.fenrefen/commands, .claude/commands), then your
/// own (~/.fenrefen-cli/commands, ~/.claude/commands), the organization's, the plugins', and the built-in ones; the
/// first of a name wins.
/// </summary>
public static class CommandStore
{
    private static IReadOnlyList<OrgSlashCommandInfo> _serverCommands = [];
    private static readonly Regex Positional = new(@"\$([1-9])", RegexOptions.Compiled);

    /// <summary>The organization's commands, from its agent config; null clears them.</summary>
    public static void SetServerCommands(IReadOnlyList<OrgSlashCommandInfo>? commands) =>
        _serverCommands = commands?.Where(c => !string.IsNullOrWhiteSpace(c.Name)).ToList() ?? [];

    public static IReadOnlyList<CommandTemplate> List(string? workspaceRoot)
    {
        var all = new List<CommandTemplate>();
        if (!string.IsNullOrWhiteSpace(workspaceRoot))
        {
            all.AddRange(FromFolder(AgentPaths.WorkspaceCommandsDir(workspaceRoot), CommandScope.Workspace, null));
            all.AddRange(FromFolder(ClaudeCodeFiles.WorkspaceDir(workspaceRoot, "commands"), CommandScope.Workspace, ".claude"));
        }
        all.AddRange(FromFolder(AgentPaths.GlobalCommandsDir, CommandScope.Personal, null));
        all.AddRange(FromFolder(ClaudeCodeFiles.UserDir("commands"), CommandScope.Personal, "~/.claude"));
        all.AddRange(_serverCommands.Select(c => new CommandTemplate(c.Name.TrimStart('/'),
            string.IsNullOrWhiteSpace(c.Description) ? "(no description)" : c.Description, null,
            c.RequiresContext || !c.PromptPrefix.Contains("$ARGUMENTS", StringComparison.Ordinal)
                ? c.PromptPrefix + (c.PromptPrefix.Length > 0 ? "\n\n" : "") + "$ARGUMENTS"
                : c.PromptPrefix,
            CommandScope.Organization, null)));
        try { all.AddRange(PluginRegistry.Commands()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
        all.Add(CodeReview.Template);
        return all.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
    }

    public static CommandTemplate? Get(string name, string? workspaceRoot) =>
        List(workspaceRoot).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>"/name args" as the prompt its command expands to; null when the message isn't one of them.</summary>
    public static PromptExpansion? TryExpand(string message, string? workspaceRoot)
    {
        var text = message.TrimStart();
        if (!text.StartsWith('/') || text.Length < 2) return null;
        var end = text.IndexOfAny([' ', '\n', '\t']);
        var name = end < 0 ? text[1..] : text[1..end];
        var args = end < 0 ? "" : text[end..].Trim();
        if (Get(name, workspaceRoot) is not { } command) return null;
        if (command.Scope == CommandScope.BuiltIn && CodeReview.Template.Name.Equals(command.Name, StringComparison.OrdinalIgnoreCase))
            return new PromptExpansion(CodeReview.Expand(args, workspaceRoot), command.Name, args, "builtin");
        var source = command.Scope switch
        {
            CommandScope.Workspace => "project",
            CommandScope.Personal => "user",
            CommandScope.Organization => "organization",
            CommandScope.Global => command.From ?? "plugin",
            _ => "builtin",
        };
        return new PromptExpansion(Fill(command.Body, args), command.Name, args, source);
    }

    /// <summary>The body with the arguments in place: $ARGUMENTS whole, $1..$9 word by word; with neither, the arguments follow the body.</summary>
    internal static string Fill(string body, string args)
    {
        if (!body.Contains("$ARGUMENTS", StringComparison.Ordinal) && !Positional.IsMatch(body))
            return args.Length == 0 ? body.Trim() : body.TrimEnd() + "\n\nARGUMENTS: " + args;
        var words = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var filled = body.Replace("$ARGUMENTS", args, StringComparison.Ordinal);
        filled = Positional.Replace(filled, m => int.Parse(m.Groups[1].Value) is var i && i <= words.Length ? words[i - 1] : "");
        return filled.Trim();
    }

    /// <summary>A command from a Markdown file's text: its front matter's description and argument-hint, and its body.</summary>
    public static CommandTemplate FromFile(string name, string content, CommandScope scope, string? from)
    {
        var normalized = content.Replace("\r\n", "\n");
        string? description = null, hint = null;
        var body = normalized;
        if (normalized.StartsWith("---\n", StringComparison.Ordinal) && normalized.IndexOf("\n---", 4, StringComparison.Ordinal) is var end and > 0)
        {
            foreach (var line in normalized[4..end].Split('\n'))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var key = line[..colon].Trim();
                var value = line[(colon + 1)..].Trim().Trim('"', '\'');
                if (value.Length == 0) continue;
                if (key.Equals("description", StringComparison.OrdinalIgnoreCase)) description = value;
                else if (key.Equals("argument-hint", StringComparison.OrdinalIgnoreCase)) hint = value;
            }
            var bodyStart = normalized.IndexOf('\n', end + 4);
            body = bodyStart < 0 ? "" : normalized[(bodyStart + 1)..];
        }
        return new CommandTemplate(name, description ?? "(no description)", hint, body.Trim(), scope, from);
    }

    private static IEnumerable<CommandTemplate> FromFolder(string dir, CommandScope scope, string? from)
    {
        foreach (var (file, group) in ClaudeCodeFiles.MarkdownFiles(dir, ""))
        {
            string content;
            try { content = File.ReadAllText(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            var name = Path.GetFileNameWithoutExtension(file);
            var prefix = group.Trim('/').Replace('/', ':');
            yield return FromFile(prefix.Length > 0 ? prefix + ":" + name : name, content, scope, from);
        }
    }
}
