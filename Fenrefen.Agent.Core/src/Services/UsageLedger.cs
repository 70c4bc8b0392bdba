using System;
using System.Collections.Generic;
using System.IO;
using Fenrefen.Agent.Core.Models;
using System.Linq;
using System.Text.Json;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Durable local token-usage ledger. Every finished agent run records one
/// line so the UI can show today / last 7 / last 30 days. JSONL file that is
/// rolled at 2 MiB; recording never throws.
/// </summary>
public static class UsageStore
{
    private static readonly object Gate = new();

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static void Record(string model, string? workspace, TokenUsage? usage)
    {
        // A run without usage data records nothing rather than a zero row.
        if (usage == null) { return; }

        // Blank model names are stored as "unknown", so they group together in the rollup.
        var entry = new UsageEntry(
            DateTime.UtcNow,
            string.IsNullOrWhiteSpace(model) ? "unknown" : model,
            usage.PromptTokens,
            usage.CompletionTokens,
            usage.CachedTokens,
            usage.CostUsd ?? 0d,
            workspace);

        // The lock keeps the size check, roll and append from interleaving between threads of this
        // process.
        lock (Gate)
        {
            try
            {
                AgentPaths.EnsureRootDir();
                var path = AgentPaths.UsageLogFile;
                RollIfLarge(path);
                File.AppendAllText(path, JsonSerializer.Serialize(entry, JsonOpts) + "\r\n");
            }
            catch
            {
                // Usage accounting must never break a run.
            }
        }
    }

    /// <summary>All entries across the live file and the rolled file, oldest first.</summary>
    public static IReadOnlyList<UsageEntry> ReadAll()
    {
        lock (Gate)
        {
            var list = new List<UsageEntry>();
            // The rolled file is read first so the combined list stays oldest first; only one
            // rolled generation exists, so "all time" covers at most these two files.
            var paths = new[] { AgentPaths.UsageLogFile + ".1", AgentPaths.UsageLogFile };
            foreach (var path in paths)
            {
                if (!File.Exists(path)) { continue; }
                foreach (var line in File.ReadAllLines(path))
                {
                    if (string.IsNullOrWhiteSpace(line)) { continue; }
                    try
                    {
                        var entry = JsonSerializer.Deserialize<UsageEntry>(line, JsonOpts);
                        if (entry != null) { list.Add(entry); }
                    }
                    catch
                    {
                        // Skip a bad line rather than fail the whole rollup.
                    }
                }
            }
            return list;
        }
    }

    /// <summary>Totals for a window, or all time when <see cref="UsageRange.AllTime"/>.</summary>
    public static UsageRollup Rollup(UsageRange range)
    {
        // Today starts at UTC midnight, not local midnight; the 7 and 30 day windows are rolling
        // spans back from this moment.
        var cutoff = range switch
        {
            UsageRange.Today => DateTime.UtcNow.Date,
            UsageRange.Last7Days => DateTime.UtcNow.AddDays(-7),
            UsageRange.Last30Days => DateTime.UtcNow.AddDays(-30),
            _ => DateTime.MinValue,
        };

        var entries = ReadAll().Where(e => e.TsUtc >= cutoff).ToList();

        // Rows are ordered by cost, then by run count when costs tie.
        var byModel = entries
            .GroupBy(e => e.Model)
            .Select(g => new UsageModelRow(
                g.Key,
                g.Count(),
                g.Sum(e => e.PromptTokens),
                g.Sum(e => e.CompletionTokens),
                g.Sum(e => e.CachedTokens),
                g.Sum(e => e.CostUsd)))
            .OrderByDescending(r => r.CostUsd)
            .ThenByDescending(r => r.Runs)
            .ToList();

        return new UsageRollup(
            entries.Count,
            entries.Sum(e => e.PromptTokens),
            entries.Sum(e => e.CompletionTokens),
            entries.Sum(e => e.CostUsd),
            byModel);
    }

    public static string LogPath => AgentPaths.UsageLogFile;

    private static void RollIfLarge(string path)
    {
        try
        {
            if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024)
            {
                // Overwriting discards the previous rolled file, so entries older than one roll
                // are lost.
                File.Move(path, path + ".1", overwrite: true);
            }
        }
        catch
        {
            // A roll failure is not fatal; the next append still works.
        }
    }
}

public sealed record UsageModelRow(
    string Model,
    int Runs,
    long PromptTokens,
    long CompletionTokens,
    long CachedTokens,
    double CostUsd);

public sealed record UsageRollup(
    int Runs,
    long TotalPromptTokens,
    long TotalCompletionTokens,
    double TotalCostUsd,
    IReadOnlyList<UsageModelRow> ByModel)
{
    /// <summary>
    /// Cached tokens are not added here.
    /// </summary>
    public long TotalTokens => TotalPromptTokens + TotalCompletionTokens;
}
