using System.Text.RegularExpressions;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// Tells a line that declares a name from one that only uses it, by the file's language, for
/// search_symbols and get_callees. Lexical: the shapes a declaration takes at the start of a line.
/// </summary>
public static class DeclarationPatterns
{
    /// <summary>(kind, pattern) pairs; "NAME" stands for the escaped symbol.</summary>
    private static readonly (string Kind, string Pattern)[] CLike =
    [
        ("type", @"\b(class|struct|interface|enum|record|trait|union|namespace|module|object)\s+NAME\b"),
        ("type", @"\btypedef\b.*\bNAME\s*;"),
        ("macro", @"^\s*#\s*define\s+NAME\b"),
        ("property", @"^\s*(?:(?:public|private|protected|internal|static|virtual|override|abstract|sealed|readonly|required|new)\s+)+[\w<>\[\],.?]+\s+NAME\s*(\{|=>)"),
        ("method", @"^\s*(?:(?:public|private|protected|internal|static|virtual|override|abstract|sealed|async|extern|inline|unsafe|partial|new|const|constexpr|final|synchronized|native|export|default)\s+)*[\w<>\[\],.?:*&~]+\s+[*&]*(?:[\w:]+::)?NAME\s*(<[^>]*>)?\s*\("),
        ("function", @"^\s*(?:export\s+)?(?:default\s+)?(?:async\s+)?function\*?\s+NAME\b"),
        ("function", @"^\s*(?:pub(?:\([^)]*\))?\s+)?(?:async\s+)?(?:unsafe\s+)?(?:const\s+)?fn\s+NAME\b"),
        ("function", @"^\s*func\s+(?:\([^)]*\)\s*)?NAME\b"),
        ("function", @"^\s*(?:export\s+)?(?:const|let|var)\s+NAME\s*=\s*(?:async\s*)?(?:\([^)]*\)|\w+)\s*=>"),
        ("type", @"^\s*(?:export\s+)?(?:declare\s+)?type\s+NAME\b"),
        ("variable", @"^\s*(?:export\s+)?(?:const|let|var|val|static)\s+(?:mut\s+)?NAME\b"),
    ];

    private static readonly (string Kind, string Pattern)[] Python =
    [
        ("function", @"^\s*(?:async\s+)?def\s+NAME\s*\("),
        ("class", @"^\s*class\s+NAME\b"),
        ("variable", @"^NAME\s*(:[^=]*)?=[^=]"),
    ];

    private static readonly (string Kind, string Pattern)[] Ruby =
    [
        ("method", @"^\s*def\s+(?:self\.)?NAME\b"),
        ("class", @"^\s*(class|module)\s+NAME\b"),
    ];

    /// <summary>The kind of declaration the line makes of <paramref name="symbol"/> ("class", "method" ...), or null when it only uses it.</summary>
    public static string? DeclaredKind(string file, string line, string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol) || !line.Contains(symbol, StringComparison.Ordinal)) return null;
        var trimmed = line.TrimStart();
        if (trimmed.StartsWith("//", StringComparison.Ordinal) || trimmed.StartsWith('*') || trimmed.StartsWith("/*", StringComparison.Ordinal))
            return null;
        var patterns = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".py" or ".pyi" => Python,
            ".rb" => Ruby,
            _ => CLike,
        };
        var name = Regex.Escape(symbol);
        foreach (var (kind, pattern) in patterns)
        {
            // Calls and control flow read like a method declaration without a type in front: those are uses.
            if (kind == "method" && Regex.IsMatch(trimmed, @"^(return|new|await|throw|else|if|while|for|foreach|switch|case|using|lock|yield)\b"))
                continue;
            if (Regex.IsMatch(line, pattern.Replace("NAME", name), RegexOptions.CultureInvariant))
                return kind;
        }
        return null;
    }
}
