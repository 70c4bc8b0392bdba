/*
 * Scans a prompt for @path tokens and resolves each against the workspace root. Existing files
 * become attachments: image extensions become base64 data URLs, and anything else is read as text
 * and inlined. Only tokens whose file was attached are then stripped from the prompt. Unresolved
 * tokens, missing files and failed reads stay in the text. The result bundles the cleaned prompt
 * with both attachment lists.
 */
using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services;

/// <summary>Parses <c>@path</c> tokens, attaches images to the model request and inlines small text files.</summary>
public static class FileAttachmentDetector
{
    private static readonly Regex TokenPattern = new(@"@(\S+)");

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp"
    };

    public static DetectedAttachments Detect(string? workspaceRoot, string text)
    {
        var imageDataUrls = new List<string>();
        var textAttachments = new List<(string Path, string Content)>();
        var resolvedTokens = new List<string>();

        foreach (Match match in TokenPattern.Matches(text))
        {
            // Trailing punctuation is cut from the path only. For example, "@notes.md)." looks up
            // "notes.md", but match.Value still holds "@notes.md).", so the punctuation is removed
            // along with the token.
            var raw = match.Groups[1].Value.TrimEnd('.', ',', ';', ':', '!', '?', ')');
            if (raw.Length == 0)
                continue;

            string fullPath;
            try
            {
                // Any exception from path resolution skips the token, so a path the resolver
                // rejects stays as plain text.
                fullPath = PathSafety.ResolveSafePath(workspaceRoot, raw);
            }
            catch
            {
                continue;
            }

            if (!File.Exists(fullPath))
                continue;

            var ext = Path.GetExtension(fullPath);
            var ok = ImageExtensions.Contains(ext)
                ? TryAttachImage(fullPath, ext, imageDataUrls)
                : TryAttachTextFile(fullPath, raw, textAttachments);

            if (ok)
                resolvedTokens.Add(match.Value);
        }

        if (resolvedTokens.Count == 0)
        {
            return new DetectedAttachments
            {
                CleanedText = text,
                ImageDataUrls = imageDataUrls,
                TextAttachments = textAttachments
            };
        }

        // Remove longer tokens first so "@a/bb.png" doesn't leave a dangling "/bb.png"
        // when both "@a/bb.png" and a shorter file name "@a" would otherwise be touched.
        var unique = resolvedTokens
            .Distinct()
            .OrderByDescending(t => t.Length)
            .ToList();

        // The escaped tokens are joined into one alternation, longest first, so at a given
        // position the longer token is tried before a shorter prefix of it.
        var cleaned = PromptTokens.Remove(text, string.Join("|", unique.Select(Regex.Escape)));
        // If removal leaves nothing because the prompt held only tokens, the trimmed original text
        // is kept instead.
        if (cleaned.Length == 0)
            cleaned = text.Trim();

        return new DetectedAttachments
        {
            CleanedText = cleaned,
            ImageDataUrls = imageDataUrls,
            TextAttachments = textAttachments
        };
    }

    private static bool TryAttachImage(string fullPath, string ext, List<string> imageDataUrls)
    {
        try
        {
            const long max = 5 * 1024 * 1024;
            var info = new FileInfo(fullPath);
            // Rejects empty files and anything over 5 MiB (5,242,880 bytes). A rejected image
            // returns false, so its token stays in the text.
            if (info.Length > max || info.Length == 0)
                return false;

            var bytes = File.ReadAllBytes(fullPath);
            var mime = ext.ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                ".bmp" => "image/bmp",
                _ => "application/octet-stream"
            };

            imageDataUrls.Add($"data:{mime};base64,{Convert.ToBase64String(bytes)}");
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryAttachTextFile(string fullPath, string relativePath, List<(string Path, string Content)> textAttachments)
    {
        try
        {
            var text = File.ReadAllText(fullPath);
            const int maxChars = 20_000;
            if (text.Length > maxChars)
                text = text[..maxChars] + "\n…(truncated)";
            // The stored path is the token as typed, not the resolved full path.
            textAttachments.Add((relativePath, text));
            return true;
        }
        catch
        {
            return false;
        }
    }
}

public sealed class DetectedAttachments
{
    /// <summary>Best effort: prompt text with @file tokens removed (or unchanged if none resolved).</summary>
    public required string CleanedText { get; init; } = "";

    public List<string> ImageDataUrls { get; init; } = [];

    /// <summary>Relative workspace path (as written after @) and text content.</summary>
    public List<(string Path, string Content)> TextAttachments { get; init; } = [];
}
