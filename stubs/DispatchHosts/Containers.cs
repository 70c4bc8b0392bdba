using System.Diagnostics;

namespace DispatchHosts;

/// <summary>
/// The one "machine" every platform stand-in here runs its containers on: a container of the one image it knows
/// (--image) is a local process of that image's entrypoint (--entrypoint, e.g. "dotnet /path/fenrefen.dll runner")
/// with the container's command after it. The process gets this program's own environment (what the image and the
/// platform's task role provide) plus the container's, and its filesystem mounts are folders of its own: /work and
/// /tmp always, plus the volumes and binds the platform was asked for. A path under a mount, in an argument or an
/// environment value, is read as the folder's.
/// </summary>
public sealed class Containers(string image, string[] entrypoint, string root)
{
    public sealed class Container
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public Dictionary<string, string> Labels { get; init; } = new();
        public string State { get; set; } = "created";
        public int? ExitCode { get; set; }
        public Process? Process { get; set; }
        public TaskCompletionSource Exited { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public required string Folder { get; init; }
        public DateTime Created { get; } = DateTime.UtcNow;
    }

    public string Image { get; } = image;

    /// <summary>Where this program answers, for what a platform tells its containers about itself.</summary>
    public string Origin { get; set; } = "";
    private readonly List<Container> _all = [];

    public Container Create(string name, Dictionary<string, string>? labels = null)
    {
        var id = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant() + Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
        var container = new Container { Id = id, Name = name, Labels = labels ?? new(), Folder = Directory.CreateDirectory(Path.Combine(root, id[..12])).FullName };
        lock (_all) _all.Add(container);
        return container;
    }

    public Container? Find(string idOrName)
    {
        lock (_all)
            return _all.FirstOrDefault(c => c.Name == idOrName || (idOrName.Length >= 12 && c.Id.StartsWith(idOrName, StringComparison.Ordinal)));
    }

    public List<Container> All()
    {
        lock (_all) return [.. _all];
    }

    /// <summary>A folder of the container's own that a platform mounts at <paramref name="path"/>.</summary>
    public static string Volume(Container container, string path) =>
        Directory.CreateDirectory(Path.Combine(container.Folder, "mounts", path.Trim('/').Replace('/', '_'))).FullName;

    /// <param name="platform">What the platform itself gives every container (its endpoints, its identity), under the container's own environment.</param>
    public void Run(Container container, IEnumerable<string> command, IDictionary<string, string> env, IDictionary<string, string>? mounts = null,
        IDictionary<string, string>? platform = null)
    {
        var table = new Dictionary<string, string>(mounts ?? new Dictionary<string, string>())
        {
            ["/work"] = Volume(container, "/work"),
            ["/tmp"] = Volume(container, "/tmp"),
        };
        string Host(string value)
        {
            foreach (var (inside, outside) in table.OrderByDescending(m => m.Key.Length))
                if (value == inside || value.StartsWith(inside + "/", StringComparison.Ordinal)) return outside + value[inside.Length..];
            return value;
        }

        var start = new ProcessStartInfo(entrypoint[0]) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var argument in entrypoint.Skip(1)) start.ArgumentList.Add(argument);
        foreach (var argument in command) start.ArgumentList.Add(Host(argument));
        foreach (var (name, value) in platform ?? new Dictionary<string, string>()) start.Environment[name] = value;
        foreach (var (name, value) in env) start.Environment[name] = Host(value);
        // The image's defaults for the runner's own paths, where the container's filesystem puts them.
        start.Environment["TMPDIR"] = table["/tmp"];
        if (!env.ContainsKey("FENREFEN_RUNNER_WORK_DIR")) start.Environment["FENREFEN_RUNNER_WORK_DIR"] = table["/work"];
        if (table.TryGetValue("/run/fenrefen-secrets", out var secrets)) start.Environment["FENREFEN_RUNNER_SECRETS_DIR"] = secrets;
        var log = new StreamWriter(Path.Combine(container.Folder, "log.txt")) { AutoFlush = true };
        var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (log) log.WriteLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (log) log.WriteLine(e.Data); };
        process.Exited += (_, _) =>
        {
            process.WaitForExit();
            container.ExitCode = process.ExitCode;
            container.State = "exited";
            lock (log) log.Dispose();
            container.Exited.TrySetResult();
        };
        container.Process = process;
        container.State = "running";
        process.Start();
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public void Remove(Container container)
    {
        if (container.Process is { HasExited: false } process)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            container.ExitCode ??= 137;
        }
        lock (_all) _all.Remove(container);
    }
}
