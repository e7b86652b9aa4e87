/*
 * Turns OCR lines from the node app's screenshots into click targets and peer connection counts.
 * Read first confirms that the troubleshooting page is showing, then reads each count. When an
 * image and a re-recognition callback are given and HelpIconRow finds an icon ending the row, the
 * enlarged row is read again and must agree with the first pass. Otherwise ParseCount reads the
 * digits beside the label. Every unclear case throws instead of yielding zero.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace PiCollector.Core;

public sealed record NodeConnections(int Outgoing, int Incoming);

public static class ConnectionParser
{
    /// <summary>
    /// Used only for sidebar lookups, and the anchors make the whole compacted line match rather
    /// than a fragment of it.
    /// </summary>
    private static readonly Dictionary<string, Regex> SidebarAliases = new()
    {
        // Compact OCR frequently reads the sidebar's "N" as a run of vertical bars
        // or a look-alike letter. Keep the alias specific to that label.
        ["PiNode"] = new Regex(@"^Pi(N|H|M|W|IN|Il|lI|ll|II|И|Ν)ode$", RegexOptions.IgnoreCase)
    };

    public static bool IsDiagnostics(IEnumerable<TextLine> lines) =>
        lines.Any(x => x.Compact.Equals("Troubleshooting", StringComparison.OrdinalIgnoreCase)) &&
        lines.Any(x => x.Compact.Equals("DiagnosticsInfo", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so exact matches need confidence 0.9, while the alias path
    /// is tried only for sidebar labels, at 0.8.
    /// </summary>
    private static bool LabelMatches(TextLine x, string compact, bool sidebar) =>
        x.Confidence >= 0.9 && x.Compact.Equals(compact, StringComparison.OrdinalIgnoreCase) ||
        (sidebar && x.Confidence >= 0.8 &&
            SidebarAliases.TryGetValue(compact, out var alias) && alias.IsMatch(x.Compact));

    public static RelativePoint Button(
        IReadOnlyList<TextLine> lines, string label, int width, int height, bool sidebar = false)
    {
        var compact = label.Replace(" ", "");
        // A line must also lie inside the image and clear of the top and bottom 5%. Sidebar
        // entries must end in the left 40%, and other buttons must start past the first 25%.
        var matches = (sidebar ? FieldParser.WithSidebarPairs(lines, width) : lines).Where(x =>
            LabelMatches(x, compact, sidebar) &&
            x.Left >= 0 && x.Right <= width && x.Top > height * .05 && x.Bottom < height * .95 &&
            (sidebar ? x.Right < width * .4 : x.Left > width * .25)).ToArray();
        if (matches.Length != 1)
            throw new CollectionException("node_navigation_missing",
                $"未找到唯一的 {label} 入口。请展开 Pi Desktop 左侧栏并放大窗口。");
        var x = matches[0];
        // The centre is given as fractions: Left 100, Right 200 and MidY 50 on a 1000 by 500 image
        // give (0.15, 0.1).
        return new RelativePoint((x.Left + x.Right) / 2d / width, (double)x.MidY / height);
    }

    public static NodeConnections Read(IReadOnlyList<TextLine> lines,
        SKBitmap? image = null, Func<SKBitmap, IReadOnlyList<TextLine>>? reread = null) =>
        IsDiagnostics(lines)
            ? new(ReadCount(lines, "Outgoing", image, reread), ReadCount(lines, "Incoming", image, reread))
            : throw new CollectionException("node_diagnostics_missing",
                "未进入 Pi Node 的 Troubleshooting 诊断页。");

    /// <summary>
    /// OCR renders the trailing help toggle as one of these glyphs, so one of them is dropped along
    /// with any spaces before it.
    /// </summary>
    private static string StripHelpIcon(string text) => Regex.Replace(text, @"\s*[?？ⓘ@]$", "").Trim();

    /// <summary>日志与异常只能包含一段短预览，绝不写入页面全量文本（昵称/公告等个人信息）。</summary>
    private static string Preview(string text) => new(text.Where(c => !char.IsControl(c)).Take(40).ToArray());

    /// <summary>
    /// Incoming also matches with n in place of m, an OCR slip, and the label must be unique and at
    /// confidence 0.92 or above.
    /// </summary>
    private static TextLine Label(IReadOnlyList<TextLine> lines, string direction)
    {
        var prefix = new Regex("^" + (direction == "Incoming" ? "Inco[mn]ing" : direction) + "connections", RegexOptions.IgnoreCase);
        var matches = lines.Where(x => prefix.IsMatch(x.Compact)).ToArray();
        if (matches.Length != 1 || matches[0].Confidence < .92)
            throw new CollectionException("node_connections_unreadable", $"{direction} connections 标签不唯一或不清晰，未用 0 代替。");
        return matches[0];
    }

    /// <summary>
    /// Takes boxes starting right of the label within max(100, 6 × label height) pixels and centred
    /// within max(4, 0.45 × the smaller height). For example, two 20-pixel lines allow 120 px
    /// across and 9 px of vertical drift.
    /// </summary>
    private static TextLine[] Nearby(IReadOnlyList<TextLine> lines, TextLine label) =>
        lines.Where(x => x.Left >= label.Right && x.Left - label.Right <= Math.Max(100, label.Height * 6) &&
            Math.Abs(x.MidY - label.MidY) <= Math.Max(4, Math.Min(x.Height, label.Height) * .45) &&
            !Regex.IsMatch(x.Compact, @"^[?？ⓘ@]$")).ToArray();

    /// <summary>
    /// Leaves only what OCR fused into the label's box, once the label words and an optional colon
    /// or period are removed.
    /// </summary>
    private static string Suffix(TextLine label, string direction) => Regex.Replace(label.Text.Trim(),
        "^" + (direction == "Incoming" ? "Inco[mn]ing" : direction) + @"\s*connections\s*[:：.．]?\s*", "",
        RegexOptions.IgnoreCase).Trim();

    private static int ReadCount(IReadOnlyList<TextLine> lines, string direction,
        SKBitmap? image, Func<SKBitmap, IReadOnlyList<TextLine>>? reread)
    {
        var label = Label(lines, direction);
        // 行尾带 help 图标时，从原图裁出“标题+数字”一行放大后重识别：识别框很容易
        // 在末位数字后横向截断。按 2、3、1 倍依次尝试，取第一次通过格式校验的读数
        // ——否则宁可中止也绝不用 0 代替。
        if (image != null && reread != null && EndsWithHelpIcon(image, label))
        {
            // First-pass digits: the fused suffix plus all nearby boxes, with the trailing icon
            // glyph dropped and then everything except ASCII digits removed.
            var original = string.Concat(StripHelpIcon(Suffix(label, direction) + string.Concat(Nearby(lines, label).Select(x => x.Text)))
                .Where(char.IsAsciiDigit));
            var fragment = "";
            foreach (var scale in new[] { 2, 3, 1 })
            {
                using var cropped = HelpIconRow(image, label, scale);
                var row = reread(cropped).OrderBy(x => x.Left).ToArray();
                fragment = string.Concat(row.Select(x => x.Text));
                var match = Regex.Match(
                    string.Concat(row.Select(x => x.Compact)),
                    @"^(?:Outgoing|Inco[mn]ing)connections[:：.．;]?(\d{1,6})$",
                    RegexOptions.IgnoreCase);
                // An empty crop, any box below 0.85 confidence, or text other than the label
                // followed by one to six digits moves on to the next scale.
                if (row.Length == 0 || row.Any(x => x.Confidence < .85) || !match.Success) continue;
                var digits = match.Groups[1].Value;
                // 裁图读数须是原图读数的开头，否则两次识别不一致，中止。
                if (!original.StartsWith(digits, StringComparison.Ordinal))
                    throw new CollectionException("node_connections_ambiguous",
                        $"{direction} connections 两次识别不一致（{Preview(original)} / {digits}），未用 0 代替。");
                return int.Parse(digits, NumberStyles.None, CultureInfo.InvariantCulture);
            }
            throw new CollectionException("node_connections_unreadable",
                $"{direction} connections 数字识别失败（识别片段：{Preview(fragment)}），未用 0 代替。");
        }
        return ParseCount(lines, direction);
    }

    private static int ParseCount(IReadOnlyList<TextLine> lines, string direction)
    {
        var label = Label(lines, direction);
        var nearby = Nearby(lines, label);
        // 数字必须与标签在同一行，不能横跨换行把 Incoming 的数字当成 Outgoing。
        // “0?” 之类仅是尾部 help toggle 图标。
        var suffix = StripHelpIcon(Suffix(label, direction));
        // When nothing is fused to the label, exactly one confident box beside it must hold the
        // number.
        if (suffix.Length == 0)
        {
            if (nearby.Length != 1 || nearby[0].Confidence < .92)
                throw new CollectionException("node_connections_unreadable", $"{direction} connections 数字不清晰，未用 0 代替。");
            suffix = StripHelpIcon(nearby[0].Text.Trim());
        }
        else if (nearby.Any(x => Regex.IsMatch(x.Compact, @"\d")))
            throw new CollectionException("node_connections_ambiguous", $"{direction} connections 同一行出现多个数字，无法确认。");
        // Only one to six digits pass, so text like 12a fails as a whole instead of parsing
        // partially.
        if (!Regex.IsMatch(suffix, @"^\d{1,6}$") || !int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out var count))
            throw new CollectionException("node_connections_unreadable", $"{direction} connections 数字识别失败（识别片段：{Preview(suffix)}），未用 0 代替。");
        return count;
    }

    /// <summary>
    /// 判断计数行末尾是否带 help 图标，即是否需要裁图重识别。
    /// </summary>
    public static bool EndsWithHelpIcon(SKBitmap image, TextLine label)
    {
        using var probe = HelpIconRow(image, label, 0);
        return probe != null;
    }

    /// <summary>
    /// Finds runs of inked columns in a band around the label's centre and accepts the last run as
    /// an icon only if it passes shape tests, else returns null. Scale 0 only probes, while other
    /// scales return the enlarged row before the icon.
    /// </summary>
    public static SKBitmap HelpIconRow(SKBitmap image, TextLine label, int scale)
    {
        // Weighted brightness under 200 counts as ink: white scores 255, mid grey 128.
        bool Ink(SKColor color) => (color.Red * 3 + color.Green * 6 + color.Blue) / 10 < 200;
        var heightPx = label.Height;
        var left = Math.Clamp((int)label.Left, 0, image.Width - 1);
        var right = Math.Clamp((int)Math.Ceiling(label.Right + heightPx * 2), left + 1, image.Width);
        var top = Math.Clamp((int)(label.MidY - heightPx * .32), 0, image.Height - 1);
        var bottom = Math.Clamp((int)Math.Ceiling(label.MidY + heightPx * .32), top + 1, image.Height);
        var segments = new List<(int Start, int End)>();
        var start = -1;
        for (var x = left; x <= right; x++)
        {
            var any = false;
            // At x == right no pixel is read, so a run still open at the right edge is closed on
            // that last pass.
            for (var y = top; x < right && y < bottom && !any; y++)
                any = Ink(image.GetPixel(x, y));
            if (any && start < 0) start = x;
            else if (!any && start >= 0)
            {
                segments.Add((start, x - 1));
                start = -1;
            }
        }
        if (segments.Count < 4) return null!;
        var icon = segments[^1];
        var iconWidth = icon.End - icon.Start + 1;
        var iconTop = bottom;
        var iconBottom = -1;
        var area = 0;
        for (var y = top; y < bottom; y++)
            for (var x = icon.Start; x <= icon.End; x++)
                if (Ink(image.GetPixel(x, y)))
                {
                    area++;
                    iconTop = Math.Min(iconTop, y);
                    iconBottom = Math.Max(iconBottom, y);
                }
        var iconHeight = iconBottom - iconTop + 1;
        // 末段须明显宽于其余各段的中位宽度，且大致方块状、笔画密实。
        var widths = segments.SkipLast(1).Select(x => x.End - x.Start + 1).OrderBy(x => x).ToArray();
        // Median width of the earlier runs: sorted widths 3, 5 and 9 give 5, so the last run needs
        // at least 8 pixels.
        var medianWidth = widths[widths.Length / 2];
        if (iconWidth < medianWidth * 1.6) return null!;
        // Width over height must lie between 0.7 and 1.45, and ink must fill at least half the
        // bounding box.
        if (iconWidth / (double)iconHeight is < .7 or > 1.45) return null!;
        if (area < iconWidth * iconHeight * .5) return null!;
        // The gap to the previous run may not exceed 0.6 label heights, so a distant mark is not
        // taken as the icon.
        if (icon.Start - segments[^2].End - 1 > heightPx * .6) return null!;
        // 裁出末段之前的整行，上下比判定区域多留一些。
        var cropLeft = Math.Max(0, left - 2);
        var cropRight = segments[^2].End + 2;
        var rowTop = Math.Clamp((int)(label.MidY - heightPx * .45), 0, image.Height - 1);
        var rowBottom = Math.Clamp((int)Math.Ceiling(label.MidY + heightPx * .45), rowTop + 1, image.Height);
        if (cropRight >= icon.Start) return null!;
        // scale == 0 只是探针。
        if (scale == 0) return new SKBitmap(1, 1, false);
        // Each side gets 32 white pixels, so a 300 by 18 pixel row at scale 2 becomes 664 by 100.
        var crop = new SKBitmap(
            (cropRight - cropLeft) * scale + 64,
            (rowBottom - rowTop) * scale + 64, false);
        using var canvas = new SKCanvas(crop);
        canvas.Clear(SKColors.White);
        using var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
        canvas.DrawBitmap(image, new SKRect(cropLeft, rowTop, cropRight, rowBottom),
            new SKRect(32, 32, crop.Width - 32, crop.Height - 32), paint);
        return crop;
    }
}
