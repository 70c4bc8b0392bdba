/*
 * Maps each ApprovalMode to its lowercase config name and parses such names back, ignoring case
 * and surrounding whitespace.
 */
namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Config names for ApprovalMode, and parsing them back.
/// </summary>
public static class ApprovalModeExtensions
{
    public static string ToConfigString(this ApprovalMode mode) => mode.ToString().ToLowerInvariant();

    public static bool TryParse(string? value, out ApprovalMode mode)
    {
        switch ((value ?? "").Trim().ToLowerInvariant())
        {
            case "interactive": mode = ApprovalMode.Interactive; return true;
            case "autopilot": mode = ApprovalMode.Autopilot; return true;
            case "bypass": mode = ApprovalMode.Bypass; return true;
            // Unknown, empty or null input returns false with mode set to Interactive, so a caller
            // that ignores the result still gets Interactive.
            default: mode = ApprovalMode.Interactive; return false;
        }
    }
}
