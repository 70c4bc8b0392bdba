using Fenrefen.Cli.Runner.Wire;

namespace Fenrefen.Cli.Runner;

/// <summary>
/// What an agent run is given: the job, the working tree it runs in
/// (<see cref="RepoDirectory"/>), the user's home directory (<see cref="Home"/>),
/// fenrefen's own configuration directory (<see cref="ConfigDirectory"/>), the
/// instructions and settings files (<see cref="InstructionsFile"/>,
/// <see cref="SettingsFile"/>) and the limits the run works under.
/// </summary>
/// <param name="Job">The job being run.</param>
/// <param name="RepoDirectory">The Git root of the working tree the job runs in.</param>
/// <param name="Home">The user's home directory.</param>
/// <param name="ConfigDirectory">fenrefen's own <c>~/.fenrefen</c> store.</param>
/// <param name="InstructionsFile">The appended-instructions file.</param>
/// <param name="MaxTurns">The per-role agent-turn cap.</param>
/// <param name="BudgetUsd">The per-role spend cap; zero or less for no local cap.</param>
/// <param name="PlanOnly">Read-only: the agent plans and may not change the working tree.</param>
/// <param name="SettingsFile">The hooks-settings file; null when no hooks apply to this run.</param>
/// <param name="FenrefenServerUrl">The fenrefen-server's base URL; null when no local fenrefen-server is running.</param>
/// <param name="FenrefenTokenFile">The file holding the bearer token for the fenrefen-server; null when no local fenrefen-server is running.</param>
public sealed record AgentContext(
    JobSpec Job,
    string RepoDirectory,
    string Home,
    string ConfigDirectory,
    string InstructionsFile,
    int MaxTurns,
    decimal BudgetUsd,
    bool PlanOnly = false,
    string? SettingsFile = null,
    string? FenrefenServerUrl = null,
    string? FenrefenTokenFile = null);
