namespace Fenrefen.Agent.Core.Models;

/// <summary>
/// One chat turn. Which of the optional fields are set depends on Role.
/// </summary>
public class AgentMessage
{
    /// <summary>One of "system", "user", "assistant", "tool".</summary>
    public string Role { get; set; } = "user";
    public string? Content { get; set; }
    /// <summary>Present only in assistant messages that requested tool use.</summary>
    public List<ToolCall>? ToolCalls { get; set; }
    /// <summary>Ties a "tool"-role message back to the ToolCall.Id it answers.</summary>
    public string? ToolCallId { get; set; }
    /// <summary>
    /// Travels alongside ToolCallId on "tool"-role turns. It is not used to match a result to its
    /// call.
    /// </summary>
    public string? ToolName { get; set; }
    /// <summary>
    /// Attached images -- each an inline ``data:image/...;base64,`` URL.  A LIST rather than a single URL, so that several images can go
    /// with one turn.  Present only on a turn the user attached them to.
    /// </summary>
    public List<string>? ImageDataUrls { get; set; }
}
