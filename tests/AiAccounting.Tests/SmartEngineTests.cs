using System.Text;
using System.Text.Json;
using AiAccounting.Core.Domain;
using AiAccounting.Licensing.Validation;
using AiAccounting.SmartEngine;
using AiAccounting.SmartEngine.Preprocessing;
using GeminiStandIn;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Xunit;

namespace AiAccounting.Tests;

/// <summary>
/// J4's recognition step: HybridReceiptExtractor as App.ConfigureServices registers it, routing to the
/// local engine (ImagePreprocessor → LocalOcrPipeline → JapaneseReceiptParser) or to the cloud engine,
/// which here talks to stubs/GeminiStandIn. The app turns the cloud on only with an activated
/// licence; these tests set that runtime switch (AllowOnlineGemini) on the router directly.
/// J42: PingModelAsync.
/// </summary>
public class SmartEngineTests
{
    private const string Key = "standin-key";

    private const string TextReceipt = "領収書\nまるやストア 新宿西口店\n2025年06月15日 10:32\n登録番号 T7123456789012\n"
        + "ボールペン ¥330\nノート ¥770\n※おにぎり ¥324\n※お茶 ¥216\n小計 ¥1,640\n"
        + "10%対象 ¥1,100 (内消費税 ¥100)\n8%対象 ¥540 (内消費税 ¥40)\n合計 ¥1,640\nお預り ¥2,000\nお釣り ¥360\n※は軽減税率対象商品\n";

    private static readonly ClientCompanyContext Context = new(Guid.NewGuid(), "株式会社サンプル商事", "原則課税",
        TaxRoundingMode.Floor, new[] { "消耗品費", "会議費" }, Array.Empty<string>());

    private static MemoryStream TextStream() => Text(TextReceipt);

    private static MemoryStream Text(string receipt) => new(Encoding.UTF8.GetBytes(receipt));

    private static void AssertReadsTextReceipt(ReceiptExtractionResult r)
    {
        Assert.Equal("まるやストア 新宿西口店", r.VendorName);
        Assert.Equal(new DateTime(2025, 6, 15), r.TransactionDate);
        Assert.Equal("T7123456789012", r.InvoiceNumber);
        Assert.Equal((1640m, 1000m, 100m, 500m, 40m), (r.TotalAmount, r.Tax10BaseAmount, r.Tax10TaxAmount, r.Tax8BaseAmount, r.Tax8TaxAmount));
    }

    [Fact]
    public async Task LocalEngineReadsATextReceiptWithBothTaxRates()
    {
        var host = await TestAppHost.StartAsync();
        var router = host.Services.GetRequiredService<IAiEngineRouter>();
        Assert.False(router.AllowOnlineGemini); // no licence: the app keeps the cloud off
        router.CurrentMode = AiEngineMode.Local;

        var r = await router.ExtractReceiptAsync(TextStream(), "receipt.txt", Context);

        Assert.StartsWith("LocalSmart:", r.EngineUsed);
        AssertReadsTextReceipt(r);
        Assert.Equal(0.96m, r.OcrConfidence);
        Assert.Equal(new[] { (1100m, 0.10m, false), (540m, 0.08m, true) }, r.Items.Select(i => (i.Amount, i.TaxRate, i.IsReducedTaxRate)));

        // A small receipt: each rate line gives the tax-inclusive amount and the tax inside it.
        var small = await router.ExtractReceiptAsync(Text("まるやストア\nボールペン ¥220\n※おにぎり ¥108\n"
            + "10%対象 ¥220 (内消費税 ¥20)\n8%対象 ¥108 (内消費税 ¥8)\n合計 ¥328\n"), "small.txt", Context);
        Assert.Equal((328m, 200m, 20m, 100m, 8m), (small.TotalAmount, small.Tax10BaseAmount, small.Tax10TaxAmount, small.Tax8BaseAmount, small.Tax8TaxAmount));

        // A subtotal line above the total.
        var subtotal = await router.ExtractReceiptAsync(Text("CAFE BLUE\nコーヒー ¥500\nSubtotal ¥500\n消費税 ¥50\nTotal ¥550\n"), "cafe.txt", Context);
        Assert.Equal((550m, 500m, 50m), (subtotal.TotalAmount, subtotal.Tax10BaseAmount, subtotal.Tax10TaxAmount));

        // Both rate markers, but each rate line shows one amount only: no split, and not all at 8%.
        var unsplit = await router.ExtractReceiptAsync(Text("まるやストア\nボールペン ¥1,100\n※お茶 ¥108\n"
            + "10%対象 ¥1,100\n8%対象 ¥108\n合計 ¥1,208\n"), "unsplit.txt", Context);
        Assert.Equal((1208m, 1099m, 109m, 0m, 0m), (unsplit.TotalAmount, unsplit.Tax10BaseAmount, unsplit.Tax10TaxAmount, unsplit.Tax8BaseAmount, unsplit.Tax8TaxAmount));
    }

