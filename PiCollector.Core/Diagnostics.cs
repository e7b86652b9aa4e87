/*
 * Builds short status text from recognised page lines with long numbers masked, cleans progress
 * step names, and prunes old screenshots from a folder.
 */
using System.Text.RegularExpressions;

namespace PiCollector.Core;

public static class Diagnostics
{
    public const int KeepScreenshots = 10;

    public static string PageText(IEnumerable<TextLine> lines, int maxLength = 160)
    {
        // Only the first 14 non-blank lines in reading order, top then left, are used.
        var text = string.Join(" ",
            lines.OrderBy(x => x.Top).ThenBy(x => x.Left).Select(x => x.Text.Trim())
                .Where(t => t.Length > 0).Take(14));
        // Runs of six or more digits keep only their first and last two, so 12345678 becomes
        // 12****78.
        text = Regex.Replace(text, @"\d{6,}", m =>
        {
            var v = m.Value;
            return v[..2] + new string('*', v.Length - 4) + v[^2..];
        });
        // Masking keeps the length unchanged, so only blank input reaches the placeholder.
        if (text.Length == 0) return "（空白）";
        return text.Length <= maxLength ? text : text[..maxLength] + "…";
    }

    public static string StepName(string progress) =>
        progress.Trim().TrimEnd('…', '.', '。').Trim();

    public static void Prune(string folder, int keep = KeepScreenshots)
    {
        if (!Directory.Exists(folder)) return;
        // Keep the files whose names sort last; ignore IO races and read-only files.
        foreach (var file in new DirectoryInfo(folder).GetFiles("*.png").OrderByDescending(f => f.Name)
            .Skip(keep))
        {
            try { file.Delete(); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
