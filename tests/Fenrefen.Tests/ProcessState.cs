namespace Fenrefen.Tests;

/// Tests that change what the whole test process shares (AgentPaths' root, environment variables the
/// fenrefen processes of other tests would inherit) run alone, after the others.
[CollectionDefinition("AgentPaths", DisableParallelization = true)]
public sealed class ProcessState;
