/*
 * Tests two REPL input services on temp files. KeyMap loads a keybindings file on top of its
 * defaults. ImageChips turns a pasted image path, or raw bytes, into numbered chips whose images
 * go out only while the chip text is in the message.
 */
using Fenrefen.Cli.Services;

namespace Fenrefen.Tests;

public class ReplInputTests
{
    [Fact]
    public void KeybindingsFileRebindsOverTheDefaults()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "keybindings.json");
        // The file has comments and trailing commas, which Load accepts. ctrl+s maps to null,
        // ctrl+q names an unknown action, and "ctrl+k ctrl+r" is a two-key chord.
        File.WriteAllText(file, """
        {
          // Claude Code's format, comments and all
          "bindings": [
            { "context": "Chat", "bindings": { "ctrl+g": "chat:stash", "ctrl+s": null, "ctrl+q": "chat:nothing", "ctrl+k ctrl+r": "command:review", }}
          ]
        }
        """);
        var map = KeyMap.Load(file);
        Assert.Equal("chat:stash", map.ActionFor(new KeyStroke(ConsoleModifiers.Control, ConsoleKey.G)));
        Assert.Null(map.ActionFor(new KeyStroke(ConsoleModifiers.Control, ConsoleKey.S)));
        // Defaults the file doesn't touch stay, such as ctrl+j for chat:newline.
        Assert.Contains(new KeyStroke(ConsoleModifiers.Control, ConsoleKey.J), map.SingleKeysFor("chat:newline"));
        Assert.Equal("command:review", map.ActionFor(new KeyStroke(ConsoleModifiers.Control, ConsoleKey.K), new KeyStroke(ConsoleModifiers.Control, ConsoleKey.R)));
        // The unknown action is reported in Problems rather than failing the load.
        Assert.Contains(map.Problems, p => p.Contains("chat:nothing"));
        Assert.Equal(file, map.SourceFile);
    }

    [Fact]
    public void PastedImagePathBecomesAChipSentOnlyWhileItsChipStays()
    {
        var png = Path.Combine(Directory.CreateTempSubdirectory().FullName, "shot one.png");
        // The bytes start like a PNG signature, and the name has a space, so the path is pasted in
        // single quotes.
        File.WriteAllBytes(png, [137, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3, 4, 5]);
        var chips = new ImageChips();
        Assert.Null(chips.ChipForPastedPath("just some text"));
        Assert.Equal("[Image #1]", chips.ChipForPastedPath("'" + png + "'"));
        // Numbering carries on across pasted paths and raw bytes.
        Assert.Equal("[Image #2]", chips.Add([1, 2, 3]));
        var sent = chips.Take("look at [Image #2]");
        // Only chips named in the text are sent: AQID is the base64 of bytes 1, 2, 3. #1 wasn't
        // named, so its image isn't sent.
        Assert.Equal(["data:image/png;base64,AQID"], sent);
        // After that Take, #1 gives nothing even when named, since the earlier message dropped it.
        Assert.Empty(chips.Take("[Image #1]"));
    }
}
