// Stand-in for the vendor's Fenrefen server, which can't be had here: an in-memory program on
// 127.0.0.1 (start it with --urls http://127.0.0.1:PORT) that serves the routes the CLI calls.
// Every answer is computed from what the request sends; a licence key is always refused.
using FenrefenServer;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var state = new ServerState();

app.MapAccountRoutes(state);
app.MapRunRoutes(state);
app.MapRunnerRoutes(state);

app.Run();
