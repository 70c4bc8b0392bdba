// Stands in for an OpenTelemetry collector's OTLP/HTTP receiver, on 127.0.0.1: POST /v1/metrics and
// /v1/logs take protobuf export requests and record what came (the signal, the size, and every text the
// protobuf carries: metric and event names, attribute keys and values); GET /received answers that record
// as JSON. Start it with `--urls http://127.0.0.1:0`: its first line on stdout is the address it bound.
using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
var received = new ConcurrentQueue<object>();

app.MapPost("/v1/{signal}", async (string signal, HttpRequest request) =>
{
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    var bytes = body.ToArray();
    var texts = new List<string>();
    Protobuf.Texts(bytes, texts);
    received.Enqueue(new { signal, contentType = request.ContentType, bytes = bytes.Length, texts });
    Console.WriteLine($"{signal}: {bytes.Length} bytes, {texts.Count} texts");
    // An empty Export*ServiceResponse: everything was accepted.
    return Results.Bytes([], "application/x-protobuf");
});
app.MapGet("/received", () => Results.Json(received.ToArray()));

await app.StartAsync();
Console.WriteLine(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
await app.WaitForShutdownAsync();

static class Protobuf
{
    /// <summary>Walks a protobuf message without its schema: a length-delimited field that is printable UTF-8 is
    /// taken as a text, one that parses as a message is walked in turn. False when the bytes aren't a message.</summary>
    public static bool Texts(ReadOnlySpan<byte> message, List<string> texts)
    {
        var found = new List<string>();
        var at = 0;
        while (at < message.Length)
        {
            if (!Varint(message, ref at, out var tag)) return false;
            switch (tag & 7)
            {
                case 0: if (!Varint(message, ref at, out _)) return false; break;
                case 1: at += 8; break;
                case 5: at += 4; break;
                case 2:
                    if (!Varint(message, ref at, out var length) || length > (ulong)(message.Length - at)) return false;
                    var field = message.Slice(at, (int)length);
                    at += (int)length;
                    var text = Encoding.UTF8.GetString(field);
                    if (field.Length > 0 && !text.Any(c => char.IsControl(c) || c == '\uFFFD')) found.Add(text);
                    else if (!Texts(field, found)) return false;
                    break;
                default: return false;
            }
            if (at > message.Length) return false;
        }
        texts.AddRange(found);
        return true;
    }

    private static bool Varint(ReadOnlySpan<byte> bytes, ref int at, out ulong value)
    {
        value = 0;
        for (var shift = 0; shift < 64 && at < bytes.Length; shift += 7)
        {
            var b = bytes[at++];
            value |= (ulong)(b & 0x7f) << shift;
            if (b < 0x80) return true;
        }
        return false;
    }
}
