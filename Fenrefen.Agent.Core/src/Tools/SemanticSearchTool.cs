/*
 * Ranks pieces of the workspace's source files against a query by cosine similarity of embeddings
 * and returns the best as path:start-end lines with scores. Each run reuses cached vectors for
 * files whose write time is unchanged, cuts the rest into overlapping line windows, and embeds the
 * query and all new windows in batches. EmbeddingCache keeps those vectors per relative path in
 * one JSON file per workspace; InvalidateFile must come before AddChunk for a path, because
 * AddChunk ignores paths without an entry.
 */
using System.Text;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools;

public static class SemanticSearchTool
{
    public static async Task<string> SearchAsync(string workspaceRoot,
        string query, int topK, EmbeddingsClient client,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(query)) return "Error: empty search query.";
        // A zero or negative topK falls back to 8.
        if (topK <= 0) topK = 8;

        var cache = EmbeddingCache.Load(workspaceRoot);
        var chunksToEmbed = new List<(string Path, int Start, int End, string Text)>();
        var allChunks = new List<
            (string Path, int Start, int End, float[] Vector)>();

        const int maxFiles = 400;
        const int maxChunksPerRun = 1200;
        int filesScanned = 0;

        foreach (var file in FileTools.EnumerateSourceFiles(workspaceRoot))
        {
            // The counter rises before the check, so 400 files are read and the 401st ends the
            // walk.
            if (++filesScanned > maxFiles) break;
            var rel = FileTools.MakeRelative(workspaceRoot, file);
            DateTime mtime;
            string[] lines;
            // A file whose time or text can't be read is skipped and its cache entry left as it
            // was.
            try
            {
                mtime = File.GetLastWriteTimeUtc(file);
                lines = File.ReadAllLines(file);
            }
            catch { continue; }

            // A hit needs the exact stored tick count; any rewrite of the file, even with the same
            // text, misses and is embedded again.
            if (cache.TryGetFile(rel, mtime, out var cachedChunks))
            {
                foreach (var c in cachedChunks)
                    allChunks.Add((rel, c.Start, c.End, c.Vector));
                continue;
            }

            var complete = true;
            foreach (var (start, end, text) in ChunkFile(lines))
            {
                // Once the cap is reached, every later uncached file stops at its first window and
                // gets an empty entry, while windows already queued for a cut file are still
                // embedded.
                if (chunksToEmbed.Count >= maxChunksPerRun) { complete = false; break; }
                chunksToEmbed.Add((rel, start, end, text));
            }
            // A file cut short by the per-run cap must not look up to date.
            cache.InvalidateFile(rel, complete ? mtime : default);
        }

        // Embed the query plus any new/changed chunks, in batches.
        var toEmbedTexts = new List<string> { query };
        // The query goes first, so embedded[0] is its vector and queued window i lands at
        // embedded[i + 1].
        toEmbedTexts.AddRange(chunksToEmbed.Select(c => c.Text));

        const int batch = 32;
        var embedded = new List<float[]>();
        // One query plus 63 windows makes 64 texts and two calls; the indexing below relies on one
        // vector per text, in order.
        for (int i = 0; i < toEmbedTexts.Count; i += batch)
        {
            var take = toEmbedTexts.Skip(i).Take(batch).ToList();
            var vecs = await client.GetEmbeddingsAsync(take, cancellationToken)
                                   .ConfigureAwait(false);
            embedded.AddRange(vecs);
        }

        var queryVector = embedded[0];
        for (int i = 0; i < chunksToEmbed.Count; i++)
        {
            var (path, start, end, _) = chunksToEmbed[i];
            var vector = embedded[i + 1];
            allChunks.Add((path, start, end, vector));
            cache.AddChunk(path, start, end, vector);
        }
        cache.Save(workspaceRoot);

        // Cached and new windows are scored alike, and only the topK highest are kept.
        var scored = allChunks.Select(c => (
            c.Path, c.Start, c.End,
            Score: CosineSimilarity(queryVector, c.Vector)))
            .OrderByDescending(x => x.Score)
            .Take(topK)
            .ToList();

        if (scored.Count == 0) return "No matches found.";

