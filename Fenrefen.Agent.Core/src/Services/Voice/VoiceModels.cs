using System.Linq;

namespace Fenrefen.Agent.Core.Services.Voice;

/// <summary>Wraps raw PCM in a WAV header.</summary>
public static class Wav
{
    public static byte[] Encode(byte[] pcm, int sampleRate, short channels = 1, short bitsPerSample = 16)
    {
        using var stream = new System.IO.MemoryStream(44 + pcm.Length);
        using var writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        // For 16 kHz mono 16-bit, blockAlign is 2 and byteRate is 16000 * 1 * 16 / 8 = 32,000.
        var blockAlign = (short)(channels * bitsPerSample / 8);
        var byteRate = sampleRate * channels * bitsPerSample / 8;

        // Tags go out as raw bytes, since Write(string) would prepend a length. BinaryWriter
        // writes little-endian, as WAV requires.
        writer.Write("RIFF"u8.ToArray());
        // RIFF size is the file length minus 8 (the "RIFF" tag and this field), so it equals 44 -
        // 8 + pcm.Length.
        writer.Write(36 + pcm.Length);
        writer.Write("WAVE"u8.ToArray());
        writer.Write("fmt "u8.ToArray());
        // 16 is the fmt chunk size for plain PCM, and the format tag 1 below means PCM.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write(channels);
        writer.Write(sampleRate);
        writer.Write(byteRate);
        writer.Write(blockAlign);
        writer.Write(bitsPerSample);
        writer.Write("data"u8.ToArray());
        writer.Write(pcm.Length);
        writer.Write(pcm);
        writer.Flush();
        return stream.ToArray();
    }
}

/// <summary>
/// The words we want the speech model to get right — the names of things in the project.
///
/// A speech model reaches for whatever sounds most like what it heard, and a file called `fs.rs`
/// lands as Efes Res. Prompted with the words first, it is `fs.rs`.
/// </summary>
public static class VoiceWordList
{
    // Cap on the prompt's length, in characters.
    private const int MaxCharacters = 800;

    /// <summary>Comma-separated names for the speech model's prompt.</summary>
    public static string Build(string workspaceRoot, System.Collections.Generic.IEnumerable<string>? extraWords = null)
    {
        var words = new System.Collections.Generic.List<string>();
        // Dedupe ignores case and keeps the first spelling. Words over 60 characters are skipped.
        void Add(string w) { if (!string.IsNullOrWhiteSpace(w) && w.Length <= 60 && !words.Contains(w, System.StringComparer.OrdinalIgnoreCase)) { words.Add(w); } }

        if (!string.IsNullOrWhiteSpace(workspaceRoot) && System.IO.Directory.Exists(workspaceRoot))
        {
            // Trimming the trailing separator makes "C:/proj/" yield "proj" instead of an empty
            // name.
            Add(System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(workspaceRoot)));
            try
            {
                // Only the first 60 top-level entries, in enumeration order, with no sort.
                foreach (var path in System.Linq.Enumerable.Take(System.IO.Directory.EnumerateFileSystemEntries(workspaceRoot), 60))
                {
                    var name = System.IO.Path.GetFileName(path);
                    if (!name.StartsWith('.'))
                    {
                        // Extension dropped, so "README.md" adds "README".
                        Add(System.IO.Path.GetFileNameWithoutExtension(name));
                    }
                }
            }
            catch (System.IO.IOException) { } // what got read is still a better prompt than no prompt at all
            catch (System.UnauthorizedAccessException) { }
        }

        // Extra words come last, so they are the first to fall past the character cap.
        foreach (var word in extraWords ?? System.Array.Empty<string>())
        {
            Add(word);
        }

        var sb = new System.Text.StringBuilder();
        foreach (var word in words)
        {
            // The +2 reserves ", ". At 795 characters a 4-character word needs 801 and stops the
            // list, and later shorter words are not tried.
            if (sb.Length + word.Length + 2 > MaxCharacters)
            {
                break;
            }

            if (sb.Length > 0)
            {
                sb.Append(", ");
            }

            sb.Append(word);
        }

        return sb.ToString();
    }
}