    [Fact]
    public async Task LocalEngineFallsBackToTheFileNameForAnImage()
    {
        var host = await TestAppHost.StartAsync();
        var router = host.Services.GetRequiredService<IAiEngineRouter>();
        router.CurrentMode = AiEngineMode.Local;
        using var bitmap = new SKBitmap(2000, 1000);
        using (var canvas = new SKCanvas(bitmap)) canvas.Clear(SKColors.White);
        using var png = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 90);
        var pre = ImagePreprocessor.PreprocessImage(new MemoryStream(png.ToArray()));
        Assert.Equal((1600, 800, 0.8), (pre.Width, pre.Height, pre.ScaleFactor));

        var r = await router.ExtractReceiptAsync(new MemoryStream(png.ToArray()), "まるや_ストア-0615.png", Context);

        // Not text, and neither the python OCR tool nor an ONNX model is here: one low-confidence
        // block from the file name, laid on the 1600-px page the preprocessor made.
        Assert.Equal(("まるや ストア 0615", 0.45m, 0m), (r.VendorName, r.OcrConfidence, r.TotalAmount));
        Assert.Equal((96.0, 1120.0), (r.BoundingBoxes.Single().X, r.BoundingBoxes.Single().Width));

        // With the OCR tool installed in the user's home folder, its output is read instead.
        var home = Environment.GetEnvironmentVariable("HOME");
        var tool = Path.Combine(host.DataFolder, "home", "ralrefen_apple_intelligence", "ios_ralrefen_ocr", ".venv", "bin", "ralrefen-vision-ocr");
        Directory.CreateDirectory(Path.GetDirectoryName(tool)!);
        File.WriteAllText(tool, "print('まるやストア\\n合計 ¥1,640')\n");
        Environment.SetEnvironmentVariable("HOME", Path.Combine(host.DataFolder, "home"));
        try
        {
            var ocr = await router.ExtractReceiptAsync(new MemoryStream(png.ToArray()), "まるや_ストア-0615.png", Context);
            Assert.Equal(("まるやストア", 0.88m, 1640m), (ocr.VendorName, ocr.OcrConfidence, ocr.TotalAmount));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    [Fact]
    public async Task CloudEngineReturnsTheParsedReceiptAndTokenCounts()
    {
        var host = await TestAppHost.StartAsync();
        using var server = new GeminiStandInServer(acceptedKey: Key);
        var (router, handler) = CloudRouter(host, server);
        router.CurrentMode = AiEngineMode.Online;
        router.ConfigureOnlineModel("GEMINI", "gemini-2.5-flash", null, Key);

        var r = await router.ExtractReceiptAsync(TextStream(), "receipt.txt", Context);

        Assert.Equal("GEMINI (gemini-2.5-flash)", r.EngineUsed);
        AssertReadsTextReceipt(r);
        Assert.Equal(new[] { ("ボールペン", 330m, 0.10m), ("ノート", 770m, 0.10m), ("おにぎり", 324m, 0.08m), ("お茶", 216m, 0.08m) },
            r.Items.Select(i => (i.Description, i.Amount, i.TaxRate)));
        var usage = JsonDocument.Parse(handler.LastResponse!).RootElement.GetProperty("usageMetadata");
        Assert.Equal((usage.GetProperty("promptTokenCount").GetInt32(), usage.GetProperty("candidatesTokenCount").GetInt32(), usage.GetProperty("thoughtsTokenCount").GetInt32()),
            (r.PromptTokens, r.CompletionTokens, r.ThinkingTokens));
        // The screens add the three counts up; they must give the API's total.
        Assert.Equal(usage.GetProperty("totalTokenCount").GetInt32(), r.PromptTokens + r.CompletionTokens + r.ThinkingTokens);
    }

    [Fact]
    public async Task HybridFallsBackToTheLocalEngineWhenTheCloudCallFails()
    {
        var host = await TestAppHost.StartAsync();
        using var server = new GeminiStandInServer(acceptedKey: Key);
        var (router, handler) = CloudRouter(host, server);
        router.CurrentMode = AiEngineMode.Hybrid;
        router.ConfigureOnlineModel("GEMINI", "gemini-2.5-flash", null, "revoked-key");

        var r = await router.ExtractReceiptAsync(TextStream(), "receipt.txt", Context);

        Assert.Equal(1, handler.Requests);
        Assert.Contains("API key not valid", handler.LastResponse);
        Assert.StartsWith("LocalSmart:", r.EngineUsed);
        AssertReadsTextReceipt(r);

        // With the switch off, as without a licence, even Online mode never calls out.
        router.AllowOnlineGemini = false;
        router.CurrentMode = AiEngineMode.Online;
        router.GeminiApiKey = Key;
        Assert.StartsWith("LocalSmart:", (await router.ExtractReceiptAsync(TextStream(), "receipt.txt", Context)).EngineUsed);
        Assert.Equal(1, handler.Requests);
    }

    [Fact]
    public async Task PingReportsSuccessAndFailure()
    {
        using var server = new GeminiStandInServer(acceptedKey: Key);
        // The GEMINI provider pings a fixed public address; a provider with an endpoint pings
        // {endpoint}/models, here the stand-in's OpenAI-compatible route.
        var model = new AiModelConfigItem { ProviderType = "GOOGLEAISTUDIO", EndpointUrl = server.BaseUrl + "/v1beta/openai/", ModelName = "gemini-2.5-flash", ApiKey = Key };

        var ok = await GeminiReceiptExtractor.PingModelAsync(model);
        Assert.True(ok.Success);
        Assert.Equal($"Success: {ok.LatencyMs}ms", ok.Message);

        model.ApiKey = "revoked-key";
        var bad = await GeminiReceiptExtractor.PingModelAsync(model);
        Assert.Equal((false, "HTTP Error 400"), (bad.Success, bad.Message));

        model.ApiKey = " ";
        Assert.Equal((false, 0L, "API Key is empty."), await GeminiReceiptExtractor.PingModelAsync(model));
    }

    /// <summary>The router as App.ConfigureServices builds it, its cloud engine's HttpClient sent to the stand-in; cloud allowed.</summary>
    private static (HybridReceiptExtractor, ToStandIn) CloudRouter(TestAppHost host, GeminiStandInServer server)
    {
        var handler = new ToStandIn(server.BaseUrl);
        var gemini = new GeminiReceiptExtractor(new HttpClient(handler), timeGuard: host.Services.GetRequiredService<TimeRollbackGuard>());
        var router = new HybridReceiptExtractor(host.Services.GetRequiredService<OnnxReceiptExtractor>(), gemini) { AllowOnlineGemini = true };
        return (router, handler);
    }

    /// <summary>Sends each request to the stand-in, keeping its path and query, and keeps the last answer.</summary>
    private sealed class ToStandIn(string baseUrl) : DelegatingHandler(new HttpClientHandler())
    {
        public int Requests;
        public string? LastResponse;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            request.RequestUri = new Uri(baseUrl + request.RequestUri!.PathAndQuery);
            var response = await base.SendAsync(request, cancellationToken);
            LastResponse = await response.Content.ReadAsStringAsync(cancellationToken);
            return response;
        }
    }
}
