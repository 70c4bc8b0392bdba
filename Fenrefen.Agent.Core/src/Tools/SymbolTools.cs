namespace Fenrefen.Agent.Core.Tools;

using System.Text.RegularExpressions;

/// <summary>
/// Read-only code navigation by lexical match. Answers the kind of question a reader actually asks:
/// "where is X defined", "who uses X", "what does X use". Names that match (caseSensitive, word
/// boundaries) without recognised keywords/control-flow tokens.
/// </summary>
public static class SymbolTools
{
    /// <summary>Lexical search for a name: declarations first, then plain uses, at most topK lines (default 8).</summary>
    public static string SearchSymbols(string workspaceRoot, string query, int topK)
    {
        if (string.IsNullOrWhiteSpace(query)) return "Error: empty search query.";
        // Zero or a negative topK falls back to 8.
        if (topK <= 0) topK = 8;
        query = query.Trim();

        // Word boundaries plus case-sensitivity give a usable "qualified" name distinction for
        // defs/uses without ever pretending to implement imports/exports/prototypes/signatures.
        var pattern = new Regex(@"(?<![A-Za-z0-9_$])" + Regex.Escape(query) + @"(?![A-Za-z0-9_$])",
            RegexOptions.CultureInvariant);

        var declMatches = new List<string>(); // declaration-shaped matches, for the definition section
        var useMatches = new List<string>();  // plain matches; fallback when no declaration is found
        var usesOverflow = false;             // plain matches existed but the cap cut some off

        // Sorted case-insensitively so results come out in the same order on every run.
        foreach (var file in FileTools.EnumerateSourceFiles(workspaceRoot).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            string[] lines;
            try { lines = File.ReadAllLines(file); }
            catch { continue; /* vanished mid-scan or unreadable */ }

            var rel = FileTools.MakeRelative(workspaceRoot, file);
            // The cap applies to uses only. Declarations are collected without limit within a file
            // and are cut to topK afterwards.
            bool UnderCap() => useMatches.Count < topK;

            for (int i = 0; i < lines.Length; i++)
            {
                if (!pattern.IsMatch(lines[i])) continue;

                var snippet = lines[i].Trim();
                // Long lines are cut to 160 characters plus an ellipsis.
                if (snippet.Length > FileTools.SearchHitMaxLineCharacters) snippet = snippet[..FileTools.SearchHitMaxLineCharacters] + "…";

                // A non-null kind sends the line to the definition list instead of the uses.
                var declKind = DeclarationPatterns.DeclaredKind(file, lines[i], query);
                if (declKind is not null)
                {
                    declMatches.Add($"{rel}:{i + 1}: ({declKind}) {snippet}");
                }
                else if (UnderCap())
                {
                    useMatches.Add($"{rel}:{i + 1}: {snippet}");
                }
                else
                {
                    usesOverflow = true;
                }
            }

            // A definition is all the reader needs first, so the scan stops once the declarations are
            // full; otherwise it goes through every file.
            if (declMatches.Count >= topK) break;
        }

        if (declMatches.Count == 0 && useMatches.Count == 0) return "No matches found.";

        var sections = new List<string>();
        var declShown = declMatches.Take(topK).ToList();
        if (declShown.Count > 0)
        {
            sections.Add("Defined at:");
            sections.AddRange(declShown);
        }

        // Uses get only what declarations leave of the budget: topK 8 with 3 declarations shows at
        // most 5 uses. With topK declarations, uses are omitted entirely.
        var usesCap = topK - declShown.Count;
        if (usesCap > 0 && useMatches.Count > 0)
        {
            sections.Add(declShown.Count > 0
                ? "Used at:"
                : "No definition found (a lexical search: it may be generated, imported from a package, " +
                  "or declared in a way it doesn't recognize). Used at:");
            sections.AddRange(useMatches.Take(usesCap));
            // The note appears whether uses were cut here or were never collected because the scan
            // cap was reached.
            if (useMatches.Count > usesCap || usesOverflow)
                sections.Add("(more uses not shown; raise top_k to see them)");
        }

        return string.Join("\n", sections);
    }

    /// <summary>
    /// Keywords that take '(' are not reported as callees; the match is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> CalleeSkipTokens = new(StringComparer.Ordinal)
    {
        "if", "for", "foreach", "while", "switch", "catch", "using", "void", "return",
    };

    /// <summary>
    /// Callers of the symbol: lines containing symbol( or symbol followed by a space, full line
    /// trimmed, capped at top_k.
    /// </summary>
    public static string GetCallers(string workspaceRoot, string symbol, int topK)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return "Error: symbol is required.";
        // Zero or a negative topK falls back to 20.
        if (topK <= 0) topK = 20;

        var hits = new List<string>();
        // These are plain substrings with no word boundaries: "ReRun(" counts as a caller of
        // "Run", and so does the declaration line itself.
        var callPattern = symbol + "(";
        var withSpace = symbol + " ";

