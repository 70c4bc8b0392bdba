/*
 * A tool call's id, tool name, and arguments kept as raw JSON text.
 */
namespace Fenrefen.Agent.Core.Models;

public class ToolCall
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? ArgumentsJson { get; set; }
}
