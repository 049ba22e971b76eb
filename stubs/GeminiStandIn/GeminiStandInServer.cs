// Stand-in for the cloud AI API (Google Gemini) as GeminiReceiptExtractor calls it, written from
// that caller only. It listens on 127.0.0.1 and serves:
//   POST /v1beta/models/{model}:generateContent?key=K  reads the inline data the extractor sends
//        (base64 under contents[0].parts[].inline_data) and answers candidates[0].content.parts[0].text
//        with a receipt JSON object plus usageMetadata. A UTF-8 text receipt is read line by line
//        (vendor, date, T-number, items, per-rate subtotals, total); a PNG can't be read here, so the
//        answer reports its size at low confidence.
//   GET  /v1beta/models/{model}?key=K  one model; 404 for a model it does not know.
//   GET  /v1/models?key=K, /v1beta/models, /v1beta/openai/models (Bearer key)  the model list.
// A missing or blank key gets 403, a key other than the accepted one 400, as the real API answers.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GeminiStandIn;

public sealed class GeminiStandInServer : IDisposable
{
    private static readonly Regex GenerateRoute = new(@"^/v1(?:beta)?/models/(?<model>[^/:]+):generateContent$");
    private static readonly Regex ModelRoute = new(@"^/v1(?:beta)?/models/(?<model>[^/:]+)$");
    private static readonly Regex ListRoute = new(@"^/v1(?:beta)?(?:/openai)?/models/?$");
    private static readonly Regex AmountRegex = new(@"[¥￥]\s*(?<a>[\d,]+)|(?<a>[\d,]+)\s*円");
    private static readonly Regex DateRegex = new(@"(?<y>20\d{2})\s*[年/.-]\s*(?<m>\d{1,2})\s*[月/.-]\s*(?<d>\d{1,2})");
    private static readonly Regex TNumberRegex = new(@"T\d{13}");
    private static readonly string[] NonItemWords = { "小計", "合計", "消費税", "内税", "お預", "お釣", "釣銭", "現金", "クレジット" };

    private readonly HttpListener _listener = new();
    private readonly string? _acceptedKey;

    public int Port { get; }
    /// <summary>
    /// Plain HTTP on loopback; the real API is served only over HTTPS on Google's host.
    /// </summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public IReadOnlyCollection<string> Models { get; }

    /// <summary>Starts serving at once. Port 0 picks a free port; a null key accepts any non-blank key.</summary>
    public GeminiStandInServer(int port = 0, string? acceptedKey = null, IEnumerable<string>? models = null)
    {
        Port = port > 0 ? port : FreePort();
        _acceptedKey = string.IsNullOrWhiteSpace(acceptedKey) ? null : acceptedKey;
        Models = (models ?? new[] { "gemini-2.5-flash", "gemini-2.5-flash-lite", "gemini-2.5-pro" }).ToHashSet();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url!.AbsolutePath;
        var auth = req.Headers["Authorization"];
        var key = req.QueryString["key"] ?? req.Headers["x-goog-api-key"]
                  ?? (auth?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true ? auth[7..] : null);
        var gen = GenerateRoute.Match(path);
        var one = ModelRoute.Match(path);
        var model = gen.Success ? gen.Groups["model"].Value : one.Groups["model"].Value;
        int status;
        object body;
        try
        {
            if (!(gen.Success && req.HttpMethod == "POST") && !((one.Success || ListRoute.IsMatch(path)) && req.HttpMethod == "GET"))
                (status, body) = Error(404, "NOT_FOUND", $"{req.HttpMethod} {path} is not a route of this API.");
            else if (string.IsNullOrWhiteSpace(key))
                (status, body) = Error(403, "PERMISSION_DENIED", "Method doesn't allow unregistered callers (callers without established identity). Please use API Key or other form of API consumer identity to call this API.");
            else if (_acceptedKey != null && key.Trim() != _acceptedKey)
                (status, body) = Error(400, "INVALID_ARGUMENT", "API key not valid. Please pass a valid API key.");
            else if (ListRoute.IsMatch(path))
                (status, body) = (200, path.Contains("/openai/")
                    ? new { @object = "list", data = Models.Select(n => new { id = "models/" + n, @object = "model", owned_by = "google" }).ToArray() }
                    : new { models = Models.Select(DescribeModel).ToArray() });
            else if (!Models.Contains(model))
                (status, body) = Error(404, "NOT_FOUND", $"models/{model} is not found for API version v1beta, or is not supported for generateContent.");
            else if (req.HttpMethod == "GET")
                (status, body) = (200, DescribeModel(model));
            else
            {
                using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                (status, body) = GenerateContent(await reader.ReadToEndAsync(), model);
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException)
        {
            (status, body) = Error(400, "INVALID_ARGUMENT", "Invalid JSON payload received. " + ex.Message);
        }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=UTF-8";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    private static (int, object) Error(int code, string status, string message) => (code, new { error = new { code, message, status } });

    private static object DescribeModel(string name) => new
    {
        name = "models/" + name, version = "001", displayName = name, inputTokenLimit = 1048576, outputTokenLimit = 65536,
        supportedGenerationMethods = new[] { "generateContent", "countTokens" }
    };

    private static (int, object) GenerateContent(string requestJson, string model)
    {
        using var doc = JsonDocument.Parse(requestJson);
        var prompt = new StringBuilder();
        byte[]? data = null;
        // Only the first entry of contents is read. Later turns, systemInstruction and
        // generationConfig are ignored, while the real API takes all of them into account.
        foreach (var part in doc.RootElement.GetProperty("contents")[0].GetProperty("parts").EnumerateArray())
        {
            // Prompt text only adds to the token count and never shapes the answer; the real model
            // answers whatever the prompt asks.
            if (part.TryGetProperty("text", out var t)) prompt.Append(t.GetString());
            if (part.TryGetProperty("inline_data", out var d) || part.TryGetProperty("inlineData", out d))
                data = Convert.FromBase64String(d.GetProperty("data").GetString()!);
        }
        // The real API also answers requests that carry only text parts; here they get 400.
        if (data is null) return Error(400, "INVALID_ARGUMENT", "This stand-in reads receipts: the request carries no inline_data.");

        // Data without the PNG signature is decoded as UTF-8 text, whatever its mime_type says.
        // The real API goes by the declared MIME type and reads JPEG, PDF and other files.
        var isPng = data.Length >= 24 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
        var (receipt, dataTokens, linesRead) = isPng ? ReadPng(data) : ReadTextReceipt(Encoding.UTF8.GetString(data));
        var answer = JsonSerializer.Serialize(receipt);

        // Token counts as the real API reports them: prompt (text about 4 chars a token, images in
        // 258-token tiles), answer, and a reasoning pass of 8 tokens per line read; total is the sum.
        var promptTokens = (prompt.Length + 3) / 4 + dataTokens;
        var answerTokens = (answer.Length + 3) / 4;
        // Thought tokens are a fixed 8 per line read; the real model reports what its reasoning
        // actually used.
        var thoughtTokens = 8 * Math.Max(1, linesRead);
        return (200, new
        {
            candidates = new[] { new { content = new { parts = new[] { new { text = answer } }, role = "model" }, finishReason = "STOP", index = 0 } },
            usageMetadata = new { promptTokenCount = promptTokens, candidatesTokenCount = answerTokens, totalTokenCount = promptTokens + answerTokens + thoughtTokens, thoughtsTokenCount = thoughtTokens },
            modelVersion = model
        });
    }

    private static (object, int, int) ReadPng(byte[] png)
    {
        var w = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16));
        var h = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
        var tiles = w <= 384 && h <= 384 ? 1 : (int)(Math.Ceiling(w / 768.0) * Math.Ceiling(h / 768.0));
        var receipt = new
        {
            vendorName = $"画像 {w}x{h}",
            transactionDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            totalAmount = 0,
            summary = $"画像証憑 {w}x{h}px ({png.Length} bytes, 文字なし)",
            confidence = 0.3,
            items = Array.Empty<object>()
        };
        return (receipt, 258 * tiles, 1);
    }

