using System.Diagnostics;

namespace Fenrefen.Tests;

/// Clipboard image paste in the REPL (tmux): a PNG put on an X clipboard (Xvfb + xclip) is pasted with Alt+V as an
/// [Image #1] chip, and goes to the model with the message.
public class DevicesClipboardTests(TurnStandIn server) : IClassFixture<TurnStandIn>
{
    [Fact]
    public void AltVPastesTheClipboardsImageThatGoesWithTheMessage()
    {
        if (!OperatingSystem.IsLinux()) return;
        var home = Cli.NewHome();
        var display = ":" + (50 + Random.Shared.Next(200));
        using var x = Process.Start(new ProcessStartInfo("Xvfb", [display, "-screen", "0", "320x200x24"]) { RedirectStandardError = true })!;
        try
        {
            var png = Path.Combine(home, "shot.png");
            File.WriteAllBytes(png, [137, 80, 78, 71, 13, 10, 26, 10, .. new byte[92]]);
            for (var i = 0; i < 50 && !File.Exists($"/tmp/.X11-unix/X{display[1..]}"); i++) Thread.Sleep(100);
            // The X server may take a moment to accept clients after its socket appears: copy until the clipboard offers the image.
            for (var i = 0; i < 50 && !ClipboardOffersPng(display); i++)
            {
                var copy = new ProcessStartInfo("xclip", ["-selection", "clipboard", "-t", "image/png", "-i", png]) { Environment = { ["DISPLAY"] = display } };
                Process.Start(copy)!.WaitForExit();
                Thread.Sleep(100);
            }

            using var tmux = new ReplTests.Tmux(home, server.Env(("DISPLAY", display)));
            tmux.WaitFor("/help lists the commands");
            tmux.Keys("M-v");
            tmux.WaitFor("> [Image #1]");
            tmux.Type(" what is this");
            tmux.WaitFor("(an attached image/png of 100 bytes)");
        }
        finally
        {
            x.Kill();
        }
    }

    private static bool ClipboardOffersPng(string display)
    {
        var targets = new ProcessStartInfo("xclip", ["-selection", "clipboard", "-t", "TARGETS", "-o"])
            { RedirectStandardOutput = true, RedirectStandardError = true, Environment = { ["DISPLAY"] = display } };
        using var p = Process.Start(targets)!;
        var offered = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return offered.Contains("image/png");
    }
}
