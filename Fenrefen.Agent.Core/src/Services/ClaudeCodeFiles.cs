namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Locates Claude Code's own on-disk folders and maps its tool and model names to fenrefen's, so the same
/// authored instructions work in either tool.
/// </summary>
public static class ClaudeCodeFiles
{
	public static string WorkspaceDir(string workspaceRoot, string folder)
		=> Path.Combine(workspaceRoot, ".claude", folder);

	public static string UserDir(string folder)
		=> Path.Combine(AgentPaths.ClaudeUserDir, folder);

	/// <summary>The <c>.md</c> files under a directory (recursively, capped), as (file, group) pairs.</summary>
	internal static IReadOnlyList<(string File, string Group)> MarkdownFiles(string dir, string label)
	{
		try
		{
			if (!Directory.Exists(dir))
			{
				return [];
			}
			// The ordinal sort runs before the 500 cap, so the same files are kept on every run.
			return Directory
				.EnumerateFiles(dir, "*.md", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 4 })
				.OrderBy(f => f, StringComparer.Ordinal)
				.Take(500)
				.Select(f =>
				{
					// A file in a/b under dir gets group "label/a/b"; files directly in dir get
					// just the label.
					var sub = Path.GetDirectoryName(Path.GetRelativePath(dir, f))?.Replace('\\', '/') ?? "";
					return (File: f, Group: sub.Length == 0 ? label : label + "/" + sub);
				})
				.ToList();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return [];
		}
	}

	/// <summary>Claude Code tool names -> fenrefen tool ids (<c>mcp__server__tool</c> names lose the <c>mcp__</c> prefix).</summary>
	public static IReadOnlyList<string> FenrefenTools(IEnumerable<string> claudeTools)
	{
		var raw = claudeTools.Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
		if (raw.Count == 0)
		{
			return [];
		}
		var mapped = new List<string>();
		foreach (var t in raw)
		{
			foreach (var id in t.StartsWith("mcp__", StringComparison.Ordinal)
				? [t["mcp__".Length..]]
				: t.ToLowerInvariant() switch
				{
					"read" => new[] { "read_file" },
					"write" => new[] { "write_file" },
					"edit" or "multiedit" => new[] { "patch_file" },
					"bash" => new[] { "run_command" },
					"grep" => new[] { "search_files", "semantic_search_files" },
					"glob" or "ls" => new[] { "list_files" },
					"webfetch" => new[] { "web_fetch" },
					"websearch" => new[] { "web_search" },
					"todowrite" => new[] { "todo_write" },
					"croncreate" => new[] { "schedule_create" },
					"cronlist" => new[] { "schedule_list" },
					"crondelete" => new[] { "schedule_delete" },
					"skill" => new[] { "skill" },
					"lsp" => new[] { "lsp" },
					var l when l.Contains('_') => new[] { l }, // already a snake_case fenrefen tool id
					_ => Array.Empty<string>(),
				})
			{
				// Edit and MultiEdit both map to patch_file, so ids are deduplicated, keeping
				// first-seen order.
				if (!mapped.Contains(id, StringComparer.Ordinal))
				{
					mapped.Add(id);
				}
			}
		}
		// Falls back to read_file when nothing mapped, so unknown names still give one tool; only
		// all-blank input returns an empty list.
		return mapped.Count == 0 ? ["read_file"] : mapped;
	}

	/// <summary>An imported Claude-Code model name, kept only when it is already a fenrefen <c>provider/model</c> id.</summary>
	public static string? FenrefenModel(string claudeModel)
	{
		var m = Unquote(claudeModel ?? "");
		// A bare name without a slash returns null.
		return m.Contains('/') ? m : null;
	}

	internal static string Unquote(string value)
	{
		var v = value.Trim();
		// A lone quote character, or mismatched quotes, is left unchanged.
		return v.Length >= 2
			&& ((v[0] == '"' && v[^1] == '"') || (v[0] == '\'' && v[^1] == '\''))
			? v[1..^1]
			: v;
	}
}
