namespace Fenrefen.Cli.Runner;

/// <summary>
/// Static, operator-provided settings for child Kubernetes Job dispatch.
/// Changing these values does not recreate an existing immutable Job template.
/// </summary>
public sealed class KubernetesDispatchOptions
{
    /// <summary>
    /// Kubernetes namespace for the operator-created child Jobs. The operator
    /// needs get/list/watch and create permissions for Jobs in this namespace;
    /// manual children additionally need get/list/delete because cancellation
    /// deletes the child by Fenrefen run label after the claimed DB row is cancelled.
    /// </summary>
    public required string Namespace { get; init; }

    /// <summary>
    /// Optional ServiceAccount for generated child pods. Its token
    /// is auto-mounted into the work container so <c>fenrefen agent</c>
    /// authenticates via service-account identity rather than a
    /// long-lived node key. Leave null on clusters without a
    /// generated-pod ServiceAccount; node-key registration then
    /// keeps working unchanged.
    /// </summary>
    public string? ServiceAccount { get; init; }

    /// <summary>
    /// Overrides the image pull policy of the generated child pods; null
    /// omits the field (registry-implied default).
    /// </summary>
    public string? ImagePullPolicy { get; init; }

    /// <summary>
    /// Optional node selector for generated child pods, as a JSON object
    /// (for example <c>{"pool":"fenrefen"}</c>); null omits the field.
    /// </summary>
    public string? NodeSelectorJson { get; init; }

    /// <summary>
    /// Operator-created Secret containing Fenrefen <c>*_FILE</c> paths. Keys
    /// are injected as environment variables.
    /// </summary>
    public string? SecretsSecret { get; init; }

    /// <summary>
    /// Optional cache volume claim for generated child pods.
    /// </summary>
    public string? CacheClaim { get; init; }

    /// <summary>
    /// A Kubernetes quantity string for the work volume's size limit. "20Gi" is 20 × 1024³ bytes,
    /// binary rather than decimal gigabytes.
    /// </summary>
    public string WorkVolumeSizeLimit { get; init; } = "20Gi";

    /// <summary>JSON array of tolerations for generated child pods.</summary>
    public string? TolerationsJson { get; init; }

    /// <summary>
    /// Delay between polls of child Job state; defaults to 10 seconds.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Seconds a finished child Job is kept before the cluster may delete it. The default 600 keeps
    /// it for 10 minutes, so its status and pod logs can be read during that window.
    /// </summary>
    public int TtlSecondsAfterFinished { get; init; } = 600;
}
