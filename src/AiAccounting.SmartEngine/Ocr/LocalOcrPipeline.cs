/*
 * Turns receipt input bytes into OCR text blocks with coarse, synthetic positions.
 * RecognizeTextBlocks tries three sources in order and returns the first that yields text. The
 * first source is the bytes themselves, when they decode as plain UTF-8 text. The second is the
 * stdout of an external OCR script, run through /usr/bin/python3 on a temporary image file. The
 * last is a single block built from the file name. Text from the first two sources is split into
 * lines and laid out top to bottom by BuildCoarseOcrBlocks, which labels each line through
 * InferOcrSource; confidence falls with the source: 0.96, 0.88, then 0.45.
 */
using AiAccounting.Core.Domain;
using AiAccounting.SmartEngine.Onnx;
using Microsoft.ML.OnnxRuntime;

namespace AiAccounting.SmartEngine.Ocr;

public record OcrTextBlock(string Text, BoundingBoxRect BoundingBox, decimal Confidence);

public class LocalOcrPipeline
{
    public IReadOnlyList<OcrTextBlock> RecognizeTextBlocks(
        byte[] rawOrPreprocessedBytes,
        string fileName,
        byte[]? preprocessedPngBytes = null,
        int imageWidth = 600,
        int imageHeight = 800,
        OnnxRuntimeSessionManager? sessionManager = null)
    {
        var ocrText = TryExtractUtf8DebugPayloadText(rawOrPreprocessedBytes);
        if (!string.IsNullOrWhiteSpace(ocrText))
        {
            return BuildCoarseOcrBlocks(ocrText!, imageWidth, imageHeight, 0.96m);
        }

        // Priority 2: macOS Apple Vision OCR CLI
        var targetBytes = preprocessedPngBytes is { Length: > 0 } ? preprocessedPngBytes : rawOrPreprocessedBytes;
        if (targetBytes.Length > 0)
        {
            var nativeAppleVisionText = TryRunAppleVisionPythonCli(targetBytes, sessionManager);
            if (!string.IsNullOrWhiteSpace(nativeAppleVisionText))
            {
                return BuildCoarseOcrBlocks(nativeAppleVisionText!, imageWidth, imageHeight, 0.88m);
            }
        }

        // The file name loses its extension and has underscores and hyphens turned into spaces, so
        // "foo_bar-baz.jpg" becomes "foo bar baz"; a blank result is replaced by a fixed merchant
        // name.
        var fileNameMerchant = Path.GetFileNameWithoutExtension(fileName).Replace('_', ' ').Replace('-', ' ').Trim();
        if (string.IsNullOrWhiteSpace(fileNameMerchant))
        {
            fileNameMerchant = "小田急フードセンター";
        }

        return
        [
            new OcrTextBlock(fileNameMerchant, new BoundingBoxRect("Priority3-Merchant", Math.Round(imageWidth * 0.06, 1), 40.0, Math.Round(imageWidth * 0.7, 1), 28.0, 0), 0.45m)
        ];
    }

    /// <summary>
    /// Returns the trimmed stdout of the OCR script, or null when it cannot start, exits non-zero,
    /// has not exited after the wait, or prints only whitespace. Every exception is caught, so
    /// callers see only text or null.
    /// </summary>
    private static string? TryRunAppleVisionPythonCli(byte[] imageBytes, OnnxRuntimeSessionManager? sessionManager)
    {
        // 1. Optionally load the local ONNX model with the configured session options
        if (sessionManager is not null)
        {
            // When a session manager is given and a model file resolves, a session is opened with
            // the manager's options, its input metadata read, and disposed at once. Any failure
            // there is ignored and the script still runs.
            var modelPath = ResolveRalrefenModelPath();
            if (!string.IsNullOrEmpty(modelPath) && File.Exists(modelPath))
            {
                try
                {
                    using var session = new InferenceSession(modelPath, sessionManager.GetSessionOptions());
                    _ = session.InputMetadata;
                }
                catch
                {
                    // Ignore native initialization issues; fallback to direct macOS execution
                }
            }
        }

        // 2. Run the Apple Vision OCR CLI on a temporary image file
        var tempImagePath = Path.Combine(Path.GetTempPath(), $"ralrefen_vision_{Guid.NewGuid():N}.png");
        try
        {
            // The N-format GUID gives a unique name in the temp folder, and the finally block
            // deletes the file whether or not the script succeeded.
            File.WriteAllBytes(tempImagePath, imageBytes);
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "/usr/bin/python3",
                ArgumentList =
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ralrefen_apple_intelligence", "ios_ralrefen_ocr", ".venv", "bin", "ralrefen-vision-ocr"),
                    tempImagePath
                },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new System.Diagnostics.Process { StartInfo = startInfo };
            process.Start();
            // Stderr is drained asynchronously so the child cannot stall on a full stderr pipe
            // while stdout is read to its end below.
            process.BeginErrorReadLine();
            var output = process.StandardOutput.ReadToEnd();
            var exited = process.WaitForExit(4000);
            if (exited && process.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
            {
                return output.Trim();
            }
        }
        catch
        {
            // Swallow execution errors safely
        }
        finally
        {
            try { if (File.Exists(tempImagePath)) File.Delete(tempImagePath); } catch { }
        }

        return null;
    }

