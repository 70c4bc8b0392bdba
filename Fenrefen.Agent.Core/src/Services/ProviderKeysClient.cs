using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Lets a signed-in person keep their own provider API keys. Talks to
///   GET    /providers          -> the providers this assistant can be set up with (public)
///   POST   /auth/key           -> the ones this person has already keyed          (needs sign-in)
///   PUT    /chat/key           -> save one                                         (needs sign-in)
///   POST   /chat/key/validate  -> save one and check it against the provider       (needs sign-in)
///   DELETE /chat/key?provider= -> remove one                                       (needs sign-in)
///
/// The public listing goes through Http; everything that needs sign-in goes through
/// AuthorizedHttp with a bearer token.
/// </summary>
public static class ProviderKeysClient
{
    /// <summary>One row of the chooser. Id is what PUT /chat/key wants (a provider id).</summary>
    public sealed record ProviderInfo(string Id, string Name, bool NeedsPortal, bool IsPlan = false, string? Note = null);

    /// <summary>How a PUT /chat/key ended. TeamPlan and NeedsPortal are deliberate refusals the
    /// form should read as guidance; plain Rejected is bad input (unknown provider, missing key).</summary>
    public enum SaveOutcome { Saved, TeamPlan, NeedsPortal, Rejected }

    /// <summary>
    /// IsPlanRefusal reads only the code's prefix and ignores Outcome, so "plan_x" is a plan
    /// refusal even when Outcome is Rejected, and "team_personal_byok_disabled" (TeamPlan) is not
    /// one.
    /// </summary>
    public sealed record SaveResult(SaveOutcome Outcome, string? Message, string? Code = null)
    {
        /// <summary>Did the server refuse a personal key because this person is on the
        /// assistant's plan?</summary>
        public bool IsPlanRefusal =>
            Code != null && (Code.StartsWith("plan_", StringComparison.Ordinal)
                             || Code.StartsWith("coding_plan_", StringComparison.Ordinal));
    }

    /// <summary>What the connectivity test said, in words worth showing. NotAvailable means the
    /// server doesn't offer the check, which is not a fault.</summary>
    public enum CheckOutcome { Valid, Rejected, Unverified }

    /// <summary>
    /// ModelCount is null when the reply had no numeric "modelCount"; NotAvailable is set only for
    /// the 404/405 reply in ValidateAsync.
    /// </summary>
    public sealed record CheckResult(CheckOutcome Outcome, string? Message, int? ModelCount = null,
        bool NotAvailable = false);

    /// <summary>
    /// Null means the server has no provider listing (404), which is not the same as an empty list;
    /// any other failure throws. No sign-in is needed, so this goes through Http.
    /// </summary>
    public static async Task<IReadOnlyList<ProviderInfo>?> ListSupportedAsync(
        CancellationToken cancellationToken = default)
    {
        using var response = await Http.GetAsync(ServerConfig.BaseUrl + "/providers", cancellationToken)
            .ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        // The body is read before the status check so a failure message can quote it.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw Failure("list providers", response.StatusCode, body);
        }

