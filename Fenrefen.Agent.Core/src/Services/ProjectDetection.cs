using System.Text.Json;
using System.Text.RegularExpressions;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Workspace presets. A coding model that does not know which commands a workspace uses
/// tends to invent them, so when one of the well-known project files is present the
/// workspace is seeded with build, test, lint and type check commands.
///
/// This is deterministic file inspection, not another model call - a few reads and no model
/// cost.
///
/// Detection scans the workspace TREE, because a workspace is as often a plain container
/// - several independent projects under one folder, with no project file at its root - as
/// it is a single project.
/// </summary>
public static class ProjectDetection
{
	/// <summary>Folders that are never part of a workspace's own projects. Hidden folders
	/// are skipped regardless - they are source control and tooling, not project code.</summary>
	private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
	{
		"node_modules", "bin", "obj", "target", "dist", "build", "out", "venv", "env",
		"__pycache__", "vendor", "artifacts", "TestResults", "coverage", "site-packages",
	};

	private static readonly string[] DotNetProjectExtensions = [".csproj", ".fsproj", ".vbproj"];
	private static readonly string[] DotNetSolutionExtensions = [".sln", ".slnx"];

	/// <summary>Script names that are worth running. The rest (start, watch, migrate,
	/// postinstall...) are not verification, and several mutate state or run forever.</summary>
	private static readonly string[] NodeScriptKinds = ["build", "compile", "test", "lint", "typecheck", "type-check"];

	private static readonly string[] GradleFiles = ["build.gradle", "build.gradle.kts", "settings.gradle", "settings.gradle.kts"];

