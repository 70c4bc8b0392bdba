using Spectre.Console.Cli;

using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// <c>fenrefen memory</c>: the instruction files a turn started in this folder sends, and where to write
/// your own, as <c>/memory</c> lists them.
/// </summary>
public sealed class MemoryCommand : Command
{
    public override int Execute(CommandContext context)
    {
        var root = Directory.GetCurrentDirectory();
        MemoryListing.Write(WorkspaceInstructions.Load(root), root);
        MemoryListing.WriteEditable(root);
        return 0;
    }
}
