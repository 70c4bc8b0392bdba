/*
 * A to-do entry as JSON: its text, and its status written as the enum member's name.
 */
using System.Text.Json.Serialization;

namespace Fenrefen.Agent.Core.Models;

public sealed class TodoItem
{
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("status"), JsonConverter(typeof(JsonStringEnumConverter<TodoStatus>))]
    public TodoStatus Status { get; set; }
}
