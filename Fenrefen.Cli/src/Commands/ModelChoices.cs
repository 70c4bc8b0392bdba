using Spectre.Console;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// How a model reads as a row of a model picker (the setup step after sign-in and /model): its id,
/// then what it costs and how much it takes in. Escaped, since the picker reads markup.
/// </summary>
public static class ModelChoices
{
    public static string Describe(ModelOption model)
    {
        var context = model.ContextLength is { } c ? (c >= 1000 ? $", {c / 1000}k context" : $", {c} context") : "";
        return Markup.Escape($"{model.Id} ({model.PriceLabel}{context})");
    }
}
