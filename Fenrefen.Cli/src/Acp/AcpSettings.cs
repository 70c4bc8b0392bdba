using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Acp;

/// <summary>
/// A thread's settings as an editor draws them: the approval modes (ACP <c>modes</c>) and the config options
/// (<c>configOptions</c>: mode, model, reasoning level, web search).
/// </summary>
internal static class AcpSettings
{
    /// <summary>What the options are drawn from. <paramref name="BooleanOptions"/>: the editor takes
    /// <c>type: "boolean"</c> options (clientCapabilities.session.configOptions.boolean); otherwise on/off is a select.</summary>
    public sealed record State(ApprovalMode Mode, string Model, IReadOnlyList<ModelOption> Catalog, string? ReasoningEffort,
        bool WebSearch, bool BooleanOptions);

    private static readonly (ApprovalMode Mode, string Name, string Description)[] Modes =
    [
        (ApprovalMode.Interactive, "Ask", "Asks before editing files or running commands"),
        (ApprovalMode.Bypass, "Accept edits", "Edits files without asking; still asks before commands and MCP tools"),
        (ApprovalMode.Autopilot, "Autopilot", "Runs without asking, except what stays refused"),
    ];

    public static JsonObject ModeState(ApprovalMode mode) => new()
    {
        ["currentModeId"] = mode.ToConfigString(),
        ["availableModes"] = new JsonArray(Modes.Select(m => (JsonNode)new JsonObject
        {
            ["id"] = m.Mode.ToConfigString(),
            ["name"] = m.Name,
            ["description"] = m.Description,
        }).ToArray()),
    };

    public static JsonArray Options(State state)
    {
        var options = new JsonArray
        {
            Select("mode", "Mode", "mode", state.Mode.ToConfigString(),
                Modes.Select(m => (m.Mode.ToConfigString(), m.Name, (string?)m.Description))),
        };

        // The model in use is offered even when the catalog doesn't list it, so the select shows what's running.
        var models = state.Catalog.Select(m => (m.Id, m.DisplayName ?? m.Id, (string?)m.ProviderName)).ToList();
        if (ModelOf(state) is null) models.Insert(0, (state.Model, state.Model, null));
        options.Add(Select("model", "Model", "model", ModelOf(state)?.Id ?? state.Model, models));

        if (ModelOf(state) is { ReasoningLevels.Count: > 0 } model)
        {
            options.Add(Select("reasoning", "Reasoning", "thought_level", state.ReasoningEffort ?? "default",
                new[] { ("default", "Default", (string?)"The model's own level") }.Concat(model.ReasoningLevels.Select(l => (l, l, (string?)null)))));
        }

        options.Add(state.BooleanOptions
            ? new JsonObject { ["id"] = "web_search", ["name"] = "Web search", ["type"] = "boolean", ["currentValue"] = state.WebSearch }
            : Select("web_search", "Web search", null, state.WebSearch ? "on" : "off", [("on", "On", null), ("off", "Off", null)]));
        return options;
    }

    /// <summary>The catalog's entry for the model in use, or null when the catalog doesn't list it.</summary>
    public static ModelOption? ModelOf(State state) =>
        state.Catalog.FirstOrDefault(m => string.Equals(m.Id, state.Model, StringComparison.OrdinalIgnoreCase));

    private static JsonObject Select(string id, string name, string? category, string current,
        IEnumerable<(string Value, string Name, string? Description)> choices)
    {
        var select = new JsonObject { ["id"] = id, ["name"] = name };
        if (category is not null) select["category"] = category;
        select["type"] = "select";
        select["currentValue"] = current;
        select["options"] = new JsonArray(choices.Select(c =>
        {
            var option = new JsonObject { ["value"] = c.Value, ["name"] = c.Name };
            if (c.Description is not null) option["description"] = c.Description;
            return (JsonNode)option;
        }).ToArray());
        return select;
    }
}
