using System.Text;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Writes files whose loss the user would notice. Text is encoded as UTF-8 and handed to
/// WriteAllBytes; <paramref name="ownerOnly"/> is passed along with it.
/// </summary>
public static partial class AtomicFile
{
    /// <summary>
    /// Encoding.UTF8.GetBytes emits no byte-order mark, so the file starts with the text itself.
    /// </summary>
    public static void WriteAllText(string path, string contents, bool ownerOnly = false) =>
        WriteAllBytes(path, Encoding.UTF8.GetBytes(contents), ownerOnly);
}
