using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fenrefen.Agent.Core.Environments;

/// <summary>
/// Whether a remote path exists as something, and if so what.
/// </summary>
public sealed record RemoteStat(
    bool Exists,
    bool IsDirectory,
    bool IsFile,
    bool IsLink);

/// <summary>
/// What a remote folder holds, walked the way the check-in collector walks a local one.
/// Names are root-relative with <c>/</c> separators.
/// </summary>
public sealed record RemoteTree(
    IReadOnlyList<string> Directories,
    IReadOnlyList<string> Files,
    IReadOnlyList<string> Links);

/// <summary>
/// One grep match: the file it was in, its line number and the line itself.
/// </summary>
public sealed record RemoteGrepHit(string RelativePath, int Line, string Text);

/// <summary>
/// The file side of an environment: reading and writing workspace files on wherever they live.
/// For a remote environment these run through its shell, so the collector, the source panel and
/// Files all see the same tree.
/// </summary>
/// <remarks>
/// Paths are POSIX: the workspace, its link file and every walk result.
/// </remarks>
public interface IRemoteFiles
{
    /// <summary>Reports what lies at <paramref name="path"/>; nothing being there is not an error.</summary>
    Task<RemoteStat> StatAsync(string path, CancellationToken ct = default);

    /// <summary>Reads a file's exact bytes.</summary>
    Task<byte[]> ReadAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Writes <paramref name="content"/> and lays a file down with exactly those bytes.
    /// An existing file keeps its permissions; a new one gets the shell's default ones; anything
    /// naming a link or a folder instead of a file is refused rather than written through.
    /// </summary>
    /// <param name="confineTo">
    /// When given, the resolved parent folder must stay under this folder - so the only thing
    /// a file panel can do is write something the sandboxed process could already write. Without it
    /// the write goes wherever the parent folder resolves.
    /// </param>
    Task WriteAsync(string path, byte[] content, CancellationToken ct = default, string confineTo = null);

    /// <summary>Writes <paramref name="content"/> to a private file under the temp folder, which no project reads or watches, for handing to a command as an env-file, and returns its path.</summary>
    Task<string> WriteSecretAsync(byte[] content, CancellationToken ct = default);

    /// <summary>How long a file written with <see cref="WriteSecretAsync"/> survives before it is removed.</summary>
    /// <remarks>
    /// The caller reads a handed-over file before it launches, so the lifetime only has to cover
    /// how slowly the launch can itself be set up, plus the process's own retry budget.
    /// </remarks>
    TimeSpan SecretLifetime { get; }

    /// <summary>The canonical path of each of the paths, in the same order (`null` for one that could not be resolved).</summary>
    Task<IReadOnlyList<string>> RealPathsAsync(IReadOnlyList<string> paths, CancellationToken ct = default);

    /// <summary>
    /// Walks a folder, pruning whole subtrees by directory name. A folder that can't be entered
    /// throws <see cref="DirectoryNotFoundException"/>.
    /// </summary>
    Task<RemoteTree> WalkAsync(string root, IReadOnlyCollection<string> skipDirNames, CancellationToken ct = default);

    /// <summary>
    /// Searches the given files (root-relative paths, normally a <see cref="WalkAsync"/> file
    /// list) for a literal string, case-insensitively - this exists for the LLM's grep tool,
    /// so a regex or a match-case flag would buy nothing. At most <paramref name="perFile"/>
    /// matches per file, then a cap on the total output. Nothing is read that the file list
    /// didn't already reveal, and the shell quotes the query.
    /// </summary>
    Task<IReadOnlyList<RemoteGrepHit>> GrepAsync(string root, IReadOnlyList<string> relativeFiles, string query, int perFile, CancellationToken ct = default);
}

/// <summary>
/// An <see cref="IRemoteFiles"/> over the environment's own shell: every operation is one
/// run with its paths quoted (or, for writes, piped base64).
/// </summary>
public sealed class ShellRemoteFiles : IRemoteFiles
{
    public TimeSpan SecretLifetime { get; } = TimeSpan.FromMinutes(2);
    private readonly RemoteShell _shell;

    public ShellRemoteFiles(RemoteShell shell) => _shell = shell;

