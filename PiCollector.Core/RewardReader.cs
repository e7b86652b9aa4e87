/*
 * Reads the node reward value from recognized text lines. When the field parser reports the reward
 * as unreadable, it tries a second route. It re-parses with more trust placed in the text on the
 * label's row. It also runs recognition again on an enlarged crop of the blue digits to the right
 * of the label. The value is returned only when both readings agree exactly.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace PiCollector.Core;

public static class RewardReader
{
    public static decimal Read(SKBitmap image, IReadOnlyList<TextLine> lines,
        OcrReader ocr, CancellationToken token)
    {
        // This is the normal path. Only a CollectionException with code "reward_unreadable" enters
        // the fallback; any other failure propagates.
        try { return FieldParser.ReadReward(lines); }
        catch (CollectionException exception) when (exception.Code == "reward_unreadable")
        {
            // Exactly one label line with confidence of at least 0.9 must match the Chinese or
            // English label text, or Single throws.
            var label = lines.Single(x => x.Confidence >= .9 &&
                (x.Compact == "节点奖励" || x.Compact.Equals("NodeBonus",
                StringComparison.OrdinalIgnoreCase)));
            // Row lines lie right of the label, with centers within max(16, 0.8 × label height).
            // For example, a 30 px label allows 24 px.
            var row = lines.Where(x => x.Left > label.Right && Math.Abs(x.MidY - label.MidY)
                <= Math.Max(16, label.Height * .8)).ToArray();
            // The fallback handles only a row with one digit-led candidate and no %, = or / text;
            // otherwise the original exception is rethrown.
            if (row.Count(x => Regex.IsMatch(x.Text.Trim(), @"^\d")) > 1 ||
                row.Any(x => x.Text.Contains('%') || x.Text.Contains('=') ||
                    x.Text.Contains('/'))) throw;
            // Row lines with confidence of at least 0.6 are raised to 1 so the parser accepts
            // them; all other lines keep their confidence.
            var repaired = lines.Select(x => row.Contains(x) && x.Confidence >= .6
                ? x with { Confidence = 1 } : x).ToArray();
            var parsed = FieldParser.ReadReward(repaired);
            using var digits = BlueDigits(image, label);
            if (digits is null) throw;
            var values = ocr.Read(digits, token);
            // The second read must be a single line with confidence of at least 0.95, holding up
            // to six integer and six fractional digits.
            if (values.Count != 1 || values[0].Confidence < .95 ||
                !Regex.IsMatch(values[0].Compact, @"^\d{1,6}(?:\.\d{1,6})?$")) throw;
            var repeated = decimal.Parse(values[0].Compact, CultureInfo.InvariantCulture);
            // A mismatch with the repaired parse rethrows the original exception rather than
            // choosing either reading.
            if (repeated != parsed) throw;
            return repeated;
        }
    }

    /// <summary>
    /// Finds the bounding box of bluish pixels in a band right of the label and returns it
    /// enlarged, or null when no plausible digits exist.
    /// </summary>
    public static SKBitmap? BlueDigits(SKBitmap image, TextLine label)
    {
        static bool Blue(SKColor x) => x.Blue > 110 && x.Green > 90 &&
            x.Blue > x.Red * 1.18 && x.Green > x.Red * 1.1;
        // The band starts one label height past the label and spans 0.85 label heights above and
        // below its center.
        var left = Math.Clamp((int)Math.Ceiling(label.Right + label.Height), 0, image.Width - 1);
        var top = Math.Clamp((int)(label.MidY - label.Height * .85), 0, image.Height - 1);
        var bottom = Math.Clamp((int)(label.MidY + label.Height * .85), top + 1, image.Height);
        int minX = image.Width, maxX = -1, minY = bottom, maxY = -1, count = 0;
        for (var y = top; y < bottom; y++)
            for (var x = left; x < image.Width; x++)
                if (Blue(image.GetPixel(x, y)))
                {
                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y); maxY = Math.Max(maxY, y); count++;
                }
        // The result is rejected when fewer than 8 pixels match or the box is wider than 12 label
        // heights.
        if (count < 8 || maxY < minY || maxX - minX > label.Height * 12f) return null;
        minX = Math.Max(left, minX - 2); maxX = Math.Min(image.Width - 1, maxX + 2);
        minY = Math.Max(top, minY - 2); maxY = Math.Min(bottom - 1, maxY + 2);
        // The box is scaled ×3 with a 24 px white margin on each side. For example, a 40×20 box
        // gives a 168×108 bitmap.
        var output = new SKBitmap((maxX - minX + 1) * 3 + 48, (maxY - minY + 1) * 3 + 48);
        using var canvas = new SKCanvas(output); canvas.Clear(SKColors.White);
        using var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
        canvas.DrawBitmap(image, new SKRect(minX, minY, maxX + 1, maxY + 1),
            new SKRect(24, 24, output.Width - 24, output.Height - 24), paint);
        return output;
    }
}
