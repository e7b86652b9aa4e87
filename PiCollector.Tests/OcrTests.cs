using SkiaSharp;
using static PiCollector.Tests.ReaderTests;

namespace PiCollector.Tests;

public sealed class OcrTests : IDisposable
{
    private readonly OcrReader ocr = new(Path.Combine(AppContext.BaseDirectory, "models"));

    public void Dispose() => ocr.Dispose();

    private static SKBitmap Draw(params (string Text, float X, float Baseline, SKColor Color)[] words)
    {
        var bitmap = new SKBitmap(600, 240);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        using var font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans"), 28);
        foreach (var (text, x, baseline, color) in words)
        {
            using var paint = new SKPaint { Color = color, IsAntialias = true };
            canvas.DrawText(text, x, baseline, font, paint);
        }
        return bitmap;
    }

    [Fact]
    public void ReadsDrawnWordsWhereTheyWereDrawn()
    {
        using var image = Draw(("Troubleshooting", 40, 70, SKColors.Black), ("Incoming 42", 300, 170, SKColors.Black));
        var lines = ocr.Read(image);
        var title = Assert.Single(lines, x => x.Compact == "Troubleshooting");
        Assert.InRange(title.Left, 30, 50);
        Assert.InRange(title.MidY, 50, 70);
        var count = Assert.Single(lines, x => x.Compact == "Incoming42");
        Assert.InRange(count.Left, 290, 310);
        Assert.InRange(count.MidY, 150, 170);
        Assert.All(lines, x => Assert.InRange(x.Confidence, .6f, 1f));
    }

    [Fact]
    public void MissingModelIsModelMissing()
    {
        var empty = Directory.CreateTempSubdirectory("picollector-").FullName;
        try
        {
            Assert.Equal("model_missing", Assert.Throws<CollectionException>(() => new OcrReader(empty)).Code);
        }
        finally
        {
            Directory.Delete(empty);
        }
    }

    [Fact]
    public void RewardFallbackRereadsTheBlueDigitsAndMustAgree()
    {
        var blue = new SKColor(30, 120, 230);
        using var image = Draw(("3.25", 130, 102, blue));
        List<TextLine> Page(string value) => [L("节点奖励", 20, 80, 100, 104, .95f), L(value, 130, 80, 190, 104, .7f)];
        Assert.Equal(3.25m, RewardReader.Read(image, Page("3.25"), ocr, CancellationToken.None));
        Assert.Equal("reward_unreadable", Assert.Throws<CollectionException>(() => RewardReader.Read(image, Page("4.75"), ocr, CancellationToken.None)).Code);
        using var white = Draw();
        Assert.Equal("reward_unreadable", Assert.Throws<CollectionException>(() => RewardReader.Read(white, Page("3.25"), ocr, CancellationToken.None)).Code);
    }
}
