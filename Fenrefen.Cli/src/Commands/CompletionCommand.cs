/*
 * Builds a shell completion script from two hand-written lists: Commands for the first word after
 * fenrefen, and SubCommands for the second word after a command that has them. Execute picks the
 * shell (bash when none is named), calls one generator, and writes its text straight to standard
 * output. The generators read the same two lists, so a new command or subcommand added to them
 * reaches every shell at once. The lists are literal strings, not read from the commands Program
 * registers, so a registration change needs a matching change here. Completion stops after the
 * second word.
 */
using System.ComponentModel;
using System.Text;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// <c>fenrefen completion [bash|zsh|fish|powershell]</c> prints a shell completion script for the
/// command tree. The same lists feed the "Other commands" part of <c>/help</c>.
/// </summary>
public sealed class CompletionCommand : Command<CompletionCommand.Settings>
{
    /// <summary>The top-level commands, as users type them.</summary>
    public static IReadOnlyList<string> Commands { get; } =
    [
        "chat", "auth", "logout", "models", "doctor", "init", "usage", "update", "version", "acp", "memory", "completion",
        "keys", "config", "history", "hooks", "mcp", "plugin", "marketplace", "rules", "skills", "cloud", "runner",
    ];

    /// <summary>The subcommands of each command that has them.</summary>
    public static IReadOnlyDictionary<string, string[]> SubCommands { get; } = new Dictionary<string, string[]>
    {
        ["keys"] = ["list", "add", "remove"],
        ["config"] = ["set-model", "set-approval-mode", "allow-command", "disallow-command", "allow-site", "disallow-site",
            "set-web-search", "set-idle-compaction", "set-sandbox", "set-notifications", "set-crash-reports"],
        ["history"] = ["list", "search", "export", "rename", "fork", "show", "delete"],
        ["hooks"] = ["list", "allow"],
        ["mcp"] = ["list", "browse", "add", "remove", "enable", "disable", "login", "logout"],
        ["plugin"] = ["list", "install", "config", "uninstall", "enable", "disable", "marketplace"],
        ["marketplace"] = ["list", "add", "update", "remove"],
        ["rules"] = ["list", "on", "off"],
        ["skills"] = ["list", "on", "off"],
        ["cloud"] = ["run", "status", "logs", "cancel", "approve"],
        ["runner"] = ["register", "start", "run-job", "exec-job", "doctor", "cache"],
    };

    public sealed class Settings : CommandSettings
    {
        /// <summary>
        /// The square brackets make the argument optional, so Shell is null when it is left out.
        /// </summary>
        [CommandArgument(0, "[shell]")]
        [Description("bash (the default), zsh, fish or powershell. Load it with, e.g., 'source <(fenrefen completion bash)'.")]
        public string? Shell { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // Trimming and lower-casing lets " Bash" or "ZSH" match; a null Shell becomes "bash", so
        // only the default arm yields null.
        var script = (settings.Shell ?? "bash").Trim().ToLowerInvariant() switch
        {
            "bash" => Bash(),
            // zsh runs the bash function through its bash-completion layer.
            "zsh" => "autoload -U +X bashcompinit && bashcompinit\n" + Bash(),
            "fish" => Fish(),
            "powershell" or "pwsh" => PowerShell(),
            _ => null,
        };
        // Null here means the name matched no arm; Shell can't be null then, since null was turned
        // into "bash" above.
        if (script is null)
        {
            AnsiConsole.MarkupLine($"[red]Unknown shell:[/] {Markup.Escape(settings.Shell!)}. Choose one of: bash, zsh, fish, powershell.");
            // Exit code 2 for an unknown shell; nothing is written to standard output, so a
            // sourcing shell gets an empty script.
            return 2;
        }

        // Plain Console output: the script must come out exactly as written, with no markup.
        Console.Out.Write(script);
        return 0;
    }

    /// <summary>
    /// Emits a bash function that reads COMP_WORDS and COMP_CWORD. For "fenrefen mcp
    /// br&lt;TAB&gt;", COMP_CWORD is 2 and COMP_WORDS[1] is "mcp", so compgen filters "list browse
    /// add ..." by "br" and offers "browse".
    /// </summary>
    private static string Bash()
    {
        var sb = new StringBuilder();
        sb.Append("_fenrefen() {\n  local cur=\"${COMP_WORDS[COMP_CWORD]}\"\n  COMPREPLY=()\n");
        sb.Append($"  if [ \"$COMP_CWORD\" -eq 1 ]; then\n    COMPREPLY=($(compgen -W \"{string.Join(' ', Commands)}\" -- \"$cur\"))\n");
        sb.Append("  elif [ \"$COMP_CWORD\" -eq 2 ]; then\n    case \"${COMP_WORDS[1]}\" in\n");
        // One case arm per command with subcommands; a command without an entry matches no arm,
        // leaving COMPREPLY empty.
        foreach (var (command, subs) in SubCommands)
            sb.Append($"      {command}) COMPREPLY=($(compgen -W \"{string.Join(' ', subs)}\" -- \"$cur\")) ;;\n");
        // complete -F binds the function to the fenrefen command name.
        sb.Append("    esac\n  fi\n}\ncomplete -F _fenrefen fenrefen\n");
        return sb.ToString();
    }

    private static string Fish()
    {
        // The first rule turns off file-name completion for every position.
        var sb = new StringBuilder("complete -c fenrefen -f\n");
        // __fish_use_subcommand holds only while no subcommand has been typed, so the top-level
        // list is offered only as the first word.
        sb.Append($"complete -c fenrefen -n __fish_use_subcommand -a \"{string.Join(' ', Commands)}\"\n");
        foreach (var (command, subs) in SubCommands)
            sb.Append($"complete -c fenrefen -n \"__fish_seen_subcommand_from {command}; and not __fish_seen_subcommand_from {string.Join(' ', subs)}\" -a \"{string.Join(' ', subs)}\"\n");
        return sb.ToString();
    }

    private static string PowerShell()
    {
        var sb = new StringBuilder("Register-ArgumentCompleter -Native -CommandName fenrefen -ScriptBlock {\n");
        sb.Append("  param($wordToComplete, $commandAst, $cursorPosition)\n");
        // Every word after the program name, the one being typed included.
        sb.Append("  $words = @($commandAst.CommandElements | Select-Object -Skip 1 | ForEach-Object { $_.ToString() })\n");
        // Drops the partly typed last word, leaving only completed words in $words.
        sb.Append("  if ($wordToComplete) { $words = @($words | Select-Object -SkipLast 1) }\n");
        sb.Append($"  $candidates = @('{string.Join("','", Commands)}')\n");
        // With one completed word the candidates become that command's subcommands, or none for a
        // command without them.
        sb.Append("  if ($words.Count -ge 1) {\n    $candidates = switch ($words[0]) {\n");
        foreach (var (command, subs) in SubCommands)
            sb.Append($"      '{command}' {{ @('{string.Join("','", subs)}') }}\n");
        // Two or more completed words mean both levels are already filled, so nothing is offered.
        sb.Append("      default { @() }\n    }\n  }\n  if ($words.Count -ge 2) { $candidates = @() }\n");
        // Keeps the candidates that start with the typed text; an empty text keeps them all.
        sb.Append("  $candidates | Where-Object { $_ -like \"$wordToComplete*\" } | ForEach-Object {\n");
        sb.Append("    [System.Management.Automation.CompletionResult]::new($_, $_, 'ParameterValue', $_)\n  }\n}\n");
        return sb.ToString();
    }
}
