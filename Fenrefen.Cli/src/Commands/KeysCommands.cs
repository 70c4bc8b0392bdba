using System.ComponentModel;
using Spectre.Console.Cli;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// <c>fenrefen keys</c> manages the provider API keys Fenrefen calls upstream providers with.
/// </summary>
public sealed class KeysListCommand : AsyncCommand
{
    /// <summary>
    /// Whatever exit code ShowAsync produces is returned as-is.
    /// </summary>
    public override Task<int> ExecuteAsync(CommandContext context)
        => ProviderKeysFlow.ShowAsync();
}

/// <summary>
/// A provider argument plus the way to supply a key without the prompt, for scripts and CI. Piping
/// the key in on standard input works without any option at all.
/// </summary>
public sealed class KeysAddCommand : AsyncCommand<KeysAddCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "[provider]")]
        [Description("The provider the key is for, e.g. openai, anthropic, google. Omit it to pick from a list.")]
        public string? Provider { get; set; }

        [CommandOption("--from-env <VARIABLE>")]
        [Description("Read the key from this environment variable instead of prompting, for scripts and CI. Piping the key in on standard input works too.")]
        public string? FromEnv { get; set; }

        [CommandOption("--force")]
        [Description("Save the key even if the provider rejects it when it's checked.")]
        public bool Force { get; set; }
    }

    /// <summary>
    /// A null provider leads to picking one from a list. --force saves the key even if the provider
    /// rejects it. The flow gets CancellationToken.None, so nothing passed from here cancels it.
    /// </summary>
    public override Task<int> ExecuteAsync(CommandContext context, Settings settings) =>
        ProviderKeysFlow.AddAsync(settings.Provider, settings.FromEnv, CancellationToken.None, settings.Force);
}

public sealed class KeysRemoveCommand : AsyncCommand<KeysRemoveCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<provider>")]
        [Description("The provider whose key to remove, e.g. openai.")]
        public string Provider { get; set; } = "";
    }

    public override Task<int> ExecuteAsync(CommandContext context, Settings settings) =>
        ProviderKeysFlow.RemoveAsync(settings.Provider);
}
