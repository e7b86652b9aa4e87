/*
 * Reads the identity from a screenshot; only when the nickname is unclear or ambiguous does it
 * re-run recognition on an enlarged crop around the handle, first at 2× and then at 3×. The
 * caller-supplied recognize function returns boxes in the enlarged bitmap's coordinates. These are
 * mapped back and merged with the original lines outside the crop before FieldParser parses again.
 */
using SkiaSharp;

namespace PiCollector.Core;

public static class IdentityReader
{
    public static Identity Read(SKBitmap image, IReadOnlyList<TextLine> lines, Func<SKBitmap, CancellationToken, List<TextLine>> recognize, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Other failures, such as a wrong page, propagate at once without a retry.
        try { return FieldParser.ReadIdentity(lines); }
        catch (CollectionException ex) when (ex.Code is "nickname_unreadable" or "nickname_ambiguous") { }
        var anchor = FieldParser.IdentityAnchor(lines);
        var profile = lines.Where(x => x.Compact.Contains("ViewProfile", StringComparison.OrdinalIgnoreCase)).Select(x => x.Left).DefaultIfEmpty(image.Width).Min();
        // The crop starts 0.6 × height left of the handle and max(48, 3.5 × height) above it. It
        // ends 0.3 × height before the profile link (or the image edge) and 0.4 × height below the
        // handle. The whole handle must fit inside.
        int left = Math.Max(0, (int)Math.Floor(anchor.Left - anchor.Height * .6));
        int top = Math.Max(0, (int)Math.Floor(anchor.Top - Math.Max(48, anchor.Height * 3.5)));
        int right = Math.Min(image.Width, (int)Math.Floor(profile - anchor.Height * .3));
        int bottom = Math.Min(image.Height, (int)Math.Ceiling(anchor.Bottom + anchor.Height * .4));
        if (right <= left || bottom <= top || anchor.Right > right)
            throw new CollectionException("nickname_unreadable", "昵称区域无法完整定位。");
        var crop = new SKRectI(left, top, right, bottom);
        CollectionException? last = null;
        foreach (int scale in new[] { 2, 3 })
        {
            token.ThrowIfCancellationRequested();
            using var subset = new SKBitmap();
            if (!image.ExtractSubset(subset, crop)) break;
            // The zoom is capped so the enlarged crop is at most 1800 px wide. If even 1× exceeds
            // that, retries stop.
            float factor = MathF.Min(scale, 1800f / crop.Width);
            if (factor < 1) break;
            // A 16 px white margin surrounds the enlarged crop. Boxes are mapped back by removing
            // the margin, dividing by the factor and adding the crop origin: at factor 2 and crop
            // left 100, x=56 becomes 120.
            using var magnified = new SKBitmap((int)Math.Ceiling(crop.Width * factor) + 32, (int)Math.Ceiling(crop.Height * factor) + 32, false);
            using (var canvas = new SKCanvas(magnified))
            {
                canvas.Clear(SKColors.White);
                using var paint = new SKPaint { FilterQuality = SKFilterQuality.High };
                canvas.DrawBitmap(subset, new SKRect(16, 16, 16 + crop.Width * factor, 16 + crop.Height * factor), paint);
            }
            var retry = recognize(magnified, token).Select(l => l with { Left = (l.Left - 16) / factor + left, Right = (l.Right - 16) / factor + left, Top = (l.Top - 16) / factor + top, Bottom = (l.Bottom - 16) / factor + top }).ToList();
            token.ThrowIfCancellationRequested();
            // Original lines wholly outside the crop are kept, so menu markers and the profile
            // link still count; lines touching the crop are replaced by the retry.
            var merged = lines.Where(l => l.Right <= left || l.Left >= right || l.Bottom <= top || l.Top >= bottom).Concat(retry).ToList();
            try
            {
                var candidate = FieldParser.ReadIdentity(merged);
                // A different handle in the retry aborts the read instead of trying the next
                // scale.
                if (candidate.AccountAnchor != anchor.Compact) throw new CollectionException("account_changed", "昵称放大识别的账号与原截图不一致，本次结果已作废。");
                return candidate;
            }
            catch (CollectionException ex) when (ex.Code is "nickname_unreadable" or "nickname_ambiguous" or "identity_uncertain" or "wrong_page") { last = ex; }
        }
        // Appends the message of the last caught parse error, if there was one.
        throw new CollectionException("nickname_unreadable", "昵称局部放大后仍无法可靠识别。" + last?.Message);
    }
}
