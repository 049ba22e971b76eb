/*
 * Computes consumption tax and checks invoice registration numbers. The split and add methods
 * round tax through one shared helper and tag the rate for display. The tax-class helpers rewrite
 * the trailing suffix of purchase classes from the transaction date. Registration checks run in a
 * fixed chain: NormalizeTNumber, IsValidTNumberFormat, today's unit-of-work cache, then the
 * registry Web-API, with FromRegistryEntry judging the fetched or cached row against the
 * transaction date. Only successful API replies are written to the cache, so failures retry on the
 * next call.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AiAccounting.Core.Domain;

namespace AiAccounting.Core.Accounting;

/// <summary>
/// 消費税計算 (税込・税抜の分解と端数処理)、インボイス制度の税区分変換 (経過措置 80% / 50% / 控除不可)、
/// 登録番号 (T＋13桁) の正規化・チェックディジット検証と国税庁インボイス Web-API 照会。
/// </summary>
public static class TaxCalculator
{
    /// <summary>Base address of the NTA invoice registry Web-API; overridden by AIACCOUNTING_NTA_WEBAPI_URL.</summary>
    public const string DefaultNtaWebApiBaseUrl = "https://web-api.invoice-kohyo.nta.go.jp";

    /// <summary>
    /// One shared client serves every registry request; its 10-second timeout surfaces as
    /// TaskCanceledException, which the lookup turns into a format-only result.
    /// </summary>
    private static readonly HttpClient NtaHttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Must hold exactly the strings ResolveQualificationSuffix returns, so re-converting a class
    /// replaces its suffix instead of stacking a second one.
    /// </summary>
    private static readonly string[] QualificationSuffixes = { "適格", "区分80%", "区分50%", "控不" };

    /// <summary>税込金額から本体と消費税を分解する。例: 1,080 円 (8%, 切捨て) → 本体 1,000 / 税 80。</summary>
    public static TaxCalculationResult CalculateInclusive(decimal totalAmount, decimal taxRate, TaxRoundingMode roundingMode, bool isReducedTaxRate)
    {
        // Backs the tax out of a gross amount: 1,000 yen at 10% gives 90.909…, so Floor keeps 90
        // (body 910) while Round and Ceil give 91 (body 909); the body absorbs the rounding.
        var tax = ApplyRounding(totalAmount * taxRate / (1m + taxRate), roundingMode);
        return new TaxCalculationResult(totalAmount, totalAmount - tax, tax, RateTag(taxRate, isReducedTaxRate));
    }

    /// <summary>税抜金額に消費税を加算する。例: 1,000 円 (10%) → 税 100 / 合計 1,100。</summary>
    public static TaxCalculationResult CalculateExclusive(decimal amount, decimal taxRate, TaxRoundingMode roundingMode, bool isReducedTaxRate)
    {
        var tax = ApplyRounding(amount * taxRate, roundingMode);
        return new TaxCalculationResult(amount + tax, amount, tax, RateTag(taxRate, isReducedTaxRate));
    }

    /// <summary>
    /// Any value other than Round or Ceil, including undefined casts, falls to Floor; Math.Floor
    /// moves negative amounts away from zero, so a -90.9 refund tax becomes -91.
    /// </summary>
    private static decimal ApplyRounding(decimal value, TaxRoundingMode roundingMode) => roundingMode switch
    {
        TaxRoundingMode.Round => Math.Round(value, 0, MidpointRounding.AwayFromZero),
        TaxRoundingMode.Ceil => Math.Ceiling(value),
        _ => Math.Floor(value)
    };

    /// <summary>
    /// Formats the rate as a trimmed percent: 0.08 becomes "8%", or "8%軽" when flagged reduced;
    /// 0.10 becomes "10%" because the "0.##" pattern drops trailing zeros.
    /// </summary>
    private static string RateTag(decimal taxRate, bool isReducedTaxRate)
    {
        var percent = (taxRate * 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%";
        return isReducedTaxRate ? percent + "軽" : percent;
    }

    /// <summary>
    /// 適格請求書なら「適格」。非適格は取引日で経過措置を判定: 2026-09-30 まで「区分80%」、2029-09-30 まで
    /// 「区分50%」、以降「控不」。インボイス制度開始 (2023-10-01) 前の取引は全額控除のため「適格」。
    /// </summary>
    public static string ResolveQualificationSuffix(DateTime transactionDate, bool isQualifiedInvoice)
    {
        // Each bound is the first day of the next period and is compared on the date only, so
        // 2026-09-30 still yields 区分80% and 2026-10-01 yields 区分50%.
        if (isQualifiedInvoice || transactionDate.Date < new DateTime(2023, 10, 1)) return "適格";
        if (transactionDate.Date < new DateTime(2026, 10, 1)) return "区分80%";
        if (transactionDate.Date < new DateTime(2029, 10, 1)) return "区分50%";
        return "控不";
    }

    /// <summary>
    /// 仕入税区分 (課対仕入…) の末尾の適格区分を付け替える。例: 課対仕入込10%適格 (非適格, 2025 年) →
    /// 課対仕入込10%区分80%。売上・非課税・対象外などはそのまま返す。
    /// </summary>
    public static string ConvertTaxClassForQualification(string baseTaxClass, bool isQualifiedInvoice, DateTime transactionDate)
    {
        // Null gives an empty string, but whitespace-only input comes back untrimmed; anything
        // else is trimmed before the prefix test.
        if (string.IsNullOrWhiteSpace(baseTaxClass)) return baseTaxClass ?? string.Empty;
        var tc = baseTaxClass.Trim();
        if (!tc.StartsWith("課対仕入", StringComparison.Ordinal)) return tc;

        // Strips at most one known suffix, and a purchase class with none simply gains one;
        // 課対仕入込10%区分50% on a qualified invoice becomes 課対仕入込10%適格.
        foreach (var suffix in QualificationSuffixes)
        {
            if (tc.EndsWith(suffix, StringComparison.Ordinal))
            {
                tc = tc[..^suffix.Length];
                break;
            }
        }
        return tc + ResolveQualificationSuffix(transactionDate, isQualifiedInvoice);
    }

    /// <summary>経過措置 (区分80% / 区分50%) の税区分かどうか。</summary>
    public static bool IsNonQualifiedTransitionTaxClass(string? taxClass)
    {
        // Matches the transition markers anywhere in the string, so 適格 and 控不 classes and blank
        // input all give false.
        return !string.IsNullOrWhiteSpace(taxClass)
            && (taxClass.Contains("区分80%", StringComparison.Ordinal) || taxClass.Contains("区分50%", StringComparison.Ordinal));
    }

    /// <summary>
    /// 全角英数字・空白・ハイフンを除いて「T＋13桁」に揃える。数字 13 桁だけなら T を補う。空入力は空文字。
    /// </summary>
    public static string NormalizeTNumber(string? invoiceNumber)
    {
        if (string.IsNullOrWhiteSpace(invoiceNumber)) return string.Empty;
        var sb = new StringBuilder();
        // FormKC folds full-width letters and digits to ASCII before filtering; dashes, the
        // long-vowel mark and whitespace are then dropped and letters uppercased, so "t
        // 1234-5678-9012-3" becomes "T1234567890123".
        foreach (var ch in invoiceNumber.Normalize(NormalizationForm.FormKC))
        {
            if (char.IsWhiteSpace(ch) || ch == '-' || ch == '‐' || ch == '−' || ch == 'ー') continue;
            sb.Append(char.ToUpperInvariant(ch));
        }
        var s = sb.ToString();
        return Regex.IsMatch(s, @"^\d{13}$") ? "T" + s : s;
    }

    /// <summary>
    /// 法人番号と同じ方式のチェックディジット: 先頭 1 桁 = 9 − (下位から数えた奇数桁×1・偶数桁×2 の和 mod 9)。
    /// </summary>
    public static bool IsValidTNumberFormat(string canonicalNumber)
    {
        // The check digit is the first of the 13 digits, and the loop walks the other twelve from
        // the last, weighting 1, 2, 1, 2…. For example, twelve 1s give 6×1 + 6×2 = 18 and 18 mod 9
        // = 0, so the check digit must be 9 (T9111111111111). A check digit of 0 can never pass.
        if (!Regex.IsMatch(canonicalNumber, @"^T\d{13}$")) return false;
        var digits = canonicalNumber.Substring(1);
        int sum = 0;
        for (int n = 1; n <= 12; n++)
        {
            int p = digits[13 - n] - '0';
            sum += p * (n % 2 == 1 ? 1 : 2);
        }
        return digits[0] - '0' == 9 - sum % 9;
    }

    /// <summary>
    /// 登録番号を検証する。形式・チェックディジット → 当日キャッシュ → 国税庁 Web-API (アプリケーション ID 設定時)
    /// の順に判定し、取引日時点で登録が有効か (登録日以後・取消日/失効日より前) を返す。ID 未設定や通信失敗時は
    /// 形式チェックのみで判定し、その旨を StatusMessage に記す。
    /// </summary>
    public static async Task<NtaInvoiceLookupResult> VerifyTNumberViaNtaWebApiAsync(string? invoiceNumber, DateTime? transactionDate, string? ntaWebApiAppId, IUnitOfWork unitOfWork, CancellationToken cancellationToken = default)
    {
        var canonical = NormalizeTNumber(invoiceNumber);
        if (string.IsNullOrEmpty(canonical))
        {
            return new NtaInvoiceLookupResult(false, false, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "登録番号なし: 適格請求書発行事業者番号が未記載です", false);
        }

        if (!IsValidTNumberFormat(canonical))
        {
            return new NtaInvoiceLookupResult(false, false, canonical, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "形式エラー: T＋13桁またはチェックディジットが不正です", false);
        }

        // The transaction date, or today when none is given, decides validity. Today's date string
        // is the cache key, so a cached row serves every transaction date checked on the same day.
        var onDate = (transactionDate ?? DateTime.Today).Date;
        var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // The cache holds registry facts rather than a verdict, so the same row is re-judged
        // against onDate on each hit.
        var cached = await unitOfWork.GetTodayNtaCacheAsync(canonical, today, cancellationToken);
        if (cached != null)
        {
            return FromRegistryEntry(canonical, cached, onDate, " (当日キャッシュ)", usedWebApi: false);
        }

        if (string.IsNullOrWhiteSpace(ntaWebApiAppId))
        {
            return new NtaInvoiceLookupResult(true, true, canonical, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "形式確認済: チェックディジット一致 (Web-API 未照会・アプリケーションID未設定)", false);
        }

        NtaInvoiceCacheEntry entry;
        try
        {
            var baseUrl = Environment.GetEnvironmentVariable("AIACCOUNTING_NTA_WEBAPI_URL");
            baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultNtaWebApiBaseUrl : baseUrl.Trim();
            // Only the application ID is escaped, because the canonical number already passed the
            // T-plus-13-digits check. The type and history values are sent unchanged on every
            // call.
            var url = $"{baseUrl.TrimEnd('/')}/1/num?id={Uri.EscapeDataString(ntaWebApiAppId.Trim())}&number={canonical}&type=21&history=0";
            using var response = await NtaHttpClient.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));

            entry = new NtaInvoiceCacheEntry { CanonicalNumber = canonical, CachedDate = today };
            // A missing, non-array or empty announcement list leaves FoundInRegistry false, and
            // that not-found row is cached too.
            if (doc.RootElement.TryGetProperty("announcement", out var list) && list.ValueKind == JsonValueKind.Array && list.GetArrayLength() > 0)
            {
                var latest = list.EnumerateArray().FirstOrDefault(a => ReadString(a, "latest") == "1");
                // FirstOrDefault yields an Undefined element when no entry has latest "1", so the
                // last array entry is used instead.
                if (latest.ValueKind != JsonValueKind.Object) latest = list[list.GetArrayLength() - 1];
                entry.FoundInRegistry = true;
                entry.RegisteredName = ReadString(latest, "name");
                entry.Address = ReadString(latest, "address");
                entry.RegistrationDate = ReadString(latest, "registrationDate");
                entry.DisposalDate = ReadString(latest, "disposalDate");
                entry.ExpireDate = ReadString(latest, "expireDate");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or NotSupportedException or UriFormatException)
        {
            // Cancellation by the caller propagates; timeouts and the other listed failures become
            // a format-only result and are not cached.
            if (cancellationToken.IsCancellationRequested) throw;
            return new NtaInvoiceLookupResult(true, true, canonical, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, $"形式確認済: チェックディジット一致 (Web-API 照会失敗: {ex.Message})", false);
        }

        await unitOfWork.UpsertTodayNtaCacheAsync(entry, cancellationToken);
        return FromRegistryEntry(canonical, entry, onDate, string.Empty, usedWebApi: true);
    }

    private static string ReadString(JsonElement element, string name)
    {
        // Non-string JSON values such as numbers or null read as empty, which TryParseDate then
        // treats as no date.
        return element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;
    }

    private static NtaInvoiceLookupResult FromRegistryEntry(string canonical, NtaInvoiceCacheEntry entry, DateTime onDate, string sourceNote, bool usedWebApi)
    {
        string message;
        bool active = false;
        // Checks run in the order not found, before registration, cancelled, expired, and the
        // first match wins. A date that is blank or not in yyyy-MM-dd form is skipped and so
        // imposes no limit. A transaction on the registration date is active; one on the disposal
        // or expiry date is not.
        if (!entry.FoundInRegistry)
        {
            message = "未登録: 国税庁公表システムに該当する登録番号がありません" + sourceNote;
        }
        else if (TryParseDate(entry.RegistrationDate, out var reg) && onDate < reg)
        {
            message = $"登録前: 登録日 {entry.RegistrationDate} より前の取引です" + sourceNote;
        }
        else if (TryParseDate(entry.DisposalDate, out var disposal) && onDate >= disposal)
        {
            message = $"登録取消: {entry.DisposalDate} 付で取り消されています" + sourceNote;
        }
        else if (TryParseDate(entry.ExpireDate, out var expire) && onDate >= expire)
        {
            message = $"登録失効: {entry.ExpireDate} 付で失効しています" + sourceNote;
        }
        else
        {
            active = true;
            message = $"✓ 国税庁登録確認済: {entry.RegisteredName}" + sourceNote;
        }

        return new NtaInvoiceLookupResult(true, active, canonical, entry.RegisteredName, entry.Address, entry.RegistrationDate, entry.DisposalDate, entry.ExpireDate, message, usedWebApi);
    }

    private static bool TryParseDate(string? text, out DateTime date)
    {
        return DateTime.TryParseExact(text?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }
}
