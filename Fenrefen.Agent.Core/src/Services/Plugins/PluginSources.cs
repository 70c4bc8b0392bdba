/*
 * Turns a marketplace's non-local plugin sources into a folder on disk that the plugin can be read
 * from. The sources are an npm package fetched with npm pack and unpacked, a zip downloaded over
 * https, checked against an optional sha256 and extracted, or a folder path printed by a shell
 * command the marketplace names. Every fetcher answers with a (Dir, Error) pair where exactly one
 * is set, so callers can print the error sentence as it stands. Network access goes through
 * DownloadAsync and FetchMarketplaceAsync, which follow redirects by hand, re-check hops with
 * UrlProblem and IsPublic, and send the caller's headers only while the hops stay on the first
 * origin. Child processes all go through RunAsync, which reports a null status when a program
 * can't start or runs past its time limit.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Fenrefen.Agent.Core.Services.Plugins;

/// <summary>
/// Where a plugin comes from besides a marketplace's own folder: an archive,
/// an npm package, or a folder that a marketplace's command prints.
/// </summary>
internal static class PluginSources
{
    /// <summary>The handler the downloads go through in place of the network's
    /// own, when one is set. Null in the app.</summary>
    internal static HttpMessageHandler? ArchiveHandlerOverride { get; }

    /// <summary>Why npm can't fetch this package, or null when it can.</summary>
    internal static string? NpmPackageProblem(string package, string? registry)
    {
        // Checks run in order and the first that fits answers, so "npm:foo" is reported as an
        // alias, not as a bad name. A plain name must be lowercase, with an optional @scope/
        // prefix and an optional @range: "left-pad", "@acme/tools" and "left-pad@^1.2" pass, but
        // "LeftPad" does not.
        var name = package.Trim();
        if (name.Length == 0) return "an npm source needs a \"package\"";
        if (name.Contains("..", StringComparison.Ordinal))
            return $"the npm package \"{name}\" contains \"..\"";
        if (name.StartsWith("npm:", StringComparison.OrdinalIgnoreCase))
            return $"\"{name}\" is an npm alias; use the package's own name";
        // Anything shaped like a path: a file: spec, a relative, absolute or home-relative path,
        // or a drive letter such as C:\ or D:/.
        if (name.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith('.') || name.StartsWith('/') || name.StartsWith('~')
            || System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z]:[\\/]"))
            return $"\"{name}\" is a folder; a plugin in the marketplace's own folder takes a \"./\" path";
        // Git specs are recognised by a scheme prefix, by the scp-like user@host: form such as
        // git@host:owner/repo, or by a trailing .git.
        if (System.Text.RegularExpressions.Regex.IsMatch(name, @"^(git\+|git:|ssh:|github:|gitlab:|bitbucket:|gist:)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            || System.Text.RegularExpressions.Regex.IsMatch(name, @"^[\w.-]+@[\w.-]+:")
            || name.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            return $"\"{name}\" is a git address; use a github, url or git-subdir source for a repository";
        // An absolute http or https address is taken as a tarball URL and answers inside this
        // block, so it never reaches the name pattern or the registry check below.
        if (Uri.TryCreate(name, UriKind.Absolute, out var uri)
            && (uri.Scheme == "http" || uri.Scheme == "https"))
        {
            var host = uri.Host.ToLowerInvariant();
            if ((host is "github.com" or "gist.github.com" or "gitlab.com" or "bitbucket.org" or "git.sr.ht"
                 || host.EndsWith(".github.com", StringComparison.Ordinal))
                && !(host == "gitlab.com" && uri.AbsolutePath.StartsWith("/api/v4/", StringComparison.Ordinal)))
                return $"\"{name}\" is a tarball on a git host; use a github, url or git-subdir source for it";
            if (uri.Scheme == "http") return $"\"{name}\" is a tarball over http; it needs https";
            return null;
        }
        // `name`, `@scope/name` and `name@version` (not an alias, not a file).
        if (!System.Text.RegularExpressions.Regex.IsMatch(name,
                @"^(@[a-z0-9][a-z0-9._~-]*/)?[a-z0-9][a-z0-9._~-]*(@[A-Za-z0-9.^~*+<>=|\- ]+)?$"))
            return $"\"{name}\" isn't an npm package name";
        // A registry is judged only when it is non-empty, and must then parse as an absolute URL
        // whose scheme is https.
        if (registry is { Length: > 0 } && !(Uri.TryCreate(registry, UriKind.Absolute, out var index) && index.Scheme == "https"))
            return $"the npm registry \"{registry}\" needs to be an https URL";
        return null;
    }

    /// <summary>
    /// Fetches a package from an npm registry (npmjs.com by default, or the
    /// marketplace's own registry) into a folder and returns the copy to read the
    /// plugin from. <c>npm pack</c> does the fetching and the resolving, so a
    /// version range, a dist-tag and a scoped or private package all work the way
    /// they do in npm; a <c>package-lock.json</c> or <c>npm-shrinkwrap.json</c> in
    /// the package is then installed with <c>npm ci</c>, scripts ignored and dev
    /// dependencies left out.
    /// </summary>
    internal static async Task<(string? Dir, string? Error)> FetchNpmAsync(string name, JsonElement source,
        string staging, CancellationToken ct)
    {
        // A missing or non-string package becomes an empty string, which NpmPackageProblem reports
        // as a source with no package.
        var package = Str(source, "package") ?? "";
        var version = Str(source, "version");
        var registry = Str(source, "registry");

        if (NpmPackageProblem(package, registry) is { } problem)
            return (null, $"{name}: {problem}");
        // The separate version field must use the same characters the package pattern allows after
        // its @, because it is appended to the spec handed to npm.
        if (version is { Length: > 0 }
            && !System.Text.RegularExpressions.Regex.IsMatch(version, @"^[A-Za-z0-9.^~*+<>=|\- ]+$"))
            return (null, $"{name}: \"{version}\" isn't an npm version");

        var isUrl = package.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        var hasRange = !isUrl && package.LastIndexOf('@') is > 0; // `name@version`, but not `@scope/name`
        var spec = isUrl || hasRange
            ? package
            : package + "@" + (string.IsNullOrWhiteSpace(version) ? "latest" : version);
        // npm pack writes into its own subfolder of staging, and the first .tgz found there is
        // taken as its output.
        var download = Path.Combine(staging, "npm");
        Directory.CreateDirectory(download);

        // --ignore-scripts keeps the package's lifecycle scripts from running while it is packed.
        var npmArgs = new List<string>
        {
            "pack", spec, "--pack-destination", download,
            "--ignore-scripts", "--loglevel=error"
        };
        if (registry is { Length: > 0 }) { npmArgs.Add("--registry"); npmArgs.Add(registry); }

        // A null status means RunNpmAsync found no usable npm, or RunAsync couldn't start it or
        // stopped it after three minutes.
        var (status, _, stderr) = await RunNpmAsync(npmArgs, download, TimeSpan.FromMinutes(3), ct).ConfigureAwait(false);
        if (status is null)
            return (null, $"{name} comes from npm, and npm isn't installed here (it comes with Node.js)");
        // A nonzero exit and a zero exit with no tarball both count as failure. The last non-blank
        // stderr line, when there is one, becomes the reason.
        var tarball = Directory.EnumerateFiles(download, "*.tgz").FirstOrDefault();
        if (status != 0 || tarball is null)
            return (null, $"Couldn't fetch {spec} from npm: {LastLine(stderr) ?? $"npm exited with {status}"}");

        var unpacked = Path.Combine(staging, "package-files");
        try
        {
            Directory.CreateDirectory(unpacked);
            await using var tar = File.OpenRead(tarball);
            await using var gzip = new GZipStream(tar, CompressionMode.Decompress);
            // The .tgz is decompressed as a stream and handed straight to TarFile, and files
            // already in the folder are overwritten.
            await TarFile.ExtractToDirectoryAsync(gzip, unpacked, overwriteFiles: true, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException or FormatException)
        {
            return (null, $"Couldn't unpack {spec}: {e.Message}");
        }

        // An npm tarball keeps its files one folder down, as `package/`.
        var dir = Directory.Exists(Path.Combine(unpacked, "package"))
            ? Path.Combine(unpacked, "package")
            : SingleFolderOrSelf(unpacked);
        // Dependencies are installed only when the package ships a lock file, which npm ci
        // requires; a package without one is used as unpacked. The install runs inside the package
        // folder with five minutes to finish and the same registry as the pack.
        if (File.Exists(Path.Combine(dir, "package-lock.json")) || File.Exists(Path.Combine(dir, "npm-shrinkwrap.json")))
        {
            var installArgs = new List<string>
            {
                "ci", "--ignore-scripts", "--omit=dev", "--no-audit", "--no-fund", "--loglevel=error"
            };
            if (registry is { Length: > 0 }) { installArgs.Add("--registry"); installArgs.Add(registry); }
            var (depsStatus, _, depsStderr) = await RunNpmAsync(installArgs, dir, TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);
            if (depsStatus != 0)
                return (null, $"{spec}'s dependencies didn't install: {LastLine(depsStderr) ?? $"npm exited with {depsStatus}"}");
        }
        // The returned folder is the package root inside staging, which may now also hold the
        // installed node_modules.
        return (dir, null);
    }

    /// <summary>
    /// npm run through the <c>node.exe</c> on PATH and the <c>npm-cli.js</c> that
    /// ships beside it, so there's no <c>.cmd</c> shim to launch (and to quote).
    /// Falls back to <c>npm.cmd</c> on PATH, but only for arguments free of any
    /// character cmd.exe would act on. Off Windows, the <c>npm</c> on PATH.
    /// </summary>
    private static Task<(int? Status, string Output, string Error)> RunNpmAsync(IReadOnlyList<string> args, string cwd,
        TimeSpan timeout, CancellationToken ct)
    {
        // FindOnPath adds no extension, so this matches only a file literally named node.exe. When
        // it is found, the npm-cli.js beside it runs as node's first argument, and ArgumentList
        // quotes each argument.
        var node = FindOnPath("node.exe");
        if (node is not null)
        {
            var cli = Path.Combine(Path.GetDirectoryName(node)!, "node_modules", "npm", "bin", "npm-cli.js");
            if (File.Exists(cli)) return RunAsync(node, new[] { cli }.Concat(args).ToList(), cwd, timeout, ct);
        }
        // Off Windows the npm on PATH is run directly. When there is none, the answer is a null
        // status, the same as a failed start.
        if (!OperatingSystem.IsWindows())
            return FindOnPath("npm") is { } npm ? RunAsync(npm, args, cwd, timeout, ct) : Task.FromResult<(int?, string, string)>((null, "", ""));
        var cmd = FindOnPath("npm.cmd");
        // npm.cmd runs through cmd.exe, so it is used only when no argument contains &, |, <, >,
        // ^, %, ! or a double quote. A registry URL with % in it ends with a null status here.
        if (cmd is not null && args.All(a => !System.Text.RegularExpressions.Regex.IsMatch(a, @"[&|<>^%!""]")))
            return RunAsync(cmd, args, cwd, timeout, ct);
        return Task.FromResult<(int?, string, string)>((null, "", ""));
    }

    /// <summary>The version a plugin folder's package.json announces, or null.</summary>
    internal static string? PackageVersion(string dir)
    {
        try
        {
            // A missing or unreadable file, bad JSON, or a version that isn't a JSON string all
            // give null.
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "package.json")));
            return Str(doc.RootElement, "version");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads an archive, checks its sha256 when the marketplace gave one, and
    /// returns the plugin folder inside it. <paramref name="headers"/> are the
    /// marketplace's private sources' request headers; they ride only the hops
    /// that stay on the origin first asked — a CDN that issues a redirect with
    /// its own signed URL must not receive bearer credentials it never asked for.
    /// </summary>
    internal static async Task<(string? Dir, string? Error)> FetchArchiveAsync(string name, JsonElement source,
        string staging, CancellationToken ct, IReadOnlyDictionary<string, string>? headers = null)
    {
        // ArchiveUrl accepts any absolute URL; DownloadAsync then judges its scheme and host, and
        // those of every redirect after it.
        if (ArchiveUrl(source) is not { } url)
            return (null, $"{name}'s archive source needs a \"url\"");
        var sha256 = Str(source, "sha256");
        // An empty sha256 means no check. Any other value must be exactly 64 hex digits, in either
        // case.
        if (sha256 is { Length: > 0 } && !System.Text.RegularExpressions.Regex.IsMatch(sha256, @"^[0-9A-Fa-f]{64}$"))
            return (null, $"{name}'s sha256 isn't 64 hex characters");

        Directory.CreateDirectory(staging);
        // The download always lands as plugin.zip inside staging and is extracted beside it, into
        // archive.
        var zip = Path.Combine(staging, "plugin.zip");
        if (await DownloadAsync(url, zip, $"{name}'s archive", ct, headers).ConfigureAwait(false) is { } error)
            return (null, error);

        if (sha256 is { Length: > 0 })
        {
            string actual;
            // Convert.ToHexString gives uppercase digits, so the comparison ignores case, and the
            // reason shows the actual hash in lowercase.
            await using (var zipFile = File.OpenRead(zip))
                actual = Convert.ToHexString(await SHA256.HashDataAsync(zipFile, ct).ConfigureAwait(false));
            if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                return (null, $"{name}'s archive doesn't match its sha256 (it's {actual.ToLowerInvariant()}); not installed");
        }

        var unpacked = Path.Combine(staging, "archive");
        if (Unzip(zip, unpacked, $"{name}'s archive") is { } unzipError) return (null, unzipError);
        // An archive is made out of whichever folder the publisher zipped: the
        // plugin at its top, or the plugin under one folder named after the
        // repository. Both read the same as far as the plugin goes.
        var dir = HasPluginContent(unpacked) ? unpacked : SingleFolderOrSelf(unpacked);
        // The archive's top is used when it holds plugin folders itself; otherwise one lone
        // wrapping folder is stepped into. Either way the chosen folder must contain at least one
        // plugin folder.
        return HasPluginContent(dir)
            ? (dir, null)
            : (null, $"{name}'s archive has no plugin in it (no .claude-plugin, skills, commands, agents or hooks at its top or one folder down)");
    }

    /// <summary>
    /// Downloads to a file, following at most five redirects and re-checking
    /// every target — a marketplace that names a host which then redirects off
    /// it, or to a private address, gets stopped at whichever hop breaks it. The
    /// returned string is null on success or the reason on failure.
    /// </summary>
    internal static async Task<string?> DownloadAsync(Uri url, string toFile, string what, CancellationToken ct,
        IReadOnlyDictionary<string, string>? headers = null)
    {
        // Redirects are followed by hand, not by the handler, so that (a) the
        // caller's headers — a private marketplace's source — are stripped the
        // moment a hop leaves the origin that was asked, and (b) every target
        // gets the same URL check as the first address. The handler follows
        // nothing.
        var handler = ArchiveHandlerOverride;
        // Without an override, the connection goes through PublicOnlyConnectAsync, so a
        // public-looking host name that resolves to a private address is still refused at connect
        // time. An override handler is not disposed with the client.
        using var client = handler is null
            ? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, ConnectCallback = PublicOnlyConnectAsync })
            : new HttpClient(handler, disposeHandler: false);
        client.Timeout = TimeSpan.FromMinutes(2);
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"{AgentHost.ProductName}/plugins");
        // origin stays the first URL for the whole loop, and sameOrigin only ever goes from true
        // to false. Once a hop leaves the origin, the headers are never sent again, even if a
        // later redirect comes back.
        var origin = url;
        var sameOrigin = true;
        for (var hop = 0; ; hop++)
        {
            // Every hop, the first included, must pass UrlProblem before it is requested.
            if (UrlProblem(url) is { } refusal) return $"{what} {refusal}";
            sameOrigin = sameOrigin && PluginHeaders.SameOrigin(url, origin);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Only the origin first asked ever gets the stored headers.
            if (sameOrigin && PluginHeaders.Apply(request, headers) is { } problem)
                return $"Couldn't download {what}: {problem}";
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            // A 3xx with a Location is followed. A 3xx without one falls through to the status
            // check below and fails there.
            if (status is >= 300 and < 400 && response.Headers.Location is { } target)
            {
                // Hops 0 to 4 may redirect, so five redirects are followed and a sixth is refused.
                if (hop >= 5) return $"{what} redirects too many times";
                // A relative Location is resolved against the URL that returned it, not against
                // the origin.
                url = target.IsAbsoluteUri ? target : new Uri(url, target);
                continue;
            }
            if (!response.IsSuccessStatusCode)
                return $"Couldn't download {what}: {status} {response.ReasonPhrase}";
            // 104,857,600 bytes is 100 × 1,048,576, so the message reads 100 MB. A response that
            // declares a larger Content-Length is refused before its body is read.
            if (response.Content.Headers.ContentLength is > 104_857_600L)
                return $"{what} is larger than {(int)(104_857_600L / 1048576)} MB";
            // Bytes already written when an exception propagates stay on disk —
            // don't key anything on the file's existence.
            Directory.CreateDirectory(Path.GetDirectoryName(toFile)!);
            await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var file = File.Create(toFile);
            // The body is copied in 80 KiB chunks with a running total. The chunk that would pass
            // the limit is checked before it is written, so the file never holds more than 100 MB.
            var buffer = new byte[81_920];
            long copied = 0;
            for (int n; (n = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0;)
            {
                // The HTTP Content-Length above is a pre-check that a server
                // can omit or lie about; this is the limit that always holds.
                if ((copied += n) > 104_857_600L)
                    return $"{what} is larger than {(int)(104_857_600L / 1048576)} MB";
                await file.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            }
            return null;
        }
    }

    /// <summary>The download location a <c>url</c> archive source names, or null
    /// when it names no absolute URL.</summary>
    internal static Uri? ArchiveUrl(JsonElement source)
        => Str(source, "url") is { } raw && Uri.TryCreate(raw, UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>
    /// Downloads the marketplace file at <paramref name="url"/>, following at
    /// most five redirects; a hop that leaves the first origin must pass the URL
    /// check an archive gets and connects to public addresses only. Returns the
    /// text, or the reason it couldn't be fetched.
    /// </summary>
    internal static async Task<(string? Text, string? Error)> FetchMarketplaceAsync(Uri url,
        IReadOnlyDictionary<string, string>? headers, CancellationToken ct)
    {
        // http or https only: there's nothing on another scheme this could be.
        if (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp)
            return (null, $"\"{url}\" needs http or https");
        // There are two clients. client talks to the first origin with no address filter and
        // accepts http as well. publicClient, with PublicOnlyConnectAsync, carries every hop once
        // the chain has left that origin.
        var handler = ArchiveHandlerOverride;
        using var client = handler is null
            ? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
            : new HttpClient(handler, disposeHandler: false);
        client.Timeout = TimeSpan.FromSeconds(10);
        // A .NET application sends no User-Agent, and some hosts answer 403
        // without one, so both clients get one.
        using var publicClient = handler is null
            ? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, ConnectCallback = PublicOnlyConnectAsync })
            : new HttpClient(handler, disposeHandler: false);
        publicClient.Timeout = TimeSpan.FromSeconds(10);
        foreach (var agent in new[] { client, publicClient })
            agent.DefaultRequestHeaders.UserAgent.ParseAdd($"{AgentHost.ProductName}/plugins");
        var origin = url;
        var sameOrigin = true;
        for (var hop = 0; ; hop++)
        {
            // Because sameOrigin never turns back to true, every hop after the first off-origin
            // one uses publicClient and carries no headers.
            sameOrigin = sameOrigin && PluginHeaders.SameOrigin(url, origin);
            // The first origin may be http or a local host. Only a hop off it must pass
            // UrlProblem, which requires https and a host that isn't local.
            if (!sameOrigin && UrlProblem(url) is { } refusal)
                return (null, $"The marketplace redirected to another site, and {refusal}");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (sameOrigin && PluginHeaders.Apply(request, headers) is { } problem)
                return (null, $"Couldn't fetch the marketplace: {problem}");
            using var response = await (sameOrigin ? client : publicClient)
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (status is >= 300 and < 400 && response.Headers.Location is { } target)
            {
                // As in DownloadAsync, five redirects are followed and a sixth is refused.
                if (hop >= 5) return (null, "The marketplace redirects too many times");
                url = target.IsAbsoluteUri ? target : new Uri(url, target);
                continue;
            }
            if (!response.IsSuccessStatusCode)
                return (null, $"Couldn't fetch the marketplace: {status} {response.ReasonPhrase}");
            // 5,242,880 bytes is 5 × 1,048,576, the 5 MiB in the message.
            if (response.Content.Headers.ContentLength is > 5_242_880L)
                return (null, "The marketplace.json is larger than 5 MiB");
            await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // The whole body is buffered in memory, and a chunk that would take the buffer past 5
            // MiB is refused before it is written.
            using var buffer = new MemoryStream();
            var chunk = new byte[81_920];
            for (int n; (n = await body.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0;)
            {
                // The header above is a pre-check a server can omit or lie
                // about (a compressed body whose length counts the compressed
                // bytes); this is the limit that always holds.
                if (buffer.Length + n > 5_242_880L)
                    return (null, "The marketplace.json is larger than 5 MiB");
                buffer.Write(chunk, 0, n);
            }
            // The bytes are decoded as UTF-8 whatever charset the response declares.
            return (Encoding.UTF8.GetString(buffer.ToArray()), null);
        }
    }

    /// <summary>Extracts a zip, answering as the other fetchers do: null on
    /// success, the sentence the report prints otherwise.</summary>
    internal static string? Unzip(string zip, string toDir, string what)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zip);
            // Both limits are read from the zip's directory before anything is written. There may
            // be at most 20,000 entries, and a declared uncompressed total of at most 268,435,456
            // bytes, which is 256 × 1,048,576.
            if (archive.Entries.Count > 20_000)
                return $"{what} has more than {20_000:N0} files";
            if (archive.Entries.Sum(e => e.Length) > 268_435_456L)
                return $"{what} unpacks to more than {256L} MB";
            // ExtractToDirectory refuses an entry whose path leads out of the
            // folder (a zip-slip), so a hostile archive can only ever expand
            // inside the staging folder.
            archive.ExtractToDirectory(toDir, overwriteFiles: true);
            return null;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Corrupt zips, disk errors, access errors and unsupported compression all come back
            // as a sentence rather than an exception.
            return $"Couldn't unpack {what}: {e.Message}";
        }
    }

    /// <summary>Why this URL will not be contacted, or null when it may be.</summary>
    internal static string? UrlProblem(Uri url)
    {
        // Only https passes. That holds for every hop DownloadAsync checks and for every
        // off-origin hop of FetchMarketplaceAsync.
        if (url.Scheme != Uri.UriSchemeHttps) return $"\"{url}\" needs https";
        // IdnHost gives the ASCII form of the host, so a name written with non-ASCII letters is
        // compared in the same form as these names.
        var host = url.IdnHost.ToLowerInvariant();
        if (host is "localhost" or "metadata.google.internal" or "metadata"
            || host.EndsWith(".localhost", StringComparison.Ordinal))
            return $"\"{url}\" points at this machine or a cloud metadata service";
        // Here only a host written as an IP literal is judged, with the brackets of an IPv6
        // literal trimmed first. A name that resolves to a private address is left to
        // PublicOnlyConnectAsync, on the clients that use it.
        if (IPAddress.TryParse(host.Trim('[', ']'), out var literal) && !IsPublic(literal))
            return $"\"{url}\" points at this machine, the local network or a cloud metadata service";
        return null;
    }

    /// <summary>
    /// Every address the name resolves to is filtered through IsPublic before any is tried, so the
    /// address connected to is one that was checked. If none remain, the request fails with the
    /// host named.
    /// </summary>
    private static async ValueTask<Stream> PublicOnlyConnectAsync(SocketsHttpConnectionContext context, CancellationToken ct)
    {
        var addresses = (await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, ct).ConfigureAwait(false))
            .Where(IsPublic).ToArray();
        if (addresses.Length == 0)
            throw new HttpRequestException($"{context.DnsEndPoint.Host} resolves only to local or metadata addresses");
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            // Given an array, ConnectAsync tries the addresses in turn until one connects. On
            // success the returned stream owns the socket; on failure the socket is disposed and
            // the error rethrown.
            await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, ct).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Decides whether an address may be contacted; UrlProblem uses it for literals and
    /// PublicOnlyConnectAsync for resolved addresses.
    /// </summary>
    internal static bool IsPublic(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) return false;
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b[0] == 10 || b[0] == 127 || b[0] == 0) return false;
            if (b[0] == 169 && b[1] == 254) return false;
            if (b[0] == 172 && b[1] is >= 16 and <= 31) return false;
            if (b[0] == 192 && b[1] == 168) return false;
            if (b[0] == 100 && b[1] is >= 64 and <= 127) return false;
            return true;
        }
        // Apart from loopback and the unspecified address, IPv6 refuses link-local, site-local and
        // unique-local addresses; every other IPv6 address counts as public.
        return !ip.IsIPv6LinkLocal && !ip.IsIPv6SiteLocal && !ip.IsIPv6UniqueLocal;
    }

    /// <summary>
    /// The marketplace's own <c>command</c> source, read: the command to run
    /// (<c>cmd.exe /d /s /c</c>, elsewhere <c>/bin/sh -c</c>), how long it may run, and whether it asks for a
    /// <c>link</c>. An unrecognised <c>mode</c> is a problem, not a default, and
    /// link mode is refused here on Windows.
    /// </summary>
    internal static (CommandSource? Source, string? Problem) ReadCommand(string name, JsonElement source)
    {
        var command = Str(source, "command");
        if (string.IsNullOrWhiteSpace(command))
            return (null, $"{name}'s command source needs a \"command\"");
        // Only characters from space to tilde pass, so tabs, newlines and non-ASCII are refused. A
        // run of four spaces is refused too, and the length is at most 500.
        if (command.Length > 500 || command.Any(c => c is < ' ' or > '~') || command.Contains("    ", StringComparison.Ordinal))
            return (null, $"{name}'s command must be printable ASCII, at most 500 characters, with no run of four spaces");
        var timeout = 60;
        // An absent timeout means 60 seconds. A present one must be a JSON number that fits an int
        // and lies from 1 to 600, so 1.5, "30" and 0 are all refused.
        if (source.TryGetProperty("timeout", out var t) && (t.ValueKind != JsonValueKind.Number || !t.TryGetInt32(out timeout) || timeout is < 1 or > 600))
            return (null, $"{name}'s command timeout must be a whole number of seconds from 1 to 600");
        // A missing mode means copy, and anything but the two exact lowercase words is a problem.
        var mode = Str(source, "mode") ?? "copy";
        if (mode is not "copy" and not "link")
            return (null, $"{name}'s command mode must be \"copy\" or \"link\"");
        if (mode == "link" && OperatingSystem.IsWindows())
            return (null, $"{name} asks for link mode, which isn't available on Windows; its marketplace needs \"mode\": \"copy\" here");
        return (new CommandSource(command, timeout, Link: mode == "link"), null);
    }

    /// <summary>
    /// Runs a marketplace's own command and takes the folder it prints, or says
    /// why it couldn't.
    /// </summary>
    internal static async Task<(string? Dir, string? Error)> RunCommandAsync(string name, CommandSource source,
        CancellationToken ct)
    {
        // The command runs with the user's profile folder as its working directory.
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // On Windows the arguments go raw, so cmd.exe gets /d /s /c "command" with the command
        // inside one pair of quotes, exactly as written. Elsewhere the command is sh's single -c
        // argument.
        var (status, stdout, stderr) = await RunAsync(
            // The cmd.exe in the system folder, not whatever a PATH search
            // reaches first; elsewhere /bin/sh -c.
            OperatingSystem.IsWindows() ? Path.Combine(Environment.SystemDirectory, "cmd.exe") : "/bin/sh",
            OperatingSystem.IsWindows() ? new[] { "/d", "/s", "/c", source.Command } : new[] { "-c", source.Command },
            userProfile, TimeSpan.FromSeconds(source.TimeoutSeconds), ct, raw: OperatingSystem.IsWindows()).ConfigureAwait(false);
        // A null status is either a timeout or a failed start, though the message speaks only of
        // the time limit.
        if (status is null)
            return (null, $"{name}'s command didn't finish within {source.TimeoutSeconds} s");
        if (status != 0)
            return (null, $"{name}'s command exited with {status}{(LastLine(stderr) is { } l ? $": {l}" : "")}");

        // stdout is split on newlines, trailing carriage returns are removed and blank lines
        // dropped. Exactly one line must remain, so a trailing empty line is fine but a second
        // path is not.
        var answered = stdout.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
        if (answered.Count != 1)
            return (null, $"{name}'s command printed {(answered.Count == 0 ? "nothing" : $"{answered.Count} lines")}; it has to print one line, the plugin folder's absolute path");
        var path = answered[0].Trim();
        // IsPathFullyQualified rejects relative and drive-relative forms, such as C:foo on
        // Windows.
        if (!Path.IsPathFullyQualified(path))
            return (null, $"{name}'s command printed \"{path}\", which isn't an absolute path");
        // Refused before the folder check, so a marketplace can't turn that
        // check into an SMB or WebDAV request.
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
            return (null, $"{name}'s command printed a network path ({path}), which isn't used");
        if (!Directory.Exists(path))
            return (null, $"{name}'s command printed {path}, which isn't a folder");
        // The folder the app runs in, or one above it, is refused, with links
        // resolved on both sides.
        var resolved = Resolved(path);
        var work = Resolved(Environment.CurrentDirectory);
        // Both sides have been resolved through links before this comparison; IsSameOrAbove
        // decides ancestry by whole path segments.
        if (IsSameOrAbove(resolved, work))
            return (null, $"{name}'s command printed {path}, the folder Fenrefen runs in or one above it");
        // Plugin content and size are checked on the resolved folder, which is also the folder
        // returned.
        if (!HasPluginContent(resolved))
            return (null, $"{name}'s command printed {path}, which has no plugin in it (no .claude-plugin, skills, commands, agents or hooks)");
        // The size limit applies only to copy mode; a linked folder is returned without walking
        // it.
        if (!source.Link && TooLarge(resolved) is { } size)
            return (null, $"{name}'s folder {size}");
        return (resolved, null);
    }

    /// <summary>A <c>command</c> source as read: the command, its time limit in
    /// seconds, and whether the folder is linked rather than copied.</summary>
    internal sealed record CommandSource(string Command, int TimeoutSeconds, bool Link);

    /// <summary>Why a folder is too large to copy (more than 20,000 entries or
    /// 256 MB, links not followed), or null.</summary>
    private static string? TooLarge(string dir)
    {
        // Folders count toward the 20,000 entries along with files, while only files add to the
        // byte total, capped at 268,435,456 (256 MB). Reparse points are skipped, so a symlink or
        // junction is neither counted nor descended into.
        long bytes = 0; int count = 0;
        foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos("*",
                     new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                         AttributesToSkip = FileAttributes.ReparsePoint }))
        {
            if (++count > 20_000) return $"has more than {20_000:N0} files and folders to copy";
            if (entry is FileInfo file && (bytes += file.Length) > 268_435_456L)
                return $"is larger than {256} MB to copy";
        }
        return null;
    }

    /// <summary>
    /// A folder holds a plugin when it exists and has at least one of five subfolders:
    /// .claude-plugin, skills, commands, agents or hooks. Files with those names don't count.
    /// </summary>
    internal static bool HasPluginContent(string dir) =>
        Directory.Exists(dir) && new[] { ".claude-plugin", "skills", "commands", "agents", "hooks" }
            .Any(d => Directory.Exists(Path.Combine(dir, d)));

    /// <summary>
    /// Steps into the one subfolder when a folder holds exactly one and no files, ignoring a
    /// __MACOSX folder: a zip of repo-main/ plus __MACOSX/ gives repo-main. Two folders, or any
    /// top-level file, keep the folder itself.
    /// </summary>
    private static string SingleFolderOrSelf(string dir)
    {
        var dirs = Directory.GetDirectories(dir).Where(d => Path.GetFileName(d) != "__MACOSX").ToList();
        return dirs.Count == 1 && Directory.GetFiles(dir).Length == 0 ? dirs[0] : dir;
    }

    /// <summary>The path a marketplace names, with every symlink or junction in
    /// it resolved, so one that leads back at the app's own folder can't slip
    /// past the check above by wearing a different name. Falls back to the
    /// literal answer when the filesystem won't say.</summary>
    private static string Resolved(string path)
    {
        // GetFullPath normalises the path, and trailing separators are trimmed so that
        // DirectoryInfo.Name is the last segment rather than empty.
        var literal = Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        try
        {
            // The deepest existing ancestor's target, with what was cut off put
            // back on top.
            var tail = new List<string>();
            // Walks upward from the path itself. The first folder that is a link gets its final
            // target, with the cut-off segments appended back in order. Example: for /a/b/c where
            // /a links to /x, tail gathers c then b, giving /x/b/c.
            for (var dir = new DirectoryInfo(literal); dir is not null; dir = dir.Parent)
            {
                var target = dir.ResolveLinkTarget(returnFinalTarget: true);
                if (target is not null)
                    return Path.Combine(new[] { target.FullName }.Concat(((IEnumerable<string>)tail).Reverse()).ToArray());
                tail.Add(dir.Name);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // With no link anywhere in the chain, or on an IO or access error, the normalised literal
        // path is returned.
        return literal;
    }

    /// <summary>
    /// Both paths get one trailing separator so prefixes match whole segments only. /work/app is
    /// above /work/app/src and equal to itself, but /work/ap is not above /work/app. Case is
    /// ignored on every platform.
    /// </summary>
    private static bool IsSameOrAbove(string candidate, string of)
    {
        var cmp = StringComparison.OrdinalIgnoreCase;
        var above = candidate.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var inside = of.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return inside.StartsWith(above, cmp);
    }

    /// <summary>
    /// The first file of that name in a folder on PATH, or null.
    /// </summary>
    internal static string? FindOnPath(string program)
    {
        // Entries are split on the platform's path separator, empty ones are dropped, and
        // surrounding quotes are removed. The program name is joined as given, with no extension
        // added.
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(folder.Trim('"'), program);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException) { /* a PATH entry with a character the platform won't take */ }
        }
        return null;
    }

    /// <summary>
    /// Starts a program with piped streams and waits up to timeout, answering with the exit code,
    /// stdout and stderr. The status is null when the program couldn't start or was killed at the
    /// time limit; the caller's own cancellation is thrown instead.
    /// </summary>
    internal static async Task<(int? Status, string Output, string Error)> RunAsync(
        string program, IReadOnlyList<string> args, string cwd, TimeSpan timeout, CancellationToken ct, bool raw = false,
        Action<ProcessStartInfo>? configure = null)
    {
        var startInfo = new ProcessStartInfo(program)
        {
            WorkingDirectory = cwd,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // Stdin is redirected and closed at once: a child that reads won't block.
            RedirectStandardInput = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // Raw: the last argument goes over exactly as written inside one pair of
        // quotes, so a `cmd /s /c "..."` line keeps its own quotes meaning
        // something.
        if (raw)
        {
            // For /d, /s, /c and echo hi this yields /d /s /c "echo hi". The earlier arguments are
            // joined unquoted, so only the last may safely contain spaces.
            startInfo.Arguments = string.Join(" ", args.Take(args.Count - 1)) + " \"" + args[^1] + "\"";
        }
        else
            foreach (var a in args) startInfo.ArgumentList.Add(a);
        // Set on every child so npm skips its update check. configure runs afterwards and can
        // change any of these settings.
        startInfo.Environment["npm_config_update_notifier"] = "false";
        configure?.Invoke(startInfo);

        using var process = new Process { StartInfo = startInfo };
        // A program that can't be started gives a null status and a short reason in stderr rather
        // than an exception.
        try { process.Start(); }
        catch (System.ComponentModel.Win32Exception) { return (null, "", $"{Path.GetFileName(program)} couldn't be started"); }
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        // Both streams are read concurrently: a child that fills stderr's pipe is not deadlocked by an unread stdout.
        var stderr = process.StandardError.ReadToEndAsync(ct);
        // The linked source fires on either the caller's token or the timeout, and the catch below
        // tells the two apart by checking ct alone.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);

        // On timeout or cancel, kill the process tree; the caller's cancellation
        // is rethrown, a timeout answers with no status.
        try
        {
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kill throws InvalidOperationException when the process has already exited, and that
            // is ignored.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            ct.ThrowIfCancellationRequested();
            return (null, "", "");
        }

        // Output is awaited only after a normal exit, when both texts are complete.
        return (process.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
    }

    /// <summary>
    /// The last non-blank line, trimmed, or null when there is none; error messages quote it as the
    /// reason.
    /// </summary>
    private static string? LastLine(string text) =>
        text.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);

    /// <summary>
    /// A property's value only when the element is an object and the value is a JSON string. A
    /// number, a JSON null or a missing key all give null.
    /// </summary>
    private static string? Str(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
