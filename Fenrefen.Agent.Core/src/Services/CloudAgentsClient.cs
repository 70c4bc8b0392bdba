using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Fenrefen.Agent.Core.Services;

// Queues cloud agent tasks against a repository and follows them, through the server's
// `/v1/agent-tasks` API with a bearer token.
public static class CloudAgentsClient
{
    /// <summary>
    /// One client serves every request for the process's lifetime. Its 30-second timeout covers
    /// each whole exchange, including reading the body.
    /// </summary>
    private static readonly HttpClient AuthorizedHttp = new(new FenrefenAuthHandler())
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>The repositories the server offers, each with the agent and model a task runs
    /// with when it doesn't name one.</summary>
    public static async Task<IReadOnlyList<CloudRepository>> RepositoriesAsync(CancellationToken cancellationToken = default)
    {
        using var body = await GetJsonAsync("/v1/agent-tasks/repositories", "list the repositories", cancellationToken).ConfigureAwait(false);
        // A reply without a "data" array throws rather than giving an empty list.
        return body.RootElement.GetProperty("data").EnumerateArray().Select(r => new CloudRepository(
            Str(r, "repo") ?? "",
            Str(r, "agent") ?? "",
            Str(r, "model") ?? "")).ToList();
    }

    /// <summary>Queues one task. Nothing that's left null gets sent, not even as an empty string.
    /// When the server rejects the task, its reason comes back as the exception's message.</summary>
    public static async Task<CloudTask> CreateAsync(NewCloudTask task, CancellationToken cancellationToken = default)
    {
        var fields = new Dictionary<string, object?>
        {
            ["repo"] = task.Repo,
            ["kind"] = task.Kind,
            ["prompt"] = task.Prompt,
            ["issue"] = task.Issue,
            ["pull_request"] = task.PullRequest,
            ["base_ref"] = task.BaseRef,
            ["agent"] = task.Agent,
            ["model"] = task.Model,
            ["max_runtime_seconds"] = task.MaxRuntimeSeconds,
            ["max_cost_usd"] = task.MaxCostUsd,
            ["runner_labels"] = task.RunnerLabels,
            ["source"] = task.Source,
        };

        // The JSON is built by hand so that null fields are left out entirely. A boxed nullable
        // with no value is null, so the filter drops it.
        var json = new StringBuilder("{");
        foreach (var (key, value) in fields.Where(kv => kv.Value is not null))
        {
            // The builder starts as "{", which is one character, so anything longer means a field
            // has already been written and needs a comma.
            if (json.Length > 1)
            {
                json.Append(',');
            }

            json.Append(JsonString(key)).Append(':');
            // Numbers use the invariant culture so the decimal separator is always a dot. For
            // example, 2.5 is written as 2.5 and never as 2,5.
            json.Append(value switch
            {
                string text => JsonString(text),
                int number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                decimal number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                IReadOnlyList<string> list => "[" + string.Join(",", list.Select(JsonString)) + "]",
                _ => "null",
            });
        }

        json.Append('}');

        using var request = await AuthorizedAsync(HttpMethod.Post, "/v1/agent-tasks").ConfigureAwait(false);
        request.Content = new StringContent(json.ToString(), Encoding.UTF8, "application/json");
        using var body = await SendForJsonAsync(request, "queue the task", cancellationToken).ConfigureAwait(false);
        return ParseTask(body.RootElement);
    }

    /// <summary>Tasks in this organization. <paramref name="mine"/> narrows it to the signed-in
    /// user's own tasks.</summary>
    public static async Task<IReadOnlyList<CloudTask>> ListAsync(bool mine, int limit = 20, CancellationToken cancellationToken = default)
    {
        using var body = await GetJsonAsync($"/v1/agent-tasks?mine={(mine ? "true" : "false")}&limit={limit}", "list tasks", cancellationToken).ConfigureAwait(false);
        return body.RootElement.GetProperty("data").EnumerateArray().Select(ParseTask).ToList();
    }

