using QRCoder;

namespace Fenrefen.Agent.Core.Services.Remote;

/// <summary>
/// Remote hand-off links: a share link sends someone into the browser remote for a named session.
/// https is used because it survives being forwarded, where a custom scheme tends to get stripped.
/// </summary>
public static class RemoteLinks
{
    /// <summary>The forwardable link for session sessionId.</summary>
    public static string ForSession(string sessionId) => "https://remote-app.example/app/remote/" + sessionId;

    /// <summary>The link as a terminal-printable QR block (a scannable code).</summary>
    public static string QrText(string link)
    {
        using QRCodeGenerator generator = new();
        using QRCodeData data = generator.CreateQrCode(link, QRCodeGenerator.ECCLevel.M);
        var matrix = data.ModuleMatrix;   // the matrix property (List<BitArray>)
        // QR sides are always an odd number of modules, so the last text row has only a top half,
        // and the missing row reads as light. A 25-module code prints as 13 rows of 25 characters.
        int n = matrix.Count;
        var sb = new System.Text.StringBuilder();
        // Two rows per text row, half-block glyphs: a terminal character cell is about twice as tall as wide, so this
        // halves the row count AND lands the code near square (1:1 rows:columns read as a tall slab, not a square).
        for (int y = 0; y < n; y += 2)
        {
            for (int x = 0; x < n; x++)
            {
                bool top = matrix[y][x];
                bool bottom = y + 1 < n && matrix[y + 1][x];
                // Dark over light prints '▀', and light over dark prints '▄'.
                sb.Append(top && bottom ? '█' : top ? '▀' : bottom ? '▄' : ' ');
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }
}
