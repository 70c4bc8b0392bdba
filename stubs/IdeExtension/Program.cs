// Stands in for an editor's Fenrefen extension (VS Code, JetBrains) that `/ide` links to. It writes the lock file
// <root>/ide/<port>.lock the CLI looks for (pid, ideName, workspaceFolders, url, authToken) and answers on that
// loopback port, to requests carrying the lock's token: GET /ping; GET /selection, what POST /selection last set
// (the editor's selection: filePath, startLine, endLine, text); POST /diff (filePath, newContents, title), kept open
// and answered {accepted} once the person in the editor decides: POST /diffs/decide {accepted: true|false} gives the
// oldest open diff its verdict. POST /diffs/close answers the open ones with no verdict. GET /diffs lists them.
// Usage: IdeExtension --root <config folder> --folder <workspace> [--name NAME]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

string Arg(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
var root = Arg("--root", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fenrefen-cli"));
var folder = Path.GetFullPath(Arg("--folder", Environment.CurrentDirectory));

var probe = new TcpListener(IPAddress.Loopback, 0);
probe.Start();
var port = ((IPEndPoint)probe.LocalEndpoint).Port;
probe.Stop();
var url = $"http://127.0.0.1:{port}/";
var token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
var listener = new HttpListener();
listener.Prefixes.Add(url);
listener.Start();

var lockFile = Path.Combine(root, "ide", port + ".lock");
Directory.CreateDirectory(Path.GetDirectoryName(lockFile)!);
File.WriteAllText(lockFile, new JsonObject
{
    ["pid"] = Environment.ProcessId,
    ["ideName"] = Arg("--name", "Stand-in IDE"),
    ["workspaceFolders"] = new JsonArray(folder),
    ["url"] = url.TrimEnd('/'),
    ["authToken"] = token,
}.ToJsonString());
AppDomain.CurrentDomain.ProcessExit += (_, _) => File.Delete(lockFile);
Console.CancelKeyPress += (_, _) => File.Delete(lockFile);
Console.WriteLine(url);

JsonObject selection = new() { ["filePath"] = "", ["startLine"] = 0, ["endLine"] = 0, ["text"] = "" };
var diffs = new JsonArray();
// The /diff requests still waiting for a verdict, in the order of diffs.
var waiting = new Queue<HttpListenerContext>();
while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var body = request.HasEntityBody ? JsonNode.Parse(await new StreamReader(request.InputStream).ReadToEndAsync()) as JsonObject : null;
    var authorized = request.Headers["Authorization"] == "Bearer " + token;
    if (authorized && (request.HttpMethod, request.Url!.AbsolutePath) is ("POST", "/diff") && body is not null)
    {
        diffs.Add(body.DeepClone());
        waiting.Enqueue(context);
        continue;
    }
    var (status, answer) = !authorized
        ? (401, new JsonObject { ["error"] = "bad token" })
        : (request.HttpMethod, request.Url!.AbsolutePath) switch
        {
            ("GET", "/ping") => (200, new JsonObject { ["ok"] = true }),
            ("GET", "/selection") => (200, (JsonObject)selection.DeepClone()),
            ("POST", "/selection") when body is not null => (200, selection = body),
            ("POST", "/diffs/decide") when body?["accepted"] is JsonValue v && v.TryGetValue<bool>(out var verdict) && diffs.Count > 0
                => (200, new JsonObject { ["decided"] = Answer(diffs, waiting, 1, verdict) }),
            ("POST", "/diffs/decide") => (409, new JsonObject { ["error"] = "no diff is open, or no accepted: true|false" }),
            ("POST", "/diffs/close") => (200, new JsonObject { ["closed"] = Answer(diffs, waiting, diffs.Count, null) }),
            ("GET", "/diffs") => (200, new JsonObject { ["open"] = diffs.DeepClone() }),
            _ => (404, new JsonObject { ["error"] = "no such route" }),
        };
    Respond(context, status, answer);
}

static void Respond(HttpListenerContext context, int status, JsonObject answer)
{
    var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

// The oldest n open diffs get the verdict (null: none) and leave the editor.
static int Answer(JsonArray diffs, Queue<HttpListenerContext> waiting, int n, bool? accepted)
{
    for (var i = 0; i < n; i++)
    {
        diffs.RemoveAt(0);
        try { Respond(waiting.Dequeue(), 200, new JsonObject { ["accepted"] = accepted }); }
        catch (HttpListenerException) { } // the CLI stopped waiting
    }
    return n;
}
