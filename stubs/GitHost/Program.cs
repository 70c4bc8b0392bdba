// Stands in for the GitHub REST API (api.github.com) and the GitLab REST API (/api/v4), which the runner calls to
// read issues and pull requests, open pull requests and merge requests, label them, ask for reviewers, and post
// reviews, comments and notes (GitHubApi.cs, GitLabApi.cs, GitHubAppTokens.cs in the CLI). Everything is kept in
// memory. The git remote itself is real: `--repos <dir>` holds bare repositories as <dir>/<owner>/<name>.git, and a
// pull request is refused (422) when its head branch isn't pushed there, as GitHub refuses one.
// Start it with: dotnet run --project stubs/GitHost -- --urls http://127.0.0.1:PORT --repos DIR
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var repos = app.Configuration["repos"];
var gate = new object();
// Issues and pull requests share one number sequence per repository, as on GitHub.
var items = new Dictionary<string, List<JsonObject>>(StringComparer.OrdinalIgnoreCase);
var installations = new Dictionary<long, int>();

IResult GitHubError(int status, string message) => Results.Json(new JsonObject { ["message"] = message }, statusCode: status);
IResult GitLabError(int status, string message) => Results.Json(new JsonObject { ["message"] = message }, statusCode: status);

// Any Authorization header over eight characters that starts with "Bearer " or "token ", or any
// non-empty PRIVATE-TOKEN, counts as signed in; unlike GitHub and GitLab, this stub never checks
// the token itself.
bool SignedIn(HttpRequest request) =>
    request.Headers.Authorization.ToString() is { } auth && (auth.StartsWith("Bearer ", StringComparison.Ordinal) || auth.StartsWith("token ", StringComparison.Ordinal)) && auth.Length > 8
    || request.Headers["PRIVATE-TOKEN"].ToString().Length > 0;

async Task<JsonObject> BodyAsync(HttpRequest request) => (await JsonNode.ParseAsync(request.Body) as JsonObject) ?? new JsonObject();

List<JsonObject> Of(string repo)
{
    if (!items.TryGetValue(repo, out var list)) items[repo] = list = new();
    return list;
}

JsonObject? Find(string repo, int number) => Of(repo).FirstOrDefault(i => i["number"]!.GetValue<int>() == number);

// Whether <repos>/<repo>.git has the branch; without --repos every branch counts as pushed.
bool Pushed(string repo, string branch)
{
    if (repos is null) return true;
    var start = new ProcessStartInfo("git", ["--git-dir", Path.Combine(repos, repo + ".git"), "rev-parse", "--verify", "--quiet", "refs/heads/" + branch])
    { RedirectStandardOutput = true, RedirectStandardError = true };
    using var git = Process.Start(start)!;
    git.WaitForExit();
    return git.ExitCode == 0;
}

string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";

// Only title and body are copied from the request, and an empty or missing title is accepted,
// whereas GitHub and GitLab reject an issue without a title and apply fields such as labels given
// at creation.
JsonObject NewItem(string repo, JsonObject body, bool pull)
{
    var list = Of(repo);
    var item = new JsonObject
    {
        ["number"] = list.Count + 1,
        ["title"] = body["title"]?.GetValue<string>() ?? "",
        ["body"] = body["body"]?.GetValue<string>() ?? "",
        ["state"] = "open",
        ["labels"] = new JsonArray(),
        ["comments"] = new JsonArray(),
        ["pull"] = pull,
    };
    list.Add(item);
    return item;
}

// ---- GitHub -------------------------------------------------------------------------------------------------

var github = app.MapGroup("/repos/{owner}/{name}");
github.AddEndpointFilter(async (context, next) =>
    SignedIn(context.HttpContext.Request) ? await next(context) : GitHubError(401, "Requires authentication"));

