/*
 * JSON request bodies, each property sent under the name its JsonPropertyName gives. Properties
 * are init-only and default to an empty string or an empty list, so none is null unless set so.
 */
using System.Text.Json.Serialization;

namespace Fenrefen.Agent.Core.Models;

public sealed class AutoErrorReportRequest
{
    [JsonPropertyName("product")] public string Product { get; init; } = "";
    [JsonPropertyName("title")] public string Title { get; init; } = "";
    [JsonPropertyName("description")] public string Description { get; init; } = "";
    [JsonPropertyName("licenseKey")] public string LicenseKey { get; init; } = "";
    /// <summary>
    /// HostVersion goes out as "vsVersion" and ClientVersion as "extensionVersion", so renaming a
    /// property changes nothing on the wire.
    /// </summary>
    [JsonPropertyName("vsVersion")] public string HostVersion { get; init; } = "";
    [JsonPropertyName("extensionVersion")] public string ClientVersion { get; init; } = "";
}

public sealed class ExchangeLicenseKeyRequest
{
    [JsonPropertyName("licenseKey")] public string LicenseKey { get; init; } = "";
}

public sealed class RefreshSessionRequest
{
    [JsonPropertyName("refreshToken")] public string RefreshToken { get; init; } = "";
}

public sealed class EmbeddingsRequest
{
    [JsonPropertyName("model")] public string Model { get; init; } = "";
    /// <summary>
    /// All the texts are sent together in one request's "input" array.
    /// </summary>
    [JsonPropertyName("input")] public List<string> Input { get; init; } = new();
}

public sealed class DeviceSignInRequest
{
    [JsonPropertyName("clientName")] public string ClientName { get; init; } = "";
}

public sealed class DeviceTokenRequest
{
    [JsonPropertyName("deviceCode")] public string DeviceCode { get; init; } = "";
}

public sealed class SaveProviderKeyRequest
{
    [JsonPropertyName("apiKey")] public string ApiKey { get; init; } = "";
    [JsonPropertyName("provider")] public string Provider { get; init; } = "";
}
