/*
 * Reads a Japanese receipt out of OCR text blocks into a ReceiptExtractionResult.
 * ParseFromOcrBlocks groups the blocks into lines and joins them into one text. From that text it
 * takes the vendor and summary lines, plus the date, invoice T number and grand total through the
 * public Extract methods. It then splits the total into 10% and 8% base and tax amounts. When both
 * rate markers appear, the split comes from rate lines through TryDecomposeMixedRates; otherwise
 * TaxCalculator.CalculateInclusive applies a single rate.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AiAccounting.Core.Accounting;
using AiAccounting.Core.Domain;
using AiAccounting.SmartEngine.Ocr;
using AiAccounting.SmartEngine.Layout;

namespace AiAccounting.SmartEngine.Parsers;

public static partial class JapaneseReceiptParser
{
    [GeneratedRegex(@"T\s*([0-9OIl]{13})", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex TNumberRegex();

    [GeneratedRegex(@"(?<year>20\d{2})\s*[年/\-\.]\s*(?<month>\d{1,2})\s*[月/\-\.]\s*(?<day>\d{1,2})", RegexOptions.Compiled)]
    private static partial Regex GregorianDateRegex();

    /// <summary>
    /// Prefix is 令和 or R (r as well, under IgnoreCase) with a one- or two-digit era year;
    /// ExtractTransactionDate adds 2018, so R6/5/1 becomes 2024-05-01.
    /// </summary>
    [GeneratedRegex(@"(?:令和|R)\s*(?<ryear>\d{1,2})\s*[年/\-\.]\s*(?<month>\d{1,2})\s*[月/\-\.]\s*(?<day>\d{1,2})", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex ReiwaDateRegex();

    /// <summary>
    /// TOTAL counts only when not preceded by SUB, "SUB " or "SUB-". The amount is the first run of
    /// digits and commas after the keyword, skipping other characters and an optional yen sign.
    /// </summary>
    [GeneratedRegex(@"(?:合計|領収金額|税込合計|ご請求額|(?<!SUB[ -]?)TOTAL)[^\d¥￥]*[¥￥]?\s*(?<amount>[\d,]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex ExplicitTotalRegex();

    [GeneratedRegex(@"[¥￥]\s*(?<amount>[\d,]+)|(?<amount2>[\d,]+)\s*円", RegexOptions.Compiled)]
    private static partial Regex CurrencyAmountRegex();

    public static ReceiptExtractionResult ParseFromOcrBlocks(
        string engineName,
        IReadOnlyList<OcrTextBlock> blocks,
        TaxRoundingMode roundingMode = TaxRoundingMode.FloorDiscount)
    {
        var lines = ReceiptLayoutAnalyzer.GroupLinesByVerticalCoordinate(blocks, 12.0);
        var concatenated = string.Join("\n", lines);

        // Vendor is the first line holding neither 領収書 nor 税込 and no date in either form, with a
        // fixed placeholder when none qualifies.
        var merchantHeader = lines.FirstOrDefault(l =>
            !l.Contains("領収書") && !l.Contains("税込") &&
            !GregorianDateRegex().IsMatch(l) && !ReiwaDateRegex().IsMatch(l)) ?? "不明";

        var date = ExtractTransactionDate(concatenated);
        var tNumber = ExtractTNumber(concatenated);
        var grandTotal = ExtractTotalAmount(concatenated);

        // Any 8%, 軽減税率 or ※ marker anywhere in the text sets the reduced flag; without a
        // standard-rate marker the single-rate branch below treats the whole total as 8%.
        var containsReduced = concatenated.Contains("8%") || concatenated.Contains("軽減税率") || concatenated.Contains("※");
        var containsStandard = concatenated.Contains("10%") || concatenated.Contains("標準税率");

        decimal stdB = 0m, stdT = 0m, redB = 0m, redT = 0m;

        // Summary applies the same filter from the second line on, so it can equal the vendor: for
        // lines 領収書, ABC Store, Lunch both pick ABC Store.
        var primaryDescription = lines.Skip(1).FirstOrDefault(l =>
            !l.Contains("領収書") && !l.Contains("税込") &&
            !GregorianDateRegex().IsMatch(l) && !ReiwaDateRegex().IsMatch(l)) ?? "取引先支払い";

        var extractedItems = new List<ExtractedLineItem>();

        // A split by rate is tried only when both markers appear; if it fails, the standard-rate
        // branch handles the receipt.
        if (containsReduced && containsStandard && TryDecomposeMixedRates(lines, grandTotal, roundingMode, out stdB, out stdT, out redB, out redT))
        {
            var subtotalStd = stdB + stdT;
            var subtotalRed = redB + redT;

            // A zero total, as when ExtractTotalAmount found nothing, becomes the sum of the two
            // gross subtotals.
            if (grandTotal <= 0m) grandTotal = subtotalStd + subtotalRed;

            extractedItems.Add(new ExtractedLineItem($"{primaryDescription} (標準10%)", subtotalStd, 0.10m, false));
            extractedItems.Add(new ExtractedLineItem($"{primaryDescription} (軽減8%)", subtotalRed, 0.08m, true));
        }
        else if (containsReduced && !containsStandard)
        {
            var taxResult = TaxCalculator.CalculateInclusive(grandTotal, 0.08m, roundingMode, true);
            redB = taxResult.TaxExcludedAmount;
            redT = taxResult.TaxAmount;
            extractedItems.Add(new ExtractedLineItem(primaryDescription, grandTotal, 0.08m, true));
        }
        else
        {
            var taxResult = TaxCalculator.CalculateInclusive(grandTotal, 0.10m, roundingMode, false);
            stdB = taxResult.TaxExcludedAmount;
            stdT = taxResult.TaxAmount;
            extractedItems.Add(new ExtractedLineItem(primaryDescription, grandTotal, 0.10m, false));
        }

        var avgConfidence = blocks.Count > 0
            ? Math.Round(blocks.Average(b => b.Confidence), 2)
            : 0.90m;

        var boxes = blocks.Select(b => b.BoundingBox).ToList();

        return new ReceiptExtractionResult(
            EngineUsed: engineName,
            TransactionDate: date,
            VendorName: merchantHeader.Trim(),
            Summary: primaryDescription.Trim(),
            TotalAmount: grandTotal,
            Tax10BaseAmount: stdB,
            Tax10TaxAmount: stdT,
            Tax8BaseAmount: redB,
            Tax8TaxAmount: redT,
            InvoiceNumber: tNumber,
            OcrConfidence: avgConfidence,
            Items: extractedItems,
            BoundingBoxes: boxes
        );
    }

    /// <summary>
    /// Returns null without a match; otherwise O/o become 0 and I/i/l/L become 1, so "T
    /// l23456789O123" gives T1234567890123.
    /// </summary>
    public static string? ExtractTNumber(string text)
    {
        var match = TNumberRegex().Match(text);
        if (!match.Success) return null;

        var digits = match.Groups[1].Value.Replace('O', '0')
            .Replace('o', '0')
            .Replace('I', '1')
            .Replace('i', '1')
            .Replace('l', '1')
            .Replace('L', '1');
        return "T" + digits;
    }

    /// <summary>
    /// Gregorian dates are sought before Reiwa ones across the whole text, so a Gregorian date wins
    /// even when it appears later. Each candidate is rebuilt as year-month-day and parsed, so an
    /// impossible day such as 2024/2/30 falls through to the next form. With nothing valid,
    /// DateTime.Today is returned.
    /// </summary>
    public static DateTime ExtractTransactionDate(string text)
    {
        var gMatch = GregorianDateRegex().Match(text);
        if (gMatch.Success &&
            int.TryParse(gMatch.Groups["year"].Value, out var gYear) &&
            int.TryParse(gMatch.Groups["month"].Value, out var gMonth) &&
            int.TryParse(gMatch.Groups["day"].Value, out var gDay))
        {
            var parsedG = $"{gYear}-{gMonth}-{gDay}";
            if (DateTime.TryParse(parsedG, CultureInfo.InvariantCulture, DateTimeStyles.None, out var gRes)) return gRes;
        }

        var rMatch = ReiwaDateRegex().Match(text);
        if (rMatch.Success &&
            int.TryParse(rMatch.Groups["ryear"].Value, out var rYear) &&
            int.TryParse(rMatch.Groups["month"].Value, out var rMonth) &&
            int.TryParse(rMatch.Groups["day"].Value, out var rDay))
        {
            var gregorianYear = 2018 + rYear;
            var parsedR = $"{gregorianYear}-{rMonth}-{rDay}";
            if (DateTime.TryParse(parsedR, CultureInfo.InvariantCulture, DateTimeStyles.None, out var rRes)) return rRes;
        }

        return DateTime.Today;
    }

    /// <summary>
    /// Only the first keyword match is used, and if it yields no number the largest yen-prefixed or
    /// 円-suffixed amount is taken instead: "¥900 ¥90 990円" gives 990. Returns 0 when nothing
    /// parses.
    /// </summary>
    public static decimal ExtractTotalAmount(string text)
    {
        var explicitMatch = ExplicitTotalRegex().Match(text);
        if (explicitMatch.Success)
        {
            var raw = explicitMatch.Groups["amount"].Value.Replace(",", "");
            if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var explicitVal))
            {
                return explicitVal;
            }
        }

        var currencyMatches = CurrencyAmountRegex().Matches(text);
        var maxAmount = 0m;
        foreach (Match m in currencyMatches)
        {
            var raw = m.Groups["amount"].Success ? m.Groups["amount"].Value : m.Groups["amount2"].Value;
            raw = raw.Replace(",", "");
            if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var val))
            {
                if (val > maxAmount) maxAmount = val;
            }
        }

        return maxAmount > 0m ? maxAmount : 0m;
    }

    /// <summary>
    /// Returns true only when both rates end with a positive gross. The out values hold whatever
    /// split was found, even when it returns false.
    /// </summary>
    private static bool TryDecomposeMixedRates(
        IReadOnlyList<string> lines,
        decimal grandTotal,
        TaxRoundingMode roundingMode,
        out decimal stdB,
        out decimal stdT,
        out decimal redB,
        out decimal redT)
    {
        stdB = redB = stdT = redT = 0m;

        decimal stdGross = 0m;
        decimal redGross = 0m;

        foreach (var line in lines)
        {
            // Named rates become percentages so one test covers both forms; a line carrying both
            // 10% and 8% counts for neither rate and is skipped.
            var normalized = line.Replace("標準税率", "10%").Replace("軽減税率", "8%");
            var isStdLine = normalized.Contains("10%") && !normalized.Contains("8%");
            var isRedLine = (normalized.Contains("8%") || normalized.Contains("※")) && !normalized.Contains("10%");

            if (!isStdLine && !isRedLine) continue;

            // Rate text is stripped first so the 10 or 8 of a percentage is not read as an amount;
            // zero values are also dropped.
            var sanitized = Regex.Replace(normalized, @"(0%|10%|8%|標準税率|軽減税率)", "");
            var localAmounts = new List<decimal>();
            foreach (Match m in Regex.Matches(sanitized, @"(?:[¥￥]\s*)?([\d,]+)"))
            {
                var raw = m.Groups[1].Value.Replace(",", "");
                if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var val) && val > 0)
                {
                    localAmounts.Add(val);
                }
            }

            // Only the first three amounts are tested, and a later line that passes overwrites an
            // earlier one for the same rate. Lines with one amount, or with three or more that do
            // not sum, add nothing.
            if (localAmounts.Count >= 3 && (localAmounts[0] + localAmounts[1] == localAmounts[2]))
            {
                // Fully explicit breakdown line (税抜 + 税額 = 税込)
                if (isStdLine) { stdB = localAmounts[0]; stdT = localAmounts[1]; stdGross = localAmounts[2]; }
                else { redB = localAmounts[0]; redT = localAmounts[1]; redGross = localAmounts[2]; }
            }
            else if (localAmounts.Count == 2)
            {
                var maxVal = Math.Max(localAmounts[0], localAmounts[1]);
                var minVal = Math.Min(localAmounts[0], localAmounts[1]);

                // A two-amount line is used only while that rate has no gross yet, so the first
                // such line wins.
                if (isStdLine && stdGross <= 0m)
                {
                    // If the smaller amount is nearer the floor of 10% of the larger one than the
                    // floor of the tax inside it, the line reads as base plus tax (1000 / 100 gives
                    // gross 1100). Otherwise it reads as gross and tax (1100 / 100 gives base 1000).
                    if (Math.Abs(Math.Floor(maxVal * 0.10m) - minVal) < Math.Abs(Math.Floor(maxVal * 0.10m / 1.10m) - minVal))
                    {
                        stdB = maxVal; stdT = minVal; stdGross = maxVal + minVal;
                    }
                    else
                    {
                        stdGross = maxVal; stdT = minVal; stdB = maxVal - minVal;
                    }
                }
                else if (isRedLine && redGross <= 0m)
                {
                    // Same test at 8%: 1080 and 80 give floor(86.4) = 86, off by 6, against
                    // floor(80) = 80, off by 0, so 1080 is the gross and the base is 1000. A tie
                    // also reads as gross.
                    if (Math.Abs(Math.Floor(maxVal * 0.08m) - minVal) < Math.Abs(Math.Floor(maxVal * 0.08m / 1.08m) - minVal))
                    {
                        redB = maxVal; redT = minVal; redGross = maxVal + minVal;
                    }
                    else
                    {
                        redGross = maxVal; redT = minVal; redB = maxVal - minVal;
                    }
                }
            }
        }

        // When only one rate was found and the total exceeds it, the rest goes to the other rate:
        // a total of 2180 with an 8% gross of 1080 leaves 1100, split at 10%.
        if (redGross > 0m && stdGross <= 0m && grandTotal > redGross)
        {
            stdGross = grandTotal - redGross;
            var remainderSplit = TaxCalculator.CalculateInclusive(stdGross, 0.10m, roundingMode, false);
            stdB = remainderSplit.TaxExcludedAmount;
            stdT = remainderSplit.TaxAmount;
        }
        else if (stdGross > 0m && redGross <= 0m && grandTotal > stdGross)
        {
            redGross = grandTotal - stdGross;
            var remainderSplit = TaxCalculator.CalculateInclusive(redGross, 0.08m, roundingMode, true);
            redB = remainderSplit.TaxExcludedAmount;
            redT = remainderSplit.TaxAmount;
        }

        return stdGross > 0m && redGross > 0m;
    }
}
