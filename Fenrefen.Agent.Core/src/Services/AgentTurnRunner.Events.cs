using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Runs an agent turn against the server, answering its events and carrying out the tools it asks this client for.
/// </summary>
public sealed partial class AgentTurnRunner
{
  /// <summary>Asks the server to extend the current prompt's wait when a wait is configured. A failure is ignored.</summary>
  private async Task ExtendPromptWaitAsync(string? runId, string? runToken, string callId, CancellationToken ct)
  {
    if (PromptWaitMinutes is not { } minutes)
    {
      return;
    }

    // Any failure here is swallowed so the prompt still goes ahead. Only a cancellation caused by
    // ct itself propagates.
    try
    {
      await TurnClient.ExtendPromptWaitAsync(runId, runToken, callId, minutes, ct).ConfigureAwait(false);
    }
    catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
    {
    }
  }

  private async Task<ToolApprovalChoice> PromptAsync(ToolApprovalRequest request, CancellationToken ct)
  {
    // The wait is outside the try, so a cancelled wait never releases a slot it did not take.
    // Callers queue here one behind another.
    await _promptGate.WaitAsync(ct).ConfigureAwait(false);
    try
    {
      Notify("permission_prompt", $"Fenrefen needs your permission to use {HookToolNames.ClaudeName(request.ToolName) ?? request.ToolName}");
      ApprovalPromptOpening?.Invoke(request);
      try
      {
        // Callers reach this only after CanAsk, which requires ApprovalPrompt to be set.
        return await ApprovalPrompt!(request, ct).ConfigureAwait(false);
      }
      finally
      {
        // Closed fires even when the prompt throws or is cancelled, so every Opening gets a
        // matching Closed.
        ApprovalPromptClosed?.Invoke(request);
      }
    }
    finally
    {
      _promptGate.Release();
    }
  }

  /// <summary>Whether the user can be asked about a call: there is a prompt, nothing pins the answer, the turn is attended, and a detached turn can still reach a prompt in the background.</summary>
  private bool CanAsk(TurnState turn) => ApprovalPrompt is not null && Approval.DenyInsteadOfPromptingBy is null && !turn.Unattended && (!turn.Detached || (CanPromptInBackground?.Invoke() ?? false));

  /// <summary>
  /// A run's web access: the account's allowed sites, the trusted sites and the permission files' allowed sites, less those an ask rule covers; the URLs this session found openable; and whether a prompt may ask about other sites.
  /// </summary>
  private RunWebAccess BuildWebAccess()
  {
    // An ask rule beats every allow list, so a site it covers is dropped and must be asked about.
    // Duplicates are removed ignoring case.
    var allowed = (AllowedSites ?? [])
      .Concat(TrustedSitesSnapshot())
      .Concat(Approval.Rules?.AllowedSites ?? [])
      .Where(s => Approval.AskRuleFor("web_fetch", new JsonObject { ["site"] = s }.ToJsonString(), null) is null)
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .ToList();

    // Empty lists are sent as null rather than as empty arrays.
    return new()
    {
      OpenableUrls = OpenableUrls.Count > 0 ? [.. OpenableUrls] : null,
      AllowedSites = allowed.Count > 0 ? allowed : null,
      CanAsk = ApprovalPrompt is not null && !AskOnly && Approval.DenyInsteadOfPromptingBy is null,
    };
  }

  /// <summary>Adds URLs to this session's openable list, moving one already there to the end, and keeps only the latest 1000.</summary>
  private void RememberOpenableUrls(IEnumerable<string> urls)
  {
    foreach (var url in urls)
    {
      // Removing first moves a URL already listed to the end. The list stays free of duplicates
      // and ordered by when each URL was last seen.
      this.OpenableUrls.Remove(url);
      this.OpenableUrls.Add(url);
    }
    // Trimming drops the oldest entries. For example, 1003 entries lose the first 3.
    if (this.OpenableUrls.Count > 1000)
    {
      this.OpenableUrls.RemoveRange(0, this.OpenableUrls.Count - 1000);
    }
  }

