using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenrefen.Cli.Runner;

/// <summary>
/// <see cref="IGitHubApi"/> for a repository on a GitLab host (<c>gitlab.example.com/group/project</c>): its REST API
/// v4, with a project or group access token. Issues and merge requests are addressed by their iid; a merge request
/// plays the pull request's part.
/// </summary>
public sealed class GitLabApi : IGitHubApi
{
    private readonly HttpClient _http;
    private readonly string _host;

    /// <param name="host">The GitLab host the repository ids start with.</param>
    /// <param name="apiOrigin">The API root, when it isn't the host's own <c>/api/v4/</c> (a stand-in, for a dry run).</param>
    public GitLabApi(string host, string? apiOrigin = null)
    {
        _host = host;
        _http = new HttpClient
        {
            BaseAddress = new Uri(apiOrigin ?? $"https://{host}/api/v4/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    public async Task<(string Title, string Body)?> GetIssueAsync(string repo, int number, string token, CancellationToken cancellationToken)
    {
        var issue = await SendAsync(HttpMethod.Get, $"{Project(repo)}/issues/{number}", null, token, cancellationToken, allowMissing: true);
        return issue is null ? null : (Str(issue, "title"), Str(issue, "description"));
    }

    public async Task<(string Title, string Body, string? HeadRef, string? BaseRef, bool IsFork)?> GetPullRequestAsync(
        string repo, int number, string token, CancellationToken cancellationToken)
    {
        var mergeRequest = await SendAsync(HttpMethod.Get, $"{Project(repo)}/merge_requests/{number}", null, token, cancellationToken, allowMissing: true);
        if (mergeRequest is null) return null;
        // A merge mergeRequest from a fork comes from another project than the one it targets.
        var fork = mergeRequest["source_project_id"]?.ToJsonString() != mergeRequest["target_project_id"]?.ToJsonString();
        return (Str(mergeRequest, "title"), Str(mergeRequest, "description"), Str(mergeRequest, "source_branch"), Str(mergeRequest, "target_branch"), fork);
    }

    public async Task<string> CreatePullRequestAsync(string repo, string head, string baseRef, string title, string body,
        bool draft, string token, CancellationToken cancellationToken)
    {
        // GitLab marks a draft by its title.
        var created = await SendAsync(HttpMethod.Post, $"{Project(repo)}/merge_requests", new JsonObject
        {
            ["source_branch"] = head,
            ["target_branch"] = baseRef,
            ["title"] = draft ? "Draft: " + title : title,
            ["description"] = body,
            ["remove_source_branch"] = true,
        }, token, cancellationToken);
        return Str(created, "web_url");
    }

    public async Task AddLabelsAsync(string repo, int number, IReadOnlyList<string> labels, string token, CancellationToken cancellationToken)
    {
        if (labels.Count == 0) return;
        // add_labels adds to the merge request's labels, never replaces them.
        await SendAsync(HttpMethod.Put, $"{Project(repo)}/merge_requests/{number}",
            new JsonObject { ["add_labels"] = string.Join(',', labels) }, token, cancellationToken);
    }

    public async Task RequestReviewersAsync(string repo, int number, IReadOnlyList<string> reviewers, string token, CancellationToken cancellationToken)
    {
        if (reviewers.Count == 0) return;
        // GitLab takes reviewers by user id; a username that matches nobody is left out.
        var ids = new JsonArray();
        foreach (var username in reviewers)
            if (await SendAsync(HttpMethod.Get, $"users?username={Uri.EscapeDataString(username)}", null, token, cancellationToken) is JsonArray { Count: > 0 } users)
                ids.Add(users[0]!["id"]!.DeepClone());
        if (ids.Count > 0)
            await SendAsync(HttpMethod.Put, $"{Project(repo)}/merge_requests/{number}", new JsonObject { ["reviewer_ids"] = ids }, token, cancellationToken);
    }

    /// <summary>A review is a note on the merge request: GitLab's notes don't approve or block either.</summary>
    public Task PostReviewAsync(string repo, int number, string body, string token, CancellationToken cancellationToken) =>
        PostCommentAsync(repo, number, body, token, cancellationToken);

    public Task PostCommentAsync(string repo, int number, string body, string token, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, $"{Project(repo)}/merge_requests/{number}/notes", new JsonObject { ["body"] = body }, token, cancellationToken);

    /// <summary>A note on an issue (pull requests have theirs in <see cref="PostCommentAsync"/>).</summary>
    public Task PostIssueNoteAsync(string repo, int number, string body, string token, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, $"{Project(repo)}/issues/{number}/notes", new JsonObject { ["body"] = body }, token, cancellationToken);

    /// <summary>The project's API path: its path on the host, URL-encoded as one segment ("group%2Fproject").</summary>
    private string Project(string repo)
    {
        var path = repo.StartsWith(_host + "/", StringComparison.OrdinalIgnoreCase) ? repo[(_host.Length + 1)..] : repo;
        return "projects/" + Uri.EscapeDataString(path);
    }

    private async Task<JsonNode?> SendAsync(HttpMethod method, string path, JsonNode? body, string token,
        CancellationToken cancellationToken, bool allowMissing = false)
    {
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Add("PRIVATE-TOKEN", token);
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("fenrefen-runner", "1"));
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, cancellationToken);
        // A deleted issue or merge request is an ordinary outcome, as on GitHub.
        if (allowMissing && response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"GitLab {(int)response.StatusCode} on {path}: {(text.Length > 300 ? text[..300] : text)}");
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    private static string Str(JsonNode? node, string name) =>
        node?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : string.Empty;
}
