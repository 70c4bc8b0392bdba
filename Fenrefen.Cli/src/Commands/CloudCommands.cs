using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

using Spectre.Console;
using Spectre.Console.Cli;

using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// <c>fenrefen cloud</c>: Hand a task to Fenrefen Cloud, where a runner checks the repository out and works it, or come back for one, for its timeline, to approve
/// it, to cancel it.
/// </summary>
internal static class CloudCli
{
    /// <summary>The repository in this directory's origin remote, in the spelling Fenrefen keys a repository by.</summary>
    /// <remarks>
    /// <c>git</c> is asked for it rather than the file read, the remote's configured in more places than <c>.git/config</c>.
    /// </remarks>
    public static string? CurrentRepo(string? directory = null)
    {
        try
        {
            // ArgumentList hands each word to git as its own argument, so nothing is quoted or
            // split by hand.
            ProcessStartInfo start = new("git")
            {
                WorkingDirectory = directory ?? Environment.CurrentDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string argument in new[] { "remote", "get-url", "origin" })
            {
                start.ArgumentList.Add(argument);
            }

            using Process? process = Process.Start(start);
            if (process is null)
            {
                return null;
            }

            // Standard output is read to its end before the wait, so a full pipe can't hold git up
            // while this waits on it. Standard error is redirected only to keep git's message off
            // the user's terminal.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5_000);

            // If git is still running after five seconds, ExitCode throws
            // InvalidOperationException, which the filter below turns into null.
            return process.ExitCode == 0 ? CloudAgentsClient.RepoFromRemote(output) : null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            // No git on the path is the case expected to come up.
            return null;
        }
    }

    public static JsonObject ToJson(CloudAgentsClient.CloudTask t) => new()
    {
        ["id"] = t.Id.ToString(),
        ["status"] = t.Status,
        ["kind"] = t.Kind,
        ["repo"] = t.Repo,
        ["agent"] = t.Agent,
        ["model"] = t.Model,
        ["source"] = t.Source,
        ["cost_usd"] = t.CostUsd,
        ["max_cost_usd"] = t.MaxCostUsd,
        ["branch_name"] = t.BranchName,
        ["pull_request_url"] = t.PullRequestUrl,
        ["error_code"] = t.ErrorCode,
        ["plan"] = t.Plan,
        ["summary"] = t.Summary,
        ["portal_url"] = t.PortalUrl,
        ["created_at"] = t.CreatedAt,
    };