  /// <summary>Answers one of the server's approval questions about a site it is about to open: a site a rule blocks is refused, one already trusted or allowed is allowed, and anything else is whatever the user says — refused when no one can be asked.</summary>
  private async Task AnswerApprovalRequestAsync(JsonElement payload, TurnState turn, CancellationToken ct)
  {
    string? Str(string name) =>
      payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    var approvalId = Str("approvalId");
    // Each approval id is answered at most once per turn. A repeated id or one with no id is
    // ignored and nothing is posted.
    if (string.IsNullOrEmpty(approvalId) || !turn.AnsweredApprovals.Add(approvalId))
    {
      return;
    }

    // A missing url or site becomes an empty string, and a missing tool is treated as web_fetch.
    var url = Str("url") ?? "";
    var site = Str("site") ?? "";
    var tool = Str("tool") ?? "web_fetch";
    string? message = null;
    var argsJson = new JsonObject { ["url"] = url, ["site"] = site }.ToJsonString();
    var askRule = this.Approval.AskRuleFor(tool, argsJson, null);
    var denyRule = this.Approval.Rules?.FindDeny(tool, argsJson, WorkspaceRoot);
    string outcome;
    // Deny rules are checked first, so a blocked site is refused even when it is trusted or also
    // allowed, and the user is never asked.
    if (denyRule is not null)
    {
      outcome = "deny";
      message = "A permission rule blocks this site (" + denyRule.Text + ").";
      this.Approval.RecordDenial(new DeniedAction(DateTimeOffset.Now, tool, "Open " + url, "rule", denyRule.Text));
    }
    else if (site.Length > 0 && askRule is null && (IsTrustedSite(site) || this.Approval.Rules?.FindAllow(tool, argsJson, WorkspaceRoot) is not null))
    {
      // Auto-allow needs a nonempty site and no ask rule. An ask rule sends even a trusted site to
      // the prompt.
      outcome = "allow";
    }
    else
    {
      var request = new ToolApprovalRequest(approvalId, tool, argsJson, "Open " + url) { AskRule = askRule?.Text };
      // When no one can be asked, the answer is a refusal.
      var choice = this.CanAsk(turn)
        ? await this.PromptAsync(request, ct).ConfigureAwait(false)
        : ToolApprovalChoice.Reject;
      switch (choice)
      {
        case ToolApprovalChoice.Approve:
          outcome = "allow";
          break;
        case ToolApprovalChoice.ApproveAndTrustForSession:
          outcome = "allow-site";
          // Only a nonempty site is trusted for the rest of the session. The set is changed under
          // its own lock.
          if (site.Length > 0)
          {
            lock (SessionTrustedSites)
            {
              SessionTrustedSites.Add(site);
            }
          }
          break;
        default:
          outcome = "deny";
          ToolCallRejected?.Invoke(request);
          var canPrompt = ApprovalPrompt is not null;
          message = DescribeRejection?.Invoke(request, canPrompt);
          this.Approval.RecordDenial(new DeniedAction(DateTimeOffset.Now, tool, request.Summary, canPrompt ? "user" : "no-prompt", canPrompt ? "you said no" : "nobody could be asked"));
          break;
      }
    }

    // The turn's run id and token take precedence over the runner's. Without both nothing is
    // posted, though the approval id is already marked as answered.
    if ((turn.RunId ?? RunId) is { } runId && (turn.RunToken ?? RunToken) is { } runToken)
    {
      await this.TurnClient.PostApprovalAsync(runId, runToken, approvalId, outcome, message, ct).ConfigureAwait(false);
    }
  }

