namespace Fenrefen.Agent.Core.Services;

/// <summary>The subscription a session was signed in with; None (the default) means not signed in.</summary>
public enum LicenseTier { None, Free, Standard, Pro }
