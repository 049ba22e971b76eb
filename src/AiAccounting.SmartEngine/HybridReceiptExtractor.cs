using AiAccounting.Core.Domain;
using App.Strings;

namespace AiAccounting.SmartEngine;

/// <summary>
/// Hybrid engine that can route extraction between local and online inference engines.
/// </summary>
public sealed class HybridReceiptExtractor : IAiEngineRouter
{
    private readonly OnnxReceiptExtractor _localEngine;
    private readonly GeminiReceiptExtractor _onlineEngine;

    public HybridReceiptExtractor(OnnxReceiptExtractor localEngine, GeminiReceiptExtractor onlineEngine)
    {
        _localEngine = localEngine;
        _onlineEngine = onlineEngine;
    }

    public AiEngineMode CurrentMode { get; set; } = AiEngineMode.Hybrid;

    /// <summary>
    /// When false, <see cref="IsOnline"/> is false and <see cref="ExtractReceiptAsync"/>
    /// always uses the local ONNX engine only.
    /// </summary>
    public bool AllowOnlineGemini { get; set; } = true;

    /// <summary>
    /// API key used for online Gemini requests.
    /// </summary>
    public string? GeminiApiKey
    {
        get => _onlineEngine.ApiKey;
        set => _onlineEngine.ApiKey = value;
    }

    /// <summary>
    /// Updates the online extractor configuration.
    /// </summary>
    public void ConfigureOnlineModel(string? providerType, string? modelName, string? endpointUrl, string? apiKey)
    {
        // A blank provider type resets to GEMINI and any other value is trimmed and upper-cased,
        // while a blank model name leaves the previous name in place.
        _onlineEngine.ProviderType = string.IsNullOrWhiteSpace(providerType) ? "GEMINI" : providerType.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(modelName))
        {
            _onlineEngine.ModelName = modelName.Trim();
        }
        // The endpoint and key are assigned as given, so passing null clears them.
        _onlineEngine.EndpointUrl = endpointUrl;
        _onlineEngine.ApiKey = apiKey;
    }

    public string EngineName
    {
        get
        {
            if (!AllowOnlineGemini)
            {
                return _localEngine.EngineName + " (offline)";
            }

            return CurrentMode switch
            {
                AiEngineMode.Local => _localEngine.EngineName,
                AiEngineMode.Online => _onlineEngine.EngineName,
                _ => $"Hybrid ({_onlineEngine.EngineName} w/ {_localEngine.EngineName} fallback)"
            };
        }
    }

    /// <summary>
    /// Online mode with no key still reports false here, yet ExtractReceiptAsync still calls the
    /// online engine in that case.
    /// </summary>
    public bool IsOnline =>
        AllowOnlineGemini &&
        CurrentMode != AiEngineMode.Local &&
        (!string.IsNullOrWhiteSpace(_onlineEngine.ApiKey) ||
         string.Equals(_onlineEngine.ProviderType, StringTable.Text82(), StringComparison.OrdinalIgnoreCase));

    public async Task<ReceiptExtractionResult> ExtractReceiptAsync(
        Stream imageStream,
        string fileName,
        ClientCompanyContext context,
        CancellationToken cancellationToken = default)
    {
        // The input is copied into memory once so every engine call, including the local retry
        // after an online failure, can rewind and reread the same bytes even when the caller's
        // stream cannot seek.
        using var bufferedStream = new MemoryStream();
        if (imageStream.CanSeek)
        {
            imageStream.Position = 0;
        }

        await imageStream.CopyToAsync(bufferedStream, cancellationToken);

        // Online mode explicitly toggled off should always run local.
        if (!AllowOnlineGemini || CurrentMode == AiEngineMode.Local)
        {
            bufferedStream.Position = 0;
            return await _localEngine.ExtractReceiptAsync(bufferedStream, fileName, context, cancellationToken);
        }

        // Online mode always uses the online engine.
        if (CurrentMode == AiEngineMode.Online)
        {
            bufferedStream.Position = 0;
            return await _onlineEngine.ExtractReceiptAsync(bufferedStream, fileName, context, cancellationToken);
        }

        // Hybrid mode: Online first (if key available), then local model fallback only if online fails.
        if (!string.IsNullOrWhiteSpace(_onlineEngine.ApiKey) ||
            string.Equals(_onlineEngine.ProviderType, StringTable.Text82(), StringComparison.OrdinalIgnoreCase))
        {
            // Any exception from the online engine, including cancellation, is caught here, so the
            // local engine still runs unless the token then stops it.
            try
            {
                bufferedStream.Position = 0;
                return await _onlineEngine.ExtractReceiptAsync(bufferedStream, fileName, context, cancellationToken);
            }
            catch
            {
                // Swallow online failure and fall back to local model below to keep flow resilient.
            }
        }

        // Reached both when the online engine threw and when Hybrid had no usable key or matching
        // provider.
        bufferedStream.Position = 0;
        return await _localEngine.ExtractReceiptAsync(bufferedStream, fileName, context, cancellationToken);
    }
}
