using System;
using System.Collections.Generic;

namespace Fenrefen.Agent.Core.Models;

/// <summary>
/// One JSON document carrying notices and switches together, as two separate lists.
/// </summary>
public sealed class ClientNoticesFile
{
    /// <summary>
    /// Stays 0 when the document has no "schemaVersion" key.
    /// </summary>
    public int SchemaVersion { get; set; }
    /// <summary>
    /// These lists start empty, so a document that leaves out either key still reads as an empty
    /// list. An explicit JSON null still overwrites them with null.
    /// </summary>
    public List<ClientNotice> Notices { get; set; } = new();
    public List<ClientSwitch> Switches { get; set; } = new();
}

/// <summary>
/// A notice to show to the user.
/// </summary>
public sealed class ClientNotice : IClientNoticeScope
{
    /// <summary>Stable identity of the notice.</summary>
    public string Id { get; set; } = string.Empty;
    /// <summary>info | warning | critical.</summary>
    public string Severity { get; set; } = "info";
    public string Message { get; set; } = string.Empty;

    /// <summary>Scope: products and version range the notice applies to.</summary>
    public List<string>? Products { get; set; }
    /// <summary>
    /// The version bounds are raw strings. Nothing here parses or compares them.
    /// </summary>
    public string? From { get; set; }
    public string? Below { get; set; }

    public string? Url { get; set; }
}

/// <summary>
/// A switch: behaviour the client turns on or off with code it already has, addressed by id.
/// </summary>
public sealed class ClientSwitch : IClientNoticeScope
{
    public string Id { get; set; } = string.Empty;
    /// <summary>The capability the switch concerns.</summary>
    public string Feature { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    /// <summary>Scope: products and version range the switch applies to.</summary>
    public List<string>? Products { get; set; }
    public string? From { get; set; }
    public string? Below { get; set; }
}

/// <summary>The published document plus what is needed to check whether it is still fresh.</summary>
public sealed class ClientNoticesCache
{
    /// <summary>
    /// Null on a cache that has never been filled. Compared with the server's ETag to tell whether
    /// the stored File is still current.
    /// </summary>
    public string? ETag { get; set; }
    public DateTime? FetchedAt { get; set; }
    /// <summary>
    /// Null until a document has been fetched.
    /// </summary>
    public ClientNoticesFile? File { get; set; }
}

/// <summary>
/// Which clients a notice or switch is for: the products it names (all when none) and the versions from
/// <see cref="From"/> up to, not including, <see cref="Below"/>.
/// </summary>
public interface IClientNoticeScope
{
    List<string>? Products { get; }
    string? From { get; }
    string? Below { get; }
}
