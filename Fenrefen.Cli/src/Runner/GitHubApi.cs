/*
 * Wraps the GitHub REST calls the runner makes: reading an issue or pull request, opening a pull
 * request, and adding labels, reviewers, a review or a comment. Each call builds its message
 * through Request, which attaches the token passed in for that call and resolves the relative path
 * against the client's base address. Reads go through GetAsync, which maps 404 to null, and writes
 * through PostAsync, which sends an anonymous object as JSON. Both hand the response to ReadAsync,
 * which throws on any non-success status and otherwise returns a parsed JsonDocument that the
 * caller disposes.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Fenrefen.Cli.Runner;

public sealed class GitHubApi : IGitHubApi
{
    private readonly HttpClient _http;

    public GitHubApi(HttpClient? http = null, string apiOrigin = "https://api.github.com/")
    {
        _http = http ?? new HttpClient();
        // The base address is set only when the client has none, so a supplied client keeps its
        // own; the trailing slash on the origin lets relative paths like "repos/..." resolve under
        // it.
        _http.BaseAddress ??= new Uri(apiOrigin);
        // The timeout is overwritten even on a supplied client, and HttpClient rejects this change
        // once the client has sent a request, so such a client must still be unused.
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    public async Task<(string Title, string Body)?> GetIssueAsync(string repo, int number, string token, CancellationToken cancellationToken)
    {
        using var doc = await GetAsync($"repos/{repo}/issues/{number}", token, cancellationToken);
        if (doc is null)
        {
            return null;
        }

        var root = doc.RootElement;
        // Str turns a missing or null field into an empty string, so an issue with no description
        // yields Body "".
        return (Str(root, "title"), Str(root, "body"));
    }

    public async Task<(string Title, string Body, string? HeadRef, string? BaseRef, bool IsFork)?> GetPullRequestAsync(string repo, int number, string token, CancellationToken cancellationToken)
    {
        using var doc = await GetAsync($"repos/{repo}/pulls/{number}", token, cancellationToken);
        if (doc is null)
        {
            return null;
        }

        var root = doc.RootElement;
        // GetProperty throws if "head" or "base" is absent, unlike the tolerant Str reads.
        var head = root.GetProperty("head");
        // A null head repo gives an empty name, which never equals repo and so counts as a fork.
        var headRepo = head.TryGetProperty("repo", out var r) && r.ValueKind == JsonValueKind.Object ? Str(r, "full_name") : string.Empty;
        // The fork test ignores case: head "Owner/Name" against repo "owner/name" is not a fork.
        return (
            Str(root, "title"),
            Str(root, "body"),
            Str(head, "ref"),
            Str(root.GetProperty("base"), "ref"),
            !string.Equals(headRepo, repo, StringComparison.OrdinalIgnoreCase)
        );
    }

    public async Task<string> CreatePullRequestAsync(string repo, string head, string baseRef, string title, string body, bool draft, string token, CancellationToken cancellationToken)
    {
        using var doc = await PostAsync($"repos/{repo}/pulls", new
        {
            title,
            head,
            @base = baseRef,
            body,
            draft,
            maintainer_can_modify = true
        }, token, cancellationToken);
        // The web URL is returned; PullRequestNumber can recover the number from it.
        return Str(doc.RootElement, "html_url");
    }

    public async Task AddLabelsAsync(string repo, int number, IReadOnlyList<string> labels, string token, CancellationToken cancellationToken)
    {
        if (labels.Count == 0)
        {
            return;
        }

        // organisation-settings: add, never replace.
        using var _ = await PostAsync($"repos/{repo}/issues/{number}/labels", new { labels }, token, cancellationToken);
    }

    public async Task RequestReviewersAsync(string repo, int number, IReadOnlyList<string> reviewers, string token, CancellationToken cancellationToken)
    {
        if (reviewers.Count == 0)
        {
            return;
        }

        using var _ = await PostAsync($"repos/{repo}/pulls/{number}/requested_reviewers", new { reviewers }, token, cancellationToken);
    }

    public async Task PostReviewAsync(string repo, int number, string body, string token, CancellationToken cancellationToken)
    {
        // event: COMMENT — process.md's review mode never pre-approves (no APPROVE/REQUEST_CHANGES).
        using var _ = await PostAsync($"repos/{repo}/pulls/{number}/reviews", new { body, @event = "COMMENT" }, token, cancellationToken);
    }

    public async Task PostCommentAsync(string repo, int number, string body, string token, CancellationToken cancellationToken)
    {
        // Pull requests share the issues comments endpoint.
        using var _ = await PostAsync($"repos/{repo}/issues/{number}/comments", new { body }, token, cancellationToken);
    }

    /// <summary>The pull-request number out of `https://github.com/owner/name/pull/123`.</summary>
    public static int? PullRequestNumber(string url)
    {
        var last = url.TrimEnd('/').Split('/').LastOrDefault();
        return int.TryParse(last, out var number) ? number : null;
    }

    /// <summary>
    /// GET returning null on 404 — a reviewer may have deleted their account, a
    /// branch may have been deleted underneath us; both are ordinary outcomes, not errors.
    /// </summary>
    private async Task<JsonDocument?> GetAsync(string path, string token, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Get, path, token);
        using var response = await _http.SendAsync(request, cancellationToken);
        // Only 404 becomes null; every other failure reaches ReadAsync and throws.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        return await ReadAsync(response, path, cancellationToken);
    }

    private async Task<JsonDocument> PostAsync(string path, object body, string token, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Post, path, token);
        // Default serializer options keep member names as written, so @base is sent as "base" and
        // maintainer_can_modify unchanged.
        request.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, cancellationToken);
        return await ReadAsync(response, path, cancellationToken);
    }

    private static async Task<JsonDocument> ReadAsync(HttpResponseMessage response, string path, CancellationToken cancellationToken)
    {
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The message keeps at most the first 300 characters of the response body.
            throw new HttpRequestException($"GitHub {(int)response.StatusCode} on {path}: {(text.Length > 300 ? text[..300] : text)}");
        }

        // An empty success body parses as "{}", so callers always get a document.
        return JsonDocument.Parse(text.Length == 0 ? "{}" : text);
    }

    private static HttpRequestMessage Request(HttpMethod method, string path, string token)
    {
        // The token is attached per message rather than to the client, so one instance can serve
        // different tokens.
        var request = new HttpRequestMessage(method, path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        request.Headers.Add("X-GitHub-Api-Version", "2022-11-28");
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("fenrefen-runner", "1"));
        return request;
    }

    /// <summary>
    /// A property that is absent, null or not a string all give the empty string.
    /// </summary>
    private static string Str(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;
}
