using System.Net.Http;
using System.Text;
using System.Text.Json;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Best-effort report of unexpected internal exceptions to the grooming
/// queue (<c>POST /feature-requests</c>), title <c>[Auto-Error-Report]</c>.
/// Callers fire it from catches of exceptions that escaped their own
/// handling so reports arrive without anyone filing anything.
///
/// Opt-in (<see cref="IsAllowed"/>, default off, plus the
/// <c>autoErrorReporting</c> client-notice kill switch), deduplicated on
/// exception type + message per process, and sent through its own client.
/// Every path is swallow-all by construction — reporting an error must
/// never produce one.
/// </summary>
public static class AutoErrorReports
{
    /// <summary>
    /// The grooming queue's product code; the host app sets it at startup.
    /// </summary>
    public static string Product { get; set; } = "";

    /// <summary>Client version sent with each report, for triaging.</summary>
    public static string ClientVersion { get; set; } = "";

    /// <summary>
    /// Label for that version in the report body — each client component
    /// reports its own assembly version, so say which one this is.
    /// </summary>
    public static string VersionLabel { get; set; } = "Version";

    /// <summary>
    /// Submissions go through their own client, tagged with the host app's
    /// client identity.
    /// </summary>
    public static HttpClient Http { get; } = new(new ClientIdentityHandler())
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// Which reports get to go out at all. The host app sets this once
    /// at startup. Defaults to false.
    /// </summary>
    public static Func<bool> IsAllowed { get; set; } = () => false;

    /// <summary>
    /// How long an identical error stays suppressed before it is reported
    /// again — enough to collapse a retry loop, short enough that a
    /// long-running agent session still surfaces recurring failures.
    /// </summary>
    public static readonly TimeSpan DedupWindow = TimeSpan.FromMinutes(10);

    /// <summary>Clock used for the dedup window.</summary>
    internal static Func<DateTime> Now { get; } = () => DateTime.UtcNow;

    /// <summary>
    /// Maps type + message to the time it was last let through. Every read and write holds the lock
    /// on this dictionary because reports can arrive from any thread.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _recent = new(StringComparer.Ordinal);

    /// <summary>
    /// Whether <paramref name="ex"/> may be reported now: reporting allowed
    /// via <see cref="IsAllowed"/> and not switched off by the client
    /// notices — both FIRST, a disallowed process records nothing — then
    /// deduped on exception type + message for <see cref="DedupWindow"/>.
    /// </summary>
    public static bool ShouldReport(Exception ex)
    {
        try
        {
            // IsAllowed is checked first, so the client-notices lookup is skipped entirely for a
            // process that has not opted in.
            if (!IsAllowed() || ClientNoticesClient.Shared.IsOff("autoErrorReporting"))
            {
                return false;
            }
        }
        catch
        {
            // A throwing gate, from the host delegate or the notices lookup, counts as "not
            // allowed", and nothing is recorded.
            return false;
        }

        // The same exception type with different messages gives separate keys, e.g.
        // "System.IO.IOException:Disk full" vs "System.IO.IOException:Access denied".
        var key = ex.GetType().FullName + ":" + ex.Message;
        lock (_recent)
        {
            var now = Now();
            // Suppressed hits don't update the timestamp, so the window runs from the last report
            // sent. An error repeating every minute goes out at minutes 0, 10, 20, and so on.
            if (_recent.TryGetValue(key, out var last) && now - last < DedupWindow)
            {
                return false;
            }

            // Caps the table at 501 keys. Clearing forgets all windows, so recently reported
            // errors may go out again early.
            if (_recent.Count > 500)
            {
                _recent.Clear();
            }

            // Recorded before any send is attempted. A failed or dropped submission still
            // suppresses repeats for the whole window.
            _recent[key] = now;
            return true;
        }
    }

    /// <summary>
    /// Builds the grooming description: context, the exception detail, and
    /// the client version + OS for triaging.
    /// </summary>
    public static string BuildDescription(string context, Exception ex) =>
        $"Context: {context}\r\n" +
        $"\r\n" +
        $"Exception: {ex.GetType().FullName}\r\n" +
        $"Message: {ex.Message}\r\n" +
        $"StackTrace:\r\n" +
        $"{ex.StackTrace ?? "(none)"}\r\n" +
        $"\r\n" +
        $"{VersionLabel}: {ClientVersion}\r\n" +
        $"OS: {Environment.OSVersion.VersionString} ({Environment.OSVersion.Platform})";

    /// <summary>
    /// Report an exception unless suppressed by the opt-in/dedup gate
    /// (<see cref="ShouldReport"/>) or it cannot be serialized.
    /// Fire-and-forget and strictly swallow-all: the submission runs on a
    /// background task and every failure inside is discarded.
    /// </summary>
    public static void Report(string context, Exception ex)
    {
        if (ex is null || !ShouldReport(ex)) return;

        var http = Http;
        string body;

        try
        {
            // A serialization failure drops the report rather than throwing into the caller's
            // catch block.
            body = RequestBody(BuildDescription(context, ex));
        }
        catch
        {
            return;
        }

        // Not awaited. SubmitAsync catches everything, so the discarded task never faults.
        _ = Task.Run(() => SubmitAsync(http, body));
    }

    /// <summary>
    /// Awaitable variant of <see cref="Report"/> for callers that are
    /// about to exit and must not let the submit task die with them.
    /// </summary>
    public static async Task ReportAsync(string context, Exception ex)
    {
        if (!ShouldReport(ex)) return;
        await SubmitAsync(Http, RequestBody(BuildDescription(context, ex))).ConfigureAwait(false);
    }

    private static string RequestBody(string description) =>
        JsonSerializer.Serialize(new AutoErrorReportRequest
        {
            Product = Product,
            Title = "[Auto-Error-Report]",
            Description = description,
            HostVersion = $"{Environment.OSVersion.VersionString} ({Environment.OSVersion.Platform})",
            ClientVersion = ClientVersion,
        });

    /// <summary>
    /// POST to the triage endpoint; true on any success status. Never throws.
    /// </summary>
    internal static async Task<bool> SubmitAsync(HttpClient http, string body)
    {
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await http
                .PostAsync($"{ServerConfig.BaseUrl}/feature-requests", content)
                .ConfigureAwait(false);

            // A non-success status yields false rather than an exception.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Network errors, the 30-second timeout and cancellation all end here as false.
            return false;
        }
    }
}
