/*
 * Declares immutable records for known marketplaces, installed plugins and a plugin command
 * request, whose user-facing purpose text depends on whether an archive URL is given.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenrefen.Agent.Core.Services.Plugins;

public sealed record KnownMarketplace(string Name, MarketplaceSource Source, string Location, DateTime? LastUpdatedUtc);
public sealed record PluginCommandRequest(string PluginName, string Command, string? ArchiveUrl)
{
    public bool IsHeadersHelper => ArchiveUrl is not null;
    /// <summary>
    /// Any non-null ArchiveUrl selects the download-with-headers wording; null selects the plain
    /// run-command wording.
    /// </summary>
    public string Purpose => IsHeadersHelper
        ? $"{PluginName} downloads {ArchiveUrl} with headers that this command prints on your machine:"
        : $"{PluginName} gets its files by running this command on your machine:";
}
public sealed record InstalledPlugin(string Id, string Name, string Marketplace, string InstallPath, string? Version, DateTime InstalledUtc, bool Enabled);