    /// <summary>
    /// Runs a command's work, turning a <see cref="CloudAgentsClient.CloudAgentsException"/> into one line printed before it exits, rather than the
    /// stack trace an uncaught exception brings.
    /// </summary>
    public static async Task<int> GuardAsync(Func<Task<int>> body)
    {
        try
        {
            return await body();
        }
        catch (NotSignedInException e)
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(e.Message)}[/]");
            return 3;
        }
        catch (CloudAgentsClient.CloudAgentsException e)
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(e.Message)}[/]");
            // 2 is what a bad request or an unknown task id returns, the same code as the
            // missing-repository case in the run command; 3 is kept for not being signed in;
            // anything else is 1.
            return e.Status is HttpStatusCode.BadRequest or HttpStatusCode.NotFound ? 2 : 1;
        }
        catch (HttpRequestException e)
        {
            // A network failure, where no response came back at all.
            AnsiConsole.MarkupLine($"[red]Couldn't reach Fenrefen: {Markup.Escape(e.Message)}[/]");
            return 1;
        }
    }

    /// <summary>
    /// How often the client asks for the events. The loop's job is catching the task's end within a few seconds of it rather than immediately.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Follows a task's events until it finishes, printing each new one, and returns the task as its last poll saw it.
    /// </summary>
    /// <remarks>
    /// The timeline is polled rather than streamed: a <c>seq</c> the client holds is all a resume needs.
    /// </remarks>
    public static async Task<CloudAgentsClient.CloudTask> FollowAsync(Guid id, bool json, long afterSeq, CancellationToken ct)
    {
        while (true)
        {
            (var events, bool hasMore) = await CloudAgentsClient.EventsAsync(id, afterSeq, ct);
            foreach (CloudAgentsClient.CloudTaskEvent e in events)
            {
                // Advancing the cursor per event means the next poll asks only for what came after
                // the last line printed.
                afterSeq = e.Seq;
                PrintEvent(e, json);
            }

            if (hasMore)
            {
                continue;
            }

            CloudAgentsClient.CloudTask task = await CloudAgentsClient.GetAsync(id, ct);
            // A task awaiting approval stops here too: it won't move again until someone approves
            // or cancels it.
            if (task.IsFinished || task.Status == "awaiting_approval")
            {
                return task;
            }

            // With the token cancelled, this throws OperationCanceledException, which is how
            // Ctrl+C ends the loop.
            await Task.Delay(PollInterval, ct);
        }
    }

    /// <summary>Prints one event of a task's timeline: a JSON line, or its time and what happened.</summary>
    public static void PrintEvent(CloudAgentsClient.CloudTaskEvent e, bool json)
    {
        if (json)
        {
            JsonObject line = new()
            {
                ["seq"] = e.Seq,
                ["kind"] = e.Kind,
                ["at"] = e.CreatedAt,
                ["text"] = CloudAgentsClient.Describe(e),
            };
            // One object per line, so the output reads as JSON lines.
            Console.WriteLine(line.ToJsonString());
        }
        else
        {
            AnsiConsole.MarkupLine($"[grey]{e.CreatedAt:HH:mm:ss}[/] {Markup.Escape(CloudAgentsClient.Describe(e))}");
        }
    }

    /// <summary>Maps a task's end state to this command's exit code.</summary>
    public static int ExitFor(CloudAgentsClient.CloudTask task) =>
        task.Status is "succeeded" or "awaiting_approval" ? 0 : 1;

    /// <summary>Prints where a finished task ended up, the pull request when it opened one and its outcome.</summary>
    public static void PrintOutcome(CloudAgentsClient.CloudTask task)
    {
        string colour = task.Status switch
        {
            "succeeded" => "green",
            "awaiting_approval" => "yellow",
            "failed" or "timed_out" or "lost" => "red",
            _ => "grey",
        };

        // Four decimals keep small spends visible: 0.0123 prints as " · $0.0123".
        string spend = task.CostUsd is { } cost ? $" · ${cost:0.0000}" : "";
        // Every server-supplied string is escaped, so brackets in it print literally instead of
        // being read as markup.
        AnsiConsole.MarkupLine($"[{colour}]{Markup.Escape(task.Status)}[/]{(task.ErrorCode is { } code ? $" ({Markup.Escape(code)})" : "")}{spend}");

        if (task.PullRequestUrl is { } url)
        {
            AnsiConsole.MarkupLine($"Pull request: {Markup.Escape(url)}");
        }

        if (task.Status == "awaiting_approval")
        {
            if (task.Plan is { } plan)
            {
                // WriteLine rather than MarkupLine, so the plan's text is never parsed as markup.
                AnsiConsole.WriteLine(plan);
            }

            AnsiConsole.MarkupLine($"Approve it with [bold]fenrefen cloud approve {task.Id}[/], or reject it with [bold]fenrefen cloud cancel {task.Id}[/].");
        }
        else if (task.Summary is { Length: > 0 } summary)
        {
            AnsiConsole.WriteLine(summary);
        }
    }
}

