namespace Fenrefen.Agent.Core.Services;

/// <summary>The build ecosystem of a detected project.</summary>
public enum Ecosystem { DotNet, Node, Python, Go, Rust, Jvm }

/// <summary>What a project command does.</summary>
public enum ProjectCommandKind { Install, Build, Test, Lint, TypeCheck }
