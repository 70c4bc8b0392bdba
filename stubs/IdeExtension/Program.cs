// Stands in for an editor's Fenrefen extension (VS Code, JetBrains) that `/ide` links to. It writes the lock file
// <root>/ide/<port>.lock the CLI looks for (pid, ideName, workspaceFolders, url, authToken) and answers on that
// loopback port, to requests carrying the lock's token: GET /ping; GET /selection, what POST /selection last set
// (the editor's selection: filePath, startLine, endLine, text); POST /diff (filePath, newContents, title), kept and
// answered with "accepted" as --accept-diffs says; POST /diffs/close. GET /diffs lists the diffs open.
// Usage: IdeExtension --root <config folder> --folder <workspace> [--name NAME] [--accept-diffs true|false]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

string Arg(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
var root = Arg("--root", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fenrefen-cli"));
var folder = Path.GetFullPath(Arg("--folder", Environment.CurrentDirectory));
var accept = Arg("--accept-diffs", "true") == "true";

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
while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var body = request.HasEntityBody ? JsonNode.Parse(await new StreamReader(request.InputStream).ReadToEndAsync()) as JsonObject : null;
    var (status, answer) = request.Headers["Authorization"] != "Bearer " + token
        ? (401, new JsonObject { ["error"] = "bad token" })
        : (request.HttpMethod, request.Url!.AbsolutePath) switch
        {
            ("GET", "/ping") => (200, new JsonObject { ["ok"] = true }),
            ("GET", "/selection") => (200, (JsonObject)selection.DeepClone()),
            ("POST", "/selection") when body is not null => (200, selection = body),
            ("POST", "/diff") when body is not null => (200, Add(diffs, body, accept)),
            ("POST", "/diffs/close") => (200, new JsonObject { ["closed"] = Clear(diffs) }),
            ("GET", "/diffs") => (200, new JsonObject { ["open"] = diffs.DeepClone() }),
            _ => (404, new JsonObject { ["error"] = "no such route" }),
        };
    var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

static JsonObject Add(JsonArray diffs, JsonObject diff, bool accept)
{
    diffs.Add(diff.DeepClone());
    return new JsonObject { ["accepted"] = accept };
}

static int Clear(JsonArray diffs)
{
    var n = diffs.Count;
    diffs.Clear();
    return n;
}
