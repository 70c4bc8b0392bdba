using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Services;

/// <summary>The user's status line script (<c>statusLine</c> in <c>settings.json</c>, the <c>/statusline</c>
/// skill), following Claude Code's documented interface
/// (<see href="https://code.claude.com/docs/en/statusline"/>): the status line runs a script the user
/// wrote, with the session's state as a JSON object on stdin, and shows whatever the script printed.</summary>
internal static class StatusLineRunner
{
	/// <summary>Generous for a process that only has to turn half a kilobyte of JSON into text. A script
	/// that blocks is killed when this runs out, so one hung script cannot hold up the status line.</summary>
	internal static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(2);

	/// <summary>The JSON on the script's stdin, shaped like the payload Claude Code sends to its own status
	/// line script.</summary>
	public static JsonObject BuildInput(StatusLineSnapshot s)
	{
		// When no project directory is known, the current directory stands in for it.
		var workspace = new JsonObject
		{
			["current_dir"] = s.Cwd,
			["project_dir"] = s.ProjectDir ?? s.Cwd,
			["added_dirs"] = new JsonArray([.. s.AddedDirs.Select(d => (JsonNode)JsonValue.Create(d)!)]),
		};
		// The cast drops the fractional milliseconds.
		var cost = new JsonObject { ["total_duration_ms"] = (long)s.Duration.TotalMilliseconds };
		var window = new JsonObject();
		// The key is left out while the window size is unknown; it is never sent as null.
		if (s.ContextWindowSize is { } size)
			window["context_window_size"] = size;
		var usage = s.Usage;
		// Token and cost fields appear only once usage has been reported, so a script can tell
		// "nothing yet" apart from zero.
		if (usage.Seen)
		{
			cost["total_cost_usd"] = Math.Round(usage.TotalCostUsd, 6);
			window["total_input_tokens"] = usage.TotalInputTokens;
			window["total_output_tokens"] = usage.TotalOutputTokens;
			window["current_usage"] = new JsonObject
			{
				["input_tokens"] = Math.Max(0, usage.LastPromptTokens - usage.LastCachedTokens),
				["output_tokens"] = usage.LastCompletionTokens,
				["cache_read_input_tokens"] = usage.LastCachedTokens,
			};
			// The share of the window the model declares that the last exchange occupied.
			if (s.ContextWindowSize is { } cap && cap > 0)
			{
				// Prompt plus completion against the window. For example, (50,000 + 10,000) * 100
				// / 200,000 gives 30.0 used and 70.0 remaining; an exchange past the window reads
				// 100 and 0.
				var percent = (usage.LastPromptTokens + usage.LastCompletionTokens) * 100.0 / cap;
				var used = Math.Clamp(percent, 0, 100);
				window["used_percentage"] = Math.Round(used, 1);
				window["remaining_percentage"] = Math.Round(100 - used, 1);
			}
		}
		var root = new JsonObject
		{
			["session_id"] = s.SessionId,
			["cwd"] = s.Cwd,
			["version"] = s.Version,
			["model"] = new JsonObject { ["id"] = s.ModelId, ["display_name"] = s.ModelId },
			["workspace"] = workspace,
			["cost"] = cost,
			["context_window"] = window,
		};
		// Optional fields are omitted when empty, so a script only has to test for the key.
		if (!string.IsNullOrEmpty(s.SessionName))
			root["session_name"] = s.SessionName;
		if (!string.IsNullOrEmpty(s.Effort))
			root["effort"] = new JsonObject { ["level"] = s.Effort };
		if (s.OutputStyle is { Length: > 0 })
			root["output_style"] = new JsonObject { ["name"] = s.OutputStyle };
		if (s.VimMode is { Length: > 0 })
			root["vim"] = new JsonObject { ["mode"] = s.VimMode };
		if (s.Worktree is { } wt)
		{
			// Claude Code's own shape: the session is in the worktree (workspace.git_worktree), and cwd
			// above keeps pointing at the project.
			workspace["git_worktree"] = wt.Path;
			// original_cwd carries the repository root, not the worktree path.
			root["worktree"] = new JsonObject
			{
				["name"] = wt.Name,
				["path"] = wt.Path,
				["branch"] = wt.Branch,
				["original_cwd"] = wt.RepoRoot,
			};
		}
		// Fields specific to this program sit under their own key, apart from the shared payload
		// shape.
		root["fenrefen"] = new JsonObject
		{
			["approval_mode"] = s.ApprovalMode,
			["turns"] = usage.Turns,
		};
		if (!string.IsNullOrEmpty(s.Persona))
			((JsonObject)root["fenrefen"]!)["persona"] = s.Persona;
		// Like the window fields, this only appears once usage has been seen.
		if (usage.Seen)
			((JsonObject)root["fenrefen"]!)["total_tokens"] = usage.TotalInputTokens + usage.TotalOutputTokens;
		return root;
	}

