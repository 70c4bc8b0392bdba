namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Which client of the product is talking (e.g. "CLI", "CLI-Headless", "SDK"), stamped on every
/// request to the product's own servers. The host sets it at startup and again once it knows how
/// it was run.
/// </summary>
public static class ClientIdentity
{
    public const string HeaderName = "X-Fenrefen-Client";

    private static volatile string _product = "";

    public static string Product => _product;

    public static void SetProduct(string product) => _product = product?.Trim() ?? "";

    /// <summary>Adds the client header unless the request already carries one or no product is set.</summary>
    public static void Apply(HttpRequestMessage request)
    {
        var product = _product;
        if (product.Length > 0 && !request.Headers.Contains(HeaderName))
        {
            request.Headers.TryAddWithoutValidation(HeaderName, product);
        }
    }
}

/// <summary>An HTTP pipeline that stamps <see cref="ClientIdentity"/> on each request it sends.</summary>
public sealed class ClientIdentityHandler : DelegatingHandler
{
    public ClientIdentityHandler() : base(new HttpClientHandler())
    {
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ClientIdentity.Apply(request);
        return base.SendAsync(request, cancellationToken);
    }
}
