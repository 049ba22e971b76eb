/*
 * Turns a receipt image stream into a parsed receipt result: it buffers the stream, tries to
 * normalize the image, runs local OCR on the raw and normalized bytes, then parses the text blocks
 * with the client's rounding mode. The session manager feeds both the OCR call and the engine
 * name, and is released in Dispose.
 */
using AiAccounting.Core.Domain;
using AiAccounting.SmartEngine.Onnx;
using AiAccounting.SmartEngine.Ocr;
using AiAccounting.SmartEngine.Preprocessing;
using AiAccounting.SmartEngine.Parsers;

namespace AiAccounting.SmartEngine;

/// <summary>
/// 画像或 PDF 经预处理与 ONNX Session 管理器后交给本地 OCR 管线.
/// </summary>
public sealed class OnnxReceiptExtractor : IReceiptExtractor, IDisposable
{
    private readonly OnnxRuntimeSessionManager _sessionManager = new();
    private readonly LocalOcrPipeline _ocr = new();

    public string EngineName => "LocalSmart:" + _sessionManager.ActiveExecutionProvider + "(ONNX Runtime将来拡張対応)";
    public bool IsOnline => false;

    public Task<ReceiptExtractionResult> ExtractReceiptAsync(Stream imageStream, string fileName, ClientCompanyContext context, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var ms = new MemoryStream();
        // Rewinds seekable streams so already-read input is copied whole; non-seekable streams are
        // copied from their current position.
        if (imageStream.CanSeek) imageStream.Position = 0;
        imageStream.CopyTo(ms);
        var raw = ms.ToArray();
        var norm = Array.Empty<byte>();
        // Fallback size kept when input is empty or preprocessing throws, so OCR then gets empty
        // normalized bytes with 600x800.
        var w = 600; var h = 800;
        if (raw.Length > 0)
        {
            try { using var s = new MemoryStream(raw); var p = ImagePreprocessor.PreprocessImage(s); norm = p.NormalizedPngBytes; w = p.Width; h = p.Height; }
            catch { /* keep placeholder dimensions */ }
        }
        var blocks = _ocr.RecognizeTextBlocks(raw, fileName, norm, w, h, _sessionManager);
        // All work runs synchronously and is wrapped in a completed task, so cancellation is
        // checked only once, before copying.
        return Task.FromResult(JapaneseReceiptParser.ParseFromOcrBlocks(EngineName, blocks, context.RoundingMode));
    }

    public void Dispose()
    {
        _sessionManager.Dispose();
    }
}
