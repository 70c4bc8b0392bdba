/*
 * Gathers the instruction files a run starts with and turns them into one bounded block of text
 * for the agent. Load reads the workspace's own files, Claude memory and on-demand bodies through
 * ClaudeMemory, other agents' files, Cursor rules and the user's global AGENTS.md, in that order.
 * Every file goes through one local Add that trims it, skips it when empty, dedupes it by
 * canonical path and caps it at MaxFileChars. ApplyBudget then cuts or drops files, least-needed
 * scope first, until the set fits, recording each drop as left out. BuildWorkspaceContext joins
 * what survives under its headings and truncates once more as a last guard.
 */
using System.Text;
using Fenrefen.Agent.Core.Environments;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Reads the instructions a workspace already carries for agents — AGENTS.md in the workspace
/// root, the user's global AGENTS.md (so the user's own rules follow them into every
/// workspace), .github/copilot-instructions.md, GEMINI.md, .cursorrules and Cursor's rule folder —
/// plus whatever a project root adds — so a run starts knowing how that repository expects its
/// work to be done rather than finding out from the diff afterwards.
/// </summary>
public static class WorkspaceInstructions
{
    /// <summary>
    /// Where a block of instructions came from, and therefore how sure we are it belongs in
    /// front of the agent. Structural, not textual: anything a file says about itself can be
    /// ignored.
    /// </summary>
    public enum InstructionScope
    {
        /// <summary>
        /// Declaration order is the budget's cutting order: ApplyBudget sorts by the numeric value,
        /// so FenrefenGlobal is given up first and Managed last. Inserting or reordering members
        /// changes which files survive an over-budget run.
        /// </summary>
        FenrefenGlobal,
        ClaudeUser,
        OtherAgent,
        Parent,
        ClaudeProject,
        Copilot,
        AgentsMd,
        Managed
    }

    /// <summary>
    /// Heading and Text are what the agent sees, joined as heading, blank line, text.
    /// FromAnotherAgent decides whether BuildWorkspaceContext prefixes the note about AGENTS.md
    /// winning disagreements.
    /// </summary>
    public sealed record InstructionFile(string Heading, string FilePath, string Text, bool FromAnotherAgent = false)
    {
        /// <summary>Where this came from, structurally. Says whether Fenrefen can vouch for it or only that some agent once wrote it.</summary>
        public InstructionScope Scope { get; init; }

        /// <summary>Loaded on demand rather than at the start of the run.</summary>
        public bool OnDemand { get; init; }

        /// <summary>
        /// Null unless the text was shortened, either by CapFile for one oversized file or by
        /// ApplyBudget for the run's budget; it says how much was kept.
        /// </summary>
        public string? CutNote { get; init; }
    }

    /// <summary>
    /// A file that was found but left out of the agent's instructions — named for the review's
    /// sake, with the reason it was left out.
    /// </summary>
    public sealed record LeftOutFile(string FilePath, string Reason);

    /// <summary>
    /// The instructions one run starts with, and the files the budget kept out. One document: the
    /// agent reads a single assembled string rather than several tool results that are allowed to
    /// be cut.
    /// </summary>
    public sealed record LoadedInstructions(IReadOnlyList<InstructionFile> Files, IReadOnlyList<LeftOutFile> LeftOut)
    {
        /// <summary>
        /// The same cost ApplyBudget uses: heading and text bytes plus 4 for the two blank-line
        /// separators each file adds when BuildWorkspaceContext joins them.
        /// </summary>
        public int TotalBytes => Files.Sum(f =>
            Encoding.UTF8.GetByteCount(f.Heading) + Encoding.UTF8.GetByteCount(f.Text) + 4);
    }

    /// <summary>The instruction files for a workspace, after the budget.</summary>
    public static IReadOnlyList<InstructionFile> Read(string? workspaceRoot) => Load(workspaceRoot).Files;