github.MapPost("/issues", async (HttpRequest request, string owner, string name) =>
{
    var body = await BodyAsync(request);
    lock (gate)
    {
        var issue = NewItem($"{owner}/{name}", body, pull: false);
        return Results.Json(Shown(issue, $"{owner}/{name}", Origin(request)), statusCode: 201);
    }
});

github.MapGet("/issues/{number:int}", (HttpRequest request, string owner, string name, int number) =>
{
    lock (gate)
        return Find($"{owner}/{name}", number) is { } issue
            ? Results.Json(Shown(issue, $"{owner}/{name}", Origin(request)))
            : GitHubError(404, "Not Found");
});

github.MapPost("/pulls", async (HttpRequest request, string owner, string name) =>
{
    var body = await BodyAsync(request);
    var repo = $"{owner}/{name}";
    var head = body["head"]?.GetValue<string>() ?? "";
    var baseRef = body["base"]?.GetValue<string>() ?? "";
    if (head.Length == 0 || baseRef.Length == 0 || !Pushed(repo, head))
        return GitHubError(422, $"Validation Failed: head '{head}' isn't a branch of {repo}");
    lock (gate)
    {
        if (Of(repo).Any(i => i["pull"]!.GetValue<bool>() && i["head"]?["ref"]?.GetValue<string>() == head && i["state"]!.GetValue<string>() == "open"))
            return GitHubError(422, $"Validation Failed: A pull request already exists for {owner}:{head}.");
        var pull = NewItem(repo, body, pull: true);
        pull["head"] = new JsonObject { ["ref"] = head, ["repo"] = new JsonObject { ["full_name"] = body["head_repo"]?.GetValue<string>() ?? repo } };
        pull["base"] = new JsonObject { ["ref"] = baseRef };
        pull["draft"] = body["draft"]?.GetValue<bool>() ?? false;
        pull["requested_reviewers"] = new JsonArray();
        pull["reviews"] = new JsonArray();
        return Results.Json(Shown(pull, repo, Origin(request)), statusCode: 201);
    }
});

github.MapGet("/pulls/{number:int}", (HttpRequest request, string owner, string name, int number) =>
{
    lock (gate)
        return Find($"{owner}/{name}", number) is { } pull && pull["pull"]!.GetValue<bool>()
            ? Results.Json(Shown(pull, $"{owner}/{name}", Origin(request)))
            : GitHubError(404, "Not Found");
});

github.MapPost("/issues/{number:int}/labels", async (HttpRequest request, string owner, string name, int number) =>
{
    var body = await BodyAsync(request);
    lock (gate)
    {
        if (Find($"{owner}/{name}", number) is not { } item) return GitHubError(404, "Not Found");
        var labels = item["labels"]!.AsArray();
        foreach (var label in body["labels"]?.AsArray() ?? [])
            if (!labels.Any(l => l!["name"]!.GetValue<string>() == label!.GetValue<string>()))
                labels.Add(new JsonObject { ["name"] = label!.GetValue<string>() });
        return Results.Json(labels.DeepClone());
    }
});

github.MapPost("/pulls/{number:int}/requested_reviewers", async (HttpRequest request, string owner, string name, int number) =>
{
    var body = await BodyAsync(request);
    lock (gate)
    {
        if (Find($"{owner}/{name}", number) is not { } pull || !pull["pull"]!.GetValue<bool>()) return GitHubError(404, "Not Found");
        foreach (var reviewer in body["reviewers"]?.AsArray() ?? [])
            pull["requested_reviewers"]!.AsArray().Add(new JsonObject { ["login"] = reviewer!.GetValue<string>() });
        return Results.Json(Shown(pull, $"{owner}/{name}", Origin(request)), statusCode: 201);
    }
});

