namespace Fenrefen.Agent.Core.Tools.Lsp;

/// <summary>One diagnostic a language server published for a file: zero-based position, LSP severity (1 error .. 4 hint).</summary>
public sealed record LspDiagnostic(int Line, int Character, int Severity, string Message, string? Code, string? Source);
