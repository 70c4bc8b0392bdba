/*
 * Keeps a task-scoped access token in a JSON file and renews it in the background until disposed.
 * Start returns null when the job has no non-empty token. Otherwise it creates the directory,
 * writes token.json and starts the renewal loop. The loop sleeps until five minutes before the
 * expiry that Write last stored, asks the reporter for a new token and rewrites the file.
 * DisposeAsync stops the loop, waits for it, and then deletes the whole directory.
 */
namespace Fenrefen.Cli.Runner;

using System.Text.Json;
using Fenrefen.Cli.Runner.Wire;

/// <summary>
/// A task token in a one-file JSON shape: <c>{"accessToken": …, "expiresAt": …}</c>,
/// plus the tier that backed it, written atomically beside the work and
/// renewed before it expires.
/// </summary>
public sealed class FenrefenTokenFile : IAsyncDisposable
{
    /// <summary>How long before the token expires it is renewed.</summary>
    public static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(5);

    private readonly IJobReporter _reporter;
    private readonly JobSpec _job;
    private readonly Redaction _redaction;
    private readonly Action<string> _warn;
    /// <summary>
    /// Defaults to Task.Delay; whatever is passed must throw OperationCanceledException on
    /// cancellation, because that is how the wait ends the loop.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Cancelled only by DisposeAsync; it ends both the wait and the reporter call.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// UTC expiry of the token last written; RenewAsync derives its next wait from it.
    /// </summary>
    private DateTime _expiresAt;
    private Task _loop = Task.CompletedTask;

    private FenrefenTokenFile(JobSpec job, IJobReporter reporter, string directory, Redaction redaction, Action<string> warn, Func<TimeSpan, CancellationToken, Task>? delay)
    {
        _job = job;
        _reporter = reporter;
        _redaction = redaction;
        _warn = warn;
        _delay = delay ?? Task.Delay;
        Directory = directory;
        Path = System.IO.Path.Combine(directory, "token.json");
    }

    public string Directory { get; }

    public string Path { get; }

    /// <summary>Null when the task doesn't carry a Fenrefen token — nothing to renew then.</summary>
    public static FenrefenTokenFile? Start(JobSpec job, IJobReporter reporter, string directory, Redaction redaction, Action<string> warn, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        if (job.Fenrefen is not { AccessToken.Length: > 0 } access) return null;
        var file = new FenrefenTokenFile(job, reporter, directory, redaction, warn, delay);
        System.IO.Directory.CreateDirectory(directory);
        // The first write comes before the loop starts, so _expiresAt is set when the first wait
        // is computed.
        file.Write(access);
        file._loop = file.RenewAsync();
        return file;
    }

    private void Write(FenrefenAccess access)
    {
        // Every token, renewed ones included, is registered with the redaction before it reaches
        // disk.
        _redaction.Add(access.AccessToken);
        // The token is written to a sibling file and then moved over token.json, so a reader sees
        // either the old file or the new one whole.
        var temp = Path + ".new";
        File.WriteAllText(temp, JsonSerializer.Serialize(new Dictionary<string, string?>
        {
            ["accessToken"] = access.AccessToken,
            ["expiresAt"] = access.ExpiresAt.ToUniversalTime().ToString("O"),
            ["tier"] = access.Tier,
        }));
        File.Move(temp, Path, overwrite: true);
        // Updated only after the move succeeds, so a failed write leaves the schedule on the old
        // expiry.
        _expiresAt = access.ExpiresAt.ToUniversalTime();
    }

    private async Task RenewAsync()
    {
        // Counts consecutive failures and is reset by a successful write.
        var failures = 0;
        while (!_stop.IsCancellationRequested)
        {
            // After a success, a token 30 minutes from expiry gives a 25-minute wait. After
            // failures the wait is 5 s per failure, capped at 60 s: 1 gives 5 s, 2 gives 10 s, 12
            // or more give 60 s.
            var wait = failures > 0
                ? TimeSpan.FromSeconds(Math.Min(60, 5 * failures))
                : _expiresAt - RenewBefore - DateTime.UtcNow;
            // A token already inside the five-minute window, or past expiry, gives zero or a
            // negative wait; the floor keeps retries 5 s apart.
            if (wait < TimeSpan.FromSeconds(5)) wait = TimeSpan.FromSeconds(5);
            try
            {
                await _delay(wait, _stop.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                var renewed = await _reporter.AgentTokenAsync(_job, _stop.Token);
                // A null or empty answer ends renewal for good, and the current token is used
                // until it expires.
                if (renewed is null || string.IsNullOrEmpty(renewed.AccessToken))
                {
                    // The member's license ran out (ADR 0064): the token in hand
                    // carries them out, so running on degraded beats failing.
                    _warn("The task's member no longer has a Fenrefen license to run Fenrefen's agent on; its token will run out.");
                    break;
                }

                Write(renewed);
                failures = 0;
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                break;
            }
            catch (JobEndedException)
            {
                break;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or RunnerAuthException)
            {
                // The token still has minutes left; the next attempt may reach the
                // platform again.
                failures++;
                // Warns once, at exactly the third consecutive failure; the message goes through
                // the redaction first.
                if (failures == 3) _warn("Couldn't renew Fenrefen's agent token: " + _redaction.Apply(ex.Message));
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try
        {
            // Errors from the loop are swallowed, so disposal always goes on to cleanup.
            await _loop;
        }
        catch
        {
        }

        // The source is disposed only after the loop has finished with its token.
        _stop.Dispose();
        try
        {
            // The recursive delete removes token.json too; IO and permission errors are ignored.
            System.IO.Directory.Delete(Directory, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
