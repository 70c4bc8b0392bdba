namespace Fenrefen.Agent.Core.Services;

/// <summary>Which settings file a setting or permission rule came from.</summary>
public enum SettingsScope { User, Project, Local, Managed, Policy }
