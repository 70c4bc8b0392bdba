using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Symmetric-enough helper for storing small secrets at rest. Uses DPAPI (CurrentUser scope)
/// so a copy of a saved credentials file is unusable on another machine / by another
/// Windows user account. The protected blob is opaque bytes — callers persist them as-is.
/// </summary>
public static class DataProtection
{
    /// <summary>
    /// ProtectedData works only on Windows; elsewhere it throws PlatformNotSupportedException.
    /// </summary>
    public static byte[] Protect(byte[] plainBytes)
    {
        return ProtectWindows(plainBytes);
    }

    /// <summary>
    /// Succeeds only for the same Windows user account that protected the data. Otherwise
    /// ProtectedData throws CryptographicException.
    /// </summary>
    public static byte[] Unprotect(byte[] protectedBytes)
    {
        return UnprotectWindows(protectedBytes);
    }

    [SupportedOSPlatform("windows")]
    private static byte[] ProtectWindows(byte[] plainBytes)
        => ProtectedData.Protect(plainBytes, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);

    [SupportedOSPlatform("windows")]
    private static byte[] UnprotectWindows(byte[] protectedBytes)
        => ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);

    public static void TrySetOwnerOnlyPermissions(string path)
    {
    }
}