github.MapPost("/pulls/{number:int}/reviews", async (HttpRequest request, string owner, string name, int number) =>
{
    var body = await BodyAsync(request);
    // A review sent without an event is taken as COMMENT here; on GitHub, leaving the event out
    // creates a PENDING review instead.
    var @event = body["event"]?.GetValue<string>() ?? "COMMENT";
    if (@event is not ("COMMENT" or "APPROVE" or "REQUEST_CHANGES")) return GitHubError(422, "Unprocessable Entity: event");
    lock (gate)
    {
        if (Find($"{owner}/{name}", number) is not { } pull || !pull["pull"]!.GetValue<bool>()) return GitHubError(404, "Not Found");
        var reviews = pull["reviews"]!.AsArray();
        var review = new JsonObject { ["id"] = reviews.Count + 1, ["body"] = body["body"]?.GetValue<string>() ?? "", ["state"] = @event == "COMMENT" ? "COMMENTED" : @event };
        reviews.Add(review);
        return Results.Json(review.DeepClone());
    }
});

github.MapGet("/pulls/{number:int}/reviews", (string owner, string name, int number) =>
{
    lock (gate)
        return Find($"{owner}/{name}", number) is { } pull && pull["reviews"] is JsonArray reviews
            ? Results.Json(reviews.DeepClone()) : GitHubError(404, "Not Found");
});

github.MapPost("/issues/{number:int}/comments", async (HttpRequest request, string owner, string name, int number) =>
{
    var body = await BodyAsync(request);
    lock (gate)
    {
        if (Find($"{owner}/{name}", number) is not { } item) return GitHubError(404, "Not Found");
        var comments = item["comments"]!.AsArray();
        // Comment, note and review ids restart at 1 for each item here, while GitHub and GitLab
        // give ids that are unique across the whole service.
        var comment = new JsonObject { ["id"] = comments.Count + 1, ["body"] = body["body"]?.GetValue<string>() ?? "" };
        comments.Add(comment);
        return Results.Json(comment.DeepClone(), statusCode: 201);
    }
});

github.MapGet("/issues/{number:int}/comments", (string owner, string name, int number) =>
{
    lock (gate)
        return Find($"{owner}/{name}", number) is { } item ? Results.Json(item["comments"]!.DeepClone()) : GitHubError(404, "Not Found");
});

// A GitHub App's installation token, bought with the App's JWT: issued by the App (iss), still within its window,
// signed RS256. The token is scoped to the repositories the request names.
app.MapPost("/app/installations/{installation:long}/access_tokens", async (HttpRequest request, long installation) =>
{
    var auth = request.Headers.Authorization.ToString();
    var parts = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..].Split('.') : [];
    if (parts.Length != 3) return GitHubError(401, "A JSON web token could not be decoded");
    // Only the header's alg and the iss, iat and exp claims are checked; unlike GitHub, this stub
    // never verifies the RS256 signature against the App's key.
    static byte[] Decode(string part) => Convert.FromBase64String(part.Replace('-', '+').Replace('_', '/').PadRight((part.Length + 3) / 4 * 4, '='));
    JsonNode? header, claims;
    try { header = JsonNode.Parse(Decode(parts[0])); claims = JsonNode.Parse(Decode(parts[1])); }
    catch (Exception) { return GitHubError(401, "A JSON web token could not be decoded"); }
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    if (header?["alg"]?.GetValue<string>() != "RS256" || claims?["iss"] is null)
        return GitHubError(401, "'Issuer' claim ('iss') must be an Integer");
    if (claims["exp"]?.GetValue<long>() is not { } exp || exp < now || claims["iat"]?.GetValue<long>() is not { } iat || iat > now + 60 || exp - iat > 660)
        return GitHubError(401, "'Expiration time' claim ('exp') is too far in the future");
    var body = await BodyAsync(request);
    lock (gate) installations[installation] = installations.GetValueOrDefault(installation) + 1;
    return Results.Json(new JsonObject
    {
        ["token"] = "ghs_" + Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant(),
        ["expires_at"] = DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ"),
        ["repositories"] = body["repositories"]?.DeepClone(),
    }, statusCode: 201);
});

