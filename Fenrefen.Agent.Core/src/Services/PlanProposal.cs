using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// A proposed plan awaiting approval before any tools run, keyed by
/// <see cref="CallId"/> (the tool call's id, so parallel calls stay
/// distinguishable). <see cref="Plan"/> is markdown.
/// </summary>
public sealed record PlanProposal(string CallId, string Plan);