/// <summary>
/// <c>fenrefen cloud run "..."</c>, queue a task and, with <c>--wait</c>, follow it to an end. The task is plain words, a GitHub issue to
/// resolve or a pull request to review or to put back to green.
/// </summary>
public sealed class CloudRunCommand : AsyncCommand<CloudRunCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "[prompt]")]
        [Description("What the agent should do. Optional with --issue, --review or --fix-ci.")]
        public string? Prompt { get; set; }

        [CommandOption("--repo <REPO>")]
        [Description("The repository: owner/name on GitHub, host/group/project on GitLab. Default: this directory's origin remote.")]
        public string? Repo { get; set; }

        [CommandOption("--issue <NUMBER>")]
        [Description("Resolve this issue and open a pull request for it.")]
        public int? Issue { get; set; }

        [CommandOption("--review <PR>")]
        [Description("Review this pull request.")]
        public int? Review { get; set; }

        [CommandOption("--fix-ci <PR>")]
        [Description("Make this pull request's failing checks pass (Fenrefen's own pull requests).")]
        public int? FixCi { get; set; }

        [CommandOption("--base <BRANCH>")]
        [Description("The branch to start from. Default: the repository's default branch.")]
        public string? Base { get; set; }

        [CommandOption("--agent <AGENT>")]
        [Description("claude-code, opencode or fenrefen. Default: the repository's setting.")]
        public string? Agent { get; set; }

        [CommandOption("--model <MODEL>")]
        [Description("A Gateway model id. Default: the repository's setting.")]
        public string? Model { get; set; }

        [CommandOption("--max-cost <USD>")]
        [Description("The task's budget in USD, within your organization's limit.")]
        public decimal? MaxCost { get; set; }

        [CommandOption("--max-minutes <MINUTES>")]
        [Description("How long the task may run, within your organization's limit.")]
        public int? MaxMinutes { get; set; }

        [CommandOption("--labels <LABELS>")]
        [Description("Comma-separated runner labels: only runners with all of them claim it.")]
        public string? Labels { get; set; }

        [CommandOption("--wait")]
        [Description("Follow the timeline until the task finishes. Ctrl+C stops following; the task carries on.")]
        public bool Wait { get; set; }

        [CommandOption("--json")]
        [Description("Print the task, and with --wait each event, as JSON lines.")]
        public bool Json { get; set; }
    }

    public override Task<int> ExecuteAsync(CommandContext context, Settings settings) =>
        CloudCli.GuardAsync(async () =>
        {
            string? repo = settings.Repo ?? CloudCli.CurrentRepo();
            if (repo is null)
            {
                AnsiConsole.MarkupLine("[red]This directory isn't a GitHub repository's or GitLab project's checkout. Give --repo owner/name (or host/group/project).[/]");
                return 2;
            }

            (string kind, int? subject) = settings switch
            {
                { Issue: { } issue } => ("issue_to_pr", (int?)null),
                { Review: { } pr } => ("pr_review", pr),
                { FixCi: { } pr } => ("ci_fix", pr),
                _ => ("freeform", null),
            };

            // " gpu, ,linux" gives ["gpu", "linux"]; a list left empty is sent as null rather than
            // an empty array.
            string[]? labels = settings.Labels?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            CloudAgentsClient.CloudTask task = await CloudAgentsClient.CreateAsync(new CloudAgentsClient.NewCloudTask(repo, kind, settings.Prompt)
            {
                Issue = settings.Issue,
                PullRequest = subject,
                BaseRef = settings.Base,
                Agent = settings.Agent,
                Model = settings.Model,
                MaxCostUsd = settings.MaxCost,
                MaxRuntimeSeconds = settings.MaxMinutes is { } minutes ? minutes * 60 : null,
                RunnerLabels = labels is { Length: > 0 } ? labels : null,
            });

            if (settings.Json)
            {
                Console.WriteLine(CloudCli.ToJson(task).ToJsonString());
            }
            else
            {
                // The budget prints without trailing zeros: 5 as "$5", 2.5 as "$2.5".
                AnsiConsole.MarkupLine($"Queued [bold]{task.Id}[/] in {Markup.Escape(task.Repo)} ({Markup.Escape(task.Agent)}, {Markup.Escape(task.Model)}, up to ${task.MaxCostUsd:0.##}).");
                if (task.PortalUrl is { } url)
                {
                    AnsiConsole.MarkupLine($"[grey]{Markup.Escape(url)}[/]");
                }
            }

            if (!settings.Wait)
            {
                if (!settings.Json)
                {
                    AnsiConsole.MarkupLine($"[grey]Follow it with: fenrefen cloud logs {task.Id} --follow[/]");
                }
                // Queuing alone always exits 0; the task's outcome only shapes the exit code with
                // --wait.
                return 0;
            }

            using CancellationTokenSource stop = new();
            ConsoleCancelEventHandler onCancel = (_, e) =>
            {
                // Setting Cancel keeps the process alive, so the catch below can print how to
                // check the task again.
                e.Cancel = true;
                stop.Cancel();
            };
            Console.CancelKeyPress += onCancel;

            try
            {
                // The task was just created, so following starts from seq 0 and takes in the whole
                // timeline.
                CloudAgentsClient.CloudTask final = await CloudCli.FollowAsync(task.Id, settings.Json, 0, stop.Token);
                if (!settings.Json)
                {
                    CloudCli.PrintOutcome(final);
                }
                return CloudCli.ExitFor(final);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                if (!settings.Json)
                {
                    AnsiConsole.MarkupLine($"[grey]Stopped following. The task carries on: fenrefen cloud status {task.Id}[/]");
                }
                // Stopping to follow isn't a failure, since the task itself goes on running.
                return 0;
            }
        });
}

/// <summary>The settings of the commands that act on one task: its id, and <c>--json</c>.</summary>
public class CloudTaskSettings : CommandSettings
{
    [CommandArgument(0, "<id>")]
    [Description("The task's id, as cloud run printed it.")]
    public string Id { get; set; } = "";

    [CommandOption("--json")]
    [Description("Print the task, and each event, as JSON lines.")]
    public bool Json { get; set; }
}

/// <summary>Shared by the commands that act on one task: the id read, the task's work guarded.</summary>
internal static class CloudTaskCommand
{
    public static Task<int> RunAsync(CloudTaskSettings settings, Func<Guid, Task<int>> body) =>
        CloudCli.GuardAsync(async () =>
        {
            if (!Guid.TryParse(settings.Id, out Guid id))
            {
                AnsiConsole.MarkupLine($"[red]\"{Markup.Escape(settings.Id)}\" isn't a task id.[/]");
                return 2;
            }

            return await body(id);
        });

