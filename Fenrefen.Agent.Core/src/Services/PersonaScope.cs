namespace Fenrefen.Agent.Core.Services;

/// <summary>Where a custom persona is kept: for every workspace, or for this one.</summary>
public enum PersonaScope { Global, Workspace }
