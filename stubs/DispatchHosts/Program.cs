// Stands in for the platforms `fenrefen runner start --dispatch` hands its jobs to, which can't be had here: the
// Docker Engine API on a unix socket (--docker-socket), the Kubernetes API over TLS (--k8s-port, writing a pod's
// service-account folder to --k8s-dir), AWS ECS with Secrets Manager, Google Cloud Run with Secret Manager, and
// Azure Container Apps with Key Vault and a managed identity's token endpoint (all on --urls). Each accepts what the
// CLI's dispatcher sends, answers as that API does, and runs the container it was asked for on this machine (see
// Containers), so `fenrefen runner run-job` really runs with the spec it was handed.
// Start it with: dotnet run --project stubs/DispatchHosts -- --urls http://127.0.0.1:PORT --image IMAGE
//   --entrypoint "dotnet /path/fenrefen.dll runner" [--docker-socket PATH] [--k8s-port PORT --k8s-dir DIR]
//   [--identity-header SECRET]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DispatchHosts;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var root = Directory.CreateTempSubdirectory("dispatch-hosts-").FullName;
var containers = new Containers(
    config["image"] ?? throw new InvalidOperationException("--image names the one image this machine has."),
    (config["entrypoint"] ?? throw new InvalidOperationException("--entrypoint says what the image runs."))
        .Split(' ', StringSplitOptions.RemoveEmptyEntries),
    root);

string? k8sToken = null;
builder.WebHost.ConfigureKestrel(kestrel =>
{
    if (config["docker-socket"] is { Length: > 0 } socket)
    {
        if (File.Exists(socket)) File.Delete(socket);
        kestrel.ListenUnixSocket(socket);
    }
    if (config["k8s-port"] is { Length: > 0 } port)
    {
        // A cluster's own CA, as a pod finds it: ca.crt, the service account's token and the namespace.
        var dir = Directory.CreateDirectory(config["k8s-dir"] ?? Path.Combine(root, "serviceaccount")).FullName;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=kubernetes", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("kubernetes.default.svc");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        File.WriteAllText(Path.Combine(dir, "ca.crt"), made.ExportCertificatePem());
        k8sToken = "k8s-sa-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        File.WriteAllText(Path.Combine(dir, "token"), k8sToken);
        File.WriteAllText(Path.Combine(dir, "namespace"), config["k8s-namespace"] ?? "fenrefen");
        kestrel.Listen(IPAddress.Loopback, int.Parse(port), listen => listen.UseHttps(certificate));
    }
    foreach (var url in (config["urls"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        kestrel.Listen(IPAddress.Loopback, new Uri(url).Port);
});

var app = builder.Build();
containers.Origin = (config["urls"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.TrimEnd('/') ?? "";
app.MapDocker(containers);
app.MapKubernetes(containers, () => k8sToken);
app.MapAws(containers);
app.MapGoogleCloud(containers);
app.MapAzure(containers, config["identity-header"]);
app.Run();
