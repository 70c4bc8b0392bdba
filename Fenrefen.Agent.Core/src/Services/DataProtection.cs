using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Symmetric-enough helper for storing small secrets at rest. Uses DPAPI (CurrentUser scope)
/// so a copy of a saved credentials file is unusable on another machine / by another
/// Windows user account. The protected blob is opaque bytes — callers persist them as-is.
/// Elsewhere there is no DPAPI: the bytes are kept as they are, and the file holding them is
/// made readable and writable by its owner only (<see cref="TrySetOwnerOnlyPermissions"/>).
/// </summary>
public static class DataProtection
{
    /// <summary>
    /// DPAPI on Windows; elsewhere the bytes come back unchanged.
    /// </summary>
    public static byte[] Protect(byte[] plainBytes)
    {
        return OperatingSystem.IsWindows() ? ProtectWindows(plainBytes) : plainBytes;
    }

    /// <summary>
    /// Succeeds only for the same Windows user account that protected the data. Otherwise
    /// ProtectedData throws CryptographicException. Elsewhere the bytes come back unchanged.
    /// </summary>
    public static byte[] Unprotect(byte[] protectedBytes)
    {
        return OperatingSystem.IsWindows() ? UnprotectWindows(protectedBytes) : protectedBytes;
    }

    [SupportedOSPlatform("windows")]
    private static byte[] ProtectWindows(byte[] plainBytes)
        => ProtectedData.Protect(plainBytes, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);

    [SupportedOSPlatform("windows")]
    private static byte[] UnprotectWindows(byte[] protectedBytes)
        => ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);

    /// <summary>Off Windows, leaves the file readable and writable by its owner only (0600).</summary>
    public static void TrySetOwnerOnlyPermissions(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
