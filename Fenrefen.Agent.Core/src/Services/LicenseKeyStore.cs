using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// The licence key at rest: a DPAPI blob (<see cref="DataProtection"/>) over the trimmed key's UTF-8
/// bytes, written atomically to <c>license.dat</c> under <see cref="AgentPaths.RootDir"/>.
/// </summary>
public static class LicenseKeyStore
{
    internal static string FilePath
    {
        get { return Path.Combine(AgentPaths.RootDir, "license.dat"); }
    }

    public static void Save(string licenseKey)
    {
        try
        {
            // The folder must exist before the file can be written into it.
            AgentPaths.EnsureRootDir();
            // The key is trimmed before encoding, so Load returns it without surrounding
            // whitespace.
            byte[] bytes = DataProtection.Protect(Encoding.UTF8.GetBytes(licenseKey.Trim()));
            AtomicFile.WriteAllBytes(FilePath, bytes, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                    or CryptographicException or PlatformNotSupportedException)
        {
            // Failures are only logged, so the caller is never told that the key went unsaved.
            AgentHost.LogError("LicenseKeyStore.Save failed", ex);
        }
    }

    /// <summary>The saved key, or null if none is stored, the blob won't unprotect, or it is blank.</summary>
    public static string? Load()
    {
        try
        {
            // A missing file means no key was saved and is not logged.
            if (!File.Exists(FilePath)) return null;
            string key = Encoding.UTF8.GetString(DataProtection.Unprotect(File.ReadAllBytes(FilePath)));
            // A blob that decrypts to blank text counts as no key, the same as a missing file.
            return string.IsNullOrWhiteSpace(key) ? null : key;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                    or CryptographicException or PlatformNotSupportedException
                                    or ArgumentException)
        {
            AgentHost.LogError("LicenseKeyStore.Load failed", ex);
            return null;
        }
    }

    public static void Delete()
    {
        try
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AgentHost.LogError("LicenseKeyStore.Delete failed", ex);
        }
    }
}
