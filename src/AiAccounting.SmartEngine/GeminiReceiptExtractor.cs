/*
 * Turns a receipt image into a ReceiptExtractionResult by sending it to a vision model and
 * reconciling the JSON it returns. ExtractReceiptAsync normalizes the image to PNG and builds a
 * prompt from the fixed instruction text plus the client's account names and hints. It then picks
 * one of three request methods by ProviderType and EndpointUrl. Each of these posts the image,
 * passes the response Date header to the optional time guard, pulls out the reply text and token
 * counts, and strips code fences. ParseAiResult reads the fields, rebuilds a 10%/8% tax split that
 * agrees with the total, and fills in default line items and bounding boxes. PingModelAsync is a
 * separate static check that a configured model answers.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AiAccounting.Core.Accounting;
using AiAccounting.Core.Domain;
using AiAccounting.SmartEngine.Preprocessing;
using App.Strings;

namespace AiAccounting.SmartEngine;

/// <summary>
/// IReceiptExtractor backed by multimodal vision models (Google Gemini, OpenAI-compatible and local endpoints).
/// Implements automatic 10%/8% tax split of the extracted amounts.
/// </summary>
public sealed class GeminiReceiptExtractor : IReceiptExtractor
{
    /// <summary>
    /// Used for every extraction request on this instance; when the constructor gets none, it makes
    /// its own client with a 30-second timeout.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Optional; when it is null, the Date headers of responses are simply not recorded.
    /// </summary>
    private readonly AiAccounting.Licensing.Validation.TimeRollbackGuard? _timeGuard;

    /// <summary>
    /// The JSON field names in this prompt are the exact names ParseAiResult reads, so renaming one
    /// here means renaming it there too. The sample bounding boxes match the fallback boxes the
    /// parser uses when the model returns none.
    /// </summary>
    private const string ReceiptPromptText = "Analyze the Japanese receipt/invoice image and return a strict JSON object with these fields:\n{\n  \"vendorName\": \"string (merchant/issuer name)\",\n  \"transactionDate\": \"YYYY-MM-DD\",\n  \"totalAmount\": 0,\n  \"tax10GrossAmount\": 0,\n  \"tax10BaseAmount\": 0,\n  \"tax10TaxAmount\": 0,\n  \"tax8GrossAmount\": 0,\n  \"tax8BaseAmount\": 0,\n  \"tax8TaxAmount\": 0,\n  \"invoiceNumber\": \"string (T + 13 digits if present, else null)\",\n  \"summary\": \"string (concise item summary in Japanese)\",\n  \"suggestedDebitAccount\": \"string (recommended debit account selected from the client's Chart of Accounts based on the transaction nature)\",\n  \"suggestedCreditAccount\": \"string (recommended credit account selected from the client's Chart of Accounts based on payment method)\",\n  \"isReducedTaxRate\": false,\n  \"confidence\": 0.95,\n  \"items\": [\n    { \"description\": \"string\", \"amount\": 0, \"taxRate\": 0.10, \"isReducedTaxRate\": false }\n  ],\n  \"boundingBoxes\": [\n    { \"fieldKey\": \"VendorName\", \"x\": 36, \"y\": 40, \"width\": 420, \"height\": 28 },\n    { \"fieldKey\": \"TransactionDate\", \"x\": 36, \"y\": 78, \"width\": 420, \"height\": 28 },\n    { \"fieldKey\": \"InvoiceNumber\", \"x\": 36, \"y\": 116, \"width\": 420, \"height\": 28 },\n    { \"fieldKey\": \"TotalAmount\", \"x\": 36, \"y\": 192, \"width\": 420, \"height\": 28 }\n  ]\n}\nCRITICAL RULES FOR MIXED TAX RATES (10% AND 8%):\n1. Always check the receipt's tax summary table (e.g., \"10%対象 / 8%対象\", \"A(10%) / B(8%)\", \"税抜 / 税金 / 合計\").\n2. When BOTH 10% (standard) and 8% (reduced) tax rates exist on the receipt:\n   - Fill tax10GrossAmount (10% tax-inclusive subtotal), tax10BaseAmount (10% tax-exclusive subtotal), and tax10TaxAmount (10% consumption tax).\n   - Fill tax8GrossAmount (8% tax-inclusive subtotal), tax8BaseAmount (8% tax-exclusive subtotal), and tax8TaxAmount (8% consumption tax).\n   - Ensure tax10GrossAmount + tax8GrossAmount == totalAmount.\n   - In \"items\", output separate entries by tax rate (0.10 with isReducedTaxRate=false, and 0.08 with isReducedTaxRate=true) using tax-inclusive amounts. Never merge 10% and 8% amounts into a single rate.\nOutput valid JSON only without markdown fences.";

    /// <summary>
    /// Read on every call, not at construction, so changing it between calls switches the request
    /// path. A null value is treated as GEMINI.
    /// </summary>
    public string ProviderType { get; set; } = "GEMINI";
    public string? ApiKey { get; set; }
    public string? ModelName { get; set; } = "gemini-3.1-flash-lite-preview";
    public string? EndpointUrl { get; set; }

    /// <summary>
    /// Shown in results as the engine label, so it changes along with ProviderType and ModelName.
    /// </summary>
    public string EngineName => $"{ProviderType} ({ModelName})";
    public bool IsOnline => true;

    /// <summary>
    /// Every argument is optional. A caller-supplied HttpClient keeps its own timeout and base
    /// settings, because the 30-second timeout applies only to the client built here.
    /// </summary>
    public GeminiReceiptExtractor(HttpClient? httpClient = null, string? apiKey = null, AiAccounting.Licensing.Validation.TimeRollbackGuard? timeGuard = null)
    {
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        ApiKey = apiKey;
        _timeGuard = timeGuard;
    }

    /// <summary>
    /// The stream is read once by the preprocessor. Network failures, non-success HTTP codes and
    /// replies of an unexpected shape all surface as exceptions from here, not as an empty result.
    /// </summary>
    public async Task<ReceiptExtractionResult> ExtractReceiptAsync(Stream imageStream, string fileName, ClientCompanyContext context, CancellationToken cancellationToken = default)
    {
        // OLLAMA is the only provider allowed to run without a key. Every other type needs one
        // before any image work is done, so a missing key fails fast and cheaply.
        if (!string.Equals(ProviderType, "OLLAMA", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(ApiKey))
        {
            throw new InvalidOperationException(
                $"AI Vision API Key is missing for external provider '{ProviderType}'. Please configure your API key or use the Test Simulation engine.");
        }

        // Every provider receives the same normalized PNG, which is why each request declares the
        // PNG media type whatever the input format was.
        var preprocessResult = ImagePreprocessor.PreprocessImage(imageStream);
        var base64Image = Convert.ToBase64String(preprocessResult.NormalizedPngBytes);

        // The returned string is the whole prompt, the base instruction text plus the client
        // additions, not just the account context.
        var coaContext = BuildChartOfAccountsPromptContext(context);

        string responseText;
        int promptTokens = 0, completionTokens = 0, thinkingTokens = 0;

        // Trimmed and upper-cased once so that provider matching ignores case and whitespace. "
        // localgemma " and "LOCALGEMMA" take the same path.
        var normalizedType = (ProviderType ?? "GEMINI").Trim().ToUpperInvariant();
        // The order of these checks matters. LOCALGEMMA is tested first. The OpenAI-style path
        // catches its listed provider codes and also any non-GEMINI type whose endpoint points at
        // googleapis.com. Everything else, including GEMINI and unknown types, falls through to
        // the native Gemini request.
        if (normalizedType == "LOCALGEMMA")
        {
            (responseText, promptTokens, completionTokens, thinkingTokens) = await RequestLocalGemmaAsync(base64Image, coaContext, cancellationToken);
        }
        else if (normalizedType == StringTable.Text174() || normalizedType == "GOOGLECLOUDGEMINI" || normalizedType == "OLLAMA" || normalizedType == "GOOGLEAISTUDIO" || (!string.IsNullOrWhiteSpace(EndpointUrl) && EndpointUrl.Contains("googleapis.com", StringComparison.OrdinalIgnoreCase) && normalizedType != "GEMINI"))
        {
            (responseText, promptTokens, completionTokens, thinkingTokens) = await RequestOllamaOrOpenAIAsync(base64Image, coaContext, cancellationToken);
        }
        else
        {
            (responseText, promptTokens, completionTokens, thinkingTokens) = await RequestGeminiAsync(base64Image, coaContext, cancellationToken);
        }

        // The three request methods return the same tuple shape, so parsing never needs to know
        // which provider answered.
        return ParseAiResult(responseText, context, promptTokens, completionTokens, thinkingTokens);
    }

    /// <summary>
    /// Null or empty account lists and hint lists add nothing, which leaves the prompt as the plain
    /// instruction text. Each hint becomes its own "- " line after a guidance heading.
    /// </summary>
    private static string BuildChartOfAccountsPromptContext(ClientCompanyContext context)
    {
        var sb = new StringBuilder(ReceiptPromptText);
        // The pattern match covers both null and an empty collection, so neither adds a dangling
        // heading.
        if (context.AvailableAccountNames is { Count: > 0 })
        {
            var names = string.Join(", ", context.AvailableAccountNames);
            sb.AppendLine();
            sb.AppendLine($"CLIENT CHART OF ACCOUNTS (勘定科目マスタ): [{names}]");
        }
        if (context.RuleHints is { Count: > 0 })
        {
            sb.AppendLine("Learning Rules & Hint Codes Guidance (Handwritten File Name/Memo instructions):");
            foreach (var hint in context.RuleHints)
            {
                sb.AppendLine($"- {hint}");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Posts one user message whose content holds the image block first and the prompt text second.
    /// It expects a reply whose first content entry carries the text.
    /// </summary>
    private async Task<(string JsonString, int PromptTokens, int CompletionTokens, int ThinkingTokens)> RequestLocalGemmaAsync(
        string base64Image,
        string coaContext,
        CancellationToken cancellationToken)
    {
        var rawEndpoint = string.IsNullOrWhiteSpace(EndpointUrl) ? StringTable.Text135() : EndpointUrl.Trim();
        // TrimEnd keeps a trailing slash on the configured endpoint from doubling the separator
        // before the fixed path is appended.
        var url = rawEndpoint.TrimEnd('/') + StringTable.Text136();

        // max_tokens caps the reply at 1024 tokens. A receipt with many items could produce JSON
        // that is cut off, which then fails in JsonDocument.Parse.
        var requestBody = new
        {
            model = string.IsNullOrWhiteSpace(ModelName) ? StringTable.Text140() : ModelName.Trim(),
            max_tokens = 1024,
            messages = new object[]
            {
                new
                {
                    role = StringTable.Text141(),
                    content = new object[]
                    {
                        new
                        {
                            type = StringTable.Text142(),
                            source = new
                            {
                                type = StringTable.Text143(),
                                media_type = "image/png",
                                data = base64Image
                            }
                        },
                        new { type = "text", text = coaContext }
                    }
                }
            }
        };

        // A hand-built request is used instead of PostAsJsonAsync because this endpoint takes its
        // key and version in custom headers.
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
        if (!string.IsNullOrWhiteSpace(ApiKey))
        {
            httpRequest.Headers.Add("x-api-key", ApiKey.Trim());
        }
        httpRequest.Headers.Add("anthropic-version", "2023-06-01");

        httpRequest.Content = JsonContent.Create(requestBody);

        using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
        // The Date header is recorded before EnsureSuccessStatusCode, so even an error response
        // still gives the time guard a network timestamp.
        if (response.Headers.Date != null) { _timeGuard?.RecordOpportunisticNetworkTime(response.Headers.Date.Value.UtcDateTime); }
        response.EnsureSuccessStatusCode();

        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        using var doc = JsonDocument.Parse(responseJson);

        // GetProperty and the [0] index throw when the path is missing. A reply of another shape
        // therefore fails the extraction rather than producing empty data. Only a JSON null text
        // falls back to "{}".
        var contentText = doc.RootElement
            .GetProperty("content")[0]
            .GetProperty("text")
            .GetString() ?? "{}";

        // Token counts stay 0 when usage is absent or its values are not 32-bit integers. A
        // missing count never stops the extraction.
        int inTokens = 0, outTokens = 0;
        if (doc.RootElement.TryGetProperty("usage", out var usage))
        {
            if (usage.TryGetProperty(StringTable.Text148(), out var p) && p.TryGetInt32(out var pVal)) inTokens = pVal;
            if (usage.TryGetProperty(StringTable.Text149(), out var c) && c.TryGetInt32(out var cVal)) outTokens = cVal;
        }

        // This provider reports no thinking count here, so 0 is returned for it.
        return (StripCodeFences(contentText), inTokens, outTokens, 0);
    }

    /// <summary>
    /// Uses the native generateContent call, with the prompt text placed before the inline image.
    /// </summary>
    private async Task<(string JsonString, int PromptTokens, int CompletionTokens, int ThinkingTokens)> RequestGeminiAsync(string base64Image, string coaContext, CancellationToken cancellationToken)
    {
        // An empty ModelName falls back to the same default model that the property initializer
        // and PingModelAsync use.
        var modelName = string.IsNullOrWhiteSpace(ModelName) ? "gemini-3.1-flash-lite-preview" : ModelName.Trim();
        // This path is reached only after the key check in ExtractReceiptAsync, because the GEMINI
        // type is never OLLAMA. The key is escaped so characters such as '+' or '&' cannot break
        // the query string.
        var url = $"https://generativelanguage.googleapis.com/v1beta/models/{modelName}:generateContent?key={Uri.EscapeDataString(ApiKey!.Trim())}";

        // response_mime_type asks the service for JSON output. StripCodeFences still runs on the
        // reply in case fences appear anyway.
        var requestBody = new
        {
            contents = new object[]
            {
                new
                {
                    parts = new object[]
                    {
                        new { text = coaContext },
                        new
                        {
                            inline_data = new
                            {
                                mime_type = "image/png",
                                data = base64Image
                            }
                        }
                    }
                }
            },
            generationConfig = new
            {
                response_mime_type = "application/json"
            }
        };

        using var response = await _httpClient.PostAsJsonAsync(url, requestBody, cancellationToken);
        // As in the other request paths, the time is recorded before the status check.
        if (response.Headers.Date != null) { _timeGuard?.RecordOpportunisticNetworkTime(response.Headers.Date.Value.UtcDateTime); }
        response.EnsureSuccessStatusCode();

        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        using var doc = JsonDocument.Parse(responseJson);

        // Only the first candidate and its first part are read. Any text split across further
        // parts is ignored.
        var contentText = doc.RootElement
            .GetProperty("candidates")[0]
            .GetProperty("content")
            .GetProperty("parts")[0]
            .GetProperty("text")
            .GetString() ?? "{}";

        // The usage block is optional here as well, and any count it lacks is left at 0.
        int inTokens = 0, outTokens = 0, thinkingTokens = 0;
        if (doc.RootElement.TryGetProperty("usageMetadata", out var usage))
        {
            if (usage.TryGetProperty("promptTokenCount", out var p) && p.TryGetInt32(out var pVal)) inTokens = pVal;
            if (usage.TryGetProperty("candidatesTokenCount", out var c) && c.TryGetInt32(out var cVal)) outTokens = cVal;
            // The third count becomes ReceiptExtractionResult.ThinkingTokens, which is added to the
            // other two; Gemini's totalTokenCount already holds them, so its thoughts count is read.
            if (usage.TryGetProperty("thoughtsTokenCount", out var t) && t.TryGetInt32(out var tVal)) thinkingTokens = tVal;
        }

        return (StripCodeFences(contentText), inTokens, outTokens, thinkingTokens);
    }

    /// <summary>
    /// Serves OpenAI-compatible chat completion endpoints, local ones included. The image travels
    /// inline in an image_url content part, as the base64 text appended to a fixed prefix.
    /// </summary>
    private async Task<(string JsonString, int PromptTokens, int CompletionTokens, int ThinkingTokens)> RequestOllamaOrOpenAIAsync(string base64Image, string coaContext, CancellationToken cancellationToken)
    {
        // Endpoint precedence is the configured EndpointUrl first, then the provider default from
        // AiModelConfigItem, then a fixed local loopback endpoint when the default is also empty.
        var rawEndpoint = string.IsNullOrWhiteSpace(EndpointUrl)
            ? AiModelConfigItem.GetDefaultEndpointForProvider(ProviderType)
            : EndpointUrl.Trim();

        if (string.IsNullOrWhiteSpace(rawEndpoint))
        {
            rawEndpoint = "http://127.0.0.1:11434/v1";
        }

        // The chat path is appended to the base, so EndpointUrl must be the API base without
        // /chat/completions. For example, a base ending in "/v1/" becomes
        // ".../v1/chat/completions".
        var url = rawEndpoint.TrimEnd('/') + "/chat/completions";

        // A temperature of 0.1 keeps the model's output close to deterministic for the same image
        // and prompt.
        var requestBody = new
        {
            model = string.IsNullOrWhiteSpace(ModelName) ? StringTable.Text162() : ModelName.Trim(),
            messages = new object[]
            {
                new
                {
                    role = StringTable.Text141(),
                    content = new object[]
                    {
                        new { type = "text", text = coaContext },
                        new
                        {
                            type = StringTable.Text163(),
                            image_url = new { url = StringTable.Text164() + base64Image }
                        }
                    }
                }
            },
            temperature = 0.1
        };

        // The Authorization header is added only when a key is set. That lets keyless local
        // servers work, and an empty Bearer token is never sent.
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
        if (!string.IsNullOrWhiteSpace(ApiKey))
        {
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiKey.Trim());
        }

        httpRequest.Content = JsonContent.Create(requestBody);

        using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
        // Recorded before EnsureSuccessStatusCode, for the same reason as in the other request
        // methods.
        if (response.Headers.Date != null) { _timeGuard?.RecordOpportunisticNetworkTime(response.Headers.Date.Value.UtcDateTime); }
        response.EnsureSuccessStatusCode();

        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
        using var doc = JsonDocument.Parse(responseJson);

        // Only the first choice is read. Its message content must be a plain string; a content
        // array would make GetString throw.
        var contentText = doc.RootElement
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString() ?? "{}";

        int inTokens = 0, outTokens = 0, thinkingTokens = 0;
        if (doc.RootElement.TryGetProperty("usage", out var usage))
        {
            if (usage.TryGetProperty("prompt_tokens", out var p) && p.TryGetInt32(out var pVal)) inTokens = pVal;
            if (usage.TryGetProperty("completion_tokens", out var c) && c.TryGetInt32(out var cVal)) outTokens = cVal;
            // The thinking count is read from a nested usage entry, and it stays 0 when that entry is
            // absent.
            if (usage.TryGetProperty(StringTable.Text169(), out var details) && details.TryGetProperty(StringTable.Text170(), out var t) && t.TryGetInt32(out var tVal)) thinkingTokens = tVal;
        }

        return (StripCodeFences(contentText), inTokens, outTokens, thinkingTokens);
    }

    /// <summary>
    /// Builds the final result in four stages. It reads the header fields, collects the line items,
    /// reconciles the per-rate gross, base and tax amounts with totalAmount, and then reads or
    /// defaults the bounding boxes. Malformed JSON throws from Parse.
    /// </summary>
    private ReceiptExtractionResult ParseAiResult(string jsonString, ClientCompanyContext context, int tokensIn, int tokensOut, int thinkingTokens)
    {
        // An empty or whitespace reply becomes "{}", so every field then takes its default: an
        // unknown vendor, a zero total, today's date and 0.92 confidence.
        var cleanedJson = string.IsNullOrWhiteSpace(jsonString) ? "{}" : jsonString;
        using var doc = JsonDocument.Parse(cleanedJson);
        var root = doc.RootElement;

        // GetString returns null for a JSON null, and that falls back to the same default as a
        // missing property.
        var vendor = root.TryGetProperty("vendorName", out var v) ? v.GetString() ?? "Unknown Vendor" : "Unknown Vendor";
        var summary = root.TryGetProperty("summary", out var s) ? s.GetString() ?? "Vision extracted item" : "Vision extracted item";

        var suggestedDebit = root.TryGetProperty("suggestedDebitAccount", out var debitEl) && debitEl.ValueKind == JsonValueKind.String
            ? debitEl.GetString()?.Trim()
            : null;
        var suggestedCredit = root.TryGetProperty("suggestedCreditAccount", out var creditEl) && creditEl.ValueKind == JsonValueKind.String
            ? creditEl.GetString()?.Trim()
            : null;

        // A missing or non-numeric total becomes 0. Later steps may rebuild it from the per-rate
        // gross amounts.
        var totalAmt = root.TryGetProperty("totalAmount", out var tot) && tot.TryGetDecimal(out var totVal) ? totVal : 0m;
        var invoiceNumber = root.TryGetProperty("invoiceNumber", out var inv) && inv.ValueKind == JsonValueKind.String ? inv.GetString() : null;
        var isReduced = root.TryGetProperty("isReducedTaxRate", out var isRed) && isRed.ValueKind == JsonValueKind.True;
        
        // A missing or unparsable date silently becomes the local current date, so the result
        // always carries a date.
        var txnDate = root.TryGetProperty("transactionDate", out var dt) && DateTime.TryParse(dt.GetString(), out var parsedDate) ? parsedDate : DateTime.Today;
        
        // Only values in (0, 1] are accepted. 1.2, 0 or a percentage such as 95 all become 0.92.
        var confidence = root.TryGetProperty("confidence", out var conf) && conf.TryGetDecimal(out var confVal) && confVal > 0m && confVal <= 1.0m ? confVal : 0.92m;

        // ReadDecimal turns missing, non-numeric, zero and negative values into 0. Throughout the
        // reconciliation below, "<= 0" therefore means "not supplied".
        var claimed10Gross = ReadDecimal(root, "tax10GrossAmount");
        var claimed10Base = ReadDecimal(root, "tax10BaseAmount");
        var claimed10Tax = ReadDecimal(root, "tax10TaxAmount");
        var claimed8Gross = ReadDecimal(root, "tax8GrossAmount");
        var claimed8Base = ReadDecimal(root, "tax8BaseAmount");
        var claimed8Tax = ReadDecimal(root, "tax8TaxAmount");

        // Collects the model's items, normalized to exactly the rates 0.10, 0.08 or 0, with
        // non-positive amounts dropped.
        var rawItems = new List<ExtractedLineItem>();
        if (root.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var it in itemsEl.EnumerateArray())
            {
                var desc = it.TryGetProperty("description", out var d) ? d.GetString() ?? summary : summary;
                // An item without a numeric amount takes the receipt total. For a single-item
                // receipt, that item's amount is the whole bill.
                var amt = it.TryGetProperty("amount", out var a) && a.TryGetDecimal(out var aVal) ? aVal : totalAmt;
                var isRedItem = it.TryGetProperty("isReducedTaxRate", out var redEl) && redEl.ValueKind == JsonValueKind.True;
                
                // A missing rate is taken from the item's reduced flag. Percent-style rates are
                // scaled down, so 8 becomes 0.08 and 10 becomes 0.10.
                var rateRaw = it.TryGetProperty("taxRate", out var tr) && tr.TryGetDecimal(out var trVal) ? trVal : (isRedItem ? 0.08m : 0.10m);
                if (rateRaw > 1m) rateRaw /= 100m;

                // An item counts as reduced if its flag is set, its rate is within 0.005 of 0.08,
                // or its description mentions a reduced rate in Japanese or English. For example,
                // a rate of 0.081 counts as 8%.
                var isReducedTaxRateLine = isRedItem || Math.Abs(rateRaw - 0.08m) < 0.005m || desc.Contains("軽減") || desc.Contains("reduced");
                // Every other positive rate is forced to 0.10. A stated 0.05, for instance,
                // becomes 0.10, and only a zero or negative rate stays 0.
                var finalRate = isReducedTaxRateLine ? 0.08m : (rateRaw <= 0m ? 0m : 0.10m);

                // Zero and negative amounts are skipped, so discount or refund lines never become
                // items.
                if (amt > 0)
                {
                    rawItems.Add(new ExtractedLineItem(desc, amt, finalRate, isReducedTaxRateLine));
                }
            }
        }

        // When the gross is missing but its parts exist, the gross is derived from them. For
        // example, base 1000 and tax 100 give a 10% gross of 1100.
        if (claimed10Gross <= 0m && (claimed10Base > 0m || claimed10Tax > 0m)) { claimed10Gross = claimed10Base + claimed10Tax; }
        if (claimed8Gross <= 0m && (claimed8Base > 0m || claimed8Tax > 0m)) { claimed8Gross = claimed8Base + claimed8Tax; }

        // These sums are taken from the filtered items and serve only as a fallback source for
        // missing per-rate gross amounts.
        var aggregated10Gross = rawItems.Where(i => !i.IsReducedTaxRate && Math.Abs(i.TaxRate - 0.10m) < 0.005m).Sum(i => i.Amount);
        var aggregated8Gross = rawItems.Where(i => i.IsReducedTaxRate || Math.Abs(i.TaxRate - 0.08m) < 0.005m).Sum(i => i.Amount);

        // Item sums fill the gaps only when the items show both rates. Items for a single rate
        // never invent a mixed-rate split.
        if (claimed10Gross <= 0m || claimed8Gross <= 0m)
        {
            if (aggregated10Gross > 0m && aggregated8Gross > 0m)
            {
                if (claimed10Gross <= 0m) claimed10Gross = aggregated10Gross;
                if (claimed8Gross <= 0m) claimed8Gross = aggregated8Gross;
            }
        }

        // This is the mixed-rate path, and it runs only when both gross amounts are positive.
        // Otherwise the receipt is handled as single-rate below.
        if (claimed10Gross > 0m && claimed8Gross > 0m)
        {
            // A missing total is rebuilt as the sum of the two gross amounts, for example 1100 +
            // 540 = 1640.
            if (totalAmt <= 0m) totalAmt = claimed10Gross + claimed8Gross;
            else if (claimed10Gross + claimed8Gross != totalAmt)
            {
                // On a mismatch the 8% gross is trusted and the 10% gross absorbs the difference.
                // For example, total 1080 with claimed 550 and 540 gives 1080 - 540 = 540 for 10%.
                // The 8% side is adjusted only when its own gross is not below the total.
                if (claimed8Gross < totalAmt) claimed10Gross = totalAmt - claimed8Gross;
                else if (claimed10Gross < totalAmt) claimed8Gross = totalAmt - claimed10Gross;
            }

            // The base and tax are recomputed unless both are positive and add up exactly to the
            // gross, which may have just been changed above.
            if (claimed10Base <= 0m || claimed10Tax <= 0m || claimed10Base + claimed10Tax != claimed10Gross)
            {
                var tax10Result = TaxCalculator.CalculateInclusive(claimed10Gross, 0.10m, context.RoundingMode, false);
                // A claimed tax strictly between 0 and the gross is kept, and the base becomes the
                // remainder. For example, gross 1100 with tax 100 gives base 1000. Only a missing
                // or impossible tax takes TaxCalculator's figure.
                claimed10Tax = claimed10Tax > 0m && claimed10Tax < claimed10Gross ? claimed10Tax : tax10Result.TaxAmount;
                claimed10Base = claimed10Gross - claimed10Tax;
            }

            // Same rule as the 10% side, but with the reduced rate and the reduced flag passed to
            // TaxCalculator.
            if (claimed8Base <= 0m || claimed8Tax <= 0m || claimed8Base + claimed8Tax != claimed8Gross)
            {
                var tax8Result = TaxCalculator.CalculateInclusive(claimed8Gross, 0.08m, context.RoundingMode, true);
                claimed8Tax = claimed8Tax > 0m && claimed8Tax < claimed8Gross ? claimed8Tax : tax8Result.TaxAmount;
                claimed8Base = claimed8Gross - claimed8Tax;
            }

            // Uses the same rate tests as the aggregation above, so items are classified the same
            // way in both places.
            var hasStd10 = rawItems.Any(i => !i.IsReducedTaxRate && Math.Abs(i.TaxRate - 0.10m) < 0.005m);
            var hasRed8 = rawItems.Any(i => i.IsReducedTaxRate || Math.Abs(i.TaxRate - 0.08m) < 0.005m);

            // If the items do not cover both rates, they are replaced by exactly two summary lines
            // holding the reconciled gross amounts. Result items then always agree with the split.
            if (!hasStd10 || !hasRed8)
            {
                rawItems = new List<ExtractedLineItem>(2)
                {
                    new ExtractedLineItem(summary + " (標準10%対象)", claimed10Gross, 0.10m, false),
                    new ExtractedLineItem(summary + " (軽減8%対象)", claimed8Gross, 0.08m, true)
                };
            }
        }
        else
        {
            // && binds tighter than ||, so the item test is "at least one item and all items
            // reduced". A positive 8% gross also marks the receipt reduced, which puts the whole
            // total at 8% when no 10% gross was found.
            var hasAnyReducedFlag = isReduced || claimed8Gross > 0m || rawItems.Count > 0 && rawItems.All(i => i.IsReducedTaxRate);
            // With no usable items, a single line for the full total is made at the chosen rate.
            if (rawItems.Count == 0)
            {
                rawItems.Add(new ExtractedLineItem(summary, totalAmt, hasAnyReducedFlag ? 0.08m : 0.10m, hasAnyReducedFlag));
            }

            // This tax is computed on the whole total, because a single-rate receipt has no second
            // bucket.
            var calc = TaxCalculator.CalculateInclusive(totalAmt, hasAnyReducedFlag ? 0.08m : 0.10m, context.RoundingMode, hasAnyReducedFlag);
            if (hasAnyReducedFlag)
            {
                // The claimed 8% tax is kept only when it and the claimed base add up exactly to
                // the total. For example, total 1080 with base 1000 and tax 80 keeps 80. The other
                // rate's figures are then zeroed so the output never mixes rates.
                claimed8Tax = claimed8Tax > 0m && claimed8Base + claimed8Tax == totalAmt ? claimed8Tax : calc.TaxAmount;
                claimed8Base = totalAmt - claimed8Tax;
                claimed10Tax = 0m; claimed10Base = 0m;
            }
            else
            {
                claimed10Tax = claimed10Tax > 0m && claimed10Base + claimed10Tax == totalAmt ? claimed10Tax : calc.TaxAmount;
                claimed10Base = totalAmt - claimed10Tax;
                claimed8Tax = 0m; claimed8Base = 0m;
            }
        }

        // Each box takes the model's coordinates, and any missing or non-numeric coordinate falls
        // back to that same default layout.
        var bboxes = new List<BoundingBoxRect>();
        if (root.TryGetProperty("boundingBoxes", out var bbEl) && bbEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var bb in bbEl.EnumerateArray())
            {
                var fieldKey = bb.TryGetProperty("fieldKey", out var fk) ? fk.GetString() ?? "Unknown" : "Unknown";
                // The defaults 36, 40, 420 and 28 match the first sample box in the prompt.
                var x = bb.TryGetProperty("x", out var xEl) && xEl.TryGetDouble(out var xVal) ? xVal : 36.0;
                var y = bb.TryGetProperty("y", out var yEl) && yEl.TryGetDouble(out var yVal) ? yVal : 40.0;
                var w = bb.TryGetProperty("width", out var wEl) && wEl.TryGetDouble(out var wVal) ? wVal : 420.0;
                var h = bb.TryGetProperty("height", out var hEl) && hEl.TryGetDouble(out var hVal) ? hVal : 28.0;

                bboxes.Add(new BoundingBoxRect(fieldKey, x, y, w, h, 0));
            }
        }

        // A missing or empty array is replaced by four fixed boxes that mirror the prompt's sample
        // layout, so callers always get one box per key field.
        if (bboxes.Count == 0)
        {
            bboxes = new List<BoundingBoxRect>
            {
                new BoundingBoxRect("VendorName", 36.0, 40.0, 420.0, 28.0, 0),
                new BoundingBoxRect("TransactionDate", 36.0, 78.0, 420.0, 28.0, 0),
                new BoundingBoxRect("InvoiceNumber", 36.0, 116.0, 420.0, 28.0, 0),
                new BoundingBoxRect("TotalAmount", 36.0, 192.0, 420.0, 28.0, 0)
            };
        }

        // The constructor is positional, so the argument order here must match
        // ReceiptExtractionResult's parameter order exactly. Swapping base and tax would still
        // compile.
        return new ReceiptExtractionResult(
            this.EngineName,
            txnDate,
            vendor,
            summary,
            totalAmt,
            claimed10Base,
            claimed10Tax,
            claimed8Base,
            claimed8Tax,
            invoiceNumber,
            confidence,
            rawItems,
            bboxes,
            tokensIn,
            tokensOut,
            thinkingTokens,
            suggestedDebit,
            suggestedCredit
        );
    }

    /// <summary>
    /// Returns only a strictly positive value. 0, negative numbers, strings and missing properties
    /// all give 0.
    /// </summary>
    private static decimal ReadDecimal(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var el) && el.TryGetDecimal(out var v) && v > 0m ? v : 0m;
    }

    /// <summary>
    /// Removes a surrounding markdown fence. For example, "```json\n{...}\n```" becomes "{...}". A
    /// bare "```" becomes empty, and ParseAiResult then treats that as "{}".
    /// </summary>
    private static string StripCodeFences(string input)
    {
        var t = input.Trim();
        // Only an opening fence triggers the stripping, so text that merely ends with backticks is
        // left alone.
        if (t.StartsWith("```", StringComparison.Ordinal))
        {
            var idx = t.IndexOf('\n');
            if (idx >= 0) t = t.Substring(idx + 1);
            // The closing fence is removed only after the opening line has been dropped, and only
            // when it is the last thing left.
            if (t.EndsWith("```", StringComparison.Ordinal)) t = t.Substring(0, t.Length - 3);
        }
        return t.Trim();
    }

    /// <summary>
    /// Checks connectivity and the key for a saved model configuration without sending a receipt.
    /// It returns a success flag, the elapsed milliseconds and a short message instead of throwing.
    /// </summary>
    public static async Task<(bool Success, long LatencyMs, string Message)> PingModelAsync(AiModelConfigItem model, CancellationToken cancellationToken = default)
    {
        var providerType = (model.ProviderType ?? "GEMINI").Trim().ToUpperInvariant();

        // One provider code is accepted at once with zero latency, before any key check or network
        // call.
        if (providerType == StringTable.Text178()) { return (true, 0, "RelayRTX approval flow active."); }
        // Checks the key like ExtractReceiptAsync does, so the uses of model.ApiKey below can rely
        // on it being non-empty for every type except OLLAMA.
        if (providerType != "OLLAMA" && string.IsNullOrWhiteSpace(model.ApiKey))
        {
            return (false, 0, "API Key is empty.");
        }

        // A short-lived client with a 10-second timeout is created and disposed for each ping,
        // separately from any extractor's client.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var sw = Stopwatch.StartNew();
        try
        {
            // For GEMINI, a GET on the model's metadata checks both the key and the model name in
            // a single call.
            if (providerType == "GEMINI")
            {
                var modelName = string.IsNullOrWhiteSpace(model.ModelName) ? "gemini-3.1-flash-lite-preview" : model.ModelName.Trim();
                var apiKeyEscaped = Uri.EscapeDataString(model.ApiKey.Trim());
                var url = $"https://generativelanguage.googleapis.com/v1beta/models/{modelName}?key={apiKeyEscaped}";

                using var resNative = await client.GetAsync(url, cancellationToken);

                // A 404 on the default model name leads to a second check against the v1 model
                // list. The key can then still be confirmed even when that model is not listed
                // under v1beta.
                if (resNative.StatusCode == System.Net.HttpStatusCode.NotFound && string.Equals(modelName, "gemini-3.1-flash-lite-preview", StringComparison.OrdinalIgnoreCase))
                {
                    using var resV1 = await client.GetAsync($"https://generativelanguage.googleapis.com/v1/models?key={apiKeyEscaped}", cancellationToken);
                    sw.Stop();

                    if (resV1.IsSuccessStatusCode)
                    {
                        // Math.Max(1, ...) keeps a success from ever reporting 0 ms, a value that
                        // otherwise appears only on the early-return paths.
                        return (true, Math.Max(1, sw.ElapsedMilliseconds), $"Success: {Math.Max(1, sw.ElapsedMilliseconds)}ms");
                    }

                    var codeV1 = (int)resV1.StatusCode;
                    // The Gemini branch treats 400 as a bad key as well as 401 and 403. The other
                    // branches count only 401 and 403 as key errors.
                    var msgV1 = (codeV1 == 400 || codeV1 == 401 || codeV1 == 403) ? $"Invalid API Key (HTTP {codeV1})" : $"HTTP Error {codeV1}";
                    return (false, sw.ElapsedMilliseconds, msgV1);
                }

                sw.Stop();

                if (resNative.IsSuccessStatusCode)
                {
                    return (true, Math.Max(1, sw.ElapsedMilliseconds), $"Success: {Math.Max(1, sw.ElapsedMilliseconds)}ms");
                }

                var code = (int)resNative.StatusCode;
                var msg = (code == 400 || code == 401 || code == 403) ? $"Invalid API Key (HTTP {code})" : $"HTTP Error {code}";
                return (false, sw.ElapsedMilliseconds, msg);
            }

            // Pings the local endpoint's model list with the same key and version headers that
            // RequestLocalGemmaAsync sends.
            if (providerType == "LOCALGEMMA")
            {
                var localUrl = (string.IsNullOrWhiteSpace(model.EndpointUrl) ? StringTable.Text135() : model.EndpointUrl.Trim()).TrimEnd('/') + "/models";
                using var localRequest = new HttpRequestMessage(HttpMethod.Get, localUrl);
                // The key is known to be non-empty here, because LOCALGEMMA is not OLLAMA and the
                // empty-key case has already returned.
                localRequest.Headers.Add("x-api-key", model.ApiKey.Trim());
                localRequest.Headers.Add("anthropic-version", "2023-06-01");

                using var localResponse = await client.SendAsync(localRequest, cancellationToken);
                sw.Stop();

                if (localResponse.IsSuccessStatusCode)
                {
                    return (true, Math.Max(1, sw.ElapsedMilliseconds), $"Success: {Math.Max(1, sw.ElapsedMilliseconds)}ms");
                }

                var localCode = (int)localResponse.StatusCode;
                var localMsg = (localCode == 401 || localCode == 403) ? $"Invalid API Key (HTTP {localCode})" : $"HTTP Error {localCode}";
                return (false, sw.ElapsedMilliseconds, localMsg);
            }

            // Unlike RequestOllamaOrOpenAIAsync, this applies no loopback fallback when the
            // provider default is empty, so the URL is then just "/models".
            var rawEndpoint = string.IsNullOrWhiteSpace(model.EndpointUrl)
                ? AiModelConfigItem.GetDefaultEndpointForProvider(providerType)
                : model.EndpointUrl.Trim();

            // A GET on /models is used as a cheap request that still goes through authentication.
            var modelsUrl = rawEndpoint.TrimEnd('/') + "/models";
            using var request = new HttpRequestMessage(HttpMethod.Get, modelsUrl);
            if (!string.IsNullOrWhiteSpace(model.ApiKey))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", model.ApiKey.Trim());
            }

            using var response = await client.SendAsync(request, cancellationToken);
            sw.Stop();

            if (response.IsSuccessStatusCode)
            {
                return (true, Math.Max(1, sw.ElapsedMilliseconds), $"Success: {Math.Max(1, sw.ElapsedMilliseconds)}ms");
            }
            else
            {
                var code = (int)response.StatusCode;
                var msg = (code == 401 || code == 403) ? $"Invalid API Key (HTTP {code})" : $"HTTP Error {code}";
                return (false, sw.ElapsedMilliseconds, msg);
            }
        }
        catch (TaskCanceledException)
        {
            // TaskCanceledException covers both the 10-second client timeout and a cancelled
            // token, so both are reported as "Timeout".
            sw.Stop();
            return (false, sw.ElapsedMilliseconds, "Timeout");
        }
        catch
        {
            // Every other exception, including DNS failures and malformed URLs, is reported as
            // "Connection Refused", whatever its actual cause.
            sw.Stop();
            return (false, sw.ElapsedMilliseconds, "Connection Refused");
        }
    }
}