        return ParseProviders(body);
    }

    /// <summary>The signed-in person's configured provider IDs (empty if none).</summary>
    public static async Task<IReadOnlyList<string>> ListConfiguredAsync(
        CancellationToken cancellationToken = default)
    {
        // POST /auth/key with an empty body lists the person's provider keys (200 {"configuredProviders":[...]}).
        using var request = await AuthorizedAsync(HttpMethod.Post, "/auth/key").ConfigureAwait(false);
        // The endpoint expects a JSON body even when it is only "{}".
        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw Failure("list your keys", response.StatusCode, body);
        }

        return ParseConfigured(body);
    }

    /// <summary>
    /// Only a success status counts as Saved; every refusal comes back as a SaveResult rather than
    /// an exception, while 401 still throws NotSignedInException.
    /// </summary>
    public static async Task<SaveResult> SaveAsync(string provider, string apiKey,
        CancellationToken cancellationToken = default)
    {
        using var request = await AuthorizedAsync(HttpMethod.Put, "/chat/key").ConfigureAwait(false);
        request.Content = JsonContent.Create(
            new SaveProviderKeyRequest { ApiKey = apiKey, Provider = provider });
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        // On success the body is never read.
        if (response.IsSuccessStatusCode)
        {
            return new SaveResult(SaveOutcome.Saved, null);
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return ParseRefusal(response.StatusCode, body);
    }

    /// <summary>
    /// Sends the key to the check endpoint. The answers stay apart:
    ///   - a checked outcome (valid, rejected, or unverified) from a successful reply;
    ///   - Unverified with NotAvailable when the server doesn't offer the check (404/405);
    ///   - Unverified when too many keys were checked recently (429);
    ///   - a refusal, returned as a SaveResult in the second slot, for any other failure.
    /// </summary>
    public static async Task<(CheckResult? Available, SaveResult? Refused)> ValidateAsync(
        string provider, string apiKey, CancellationToken cancellationToken = default)
    {
        using var request = await AuthorizedAsync(HttpMethod.Post, "/chat/key/validate").ConfigureAwait(false);
        request.Content = JsonContent.Create(
            new SaveProviderKeyRequest { ApiKey = apiKey, Provider = provider });
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);

        // These statuses are answered before the body is read, since their bodies carry nothing
        // the form needs.
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound
            or System.Net.HttpStatusCode.MethodNotAllowed)
        {
            // Not serving, not a fault: say that plainly.
            return (new CheckResult(CheckOutcome.Unverified,
                "This server can't check keys yet.", NotAvailable: true), null);
        }
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            return (new CheckResult(CheckOutcome.Unverified,
                "Too many keys checked in the last minute, so this one wasn't."), null);
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // A refused write has to reach the form as a refusal, not as a check result.
        if (!response.IsSuccessStatusCode)
        {
            // A refusal here has the same shape as SaveAsync's, so the form can treat both alike.
            return (null, ParseRefusal(response.StatusCode, body));
        }

        return (ParseCheck(body), null);
    }

    /// <summary>
    /// The body shape is {"outcome":"valid"|"rejected"|...,"message":"...","modelCount":n}.
    /// An unfamiliar outcome means "couldn't say", never a rejection.
    /// </summary>
    internal static CheckResult ParseCheck(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var outcome = Text(root, "outcome") switch
        {
            "valid" => CheckOutcome.Valid,
            "rejected" => CheckOutcome.Rejected,
            _ => CheckOutcome.Unverified,
        };

        int? count = null;
        // The count is kept only when modelCount is a JSON number; a missing or string value
        // leaves it null.
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("modelCount", out var mc) && mc.ValueKind == JsonValueKind.Number)
        {
            count = mc.GetInt32();
        }

        // A missing message becomes "" rather than null.
        return new CheckResult(outcome, Text(root, "message") ?? "", count);
    }

    /// <summary>
    /// Throws on any failure other than 401, which surfaces as NotSignedInException.
    /// </summary>
    public static async Task RemoveAsync(string provider, CancellationToken cancellationToken = default)
    {
        // The provider id is escaped for the query string, so "a b" is sent as "a%20b".
        using var request = await AuthorizedAsync(HttpMethod.Delete,
            "/chat/key?provider=" + Uri.EscapeDataString(provider)).ConfigureAwait(false);
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        throw Failure("remove the key", response.StatusCode, body);
    }

    // --------------------------------------------------------------------------------------
    // Internals
    // --------------------------------------------------------------------------------------

    private static readonly HttpClient Http = new(new ClientIdentityHandler())
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// Signed-in calls get their own client, separate from the public listing; both give up after
    /// 30 seconds.
    /// </summary>
    private static readonly HttpClient AuthorizedHttp = new(new FenrefenAuthHandler())
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    private static async Task<HttpRequestMessage> AuthorizedAsync(HttpMethod method, string path)
    {
        // A fresh token is fetched and a new request built for every call, since an
        // HttpRequestMessage can be sent only once.
        var token = await AuthTokenProvider.GetAccessTokenAsync().ConfigureAwait(false);
        return new HttpRequestMessage(method, ServerConfig.BaseUrl + path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
        };
    }

    /// <summary>
    /// A 401 on a signed-in call means the session is no longer accepted, so it surfaces as
    /// NotSignedInException; every other reply goes back to the caller.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await AuthorizedHttp.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Only 401 is turned into an exception here; the caller handles 403, 404 and the rest.
        if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
        {
            return response;
        }

        // The response is disposed here because the caller's using never receives it once this
        // throws.
        response.Dispose();
        throw new NotSignedInException(
            "The server no longer accepts this session. " + AgentHost.ReSignInHint);
    }

    /// <summary>
    /// {"providers":[{"id","name","setup","kind","note"}]}; "setup":"portal" is the signal, and
    /// this client must never hard-code the provider list.
    /// </summary>
    internal static IReadOnlyList<ProviderInfo> ParseProviders(string json)
    {
        var providers = new List<ProviderInfo>();
        using var doc = JsonDocument.Parse(json);
        // A missing or non-array "providers" gives an empty list, not an error.
        if (!doc.RootElement.TryGetProperty("providers", out var list) || list.ValueKind != JsonValueKind.Array)
        {
            return providers;
        }

        foreach (var item in list.EnumerateArray())
        {
            var id = Text(item, "id");
            // Entries without an id are skipped, because the id is what PUT /chat/key needs.
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            var name = Text(item, "name");
            var note = Text(item, "note");
            // The name falls back to the id, an empty note becomes null, and "setup"/"kind"
            // compare case-insensitively, so "Portal" and "portal" both mark NeedsPortal.
            providers.Add(new ProviderInfo(
                id, string.IsNullOrWhiteSpace(name) ? id! : name!,
                string.Equals(Text(item, "setup"), "portal", StringComparison.OrdinalIgnoreCase),
                string.Equals(Text(item, "kind"), "plan", StringComparison.OrdinalIgnoreCase),
                note is { Length: > 0 } ? note : null));
        }

        return providers;
    }

    /// <summary>Provider IDs from POST /auth/key. Accepts objects carrying a "provider" property
    /// or bare strings in the "configuredProviders" array.</summary>
    internal static IReadOnlyList<string> ParseConfigured(string json)
    {
        var configured = new List<string>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("configuredProviders", out var list)
            || list.ValueKind != JsonValueKind.Array)
        {
            return configured;
        }

        foreach (var item in list.EnumerateArray())
        {
            // An element that is neither a string nor an object with a string "provider" gives
            // null and is dropped.
            var id = item.ValueKind == JsonValueKind.String ? item.GetString() : Text(item, "provider");
            if (!string.IsNullOrWhiteSpace(id))
            {
                configured.Add(id);
            }
        }

        return configured;
    }

    /// <summary>
    /// Turns a refused key write into words for the person. The two deliberate refusals keep
    /// their reason — "managed by their assistant" / "visit the admin portal first" are guidance,
    /// not errors; everything else is a straight reject.
    /// Loose on purpose: an unreadable body or an unfamiliar code reads as Rejected with the
    /// server's own message, never a crash.
    /// </summary>
    internal static SaveResult ParseRefusal(System.Net.HttpStatusCode status, string body)
    {
        string? code = null;
        string? message = null;
        try
        {
            // A blank or whitespace body throws JsonException here and ends up with the status
            // fallback below.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // A bare JSON string body is the message itself.
            if (root.ValueKind == JsonValueKind.String)
            {
                message = root.GetString();
            }
            else if (root.ValueKind == JsonValueKind.Object)
            {
                // { "error": { "code": ..., "message": ... } }
                if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
                {
                    code = Text(err, "code");
                    // Either field may be absent; a missing message falls through to "title" and
                    // then to the status fallback.
                    message = Text(err, "message");
                }

                // Or { "title": ... }.
                message ??= Text(root, "title");
            }
        }
        catch (JsonException)
        {
            // Not JSON at all: the body text itself is the message.
            message = body.Trim();
        }

        // With no usable text from the body, a 400 reads as "The server refused the key (400)."
        if (string.IsNullOrWhiteSpace(message))
        {
            message = $"The server refused the key ({(int)status}).";
        }

        // Only these two exact codes become guidance; a null or unfamiliar code is Rejected.
        var outcome = code switch
        {
            "team_personal_byok_disabled" => SaveOutcome.TeamPlan,
            "portal_setup_required" => SaveOutcome.NeedsPortal,
            _ => SaveOutcome.Rejected,
        };
        return new SaveResult(outcome, message, code);
    }

    private static InvalidOperationException Failure(string action, System.Net.HttpStatusCode status, string body)
    {
        // A 250-character body is cut to its first 200 characters plus "…"; an empty body adds no
        // parentheses at all.
        var snippet = body.Length <= 200 ? body : body[..200] + "…";
        return new InvalidOperationException(
            $"Couldn't {action}: the server answered {(int)status}" +
            (snippet.Length > 0 ? $" ({snippet})" : "") + ".");
    }

    /// <summary>
    /// Null for a non-object element, a missing property, or a non-string value, so callers never
    /// have to check the JSON kind themselves.
    /// </summary>
    private static string? Text(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
