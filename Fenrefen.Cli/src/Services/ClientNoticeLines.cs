/*
 * Prints notices fetched by the shared ClientNoticesClient and strips anything in them that could
 * drive the terminal. ShowAsync refreshes the client when its data is stale, prints each notice it
 * hands out and then marks that notice shown. Nothing is printed in CI or when output is
 * redirected, and any failure is swallowed so a notice can't break a command. Format colours the
 * message by severity and appends the link only when SafeLink accepts it.
 * RefreshQuietlyIfVeryStale starts a background refresh only when the cached data is more than a
 * day old.
 */
using System;

using Spectre.Console;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Services;

public static partial class ClientNoticeLines
{
    public static bool IsSuppressed => EnvFlags.IsCi || Console.IsOutputRedirected;

    public static async System.Threading.Tasks.Task ShowAsync(System.Threading.CancellationToken cancellationToken)
    {
        if (IsSuppressed)
            return;

        var client = ClientNoticesClient.Shared;
        try
        {
            await client.RefreshIfStaleAsync(cancellationToken).ConfigureAwait(false);
            foreach (var notice in client.NoticesToShow())
            {
                AnsiConsole.MarkupLine(Format(notice));
                // The mark comes after the print, so if printing throws, that notice stays unshown
                // and the remaining ones wait for the next run.
                client.MarkShown(notice.Id);
            }
        }
        catch
        {
        }
    }

    internal static System.Threading.Tasks.Task? RefreshQuietlyIfVeryStale(ClientNoticesClient client)
    {
        try
        {
            // Gives null when the data is fresh enough. A task comes back only when a refresh was
            // started, and that refresh's failures end up in the task rather than being thrown
            // here.
            if (!client.IsOlderThan(QuietRunRefreshAfter))
                return null;
            return System.Threading.Tasks.Task.Run(() => client.RefreshAsync());
        }
        catch
        {
            return null;
        }
    }

    internal static string Format(ClientNotice notice)
    {
        // A null or unrecognised severity falls through to grey.
        var color = notice.Severity switch
        {
            "critical" => "red",
            "warning" => "yellow",
            _ => "grey",
        };
        // Strip the control characters first so an escape sequence in a notice can't repaint the terminal.
        var body = $"[{color}]{Markup.Escape(StripControlCharacters(notice.Message ?? ""))}[/]";
        var link = SafeLink(notice.Url);
        return link is null ? body : $"{body} [link]{Markup.Escape(link)}[/]";
    }

    internal static string StripControlCharacters(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            // Tabs and line breaks collapse into one space, other control characters are dropped,
            // and the result is trimmed. For "a\r\n\tb", the '\r' adds a space after "a", the '\n'
            // and '\t' see that space and add nothing, and the result is "a b".
            if (c is '\t' or '\n' or '\r')
            {
                if (sb.Length > 0 && sb[^1] != ' ')
                    sb.Append(' ');
            }
            else if (!IsControl(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// The notice's link when it is an absolute http(s) address with no control characters or
    /// spaces in it, so a link can't smuggle a sequence onto the terminal; otherwise null.
    /// </summary>
    private static string? SafeLink(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        var trimmed = url.Trim();
        if (trimmed.Any(c => IsControl(c) || char.IsWhiteSpace(c)))
            return null;
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
            ? trimmed
            : null;
    }

    /// <summary>
    /// Covers the C0 controls below space, DEL, and the C1 range 0x80–0x9F. Some terminals treat
    /// single characters in the C1 range as escape introducers.
    /// </summary>
    private static bool IsControl(char c) => c < ' ' || c == 0x7F || (c >= 0x80 && c <= 0x9F);

    internal static readonly TimeSpan QuietRunRefreshAfter = TimeSpan.FromDays(1);
}
