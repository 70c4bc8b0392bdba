// The desktop IDE's part in the core library's jobs, and no more: the host's identity, a turn with the dev-server and
// website-pane tools handed to it (the pane: a headless Chromium, see ChromiumPane.cs), the person's answers at this
// console, and the cloud pane's lists. Signed in through FENREFEN_ACCESS_TOKEN_FILE; the server is TEMPRAPP_SERVER_URL.
//   DesktopHost -m MODEL PROMPT...   one turn in the current folder, its tool calls and answer printed
//   DesktopHost cloud [--all]        the connected repositories and your (or all) cloud tasks
using DesktopHost;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Tools.Preview;

AgentHost.Initialize(".fenrefen", "fenrefen-ide", "Sign in from the Account menu.",
    "Your session has expired. Sign in again from the Account menu.", "Settings > Allowed commands",
    (message, ex) => Console.Error.WriteLine(ex is null ? message : $"{message}: {ex.Message}"));
if (TokenStore.Load() is not { } tokens)
{
    Console.Error.WriteLine("Not signed in: point FENREFEN_ACCESS_TOKEN_FILE at a session.");
    return 3;
}

try
{
    if (args is ["cloud", ..]) return await ListCloudAsync(mine: !args.Contains("--all"));
    if (args is ["-m", var model, _, ..]) return await RunTurnAsync(model, string.Join(' ', args[2..]), tokens.Tier);
    Console.Error.WriteLine("Usage: DesktopHost -m MODEL PROMPT...  |  DesktopHost cloud [--all]");
    return 2;
}
catch (Exception e) when (e is CloudAgentsClient.CloudAgentsException or RunErrorException or NotSignedInException or ModelNotAllowedException or HttpRequestException)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

// The cloud pane's lists: the connected repositories, then your tasks (or the organization's).
static async Task<int> ListCloudAsync(bool mine)
{
    Console.WriteLine("Repositories:");
    foreach (var repo in await CloudAgentsClient.RepositoriesAsync()) Console.WriteLine($"  {repo.Repo}  (agent {repo.Agent}, model {repo.Model})");
    var tasks = await CloudAgentsClient.ListAsync(mine);
    Console.WriteLine(mine ? "Your tasks:" : "Tasks:");
    foreach (var task in tasks) Console.WriteLine($"  {task.Id}  {task.Status,-17} {task.Repo}  {task.Kind}  {task.Prompt}");
    if (tasks.Count == 0) Console.WriteLine("  (none)");
    return 0;
}

// One turn in the current folder, as the chat builds its runner, with the preview tools handed to it.
static async Task<int> RunTurnAsync(string model, string prompt, LicenseTier tier)
{
    var root = Directory.GetCurrentDirectory();
    var runner = new AgentTurnRunner(new RunClient(), model, new ApprovalService(ApprovalMode.Interactive, root), new EmbeddingsClient(), null, [], tier, root)
    {
        SessionId = Guid.NewGuid().ToString(),
        ApprovalPrompt = (request, _) => Task.FromResult(Ask($"Allow: {request.Summary}?") ? ToolApprovalChoice.Approve : ToolApprovalChoice.Decline),
    };
    var vision = (await ModelCatalogClient.ListAsync()).Any(m => m.Id == model && m.SupportsVision == true);

    // Dev servers from .agent/launch.json, and the pane's page through a BrowserSession.
    BrowserSession? browser = null;
    await using var pane = new ChromiumPane((method, json) => browser!.Receive(method, json));
    browser = new BrowserSession(pane);
    var servers = new DevServerManager(new DevServerProcessFactory(), new PortProbe(), root);
    var trusted = new List<string>();
    var preview = new PreviewToolset(servers, browser, () => vision, () => trusted);
    preview.LaunchTrustNeeded += file =>
    {
        if (Ask($"{file.Path} came with this folder and runs its commands. Allow it?")) trusted.Add(LaunchConfigReader.TrustEntry(file));
    };
    preview.ServerReady += info =>
    {
        browser.HomeUrl = info.Url;
        Console.WriteLine($"[pane] opening {info.Url}");
        try { browser.NavigateAsync(info.Url!, null, CancellationToken.None).GetAwaiter().GetResult(); }
        catch (PreviewPaneException e) { Console.WriteLine($"[pane] {e.Message}"); }
    };
    runner.Preview = preview;

    runner.ToolCallStarted += e => Console.WriteLine($"> {e.ToolName}: {e.Summary}");
    runner.ToolCallCompleted += e => Console.WriteLine((e.IsError ? "  failed: " : "  ") + e.Result?.TrimEnd().Replace("\n", "\n  "));
    try
    {
        Console.WriteLine((await runner.RunTurnAsync([], prompt, CancellationToken.None)).AssistantText);
        return 0;
    }
    finally
    {
        await servers.StopAllAsync();
    }
}

// A yes/no question to the person at this console; anything but yes is no.
static bool Ask(string question)
{
    Console.Write(question + " [y/N] ");
    var answer = Console.ReadLine();
    if (Console.IsInputRedirected) Console.WriteLine(answer);
    return answer?.Trim().ToLowerInvariant() is "y" or "yes";
}