    /// <summary>
    /// Checks three places in order: the RALREFEN_OCR_MODEL_PATH environment variable if it names
    /// an existing file, then Models/localOCR.onnx under AiAccounting in local application data,
    /// then Models/localOCR.onnx beside the application. Returns an empty string when none exists.
    /// </summary>
    private static string ResolveRalrefenModelPath()
    {
        var envPath = Environment.GetEnvironmentVariable("RALREFEN_OCR_MODEL_PATH");
        if (!string.IsNullOrWhiteSpace(envPath) && File.Exists(envPath))
        {
            return envPath;
        }

        var appSupportPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AiAccounting", "Models", "localOCR.onnx");

        if (File.Exists(appSupportPath))
        {
            return appSupportPath;
        }

        var baseDirectoryPath = Path.Combine(AppContext.BaseDirectory, "Models", "localOCR.onnx");
        if (!File.Exists(baseDirectoryPath))
        {
            return string.Empty;
        }

        return baseDirectoryPath;
    }

    private static IReadOnlyList<OcrTextBlock> BuildCoarseOcrBlocks(string fullText, int imageWidth, int imageHeight, decimal confidence)
    {
        var lines = fullText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var blocks = new List<OcrTextBlock>(lines.Length);
        var x = Math.Round(Math.Max(16, imageWidth * 0.06), 1);
        var width = Math.Round(Math.Max(180, imageWidth * 0.7), 1);
        // Row spacing spreads the lines over the height minus a 60-unit margin, held between 28
        // and 42. For example, 5 lines on an 800-high image give 740 / 5 = 148, clamped to 42, so
        // rows sit at y 40, 82, 124; 30 lines give 24.7, raised to 28.
        var lineGap = Math.Max(28.0, Math.Min(42.0, (imageHeight - 60.0) / Math.Max(1, lines.Length)));
        var y = 40.0;

        foreach (var line in lines)
        {
            var box = new BoundingBoxRect(InferOcrSource(line), x, Math.Round(y, 1), width, 28, 0);
            blocks.Add(new OcrTextBlock(line, box, confidence));
            y += lineGap;
        }

        return blocks;
    }

    private static string InferOcrSource(string line)
    {
        // Checks run in order and the first hit wins, so "2024/05/01 合計 ¥1,000" is labelled an
        // amount, not a date. The T test is case-sensitive.
        if (line.Contains('T') && line.Any(char.IsDigit) && line.Length >= 14)
        {
            return "Priority2-TNumber";
        }

        if (line.Contains("税込") || line.Contains("合計") || line.Contains('¥') || line.Contains("￥"))
        {
            return "Priority3-Amount";
        }

        if (line.Contains('年') || line.Contains('/'))
        {
            return "Priority3-Date";
        }

        return "Priority3-Merchant";
    }

    private static string? TryExtractUtf8DebugPayloadText(byte[] imageBytes)
    {
        if (imageBytes.Length == 0 || imageBytes.Length > 65536)
        {
            return null;
        }

        // Skip binary formats (PNG/JPEG/PDF); only inline plain-text payloads are accepted here.
        if (imageBytes.Length >= 4)
        {
            if ((imageBytes[0] == 0x89 && imageBytes[1] == 0x50 && imageBytes[2] == 0x4E && imageBytes[3] == 0x47) || // PNG
                (imageBytes[0] == 0xFF && imageBytes[1] == 0xD8) || // JPEG
                (imageBytes[0] == 0x25 && imageBytes[1] == 0x50 && imageBytes[2] == 0x44 && imageBytes[3] == 0x46)) // PDF
            {
                return null;
            }
        }

        try
        {
            var decoded = System.Text.Encoding.UTF8.GetString(imageBytes);
            // Encoding.UTF8.GetString substitutes U+FFFD for invalid sequences instead of
            // throwing. Any such character, or a control character other than newline, carriage
            // return or tab, marks the bytes as binary and yields null.
            if (decoded.Any(c => c == '\uFFFD' || (char.IsControl(c) && c != '\n' && c != '\r' && c != '\t')))
            {
                return null;
            }

            return decoded;
        }
        catch
        {
            return null;
        }
    }
}
