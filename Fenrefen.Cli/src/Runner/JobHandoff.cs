namespace Fenrefen.Cli.Runner;

/// <summary>
/// Where a job handed to a child instance arrives from.
/// </summary>
public static class JobHandoff
{
    /// <summary>The exit code of a run that failed and has already reported it.</summary>
    public const int ReportedFailureExitCode = 10;

    /// <summary>
    /// Alternative places a child can be told about its sealed job.
    /// </summary>
    public const string SpecVariable = "FENREFEN_JOB_SPEC";
    public const string SpecSecretVariable = "FENREFEN_JOB_SPEC_SECRET";
    public const string SpecGoogleSecretVariable = "FENREFEN_JOB_SPEC_GCP_SECRET";
    public const string SpecAzureSecretVariable = "FENREFEN_JOB_SPEC_AZURE_SECRET";
    /// <summary>
    /// The path that applies when nothing else names one.
    /// </summary>
    public const string SpecFileDefault = "/run/fenrefen-job/spec.json";
}