	/// <summary>Detects the projects anywhere under <paramref name="workspaceRoot"/>, up to
	/// a few levels down. A workspace's own root is folder <c>""</c>.
	/// <br/>
	/// Cost is one directory read per folder visited, and the walk is bounded.</summary>
	public static WorkspaceProjects Detect(string workspaceRoot)
	{
		if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot)) return WorkspaceProjects.None;

		var folders = Walk(workspaceRoot);
		// Empty only when the root itself cannot be listed, since the root is the first folder
		// dequeued. So folders[0] below is always the root.
		if (folders.Count == 0) return WorkspaceProjects.None;

		var projects = new List<DetectedProject>();
		// .NET is detected once over all folders, not per folder, because solutions anywhere in
		// the tree decide what is reported. Being added first also keeps it ahead of other
		// projects in the same folder, through the index tie-break.
		projects.AddRange(DetectDotNet(folders));

		foreach (var folder in folders)
		{
			Add(projects, DetectNode(folder, folders));
			Add(projects, DetectPython(folder));
			Add(projects, DetectGo(folder));
			Add(projects, DetectRust(folder));
			projects.AddRange(DetectJvm(folder));
		}

		// A stable order - shallower projects before deeper ones, then by path - so the
		// same workspace always declares the same projects in the same order.
		var ordered = projects
			.Select((p, i) => (Project: p, Depth: p.Folder.Length == 0 ? 0 : p.Folder.Count(c => c == '/') + 1, Index: i))
			.OrderBy(x => x.Depth).ThenBy(x => x.Project.Folder, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Index)
			.Select(x => x.Project)
			.ToList();

		// Docker files and tsconfig.json count only at the workspace root.
		var root = folders[0];
		var vendors = new List<string>();
		if (root.Has("Dockerfile") || root.Has("docker-compose.yml") || root.Has("docker-compose.yaml")
		    || root.Has("compose.yaml") || root.Has("compose.yml"))
			vendors.Add("Docker");
		// CI configuration lives at the repository root, not next to a sub-project.
		if (Directory.Exists(Path.Combine(workspaceRoot, ".github", "workflows")))
			vendors.Add("GitHub Actions");

		return new WorkspaceProjects(ordered, vendors, root.Has("tsconfig.json"));
	}

	/// <summary>The folders of a workspace: the root, plus every subfolder to
	/// <see cref="MaxDepth"/> levels. Hidden, build-output and dependency folders are never entered.
	/// <br/>
	/// <see cref="MaxFolders"/> bounds the work on a pathological tree. Folders are enqueued
	/// in name order, so the bound cuts off deterministically.</summary>
	private static List<Folder> Walk(string workspaceRoot)
	{
		// The root is depth 0; folders four levels down are still listed, but their subfolders are
		// not entered.
		const int MaxDepth = 4;
		const int MaxFolders = 2000;

		var folders = new List<Folder>();
		var pending = new Queue<(string Full, string Relative, int Depth, Folder Parent)>();
		// The root has no parent; the null ends SelfAndAncestors there.
		pending.Enqueue((Path.GetFullPath(workspaceRoot), "", 0, null!));

		// Folders are visited breadth-first, so when the limit cuts in, deeper folders are the
		// ones lost.
		while (pending.Count > 0 && folders.Count < MaxFolders)
		{
			var (full, relative, depth, parent) = pending.Dequeue();
			HashSet<string> files;
			// Names compare case-insensitively, so Has("Dockerfile") also matches "dockerfile". A
			// folder whose files cannot be listed is dropped together with its whole subtree.
			try { files = new HashSet<string>(Directory.EnumerateFiles(full).Select(Path.GetFileName).OfType<string>(), StringComparer.OrdinalIgnoreCase); }
			catch { continue; }

			var folder = new Folder { Relative = relative, FullPath = full, Files = files, Parent = parent };
			folders.Add(folder);

			if (depth >= MaxDepth) continue;

			IEnumerable<DirectoryInfo> children;
			// ToList forces the enumeration inside the try, so an access error is caught here
			// rather than in the loop below. Name order is what makes the folder limit cut off the
			// same folders on every run.
			try { children = new DirectoryInfo(full).EnumerateDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList(); }
			catch { continue; }

			foreach (var child in children)
			{
				if (child.Name.StartsWith('.') || SkippedFolders.Contains(child.Name)) continue;
				// Reparse points (symbolic links, junctions) are not entered, so a link cannot
				// loop the walk or lead outside the workspace. A child whose attributes cannot be
				// read is skipped as well.
				try { if ((child.Attributes & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }

				// Relative paths always use '/', whatever the platform, because Detect derives
				// depth by counting '/'.
				pending.Enqueue((child.FullName, relative.Length == 0 ? child.Name : relative + "/" + child.Name, depth + 1, folder));
			}
		}

		return folders;
	}

	private sealed class Folder
	{
		public required string Relative { get; init; }
		public required string FullPath { get; init; }
		public required HashSet<string> Files { get; init; }
		public Folder Parent { get; init; }
		public bool Has(string name) => Files.Contains(name);

		/// <summary>This folder, then its ancestors up to the workspace root.</summary>
		public IEnumerable<Folder> SelfAndAncestors()
		{
			for (var f = this; f is not null; f = f.Parent) yield return f;
		}

		/// <summary>The enclosing folders, for finding a package manager's lock file or a
		/// workspace's shared configuration above the folder being detected.</summary>
		public IEnumerable<Folder> Ancestors() => SelfAndAncestors().Skip(1);
	}

	private static void Add(List<DetectedProject> projects, DetectedProject project)
	{
		// Detectors return null when a folder holds no project of theirs.
		if (project is not null) projects.Add(project);
	}

	private static IEnumerable<DetectedProject> DetectDotNet(List<Folder> folders)
	{
		static bool Is(string name, string[] extensions) => extensions.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase));

		// A solution is how a .NET workspace declares what it contains. Solutions are
		// honoured ahead of projects: when any folder holds one, only solutions are run.
		var solutionHomes = folders.Where(f => f.Files.Any(n => Is(n, DotNetSolutionExtensions))).ToList();
		if (solutionHomes.Count > 0)
		{
			foreach (var home in solutionHomes)
			{
				var solutions = home.Files.Where(n => Is(n, DotNetSolutionExtensions)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
				// Several solutions in one folder are counted, but only the first by name is built
				// and tested.
				var target = DotNetTarget(home, solutions[0]);

				var description = solutions.Count == 1 ? ".NET, solution " + solutions[0] : $".NET, {solutions.Count} solutions";
				yield return new DetectedProject(home.Relative, Ecosystem.DotNet, description,
				[
					new ProjectCommand(ProjectCommandKind.Build, "dotnet build" + target),
					new ProjectCommand(ProjectCommandKind.Test, "dotnet test" + target),
				]);
			}

			yield break;
		}

		var projectHomes = folders.Where(f => f.Files.Any(n => Is(n, DotNetProjectExtensions))).ToList();
		if (projectHomes.Count == 0) yield break;

		// Above three project folders, a single root entry with no commands is reported instead,
		// even when no project sits at the root.
		if (projectHomes.Count > 3)
		{
			// Too many to guess which ones the workspace cares about, and running the
			// wrong one is worse than running none. Say so, so a coding model does not
			// go looking for projects the recipes do not run.
			yield return new DetectedProject("", Ecosystem.DotNet, $".NET, {projectHomes.Count} projects and no solution file", []);
			yield break;
		}

		foreach (var home in projectHomes)
		{
			// Only the first project file by name in each folder gets commands.
			var file = home.Files.Where(n => Is(n, DotNetProjectExtensions)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).First();
			var target = DotNetTarget(home, file);

			yield return new DetectedProject(home.Relative, Ecosystem.DotNet, ".NET, project " + file,
			[
				new ProjectCommand(ProjectCommandKind.Build, "dotnet build" + target),
				new ProjectCommand(ProjectCommandKind.Test, "dotnet test" + target),
			]);
		}
	}

	/// <summary>The explicit target argument for <c>dotnet build</c> and <c>dotnet test</c>.
	/// <br/>
	/// With exactly one project or solution file in the folder the command finds it on its
	/// own and needs none. With more than one, <c>dotnet</c> refuses to guess, so the
	/// chosen file is named.</summary>
	private static string DotNetTarget(Folder folder, string file)
	{
		// Project and solution files are counted together, because dotnet refuses to guess between
		// any two of them. Example: App.csproj alone gives 1 and no argument; App.csproj with
		// App.sln gives 2 and " App.sln".
		var alsoProjects = folder.Files.Count(n => DotNetProjectExtensions.Concat(DotNetSolutionExtensions).Any(e => n.EndsWith(e, StringComparison.OrdinalIgnoreCase)));
		// The leading space lets callers append the result straight after "dotnet build" or
		// "dotnet test".
		return alsoProjects != 1 ? " " + file : "";
	}

	private static DetectedProject DetectNode(Folder folder, List<Folder> all)
	{
		if (!folder.Has("package.json")) return null;

		// Parse leniently - package.json in the wild is JSONC and occasionally malformed.
		JsonElement? manifest = null;
		// An unreadable or malformed manifest leaves the manifest null. The folder still counts as
		// a Node project, with no scripts and the default manager.
		try
		{
			using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder.FullPath, "package.json")),
				new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
			// Clone detaches the element from the document, which is disposed when the using scope
			// ends; without it the manifest would be read after disposal.
			if (document.RootElement.ValueKind == JsonValueKind.Object) manifest = document.RootElement.Clone();
		}
		catch { }

		var scripts = new Dictionary<string, string>(StringComparer.Ordinal);
		if (manifest is { } m && m.TryGetProperty("scripts", out var scriptsElement) && scriptsElement.ValueKind == JsonValueKind.Object)
		{
			// Non-string script values are skipped; the empty-string fallback is never reached for
			// a string value.
			foreach (var script in scriptsElement.EnumerateObject())
				if (script.Value.ValueKind == JsonValueKind.String) scripts[script.Name] = script.Value.GetString() ?? "";
		}

		var typescript = folder.Has("tsconfig.json") || HasDependency(manifest, "typescript");

		var (manager, manifestFolder) = NodePackageManager(folder, manifest);

		var commands = new List<ProjectCommand>();

		// Install only from the folder that holds the lock file, or from a standalone
		// package with no lock file and no enclosing package. A package below a lock file
		// belongs to that root's install graph - running its own install would build a
		// mismatched tree.
		if (manifestFolder == folder || (manifestFolder is null && !folder.Ancestors().Any(a => a.Has("package.json"))))
		{
			// "npm ci" needs a lock file, so it is chosen only when a lock file was found;
			// otherwise plain "npm install".
			commands.Add(new ProjectCommand(ProjectCommandKind.Install, manager == "npm" ? (manifestFolder != null ? "npm ci" : "npm install") : manager + " install"));
		}

		// Array order decides ties: "build" beats "compile" and "typecheck" beats "type-check",
		// because only the first script of each command kind is kept.
		foreach (var kind in NodeScriptKinds)
		{
			if (!scripts.TryGetValue(kind, out var body)) continue;

			// npm's own placeholder. Running it exits non-zero, and "test failed" is the one
			// failure a coding model must not be handed when no test exists.
			if (kind == "test" && body.Contains("no test specified", StringComparison.OrdinalIgnoreCase)) continue;

			// "typecheck" and "type-check" both reach the default arm.
			var commandKind = kind switch
			{
				"build" or "compile" => ProjectCommandKind.Build,
				"test" => ProjectCommandKind.Test,
				"lint" => ProjectCommandKind.Lint,
				_ => ProjectCommandKind.TypeCheck,
			};

			if (commands.Any(c => c.Kind == commandKind)) continue;
			commands.Add(new ProjectCommand(commandKind, NodeScriptCommand(manager, kind)));
		}

		// TypeScript without a type-check script: run the compiler itself - but not under
		// bun, which has its own toolchain and does not reliably ship tsc. For other
		// package managers the compiler may not be installed, so this is a guess rather
		// than a promise - and --no-install makes a guess that is wrong fail at once,
		// with a clear message, instead of downloading a compiler mid-run.
		if (typescript && folder.Has("tsconfig.json") && manager != "bun"
		    && !commands.Any(c => c.Kind == ProjectCommandKind.TypeCheck))
		{
			commands.Add(new ProjectCommand(ProjectCommandKind.TypeCheck, "npx --no-install tsc --noEmit"));
		}

		return new DetectedProject(folder.Relative, Ecosystem.Node, (typescript ? "TypeScript" : "JavaScript") + " on Node, " + manager, commands);
	}

	/// <summary>How a script is run under a package manager.
	/// <br/><c>bun test</c> is bun's own built-in runner and is not the same command as
	/// <c>bun run test</c>, which runs the script named "test" - so under bun every script
	/// goes through <c>run</c>. Other managers run "test" by their own shorthand and every
	/// other script through <c>run</c>.</summary>
	internal static string NodeScriptCommand(string manager, string script)
	{
		// Examples: (pnpm, test) gives "pnpm test", (bun, test) gives "bun run test", (npm, lint)
		// gives "npm run lint".
		return manager != "bun" && script == "test" ? manager + " test" : manager + " run " + script;
	}

	private static bool HasDependency(JsonElement? manifest, string name)
	{
		if (!manifest.HasValue) return false;
		foreach (var bag in new[] { "dependencies", "devDependencies" })
		{
			if (manifest.Value.TryGetProperty(bag, out var deps) && deps.ValueKind == JsonValueKind.Object && deps.TryGetProperty(name, out _))
				return true;
		}
		return false;
	}

	private static (string Manager, Folder ManifestFolder) NodePackageManager(Folder folder, JsonElement? manifest)
	{
		// package.json's packageManager field names the manager explicitly and wins.
		string declared = null;
		if (manifest.HasValue && manifest.Value.TryGetProperty("packageManager", out var pm) && pm.ValueKind == JsonValueKind.String)
		{
			var name = (pm.GetString() ?? "").Split('@')[0].Trim().ToLowerInvariant();
			if (name is "npm" or "pnpm" or "yarn" or "bun") declared = name;
		}

		// The nearest lock file wins, walking upward from this folder. Within one folder the
		// precedence is pnpm, yarn, bun, then npm.
		foreach (var candidate in folder.SelfAndAncestors())
		{
			var manager = candidate.Has("pnpm-lock.yaml") ? "pnpm"
				: candidate.Has("yarn.lock") ? "yarn"
				: candidate.Has("bun.lockb") || candidate.Has("bun.lock") ? "bun"
				: candidate.Has("package-lock.json") ? "npm"
				: null;
			// The declared manager overrides the name, but the install folder is still the one
			// holding the lock file.
			if (manager is not null) return (declared ?? manager, candidate);

			// A monorepo root that names its manager but has not been installed yet.
			if (declared is null && candidate.Has("pnpm-workspace.yaml")) return ("pnpm", null);
		}

		// With no lock file anywhere above, the default is npm, and there is no install folder.
		return (declared ?? "npm", null);
	}

	private static DetectedProject DetectPython(Folder folder)
	{
		var hasManifest = folder.Has("pyproject.toml") || folder.Has("setup.py") || folder.Has("setup.cfg") || folder.Has("Pipfile");
		// Matches any requirements*.txt, e.g. requirements-dev.txt.
		var requirementsFiles = folder.Files.Where(n => n.StartsWith("requirements", StringComparison.OrdinalIgnoreCase) && n.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)).ToList();
		if (!hasManifest && requirementsFiles.Count == 0) return null;

		// A folder with only a requirements file, below a Python project, belongs to that
		// project.
		if (!hasManifest && folder.Ancestors().Any(IsPythonProject)) return null;

		var pyproject = ReadSmall(folder, "pyproject.toml");
		var setupCfg = ReadSmall(folder, "setup.cfg");
		var toxIni = ReadSmall(folder, "tox.ini");
		var requirementsText = string.Concat(requirementsFiles.Select(r => ReadSmall(folder, r)));
		var manifestText = pyproject + "\n" + setupCfg + "\n" + requirementsText + "\n" + ReadSmall(folder, "Pipfile");

		// Precedence is uv, poetry, pipenv, pdm, then pip. Poetry is also recognised from its
		// pyproject section when it has no lock file.
		var manager = folder.Has("uv.lock") ? "uv"
			: folder.Has("poetry.lock") || pyproject.Contains("[tool.poetry]", StringComparison.Ordinal) ? "poetry"
			: folder.Has("Pipfile") ? "pipenv"
			: folder.Has("pdm.lock") ? "pdm"
			: "pip";

		// How a tool is run once dependencies live in a managed environment.
		string Run(string tool) => manager == "pip" ? tool : manager + " run " + tool;

		// Plain pip with only a differently named requirements file (say requirements-dev.txt), or
		// with only setup.cfg, gets no install command.
		string install = manager switch
		{
			"uv" => "uv sync",
			"poetry" => "poetry install",
			"pipenv" => "pipenv install --dev",
			"pdm" => "pdm install",
			_ => requirementsFiles.Any(r => r.Equals("requirements.txt", StringComparison.OrdinalIgnoreCase)) ? "pip install -r requirements.txt"
				: pyproject.Length > 0 || folder.Has("setup.py") ? "pip install -e ."
				: null,
		};

		var commands = new List<ProjectCommand>();
		if (install is not null) commands.Add(new ProjectCommand(ProjectCommandKind.Install, install));

		// The manifest check is a case-insensitive substring, so any mention of pytest in the
		// manifests or requirements turns the test command on.
		var pytest = folder.Has("pytest.ini") || folder.Has("conftest.py") || File.Exists(Path.Combine(folder.FullPath, "tests", "conftest.py"))
			|| manifestText.Contains("pytest", StringComparison.OrdinalIgnoreCase) || toxIni.Contains("[pytest]", StringComparison.Ordinal);
		if (pytest)
		{
			// `python -m pytest` puts the workspace on sys.path; a bare `pytest` often does not,
			// which turns an import error into a collection failure.
			commands.Add(new ProjectCommand(ProjectCommandKind.Test,
				manager == "pip" ? "python" + " -m pytest" : Run("pytest")));
		}

		if (folder.Has("ruff.toml") || folder.Has(".ruff.toml") || pyproject.Contains("[tool.ruff", StringComparison.Ordinal) || HasWord(requirementsText, "ruff"))
			commands.Add(new ProjectCommand(ProjectCommandKind.Lint, Run("ruff check")));

		if (folder.Has("mypy.ini") || pyproject.Contains("[tool.mypy", StringComparison.Ordinal) || HasWord(requirementsText, "mypy"))
			commands.Add(new ProjectCommand(ProjectCommandKind.TypeCheck, Run("mypy .")));

		return new DetectedProject(folder.Relative, Ecosystem.Python, "Python, " + manager, commands);
	}

	private static bool IsPythonProject(Folder f) =>
		f.Has("pyproject.toml") || f.Has("setup.py") || f.Has("setup.cfg") || f.Has("Pipfile");

	/// <summary>Whether a dependency list names a package - matched against lines, since a
	/// requirements file names packages at line starts and a substring match would find
	/// "mypy" inside an unrelated name.</summary>
	private static bool HasWord(string text, string word) =>
		Regex.IsMatch(text, "(?im)^\\s*" + word + "\\b");

	private static DetectedProject DetectGo(Folder folder)
	{
		if (!folder.Has("go.mod")) return null;
		return new DetectedProject(folder.Relative, Ecosystem.Go, "Go",
		[
			new ProjectCommand(ProjectCommandKind.Build, "go build ./..."),
			new ProjectCommand(ProjectCommandKind.Test, "go test ./..."),
			new ProjectCommand(ProjectCommandKind.Lint, "go vet ./..."),
		]);
	}

	private static DetectedProject DetectRust(Folder folder)
	{
		if (!folder.Has("Cargo.toml")) return null;
		// A crate under an enclosing Cargo.toml belongs to that one cargo graph, so the
		// enclosing Cargo.toml claims descendants, with no commands of their own.
		if (folder.Ancestors().Any(a => a.Has("Cargo.toml"))) return null;
		return new DetectedProject(folder.Relative, Ecosystem.Rust, "Rust, Cargo",
		[
			new ProjectCommand(ProjectCommandKind.Build, "cargo build"),
			new ProjectCommand(ProjectCommandKind.Test, "cargo test"),
			new ProjectCommand(ProjectCommandKind.Lint, "cargo clippy"),
			new ProjectCommand(ProjectCommandKind.TypeCheck, "cargo check"),
		]);
	}

	private static IEnumerable<DetectedProject> DetectJvm(Folder folder)
	{
		// A folder can hold both Gradle and Maven files; each is checked separately, so both may
		// be reported.
		if (GradleFiles.Any(folder.Has))
		{
			// A Gradle root declares its subprojects in settings.gradle(.kts), and a build
			// there runs them; a folder below a Gradle root gets no commands of its own.
			if (!folder.Ancestors().Any(a => GradleFiles.Any(a.Has)))
			{
				// A wrapper script in the folder is preferred over a globally installed tool.
				var gradle = folder.Has("gradlew") || folder.Has("gradlew.bat") ? "./gradlew" : "gradle";
				yield return new DetectedProject(folder.Relative, Ecosystem.Jvm, "Java/Kotlin, Gradle",
				[
					new ProjectCommand(ProjectCommandKind.Build, gradle + " build"),
					new ProjectCommand(ProjectCommandKind.Test, gradle + " test"),
				]);
			}
		}

		if (folder.Has("pom.xml"))
		{
			// A pom.xml above declares its modules, and "mvn test" there runs every one.
			if (!folder.Ancestors().Any(a => a.Has("pom.xml")))
			{
				var maven = folder.Has("mvnw") || folder.Has("mvnw.cmd") ? "./mvnw" : "mvn";
				yield return new DetectedProject(folder.Relative, Ecosystem.Jvm, "Java/Kotlin, Maven",
				[
					new ProjectCommand(ProjectCommandKind.Build, maven + " compile"),
					new ProjectCommand(ProjectCommandKind.Test, maven + " test"),
				]);
			}
		}
	}

	/// <summary>Reads a small file, bounded so a pathological manifest cannot stall detection.</summary>
	private static string ReadSmall(Folder folder, string name)
	{
		// Missing or unreadable files read as empty, so every Contains check on them is simply
		// false.
		if (!folder.Has(name)) return "";
		try
		{
			using var reader = new StreamReader(Path.Combine(folder.FullPath, name));
			// Reads at most 64K characters; anything beyond is not seen, so a section that appears
			// only after that point goes undetected.
			var buffer = new char[64 * 1024];
			var read = reader.ReadBlock(buffer, 0, buffer.Length);
			return new string(buffer, 0, read);
		}
		catch { return ""; }
	}
}
