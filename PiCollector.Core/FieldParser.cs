/*
 * Classifies recognized text lines into app screens and extracts three things: the account handle,
 * the nickname row above it, and the single node-reward number. Whenever a result is not unique or
 * not confident enough, it throws a CollectionException carrying a code and a user message.
 * ReadIdentity relies on IdentityAnchor, which first requires IsMenu, so identity is only read
 * from a screen that passes the menu test. Most geometric tolerances scale with line heights, with
 * a few pixel floors. VerifyIdentity compares two reads taken at different moments, and
 * GlyphSpacing inspects bitmap pixels to restore a space between Chinese glyphs.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace PiCollector.Core;

public static class FieldParser
{
    /// <summary>
    /// Some line must start with '@'. A profile link then settles it. Otherwise the screen needs a
    /// "Menu" line plus a known menu entry. As a last resort, the same numeric handle read exactly
    /// twice (not three times) at confidence 0.9 or more is enough.
    /// </summary>
    public static bool IsMenu(IEnumerable<TextLine> lines)
    {
        if (!lines.Any(x => x.Compact.StartsWith('@'))) return false;
        if (lines.Any(x => x.Compact.Contains("ViewProfile", StringComparison.OrdinalIgnoreCase))) return true;
        if (!lines.Any(x => x.Compact.Equals("Menu", StringComparison.OrdinalIgnoreCase))) return false;
        if (lines.Any(x => x.Compact.Contains("FeaturedApps", StringComparison.OrdinalIgnoreCase) ||
                           x.Compact.Contains("MainnetChecklist", StringComparison.OrdinalIgnoreCase)))
            return true;
        return lines.Where(x => x.Confidence >= .9 && Regex.IsMatch(x.Compact, @"^@\d{6,20}$"))
            .GroupBy(x => x.Compact).Any(g => g.Count() == 2);
    }

    /// <summary>
    /// Adds a merged line for each pair of neighbouring lines in the left 40% of the width, keeping
    /// the originals, so a label split into two boxes can still match as one. The partner is the
    /// leftmost line that starts at most 2 px before a's right edge, with a gap up to 1.2 × the
    /// taller height and midlines within 0.35 × the shorter height. For example, "Pi" ending at
    /// x=100 and "App" starting at 108, both 20 px tall, give gap 8 ≤ 24 and yield "Pi App" with
    /// the lower confidence.
    /// </summary>
    public static IReadOnlyList<TextLine> WithSidebarPairs(IReadOnlyList<TextLine> lines, int width)
    {
        var left = lines.Where(x => x.Right < width * .4).OrderBy(x => x.Left).ToArray();
        var result = lines.ToList();
        foreach (var a in left)
        {
            var b = left.Where(x => x != a && x.Left >= a.Right - 2 && x.Left - a.Right <= Math.Max(a.Height, x.Height) * 1.2 &&
                                      Math.Abs(x.MidY - a.MidY) <= Math.Min(a.Height, x.Height) * .35)
                .OrderBy(x => x.Left).FirstOrDefault();
            if (b != null)
                result.Add(new(a.Text + " " + b.Text, Math.Min(a.Confidence, b.Confidence), a.Left,
                    Math.Min(a.Top, b.Top), b.Right, Math.Max(a.Bottom, b.Bottom)));
        }
        return result;
    }

    /// <summary>
    /// Returns the button centre as fractions of the image size; a box from x=100 to 200 in a 1000
    /// px wide image gives 0.15. Returns null unless exactly one sidebar candidate lies between 6%
    /// and 55% of the height.
    /// </summary>
    public static RelativePoint? PiAppButton(IReadOnlyList<TextLine> lines, int width, int height)
    {
        var candidates = WithSidebarPairs(lines, width).Where(x => x.Confidence >= .70 &&
            x.Compact.Equals("PiApp", StringComparison.OrdinalIgnoreCase) && x.Left >= 0 && x.Right < width * .4 &&
            x.Top > height * .06 && x.Bottom < height * .55).ToArray();
        return candidates.Length == 1
            ? new((candidates[0].Left + candidates[0].Right) / 2.0 / width, candidates[0].MidY / (double)height)
            : null;
    }

    /// <summary>
    /// Any one of these labels is enough. The node-reward label is also what ReadReward later
    /// requires exactly once.
    /// </summary>
    public static bool IsRewardPage(IEnumerable<TextLine> lines) =>
        lines.Any(x => x.Compact.Contains("基础算力") || x.Compact.Contains("Rewards", StringComparison.OrdinalIgnoreCase) ||
                       x.Compact.Contains("节点奖励") || x.Compact.Equals("BaseRate", StringComparison.OrdinalIgnoreCase) ||
                       x.Compact.Equals("NodeBonus", StringComparison.OrdinalIgnoreCase));

    public static bool IsMenuPage(IEnumerable<TextLine> lines) => lines.Any(x => x.Compact.Equals("Menu", StringComparison.OrdinalIgnoreCase)) &&
        lines.Any(x => x.Compact.Contains("FeaturedApps", StringComparison.OrdinalIgnoreCase) ||
                       x.Compact.Contains("MainnetChecklist", StringComparison.OrdinalIgnoreCase) ||
                       x.Compact.Contains("PiEcosystem", StringComparison.OrdinalIgnoreCase) ||
                       x.Compact.Contains("BalanceDashboard", StringComparison.OrdinalIgnoreCase));
    public static bool ShowsProfile(IEnumerable<TextLine> lines) => lines.Any(x => x.Compact.Contains("ViewProfile", StringComparison.OrdinalIgnoreCase));
    public static bool IsLoading(IEnumerable<TextLine> lines) => lines.Any(x => x.Compact.StartsWith("Loading", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// "Node" must match exactly, while the invite label may be part of a longer line.
    /// </summary>
    public static bool IsHome(IEnumerable<TextLine> lines) =>
        lines.Any(x => x.Compact == "Node") && lines.Any(x => x.Compact.Contains("Invite", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Collects candidate lines just above the handle line returned by IdentityAnchor. A
    /// candidate's bottom is at or above the handle's midline, within max(36, 2.5 × height)
    /// vertically, and no more than 0.65 × height left of the handle. It also lies left of any
    /// profile link, has 1 to 60 characters, contains no other handle and is not a known window
    /// label.
    /// </summary>
    public static Identity ReadIdentity(IReadOnlyList<TextLine> lines)
    {
        var anchor = IdentityAnchor(lines);
        var profile = lines.Where(x => x.Compact.Contains("ViewProfile", StringComparison.OrdinalIgnoreCase)).Select(x => x.Left).DefaultIfEmpty(float.MaxValue).Min();
        var above = lines.Where(x => x.Bottom <= anchor.MidY && anchor.Top - x.Bottom < Math.Max(36, anchor.Height * 2.5) &&
                                     x.Left >= anchor.Left - anchor.Height * .65 && x.Right < profile &&
                                     x.Text.Trim().Length is > 0 and <= 60 && (!x.Text.Contains('@') || x.Compact == anchor.Compact) &&
                                     x.Compact is not ("Menu" or "ZH-HANS" or "PiDesktop")).ToArray();
        // Among left-aligned candidates, the one with the lowest bottom, nearest the handle,
        // defines the nickname row.
        var first = above.Where(x => Math.Abs(x.Left - anchor.Left) <= anchor.Height * .65).OrderByDescending(x => x.Bottom).ToArray();
        if (first.Length == 0) throw new CollectionException("nickname_unreadable", "昵称识别不清晰，请放大 Pi Desktop 窗口后重试。");
        var reference = first[0];
        // The row gathers every candidate whose midline is within 0.45 × height of that line,
        // ordered left to right. Every piece needs confidence 0.9 or more.
        var row = above.Where(x => Math.Abs(x.MidY - reference.MidY) <= Math.Max(x.Height, reference.Height) * .45).OrderBy(x => x.Left).ToArray();
        if (row.Any(x => x.Confidence < .9)) throw new CollectionException("nickname_unreadable", "昵称中有文字识别不清晰，请放大 Pi Desktop 窗口后重试。");
        string result = row[0].Text.Trim();
        for (int i = 1; i < row.Length; i++)
        {
            // Overlapping boxes, or a gap wider than 1.25 × the taller height, are rejected.
            // Chinese pieces with a gap under 0.3 × the shorter height join without a space: with
            // heights 20, a 4 px gap (< 6) adds no space, while 8 px adds one.
            var a = row[i - 1]; var b = row[i]; float gap = b.Left - a.Right;
            if (gap < 0 || gap > Math.Max(a.Height, b.Height) * 1.25) throw new CollectionException("nickname_ambiguous", "昵称文字框重叠或间距异常，请放大 Pi Desktop 后重试。");
            bool cjkContinuation = Regex.IsMatch(a.Text.Trim(), @"[\p{IsCJKUnifiedIdeographs}]$") && Regex.IsMatch(b.Text.Trim(), @"^[\p{IsCJKUnifiedIdeographs}]") && gap < Math.Min(a.Height, b.Height) * .30;
            result += (cjkContinuation ? "" : " ") + b.Text.Trim();
        }
        // The joined text is checked again, since several pieces of up to 60 characters each can
        // exceed the limit together.
        if (result.Length > 60) throw new CollectionException("nickname_ambiguous", "昵称识别范围异常，请放大 Pi Desktop 后重试。");
        return new(result, anchor.Compact);
    }

    /// <summary>
    /// Returns the single confident handle line, or the lower copy when the same handle is read
    /// twice. The pair must be stacked (midlines at least 0.6 × height apart), close (gap ≤ max(36,
    /// 2.5 × height)) and left-aligned within 0.65 × height. No handle, three or more, or two
    /// different handles all throw.
    /// </summary>
    public static TextLine IdentityAnchor(IReadOnlyList<TextLine> lines)
    {
        if (!IsMenu(lines)) throw new CollectionException("wrong_page", "未识别到昵称菜单页，请确认 Pi App 已登录。");
        var ids = lines.Where(x => x.Confidence >= .85 && Regex.IsMatch(x.Compact, @"^@[A-Za-z0-9_.-]+$")).ToArray();
        if (ids.Length == 1) return ids[0];
        if (ids.Length != 2 || ids[0].Compact != ids[1].Compact)
            throw new CollectionException("identity_uncertain", "账号位置不唯一或不可读，无法可靠定位昵称。");
        var pair = ids.OrderBy(x => x.Top).ToArray();
        if (pair[1].MidY - pair[0].MidY < Math.Max(pair[1].Height, pair[0].Height) * .6 ||
            pair[1].Top - pair[0].Bottom > Math.Max(36, pair[1].Height * 2.5) ||
            Math.Abs(pair[0].Left - pair[1].Left) > pair[1].Height * .65)
            throw new CollectionException("identity_uncertain", "账号文字位置不明确，无法可靠定位昵称。");
        return pair[1];
    }

    /// <summary>
    /// Needs exactly one node-reward label at confidence 0.9. It then scans lines to the label's
    /// right on the same row (midlines within max(16, 0.8 × height)) at confidence 0.92, skipping
    /// any with percent, equals or slash signs.
    /// </summary>
    public static decimal ReadReward(IReadOnlyList<TextLine> lines)
    {
        var labels = lines.Where(x => x.Confidence >= .9 && (x.Compact == "节点奖励" || x.Compact.Equals("NodeBonus", StringComparison.OrdinalIgnoreCase))).ToArray();
        if (labels.Length != 1) throw new CollectionException("reward_label_missing", "未找到唯一的“节点奖励”行。");
        var label = labels[0];
        var values = new List<decimal>();
        foreach (var v in lines.Where(x => x.Left > label.Right && Math.Abs(x.MidY - label.MidY) <= Math.Max(16, label.Height * .8) && x.Confidence >= .92))
        {
            if (v.Text.Contains('%') || v.Text.Contains('=') || v.Text.Contains('/')) continue;
            // Only a leading number with up to 6 digits and up to 6 decimals counts. It must be
            // followed by the end, whitespace, a Chinese character or the tuning notice, so "3.25
            // π" yields 3.25 while "12.5x" is ignored.
            var match = Regex.Match(v.Text.Trim(), @"^(\d{1,6}(?:\.\d{1,6})?)(?=$|\s|[\p{IsCJKUnifiedIdeographs}]|Tuning\s*in\s*progress\b)", RegexOptions.IgnoreCase);
            if (!match.Success) continue;
            if (decimal.TryParse(match.Groups[1].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed))
                values.Add(parsed);
        }
        // Zero or several numbers throw; no default value is substituted.
        if (values.Count != 1) throw new CollectionException("reward_unreadable", "节点奖励没有唯一可靠的数字，未用 0 或其他奖励代替。");
        return values[0];
    }

    /// <summary>
    /// Both the handle and the nickname must match exactly; any difference throws account_changed.
    /// </summary>
    public static void VerifyIdentity(Identity before, Identity after)
    {
        if (before.AccountAnchor != after.AccountAnchor || before.Nickname != after.Nickname)
            throw new CollectionException("account_changed", "采集过程中账号或昵称发生变化，本次结果已作废。");
    }
}

internal static class GlyphSpacing
{
    /// <summary>
    /// Only lines of 2–8 Chinese characters are examined, column by column across their box. A
    /// column counts as ink when at least max(2, height/15) pixels have every channel below 140,
    /// and ink columns less than 3 px apart merge into one glyph span.
    /// </summary>
    public static TextLine PreserveChineseSpace(SKBitmap image, TextLine line)
    {
        if (!Regex.IsMatch(line.Text, @"^[\p{IsCJKUnifiedIdeographs}]{2,8}$")) return line;
        int left = Math.Clamp((int)line.Left, 0, image.Width - 1), right = Math.Clamp((int)line.Right, 0, image.Width);
        int top = Math.Clamp((int)line.Top, 0, image.Height - 1), bottom = Math.Clamp((int)line.Bottom, 0, image.Height);
        var spans = new List<(int Start, int End)>();
        for (int x = left; x < right; x++)
        {
            int dark = 0;
            for (int y = top; y < bottom; y++)
            {
                var p = image.GetPixel(x, y);
                if (Math.Max(p.Red, Math.Max(p.Green, p.Blue)) < 140) dark++;
            }
            if (dark >= Math.Max(2, (bottom - top) / 15))
            {
                if (spans.Count == 0 || x - spans[^1].End > 2) spans.Add((x, x)); else spans[^1] = (spans[^1].Start, x);
            }
        }
        // Leaves the line unchanged unless there is one span per character and every width lies
        // within 0.65–1.5 of the median width.
        if (spans.Count != line.Text.Length) return line;
        var widths = spans.Select(b => b.End - b.Start + 1).Order().ToArray();
        double typical = widths[widths.Length / 2];
        if (widths.Any(w => w < typical * .65 || w > typical * 1.5)) return line;
        // A space goes after the glyph whose following gap is the only one both at least 0.35 ×
        // the median width and, when there are several gaps, at least 1.7 × the smallest. With
        // widths 20 and gaps 3, 12, 3, the thresholds are 7 and 5.1, so only gap 1 qualifies and
        // "ABCD" becomes "AB CD".
        var gaps = spans.Zip(spans.Skip(1), (a, b) => b.Start - a.End - 1).ToArray();
        var wide = Enumerable.Range(0, gaps.Length).Where(i => gaps[i] >= typical * .35 && (gaps.Length == 1 || gaps[i] >= gaps.Min() * 1.7)).ToArray();
        return wide.Length == 1 ? line with { Text = line.Text.Insert(wide[0] + 1, " ") } : line;
    }
}
