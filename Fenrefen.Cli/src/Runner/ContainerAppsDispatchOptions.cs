namespace Fenrefen.Cli.Runner;

/// <summary>Options for the Azure Container Apps jobs provider backend
/// (<c>fenrefen_job_backend = azure_container_apps</c>).</summary>
public sealed class ContainerAppsDispatchOptions
{
    public required string SubscriptionId { get; init; }
    public required string ResourceGroup { get; init; }
    /// <summary>The container app job's name.</summary>
    public required string Job { get; init; }
    /// <summary>The container the jobs run in — <c>template.container.name</c> of the runner app.</summary>
    public string ContainerName { get; init; } = "job";
    /// <summary>The job's Key Vault URL (<c>https://&lt;vault&gt;/secrets/&lt;name&gt;</c>).</summary>
    public required string VaultUrl { get; init; }
    /// <summary>Where Azure Resource Manager answers; the token's audience stays <see cref="AzureClient.Management"/>.</summary>
    public string ManagementUrl { get; init; } = AzureClient.Management;
    /// <summary>
    /// This is 15 seconds unless set.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(15);
}