        foreach (var file in FileTools.EnumerateSourceFiles(workspaceRoot).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            string[] lines;
            try { lines = File.ReadAllLines(file); }
            catch { continue; }

            var rel = FileTools.MakeRelative(workspaceRoot, file);
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Contains(callPattern, StringComparison.Ordinal) || lines[i].Contains(withSpace, StringComparison.Ordinal))
                {
                    hits.Add($"{rel}:{i + 1}: {lines[i].Trim()}");
                    // Returns as soon as topK lines are found, so later files are never opened.
                    if (hits.Count >= topK) return string.Join("\n", hits);
                }
            }
        }

        return hits.Count == 0 ? "No callers found." : string.Join("\n", hits);
    }

    /// <summary>
    /// Callees of the function at file/symbol (its declaration line, else a line containing the symbol
    /// with '(' or a space): find the body end (indentation-dedent end for Python, matching '}' brace
    /// depth for braced languages) and scan its lines for token( with token not in CalleeSkipTokens →
    /// "name() at N" deduplicated.
    /// </summary>
    public static string GetCallees(string workspaceRoot, string file, string symbol)
    {
        if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(symbol))
            return "Error: file and symbol are required.";

        string path;
        try { path = PathSafety.ResolveSafePath(workspaceRoot, file); }
        catch (InvalidOperationException ex) { return "Error: " + ex.Message; }

        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch { return "Error: file not found: " + file; }

        int start = -1;
        // The loop stops at the first declaration line. The next loop only runs when none was
        // found.
        for (int i = 0; i < lines.Length && start < 0; i++)
        {
            // Definition lines are located via the same declaration rules the search uses, so this
            // still finds `function foo() {` / `def foo(x):` etc. whether the line also contains a
            // call pattern or not.
            if (DeclarationPatterns.DeclaredKind(path, lines[i], symbol) is not null) start = i;
        }
        // The fallback accepts the first line that mentions the symbol and has a '(' or a space.
        for (int i = 0; i < lines.Length && start < 0; i++)
        {
            if (lines[i].Contains(symbol, StringComparison.Ordinal)
                && (lines[i].Contains('(') || lines[i].Contains(' ')))
            {
                start = i;
            }
        }
        if (start < 0) return $"Could not locate symbol '{symbol}' in {file}.";

        int end = IsIndentationScoped(path)
            ? IndentedBodyEnd(lines, start)
            : BracedBodyEnd(lines, start);
        // With no closing found, at most 201 lines are scanned (start through start+200), clamped
        // to the file's last line.
        if (end < 0) end = Math.Min(start + 200, lines.Length - 1); // body not closed within scan window

        var results = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = start; i <= end; i++)
        {
            var ln = lines[i];
            int pos = 0;
            while (true)
            {
                var paren = ln.IndexOf('(', pos);
                if (paren < 0) break;
                pos = paren + 1;

                // The token is the last piece before '(' after splitting on whitespace, '.', ';',
                // '(' and braces: "a.b.Foo(" gives "Foo". In "x = (y)" it gives "=", which the letter
                // check drops.
                var parts = ln[..paren].Trim().Split(new[] { ' ', '\t', '.', ';', '(', '{', '}' }, StringSplitOptions.RemoveEmptyEntries);
                var token = parts.Length > 0 ? parts[^1] : null;
                if (token is null || token.Length == 0 || !char.IsLetter(token[0])) continue;
                // The symbol's own name is skipped, which covers its declaration line and
                // recursive calls.
                if (token == symbol) continue;
                if (CalleeSkipTokens.Contains(token)) continue;

                // The key includes the line number: one callee on two lines is listed twice, and
                // twice on one line is listed once.
                var entry = $"{token}() at {i + 1}";
                if (seen.Add(entry)) results.Add(entry);
            }
        }
        return results.Count == 0 ? "No callees found (lexical approximation)." : string.Join("\n", results);
    }

    private static bool IsIndentationScoped(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext == ".py" || ext == ".pyi";
    }

    /// <summary>
    /// Braced-language body end: the first line after start where the running '{' count started at
    /// start is back to zero. Returns -1 when that never happens.
    /// </summary>
    private static int BracedBodyEnd(string[] lines, int start)
    {
        int depth = 0;
        for (int i = start; i < lines.Length; i++)
        {
            var l = lines[i];
            for (int c = 0; c < l.Length; c++)
            {
                // Every brace counts, including those inside strings and comments.
                if (l[c] == '{') depth++;
                else if (l[c] == '}') depth--;
            }
            // i > start means a body opened and closed on the start line ends on the next line.
            if (depth == 0 && i > start) return i;
        }
        return -1;
    }

    /// <summary>
    /// Indentation-scoped body end: walk forward past blank lines, last source line over which the
    /// leading indentation is still deeper than the starting line; that line is the body's end.
    /// </summary>
    private static int IndentedBodyEnd(string[] lines, int start)
    {
        // Indentation is counted in characters, so a tab counts the same as one space.
        static int Indent(string line) => line.Length - line.TrimStart().Length;

        int startIndent = Indent(lines[start]);
        int end = start;
        for (int i = start + 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue; // a blank line never ends a body
            // The first non-blank line at or left of the start line's indentation ends the body.
            if (Indent(lines[i]) <= startIndent) break;
            end = i;
        }
        return end;
    }
}