    /// <summary>
    /// Everything a run needs to know about where its instructions come from, gathered in one
    /// place so the review and the run share one set of files and one budget.
    /// </summary>
    public static LoadedInstructions Load(string? workspaceRoot, string? projectRoot = null,
        OnDemandInstructions? onDemand = null)
    {
        var files = new List<InstructionFile>();
        var leftOut = new List<LeftOutFile>();
        // Canonical full paths already claimed. Paths that differ only in letter case count as the
        // same file, so the first Add to claim a path wins and later callers are refused.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Returns whether the file was taken, which lets the ClaudeMemory sink learn whether its
        // entry went in.
        bool Add(string heading, string filePath, bool fromAnotherAgent, string text,
            InstructionScope scope, bool onDemand = false)
        {
            // Whitespace-only files are dropped here without a left-out entry, since there is
            // nothing to relay.
            text = text.Trim();
            if (text.Length == 0)
                return false;
            string full;
            try { full = Path.GetFullPath(filePath); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // The file exists but its path cannot be canonicalised. A malformed name must not
                // stop the run from reading the instruction files it can read.
                return false;
            }
            // Checked only after the text is known to be non-empty, so an empty file never claims
            // a path that a later call could fill.
            if (!seen.Add(full)) // the same file, reached two ways or levels of a tree
                return false;
            // The per-file cap runs before the budget, so a 100,000-character file enters the
            // budget already cut to 40,000 characters.
            files.Add(CapFile(new InstructionFile(heading, filePath, text, fromAnotherAgent)
                { Scope = scope, OnDemand = onDemand }));
            return true;
        }
        // The roots a workspace file may resolve to when it follows a link.
        var allowedRoots = string.IsNullOrWhiteSpace(workspaceRoot)
            ? null
            : new[] { ClaudeMemory.ProjectImportRoot(workspaceRoot!) };

        // Without a workspace root, no workspace files are read, and allowedRoots stays null.
        if (!string.IsNullOrWhiteSpace(workspaceRoot))
        {
            string agents = Path.Combine(workspaceRoot, "AGENTS.md");
            Add("From AGENTS.md in this workspace:", agents, fromAnotherAgent: false,
                ReadOrEmpty(agents, allowedRoots, leftOut), InstructionScope.AgentsMd);
            string copilot = Path.Combine(workspaceRoot, ".github", "copilot-instructions.md");
            Add("From .github/copilot-instructions.md in this workspace:", copilot, fromAnotherAgent: false,
                ReadOrEmpty(copilot, allowedRoots, leftOut), InstructionScope.Copilot);
        }
        // Claude's memory files, then whatever a project root defines on top of them.
        var claudeSkipped = new List<ClaudeMemory.SkippedFile>();
        // The sink's first delegate routes each memory entry through Add, marked as from another
        // agent but keeping the entry's own scope. The second tells ClaudeMemory whether a path
        // has already been taken.
        ClaudeMemory.AddStartupFiles(workspaceRoot, projectRoot,
            new ClaudeMemory.Sink(
                e => Add(e.Heading, e.FilePath, true, e.Text, e.Scope),
                p => seen.Contains(Path.GetFullPath(p))),
            claudeSkipped);
        // The run's bodies, loaded on demand: weighed against the rest of the budget rather than
        // added after it, charged where another body would otherwise have fitted.
        if (onDemand is not null)
            foreach (var b in onDemand.Loaded)
                Add(b.Heading, b.FilePath, true, b.Text, b.Scope, onDemand: true);
        // Claude files that were skipped are reported alongside the others, so
        // BuildWorkspaceContext and the review see one list.
        leftOut.AddRange(claudeSkipped.Select(s => new LeftOutFile(s.FilePath, s.Reason)));
        if (!string.IsNullOrWhiteSpace(workspaceRoot))
        {
            string gemini = Path.Combine(workspaceRoot, "GEMINI.md");
            Add("From GEMINI.md in this workspace:", gemini, fromAnotherAgent: true,
                ReadOrEmpty(gemini, allowedRoots, leftOut), InstructionScope.OtherAgent);
            string cursor = Path.Combine(workspaceRoot, ".cursorrules");
            Add("From .cursorrules in this workspace:", cursor, fromAnotherAgent: true,
                ReadOrEmpty(cursor, allowedRoots, leftOut), InstructionScope.OtherAgent);
            // Every Cursor rule, and the listing of conditional ones, is scoped OtherAgent, so all
            // of them are cut before the workspace's AGENTS.md.
            AddCursorRules(workspaceRoot, allowedRoots, leftOut, (h, p, a, t) =>
                Add(h, p, a, t, InstructionScope.OtherAgent));
        }

        // Read last, with the user's roots rather than the workspace's. If the workspace is the
        // home folder and its AGENTS.md is this same file, the earlier workspace entry has already
        // claimed the path and this call adds nothing.
        Add("From your global AGENTS.md, for every workspace:", AgentPaths.GlobalInstructionsFile,
            fromAnotherAgent: false,
            ReadOrEmpty(AgentPaths.GlobalInstructionsFile, InstructionFileReader.UserRoots, leftOut),
            InstructionScope.FenrefenGlobal);
        // The budget is the same 64 KB cap BuildWorkspaceContext truncates to at the end.
        return ApplyBudget(files, leftOut, MaxTotalBytes);
    }

