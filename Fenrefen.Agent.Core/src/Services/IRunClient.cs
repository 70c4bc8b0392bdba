using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Transport contract for running agent turns. Implementations stream a turn's events back to the
/// caller and take tool results, acknowledgements and other replies for the run.
/// </summary>
public interface IRunClient
{
    /// <summary>
    /// Streams one agent turn, reporting progress through the <paramref name="onEvent"/> handler.
    /// </summary>
    public Task RunAgentTurnAsync(
        string mode,
        string persona,
        string model,
        IEnumerable<AgentMessage> history,
        AgentMessage userMessage,
        List<object> toolManifest,
        RunWorkspaceContext workspaceContext,
        Dictionary<string, string> personaModels,
        IReadOnlyList<RunPersona> customPersonas,
        RunClient.RunPrefs prefs,
        Func<RunEvent, Task> onEvent,
        Action<StartedRun> onRunCreated,
        CancellationToken cancellationToken,
        RunWebAccess webAccess = null,
        Dictionary<string, string> mcpServerSlugs = null,
        RunPlaybook playbook = null);

    /// <summary>Returns the result of a tool call.</summary>
    public Task PostToolResultAsync(string runId, string runToken, string callId, string content, bool isError, CancellationToken cancellationToken);

    /// <summary>Acknowledges a tool call.</summary>
    public Task AckToolCallAsync(string runId, string runToken, string callId, CancellationToken cancellationToken);

    /// <summary>Cancels the run.</summary>
    public Task CancelRunAsync(string runId, string runToken);

    /// <summary>
    /// Like <see cref="AckToolCallAsync"/>, but returns whether the acknowledgement was accepted. The default
    /// acknowledges the call and returns <c>true</c>.
    /// </summary>
    public async Task<bool> TryAckToolCallAsync(string runId, string runToken, string callId, CancellationToken cancellationToken)
    {
        // The default cannot tell whether the acknowledgement was refused. Any exception from
        // AckToolCallAsync, including cancellation, reaches the caller instead of becoming false.
        // ConfigureAwait(false) keeps the continuation off the caller's synchronization context,
        // so a caller blocking on this task from a UI context does not wait on itself.
        await AckToolCallAsync(runId, runToken, callId, cancellationToken).ConfigureAwait(false);
        // This is reached only when the acknowledgement completed without throwing, so this
        // default never returns false. Implementations that can learn of a rejected
        // acknowledgement must override this method to report it.
        return true;
    }

    /// <summary>
    /// Extends the run's wait for the user's answer by <paramref name="minutes"/> minutes. The default performs nothing.
    /// </summary>
    public Task ExtendPromptWaitAsync(string runId, string runToken, string callId, int minutes, CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// Posts the user's decision for an approval request. The default throws <see cref="NotSupportedException"/>.
    /// </summary>
    public Task PostApprovalAsync(
        string runId,
        string runToken,
        string approvalId,
        string decision,
        string message,
        CancellationToken cancellationToken)
        => throw new NotSupportedException("This client doesn't answer approval requests.");

    /// <summary>
    /// Asks the run to stop a background task. The default throws <see cref="NotSupportedException"/>.
    /// </summary>
    public Task StopTaskAsync(string runId, string runToken, string taskId, CancellationToken cancellationToken)
        => throw new NotSupportedException("This client doesn't stop background tasks.");
}