    private static string Q(string s) => PosixPath.Quote(s);

    public async Task<RemoteStat> StatAsync(string path, CancellationToken ct = default)
    {
        // A dangling link still counts as existing: -e follows the link and fails, so the -L
        // result is used too. Output is the e, d, f, l flags in that order, for example 1010 for a
        // regular file and 1001 for a dangling link.
        var r = await _shell.RunAsync(
            $"l=0; [ -L {Q(path)} ] && l=1; d=0; [ -d {Q(path)} ] && d=1; f=0; [ -f {Q(path)} ] && f=1; e=0; {{ [ -e {Q(path)} ] || [ \"$l\" = 1 ]; }} && e=1; printf '%s%s%s%s' $e $d $f $l",
            ct).ConfigureAwait(false);
        var text = r.StdoutText.Trim();
        // Anything other than the four flags means we couldn't look - report that, not an empty place.
        if (text.Length != 4)
            throw new RemoteEnvironmentException($"Couldn't check {path}: {r.Stderr.Trim()}");
        return new RemoteStat(text[0] == '1', text[1] == '1', text[2] == '1', text[3] == '1');
    }

    /// <summary>
    /// When the path is missing, the script strips one trailing component at a time until it finds
    /// something that exists or reaches /. For /a/b/c.txt with only /a present, it checks /a/b and
    /// then /a.
    /// </summary>
    public async Task<byte[]> ReadAsync(string path, CancellationToken ct = default)
    {
        // 44: nothing is there and the nearest existing folder can be searched, so it truly is missing.
        // 47: something is there (or can't be told apart from missing) but can't be read as a file.
        var r = await _shell.RunAsync(
            "p=" + Q(path) + "\n" +
            "if [ -e \"$p\" ] || [ -L \"$p\" ]; then [ -f \"$p\" ] && [ -r \"$p\" ] || exit 47; cat -- \"$p\" || exit 47; exit 0; fi\n" +
            "d=\"${p%/*}\"; [ -z \"$d\" ] && d=/\n" +
            "while [ \"$d\" != / ] && [ ! -e \"$d\" ] && [ ! -L \"$d\" ]; do d=\"${d%/*}\"; [ -z \"$d\" ] && d=/; done\n" +
            "[ -d \"$d\" ] && [ -x \"$d\" ] && exit 44\n" +
            "exit 47",
            ct, TimeSpan.FromMinutes(2)).ConfigureAwait(false);
        if (r.ExitCode == 44)
            throw new FileNotFoundException($"file not found: {path}", path);
        if (r.ExitCode == 47)
            throw new UnauthorizedAccessException($"{path} is there but can't be read" +
                                                  (r.Stderr.Trim() is { Length: > 0 } e ? $": {e}" : ""));
        if (r.ExitCode != 0)
            throw new IOException($"Couldn't read {path}: {r.Stderr.Trim()}");
        // Stdout is the raw byte stream, so binary content comes back unchanged.
        return r.Stdout;
    }