    /// <summary>
    /// Keep one file inside its own ceiling. The budget below keeps a whole run inside its, but a
    /// single repository with one file nobody split up is still one file: left to itself it takes
    /// everything first. The cut is marked, and the note says where the rest can be read.
    /// </summary>
    internal static InstructionFile CapFile(InstructionFile file)
    {
        // Measured in UTF-16 chars, not bytes; the byte budget is ApplyBudget's job.
        if (file.Text.Length <= MaxFileChars)
            return file;
        // Not mid-character: a stray surrogate at the end of the kept text decodes to nothing.
        int at = MaxFileChars;
        // If char 39,999 is the first half of a surrogate pair, keeping it would leave half a
        // character, so the cut moves back to 39,999 chars.
        if (char.IsHighSurrogate(file.Text[at - 1]))
            at--;
        string note = $"cut at {MaxFileChars:N0} of {file.Text.Length:N0} characters";
        return file with
        {
            Text = file.Text[..at]
                + $"\n\n[Fenrefen cut this file here: it's over {MaxFileChars:N0} characters. Read {file.FilePath} for the rest.]",
            CutNote = note
        };
    }

    /// <summary>
    /// Fit the instructions into the budget by cutting files, not by letting the assembler do it
    /// later. Without this, the whole string is truncated on the way out, and whatever comes last
    /// in it is lost regardless of how much it matters.
    /// </summary>
    internal static LoadedInstructions ApplyBudget(List<InstructionFile> files,
        List<LeftOutFile> leftOut, int budgetBytes)
    {
        static int Cost(InstructionFile f) =>
            Encoding.UTF8.GetByteCount(f.Heading) + Encoding.UTF8.GetByteCount(f.Text) + 4;
        // With the 64 KB budget the ceiling is 65,536 − 1,024 = 64,512 bytes, leaving room for the
        // prefix and omitted-file list BuildWorkspaceContext adds.
        int ceiling = budgetBytes - 1024; // the assembler's own reserve
        int total = files.Sum(Cost);
        // Under the ceiling, the list is returned untouched, with no CutNote added.
        if (total <= ceiling)
            return new LoadedInstructions(files, leftOut);

        // What to give up first: the layers no longer needed, before the workspace's own. Within
        // a scope, the file read last goes first — the same priority a truncation would have
        // applied to a single string.
        var order = files.Select((f, i) => (f, i)).OrderBy(x => (int)x.f.Scope).ThenByDescending(x => x.i)
            .Select(x => x.i).ToList();
        // Files are edited in a copy indexed by their original position, so the order list stays
        // valid and the surviving files keep their reading order. A dropped file becomes null
        // until the final filter.
        var result = files.ToArray();
        foreach (int i in order)
        {
            if (total <= ceiling)
                break;
            var f = result[i];
            int cost = Cost(f);
            // How many bytes this file must give up. It is recomputed for each file because
            // earlier cuts already lowered the total.
            int over = total - ceiling;
            // The note the agent is left with, so it knows there is more to read if it needs it.
            string note = $"\n\n[Fenrefen cut this file here to keep the instructions within {budgetBytes / 1024} KB. Read {f.FilePath} for the rest.]";
            // The text bytes that can stay: the file's cost minus the overshoot, the heading, the
            // note and the separators. Example: total 67,000 leaves over = 2,488; a file costing
            // 10,000 with a 50-byte heading and a 150-byte note keeps 10,000 − 2,488 − 50 − 150 −
            // 4 = 7,308 bytes.
            int keep = cost - over - Encoding.UTF8.GetByteCount(f.Heading) - Encoding.UTF8.GetByteCount(note) - 4;
            // Under 512 bytes the whole file goes, and its full cost comes off the total. A
            // 3,000-byte global file facing a 5,488-byte overshoot would give a negative keep and
            // is dropped.
            if (keep < 512)
            {
                // Nothing useful survives the cut; leaving it in half would spend the text and hide the reason.
                result[i] = null!;
                total -= cost;
                // The reason starts with "left out:", which is what BuildWorkspaceContext filters
                // on to name the file to the agent.
                leftOut.Add(new LeftOutFile(f.FilePath,
                    $"left out: the instructions are over Fenrefen's {budgetBytes / 1024} KB budget"));
                continue;
            }
            // TruncateBytes may keep a few bytes fewer than keep, to avoid splitting a character,
            // so the total can land slightly under the ceiling.
            string cut = TruncateBytes(f.Text, keep) + note;
            var cutFile = f with
            {
                Text = cut,
                CutNote = $"cut to {keep / 1024.0:0.#} KB: the instructions are over Fenrefen's {budgetBytes / 1024} KB budget"
            };
            result[i] = cutFile;
            // In the example above, the new cost is 50 + 7,308 + 150 + 4 = 7,512, bringing the
            // total from 67,000 to exactly 64,512.
            total = total - cost + Cost(cutFile);
        }
        // Drops the nulls left by files given up, preserving the original order of the rest.
        return new LoadedInstructions(result.Where(f => f != null).ToList(), leftOut);
    }

