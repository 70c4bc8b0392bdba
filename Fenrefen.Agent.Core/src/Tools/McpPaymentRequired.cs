/*
 * Detects when an MCP tool or server asks for payment and turns that into refusal text for the
 * model and status text for the user. FromToolResult, FromHttp and FromException each read a
 * different source: a tool result, an HTTP 402 response, or an exception chain. Each yields a
 * Refusal whose price may be null. FromToolListing instead reads a paid flag and price from
 * listing metadata. Prices come from the cheapest USDC option in an accepts array: its integer
 * units are divided by one million and printed without trailing zeros.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Numerics;

namespace Fenrefen.Agent.Core.Tools;

public static class McpPaymentRequired
{
    private const string RefusalPrefix = "Error: the MCP tool '";
    private const string RefusalMarker = "' requires payment (";
    private const string UrlElicitationMarker = "UrlElicitationRequiredErrorData";

    public static string RefusalMessage(string toolName, string priceUsd) =>
        $"Error: the MCP tool '{toolName}' requires payment ({Price(priceUsd)} per call). " +
        "Fenrefen doesn't pay for tools, so it was not run. Don't call it again; if the task needs it, tell the user.";

    public static string StartupMessage(string serverName) =>
        $"MCP server '{serverName}' requires payment to connect. Fenrefen doesn't pay for MCP servers, so its tools aren't available.";

    public static string ListingSuffix(string priceUsd) =>
        $"[Paid tool: {Price(priceUsd)} per call. Fenrefen doesn't pay for tools, so calling it will fail.]";

    public static string UserStatus(string? priceUsd) =>
        priceUsd is null
            ? "Paid tool, not run"
            : $"Paid tool, not run ($" + priceUsd + " per call)";

    /// <summary>
    /// This matches text built by RefusalMessage, because it checks the same prefix and the marker
    /// that follows the tool name, so changing either message format means changing these constants
    /// too.
    /// </summary>
    public static bool IsRefusalMessage(string? text) =>
        text is not null
        && text.StartsWith(RefusalPrefix, StringComparison.Ordinal)
        && text.Contains(RefusalMarker, StringComparison.Ordinal);

    /// <summary>
    /// A null price becomes "a fee", so a message reads "requires payment (a fee per call)".
    /// </summary>
    private static string Price(string? priceUsd) => priceUsd is null ? "a fee" : $"${priceUsd}";

    private static readonly string[] UsdcAssets =
        ["0x833589fCD6eDb6E08f4c7C32D4f71b54bdA02913", "0x036CbD53842c5426634e7929541eC2318f3dCF7e"];

    /// <summary>
    /// PriceUsd is null when a payment demand was found but no USDC price could be read from it.
    /// </summary>
    public sealed record Refusal(string? PriceUsd);

    /// <summary>
    /// Only error results are inspected. Candidates are tried in order: structuredContent, the
    /// x402/error meta entry, then the first text parsed as JSON. The first object with a numeric
    /// x402Version and a non-empty accepts array wins.
    /// </summary>
    public static Refusal? FromToolResult(bool? isError, JsonNode? structuredContent, JsonNode? meta, string? firstText)
    {
        if (isError != true) return null;
        foreach (var node in new[] { structuredContent, meta?["x402/error"], ParseOrNull(firstText) })
        {
            if (node is not JsonObject obj) continue;
            if (obj["x402Version"] is not JsonValue version || version.GetValueKind() != JsonValueKind.Number)
                continue;
            if (obj["accepts"] is JsonArray accepts && accepts.Count > 0)
                return new Refusal(PriceFromAccepts(accepts));
        }
        return null;
    }

    /// <summary>
    /// Any status other than 402 gives null, while a 402 always gives a Refusal. Its price comes
    /// from the decoded header first, then the body, and is otherwise null. Invalid base64 in the
    /// header falls through to the body.
    /// </summary>
    public static Refusal? FromHttp(int status, string? paymentRequiredHeader, string? body)
    {
        if (status != 402) return null;
        if (paymentRequiredHeader is not null)
        {
            try
            {
                if (ParseOrNull(Encoding.UTF8.GetString(Convert.FromBase64String(paymentRequiredHeader.Trim()))) is
                    JsonObject fromHeader && fromHeader["accepts"] is JsonArray fromHeaderAccepts)
                {
                    return new Refusal(PriceFromAccepts(fromHeaderAccepts));
                }
            }
            catch (FormatException)
            {
            }
        }
        if (ParseOrNull(body) is JsonObject bodyObj && bodyObj["accepts"] is JsonArray bodyAccepts)
            return new Refusal(PriceFromAccepts(bodyAccepts));
        return new Refusal(null);
    }

    /// <summary>
    /// The flag must be JSON true, so a string "true" does not count. A missing, negative or
    /// non-numeric price still reports the tool as paid, with a null price.
    /// </summary>
    public static (bool IsPaid, string? PriceUsd) FromToolListing(JsonNode? meta)
    {
        if (meta?["agents-x402/paymentRequired"] is not JsonValue flag
            || flag.GetValueKind() != JsonValueKind.True)
        {
            return (false, null);
        }
        string? price = null;
        if (meta["agents-x402/priceUSD"] is JsonValue priceNode
            && priceNode.GetValueKind() == JsonValueKind.Number
            && priceNode.TryGetValue<decimal>(out var value) && value >= 0)
        {
            price = Format(value);
        }
        return (true, price);
    }

    /// <summary>
    /// Walks the exception and its inner exceptions, outermost first, returning at the first match.
    /// HTTP 402 errors take their price from a body cut out of the message text.
    /// </summary>
    public static Refusal? FromException(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is JsonException json
                && json.Message.Contains(UrlElicitationMarker, StringComparison.Ordinal))
            {
                return new Refusal(null);
            }
            if (e is HttpRequestException httpEx
                && ((int?)httpEx.StatusCode == 402
                    || (httpEx.Data["ModelContextProtocol.HttpStatusCode"] is HttpStatusCode
                        and HttpStatusCode.PaymentRequired)))
            {
                return FromHttp(402, null, BodyFromMessage(httpEx.Message));
            }
        }
        return null;
    }

    /// <summary>
    /// Returns everything after the first "Response body: ", so "failed. Response body: {}" yields
    /// "{}".
    /// </summary>
    internal static string? BodyFromMessage(string message)
    {
        const string marker = "Response body: ";
        var index = message.IndexOf(marker, StringComparison.Ordinal);
        return index < 0 ? null : message[(index + marker.Length)..];
    }

    /// <summary>
    /// Only USDC options with an all-digit amount of 1 to 24 characters count, which keeps the cast
    /// to decimal in range. The smallest amount wins, so 1500000 units gives "1.5", and null
    /// results when no option qualifies.
    /// </summary>
    internal static string? PriceFromAccepts(JsonArray accepts)
    {
        BigInteger? lowest = null;
        foreach (var node in accepts)
        {
            if (node is not JsonObject option || !IsUsdc(option)) continue;
            var amount = StringOrNull(option["amount"]) ?? StringOrNull(option["maxAmountRequired"]);
            if (amount is null || amount.Length == 0 || amount.Length > 24 || !amount.All(c => c is >= '0' and <= '9'))
                continue;
            var value = BigInteger.Parse(amount, CultureInfo.InvariantCulture);
            if (lowest is null || value < lowest) lowest = value;
        }
        return lowest is { } units ? Format(decimal.Divide((decimal)units, 1_000_000m)) : null;
    }

    /// <summary>
    /// An option counts as USDC when extra.name is "usdc" or "usd coin" in any case, or when its
    /// asset matches a listed identifier ignoring case.
    /// </summary>
    private static bool IsUsdc(JsonObject option)
    {
        var name = StringOrNull(option["extra"]?["name"]);
        if (name is not null && (string.Equals(name, "usdc", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "usd coin", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        var asset = StringOrNull(option["asset"]);
        return asset is not null && UsdcAssets.Any(a => a.Equals(asset, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The optional fraction digits drop trailing zeros and the culture always gives a dot, so
    /// 0.010 prints "0.01" and 2 prints "2".
    /// </summary>
    internal static string Format(decimal value) => value.ToString("0.############################", CultureInfo.InvariantCulture);

    private static string? StringOrNull(JsonNode? node)
        => node is JsonValue and { } value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;

    /// <summary>
    /// Blank or malformed text gives null instead of throwing, so callers can chain it with pattern
    /// checks.
    /// </summary>
    private static JsonNode? ParseOrNull(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text); } catch (JsonException) { return null; }
    }
}
