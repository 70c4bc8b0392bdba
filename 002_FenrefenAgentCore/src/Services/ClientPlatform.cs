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
        // Only the architecture comes from the runtime; the OS part is always "windows".
        const string os = "windows";

        // Any other architecture uses its lowercased enum name, for example "windows-arm".
        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            var other => other.ToString().ToLowerInvariant(),
        };

        return $"{os}-{arch}";
    }
}
