/*
 * Records for OCR output: a text box with its confidence and edge coordinates, and an identity
 * pair.
 */
using System.Text.RegularExpressions;

namespace PiCollector.Core;

public sealed record TextLine(string Text, float Confidence, float Left, float Top, float Right, float Bottom)
{
    public float MidY => (Top + Bottom) / 2f;
    public float Height => Bottom - Top;
    public string Compact => Regex.Replace(Text, @"\s+", "");
}

public sealed record Identity(string Nickname, string AccountAnchor);
