/*
 * Finds on-screen controls from pixel colour alone and returns their position as fractions of
 * image width and height, or null. GreenButton downsamples the image, flood-fills green cells in a
 * right-hand band, keeps compact squarish blobs and returns the largest only when no rival comes
 * close in size. MenuButton scans the upper middle for short white horizontal runs with dark
 * pixels beside them. It then looks for three evenly spaced stacked runs with matching start and
 * width.
 */
using SkiaSharp;

namespace PiCollector.Core;

public static class VisualTargets
{
    public static RelativePoint? GreenButton(SKBitmap image)
    {
        // Keeps the sampled grid near 1100 columns: a 2200-wide image uses step 2, and anything
        // narrower uses 1.
        int step = Math.Max(1, image.Width / 1100);
        bool Green(int ix, int iy)
        {
            var c = image.GetPixel(ix * step, iy * step);
            return c.Green > 110 && c.Green > c.Red * 1.4 && c.Green > c.Blue * 1.2;
        }
        int sw = image.Width / step, sh = image.Height / step;
        var seen = new bool[sw * sh];
        var components = new List<(int Mass, int CenterX, int CenterY, int W, int H)>();
        // Search covers about the rightmost quarter of the width and the band from 14% to 78% of
        // the height.
        int startX = (int)(sw * .72), endX = (int)(sw * .995), startY = (int)(sh * .14), endY = (int)(sh * .78);
        for (int iy = startY; iy < endY; iy++)
            for (int ix = startX; ix < endX; ix++)
            {
                if (seen[iy * sw + ix] || !Green(ix, iy)) continue;
                var q = new Queue<(int X, int Y)>();
                q.Enqueue((ix, iy)); seen[iy * sw + ix] = true;
                int mass = 0, left = ix, right = ix, top = iy, bottom = iy;
                while (q.Count > 0)
                {
                    var p = q.Dequeue();
                    mass++;
                    left = Math.Min(left, p.X); right = Math.Max(right, p.X);
                    top = Math.Min(top, p.Y); bottom = Math.Max(bottom, p.Y);
                    // Four-way neighbours inside the search box are marked seen when queued, so no
                    // cell is enqueued twice or joins two components.
                    foreach (var n in new[] { (p.X - 1, p.Y), (p.X + 1, p.Y), (p.X, p.Y - 1), (p.X, p.Y + 1) })
                        if (n.Item1 >= startX && n.Item1 < endX && n.Item2 >= startY && n.Item2 < endY && !seen[n.Item2 * sw + n.Item1] && Green(n.Item1, n.Item2))
                        {
                            seen[n.Item2 * sw + n.Item1] = true; q.Enqueue(n);
                        }
                }
                int w = right - left + 1, h = bottom - top + 1;
                // Keep only compact, roughly square components of moderate size.
                if (w < 12 / step || h < 12 / step || w >= sw * .08 || h >= sh * .12) continue;
                double ratio = (double)w / h;
                // The aspect ratio must lie strictly between 0.65 and 1.5, and green cells must
                // fill over a quarter of the bounding box.
                if (ratio <= .65 || ratio >= 1.5 || mass <= w * h * .25) continue;
                // The box centre is kept, and the returned point scales it by step.
                components.Add((mass, (left + right) / 2, (top + bottom) / 2, w, h));
            }
        var best = components.OrderByDescending(c => c.Mass).ToArray();
        // If the second largest mass exceeds 70% of the largest, e.g. 80 against 100, the result
        // is treated as ambiguous.
        if (best.Length == 0 || best.Length > 1 && best[1].Mass > best[0].Mass * .7) return null;
        return new RelativePoint((double)(best[0].CenterX * step) / image.Width, (double)(best[0].CenterY * step) / image.Height);
    }

    // Finds a white three-line glyph near the top of the screen.
    public static RelativePoint? MenuButton(SKBitmap image)
    {
        bool White(int x, int y) { var c = image.GetPixel(x, y); return c.Red > 150 && c.Green > 150 && c.Blue > 150 && Math.Abs(c.Red - c.Blue) < 45; }
        bool Dark(int x, int y) { var c = image.GetPixel(x, y); return c.Red < 100 && c.Green < 100 && c.Blue < 140; }
        var runs = new List<(int X, int Y, int Width)>();
        // Bar width limits scale with image width, with floors of 10 and 45 pixels.
        int minW = Math.Max(10, image.Width / 130), maxW = Math.Max(45, image.Width / 30);
        for (int y = (int)(image.Height * 0.035); y < image.Height * 0.22; y++)
            for (int x = (int)(image.Width * 0.20); x < image.Width * 0.62; x++)
                if (White(x, y))
                {
                    int s = x;
                    while (x < image.Width * 0.62 && White(x, y)) x++;
                    int w = x - s;
                    // The bounds on s and x keep the Dark probes three pixels out inside the
                    // bitmap; dark on both sides rejects white areas wider than a bar.
                    if (w >= minW && w <= maxW && s > 4 && x < image.Width - 4 && Dark(s - 3, y) && Dark(x + 3, y)) runs.Add((s, y, w));
                }
        foreach (var run in runs)
        {
            // Mates start within 3 pixels, differ in width by at most 4 and lie up to 1.2 widths
            // below; the run itself is included.
            var mates = runs.Where(r => Math.Abs(r.X - run.X) <= 3 && Math.Abs(r.Width - run.Width) <= 4 && r.Y >= run.Y && r.Y - run.Y <= run.Width * 1.2).OrderBy(r => r.Y).ToArray();
            var bars = new List<List<int>>();
            foreach (var m in mates)
            {
                // Rows one pixel apart merge into one bar, so a thick stroke counts once.
                if (bars.Count == 0 || m.Y - bars[^1][^1] > 1) bars.Add(new());
                bars[^1].Add(m.Y);
            }
            if (bars.Count < 3) continue;
            double a = bars[0].Average(), b = bars[1].Average(), c = bars[2].Average();
            // Bars at 100, 110 and 120 with width 30 pass: gap 10 is at least 2.5, the gaps differ
            // by 0, and the span of 20 fits within the width.
            if (b - a >= 2.5 && Math.Abs(c - b - (b - a)) <= 3 && c - a <= run.Width)
                return new RelativePoint((run.X + run.Width / 2.0) / image.Width, (a + c) / 2.0 / image.Height);
        }
        return null;
    }
}