// ---- GitLab -------------------------------------------------------------------------------------------------

var gitlab = app.MapGroup("/api/v4");
gitlab.AddEndpointFilter(async (context, next) =>
    SignedIn(context.HttpContext.Request) ? await next(context) : GitLabError(401, "401 Unauthorized"));

// A project is named by its URL-encoded path ("group%2Fproject").
string Project(string id) => "gitlab:" + Uri.UnescapeDataString(id);

JsonObject Gl(JsonObject item, string project, string origin)
{
    var path = project["gitlab:".Length..];
    var pull = item["pull"]!.GetValue<bool>();
    var number = item["number"]!.GetValue<int>();
    var shown = new JsonObject
    {
        ["iid"] = number,
        ["title"] = item["title"]!.GetValue<string>(),
        ["description"] = item["body"]!.GetValue<string>(),
        ["state"] = "opened",
        ["labels"] = new JsonArray([.. item["labels"]!.AsArray().Select(l => (JsonNode)l!["name"]!.GetValue<string>())]),
        ["web_url"] = $"{origin}/{path}/-/{(pull ? "merge_requests" : "issues")}/{number}",
    };
    if (pull)
    {
        shown["source_branch"] = item["head"]!["ref"]!.GetValue<string>();
        shown["target_branch"] = item["base"]!["ref"]!.GetValue<string>();
        shown["source_project_id"] = item["sourceProject"]!.GetValue<int>();
        // Every merge request reports target project 1, whatever project it was opened on, unlike
        // GitLab, which reports the project's real id.
        shown["target_project_id"] = 1;
        shown["reviewers"] = item["requested_reviewers"]!.DeepClone();
        shown["draft"] = shown["title"]!.GetValue<string>().StartsWith("Draft:", StringComparison.Ordinal);
    }
    return shown;
}

gitlab.MapPost("/projects/{id}/issues", async (HttpRequest request, string id) =>
{
    var body = await BodyAsync(request);
    body["body"] = body["description"]?.GetValue<string>();
    lock (gate) return Results.Json(Gl(NewItem(Project(id), body, pull: false), Project(id), Origin(request)), statusCode: 201);
});

gitlab.MapGet("/projects/{id}/issues/{iid:int}", (HttpRequest request, string id, int iid) =>
{
    lock (gate)
        return Find(Project(id), iid) is { } issue && !issue["pull"]!.GetValue<bool>()
            ? Results.Json(Gl(issue, Project(id), Origin(request))) : GitLabError(404, "404 Not found");
});

gitlab.MapPost("/projects/{id}/merge_requests", async (HttpRequest request, string id) =>
{
    var body = await BodyAsync(request);
    var source = body["source_branch"]?.GetValue<string>() ?? "";
    var target = body["target_branch"]?.GetValue<string>() ?? "";
    if (source.Length == 0 || target.Length == 0 || !Pushed(Uri.UnescapeDataString(id), source))
        return GitLabError(409, $"Source branch {source} does not exist");
    body["body"] = body["description"]?.GetValue<string>();
    // Unlike GitLab, which refuses a second open merge request for the same source branch, this
    // stub doesn't check for duplicates; only the GitHub pulls route does.
    lock (gate)
    {
        var request0 = NewItem(Project(id), body, pull: true);
        request0["head"] = new JsonObject { ["ref"] = source };
        request0["base"] = new JsonObject { ["ref"] = target };
        request0["sourceProject"] = body["source_project_id"]?.GetValue<int>() ?? 1;
        request0["requested_reviewers"] = new JsonArray();
        return Results.Json(Gl(request0, Project(id), Origin(request)), statusCode: 201);
    }
});

gitlab.MapGet("/projects/{id}/merge_requests/{iid:int}", (HttpRequest request, string id, int iid) =>
{
    lock (gate)
        return Find(Project(id), iid) is { } mr && mr["pull"]!.GetValue<bool>()
            ? Results.Json(Gl(mr, Project(id), Origin(request))) : GitLabError(404, "404 Not found");
});