	/// <summary>Runs the script and returns what it printed, or null when there is nothing to show — no
	/// output, a non-zero exit, a timeout, or a command that could not start. A script that fails has to
	/// leave the rest of the interface untouched; the caller shows no status line that turn.</summary>
	public static async Task<string?> RunAsync(StatusLineConfig config, string inputJson,
		string workingDirectory, CancellationToken ct = default)
	{
		var (shell, args) = HookSet.ResolveShell(null);
		// The working directory falls back to the current one, because starting in a directory
		// that no longer exists would fail.
		var psi = new ProcessStartInfo
		{
			FileName = shell,
			WorkingDirectory = Directory.Exists(workingDirectory) ? workingDirectory : Environment.CurrentDirectory,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			CreateNoWindow = true,
			StandardOutputEncoding = Encoding.UTF8,
			StandardErrorEncoding = Encoding.UTF8,
		};
		foreach (var arg in args)
			psi.ArgumentList.Add(arg);
		// The whole command goes to the shell as one argument, and the shell does the parsing.
		psi.ArgumentList.Add(config.Command);
		// Both spellings, as hooks do: scripts written for either product find what they look for.
		psi.Environment["CLAUDE_PROJECT_DIR"] = workingDirectory;
		psi.Environment["FENREFEN_PROJECT_DIR"] = workingDirectory;
		// The terminal size, for scripts that wrap or right-align. Read on every run, so a resized window
		// shows up on the next redraw.
		if (TerminalSize() is var (cols, rows))
		{
			psi.Environment["COLUMNS"] = cols.ToString(CultureInfo.InvariantCulture);
			psi.Environment["LINES"] = rows.ToString(CultureInfo.InvariantCulture);
		}
		using var process = new Process { StartInfo = psi };
		try
		{
			if (!process.Start())
				return null;
		}
		catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
		{
			return null;
		}
		// The caller's token and the timeout both end the run through the same cancellation branch
		// below.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
		timeout.CancelAfter(Timeout);
		try
		{
			// Both pipes are drained while the process runs: a script that prints more than the pipe buffer
			// would otherwise block on its own write and look exactly like a hang. The reads are bounded by
			// the same timeout, so a child that keeps a pipe open cannot hold them past it.
			var stdoutTask = process.StandardOutput.ReadToEndAsync(timeout.Token);
			var stderrTask = process.StandardError.ReadToEndAsync(timeout.Token);
			try
			{
				await process.StandardInput.WriteAsync(inputJson.AsMemory(), timeout.Token).ConfigureAwait(false);
				// Closing stdin gives the script end of input, so a script reading all of stdin
				// can finish.
				process.StandardInput.Close();
			}
			catch (IOException)
			{
				// The script stopped reading before we finished writing — it ignores its input, which is
				// legitimate (not every script looks at the state). Its output still counts.
			}
			// The wait comes before the reads are awaited; both pipes are already being drained,
			// so neither side can block the other.
			await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
			var stdout = await stdoutTask.ConfigureAwait(false);
			// Stderr is drained and discarded; it never reaches the status line.
			await stderrTask.ConfigureAwait(false);
			// A failing script shows nothing, even if it printed output.
			if (process.ExitCode != 0)
				return null;
			return Format(stdout, config.Padding);
		}
		catch (OperationCanceledException)
		{
			// The shell starts the script as a child, so the whole tree is killed; killing only
			// the shell could leave the script running.
			try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
			return null;
		}
	}

	/// <summary>Respects the script's own line breaks and width: trailing whitespace and empty trailing
	/// lines go, padding is applied.</summary>
	internal static string? Format(string output, int padding)
	{
		// Only trailing whitespace is trimmed, so leading indentation and blank lines in the
		// middle survive. For example, "a  \r\n\r\n" becomes the single line "a".
		var lines = output.Replace("\r\n", "\n").Split('\n').Select(l => l.TrimEnd()).ToList();
		while (lines.Count > 0 && lines[^1].Length == 0)
			lines.RemoveAt(lines.Count - 1);
		// Output that is entirely blank counts as no output.
		if (lines.Count == 0)
			return null;
		var pad = new string(' ', padding);
		// Every line gets the padding. With a padding of 2, "a\nb" becomes "  a\r\n  b".
		return string.Join("\r\n", lines.Select(l => pad + l));
	}

	/// <summary>The size of the terminal the prompt runs on, for the script's <c>COLUMNS</c>/<c>LINES</c>.
	/// Absent when there is no terminal to measure — output redirected, a test host, a platform without it —
	/// so that the script keeps whatever its environment already says.</summary>
	private static (int Columns, int Rows)? TerminalSize()
	{
		try
		{
			// WindowWidth and WindowHeight can throw without a console, hence the catch below.
			return Console.IsOutputRedirected ? null : (Console.WindowWidth, Console.WindowHeight);
		}
		catch (Exception ex) when (ex is IOException or PlatformNotSupportedException)
		{
			return null;
		}
	}
}
