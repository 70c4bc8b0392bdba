using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// The OpenAI-compatible chat tool schema: <c>{"type":"function","function":{"name":...,
/// "description":...,"parameters":{"type":"object","properties":...,"required":[...]}}}</c>.
/// Tools taken from an MCP server (see <see cref="FromMcp"/>) carry their own schema,
/// in whatever shape the server gives.
/// </summary>
public sealed class ToolSpec
{
    /// <summary>
    /// This is get-only and always "function". System.Text.Json still writes get-only properties.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; } = "function";
    /// <summary>
    /// Name is ignored in the JSON so it isn't written twice; it is only a shortcut to
    /// Function.Name.
    /// </summary>
    [JsonIgnore]
    public string Name => Function.Name;
    [JsonPropertyName("function")]
    public ToolFunction Function { get; init; } = new();

    /// <summary>A tool with a flat schema, the shape all the built-in tools share.</summary>
    public static ToolSpec Create(string name, string description, Dictionary<string, object> properties, string[]? required = null) =>
        new()
        {
            Function = new ToolFunction
            {
                Name = name,
                Description = description,
                Parameters = new ToolParameters { Properties = properties, Required = required ?? Array.Empty<string>() }
            }
        };

    /// <summary>A tool taken from an MCP server, whose schema goes into the request as the server gave it.</summary>
    public static ToolSpec FromMcp(string qualifiedName, string description, JsonElement schema) =>
        new()
        {
            Function = new ToolFunction
            {
                Name = qualifiedName,
                Description = description,
                Parameters = schema.ValueKind != JsonValueKind.Undefined
                    ? schema
                    : new ToolParameters { Properties = new Dictionary<string, object>() }
            }
        };

    /// <summary>The tool's name, or "" when an object isn't a tool spec (so callers can filter on it).</summary>
    public static string NameOf(object? spec) => spec is ToolSpec t ? t.Name : "";
}

/// <summary>
/// The name, description and parameters of one tool, as sent in the request.
/// </summary>
public sealed class ToolFunction
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";
    [JsonPropertyName("description")]
    public string Description { get; init; } = "";
    /// <summary>
    /// Parameters is typed object so it can hold either ToolParameters or an MCP server's raw
    /// JsonElement. System.Text.Json writes an object-typed property by its runtime type. When
    /// null, the key is left out entirely.
    /// </summary>
    [JsonPropertyName("parameters")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Parameters { get; init; }
}

/// <summary>
/// The flat object schema of built-in tools. Required defaults to an empty array, so "required": []
/// is written rather than omitted.
/// </summary>
public sealed class ToolParameters
{
    [JsonPropertyName("type")]
    public string Type { get; } = "object";
    [JsonPropertyName("properties")]
    public object? Properties { get; init; } = new Dictionary<string, object>();
    [JsonPropertyName("required")]
    public string[] Required { get; init; } = Array.Empty<string>();
}