  /// <summary>Whether a call's tool may run under the allowed and disallowed tool lists. A qualified name (server__tool) also matches its server's name, and ask_user_question also matches AskUserQuestion.</summary>
  private bool IsToolPermitted(string toolName)
  {
    // A qualified name matches a listed server name by the part before its first "__". For
    // example, "github__create_issue" matches an entry "github".
    static bool Matches(IReadOnlyCollection<string> names, string name)
    {
      // Computed only once, outside it, rather than once per name listed.
      string? server = name.Contains("__", StringComparison.Ordinal)
        ? name[..name.IndexOf("__", StringComparison.Ordinal)]
        : null;
      return names.Any(n =>
        string.Equals(n, name, StringComparison.OrdinalIgnoreCase) ||
        (server is not null && string.Equals(n, server, StringComparison.OrdinalIgnoreCase)) ||
        (name == "ask_user_question" && string.Equals(n, "AskUserQuestion", StringComparison.OrdinalIgnoreCase)));
    }
    // A call with no tool name is never permitted.
    if (string.IsNullOrEmpty(toolName))
    {
      return false;
    }

    // A nonempty allow list admits only the tools it matches. The disallow list is checked
    // afterwards, so a tool on both lists is refused.
    if (AllowedTools is { Count: > 0 } allowed && !Matches(allowed, toolName))
    {
      return false;
    }

    if (EffectiveDisallowedTools is { Count: > 0 } disallowed && Matches(disallowed, toolName))
    {
      return false;
    }

    return true;
  }

  /// <summary>Finds one of the account's custom personas by name, ignoring case.</summary>
  private Persona? FindCustomPersona(string name) =>
    string.IsNullOrWhiteSpace(name) ? null : (this.CustomPersonas ?? [])
      .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

  /// <summary>
  /// Spots a turn aimed at one of this account's own custom personas, naming it at the start as "@Name ". <paramref name="remainder"/> is what is left once that leading mention
  /// is taken off (empty for a mention with nothing after it).
  /// </summary>
  private bool TryParseCustomPersonaPrefix(string input, out Persona? persona, out string remainder)
  {
    persona = null;
    remainder = input;
    // Without custom personas, or without a leading '@', the input is left as it is.
    if (this.CustomPersonas is null || string.IsNullOrWhiteSpace(input) || input[0] != '@')
    {
      return false;
    }

    // The name ends at the first space character only. "@Reviewer  fix it" gives the name
    // "Reviewer" and the remainder "fix it", and "@Reviewer" alone gives an empty remainder.
    var space = input.IndexOf(' ');
    var nameText = (space < 0 ? input : input[..space])[1..];
    var match = this.FindCustomPersona(nameText);
    if (match is null)
    {
      return false;
    }

    persona = match;
    remainder = space < 0 ? "" : input[(space + 1)..].Trim();
    return true;
  }

  /// <summary>
  /// The account's per-persona model choices that the policy allows; the notice for each refused choice is shown once. Null when none are left.
  /// </summary>
  private Dictionary<string, string>? AllowedPersonaModels(ModelPolicy policy)
  {
    if (this.PersonaModels is not { Count: > 0 } personaModels)
    {
      return null;
    }

    // With no restriction, the account's own dictionary is returned, not a filtered copy.
    if (!policy.IsRestricted)
    {
      return personaModels;
    }

    List<string> rejected = [];
    var filtered = policy.FilterPersonaModels(personaModels, rejected);
    foreach (var notice in rejected)
    {
      // A notice already shown by this runner is not shown again.
      if (this._modelNotices.Add(notice))
      {
        this.Notice?.Invoke(notice);
      }
    }

    return filtered is { Count: > 0 } ? filtered : null;
  }

  /// <summary>
  /// This account's own custom personas, as sent to the server with each run. Null with nothing to send.
  /// </summary>
  private IReadOnlyList<RunPersona>? BuildCustomPersonaPayload()
  {
    if ((this.CustomPersonas?.Count ?? 0) == 0)
    {
      return null;
    }

    return [.. this.CustomPersonas!.Select(p => new RunPersona
    {
      Name = p.Name,
      Description = p.Description,
      SystemPrompt = p.SystemPrompt,
      AllowedTools = p.AllowedTools is { Count: > 0 } ? [.. p.AllowedTools] : null,
    })];
  }

  /// <summary>A tool spec's name.</summary>
  private static string GetToolSpecName(object? tool) => ToolSpec.NameOf(tool);

