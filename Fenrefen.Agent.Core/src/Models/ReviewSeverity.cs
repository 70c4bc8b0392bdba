namespace Fenrefen.Agent.Core.Models;

/// <summary>How much a review finding matters; the wire words are in <see cref="ReviewSeverities"/>.</summary>
public enum ReviewSeverity { Important, Nit, PreExisting }