    /// <summary>Prints the task as the server answered it: one JSON line, or its outcome.</summary>
    public static void Print(CloudAgentsClient.CloudTask task, bool json)
    {
        if (json)
        {
            Console.WriteLine(CloudCli.ToJson(task).ToJsonString());
            return;
        }

        AnsiConsole.MarkupLine($"[bold]{task.Id}[/] {Markup.Escape(task.Kind)} in {Markup.Escape(task.Repo)} ({Markup.Escape(task.Agent)}, {Markup.Escape(task.Model)})");
        CloudCli.PrintOutcome(task);
    }
}

/// <summary><c>fenrefen cloud status &lt;id&gt;</c>: where a task stands.</summary>
public sealed class CloudStatusCommand : AsyncCommand<CloudTaskSettings>
{
    public override Task<int> ExecuteAsync(CommandContext context, CloudTaskSettings settings) =>
        CloudTaskCommand.RunAsync(settings, async id =>
        {
            CloudAgentsClient.CloudTask task = await CloudAgentsClient.GetAsync(id);
            CloudTaskCommand.Print(task, settings.Json);
            // Asking where a task stands succeeds whatever it stands at.
            return 0;
        });
}

/// <summary><c>fenrefen cloud logs &lt;id&gt; [--follow]</c>: a task's timeline, and with --follow the rest of it as it comes.</summary>
public sealed class CloudLogsCommand : AsyncCommand<CloudLogsCommand.Settings>
{
    public sealed class Settings : CloudTaskSettings
    {
        [CommandOption("-f|--follow")]
        [Description("Keep printing new events until the task finishes or waits for approval. Ctrl+C stops following.")]
        public bool Follow { get; set; }
    }

    public override Task<int> ExecuteAsync(CommandContext context, Settings settings) =>
        CloudTaskCommand.RunAsync(settings, async id =>
        {
            using CancellationTokenSource stop = new();
            ConsoleCancelEventHandler onCancel = (_, e) =>
            {
                e.Cancel = true;
                stop.Cancel();
            };
            Console.CancelKeyPress += onCancel;
            try
            {
                if (settings.Follow)
                {
                    CloudAgentsClient.CloudTask final = await CloudCli.FollowAsync(id, settings.Json, 0, stop.Token);
                    if (!settings.Json)
                    {
                        CloudCli.PrintOutcome(final);
                    }
                    return CloudCli.ExitFor(final);
                }

                // Without --follow, the timeline as it stands: every page, then done.
                long afterSeq = 0;
                bool more;
                do
                {
                    (var events, more) = await CloudAgentsClient.EventsAsync(id, afterSeq, stop.Token);
                    foreach (CloudAgentsClient.CloudTaskEvent e in events)
                    {
                        afterSeq = e.Seq;
                        CloudCli.PrintEvent(e, settings.Json);
                    }
                }
                while (more);
                return 0;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                return 0;
            }
            finally
            {
                Console.CancelKeyPress -= onCancel;
            }
        });
}

/// <summary><c>fenrefen cloud cancel &lt;id&gt;</c>: stop a task, or reject the plan it waits on.</summary>
public sealed class CloudCancelCommand : AsyncCommand<CloudTaskSettings>
{
    public override Task<int> ExecuteAsync(CommandContext context, CloudTaskSettings settings) =>
        CloudTaskCommand.RunAsync(settings, async id =>
        {
            CloudAgentsClient.CloudTask task = await CloudAgentsClient.CancelAsync(id);
            if (!settings.Json && !task.IsFinished)
            {
                // A running task stops when its runner next hears from the server.
                AnsiConsole.MarkupLine("[grey]Cancel requested: the runner stops the task at its next heartbeat.[/]");
            }
            CloudTaskCommand.Print(task, settings.Json);
            return 0;
        });
}

/// <summary><c>fenrefen cloud approve &lt;id&gt;</c>: approve the plan a task waits on, so a runner carries it out.</summary>
public sealed class CloudApproveCommand : AsyncCommand<CloudTaskSettings>
{
    public override Task<int> ExecuteAsync(CommandContext context, CloudTaskSettings settings) =>
        CloudTaskCommand.RunAsync(settings, async id =>
        {
            CloudAgentsClient.CloudTask task = await CloudAgentsClient.ApprovePlanAsync(id);
            if (!settings.Json)
            {
                AnsiConsole.MarkupLine($"Plan approved: [bold]{task.Id}[/] is {Markup.Escape(task.Status)} again. Follow it with: fenrefen cloud logs {task.Id} --follow");
            }
            else
            {
                Console.WriteLine(CloudCli.ToJson(task).ToJsonString());
            }
            return 0;
        });
}
