using ModelContextProtocol;
using ModelContextProtocol.Protocol;
namespace Fenrefen.Agent.Core.Tools;
/// <summary>
/// The shared "you can't run this yet — sign in" result for MCP servers that hold user accounts. Instead of failing
/// with a raw exception, the tool call yields a flat, non-error result carrying the authorize URL, so the model can
/// relay the link and stand down, and every transport can render it in its own way.
/// </summary>
public static class McpSignInRequired
{
    /// <summary>A sign-in request: the server's display name and the authorize URL.</summary>
    public sealed record Request(string Server, string Url);

    /// <summary>
    /// The tool result's text part: the model reads it as the result, so it says the tool didn't run and that the
    /// user has been shown a sign-in link. <see cref="IsModelText"/> recognizes this sentence.
    /// </summary>
    public static string ModelText(string server) =>
        $"The user needs to sign in to {server} before this tool can run. They've been shown a sign-in link. Don't call this tool again in this turn.";

    /// <summary>One line for the MCP-host CLI's rendering of a tool turn. No trailing newline.</summary>
    public static string CliLine(string server, string url) => $"Sign in to {server}: {url}";

    /// <summary>Text for an ACP <c>tool_call_update</c> content block — the model sentence plus the URL, so an ACP
    /// client shows a link and <see cref="IsModelText"/> still matches the leading sentence.</summary>
    public static string AcpText(string server, string url) => ModelText(server) + "\n\nSign in: " + url;

    /// <summary>True when <paramref name="text"/> is exactly the model-visible sentence <see cref="ModelText"/>
    /// produces.</summary>
    public static bool IsModelText(string text) =>
        text is not null && text.StartsWith("The user needs to sign in to ", StringComparison.Ordinal)
        && text.EndsWith(" before this tool can run. They've been shown a sign-in link. Don't call this tool again in this turn.", StringComparison.Ordinal);

    /// <summary>Walks <paramref name="ex"/>'s chain for the first <see cref="UrlElicitationRequiredException"/>. If its
    /// error code is <c>-32042</c> (UrlElicitationRequired), the first <c>mode: "url"</c> elicitation decides: its URL is
    /// returned when it passes <see cref="IsAllowedUrl"/>, otherwise null.</summary>
    public static string? UrlFromException(Exception ex)
    {
        // Follows InnerException so a sign-in error wrapped by other layers is still found. A null
        // argument just yields null.
        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is not UrlElicitationRequiredException urlEx)
                continue;
            // The first matching exception decides the outcome. A different code returns null here
            // rather than searching deeper in the chain.
            if ((int)urlEx.ErrorCode != -32042) // UrlElicitationRequired
                return null;
            // Only the first url-mode elicitation is considered: null entries and other modes are
            // skipped, and if that first URL fails IsAllowedUrl the result is null even when a
            // later entry would pass.
            foreach (var e in urlEx.Elicitations)
                if (e is not null && e.Mode == "url")
                    return IsAllowedUrl(e.Url) ? e.Url : null;
            // The exception matched but carried no url-mode elicitation, so there is no link to
            // show.
            return null;
        }
        // No exception in the chain was a UrlElicitationRequiredException.
        return null;
    }

    /// <summary>A sign-in link must be HTTPS, or plaintext HTTP to <c>localhost</c> / <c>127.0.0.1</c> for a local
    /// MCP developer server.</summary>
    public static bool IsAllowedUrl(string? url) =>
        !string.IsNullOrEmpty(url)
        && Uri.TryCreate(url, UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttps
            || (u.Scheme == Uri.UriSchemeHttp
                && (string.Equals(u.Host, "localhost", StringComparison.OrdinalIgnoreCase) || u.Host == "127.0.0.1")));
}
