using System.Text;

namespace Fenrefen.Agent.Core.Environments;

/// <summary>The pieces a remote shell script is assembled from, shared by the SSH and WSL paths so neither copies the other's escaping.</summary>
public static class RemoteCommand
{
    /// <summary>
    /// The script a POSIX shell runs for the agent's command, in the given folder, with its variables exported.
    ///
    /// The command is started in its own process group (with <c>setsid</c>, or perl's <c>setpgrp</c> where that's
    /// missing, or without a group when neither exists), and a watchdog takes that group down when the shell that
    /// started it goes away.
    ///
    /// <paramref name="variablesFile"/> is a file on the remote the script reads, deletes and evaluates before
    /// opening the folder.
    /// </summary>
    public static string Script(string command, string workingDirectory,
        IReadOnlyDictionary<string, string>? variables, bool passInput = false, string? variablesFile = null)
    {
        // The command reads standard input from descriptor 3 (the connection) when asked to, from /dev/null otherwise,
        // so a command that reads fails instead of hanging.
        var inputAttachment = passInput ? " <&3" : " </dev/null";

        var script = new StringBuilder();
        if (variablesFile is not null)
        {
            // read, delete, evaluate: a file that isn't there is an error rather than a command that runs without its
            // environment
            var file = PosixPath.Quote(variablesFile);
            // cat's exit status is kept before rm runs, and the file is removed whether or not it
            // could be read.
            script.Append("fenrefen_vars=$(cat -- ").Append(file).Append(" 2>/dev/null); fenrefen_rc=$?; rm -f -- ").Append(file).Append('\n')
                  .Append("[ \"$fenrefen_rc\" -eq 0 ] || { printf '%s\\n' ")
                  .Append(PosixPath.Quote("The command's variables weren't there any more (it took too long to start); it didn't run.")).Append(" >&2; exit 126; }\n")
                  .Append("eval \"$fenrefen_vars\"; unset fenrefen_vars fenrefen_rc\n");
        }
        var quotedDirectory = PosixPath.Quote(workingDirectory);
        // Exit codes 127 and 126 keep a missing folder and missing variables apart, both before
        // the command starts.
        script.Append("cd -- ").Append(quotedDirectory).Append(" 2>/dev/null || { printf '%s\\n' ")
              .Append(PosixPath.Quote("The folder " + workingDirectory + " isn't there.")).Append(" >&2; exit 127; }\n");

        script.Append(Exports(variables));

        var quotedCommand = PosixPath.Quote(command);
        // Must come before the job is backgrounded, while descriptor 0 is still the script's
        // input.
        if (passInput)
        {
            // A background job gets /dev/null for standard input, so the script's own input is kept on descriptor 3
            // for the command to read.
            script.Append("exec 3<&0\n");
        }
        // $PPID is captured first: it is the process that started this shell, the one the watchdog
        // watches.
        script.Append("fenrefen_parent=$PPID\n")
              .Append("if command -v setsid >/dev/null 2>&1; then fenrefen_setsid=setsid; ")
              .Append("elif command -v perl >/dev/null 2>&1; then fenrefen_setsid='perl -e setpgrp(0,0);exec(@ARGV)||die'; ")
              .Append("else fenrefen_setsid=; fi\n");
        // $fenrefen_setsid is left unquoted so it splits into a program and its words, or expands
        // to nothing.
        script.Append("$fenrefen_setsid /bin/sh -c ").Append(quotedCommand).Append(inputAttachment).Append(" &\n")
              .Append("fenrefen_child=$!\n");
        // The watchdog starts only when the parent is above PID 1 and alive. While the command
        // runs it checks every second; once the parent is gone it sends TERM to the group, then
        // KILL two seconds later.
        script.Append("[ \"$fenrefen_parent\" -gt 1 ] 2>/dev/null && kill -0 \"$fenrefen_parent\" 2>/dev/null && ")
              .Append("$fenrefen_setsid /bin/sh -c ")
              .Append(PosixPath.Quote("while kill -0 \"$2\" 2>/dev/null; do if ! kill -0 \"$1\" 2>/dev/null; then kill -TERM -- \"-$2\" 2>/dev/null; kill -TERM \"$2\" 2>/dev/null; sleep 2; kill -KILL -- \"-$2\" 2>/dev/null; kill -KILL \"$2\" 2>/dev/null; exit 0; fi; sleep 1; done"))
              .Append(" fenrefen-watchdog \"$fenrefen_parent\" \"$fenrefen_child\" </dev/null >/dev/null 2>&1 &\n");
        // The script's exit status is the command's.
        script.Append("wait \"$fenrefen_child\"");

        return script.ToString();
    }

    public static string Exports(IReadOnlyDictionary<string, string>? variables)
    {
        var sb = new StringBuilder();
        // Null variables give an empty string, which ShellCommandAsync takes as "nothing to
        // stage".
        foreach (var (name, value) in variables ?? new Dictionary<string, string>())
        {
            // A name is a letter or underscore, then letters, digits and underscores; anything else is skipped.
            if (!IsVariableName(name))
                continue;

            // Single-quoted, so $, backticks and spaces reach the variable unchanged.
            sb.Append("export ").Append(name).Append('=').Append(PosixPath.Quote(value)).Append('\n');
        }
        return sb.ToString();
    }

    private static bool IsVariableName(string name) =>
        name.Length > 0 && (char.IsAsciiLetter(name[0]) || name[0] == '_') && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
}
