/*
 * Builds the JSON schemas for the dev-server tools and for the website pane's browser tools. Each
 * spec comes from ToolSpec.Create, which takes a tool name, a description, a property map and, for
 * some tools, a list of required property names. Each property's schema is a small dictionary made
 * by the file-local P helpers, holding a JSON type and a description. None of the four dev-server
 * specs marks an argument as required. Among the browser specs, only navigate, find, type,
 * press_key and evaluate require one.
 */
namespace Fenrefen.Agent.Core.Tools.Preview;

/// <summary>The dev-server tools, each naming the arguments <see cref="PreviewToolset.ExecuteAsync"/> reads.</summary>
public static class PreviewTools
{
    /// <summary>
    /// "name" is left off the required list, so a project with a single launch configuration can
    /// call preview_start with no arguments at all.
    /// </summary>
    public static ToolSpec Start { get; } = ToolSpec.Create("preview_start",
        "Start one of the project's dev servers from .agent/launch.json and wait until it listens; answers its address. A server already running is left as it is.",
        new() { ["name"] = P.Str("The configuration's name; may be left out when there is only one.") });

    /// <summary>
    /// Leaving out the name is the stop-everything case, so it can't be required here.
    /// </summary>
    public static ToolSpec Stop { get; } = ToolSpec.Create("preview_stop",
        "Stop a dev server (every one when no name is given), with everything it started.",
        new() { ["name"] = P.Str("The server's name.") });

    public static ToolSpec Logs { get; } = ToolSpec.Create("preview_logs",
        "Read what a dev server printed: its last lines, or only those with a search text.",
        new() { ["name"] = P.Str("The server's name; every server's when left out."), ["lines"] = P.Int("How many lines at most. Default 100."), ["search"] = P.Str("Only lines containing this.") });

    /// <summary>
    /// The empty property map gives an object schema with no properties, because the list takes no
    /// arguments.
    /// </summary>
    public static ToolSpec List { get; } = ToolSpec.Create("preview_list",
        "List the dev servers started in this session: state, address and process.", new());
}

/// <summary>The website pane's tools, offered only where a host has a pane.</summary>
public static class PreviewBrowserTools
{
    /// <summary>
    /// Eleven specs, typed as object, in one collection expression. browser_click has no required
    /// list because it takes either a ref or an x/y pair. With neither, its summary falls back to
    /// "an element".
    /// </summary>
    public static IReadOnlyList<object> All { get; } =
    [
        ToolSpec.Create("browser_navigate", "Open a page in the pane (an http(s) address), or go back or forward.",
            new() { ["url"] = P.Str("The address, or \"back\" / \"forward\".") }, ["url"]),
        ToolSpec.Create("browser_screenshot", "Take a screenshot of the page in the pane.", new()),
        ToolSpec.Create("browser_read_page", "Read the page: its content and elements with refs, or only its interactive elements.",
            new() { ["filter"] = P.Str("\"interactive\" for only the interactive elements."), ["ref"] = P.Str("Only the part under this ref."), ["max_chars"] = P.Int("At most this much text. Default 20000.") }),
        ToolSpec.Create("browser_find", "Find elements by a description; answers their refs.",
            new() { ["query"] = P.Str("What to find, e.g. \"the sign-in button\".") }, ["query"]),
        ToolSpec.Create("browser_click", "Click an element by ref, or a point of the latest screenshot.",
            new() { ["ref"] = P.Str("The element's ref."), ["x"] = P.Num("x in the screenshot's pixels."), ["y"] = P.Num("y in the screenshot's pixels."), ["double"] = P.Bool("A double click.") }),
        ToolSpec.Create("browser_type", "Type text into a field.",
            new() { ["ref"] = P.Str("The field's ref; the focused field when left out."), ["text"] = P.Str("What to type."), ["clear"] = P.Bool("Empty the field first.") }, ["text"]),
        ToolSpec.Create("browser_press_key", "Press keys, e.g. Enter, Tab or Control+a.",
            new() { ["keys"] = P.Str("The keys."), ["repeat"] = P.Int("How many times. Default 1.") }, ["keys"]),
        ToolSpec.Create("browser_console", "Read the browser console.",
            new() { ["errors_only"] = P.Bool("Only errors."), ["search"] = P.Str("Only entries with this text."), ["limit"] = P.Int("At most this many. Default 50."), ["clear"] = P.Bool("Empty it after reading.") }),
        ToolSpec.Create("browser_network", "Read the network requests the page made.",
            new() { ["search"] = P.Str("Only addresses with this text."), ["failed_only"] = P.Bool("Only failed ones."), ["limit"] = P.Int("At most this many. Default 50.") }),
        ToolSpec.Create("browser_resize", "Change the pane's size or colour scheme.",
            new() { ["preset"] = P.Str("mobile, tablet or desktop."), ["width"] = P.Int("Width in CSS pixels."), ["height"] = P.Int("Height in CSS pixels."), ["color_scheme"] = P.Str("light, dark or none.") }),
        ToolSpec.Create("browser_evaluate", "Evaluate a JavaScript expression in the page; answers its value.",
            new() { ["expression"] = P.Str("The expression.") }, ["expression"]),
    ];
}

/// <summary>Property schemas for the preview specs.</summary>
file static class P
{
    /// <summary>
    /// Each call builds a new dictionary, so no two properties or specs share one mutable schema
    /// object.
    /// </summary>
    public static Dictionary<string, object> Str(string description) => new() { ["type"] = "string", ["description"] = description };
    public static Dictionary<string, object> Int(string description) => new() { ["type"] = "integer", ["description"] = description };
    /// <summary>
    /// "number" allows fractions, unlike Int's "integer". Click coordinates use this because they
    /// are measured in the screenshot's pixels.
    /// </summary>
    public static Dictionary<string, object> Num(string description) => new() { ["type"] = "number", ["description"] = description };
    public static Dictionary<string, object> Bool(string description) => new() { ["type"] = "boolean", ["description"] = description };
}
