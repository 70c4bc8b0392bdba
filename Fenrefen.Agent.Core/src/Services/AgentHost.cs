namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Identity and wording for the product running Fenrefen.Agent.Core, so the same core library can back both
/// <c>Fenrefen.Cli</c> (<c>~/.fenrefen-cli</c>, <c>fenrefen-cli</c>) and the desktop IDE (<c>~/.fenrefen</c>, <c>fenrefen-ide</c>)
/// without either one shipping two copies of the agent logic or two different user stories in its messages.
///
/// Deliberately not encoded in the path itself: <see cref="AgentPaths"/> (and everything else in this library that
/// touches the filesystem under <c>~/.fenrefen*</c>) reads <see cref="RootDirName"/> from here at the moment it's
/// needed, rather than hardcoding a product — so a host that doesn't call <see cref="Initialize"/> gets a clear
/// failure instead of silently writing into whichever product's config directory a default happened to name.
/// </summary>
public static class AgentHost
{
    /// <summary>
    /// Every field stays null until Initialize runs. Each getter below throws rather than
    /// substituting a default.
    /// </summary>
    private static string? _rootDirName;
    private static string? _productName;
    private static string? _signInHint;
    private static string? _reSignInHint;
    private static string? _allowCommandHint;
    private static Action<string, Exception?>? _logError;

    /// <summary>
    /// Both hosts call this at startup, before anything else in the core library can read <see cref="RootDirName"/>.
    /// </summary>
    public static void Initialize(
        string rootDirName,
        string productName,
        string signInHint,
        string reSignInHint,
        string allowCommandHint,
        Action<string, Exception?> logError)
    {
        // The root name becomes a directory under the user's profile, so it must not be blank.
        if (string.IsNullOrWhiteSpace(rootDirName))
        {
            throw new ArgumentException("A root directory name is required.", nameof(rootDirName));
        }
        if (string.IsNullOrWhiteSpace(productName))
        {
            throw new ArgumentException("A product name is required.", nameof(productName));
        }
        _rootDirName = rootDirName;
        _productName = productName;
        // Null hints become empty strings. Once initialized, the hint getters never throw.
        _signInHint = signInHint ?? "";
        _reSignInHint = reSignInHint ?? "";
        _allowCommandHint = allowCommandHint ?? "";
        _logError = logError ?? throw new ArgumentNullException(nameof(logError));
    }

    /// <summary>
    /// Nothing stops a second Initialize call. Its values replace the earlier ones for every later
    /// read.
    /// </summary>
    public static string RootDirName => _rootDirName ?? throw NotInitialized();

    /// <summary>The workspace directory name; the same as <see cref="RootDirName"/>.</summary>
    public static string WorkspaceDirName => RootDirName;

    /// <summary>What the product is called, for people.</summary>
    public static string ProductName => _productName ?? throw NotInitialized();

    public static string SignInHint => _signInHint ?? throw NotInitialized();
    public static string ReSignInHint => _reSignInHint ?? throw NotInitialized();
    public static string AllowCommandHint => _allowCommandHint ?? throw NotInitialized();

    /// <summary>
    /// This throws when not initialized instead of dropping the message.
    /// </summary>
    public static void LogError(string message, Exception? exception = null)
        => (_logError ?? throw NotInitialized()).Invoke(message, exception);

    private static InvalidOperationException NotInitialized()
        => new("AgentHost.Initialize has not been called. Every host (Fenrefen.Cli's Program, Fenrefen Code's startup, and each test project's module initializer) must call it before touching anything in Fenrefen.Agent.Core, so shared code never has to guess which product's config directory, wording or logger to use.");
}