        var sb = new StringBuilder();
        foreach (var (path, start, end, score) in scored)
            sb.AppendLine($"{path}:{start}-{end} (score {score:F3})");
        return sb.ToString().TrimEnd();
    }

    private static IEnumerable<(int Start, int End, string Text)> ChunkFile(
        string[] lines)
    {
        if (lines.Length == 0) yield break;
        const int window = 60;
        const int step = 50;

        // Windows of 60 lines advance by 50 and overlap by 10; a 120-line file gives 1-60, 51-110
        // and 101-120 as 1-based inclusive numbers. Windows of only whitespace are skipped, and
        // the loop ends once a window reaches the last line.
        for (int start = 0; start < lines.Length; start += step)
        {
            int end = Math.Min(start + window, lines.Length);
            var text = string.Join('\n', lines[start..end]);
            if (!string.IsNullOrWhiteSpace(text))
                yield return (start + 1, end, text);
            if (end >= lines.Length) yield break;
        }
    }

    private static double CosineSimilarity(float[] a, float[] b)
    {
        // Vectors of different or zero length, and zero-magnitude vectors, score 0 instead of
        // dividing by zero.
        if (a.Length != b.Length || a.Length == 0) return 0;
        double dot = 0, magA = 0, magB = 0;
        for (int i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            magA += a[i] * a[i];
            magB += b[i] * b[i];
        }
        if (magA == 0 || magB == 0) return 0;
        return dot / (Math.Sqrt(magA) * Math.Sqrt(magB));
    }
}

public sealed class EmbeddingCache
{
    private sealed class CacheDocDto
    {
        private string? _root;
        public string Root { set => _root = value; }
        public Dictionary<string, CachedFileDto> Files { set; get; } = new();
    }
    private sealed class CachedFileDto
    {
        public long MtimeTicks { set; get; }
        public List<CachedChunkDto> Chunks { set; get; } = new();
    }
    private sealed class CachedChunkDto
    {
        public int StartLine { set; get; }
        public int EndLine { set; get; }
        public float[] Vector { set; get; } = Array.Empty<float>();
    }

    private readonly Dictionary<string, CachedFileDto> _files;

    private EmbeddingCache(Dictionary<string, CachedFileDto> files) { _files = files; }

    /// <summary>
    /// Copying the deserialized map into an OrdinalIgnoreCase dictionary makes lookups ignore the
    /// case of relative paths.
    /// </summary>
    public static EmbeddingCache Load(string workspaceRoot) =>
        new(new Dictionary<string, CachedFileDto>(
            LoadFiles(CachePath(workspaceRoot)),
            StringComparer.OrdinalIgnoreCase));

    private static Dictionary<string, CachedFileDto> LoadFiles(string path)
    {
        try
        {
            if (!File.Exists(path)) return new(StringComparer.OrdinalIgnoreCase);
            var json = File.ReadAllText(path);
            var doc = System.Text.Json.JsonSerializer.Deserialize<CacheDocDto>(json);
            // A document with a non-empty Files map is used as is; otherwise the same JSON is read
            // as a bare path-to-file map, and a missing or unreadable cache starts empty.
            if (doc?.Files is { Count: > 0 }) return doc.Files;
            return System.Text.Json.JsonSerializer
                .Deserialize<Dictionary<string, CachedFileDto>>(json)
                ?? new();
        }
        catch { return new(StringComparer.OrdinalIgnoreCase); }
    }

    public bool TryGetFile(string relPath, DateTime mtime,
        out List<(int Start, int End, float[] Vector)> chunks)
    {
        chunks = new();
        if (!_files.TryGetValue(relPath, out var f) || f.MtimeTicks != mtime.Ticks)
            return false;
        chunks = f.Chunks.Select(c => (c.StartLine, c.EndLine, c.Vector)).ToList();
        return true;
    }

    public void InvalidateFile(string relPath, DateTime mtime)
    {
        // Replaces any earlier entry, so the chunks for a changed file start from an empty list.
        _files[relPath] = new CachedFileDto
        {
            MtimeTicks = mtime.Ticks,
            Chunks = new()
        };
    }

    public void AddChunk(string relPath, int start, int end, float[] vector)
    {
        if (!_files.TryGetValue(relPath, out var f)) return;
        f.Chunks.Add(new CachedChunkDto
        {
            StartLine = start,
            EndLine = end,
            Vector = vector
        });
    }

    /// <summary>
    /// Write errors are swallowed, so a failed save costs only re-embedding on the next run.
    /// </summary>
    public void Save(string workspaceRoot)
    {
        try
        {
            var path = CachePath(workspaceRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var doc = new CacheDocDto
            {
                Root = Path.GetFullPath(workspaceRoot),
                Files = _files
            };
            File.WriteAllText(path,
                System.Text.Json.JsonSerializer.Serialize(doc));
        }
        catch { }
    }

    internal static string CachePath(string workspaceRoot)
    {
        // The file name is the SHA-256 hex of the lower-cased full path, so paths to one workspace
        // that differ only in case share a cache file.
        var key = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(
                    Path.GetFullPath(workspaceRoot).ToLowerInvariant())));
        return Path.Combine(AgentPaths.EmbeddingsCacheDir, key + ".json");
    }
}
