using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>One chat matching a search, with where it matched.</summary>
public sealed record SessionMatch(SessionData Session, string Snippet, bool InTitle);

/// <summary>
/// Full-text search over saved chats. The query is split into words, and every word has to
/// appear, case-insensitively, in the chat's title or messages.
/// </summary>
public static class SessionSearch
{
    public static List<SessionMatch> Find(IEnumerable<SessionData> sessions, string query, int max = 50)
    {
        // A null separator list splits on any whitespace, so a blank or whitespace-only query
        // returns nothing.
        var words = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var results = new List<SessionMatch>();
        if (words.Length == 0) return results;

        foreach (var session in sessions)
        {
            // Every word has to appear *somewhere* in the chat.
            var texts = TextsOf(session).ToList();
            // The words may be found in different messages.
            if (!words.All(w => texts.Any(t => t.Contains(w, StringComparison.OrdinalIgnoreCase)))) continue;
            var title = session.Title ?? "";
            var inTitle = words.All(w => title.Contains(w, StringComparison.OrdinalIgnoreCase));

            // The snippet is cut around the first message that has the first word in it; the
            // title is skipped, and there's no snippet when only the title has it.
            var hit = texts.Skip(1).FirstOrDefault(t => t.Contains(words[0], StringComparison.OrdinalIgnoreCase));
            results.Add(new SessionMatch(session, hit == null ? "" : Snippet(hit, words[0]), inTitle));
            // The cap counts matches in input order before sorting, so it keeps the first max
            // matches, not the title matches.
            if (results.Count >= max) break;
        }

        // Chats with every word in their title sort first.
        return results.OrderByDescending(m => m.InTitle).ToList();
    }

    /// <summary>The text a chat is searched through: its title, then every message in it.</summary>
    /// <remarks>
    /// Transcript-first, with the saved history as a fallback for chats without a transcript.
    /// From the history only your own words and the assistant's replies are searched.
    /// </remarks>
    private static IEnumerable<string> TextsOf(SessionData session)
    {
        yield return session.Title ?? "";

        var transcript = session.Transcript;
        if (transcript is { Count: > 0 })
        {
            foreach (var entry in transcript)
            {
                if (!string.IsNullOrWhiteSpace(entry.Text)) yield return entry.Text;
            }
            yield break;
        }

        foreach (var message in session.History)
        {
            if (message.Role is "user" or "assistant" && !string.IsNullOrWhiteSpace(message.Content))
                yield return message.Content;
        }
    }

    /// <summary>~50 characters either side of the match, broken at word boundaries.</summary>
    public static string Snippet(string text, string word)
    {
        // Whitespace runs collapse to single spaces, so positions refer to the flattened text.
        var flat = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var hit = flat.IndexOf(word, StringComparison.OrdinalIgnoreCase);
        // When the word isn't found, the snippet starts at the beginning.
        if (hit < 0) hit = 0;

        // Example: a 5-character word at 100 gives a window of 50 to 155 before word breaks.
        var start = Math.Max(0, hit - 50);
        var end = Math.Min(flat.Length, hit + word.Length + 50);

        if (start > 0)
        {
            var space = flat.IndexOf(' ', start);
            // The start moves past a partial word, but never past the match.
            if (space >= 0 && space < hit) start = space + 1;
        }
        if (end < flat.Length)
        {
            var space = flat.LastIndexOf(' ', end);
            // The end moves back to a space, but never into the match.
            if (space > hit + word.Length) end = space;
        }

        return (start > 0 ? "…" : "") + flat.Substring(start, end - start) + (end < flat.Length ? "…" : "");
    }
}