  /// <summary>
  /// Prepends the context a prompt's mentions ask for — the workspace's files and the current diagnostics, from the remote environment when there is one — to the prompt, with a divider between; otherwise just the prompt text itself.
  /// </summary>
  private async Task<string> AttachMentionContextAsync(DetectedMentions mentions, string cleanedPrompt, CancellationToken ct)
  {
    List<string> blocks = [];
    if (mentions.MentionWorkspace)
    {
      // A remote environment is listed through that environment. Both branches assume
      // WorkspaceRoot is set whenever workspace is mentioned.
      if (this.WorkspaceEnvironment is { } remote)
      {
        var listing = await RemoteFileTools.ListFilesAsync(remote, this.WorkspaceRoot!, null, ct).ConfigureAwait(false);
        blocks.Add($"Workspace ({remote.DisplayName}) files:\n{listing}");
      }
      else if (mentions.MentionWorkspace)
      {
        var solution = WorkspaceGraphTools.GetSolution(this.WorkspaceRoot!);
        var listing = FileTools.ListFiles(this.WorkspaceRoot!, null);
        blocks.Add($"Workspace overview:\n{solution}\n\nTop-level files:\n{listing}");
      }
    }

    if (mentions.MentionProblems)
    {
      // Diagnostics are gathered only locally. For a remote environment the prompt gets a note
      // instead.
      if (this.WorkspaceEnvironment is not null)
      {
        blocks.Add($"Current diagnostics: not available in {this.WorkspaceEnvironment.DisplayName}; run the project's build with run_command.");
      }
      else if (mentions.MentionProblems)
      {
        var diagnostics = await DiagnosticsTool.GetDiagnosticsAsync(this.WorkspaceRoot!, null, ct, null).ConfigureAwait(false);
        blocks.Add($"Current diagnostics:\n{diagnostics}");
      }
    }

    // A prompt that was only mentions still gets a body, so the context is not sent alone.
    var body = cleanedPrompt.Length > 0 ? cleanedPrompt : "Please review the attached context.";
    // With blocks A and B the result is "A\n\n---\n\nB\n\n---\n\nbody".
    return blocks.Count == 0 ? body : string.Join("\n\n---\n\n", blocks) + "\n\n---\n\n" + body;
  }

  private async Task HandleEventAsync(RunEvent evt, TurnState turn, CancellationToken ct)
  {
    string? Str(string name) =>
      evt.Payload.ValueKind == JsonValueKind.Object && evt.Payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    bool Bool(string name) =>
      evt.Payload.ValueKind == JsonValueKind.Object && evt.Payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
    long Long(string name) =>
      evt.Payload.ValueKind == JsonValueKind.Object && evt.Payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : 0;
    decimal? Dec(string name) =>
      evt.Payload.ValueKind == JsonValueKind.Object && evt.Payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var amount) ? amount : null;

    // Every event reaches these observers, including those of a detached turn.
    this.RawEvent?.Invoke(evt);
    this.Tasks.Observe(evt);
    // A detached turn's events go only to the detached handler and skip everything below.
    if (turn.Detached)
    {
      await this.HandleDetachedEventAsync(evt, turn, ct).ConfigureAwait(false);
      return;
    }

