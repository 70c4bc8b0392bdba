namespace Fenrefen.Tests;

/// The vendor-server stand-in for the turn tests, on a free loopback port: one account signed in through its
/// device flow (the code approved as a person at the verification page would), with a key for the "alpha" models.
/// Runs get that session through FENREFEN_ACCESS_TOKEN_FILE, as the runner's agent does.
public sealed class TurnStandIn : IDisposable
{
    private readonly AccountStandIn _server = new();
    public string Url => _server.Url;
    public string TokenFile { get; }

    public TurnStandIn() => TokenFile = SessionFile("Free");

    /// Another account's session, approved with <paramref name="tier"/>, with the same key.
    public string SessionFile(string tier)
    {
        var file = _server.SessionFile(tier);
        _server.PutProviderKeyAsync(file, "alpha", "sk-turn-tests-0123456789abcdef").Wait();
        return file;
    }

    public Dictionary<string, string> Env(params (string Key, string Value)[] more)
    {
        var env = new Dictionary<string, string>
        {
            ["TEMPRAPP_SERVER_URL"] = Url,
            ["FENREFEN_ACCESS_TOKEN_FILE"] = TokenFile,
            ["FENREFEN_CLIENT_NOTICES_URL"] = Url + "/clients/notices.json",
        };
        foreach (var (k, v) in more) env[k] = v;
        return env;
    }

    /// fenrefen in a fresh folder (its HOME and working folder), signed in, with nothing on stdin unless given.
    public Cli.Result Run(string home, params string[] args) => Cli.RunIn(home, null, Env(), args);

    public void Dispose() => _server.Dispose();
}
