using System;
using System.IO;
using System.Diagnostics;

using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Services;

/// <summary>
/// Opens a piece of text in the user's own editor -- <c>$VISUAL</c>, then <c>$EDITOR</c>, then Notepad, which Windows has even when nothing else is set.
/// For the prompt, which outgrows one line: the composer's own editing is fine for a sentence and no use for a page.
/// Through the same shell the local environment hooks run through, for the same reason: <c>code --wait</c> or a quoted path with a space in it is a
/// thing people actually have in those variables.
/// </summary>
internal static class ExternalEditor
{
    internal static string Command(Func<string, string?>? env = null)
    {
        // An empty variable counts as unset.
        env ??= System.Environment.GetEnvironmentVariable;
        var visual = env("VISUAL");
        if (!string.IsNullOrEmpty(visual))
            return visual;
        var editor = env("EDITOR");
        if (!string.IsNullOrEmpty(editor))
            return editor;
        // The match below is exact: VISUAL=notepad takes the direct path too, while "notepad.exe"
        // goes through the shell. Elsewhere vi, which every POSIX system has.
        return OperatingSystem.IsWindows() ? "notepad" : "vi";
    }

    /// <summary>
    /// Puts <paramref name="draft"/> in a file the user's editor can reach, waits for them to finish with it, and hands back whatever it holds then --
    /// or nothing, with <paramref name="problem"/> saying what went wrong, when there's no editor to open.
    /// </summary>
    public static string? Edit(string draft, out string? problem, Func<string, string?>? env = null)
    {
        problem = null;
        // A fresh name for each call, so two edits never share a file.
        var file = Path.Combine(Path.GetTempPath(), $"fenrefen-prompt-{Guid.NewGuid():N}.md");
        try
        {
            // The finally deletes the file whatever happens, including when the editor fails.
            File.WriteAllText(file, draft);
            if (!Open(file, out problem, env))
                return null;
            // CRLF becomes LF, then only one trailing newline is dropped: "hi\n\n" comes back as
            // "hi\n".
            var edited = File.ReadAllText(file).Replace("\r\n", "\n");
            // One trailing newline typed on the way out of most editors isn't a turn break anyone asked for.
            return edited.EndsWith('\n') ? edited[..^1] : edited;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problem = ex.Message;
            return null;
        }
        finally
        {
            // A file the editor still holds is left behind rather than failing the edit.
            try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Opens <paramref name="file"/> in the user's editor. <b>Blocks until the editor exits.</b></summary>
    public static bool Open(string file, out string? problem, Func<string, string?>? env = null)
    {
        problem = null;
        var command = Command(env);
        try
        {
            ProcessStartInfo info;
            // Notepad is started directly with the path as its one argument. No shell is involved.
            if (command == "notepad")
            {
                info = new ProcessStartInfo("notepad.exe") { UseShellExecute = false };
                info.ArgumentList.Add(file);
            }
            else
            {
                var (shell, arguments) = HookSet.ResolveShell(null);
                info = new ProcessStartInfo(shell) { UseShellExecute = false };
                foreach (var a in arguments)
                    info.ArgumentList.Add(a);
                // The command goes in unquoted, so its own arguments and quoting reach the shell.
                // Only the path is quoted.
                info.ArgumentList.Add(command + " " + Quote(file, shell));
            }
            using var process = Process.Start(info);
            if (process is null)
            {
                problem = "couldn't start " + command;
                return false;
            }
            // No timeout: this blocks for as long as the editor stays open.
            process.WaitForExit();
            // A non-zero exit loses the edit: Edit returns null even though the file may have
            // changed.
            if (process.ExitCode == 0)
                return true;
            problem = $"{command} exited with {process.ExitCode}";
            return false;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or System.InvalidOperationException)
        {
            // No such program, or not one Windows can execute at all.
            problem = "couldn't start " + command + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// A shell reads <c>&amp;&amp;</c> and <c>&amp;</c> and <c>$(...)</c> inside double quotes too, and all three are legitimate characters in a path --
    /// so POSIX gets single quotes, where only a literal <c>'</c> out of the path has anything to fear, and a <c>\</c> becomes a <c>/</c>.
    /// PowerShell is single-quoted too, differently, because its single quotes are escaped by doubling rather than by
    /// closing the string and using a shell escape the way POSIX's are.
    /// </summary>
    internal static string Quote(string path, string shell)
        => shell.Contains("powershell", StringComparison.OrdinalIgnoreCase) || shell.Contains("pwsh", StringComparison.OrdinalIgnoreCase)
            ? "'" + path.Replace("'", "''") + "'"
            : "'" + path.Replace('\\', '/').Replace("'", "'\\''") + "'";
}
