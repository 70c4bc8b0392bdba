/*
 * Recognizes a PowerShell shell by its executable's file name, "pwsh" or "powershell", ignoring
 * folder, extension and case.
 */
namespace Fenrefen.Agent.Core.Tools;

public static class PowerShellOutput
{
    public static bool IsPowerShell(string shell)
    {
        string name = Path.GetFileNameWithoutExtension(shell);
        return name.Equals("pwsh", StringComparison.OrdinalIgnoreCase)
            || name.Equals("powershell", StringComparison.OrdinalIgnoreCase);
    }
}
