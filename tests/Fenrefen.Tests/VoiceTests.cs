namespace Fenrefen.Tests;

/// /voice and the voice key in the REPL (tmux): FENREFEN_VOICE_RECORDER names `rec`, here a script that "hears"
/// espeak-ng speaking, and the vendor-server stand-in transcribes the clip with PocketSphinx.
public class VoiceTests(TurnStandIn server) : IClassFixture<TurnStandIn>
{
    [Fact]
    public void DictatedWordsFillThePromptAndGoAsTheNextMessage()
    {
        if (!OperatingSystem.IsLinux()) return;
        var home = Cli.NewHome();
        var bin = Directory.CreateDirectory(Path.Combine(home, "bin")).FullName;
        var rec = Path.Combine(bin, "rec");
        File.WriteAllText(rec, $"""
            #!/bin/sh
            espeak-ng -s 130 -w '{home}/said.wav' 'what is two plus two'
            sox -q '{home}/said.wav' "$@"
            exec sleep 600
            """.Replace("\r", ""));
        File.SetUnixFileMode(rec, (UnixFileMode)0b111_101_101);
        // The folder's names go to the recogniser as the words to expect, which it then hears.
        foreach (var word in new[] { "what", "is", "two", "plus" }) File.WriteAllText(Path.Combine(home, word + ".md"), "");
        using var tmux = new ReplTests.Tmux(home, server.Env(("FENREFEN_VOICE_RECORDER", "rec"),
            ("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"))));
        tmux.WaitFor("/help lists the commands");

        tmux.Type("/voice");
        tmux.WaitFor("Recording...");
        Thread.Sleep(1000);
        tmux.Keys("Enter");
        tmux.WaitFor("> what");
        tmux.WaitFor("plus two");
        tmux.Keys("Enter");
        tmux.WaitFor("You wrote \"what");

        // The voice key: Space on an empty prompt starts, Space again stops, and the words wait in the prompt.
        tmux.Type("/voice tap");
        tmux.WaitFor("Press Space on an empty prompt");
        tmux.Keys("Space");
        Thread.Sleep(1000);
        tmux.Keys("Space");
        tmux.WaitFor("> what", 2);
        tmux.Keys("Enter");
        tmux.WaitFor("You wrote \"what", 2);
        // Typed or pasted text with spaces in it stays text.
        tmux.Type("count these words");
        tmux.WaitFor("You wrote \"count these words\"");
    }
}