    public async Task WriteAsync(string path, byte[] content, CancellationToken ct = default,
        string confineTo = null)
    {
        // Base64 lines never contain '_', so no content line can match this marker and end the
        // here-document early.
        var eof = "FENREFEN_EOF_" + Guid.NewGuid().ToString("N");
        var script = new StringBuilder()
            .Append("p=").Append(Q(path)).Append("; d=").Append(Q(PosixPath.Parent(path))).Append("; n=")
            .Append(Q(PosixPath.FileName(path))).Append('\n')
            // With a confining folder, the nearest existing ancestor of the folder must already
            // resolve under it before any missing folder is made.
            .Append(confineTo == null ? "" :
                "e=\"$d\"; while [ \"$e\" != / ] && [ ! -e \"$e\" ] && [ ! -L \"$e\" ]; do e=\"${e%/*}\"; [ -z \"$e\" ] && e=/; done\n" +
                "re=$(readlink -f -- \"$e\") && [ -n \"$re\" ] || exit 49\n" +
                "rr=$(readlink -f -- " + Q(confineTo) + ") && [ -n \"$rr\" ] || exit 49\n" +
                "case \"$re/\" in \"$rr\"/*|\"$rr/\") ;; *) [ \"$rr\" = / ] || exit 49;; esac\n")
            .Append("mkdir -p -- \"$d\" || exit 1\n")
            // The folder's real address (where the link chain resolves): a link in the folder is
            // followed, while a link in the file's own name stays refused.
            .Append("rd=$(readlink -f -- \"$d\") && [ -n \"$rd\" ] || exit 49\n");
        // The trailing slash on both sides stops a sibling from passing as a child. With
        // rr=/home/u/proj, rd=/home/u/proj/src gives "/home/u/proj/src/" and matches, while
        // rd=/home/u/project gives "/home/u/project/" and fails. If rr is /, every folder passes.
        if (confineTo != null)
        {
            // The resolved folder must lie under the confining folder (rr, resolved above), so a
            // link can't carry the write anywhere else.
            script.Append("case \"$rd/\" in \"$rr\"/*|\"$rr/\") ;; *) [ \"$rr\" = / ] || exit 49;; esac\n");
        }
        // The target is built from the resolved folder, with / handled on its own so the root
        // gives "/name" rather than "//name". For a new file the mode is 0666 minus the umask:
        // umask 022 gives 644. Without the chmod it would keep mktemp's private mode.
        script
            .Append("t=\"$rd/$n\"; [ \"$rd\" = / ] && t=\"/$n\"\n")
            // Writing through a link in the file's own name would land wherever it points,
            // which the folder check above can't see.
            .Append("[ -L \"$t\" ] && exit 48\n")
            .Append("[ -d \"$t\" ] && exit 1\n")
            // The content goes to a temp file in the same folder and is renamed over the target,
            // so the file is either whole or untouched. An existing file's permissions are copied
            // onto the temp file first; a new one gets the umask's default.
            .Append("tmp=$(mktemp \"$rd/.fenrefen-write.XXXXXX\") || exit 1\n")
            .Append("if [ -f \"$t\" ]; then cp -p -- \"$t\" \"$tmp\" 2>/dev/null; else chmod \"$(printf '%o' $((0666 & ~$(umask))))\" \"$tmp\"; fi\n")
            .Append("base64 -d > \"$tmp\" <<'").Append(eof).Append("' && mv -f -- \"$tmp\" \"$t\" || { rm -f -- \"$tmp\"; exit 1; }\n")
            // The wrapped base64 comes with CRLF line breaks; the here-document wants plain newlines.
            .Append(Convert.ToBase64String(content, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n")).Append('\n').Append(eof);
        // Exit 48 means the name is a link and 49 means the folder failed to resolve or left the
        // confining folder. Every other failure, including a directory at the target, exits 1.
        var r = await _shell.RunAsync(script.ToString(), ct, TimeSpan.FromMinutes(2)).ConfigureAwait(false);
        if (r.ExitCode == 48)
            throw new IOException($"Couldn't write {path}: it's a link; write the file it points to instead.");
        if (r.ExitCode == 49)
            throw new IOException($"Couldn't write {path}: its folder leads outside the workspace folder; refused.");
        if (r.ExitCode != 0)
            throw new IOException($"Couldn't write {path}: {r.Stderr.Trim()}");
    }

    /// <summary>
    /// The reaper polls once a second for ceil(SecretLifetime) seconds, at least 1. The default two
    /// minutes gives 120 polls. It stops early if the file is already gone.
    /// </summary>
    public async Task<string> WriteSecretAsync(byte[] content, CancellationToken ct = default)
    {
        var eof = "FENREFEN_EOF_" + Guid.NewGuid().ToString("N");
        // A private file (umask 077) under the temp folder, which no project syncs, mounts or watches.
        var script = new StringBuilder()
            .Append("umask 077; f=$(mktemp \"${TMPDIR:-/tmp}/fenrefen-env.XXXXXX\") || exit 1\n")
            .Append("base64 -d > \"$f\" <<'").Append(eof).Append("' || { rm -f -- \"$f\"; exit 1; }\n")
            .Append(Convert.ToBase64String(content, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n")).Append('\n').Append(eof).Append('\n')
            // Removed once nothing should still be reading it. The reaper runs in its own session
            // where that can be arranged, and ignores HUP, so it outlives this shell and a dropped link.
            .Append("if command -v setsid >/dev/null 2>&1; then fenrefen_setsid=setsid; elif command -v perl >/dev/null 2>&1; then fenrefen_setsid='perl -e setpgrp(0,0);exec(@ARGV)||die'; else fenrefen_setsid=; fi\n")
            .Append("$fenrefen_setsid /bin/sh -c ")
            .Append(Q("trap '' HUP; n=0; while [ -e \"$1\" ] && [ \"$n\" -lt \"$2\" ]; do sleep 1; n=$((n+1)); done; rm -f -- \"$1\""))
            .Append(" fenrefen-env-reaper \"$f\" ")
            .Append(Math.Max(1, (int)Math.Ceiling(SecretLifetime.TotalSeconds)))
            .Append(" </dev/null >/dev/null 2>&1 &\n")
            .Append("printf '%s' \"$f\"");
        var r = await _shell.RunAsync(script.ToString(), ct).ConfigureAwait(false);
        var file = r.StdoutText.Trim();
        // mktemp prints an absolute path, so an empty or relative answer counts as failure even
        // when the exit code is 0.
        if (r.ExitCode != 0 || !file.StartsWith('/'))
            throw new IOException($"Couldn't hand the command's variables over: {r.Stderr.Trim()}");
        return file;
    }

    // Resolves the deepest part of the path that exists (a dangling link counts as existing) and
    // appends the missing rest as written, so a path that doesn't exist yet still resolves.
    private static string RealPathScript(string path) =>
        "p=" + Q(path) + "; rest=''\nwhile [ ! -e \"$p\" ] && [ ! -L \"$p\" ]; do " +
        "case \"$p\" in /|'') break;; esac; rest=\"/${p##*/}$rest\"; p=\"${p%/*}\"; [ -z \"$p\" ] && p=/; done\n" +
        "r=$(readlink -f -- \"$p\") || exit 45\nprintf '%s%s' \"$r\" \"$rest\"";

    /// <summary>
    /// Example: for /home/u/proj/new/f.txt where only /home/u/proj exists, the answer is the
    /// resolved /home/u/proj plus "/new/f.txt".
    /// </summary>
    public async Task<IReadOnlyList<string>> RealPathsAsync(IReadOnlyList<string> paths, CancellationToken ct = default)
    {
        if (paths.Count == 0) return Array.Empty<string>();
        var script = new StringBuilder();
        // Each path runs in its own subshell, so its exit 45 ends only that path's block and the
        // next path still runs.
        foreach (var path in paths)
            // "\001": the path's own answer on failure, so every path still gets exactly one "\000"-terminated row.
            script.Append("(\n").Append(RealPathScript(path)).Append("\n) || printf '\\001'; printf '\\000'\n");
        var r = await _shell.RunAsync(script.ToString(), ct, TimeSpan.FromMinutes(2)).ConfigureAwait(false);
        // The final "\0" leaves one trailing empty element after the last row.
        var rows = r.StdoutText.Split('\0');
        var results = new List<string>(paths.Count);
        for (var i = 0; i < paths.Count; i++)
        {
            // Rows missing from the output, and empty rows, come back as null. This keeps results
            // at exactly one entry per input path.
            var row = i < rows.Length ? rows[i] : "";
            results.Add(row.Length == 0 || row.Contains('\u0001') ? null : PosixPath.Normalize(row));
        }
        return results;
    }

    /// <summary>
    /// Skip names match case-insensitively (-iname). Each find runs separately after its own
    /// marker, so the section of every name is known. NUL separation lets any file name through.
    /// </summary>
    public async Task<RemoteTree> WalkAsync(string root, IReadOnlyCollection<string> skipDirNames, CancellationToken ct = default)
    {
        // Skipped folders are pruned whole: find never descends into them, the same ground the
        // collector covers locally.
        var skip = skipDirNames.Count == 0
            ? ""
            : "-type d \\( " + string.Join(" -o ", skipDirNames.Select(n => $"-iname {Q(n)}")) + " \\) -prune -o ";
        var r = await _shell.RunAsync(
            $"cd -- {Q(root)} || exit 46\n" +
            $"printf 'D\\000'; find . -mindepth 1 {skip}-type d -print0\n" +
            $"printf 'F\\000'; find . -mindepth 1 {skip}-type f -print0\n" +
            $"printf 'L\\000'; find . -mindepth 1 {skip}-type l -print0",
            ct, TimeSpan.FromMinutes(3)).ConfigureAwait(false);
        // Only a failed cd is reported. Any other exit status is ignored and whatever find printed
        // is used.
        if (r.ExitCode == 46)
            throw new DirectoryNotFoundException($"folder not found: {root}");
        var dirs = new List<string>();
        var files = new List<string>();
        var links = new List<string>();
        List<string> current = null;
        foreach (var item in r.StdoutText.Split('\0'))
        {
            switch (item)
            {
                // Every find result begins with "./", so a bare "D", "F" or "L" can only be a
                // marker, even for a file named D.
                case "": continue;
                case "D": current = dirs; continue;
                case "F": current = files; continue;
                case "L": current = links; continue;
            }
            // Anything before the first marker has no section and is dropped.
            if (current == null) continue;
            current.Add(item.StartsWith("./", StringComparison.Ordinal) ? item[2..] : item);
        }
        return new RemoteTree(dirs, files, links);
    }

    public async Task<IReadOnlyList<RemoteGrepHit>> GrepAsync(string root, IReadOnlyList<string> relativeFiles, string query, int perFile, CancellationToken ct = default)
    {
        // With -F, an empty pattern would match every line, so an empty query returns no hits
        // instead.
        if (relativeFiles.Count == 0 || query.Length == 0 || query.Contains('\n') || query.Contains('\r'))
            return Array.Empty<RemoteGrepHit>(); // a line here is one "path:line:text" row; a newline anywhere would tear the framing
        // A file with a newline in its name would tear both the newline-separated list and grep's
        // `file:line:text` rows; such files just don't get searched.
        var listed = relativeFiles.Where(f => !f.Contains('\n') && !f.Contains('\r')).ToList();
        // Every name is prefixed with `./` so none can be taken for an option, the query goes behind
        // -e, and the list reaches grep through xargs -0 from a quoted here-document.
        var eof = "FENREFEN_LIST_" + Guid.NewGuid().ToString("N");
        // -m caps matches per file. head -c caps the whole output at 4,000,000 bytes, so the last
        // row may be cut short: it keeps truncated text, or is dropped if the cut falls before its
        // line number.
        var script = new StringBuilder()
            .Append("cd -- ").Append(Q(root)).Append(" || exit 46\n")
            .Append("tr '\\n' '\\000' <<'").Append(eof).Append("' | xargs -0 grep -nHiF -m ").Append(perFile).Append(" -e ").Append(Q(query)).Append(" -- | head -c 4000000\n");
        foreach (var f in listed)
            script.Append("./").Append(f).Append('\n');
        script.Append(eof).Append("\nexit 0"); // grep's "no matches" is an ordinary outcome here, not a failure
        var r = await _shell.RunAsync(script.ToString(), ct, TimeSpan.FromMinutes(3)).ConfigureAwait(false);
        var known = new HashSet<string>(listed, StringComparer.Ordinal);
        var hits = new List<RemoteGrepHit>();
        foreach (var row in r.StdoutText.Split('\n'))
        {
            // Every listed name is passed as "./name", so a real match row always starts that way.
            // Other rows are skipped.
            if (!row.StartsWith("./", StringComparison.Ordinal)) continue;
            var rest = row[2..];
            // A file name may itself hold colons: the earliest `:` whose prefix is a listed file
            // is the separator.
            for (var colon = -1; (colon = rest.IndexOf(':', colon + 1)) > 0;)
            {
                if (!known.Contains(rest[..colon])) continue;
                var next = rest.IndexOf(':', colon + 1);
                // Once a listed prefix is found, a line number that fails to parse drops the row.
                // Later colons are not tried.
                if (next < 0 || !int.TryParse(rest.AsSpan(colon + 1, next - colon - 1), out var line)) break;
                hits.Add(new RemoteGrepHit(rest[..colon], line, rest[(next + 1)..]));
                break;
            }
        }
        return hits;
    }
}
