using System.Text;
using System.Text.Json.Nodes;

namespace Fenrefen.Cli.Acp;

/// <summary>
/// One ACP <c>session/prompt</c>, with its content blocks flattened per kind.
///
/// <para>An ACP prompt is a list of blocks, not a string. This unwraps each block
/// onto the right channel — text into <see cref="Message"/>, file contents into
/// <see cref="Attachments"/>, images into <see cref="Images"/> — so the agent core
/// sees real attachments rather than a list of paths to go and find.</para>
/// </summary>
internal sealed record AcpPrompt(string Message, IReadOnlyList<string> Attachments, IReadOnlyList<string> Images)
{
    /// <summary>What the agent core actually receives as the prompt text.</summary>
    public string Text => Attachments.Count == 0
        ? Message
        : string.Join("\n\n---\n\n", Attachments) + "\n\n---\n\n" + Message;

    /// <summary>
    /// Text blocks are joined in order with no separator. Mentions appear inline as backticked
    /// labels where they occur.
    /// </summary>
    public static AcpPrompt Read(JsonArray? blocks, string workspaceRoot)
    {
        var message = new StringBuilder();
        var attachments = new List<string>();
        var images = new List<string>();

        foreach (var node in blocks ?? [])
        {
            if (node is not JsonObject o) continue;

            switch (Str(o["type"]))
            {
                case "text":
                    message.Append(Str(o["text"]));
                    break;

                case "image":
                    // Image data comes inline; PNG when no type is given.
                    var data = Str(o["data"]);
                    // An image with empty or missing data is dropped.
                    if (!string.IsNullOrEmpty(data))
                        images.Add($"data:{Str(o["mimeType"]) ?? "image/png"};base64,{data}");
                    break;

                case "resource":
                {
                    // The @-mention itself: already resolved, contents inline.
                    if (o["resource"] is not JsonObject r) break;

                    var label = Display(Str(r["uri"]), workspaceRoot);
                    // Inline text wins over a blob. A blob is kept only when its mimeType starts
                    // with image/; otherwise only the label reaches the message.
                    if (Str(r["text"]) is { } text)
                        attachments.Add($"Attached file {label}:\n{text}");
                    else if (Str(r["blob"]) is { Length: > 0 } blob &&
                             Str(r["mimeType"])?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true)
                        images.Add($"data:{Str(r["mimeType"])};base64,{blob}");

                    // The label goes into the message whether or not the contents were kept, so
                    // the mention stays where the user put it.
                    message.Append('`').Append(label).Append('`');
                    break;
                }

                // When there is no uri, the block's name is used as the label instead.
                case "resource_link":
                    // The weaker form: a reference the editor didn't resolve. Name the
                    // path so the agent can read it with its own tools.
                    message.Append('`').Append(Display(Str(o["uri"]), workspaceRoot) ?? Str(o["name"])).Append('`');
                    break;
            }
        }

        // The message is trimmed once, at the end. Text then puts attachments first: attachment
        // "A" and message "M" give "A\n\n---\n\nM".
        return new AcpPrompt(message.ToString().Trim(), attachments, images);
    }

    /// <summary>Workspace-relative when the file is under the root it was sent for.</summary>
    internal static string Display(string? uri, string workspaceRoot)
    {
        // A null or empty uri comes back unchanged. So does any URI that is not a file URI.
        if (string.IsNullOrEmpty(uri)) return uri!;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || !u.IsFile) return uri;

        var local = u.LocalPath;
        var rel = Path.GetRelativePath(workspaceRoot, local);
        return !rel.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(rel)
            ? rel.Replace('\\', '/')
            : local;
    }

    private static string? Str(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
