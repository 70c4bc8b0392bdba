namespace Fenrefen.Cli.Runner;

/// Cross-run, per-repository language package caches for the runner. The writable sandbox gives
/// each job a throwaway home, so a
/// tool that honors its documented cache-location variable gets one that outlives the job:
///
/// <root>/<owner>__<repo>/<tool>    cache hits see every earlier run of the same repository
///
/// Scoping is by repository, while a cache read never replaces a lockfile-verified install:
/// typical hashed caches reinstall only mismatched entries.
public static class JobCaches
{
    /// Caches unused for this long are deleted by `fenrefen runner cache clean` (and at startup).
    public static readonly TimeSpan KeepUnusedFor = TimeSpan.FromDays(14);

    /// The environment variable that names the cache root; the host deployment supplies it.
    public const string RootVariable = "FENREFEN_RUNNER_CACHE_DIR";

    /// The last-use stamp file inside each repository cache directory.
    private const string LastUsedFile = ".fenrefen-last-used";

    /// <summary>
    /// Same repository encoding as RunnerSecrets.ScopedName: "Org/App" maps to "org__app", so
    /// repositories differing only in case share one cache.
    /// </summary>
    public static string DirectoryFor(string root, string repo) =>
        Path.Combine(root, repo.ToLowerInvariant().Replace("/", "__", StringComparison.Ordinal));

    /// Every cache-location variable a build tool we support honors, pointed inside `cache`.
    /// Subdirectories are created lazily by the tools themselves (the shared root is writable).
    public static Dictionary<string, string> Variables(string cache) => new(StringComparer.Ordinal)
    {
        // `npm ci` still verifies hashes, but now restores tarballs from this same-owner cache.
        ["npm_config_cache"] = Path.Combine(cache, "npm"),
        ["YARN_CACHE_FOLDER"] = Path.Combine(cache, "yarn"),
        ["npm_config_store_dir"] = Path.Combine(cache, "pnpm-store"),
        ["BUN_INSTALL_CACHE_DIR"] = Path.Combine(cache, "bun"),
        ["PIP_CACHE_DIR"] = Path.Combine(cache, "pip"),
        ["UV_CACHE_DIR"] = Path.Combine(cache, "uv"),
        ["POETRY_CACHE_DIR"] = Path.Combine(cache, "poetry"),
        // GOFLAGS is deliberately untouched: GOFLAGS=-mod=vendor restores vendored projects.
        ["GOMODCACHE"] = Path.Combine(cache, "go", "mod"),
        ["GOCACHE"] = Path.Combine(cache, "go", "build"),
        ["CARGO_HOME"] = Path.Combine(cache, "cargo"),
        ["GRADLE_USER_HOME"] = Path.Combine(cache, "gradle"),
        ["MAVEN_OPTS"] = "-Dmaven.repo.local=" + Path.Combine(cache, "m2"),
        ["NUGET_PACKAGES"] = Path.Combine(cache, "nuget"),
        ["COMPOSER_CACHE_DIR"] = Path.Combine(cache, "composer"),
        ["BUNDLE_USER_CACHE"] = Path.Combine(cache, "bundler"),
    };

    /// Creates the repository cache directory (idempotent) and stamps its last use.
    public static string Prepare(string root, string repo)
    {
        string directory = DirectoryFor(root, repo);
        Directory.CreateDirectory(directory);
        // Sweep reads this file's write time, not its text. Rewriting it on every job keeps active
        // caches alive.
        File.WriteAllText(Path.Combine(directory, LastUsedFile), DateTime.UtcNow.ToString("O"));
        return directory;
    }

    /// Deletes repository caches whose last stamped use is older than `now - KeepUnusedFor`.
    /// A cache directory without a stamp falls back to its own timestamp.
    public static int Sweep(string root, DateTime now)
    {
        if (!Directory.Exists(root)) return 0;
        int removed = 0;
        // Only direct subdirectories of the root are considered; files at the root are left alone.
        foreach (string directory in Directory.EnumerateDirectories(root))
        {
            string stamp = Path.Combine(directory, LastUsedFile);
            DateTime used = File.Exists(stamp) ? File.GetLastWriteTimeUtc(stamp)
                : Directory.GetLastWriteTimeUtc(directory);
            // A cache last used exactly 14 days ago is deleted; one used 13 days 23 hours ago is
            // kept.
            if (now - used < KeepUnusedFor) continue;
            try
            {
                // A failed delete isn't counted and is retried by the next sweep.
                Directory.Delete(directory, recursive: true);
                removed++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { /* concurrent job or fixed permissions: the next sweep gets it */ }
        }
        return removed;
    }
}
