/*
 * Normalizes a receipt stream into PNG bytes with their size and the scale applied.
 * PreprocessImage buffers the whole stream, decodes it with SkiaSharp, shrinks it so the longer
 * side is at most 1600 pixels, and re-encodes it as PNG. Empty input yields a blank synthetic
 * canvas, and input SkiaSharp cannot decode is returned unchanged with fixed 800x1200 dimensions.
 */
using SkiaSharp;

namespace AiAccounting.SmartEngine.Preprocessing;

/// <summary>
/// Preprocessing result passed to inference engines.
/// </summary>
public record PreprocessedImageResult(byte[] NormalizedPngBytes, int Width, int Height, double ScaleFactor);

/// <summary>
/// Image preprocessing utility for normalizing and resizing incoming receipt files
/// before local/online AI inference.
/// </summary>
public static class ImagePreprocessor
{
    private const int MaxAllowedDimension = 1600;

    public static PreprocessedImageResult PreprocessImage(Stream inputStream)
    {
        using var memoryStream = new MemoryStream();
        if (inputStream.CanSeek)
        {
            // Rewinding lets a stream that was already read be copied from the start; a
            // non-seekable stream is copied from its current position.
            inputStream.Position = 0;
        }

        inputStream.CopyTo(memoryStream);
        var originalBytes = memoryStream.ToArray();

        if (originalBytes.Length == 0)
        {
            return CreateSyntheticReceiptImage();
        }

        SKBitmap? bitmap = null;
        try
        {
            bitmap = SKBitmap.Decode(originalBytes);
        }
        catch
        {
            // A thrown decode error is treated the same as a null result, so both lead to the
            // pass-through branch.
            bitmap = null;
        }

        using (bitmap)
        {
            if (bitmap is null)
            {
                // Cannot be decoded by SkiaSharp (e.g., PDF). Pass original bytes.
                return new PreprocessedImageResult(originalBytes, 800, 1200, 1.0);
            }

            var originalWidth = bitmap.Width;
            var originalHeight = bitmap.Height;
            double scaleFactor = 1.0;

            if (Math.Max(originalWidth, originalHeight) > MaxAllowedDimension)
            {
                // For example, 3200x2400 gives 1600/3200 = 0.5, so the target is 1600x1200; images
                // within the limit keep 1.0.
                scaleFactor = (double)MaxAllowedDimension / Math.Max(originalWidth, originalHeight);
            }

            // The floor of 1 keeps extreme aspect ratios valid: 4000x1 scales by 0.4, and 0.4
            // would round to 0.
            int targetWidth = Math.Max(1, (int)Math.Round(originalWidth * scaleFactor));
            int targetHeight = Math.Max(1, (int)Math.Round(originalHeight * scaleFactor));

            using var resizedBitmap = bitmap.Resize(new SKImageInfo(targetWidth, targetHeight), SKFilterQuality.Medium);
            using var image = SKImage.FromBitmap(resizedBitmap ?? bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 90);
            
            return new PreprocessedImageResult(data.ToArray(), targetWidth, targetHeight, scaleFactor);
        }
    }

    /// <summary>
    /// A 600x800 white PNG with scale 1.0, used when the input has no bytes.
    /// </summary>
    public static PreprocessedImageResult CreateSyntheticReceiptImage()
    {
        // 600x800 white canvas
        using var bitmap = new SKBitmap(600, 800, isOpaque: false);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 85);
        
        return new PreprocessedImageResult(data.ToArray(), 600, 800, 1.0);
    }
}
