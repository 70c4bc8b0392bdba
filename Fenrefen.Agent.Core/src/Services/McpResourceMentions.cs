using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services;

/// <summary>The @ mentions a prompt carries, each already fetched — what <see cref="McpResourceMentions.AttachAsync"/> returns and a turn generator consumes.</summary>
public sealed record McpResourceAttachments(
    string CleanedText,
    IReadOnlyList<(string Token, string Text)> Texts,
    IReadOnlyList<string> ImageDataUrls,
    IReadOnlyList<string> Problems);

/// <summary>
/// MCP resources in the prompt box — the <c>@server:uri</c> mention. <c>@docs:menu://welcome</c> reads the
/// resource up front and hands its contents to the turn; mentions resolve only against servers that are running,
/// and nothing is invented from the text.
///
/// The submit path <em>removes</em> each token that was read, so an instruction and an @ mention compose:
/// <c>Summarize @docs:menu://welcome</c> reads that resource and tells the model what to do with it.
/// </summary>
public static partial class McpResourceMentions
{
    /// <summary><c>@</c> not preceded by a word character or another <c>@</c>, a server name (letters, digits, <c>_</c>, <c>-</c>), a colon, then a URI with a scheme up to the next whitespace — so <c>file:///…</c> as well as <c>repo://{owner}/{repo}/contents{/path*}</c> land in one argument.</summary>
    [GeneratedRegex(@"(?<![\w@])@(?<server>[A-Za-z0-9_-]+):(?<uri>[A-Za-z][A-Za-z0-9+.-]*:\S+)")]
    private static partial Regex Token();

    /// <summary>
    /// Every <c>@server:uri</c> mention in <paramref name="text"/> whose server is running in the bridge, as the
    /// token, the server and the URI.
    /// </summary>
    public static IReadOnlyList<(string Token, string Server, string Uri)> Find(string text, McpToolBridge bridge)
    {
        var found = new List<(string Token, string Server, string Uri)>();
        foreach (Match m in Token().Matches(text))
        {
            var server = m.Groups["server"].Value;
            // A URI that trims to nothing is skipped below.
            var uri = TrimTrailing(m.Groups["uri"].Value);
            if (uri.Length > 0 && bridge.HasRunningServer(server))
                found.Add(("@" + server + ":" + uri, server, uri));
        }
        return found;
    }

    /// <summary>
    /// A mention at the end of a sentence doesn't take the sentence's punctuation with it:
    /// "@docs:menu://welcome." reads menu://welcome. A closing bracket stays when the URI opened it,
    /// as a template's <c>{/path*}</c> does.
    /// </summary>
    private static string TrimTrailing(string uri)
    {
        while (uri.Length > 0)
        {
            var last = uri[^1];
            var open = last switch { ')' => '(', ']' => '[', '}' => '{', _ => '\0' };
            if (".,;:!?'\"".Contains(last)
                || (open != '\0' && uri.Count(c => c == last) > uri.Count(c => c == open)))
                uri = uri[..^1];
            else
                break;
        }
        return uri;
    }

    /// <summary>
    /// Read every mentioned resource once and return what turns need: the text they look like to the model, the
    /// images they carry as data URLs, and the failures. A mention-bearing turn asks once, up front, before the
    /// model runs.
    /// </summary>
    public static async Task<McpResourceAttachments> AttachAsync(string text, McpToolBridge? bridge, CancellationToken cancellationToken)
    {
        // With no bridge, or no "@" at all, the prompt is returned untouched with nothing
        // attached.
        if (bridge is null || !text.Contains('@'))
            return new(text, [], [], []);

        var mentioned = Find(text, bridge);
        if (mentioned.Count == 0)
            return new(text, [], [], []);

        var texts = new List<(string Token, string Text)>();
        var images = new List<string>();
        var problems = new List<string>();
        var read = new List<string>();
        // A token mentioned twice is read only once.
        foreach (var (token, server, uri) in mentioned.DistinctBy(m => m.Token))
        {
            try
            {
                var contents = await bridge.ReadResourceAsync(server, uri, cancellationToken).ConfigureAwait(false);
                var body = string.Join("\n\n", contents.Texts);
                // A 50,000-character body keeps its first 20,000 characters plus the truncation
                // marker.
                if (body.Length > 20_000) body = body[..20_000] + "\n…(truncated)"; // a chapter is welcome; a book is a paste
                // An image-only resource gets a placeholder so its block isn't blank. An empty
                // resource with no images stays empty.
                texts.Add((token, body.Length == 0 && contents.ImageDataUrls.Count > 0 ? "(an image, attached)" : body));
                images.AddRange(contents.ImageDataUrls);
                // Only tokens read successfully are stripped. A failed mention stays in the prompt
                // and its message goes to problems.
                read.Add(token);
            }
            catch (InvalidOperationException ex) { problems.Add(ex.Message); }
        }

        // When nothing was read, the prompt text is returned unchanged.
        if (read.Count == 0)
            return new(text, texts, images, problems);

        // Strip the tokens that were read from the prompt. The alternation is regex-escaped tokens, longest first,
        // so a token never strips the prefix of another.
        var stripped = PromptTokens.Remove(text, string.Join("|", read.OrderByDescending(t => t.Length).Select(Regex.Escape)), RegexOptions.None);
        // An argument that WAS the resource: keep the request standing on its own.
        if (stripped.Length == 0) stripped = text.Trim();
        return new(stripped, texts, images, problems);
    }

    /// <summary>What the turn's message becomes: each attachment as its own block, then the rest of the prompt.</summary>
    public static string Compose(McpResourceAttachments attachments, string rest)
    {
        // With no text attachments the prompt passes through as is. Images are carried separately
        // in ImageDataUrls and are not composed here.
        if (attachments.Texts.Count == 0) return rest;
        var message = new System.Text.StringBuilder();
        foreach (var (token, body) in attachments.Texts)
            message.Append("Attached MCP resource ").Append(token[1..]).Append(":\n").Append(body).Append("\n\n---\n\n");
        return message.Append(rest).ToString();
    }
}
