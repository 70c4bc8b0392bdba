namespace Fenrefen.Cli.Runner;

public interface IAgentAdapter
{
    string Name { get; }
    /// <summary>
    /// A null resumeSessionId means no earlier session is passed on.
    /// </summary>
    AgentInvocation Prepare(AgentContext context, string prompt, string? resumeSessionId);
    /// <summary>Inspect a stdout line; record session id / tool use / token counts in state. Emit events as needed.</summary>
    void OnLine(string line, AgentRunState state, Action<string, object?> emit);
}
