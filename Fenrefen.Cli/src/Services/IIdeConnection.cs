namespace Fenrefen.Cli.Services;

/// <summary>
/// What the coding agent inside the IDE is being told about: which file is open
/// and what is selected in it.
/// </summary>
internal interface IIdeConnection
{
    IdeLock Lock { get; }
    Task<IdeSelection> GetSelectionAsync(CancellationToken cancellationToken);
    /// <summary>The agent's change put to the user as a diff; the answer is the user's verdict, or null when there is none.</summary>
    Task<bool?> OpenDiffAsync(string filePath, string newContents, string title, CancellationToken cancellationToken);
    /// <summary>Takes the diffs this process opened off the screen.</summary>
    Task CloseDiffsAsync();
    /// <summary>
    /// The answer is a plain yes or no rather than the IDE's reply.
    /// </summary>
    Task<bool> PingAsync(CancellationToken cancellationToken);
}