    switch (evt.Kind)
    {
      case "assistant-start":
        // Any reasoning gathered so far is handed over before new assistant text appears.
        this.FinishThinking(turn);
        if (Str("id") is { } startedId)
        {
          var startedAgent = Str("agentName");
          // Deltas for a bubble id recorded here are shown. Deltas for an id never started, or
          // already finished, are dropped.
          turn.BubbleAgentNames[startedId] = startedAgent;
          this.AssistantTextStarted?.Invoke(startedId, startedAgent, Str("parentToolCallId"));
        }

        break;

      case "assistant-delta":
        if (Str("id") is { } deltaId && Str("textDelta") is { Length: > 0 } delta && turn.BubbleAgentNames.TryGetValue(deltaId, out var deltaAgent))
        {
          this.AssistantTextDelta?.Invoke(new(deltaId, deltaAgent, delta));
        }
        break;

      case "assistant-done":
        var doneId = Str("id");
        var finalText = Str("finalText") ?? "";

        // Prefer id lookup — each assistant instance's bubble finalises with its own
        // agent name, so a parallel teammate's done event doesn't rewrite what the lead
        // (or the main loop) is showing.
        string? doneAgent = null;
        // Removing the entry ends the bubble, so late deltas for that id are ignored.
        if (doneId is not null && turn.BubbleAgentNames.Remove(doneId, out var tracked))
        {
          doneAgent = tracked;
        }

        doneAgent ??= Str("agentName");

        // Keep only the top-level agent's text for the returned reply: teammate output
        // is already visible in its own card.
        if (doneAgent is null)
        {
          turn.TopLevelAssistantText.Clear();
          turn.TopLevelAssistantText.Append(finalText);
        }

        this.AssistantTextDone?.Invoke(new(doneId ?? "", doneAgent, finalText));
        break;

      case "run-started":
        if (RunProtocol.DescribeUnsupportedSchemaVersion(evt) is { } warning)
        {
          this.ProtocolWarning?.Invoke(warning);
        }
        this.ReadPreviewRunStarted(evt);
        break;

      case "iteration-limit-reached":
        turn.ReachedIterationLimit = true;
        this.IterationLimitReached?.Invoke();
        break;

      case "cost-limit-reached":
        this.CostLimitReached?.Invoke(Dec("spentUsd") ?? 0m, Dec("limitUsd"));
        break;

      case "cost-unknown":
        this.CostUnknown?.Invoke(Str("model"));
        break;

      case "tool-call-start":
        {
          this.FinishThinking(turn);
          var startId = Str("callId") ?? "";
          // A call this client carried out itself is already on screen and is not shown again.
          if (turn.ClientHandledCallIds.Contains(startId))
          {
             // This client carried the call out itself and already shows it.
             break;
          }
          // This record lets the matching done event complete the card shown here.
          turn.ServerStartedCallIds.Add(startId);
          var toolName = Str("name") ?? "";
          var args = Str("argumentsJson") ?? "{}";
          var description = ToolExecutor.DescribeCall(toolName, args);
          this.ToolCallStarted?.Invoke(new(startId, toolName, args, description) { AgentName = Str("agentName"), ParentCallId = Str("parentToolCallId") });
          break;
        }

      case "tool-call-done":
        {
          var doneCallId = Str("callId") ?? "";
          var refusedUrl = McpToolPacks.RequestAccessUrl(Str("requestAccessUrl"));
          // A refusal link takes precedence over the background flag, which takes precedence over
          // the error flag.
          if (turn.ServerStartedCallIds.Remove(doneCallId))
          {
             this.ToolCallCompleted?.Invoke(refusedUrl is not null ? RefusedByToolPacks(doneCallId, refusedUrl) : Bool("background") ? new ToolCallCompletedEvent(doneCallId, false, null, "Running in background", null, false, null) : new ToolCallCompletedEvent(doneCallId, Bool("isError"), null, null, null, false, null));
             break;
          }
          // A refused call never started on screen is shown once as started and then completed.
          // The Add keeps a repeat from showing it twice.
          if (refusedUrl is null || !turn.ClientHandledCallIds.Add(doneCallId))
          {
             // Not refused, or a call this client already knows of.
             break;
          }
          var refusedName = this.RefusedToolName(refusedUrl);
          this.ToolCallStarted?.Invoke(new(doneCallId, refusedName, "{}", ToolExecutor.DescribeCall(refusedName, "{}")));
          this.ToolCallCompleted?.Invoke(RefusedByToolPacks(doneCallId, refusedUrl));
          break;
        }

      case "tool-call-request":
        {
          this.FinishThinking(turn);

          // A delegated task's own tool calls run in the background lane.
          if (this.Tasks.TaskOf(Str("parentToolCallId"), null) is not null)
          {
            RunInLane(this.RunTaskCallAsync(evt.Payload, turn, ct));
            break;
          }

          await this.ExecuteRequestedToolCallAsync(evt.Payload, turn, ct).ConfigureAwait(false);
          break;
        }

      case "background-task-started":
      case "background-task-done":
      case "background-task-delivered":
        await this.HandleBackgroundTaskEventAsync(evt, turn, ct).ConfigureAwait(false);
        break;

      case "turn-done":
        if (turn.RunId is { } run)
        {
          this.Tasks.ForegroundEnded(run);
        }
        // A missing count reads as 0, so the turn stays attached. TrySetResult tolerates a second
        // turn-done.
        if (Long("backgroundTasks") > 0 && turn.RunId is not null)
        {
          // Work is still running on the server in the background: the pipeline may move on to the next turn.
          turn.Detached = true;
          turn.ForegroundDone.TrySetResult();
        }

        break;

      case "approval-request":
        await this.AnswerApprovalRequestAsync(evt.Payload, turn, ct).ConfigureAwait(false);
        break;

      case "openable-urls":
        // Entries that are not strings are skipped.
        if (evt.Payload.ValueKind == JsonValueKind.Object && evt.Payload.TryGetProperty("urls", out var urlsEl) && urlsEl.ValueKind == JsonValueKind.Array)
        {
          this.RememberOpenableUrls(urlsEl.EnumerateArray()
            .Where(u => u.ValueKind == JsonValueKind.String)
            .Select(u => u.GetString()!));
        }
        break;

      case "usage":
        var usage = new TokenUsage
        {
          PromptTokens = Long("promptTokens"),
          CompletionTokens = Long("completionTokens"),
          TotalTokens = Long("promptTokens") + Long("completionTokens"),
          CostUsd = evt.Payload.ValueKind == JsonValueKind.Object && evt.Payload.TryGetProperty("costUsd", out var costEl) && costEl.ValueKind == JsonValueKind.Number ? costEl.GetDouble() : null,
          Plan = Str("plan"),
          PlanName = Str("planName"),
          PlanValueUsd = evt.Payload.ValueKind == JsonValueKind.Object && evt.Payload.TryGetProperty("planValueUsd", out var valueEl) && valueEl.ValueKind == JsonValueKind.Number ? valueEl.GetDouble() : null
        };
        // Only the top-level agent's usage updates the remembered plan for the model.
        if (usage.Plan is { } usedPlan && string.IsNullOrEmpty(Str("agentName")))
        {
          ModelCatalogClient.RememberPlan(Model, usedPlan, usage.PlanName);
        }
        // Usage accumulates across every usage event of the turn, teammates included.
        turn.Usage = turn.Usage is null ? usage : turn.Usage + usage;
        this.UsageUpdated?.Invoke(turn.Usage);
        // Only a top-level round's own prompt size says anything about how full the conversation's context
        // window now is — a delegated teammate's, or anything else attributed below the lead, has its own
        // small prompt and says nothing about the conversation as a whole, so each frame is attributed by
        // its own "agentName" rather than just taken from whichever one arrived last.
        if (string.IsNullOrEmpty(Str("agentName")) && usage.PromptTokens > 0)
        {
          this.LastContextTokens = usage.PromptTokens;
          this.ContextTokensUpdated?.Invoke(usage.PromptTokens);
        }
        break;

      case "notice":
        if (Str("message") is { Length: > 0 } noticeText)
        {
          this.Notice?.Invoke(noticeText);
        }
        break;

      case "turn-error":
        throw RunErrorException.From(evt.Payload, Str("message")) ?? new InvalidOperationException(Str("message") ?? "The turn failed.");
      case "run-error":
        throw RunErrorException.From(evt.Payload, Str("message")) ?? new InvalidOperationException(Str("message") ?? "The agent run failed unexpectedly.");
      case "run-cancelled":
        // A cancelled run surfaces as an ordinary cancellation, the same as stopping locally.
        throw new OperationCanceledException("Stopped.");

      case "thinking-start":
        // Reasoning not yet handed over is dropped here without being shown as done.
        turn.ThinkingStartedUtc = DateTime.UtcNow;
        turn.Reasoning.Clear();
        break;

      case "reasoning-delta":
        {
          var chunk = Str("textDelta");
          if (string.IsNullOrEmpty(chunk))
          {
            break;
          }

          turn.Reasoning.Append(chunk);
          this.ReasoningDelta?.Invoke(chunk);
          break;
        }

      case "thinking-end":
        this.FinishThinking(turn);
        // FinishThinking restarts the timer, so it is cleared here to keep the next pass from
        // timing from this point.
        turn.ThinkingStartedUtc = null;
        break;
    }
  }

  /// <summary>
  /// Hands over the reasoning gathered for the current pass with how long it took, clears it, and starts timing the next one. Nothing to do when there is no reasoning.
  /// </summary>
  private void FinishThinking(TurnState turn)
  {
    if (turn.Reasoning.Length == 0)
    {
      return;
    }

    // With no recorded start the duration is zero.
    this.ThinkingDone?.Invoke(turn.Reasoning.ToString(), DateTime.UtcNow - (turn.ThinkingStartedUtc ?? DateTime.UtcNow));
    turn.Reasoning.Clear();
    turn.ThinkingStartedUtc = DateTime.UtcNow;
  }

  /// <summary>
  /// A call outcome marked as refused by the organization's tool packs, with the link for requesting access.
  /// </summary>
  private static ToolCallCompletedEvent RefusedByToolPacks(string callId, string requestAccessUrl) =>
    new(callId, true, null, "Not allowed by your organization", null, true, requestAccessUrl);

  /// <summary>
  /// The tool named by a request-access URL's "server" and "tool" parameters: qualified through the MCP bridge when both are there, the tool's own name when there is no server, and "mcp_tool" when there is no tool.
  /// </summary>
  private string RefusedToolName(string requestAccessUrl)
  {
    string? server = null, tool = null;
    foreach (var part in new Uri(requestAccessUrl).Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
    {
      var eq = part.IndexOf('=');
      if (eq < 0) continue;
      // '+' becomes a space before unescaping, as in form encoding, so "tool=read+file" gives
      // "read file" while "%2B" stays '+'. A repeated key keeps its last value.
      var value = Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' '));
      switch (part[..eq])
      {
        case "server": server = value; break;
        case "tool": tool = value; break;
      }
    }

    if (string.IsNullOrEmpty(tool)) return "mcp_tool";
    if (string.IsNullOrEmpty(server)) return tool;
    // Without the bridge, or when it returns no name, the name is written as "server__tool".
    return this.Mcp?.QualifiedNameFor(server, tool) ?? $"{server}__{tool}";
  }

  /// <summary>Runs a tool under the file's write lock when it touches a file, otherwise directly.</summary>
  private static async Task<string> ExecuteWithFileLockAsync(string? fullPath, Func<Task<string>> run, CancellationToken ct)
  {
    if (fullPath is null)
    {
      // A call that touches no file runs without any lock.
      return await run().ConfigureAwait(false);
    }

    // The lock is released when the using ends, even if the tool throws.
    using (await FileWriteLocks.AcquireAsync(fullPath, ct).ConfigureAwait(false))
    {
      return await run().ConfigureAwait(false);
    }
  }

  /// <summary>The workspace file a call reads or writes — a file tool's path, or the file a simple read command prints — resolved safely under the workspace root; null when there is none or it falls outside.</summary>
  internal string? TouchedFile(string name, string argsJson)
  {
    string? path = null;
    if (name is "read_file" or "write_file" or "patch_file")
    {
      path = ApprovalService.ExtractStringArg(argsJson, "path");
    }
    else if (name == "run_command")
    {
      var command = ApprovalService.ExtractStringArg(argsJson, "command");
      if (command is not null)
      {
        var words = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length >= 2 && (words[0] is "cat" or "head" or "Get-Content" or "type"))
        {
          // The last word after the command that is not an option is taken as the path, with
          // quotes trimmed. "head -n 20 src/a.cs" gives "src/a.cs".
          path = words.Skip(1).LastOrDefault(w => !w.StartsWith('-'))?.Trim('"', '\'');
        }

        var workingDirectory = ApprovalService.ExtractStringArg(argsJson, "working_directory");
        // A relative path is taken relative to the command's working directory.
        if (path is not null && !string.IsNullOrWhiteSpace(workingDirectory) && !Path.IsPathRooted(path))
        {
          path = Path.Combine(workingDirectory, path);
        }
      }
    }

    if (string.IsNullOrWhiteSpace(path))
    {
      return null;
    }

    // Any failure to resolve the path inside the workspace gives null, and the call then runs
    // without a file lock.
    try
    {
      return PathSafety.ResolveSafePath(WorkspaceRoot, path);
    }
    catch
    {
      return null;
    }
  }
}
