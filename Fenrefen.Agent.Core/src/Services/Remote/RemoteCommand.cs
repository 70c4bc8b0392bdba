using System.Text.Json;

namespace Fenrefen.Agent.Core.Services.Remote;

/// <summary>
/// One command from a browser remote: an Id to name it later, a Kind to route on, and the payload for that kind.
/// </summary>
public sealed record RemoteCommand(string Id, string Kind, JsonElement Payload);
