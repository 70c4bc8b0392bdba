namespace Fenrefen.Cli.Services;

/// <summary>
/// The images the next message carries, each shown in the prompt as an "[Image #n]" chip: a pasted or
/// dropped image file's path becomes one, and so does the clipboard's image (chat:imagePaste).
/// </summary>
internal sealed class ImageChips
{
    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif", [".webp"] = "image/webp",
    };

    private readonly List<(string Chip, string DataUrl)> _images = [];
    private int _next = 1;

    /// <summary>The chip for a pasted path when it names an image file, or null to paste the text as it is.</summary>
    public string? ChipForPastedPath(string pasted)
    {
        // Terminals quote a dropped path, or escape its spaces.
        var path = pasted.Trim().Trim('\'', '"').Replace("\\ ", " ");
        if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            path = Uri.UnescapeDataString(path["file://".Length..]);
        if (path.Contains('\n') || !Types.TryGetValue(Path.GetExtension(path), out var type) || !File.Exists(path))
            return null;
        try
        {
            var bytes = File.ReadAllBytes(path);
            return bytes.LongLength > ClipboardImage.MaxBytes ? null : Add(bytes, type);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Holds an image for the next message and gives its chip.</summary>
    public string Add(byte[] bytes, string mediaType = "image/png")
    {
        var chip = $"[Image #{_next++}]";
        _images.Add((chip, $"data:{mediaType};base64,{Convert.ToBase64String(bytes)}"));
        return chip;
    }

    /// <summary>The images whose chips are still in the sent text, as data URLs; all are let go after.</summary>
    public IReadOnlyList<string> Take(string text)
    {
        var kept = _images.Where(i => text.Contains(i.Chip, StringComparison.Ordinal)).Select(i => i.DataUrl).ToList();
        _images.Clear();
        _next = 1;
        return kept;
    }
}
