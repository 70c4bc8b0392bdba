namespace Fenrefen.Agent.Core.Tools.Preview;

/// <summary>A readable sentence for the model: what was refused, what wasn't there, what the limit is.</summary>
public sealed class PreviewPaneException(string message) : Exception(message);
