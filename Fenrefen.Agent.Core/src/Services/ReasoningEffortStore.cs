using System.Text.Json;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// The per-model reasoning effort the person chose, kept in its own small store.
///
/// reasoning-efforts.json in the agent's root directory is a flat JSON object,
/// model name -> level. Nothing in here is a credential.
/// </summary>
public static class ReasoningEffortStore
{
    /// <summary>
    /// Serializes Load and Set inside this process; Set calls Load while holding it, which works
    /// because lock is reentrant.
    /// </summary>
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(AgentPaths.RootDir, "reasoning-efforts.json");

    public static Dictionary<string, string> Load()
    {
        lock (Gate)
        {
            try
            {
                var path = FilePath;
                if (!File.Exists(path))
                {
                    // Keys compare case-insensitively, so "Model-A" and "model-a" are one entry.
                    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                var text = File.ReadAllText(path);
                // A malformed file, or one with non-string values, throws here and is caught
                // below, so Load never throws.
                var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(text);
                return parsed == null
                    ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    // Entries that are no longer pickable levels must not ride along.
                    : new Dictionary<string, string>(
                        parsed.Where(kv => !string.IsNullOrWhiteSpace(kv.Key)
                                           && ReasoningLevels.IsPickable(kv.Value)),
                        StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Records the level for a model, or clears it when the level is not a pickable one.
    /// </summary>
    public static void Set(string modelId, string level)
    {
        // A blank model id is ignored instead of writing a blank key.
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return;
        }

        lock (Gate)
        {
            // Loading under the same lock keeps a concurrent Set in this process from losing an
            // update.
            var current = Load();
            if (ReasoningLevels.IsPickable(level))
            {
                current[modelId] = level;
            }
            else
            {
                current.Remove(modelId);
            }

            // The directory has to exist before the temp file can be written beside the target.
            AgentPaths.EnsureRootDir();
            var path = FilePath;
            var serialized = JsonSerializer.Serialize(current, new JsonSerializerOptions { WriteIndented = true });
            // Write-then-move so a crash mid-write can't truncate the file Load() reads.
            var tempPath = $"{path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
            // The process id and GUID in the temp name keep concurrent writers from sharing one
            // temp file.
            try
            {
                File.WriteAllText(tempPath, serialized);
                File.Move(tempPath, path, overwrite: true);
            }
            finally
            {
                // After a successful move the temp file is gone; after a failed write it is
                // removed, and the original exception still propagates.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                    // Best-effort cleanup of the temp file; ignore transient IO errors.
                }
            }
        }
    }
}
