namespace Fenrefen.Agent.Core.Services;

/// <summary>The organisation's managed-scope restrictions, as <see cref="SettingsScopes.ReadManagedPolicy"/> reads them from every managed settings file. A flag set in any file holds.</summary>
/// <param name="Present">A managed settings file was read.</param>
/// <param name="AllowManagedHooksOnly"><c>allowManagedHooksOnly</c> is true: only managed hooks are allowed.</param>
/// <param name="AllowManagedPermissionRulesOnly"><c>allowManagedPermissionRulesOnly</c> is true: only managed permission rules apply.</param>
/// <param name="DisableAllHooks"><c>disableAllHooks</c> is true.</param>
public sealed record ManagedPolicy(
    bool Present = false,
    bool AllowManagedHooksOnly = false,
    bool AllowManagedPermissionRulesOnly = false,
    bool DisableAllHooks = false);
