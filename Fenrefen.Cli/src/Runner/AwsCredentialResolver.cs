using System.Net.Http.Json;
using System.Text.Json;

namespace Fenrefen.Cli.Runner;

/// <summary>AWS credentials: a key pair, with a session token and expiry when they are temporary.</summary>
public sealed record AwsCredentials(
    string AccessKeyId,
    string SecretAccessKey,
    string? SessionToken,
    DateTime? Expiration);

/// <summary>An STS answer the resolver could not use, carrying STS's own account of why.</summary>
public sealed class AwsException(string type, string message) : Exception($"{type}: {message}")
{
    /// <summary>
    /// Keeps STS's error type apart from the message, which reads "type: message".
    /// </summary>
    public string Type { get; } = type;
}
