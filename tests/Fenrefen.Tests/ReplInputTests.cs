using Fenrefen.Cli.Services;
using PrettyPrompt.Consoles;

namespace Fenrefen.Tests;

public class ReplInputTests
{
    [Fact]
    public void KeybindingsFileRebindsOverTheDefaults()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "keybindings.json");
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
        Assert.Contains(new KeyStroke(ConsoleModifiers.Control, ConsoleKey.J), map.SingleKeysFor("chat:newline"));
        Assert.Equal("command:review", map.ActionFor(new KeyStroke(ConsoleModifiers.Control, ConsoleKey.K), new KeyStroke(ConsoleModifiers.Control, ConsoleKey.R)));
        Assert.Contains(map.Problems, p => p.Contains("chat:nothing"));
        Assert.Equal(file, map.SourceFile);
    }

    [Fact]
    public void ConsoleHandsBoundKeysToTheReplAndTypedTextAsOneBurst()
    {
        var real = new Queue<ConsoleKeyInfo>([new('\a', ConsoleKey.G, false, false, true), new('x', ConsoleKey.X, false, false, false)]);
        var console = new WakeableConsole(() => real.Count > 0, real.Dequeue, _ => { }, TimeSpan.FromMilliseconds(1), null)
        {
            Bindings = KeyMap.Load(null),
        };
        IConsole prompt = console;
        Assert.Equal(WakeableConsole.ActionKey, prompt.ReadKey(true));
        Assert.Equal("chat:externalEditor", console.TakePendingAction());
        Assert.Equal('x', prompt.ReadKey(true).KeyChar);

        console.TypeKeysAfter([new('\0', ConsoleKey.LeftArrow, false, false, false)]);
        console.Type("ab");
        Assert.Equal(ConsoleKey.LeftArrow, prompt.ReadKey(true).Key);
        Assert.False(prompt.KeyAvailable);
        Assert.Equal('a', prompt.ReadKey(true).KeyChar);
        Assert.True(prompt.KeyAvailable);
        Assert.Equal('b', prompt.ReadKey(true).KeyChar);
        Assert.False(prompt.KeyAvailable);

        var wake = false;
        console.ShouldWake = () => wake = !wake;
        Assert.Equal(WakeableConsole.ActionKey, prompt.ReadKey(true));
        Assert.Equal(WakeableConsole.WakeAction, console.TakePendingAction());
    }

    [Fact]
    public void PastedImagePathBecomesAChipSentOnlyWhileItsChipStays()
    {
        var png = Path.Combine(Directory.CreateTempSubdirectory().FullName, "shot one.png");
        File.WriteAllBytes(png, [137, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3, 4, 5]);
        var chips = new ImageChips();
        Assert.Null(chips.ChipForPastedPath("just some text"));
        Assert.Equal("[Image #1]", chips.ChipForPastedPath("'" + png + "'"));
        Assert.Equal("[Image #2]", chips.Add([1, 2, 3]));
        var sent = chips.Take("look at [Image #2]");
        Assert.Equal(["data:image/png;base64,AQID"], sent);
        Assert.Empty(chips.Take("[Image #1]"));
    }

    [Fact]
    public void ClipboardImageIsReadThroughXclipOnLinux()
    {
        if (!OperatingSystem.IsLinux()) return;
        byte[] png = [137, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 1];
        var (run, env) = (ClipboardImage.Run, ClipboardImage.Env);
        try
        {
            ClipboardImage.Env = name => name == "DISPLAY" ? ":0" : null;
            ClipboardImage.Run = (tool, args) => tool != "xclip" ? null
                : args.Contains("TARGETS") ? "TARGETS\nimage/png\n"u8.ToArray()
                : args.Contains("image/png") ? png : [];
            Assert.Equal(ClipboardImageState.Image, ClipboardImage.Peek(out _));
            Assert.Equal(png, ClipboardImage.ReadPng(out _));
            ClipboardImage.Env = _ => null;
            Assert.Null(ClipboardImage.ReadPng(out var why));
            Assert.Contains("no desktop clipboard", why);
        }
        finally
        {
            (ClipboardImage.Run, ClipboardImage.Env) = (run, env);
        }
    }

    [Fact]
    public void VimModeComesFromEditorModeWithTheVimrcsEscapeRemaps()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var (settings, vimrc) = (Path.Combine(dir, "settings.json"), Path.Combine(dir, ".vimrc"));
        File.WriteAllText(vimrc, "set number\ninoremap jk <Esc>\nimap jj <ESC>\nnnoremap x <Esc>\n");
        Assert.False(VimSettings.Load(settings, vimrc, out _));
        File.WriteAllText(settings, """{ "editorMode": "vim" }""");
        Assert.True(VimSettings.Load(settings, vimrc, out var remaps));
        Assert.Equal(["jk", "jj"], remaps);
    }
}
