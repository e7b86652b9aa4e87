/*
 * Wraps a RapidOcr engine that loads detection, angle-classification and recognition ONNX models
 * plus a key file from one folder, and turns screenshots into text lines with a confidence and a
 * bounding box. Read from a path decodes the file and delegates to the bitmap overload, whose
 * lines then pass through GlyphSpacing.PreserveChineseSpace.
 */
using RapidOcrNet;
using SkiaSharp;

namespace PiCollector.Core;

public sealed class OcrReader : IDisposable
{
    private readonly RapidOcr engine = new();

    public OcrReader(string modelFolder)
    {
        Microsoft.ML.OnnxRuntime.OrtEnv.Instance().DisableTelemetryEvents();
        var paths = new[] { "ch_PP-OCRv4_det_infer.onnx", "ch_ppocr_mobile_v2.0_cls_infer.onnx", "ch_PP-OCRv4_rec_infer.onnx", "keys.txt" }
            .Select(f => Path.Combine(modelFolder, f)).ToArray();
        // Checking all four files first reports a missing file as model_missing instead of an
        // engine failure.
        if (paths.Any(p => !File.Exists(p)))
            throw new CollectionException("model_missing", "识别模型缺失，请完整解压软件文件夹，不要单独移动 EXE。");
        engine.InitModels(paths[0], paths[1], paths[2], paths[3], 2);
    }

    public List<TextLine> Read(SKBitmap bitmap, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var options = RapidOcrOptions.Default with
        {
            Padding = 0, ImgResize = 1920, DoAngle = false, TextScore = 0.6f
        };
        return [.. engine.Detect(bitmap, options, token).TextBlocks.Select(b =>
        {
            // Confidence is the mean of the character scores, or 0 when there are none.
            var line = new TextLine(b.Text, b.CharScores is { Length: > 0 } ? b.CharScores.Average() : 0,
                b.BoxPoints.Min(p => p.X), b.BoxPoints.Min(p => p.Y), b.BoxPoints.Max(p => p.X), b.BoxPoints.Max(p => p.Y));
            return GlyphSpacing.PreserveChineseSpace(bitmap, line);
        })];
    }

    public List<TextLine> Read(string path, CancellationToken token = default)
    {
        // A failed decode throws, and the bitmap is disposed once reading finishes.
        using var bitmap = SKBitmap.Decode(path) ?? throw new InvalidDataException("无法读取图像。");
        return Read(bitmap, token);
    }

    public void Dispose() => engine.Dispose();
}