    /// <summary>One task by id. A task the server can't find fails like any other refused
    /// request.</summary>
    public static async Task<CloudTask> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var body = await GetJsonAsync($"/v1/agent-tasks/{id}", "read the task", cancellationToken).ConfigureAwait(false);
        return ParseTask(body.RootElement);
    }

    /// <summary>The events after <paramref name="afterSeq"/> (0 from the start), at most 200 at a
    /// time. <c>HasMore</c> means the server holds more beyond this page; ask again from the last
    /// <c>Seq</c>.</summary>
    public static async Task<(IReadOnlyList<CloudTaskEvent> Events, bool HasMore)> EventsAsync(Guid id, long afterSeq, CancellationToken cancellationToken = default)
    {
        using var body = await GetJsonAsync($"/v1/agent-tasks/{id}/events?after={afterSeq}&limit=200", "read the timeline", cancellationToken).ConfigureAwait(false);
        var events = body.RootElement.GetProperty("data").EnumerateArray().Select(e => new CloudTaskEvent(
            e.GetProperty("seq").GetInt64(),
            Str(e, "kind") ?? "",
            e.TryGetProperty("created_at", out var when) && when.TryGetDateTime(out var at) ? at.ToUniversalTime() : DateTime.UtcNow,
            e.TryGetProperty("payload", out var payload) ? payload.Clone() : default)).ToList();
        // A missing or non-true has_more counts as no more pages.
        return (events, body.RootElement.TryGetProperty("has_more", out var more) && more.ValueKind == JsonValueKind.True);
    }

    /// <summary>Asks the server to cancel the task. Returns the task with whatever status the
    /// cancel left it in.</summary>
    public static Task<CloudTask> CancelAsync(Guid id, CancellationToken cancellationToken = default) =>
        PostAsync($"/v1/agent-tasks/{id}/cancel", "cancel the task", cancellationToken);

    /// <summary>Approves the plan a task is waiting on. Returns the task as the server reports it
    /// afterwards.</summary>
    public static Task<CloudTask> ApprovePlanAsync(Guid id, CancellationToken cancellationToken = default) =>
        PostAsync($"/v1/agent-tasks/{id}/approve-plan", "approve the plan", cancellationToken);

    /// <summary>GitHub's <c>owner/repo</c> out of a remote URL, or null for anything that isn't
    /// GitHub. Accepts an SSH remote (<c>git@github.com:owner/repo.git</c>), an HTTP(S) one
    /// (<c>https://github.com/owner/repo</c>, with or without a trailing <c>.git</c> or slash), an
    /// <c>ssh://</c> one, or an HTTP(S) URL carrying credentials. Empty, null, or a remote that
    /// isn't GitHub at all: null.</summary>
    public static string? GitHubRepoFromRemote(string? remoteUrl)
    {
        if (string.IsNullOrWhiteSpace(remoteUrl))
        {
            return null;
        }

        var trimmed = remoteUrl.Trim();
        var match = Regex.Match(
            trimmed,
            @"^(?:https?://(?:[^@/]+@)?github\.com/|git@github\.com:|ssh://git@github\.com/)(?<repo>[^/\s]+/[^/\s]+?)(?:\.git)?/?$",
            RegexOptions.IgnoreCase);
        return match.Success ? match.Groups["repo"].Value : null;
    }

    /// <summary>The repo a remote URL points at - <c>owner/repo</c> when the remote is GitHub,
    /// otherwise the remote's host in lower case followed by its path minus any trailing
    /// <c>.git</c> or slash, so every remote gets a stable key. Null when the input isn't a
    /// recognizable repo URL at all (empty, or something without a host and a path of at least
    /// two parts) - the caller decides what to say there, this just doesn't throw.</summary>
    public static string? RepoFromRemote(string? remoteUrl)
    {
        // GitHub is tried first so its remotes give a bare owner/repo key with no host in front.
        var github = GitHubRepoFromRemote(remoteUrl);
        if (github is not null)
        {
            return github;
        }

        if (string.IsNullOrWhiteSpace(remoteUrl))
        {
            return null;
        }

        var trimmed = remoteUrl.Trim();
        var match = Regex.Match(
            trimmed,
            @"^(?:https://(?:[^@/\s]+@)?(?<host>[A-Za-z0-9.-]+\.[A-Za-z]{2,}(?::\d{1,5})?)/|(?:ssh://)?[^@/\s]+@(?<host>[A-Za-z0-9.-]+\.[A-Za-z]{2,})(?::\d{1,5}/|[:/]))(?<path>[^/\s]+(?:/[^/\s]+?)+)(?:\.git)?/?$",
            RegexOptions.IgnoreCase);
        return match.Success
            ? $"{match.Groups["host"].Value.ToLowerInvariant()}/{match.Groups["path"].Value}"
            : null;
    }

    // One task's timeline event, rendered in one line. An unknown kind falls back to showing the
    // kind on its own rather than erroring.
    public static string Describe(CloudTaskEvent e)
    {
        var p = e.Payload;
        // Guarded arms must stay above the unguarded arm of the same kind. An approval event with
        // neither a command nor an Allowed or Denied status ends up as the ten-minute timeout
        // text.
        return e.Kind switch
        {
            "status" when Str(p, "status") == "CancelRequested" => "Cancel requested",
            "status" => "Status: " + Str(p, "status") + (Str(p, "costUsd") is { } cost ? " · " + FormatCost(cost) : ""),
            "step" => (Str(p, "name") ?? Str(p, "label") ?? "step") + ((Str(p, "warning") ?? Str(p, "step") ?? Str(p, "reason") ?? Str(p, "repo")) is { } note ? ": " + note : "") + TrailingExit(p),
            "tool" => (Str(p, "tool") ?? "tool") + (Str(p, "path") is { } path ? " " + path : ""),
            "command" when Str(p, "blocked") is { } blocked => "Blocked " + blocked + (Str(p, "reason") is { } why ? " (" + why + ")" : ""),
            "command" => "$ " + (Str(p, "command") ?? "?") + TrailingExit(p),
            "check" => "Check " + Str(p, "name") + ": " + (Bool(p, "passed") ? "passed" : "failed") + TrailingExit(p),
            "file-changed" => Str(p, "path") ?? "a file changed",
            "cost" => FormatCost(Str(p, "usd")) + (Str(p, "turns") is { } turns ? " after " + turns + " turns" : ""),
            "plan" => "Plan written, waiting for approval",
            "approval" when Str(p, "command") is { } command => $"Waiting for approval ({Str(p, "id")}): $ {command} (allow or deny it on the task's page)",
            "approval" when Str(p, "status") == "Allowed" => "Command allowed",
            "approval" when Str(p, "status") == "Denied" => "Command denied" + (Str(p, "message") is { } why ? ": " + why : ""),
            "approval" => "No answer in ten minutes: the command didn't run",
            "pr" when Str(p, "reviewed") is { } reviewed => "Reviewed pull request #" + reviewed,
            "pr" => (Bool(p, "draft") ? "Draft pull request " : "Pull request ") + Str(p, "url"),
            "error" => "Error: " + (Str(p, "message") ?? Str(p, "code") ?? "?"),
            "log-chunk" => Str(p, "text") ?? "",
            _ => e.Kind,
        };

        // A payload field as text: strings as they are, numbers and booleans as written.
        static string? Str(JsonElement p, string name) =>
            p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var value)
                ? value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString(),
                    JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.ToString(),
                    _ => null,
                }
                : null;

        static bool Bool(JsonElement p, string name) =>
            p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

        // A timeout wins over the exit code, so a timed-out command shows no exit code.
        static string TrailingExit(JsonElement p) =>
            Bool(p, "timedOut") ? " · timed out" : Str(p, "exitCode") is { } code ? " · exit " + code : "";
    }

    private static async Task<CloudTask> PostAsync(string path, string doing, CancellationToken cancellationToken)
    {
        using var request = await AuthorizedAsync(HttpMethod.Post, path).ConfigureAwait(false);
        // These action endpoints get an empty JSON object as their body.
        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        using var body = await SendForJsonAsync(request, doing, cancellationToken).ConfigureAwait(false);
        return ParseTask(body.RootElement);
    }

    private static async Task<JsonDocument> GetJsonAsync(string path, string doing, CancellationToken cancellationToken)
    {
        using var request = await AuthorizedAsync(HttpMethod.Get, path).ConfigureAwait(false);
        return await SendForJsonAsync(request, doing, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<HttpRequestMessage> AuthorizedAsync(HttpMethod method, string path)
    {
        // A token is fetched for every request rather than kept here.
        var token = await AuthTokenProvider.GetAccessTokenAsync().ConfigureAwait(false);
        return new HttpRequestMessage(method, ServerConfig.BaseUrl + path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
        };
    }

    // The body of a successful answer; otherwise the server's own error message and code when it
    // sent them, or a generic message naming what was being done.
    private static async Task<JsonDocument> SendForJsonAsync(HttpRequestMessage request, string doing, CancellationToken cancellationToken)
    {
        using var response = await AuthorizedHttp.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A 401 is checked before the body is read and always surfaces as NotSignedInException,
        // never as CloudAgentsException.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new NotSignedInException("The server no longer accepts this session. " + AgentHost.ReSignInHint);
        }

        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            // A success body that isn't JSON throws JsonException to the caller. The caller owns
            // the returned document and must dispose it.
            return JsonDocument.Parse(text);
        }

        string? message = null;
        string? code = null;
        // Error bodies may not be JSON. When they aren't, or carry no message, the text names the
        // action and status, as in "Couldn't list tasks (502)."
        try
        {
            using var error = JsonDocument.Parse(text);
            if (error.RootElement.TryGetProperty("error", out var detail))
            {
                message = Str(detail, "message");
                code = Str(detail, "code");
            }
        }
        catch (JsonException)
        {
        }

        throw new CloudAgentsException(message ?? $"Couldn't {doing} ({(int)response.StatusCode}).", code, response.StatusCode);
    }

    /// <summary>
    /// Guid.Parse throws when the id is missing or malformed, so a task without a valid id fails
    /// the whole call. A missing max_cost_usd becomes 0, and a missing created_at becomes
    /// DateTime.MinValue.
    /// </summary>
    internal static CloudTask ParseTask(JsonElement t) => new(
        Id: Guid.Parse(Str(t, "id")!),
        Status: Str(t, "status") ?? "",
        Kind: Str(t, "kind") ?? "",
        Repo: Str(t, "repo") ?? "",
        Agent: Str(t, "agent") ?? "",
        Model: Str(t, "model") ?? "",
        Source: Str(t, "source") ?? "",
        Prompt: Str(t, "prompt"),
        Issue: Int(t, "issue"),
        PullRequest: Int(t, "pull_request"),
        CostUsd: Dec(t, "cost_usd"),
        MaxCostUsd: Dec(t, "max_cost_usd") ?? 0,
        BranchName: Str(t, "branch_name"),
        PullRequestUrl: Str(t, "pull_request_url"),
        Summary: Str(t, "summary"),
        ErrorCode: Str(t, "error_code"),
        Plan: Str(t, "plan"),
        PortalUrl: Str(t, "portal_url"),
        CreatedAt: t.TryGetProperty("created_at", out var created) && created.TryGetDateTime(out var c) ? c.ToUniversalTime() : DateTime.MinValue)
    {
        BaseRef = Str(t, "base_ref"),
        HeadRef = Str(t, "head_ref"),
        FinishedAt = t.TryGetProperty("finished_at", out var finished) && finished.ValueKind == JsonValueKind.String && finished.TryGetDateTime(out var f) ? f.ToUniversalTime() : null
    };

    /// <summary>
    /// This accepts strings only, so a numeric error code read through it comes back null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// GetInt32 throws for a number with a fraction or one outside the int range. GetDecimal in Dec
    /// likewise throws when the value doesn't fit a decimal.
    /// </summary>
    private static int? Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt32() : null;

    private static decimal? Dec(JsonElement e, string name) =>
        e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDecimal() : null;

    /// <summary>
    /// This gives a quoted JSON string literal, with quotes and control characters escaped.
    /// </summary>
    private static string JsonString(string s) => JsonSerializer.Serialize(s);

    // A dollar amount to four places, or nothing when the text isn't a number.
    internal static string FormatCost(string? text) =>
        decimal.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var amount)
            ? "$" + amount.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)
            : "";

    public sealed record CloudTask(
        Guid Id,
        string Status,
        string Kind,
        string Repo,
        string Agent,
        string Model,
        string Source,
        string? Prompt,
        int? Issue,
        int? PullRequest,
        decimal? CostUsd,
        decimal MaxCostUsd,
        string? BranchName,
        string? PullRequestUrl,
        string? Summary,
        string? ErrorCode,
        string? Plan,
        string? PortalUrl,
        DateTime CreatedAt)
    {
        /// <summary>
        /// Any status not listed, whether an unknown one or a differently cased one, counts as
        /// still running.
        /// </summary>
        public bool IsFinished => Status is "succeeded" or "failed" or "cancelled" or "timed_out" or "lost";

        public string? BaseRef { get; init; }

        public string? HeadRef { get; init; }

        public DateTime? FinishedAt { get; init; }
    }

    public sealed record CloudTaskEvent(long Seq, string Kind, DateTime CreatedAt, JsonElement Payload);

    public sealed record CloudRepository(string Repo, string Agent, string Model);

    public sealed record NewCloudTask(string Repo, string Kind, string? Prompt)
    {
        public int? Issue { get; init; }

        public int? PullRequest { get; init; }

        public string? BaseRef { get; init; }

        public string? Agent { get; init; }

        public string? Model { get; init; }

        public int? MaxRuntimeSeconds { get; init; }

        public decimal? MaxCostUsd { get; init; }

        public IReadOnlyList<string>? RunnerLabels { get; init; }

        /// <summary>
        /// Source has no init accessor, so every task is always sent as "cli".
        /// </summary>
        public string Source { get; } = "cli";
    }

    public sealed class CloudAgentsException : Exception
    {
        private readonly string? code;

        public CloudAgentsException(string message, string? code, HttpStatusCode status) : base(message)
        {
            this.code = code;
            Status = status;
        }

        public HttpStatusCode Status { get; }
    }
}
