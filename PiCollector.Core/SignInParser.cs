/*
 * Decides from OCR lines whether a screenshot shows the welcome or the signed-out screen, then
 * pulls one target from it. WelcomeLoginButton needs IsWelcome and exactly one Login line on a
 * mostly orange patch. ReadCode needs IsSignedOut and exactly one eight-character line above the
 * waiting text. StableCode accepts a code only when two captures read the same.
 */
using System.Text.RegularExpressions;
using SkiaSharp;

namespace PiCollector.Core;

public static class SignInParser
{
    public static bool IsWelcome(IReadOnlyList<TextLine> lines)
        => lines.Any(x => x.Confidence >= 0.90f && x.Compact.TrimEnd('!', '！').Equals("WelcometoPi", StringComparison.OrdinalIgnoreCase)) &&
           lines.Any(x => x.Confidence >= 0.85f && x.Compact.Contains("downloadthePiNetworkmobileapp", StringComparison.OrdinalIgnoreCase));

    public static RelativePoint? WelcomeLoginButton(IReadOnlyList<TextLine> lines, SKBitmap image)
    {
        if (!IsWelcome(lines)) return null;
        var anchors = lines.Where(x =>
            x.Confidence >= 0.93f &&
            x.Compact.Equals("Login", StringComparison.OrdinalIgnoreCase) &&
            x.Left > image.Width * 0.30 && x.Right < image.Width * 0.98 &&
            x.Top > image.Height * 0.40 && x.Bottom < image.Height * 0.95).ToArray();
        // Zero or several Login candidates both give null rather than a guess.
        if (anchors.Length != 1) return null;
        var a = anchors[0];
        int orange = 0, total = 0;
        // Samples every second pixel in a box padded by half the line height vertically and one
        // full height on each side, clamped to the bitmap.
        for (int y = Math.Max(0, (int)(a.Top - a.Height * .5)); y < Math.Min(image.Height, a.Bottom + a.Height * .5); y += 2)
        for (int x = Math.Max(0, (int)(a.Left - a.Height)); x < Math.Min(image.Width, a.Right + a.Height); x += 2)
        {
            var c = image.GetPixel(x, y);
            total++;
            if (c.Red > 200 && c.Green > 130 && c.Green < 235 && c.Blue < 140 && c.Red > c.Green * 1.05) orange++;
        }
        // More than half the samples must be orange; the point is the line centre as fractions,
        // e.g. centre x 540 on a 1080-wide image gives 0.5.
        return total > 0 && orange > total * .5
            ? new RelativePoint((a.Left + a.Right) / 2.0 / image.Width, (double)a.MidY / image.Height)
            : null;
    }

    public static bool IsSignedOut(IReadOnlyList<TextLine> lines)
        => lines.Any(x => x.Confidence >= 0.90f && x.Compact.Contains("Signinthroughthemobileapp", StringComparison.OrdinalIgnoreCase)) &&
           lines.Any(x => x.Confidence >= 0.85f && x.Compact.Contains("Waitingforauthorization", StringComparison.OrdinalIgnoreCase));

    public static string? ReadCode(IReadOnlyList<TextLine> lines)
    {
        if (!IsSignedOut(lines)) return null;
        var anchors = lines.Where(x => x.Compact.Contains("Waitingforauthorization", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (anchors.Length != 1) return null;
        var anchor = anchors[0];
        var codes = lines.Where(x =>
            x.Confidence >= 0.95f &&
            Regex.IsMatch(x.Compact, "^[A-Z0-9]{8}$") &&
            x.Height >= anchor.Height * 1.25f &&
            x.Bottom <= anchor.Top &&
            anchor.Top - x.Bottom < anchor.Height * 5f &&
            Math.Abs((x.Left + x.Right - anchor.Left - anchor.Right) / 2f) < Math.Max(x.Right - x.Left, anchor.Right - anchor.Left) * .5f).ToArray();
        return codes.Length == 1 ? codes[0].Compact : null;
    }

    public static string? StableCode(IReadOnlyList<TextLine> first, IReadOnlyList<TextLine> second)
    {
        var a = ReadCode(first);
        var b = ReadCode(second);
        return a is not null && a == b ? a : null;
    }
}
