/*
 * Checks for and reads an image on the system clipboard as PNG bytes. Peek only answers Image,
 * None or CantTell, with a reason. ReadPng returns the bytes, or null with a problem text. macOS
 * goes through osascript. Linux uses wl-paste or xclip, chosen by which display variable is set
 * and which tool answers. Windows calls the clipboard API directly and turns bitmap formats into
 * PNG through PngEncoder. Every tool run goes through the replaceable Run delegate and every
 * environment lookup through Env.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Fenrefen.Cli.Services;

internal static class ClipboardImage
{
    public const long MaxBytes = 5L * 1024 * 1024;

    public static ClipboardImageState Peek(out string? why)
    {
        why = null;
        try
        {
            if (OperatingSystem.IsMacOS())
                return MacOs(out why) is null ? ClipboardImageState.None : ClipboardImageState.Image;
            // Any OS that is neither macOS nor Windows takes the Linux path.
            if (!OperatingSystem.IsWindows())
                return Linux(false, out _, out why);
            return Windows.HasImage() ? ClipboardImageState.Image : ClipboardImageState.None;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ExternalException)
        {
            why = ex.Message;
            return ClipboardImageState.CantTell;
        }
    }

    public static byte[]? ReadPng(out string? problem)
    {
        problem = null;
        try
        {
            if (OperatingSystem.IsMacOS())
                return MacOs(out problem);
            if (!OperatingSystem.IsWindows())
                return Linux(true, out var png, out problem) == ClipboardImageState.Image ? png : null;
            return Windows.ReadPng(out problem);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ExternalException)
        {
            problem = ex.Message;
            return null;
        }
    }

    internal static byte[]? MacOs(out string? problem)
    {
        problem = null;

        var result = Run("osascript", ["-e", "the clipboard as «class PNGf»"]);
        var reply = result is null ? "" : Encoding.UTF8.GetString(result);
        // osascript prints the data as a «data PNGf…» literal, so the hex lies between the "PNGf"
        // tag and the closing '»'. A reply "«data PNGf0A0B»" slices to "0A0B", which gives the
        // bytes 0x0A and 0x0B. A failed run gives an empty reply, so start is -1.
        var start = reply.IndexOf("PNGf", StringComparison.Ordinal);
        var end = reply.LastIndexOf('»');
        if (start < 0 || end <= start)
        {
            problem = "there's no image on the clipboard";
            return null;
        }
        try
        {
            // Text of odd length or with non-hex characters throws FormatException.
            return Convert.FromHexString(reply[(start + 4)..end].Trim());
        }
        catch (FormatException)
        {
            problem = "osascript's answer wasn't an image";
            return null;
        }
    }

    internal static ClipboardImageState Linux(bool readImage, out byte[]? png, out string? why)
    {
        png = null;
        why = null;

        (string tool, string[] listTypes, string[] readType)? backend = null;
        // Wayland comes first, but only when wl-paste answers its version probe. Otherwise xclip
        // is tried when DISPLAY is set, which also covers a Wayland session where only xclip is
        // installed.
        if (!string.IsNullOrEmpty(Env("WAYLAND_DISPLAY")) && Run("wl-paste", ["--version"]) is not null)
            backend = ("wl-paste", ["--list-types"], ["--type", "image/png"]);
        else if (!string.IsNullOrEmpty(Env("DISPLAY")) && Run("xclip", ["-version"]) is not null)
            backend = ("xclip", ["-selection", "clipboard", "-t", "TARGETS", "-o"],
                ["-selection", "clipboard", "-t", "image/png", "-o"]);

        if (backend is not { } b)
        {
            // With WAYLAND_DISPLAY set, the advice is always to install wl-clipboard, even when
            // DISPLAY is set as well and xclip is missing too.
            why = !string.IsNullOrEmpty(Env("WAYLAND_DISPLAY"))
                ? "reading images from the clipboard needs wl-paste: install wl-clipboard"
                : string.IsNullOrEmpty(Env("DISPLAY"))
                    ? "there's no desktop clipboard here (no WAYLAND_DISPLAY or DISPLAY): attach the image with @path instead"
                    : "reading images from the clipboard needs xclip: install it";
            return ClipboardImageState.CantTell;
        }

        var targets = Run(b.tool, b.listTypes);
        // A case-insensitive substring match on the listed types, so any listed type containing
        // "image/png" counts.
        if (targets is null || !Encoding.UTF8.GetString(targets).Contains("image/png", StringComparison.OrdinalIgnoreCase))
        {
            why = "there's no image on the clipboard";
            return ClipboardImageState.None;
        }
        // Peek stops here, knowing an image is offered without reading it.
        if (!readImage)
            return ClipboardImageState.Image;

        // A length over 8 guards the indexing and rejects output too short to hold a PNG header.
        png = Run(b.tool, b.readType);
        // 137 80 78 71 -- the magic a PNG starts with.
        if (png is { Length: > 8 } && png[0] == 137 && png[1] == (byte)'P')
            return ClipboardImageState.Image;
        why = "the clipboard's image couldn't be read";
        png = null;
        return ClipboardImageState.None;
    }

    public static string? ReadText()
    {
        return null;
    }

    private static byte[]? RunTool(string file, string[] args)
    {
        try
        {
            var info = new ProcessStartInfo(file)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            foreach (var a in args)
                info.ArgumentList.Add(a);

            using var p = Process.Start(info);
            if (p is null)
                return null;

            // A program waiting on input just sits there, so its input is closed first.
            p.StandardInput.Close();
            using var output = new MemoryStream();
            // Stdout is copied asynchronously while stderr is drained, so neither pipe can fill
            // and stall the tool before it exits.
            var copied = p.StandardOutput.BaseStream.CopyToAsync(output);
            _ = p.StandardError.ReadToEndAsync();
            // The exit and the output copy each get up to 5000 ms, so a run can take about ten
            // seconds before the whole process tree is killed.
            if (!p.WaitForExit(5000) || !copied.Wait(5000))
            {
                try
                {
                    p.Kill(entireProcessTree: true);
                }
                catch
                {
                }
                return null;
            }
            // A nonzero exit gives null even when the tool wrote output.
            return p.ExitCode == 0 ? output.ToArray() : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Settable delegates: every tool run and environment lookup on the macOS and Linux paths goes
    /// through Run and Env, so both can be replaced, for example to feed canned tool output.
    /// </summary>
    internal static Func<string, string[], byte[]?> Run { get; set; } = RunTool;

    internal static Func<string, string?> Env { get; set; } = Environment.GetEnvironmentVariable;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static class Windows
    {
        private const uint CF_DIB = 8;
        private const uint CF_DIBV5 = 17;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(nint owner);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool IsClipboardFormatAvailable(uint format);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint GetClipboardData(uint format);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint RegisterClipboardFormatW(string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint GlobalLock(nint memory);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(nint memory);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nuint GlobalSize(nint memory);

        /// <summary>
        /// Registering a name that already exists returns the same format id, so calling this on
        /// each use keeps giving one id.
        /// </summary>
        private static uint PngFormat => RegisterClipboardFormatW("PNG");

        /// <summary>
        /// Checks availability without opening the clipboard. Any of the three formats counts as an
        /// image.
        /// </summary>
        public static bool HasImage()
            => IsClipboardFormatAvailable(PngFormat) || IsClipboardFormatAvailable(CF_DIBV5) || IsClipboardFormatAvailable(CF_DIB);

        public static byte[]? ReadPng(out string? problem)
        {
            problem = null;
            var open = false;
            // OpenClipboard fails while something else has it open -- a clipboard manager, a remote-desktop client, an editor
            // copying an image out. It isn't held for long, so a few goes beat telling you it failed.
            for (var attempt = 0; attempt < 10 && !(open = OpenClipboard(0)); attempt++)
                System.Threading.Thread.Sleep(20);
            // With ten attempts and a 20 ms sleep after each failure, it gives up after about 200
            // ms.
            if (!open)
            {
                problem = "another program has the clipboard open";
                return null;
            }

            try
            {
                // PNG first: it's what every screenshot tool puts there, and it keeps any transparency. A copied drawing is the
                // device-independent bitmap instead; it goes through the encoder on its way out.
                if (IsClipboardFormatAvailable(PngFormat))
                {
                    var png = Read(PngFormat);
                    // PNG data that fails the first-byte check isn't returned, and the bitmap
                    // formats are tried next.
                    if (png is { Length: > 8 } && png[0] == 137)
                        return png;
                }
                // DIBV5 is tried before plain DIB.
                foreach (var format in new[] { CF_DIBV5, CF_DIB })
                {
                    if (!IsClipboardFormatAvailable(format))
                        continue;
                    var dib = Read(format);
                    // The first bitmap format that reads non-null is encoded, and the encoder's
                    // own problem text is passed back.
                    if (dib is not null)
                        return PngEncoder.FromDib(dib, out problem);
                }

                problem = "there's no image on the clipboard";
                return null;
            }
            finally
            {
                // Runs on every path once the clipboard has been opened, including the early
                // returns above.
                CloseClipboard();
            }
        }

        private static byte[]? Read(uint format)
        {
            // The handle belongs to the clipboard, so this method only locks and unlocks it and
            // never frees it.
            var handle = GetClipboardData(format);
            if (handle == 0)
                return null;
            var memory = GlobalLock(handle);
            if (memory == 0)
                return null;
            try
            {
                // Checked while it's still a 'long', so a bogus length can't overflow past the test.
                long measured = (long)GlobalSize(handle);
                // The cap is 512 MiB, below int.MaxValue, so the cast to int in the copy can't
                // overflow.
                if (measured <= 0 || measured > 512L * 1024 * 1024)
                    return null;
                var bytes = new byte[measured];
                Marshal.Copy(memory, bytes, 0, (int)measured);
                return bytes;
            }
            finally
            {
                GlobalUnlock(handle);
            }
        }
    }
}
