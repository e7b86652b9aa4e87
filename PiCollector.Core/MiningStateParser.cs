/*
 * Decides from recognised text lines whether the screen shows the prompt that mining has not
 * started. It accepts either one confident English sentence or a fixed Chinese heading-and-notice
 * layout whose positions are checked against the heading's height.
 */
using System.Text.RegularExpressions;

namespace PiCollector.Core;

public static class MiningStateParser
{
    public static bool IsNotClicked(IReadOnlyList<TextLine> lines)
    {
        // Exactly one confident line must match. Two matching lines fail this path and fall
        // through to the layout check.
        if (lines.Count(x => x.Confidence >= 0.9 &&
                Regex.IsMatch(x.Compact, @"^Pleasestartmining[.!。！]?$", RegexOptions.IgnoreCase)) == 1)
        {
            return true;
        }

        var headings = lines.Where(x => x.Confidence >= 0.92 && x.Compact == "请开始赚取收益").ToArray();
        if (headings.Length != 1)
        {
            return false;
        }
        var heading = headings[0];
        // With a heading Height of 40 and Bottom of 100, a notice qualifies if its Top is from 88
        // up to below 220 and its Left lies within 80 of the heading's Left.
        var notices = lines.Where(x => x.Confidence >= 0.92 &&
            x.Compact.StartsWith("您现在没在赚取收益") &&
            x.Top >= heading.Bottom - heading.Height * .3 &&
            x.Top - heading.Bottom < heading.Height * 3 &&
            Math.Abs(x.Left - heading.Left) < heading.Height * 2).ToArray();
        if (notices.Length != 1)
        {
            return false;
        }
        // Pi's version adds a localized refresh link below the prompt:
        // "请开始赚取收益 → 您现在没在赚取收益... → Refresh". Requiring
        // that stable spatial shape distinguishes this offline prompt
        // without accepting arbitrary two-line text.
        return lines.Count(x => x.Confidence >= 0.92 &&
            x.Compact.Equals("Refresh", StringComparison.OrdinalIgnoreCase) &&
            x.Top >= notices[0].Bottom - heading.Height * .3 &&
            x.Top - notices[0].Bottom < heading.Height * 5 &&
            Math.Abs(x.Left - heading.Left) < heading.Height * 4) == 1;
    }
}
