using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenrefen.Cli.Runner.Wire;

/// <summary>
/// Serializer settings shared by everything that reads or writes the runner's wire format.
/// </summary>
public sealed class RunnerWireJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, and null properties are left
    /// out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
