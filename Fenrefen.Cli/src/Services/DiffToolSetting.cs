using System.Text.Json;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Services;

/// <summary>
/// The <c>diffTool</c> settings key (<c>'terminal' | 'auto'</c>), read at apply time from the settings
/// files, e.g.:
/// <code>
/// &lt;config&gt;/settings.json
/// {
///   "diffTool": "terminal"   // force the in-terminal preview (default "auto" = IDE review first)
/// }
/// </code>
/// </summary>
internal static class DiffToolSetting
{
    /// <summary>Is <c>diffTool</c> set to <c>'terminal'</c>? Any other value (and the absent default) is
    /// <c>'auto'</c>.</summary>
    public static bool InTerminal()
    {
        string? tool = null;
        // Missing/unparseable root documents are skipped, not thrown. Non-string values are ignored per
        // file — the last valid wins, so a later invalid value can't erase an earlier valid one
        foreach (var file in OutputStyles.SettingsFiles(null, null))
        {
            // Item1 is the parsed root. A root that isn't a JSON object is passed over.
            if (SettingsScopes.ReadRoot(file).Item1 is { ValueKind: JsonValueKind.Object } root
                && root.TryGetProperty("diffTool", out var dt) && dt.ValueKind == JsonValueKind.String)
            { tool = dt.GetString(); }
        }
        // Null, meaning no file set a string, gives false. Case is ignored, so "Terminal" also
        // selects the terminal preview.
        return string.Equals(tool, "terminal", StringComparison.OrdinalIgnoreCase);
    }
}
