using System.Runtime.InteropServices;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// The wire-form platform for a client-notices request: the client's OS, then the CPU architecture,
/// as reported by the runtime.
/// </summary>
public static class ClientPlatform
{
    public static string Name()
    {
        var os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

        // Any other architecture uses its lowercased enum name, for example "linux-arm".
        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            var other => other.ToString().ToLowerInvariant(),
        };

        return $"{os}-{arch}";
    }
}