    private static (object, int, int) ReadTextReceipt(string text)
    {
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        string? vendor = null, date = null, tNumber = null;
        decimal total = 0, g10 = 0, t10 = 0, g8 = 0, t8 = 0;
        var items = new List<object>();
        var descriptions = new List<string>();
        var boxes = new List<object>();
        void Box(string field, int line) => boxes.Add(new { fieldKey = field, x = 36, y = 40 + 38 * line, width = 420, height = 28 });

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var amounts = AmountRegex.Matches(line).Select(x => decimal.Parse(x.Groups["a"].Value.Replace(",", ""), CultureInfo.InvariantCulture)).ToList();
            var dm = DateRegex.Match(line);
            var tm = TNumberRegex.Match(line);
            if (dm.Success && date is null)
            {
                date = $"{dm.Groups["y"].Value}-{int.Parse(dm.Groups["m"].Value):00}-{int.Parse(dm.Groups["d"].Value):00}";
                Box("TransactionDate", i);
            }
            else if (tm.Success && tNumber is null) { tNumber = tm.Value; Box("InvoiceNumber", i); }
            else if (amounts.Count == 0)
            {
                if (vendor is null && !line.Contains("領収") && !line.Contains("レシート")) { vendor = line; Box("VendorName", i); }
            }
            else if (line.Contains("10%")) { g10 = amounts[0]; t10 = amounts.Count > 1 ? amounts[1] : 0; }
            else if (line.Contains("8%")) { g8 = amounts[0]; t8 = amounts.Count > 1 ? amounts[1] : 0; }
            else if (line.Contains("合計")) { total = amounts[^1]; Box("TotalAmount", i); }
            else if (!NonItemWords.Any(line.Contains))
            {
                var reduced = line.Contains('※') || line.Contains('軽');
                var description = AmountRegex.Replace(line, "").Replace("※", "").Replace("軽", "").Trim();
                descriptions.Add(description);
                items.Add(new { description, amount = amounts[^1], taxRate = reduced ? 0.08m : 0.10m, isReducedTaxRate = reduced });
            }
        }

        if (total == 0) total = g10 + g8;
        var receipt = new
        {
            vendorName = vendor,
            transactionDate = date,
            totalAmount = total,
            tax10GrossAmount = g10, tax10BaseAmount = g10 - t10, tax10TaxAmount = t10,
            tax8GrossAmount = g8, tax8BaseAmount = g8 - t8, tax8TaxAmount = t8,
            invoiceNumber = tNumber,
            summary = descriptions.Count > 0 ? string.Join("、", descriptions) : vendor,
            isReducedTaxRate = g10 == 0 && g8 > 0,
            confidence = 0.9,
            items,
            boundingBoxes = boxes
        };
        return (receipt, (text.Length + 3) / 4, lines.Count);
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }
}
