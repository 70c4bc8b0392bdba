namespace Fenrefen.Cli.Acp;

/// <summary>
/// A JSON-RPC error: thrown by a handler to answer a request with <c>error {code, message}</c>, and raised by
/// <see cref="JsonRpcConnection.RequestAsync"/> when the other end answers with one.
/// </summary>
internal sealed class JsonRpcException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
