using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Fenrefen.Tests;

/// OpenTelemetry export from a real run, switched on in the user's settings env and sent over OTLP/HTTP to the
/// collector stand-in (stubs/OtlpReceiver).
public class TelemetryTests(TurnStandIn server) : IClassFixture<TurnStandIn>
{
    [Fact]
    public async Task ARunsMetricsAndEventsReachTheCollector()
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "OtlpReceiver.dll"), "--urls", "http://127.0.0.1:0" }) start.ArgumentList.Add(a);
        using var receiver = Process.Start(start)!;
        try
        {
            var address = (await receiver.StandardOutput.ReadLineAsync())!;
            var home = Cli.NewHome();
            Directory.CreateDirectory(Path.Combine(home, ".fenrefen-cli"));
            File.WriteAllText(Path.Combine(home, ".fenrefen-cli", "settings.json"), new JsonObject
            {
                ["env"] = new JsonObject
                {
                    ["FENREFEN_ENABLE_TELEMETRY"] = "1", ["OTEL_METRICS_EXPORTER"] = "otlp",
                    ["OTEL_LOGS_EXPORTER"] = "otlp", ["OTEL_EXPORTER_OTLP_ENDPOINT"] = address,
                },
            }.ToJsonString());

            var result = server.Run(home, "-m", "alpha/standard", "-y", "--no-sandbox", "tool write_file {\"path\":\"t.txt\",\"content\":\"a\\nb\\n\"}");
            Assert.True(result.ExitCode == 0, result.Stdout + result.Stderr);

            using var http = new HttpClient();
            var received = (await http.GetFromJsonAsync<JsonArray>(address + "/received"))!;
            string[] Texts(string signal) => received.Where(r => (string)r!["signal"]! == signal)
                .SelectMany(r => r!["texts"]!.AsArray().Select(t => (string)t!)).ToArray();
            Assert.Subset(Texts("metrics").ToHashSet(), new HashSet<string> { "fenrefen.session.count", "fenrefen.token.usage", "fenrefen.lines_of_code.count", "fenrefen.code_edit_tool.decision" });
            Assert.Subset(Texts("logs").ToHashSet(), new HashSet<string> { "fenrefen.user_prompt", "fenrefen.api_request", "fenrefen.tool_result", "<REDACTED>" });
        }
        finally
        {
            receiver.Kill(entireProcessTree: true);
        }
    }
}