gitlab.MapPut("/projects/{id}/merge_requests/{iid:int}", async (HttpRequest request, string id, int iid) =>
{
    var body = await BodyAsync(request);
    lock (gate)
    {
        if (Find(Project(id), iid) is not { } mr || !mr["pull"]!.GetValue<bool>()) return GitLabError(404, "404 Not found");
        foreach (var label in (body["add_labels"]?.GetValue<string>() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!mr["labels"]!.AsArray().Any(l => l!["name"]!.GetValue<string>() == label))
                mr["labels"]!.AsArray().Add(new JsonObject { ["name"] = label });
        if (body["reviewer_ids"] is JsonArray reviewers)
            mr["requested_reviewers"] = new JsonArray([.. reviewers.Select(r => (JsonNode)new JsonObject { ["id"] = r!.GetValue<int>(), ["username"] = Users.NameOf(r.GetValue<int>()) })]);
        return Results.Json(Gl(mr, Project(id), Origin(request)));
    }
});

foreach (var kind in new[] { "issues", "merge_requests" })
{
    gitlab.MapPost($"/projects/{{id}}/{kind}/{{iid:int}}/notes", async (HttpRequest request, string id, int iid) =>
    {
        var body = await BodyAsync(request);
        lock (gate)
        {
            if (Find(Project(id), iid) is not { } item || item["pull"]!.GetValue<bool>() != (kind == "merge_requests")) return GitLabError(404, "404 Not found");
            var notes = item["comments"]!.AsArray();
            var note = new JsonObject { ["id"] = notes.Count + 1, ["body"] = body["body"]?.GetValue<string>() ?? "" };
            notes.Add(note);
            return Results.Json(note.DeepClone(), statusCode: 201);
        }
    });
    // Unlike the POST route above, this read doesn't check that the iid is of the kind in the
    // path, so an issue's notes can be read through a merge_requests path and the reverse.
    gitlab.MapGet($"/projects/{{id}}/{kind}/{{iid:int}}/notes", (string id, int iid) =>
    {
        lock (gate)
            return Find(Project(id), iid) is { } item ? Results.Json(item["comments"]!.DeepClone()) : GitLabError(404, "404 Not found");
    });
}

// Users are found by username; each name has one id, computed from it.
gitlab.MapGet("/users", (string? username) =>
    Results.Json(username is { Length: > 0 } ? new JsonArray(new JsonObject { ["id"] = Users.IdOf(username), ["username"] = username }) : new JsonArray()));

app.Run();

// How an issue or pull request reads on GitHub's API.
static JsonObject Shown(JsonObject item, string repo, string origin)
{
    var shown = (JsonObject)item.DeepClone();
    var pull = shown["pull"]!.GetValue<bool>();
    shown.Remove("pull");
    shown.Remove("reviews");
    shown["comments"] = item["comments"]!.AsArray().Count;
    // The link is built on the host this stub was reached through, not on github.com as GitHub's
    // html_url is.
    shown["html_url"] = $"{origin}/{repo}/{(pull ? "pull" : "issues")}/{item["number"]}";
    return shown;
}

static class Users
{
    private static readonly Dictionary<int, string> Names = new();

    /// <summary>
    /// Any username gets an id here, one from 1 to 1,000,000 taken from its SHA-256 hash; real
    /// GitLab returns an empty list for a user that doesn't exist.
    /// </summary>
    public static int IdOf(string username)
    {
        var id = (int)(BitConverter.ToUInt32(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(username)), 0) % 1_000_000) + 1;
        lock (Names) Names[id] = username;
        return id;
    }

    public static string NameOf(int id)
    {
        lock (Names) return Names.GetValueOrDefault(id, "user" + id);
    }
}