    /// <summary>
    /// Cursor's per-directory rules: one .mdc file per concern, each carrying its own YAML header
    /// — description, globs, alwaysApply. The run can't know whether "packages/api/**" matches
    /// what it is about to edit, so only the rules Cursor itself would apply everywhere
    /// (alwaysApply: true) go in as text; the rest are listed, each with the header's own
    /// description and globs, under the directory they live in.
    /// </summary>
    private static void AddCursorRules(string workspaceRoot, IReadOnlyList<string>? allowedRoots,
        List<LeftOutFile> leftOut, Action<string, string, bool, string> add)
    {
        // Only the folder's top level is listed, since EnumerateFiles is called without a search
        // option.
        string dir = Path.Combine(workspaceRoot, ".cursor", "rules");
        List<string> files;
        try
        {
            // The folder itself may be, or go through, a link outside the workspace — the
            // same check applied to each file below, but checked before its contents are listed.
            if (!Directory.Exists(dir) || !InstructionFileReader.FolderStaysInside(dir, allowedRoots))
                return;
            // Sorted case-insensitively so the listing and the order of always-apply rules are the
            // same on every file system.
            files = Directory.EnumerateFiles(dir).Where(p => p.EndsWith(".mdc", StringComparison.OrdinalIgnoreCase) ||
                                                             p.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            // Any failure to list the folder ends the whole Cursor step quietly, with no left-out
            // entry.
            return; // can't list the folder → nothing (same as a present-but-empty one)
        }

        var listing = new StringBuilder();
        foreach (string file in files)
        {
            // An unreadable file yields "", which parses as always-apply with an empty body, and
            // Add then skips it.
            var (alwaysApply, description, globs, body) = ParseCursorRule(ReadOrEmpty(file, allowedRoots, leftOut));
            string name = ".cursor/rules/" + Path.GetFileName(file);
            if (alwaysApply)
            {
                // Uses the body without its frontmatter, so the header's keys never reach the
                // agent as instructions.
                add("From the Cursor rule " + name + " in this workspace:", file, true, body);
                continue;
            }
            if (string.IsNullOrWhiteSpace(description) && string.IsNullOrWhiteSpace(globs))
                continue; // nothing said about when this rule applies → nothing to relay
            listing.Append("- ").Append(name).Append(": ");
            listing.Append(string.IsNullOrWhiteSpace(description) ? "no description" : description.Trim());
            if (!string.IsNullOrWhiteSpace(globs))
                listing.Append(" (for files matching ").Append(globs.Trim()).Append(')');
            listing.Append('\n');
        }

        // The listing is added under the folder's path, so it is deduped and budgeted like any
        // other file.
        if (listing.Length > 0)
            add("Cursor rules in this workspace that apply only sometimes. Read one with read_file when it's relevant:", dir, true,
                listing.ToString());
    }

    /// <summary>
    /// A Cursor rule file: optional YAML frontmatter between "---" lines carrying alwaysApply,
    /// description, globs — then the rule itself. No frontmatter (or none that parse): it's
    /// always-apply text.
    /// </summary>
    internal static (bool AlwaysApply, string? Description, string? Globs, string Body) ParseCursorRule(string text)
    {
        // Only the parse uses the LF form. A file without frontmatter is returned with its
        // original line endings.
        string normalized = text.Replace("\r\n", "\n");
        if (!normalized.StartsWith("---\n", StringComparison.Ordinal))
            return (true, null, null, text);
        // Searches from index 4, past the opening fence, so that fence cannot be mistaken for the
        // closing one.
        int end = normalized.IndexOf("\n---", 4, StringComparison.Ordinal);
        if (end < 0)
            return (true, null, null, text);
        bool alwaysApply = false;
        string? description = null, globs = null;
        foreach (string line in normalized.Substring(4, end - 4).Split('\n'))
        {
            int colon = line.IndexOf(':');
            // Lines with no colon, or with one at the very start, carry no key and are ignored.
            if (colon <= 0)
                continue;
            string key = line[..colon].Trim();
            // Only the first colon splits, so a value of "Use: tabs" keeps its own colon, and
            // surrounding quotes are stripped.
            string value = line[(colon + 1)..].Trim().Trim('"', '\'');
            // Any value other than "true" (such as "yes") leaves the rule conditional.
            if (key.Equals("alwaysApply", StringComparison.OrdinalIgnoreCase))
                alwaysApply = value.Equals("true", StringComparison.OrdinalIgnoreCase);
            else if (key.Equals("description", StringComparison.OrdinalIgnoreCase))
                description = value;
            else if (key.Equals("globs", StringComparison.OrdinalIgnoreCase))
                globs = value;
        }
        // For "---\nalwaysApply: true\n---\nBody", end is 21, and the search from 25 finds the
        // newline right after the closing fence, so the body is "Body".
        int bodyStart = normalized.IndexOf('\n', end + 4); // the newline that closes the closing fence
        string body = bodyStart < 0 ? "" : normalized[(bodyStart + 1)..]; // "---" may close on the last line
        // A key given with an empty value is treated as absent, so "description:" alone cannot
        // make a rule look described.
        return (alwaysApply, string.IsNullOrEmpty(description) ? null : description, string.IsNullOrEmpty(globs) ? null : globs, body);
    }
    /// <summary>
    /// The context a run starts with: the machine's command environment, the workspace's
    /// projects, and the assembled instructions.
    /// </summary>
    public static RunWorkspaceContext BuildWorkspaceContext(string? workspaceRoot, WorkspaceProjects? projects,
        LoadedInstructions loaded)
    {
        // The project description, when there is one, is appended to the command environment after
        // a blank line, and both become Environment.
        string terminalContext = CommandEnvironment.Describe(workspaceRoot);
        string? projectsContext = projects?.Describe();
        if (projectsContext is not null)
            terminalContext = terminalContext + "\n\n" + projectsContext;
        var context = new RunWorkspaceContext { Environment = terminalContext };

        var files = loaded.Files;
        if (files.Count > 0)
        {
            // Produces exactly the heading, blank line, text and separators that the +4 in the
            // cost accounts for.
            string workspaceInstructions = string.Join("\n\n", files.Select(f => f.Heading + "\n\n" + f.Text));
            if (files.Any(f => f.FromAnotherAgent))
            {
                // The prefix is added only when another agent's file sits beside an AGENTS.md
                // other than the global one. The file name is matched case-sensitively, and the
                // global file by exact path.
                if (files.Any(f => Path.GetFileName(f.FilePath) == "AGENTS.md" &&
                                   f.FilePath != AgentPaths.GlobalInstructionsFile)) // an AGENTS.md other than the global one
                    workspaceInstructions = "These instructions come from more than one agent's files. Where they disagree, follow AGENTS.md.\n\n" + workspaceInstructions;
            }

            // what the budget kept out, named with its path, so an agent asked "how do we do X" can
            // fetch the file the existing instructions didn't cover rather than concluding there
            // are none.
            var omitted = loaded.LeftOut.Where(l => l.Reason.StartsWith("left out:", StringComparison.Ordinal))
                .Select(l => l.FilePath).ToList();
            // Lets the agent fetch a dropped file with read_file rather than conclude it does not
            // exist.
            if (omitted.Count > 0)
                workspaceInstructions += "\n\nLeft out to keep these instructions short (read one with read_file when it's relevant): "
                    + string.Join(", ", omitted);
            // The budget left 1,024 bytes for the prefix and the omitted list. If they need more,
            // this cut removes the end of the string.
            context.WorkspaceInstructions = Truncate(workspaceInstructions, MaxTotalBytes);
        }

        return context;
    }

    /// <summary>
    /// A file's text, or "" when it is missing or can't be read. A local file that is found but
    /// refused is recorded in <paramref name="leftOut"/> with the reason.
    /// </summary>
    internal static string ReadOrEmpty(string filePath, IReadOnlyList<string>? allowedRoots,
        List<LeftOutFile>? leftOut = null)
    {
        // Remote files skip the root check, and any failure reads as "" without a left-out entry.
        if (WorkspaceFiles.IsRemote(filePath))
        {
            try { return WorkspaceFiles.ReadAllTextOrNull(filePath) ?? ""; }
            catch { return ""; }
        }
        // A local file that is found but refused comes back with a reason, which is recorded. A
        // missing file simply reads as "".
        string text = InstructionFileReader.Read(filePath, allowedRoots, out string? reason);
        if (reason is not null)
            leftOut?.Add(new LeftOutFile(filePath, reason));
        return text;
    }

    private static string Truncate(string text, int maxBytes)
    {
        // Returns the same string when it already fits, so the byte array is built only on the
        // slow path.
        if (Encoding.UTF8.GetByteCount(text) <= maxBytes)
            return text;
        return TruncateBytes(text, maxBytes);
    }

    /// <summary>The longest prefix of the text that fits in the given UTF-8 byte count, never cut mid-character.</summary>
    internal static string TruncateBytes(string text, int maxBytes)
    {
        // A zero or negative budget gives "", which ApplyBudget's 512-byte floor keeps it from
        // requesting.
        if (maxBytes <= 0)
            return "";
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length <= maxBytes)
            return text;
        // bytes[maxBytes] is the first byte not kept. Stepping back while it is a continuation
        // byte (10xxxxxx) moves the cut to a character's first byte. Example: "aé" is 61 C3 A9,
        // and with maxBytes 2, bytes[2] is A9, so end becomes 1 and the result is "a".
        int end = maxBytes;
        while (end > 0 && (bytes[end] & 0xC0) == 0x80)
            end--;
        return Encoding.UTF8.GetString(bytes, 0, end);
    }

    /// <summary>Cap on a whole message sent to the model, so a huge workspace can't blow out the context window.</summary>
    private const int MaxTotalBytes = 64 * 1024;

    /// <summary>One file's ceiling before the budget gets to it at all, so a single oversized file can't starve the rest.</summary>
    internal const int MaxFileChars = 40_000;

}
