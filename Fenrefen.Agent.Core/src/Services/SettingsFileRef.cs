/*
 * Describes a settings file by path, scope, label and trust need.
 */
namespace Fenrefen.Agent.Core.Services;

public sealed record SettingsFileRef(string Path, SettingsScope Scope, string Label, bool NeedsTrust);
