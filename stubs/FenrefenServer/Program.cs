// Stand-in for the vendor's Fenrefen server, which can't be had here: an in-memory program on
// 127.0.0.1 (start it with --urls http://127.0.0.1:PORT) that serves the routes the CLI calls.
// Every answer is computed from what the request sends; a licence key is always refused.
// Settings (command line --Name=value or environment): DeviceCodeSeconds, DevicePollSeconds (device sign-in),
// AccessTokenSeconds (session lifetime), LatestVersion (what /updates/cli/latest.json names).
using FenrefenServer;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var config = app.Configuration;
var state = new ServerState
{
    DeviceCodeLifetime = TimeSpan.FromSeconds(config.GetValue("DeviceCodeSeconds", 900)),
    DevicePollInterval = TimeSpan.FromSeconds(config.GetValue("DevicePollSeconds", 5)),
    AccessTokenLifetime = TimeSpan.FromSeconds(config.GetValue("AccessTokenSeconds", 3600)),
};
if (config["LatestVersion"] is { Length: > 0 } latest) state.LatestVersions["cli"] = latest;

app.MapAccountRoutes(state);
app.MapRunRoutes(state);
app.MapCloudRoutes(state);
app.MapRunnerRoutes(state);

app.Run();
