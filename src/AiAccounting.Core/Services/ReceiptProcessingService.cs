/*
 * Turns an uploaded receipt image into a saved receipt and a journal entry. The stages are: AI
 * extraction, guided by the client's active account names and rule hints; a period-lock check on
 * the extracted date; hashing and encrypted storage of the file; a registration-number lookup
 * through TaxCalculator; a split of the total into 10% and reduced 8% parts; rule matching; and a
 * two- or three-line journal entry. The entry is then checked for balance and given a confidence
 * score, and everything is committed with one SaveChangesAsync. ReprocessExistingReceiptAsync runs
 * the same stages on the stored attachment and replaces the receipt's existing entry. The
 * remaining public methods are thin wrappers over the unit of work or file storage, and the write
 * wrappers save straight away.
 */
using System.IO;
using System.Security.Cryptography;
using AiAccounting.Core.Accounting;
using AiAccounting.Core.Confidence;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Exports;
using AiAccounting.Core.Rules;

namespace AiAccounting.Core.Services;

/// <summary>
/// 証憑処理サービス：
/// AI抽出 → 3階層ルールマッチング → 消費税計算 ＋ 国税庁インボイスAPI検証 → 仕訳生成 → 信頼度採点 ＋ 封開管理。
/// </summary>
public class ReceiptProcessingService
{
    /// <summary>
    /// Every method goes through this unit of work, and the write paths call SaveChangesAsync after
    /// their repository calls to make those changes persistent.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    private readonly IReceiptExtractor _extractor;
    private readonly IFileStorageService _fileStorage;
    /// <summary>
    /// One matcher instance is reused for every receipt this service processes.
    /// </summary>
    private readonly RuleMatcher _ruleMatcher;

    public ReceiptProcessingService(IUnitOfWork unitOfWork, IReceiptExtractor extractor, IFileStorageService fileStorage, RuleMatcher? ruleMatcher = null)
    {
        _unitOfWork = unitOfWork;
        _extractor = extractor;
        _fileStorage = fileStorage;
        // Callers may omit the matcher, in which case a default RuleMatcher is built here.
        _ruleMatcher = ruleMatcher ?? new RuleMatcher();
    }

    /// <summary>
    /// アップロードされた証憑を会計パイプラインで処理し、データベースへ永続化する。
    /// </summary>
    public async Task<ProcessedReceiptBundle> ProcessAndSaveReceiptAsync(ClientCompany client, Stream imageStream, string fileName, CancellationToken cancellationToken = default)
    {
        // System settings are read at the start of each call. They supply the NTA app id, the
        // fallback category, the description template and the summary length limit.
        var sysSettings = DesktopAppSystemSettings.LoadOrDefault();
        var clientAccounts = await _unitOfWork.GetAccountsByClientAsync(client.Id, cancellationToken);
        var customRules = await _unitOfWork.GetRulesByClientAsync(client.Id, cancellationToken);

        // AIプロンプト注入用の白リストとルールヒントを構築
        var accountWhitelist = clientAccounts.Where(a => a.IsActive && !string.IsNullOrWhiteSpace(a.Name)).Select(a => a.Name).Distinct().ToList();
        var ruleHints = BuildRuleHintsForPrompt(customRules);

        // The client's tax system and rounding mode travel with the whitelist and hints, so the
        // extractor sees the same policy the later tax step uses.
        var clientContext = new ClientCompanyContext(
            client.Id,
            client.Name,
            client.TaxSystem,
            client.RoundingMode,
            accountWhitelist,
            ruleHints);

        // AIによる証憑抽出
        var extraction = await _extractor.ExtractReceiptAsync(imageStream, fileName, clientContext, cancellationToken);

        // 封開（ロック）チェック
        if (client.IsPeriodLocked(extraction.TransactionDate))
        {
            // The lock check needs the extracted date, so it can only run after extraction. It
            // throws before the file is stored, any rule is updated or anything is saved.
            throw new InvalidOperationException($"期间 {extraction.TransactionDate:yyyy-MM} 已处于封账锁定状态，禁止新增或修改凭证。");
        }

        // The hash stays an empty string when the stream cannot seek, and the receipt is still
        // stored.
        string fileHashHex = string.Empty;
        if (imageStream.CanSeek)
        {
            // The extractor has already read the stream, so it is rewound to hash the full file
            // content.
            imageStream.Position = 0;
            var hashBytes = SHA256.HashData(imageStream);
            // SHA-256 gives 32 bytes, which become 64 lowercase hex characters.
            fileHashHex = Convert.ToHexString(hashBytes).ToLowerInvariant();
            // The stream is rewound again so the storage call encrypts the whole file rather than
            // nothing.
            imageStream.Position = 0;
        }

        // The returned path becomes Receipt.FilePath, which LoadReceiptAttachmentBytesAsync later
        // opens and decrypts.
        var storedPath = await _fileStorage.SaveEncryptedAttachmentAsync(client.Id, fileName, imageStream, cancellationToken);

        // 適格請求書（インボイス）・登録番号検証
        var ntaLookup = await TaxCalculator.VerifyTNumberViaNtaWebApiAsync(extraction.InvoiceNumber, extraction.TransactionDate, sysSettings.NtaWebApiAppId, _unitOfWork, cancellationToken);
        // Qualification comes only from the lookup's active-registration flag. It drives the tax
        // class conversion, the rule match, the confidence score and the stored flag.
        var isQualified = ntaLookup.IsRegisteredActive;

        // 税額計算（税率別内訳）
        var breakdown = ResolveReceiptTaxBreakdown(extraction, client, isQualified);
        // This is true for a mixed-rate receipt and also for a single-rate receipt where an 8%
        // component was detected.
        var hasReducedRate = breakdown.HasReducedRate;

        // Precedence: the client's own category when its custom policy is on and the value is
        // non-blank, then the system setting, then the literal "消耗品費".
        var fallbackCategory = client.UseCustomPolicy && !string.IsNullOrWhiteSpace(client.CustomDefaultFallbackCategory)
                               ? client.CustomDefaultFallbackCategory
                               : (!string.IsNullOrWhiteSpace(sysSettings.DefaultFallbackCategory) ? sysSettings.DefaultFallbackCategory : "消耗品費");
        
        // Unlike the category, the template has no literal last resort, so the system template is
        // passed on exactly as stored.
        var descriptionTemplate = client.UseCustomPolicy && !string.IsNullOrWhiteSpace(client.CustomDescriptionTemplate)
                                  ? client.CustomDescriptionTemplate
                                  : sysSettings.DescriptionTemplate;
        
        // The client's length applies only when its policy is on and the value is positive.
        // Otherwise the system value is floored at 32, so a setting of 20 becomes 32 and 60 stays
        // 60.
        var maxSummaryLength = client.UseCustomPolicy && client.CustomMaxSummaryLength > 0
                               ? client.CustomMaxSummaryLength
                               : Math.Max(32, sysSettings.MaxSummaryLength);

        // The document kind is found by keyword search over summary, vendor and file name, and is
        // passed to the matcher as a category.
        var docCategory = InferDocumentCategory(extraction, fileName);

        // 3階層ルール推論 + キーワード解析
        var keywordsJoined = string.Join(" ", extraction.Items.Select(i => i.Description).Where(s => !string.IsNullOrWhiteSpace(s)));
        // The extractor's suggested debit and credit accounts go in last, and the result carries
        // the accounts, tax class, summary, match source and any matched rule.
        var ruleMatch = _ruleMatcher.Match(
            extraction.VendorName,
            extraction.Summary,
            extraction.TotalAmount,
            extraction.TransactionDate,
            isQualified,
            hasReducedRate,
            customRules,
            docCategory,
            fallbackCategory,
            null,
            client.TaxInputMethod,
            client.TaxSystemType,
            descriptionTemplate,
            keywordsJoined,
            client.IndustryType,
            extraction.SuggestedDebitAccount,
            extraction.SuggestedCreditAccount);

        // 摘要を最大文字数でトランケート
        var truncatedSummary = AccountingExporter.TruncateHalfWidth(ruleMatch.GeneratedSummary, maxSummaryLength);
        // The with-expression yields a copy whose summary is truncated. The receipt summary, every
        // journal line description and the entry summary all use this copy.
        ruleMatch = ruleMatch with { GeneratedSummary = truncatedSummary };

        // The matched rule is saved here, with state changed by the matcher such as
        // usage counts. This save happens before the receipt, so it stays staged even if a later
        // step throws.
        if (ruleMatch.IsMatched && ruleMatch.MatchedRule != null)
        {
            await _unitOfWork.Rules.UpdateAsync(ruleMatch.MatchedRule, cancellationToken);
        }

        // The steps are built from the final values, including the truncated summary, and are
        // stored as ThoughtChainJson on the receipt.
        var thoughtSteps = BuildThoughtSteps(fileName, extraction, ntaLookup, isQualified, ruleMatch, breakdown, client);

        // レシートの作成（税率別合計額の内訳情報を保持）
        var receipt = new Receipt
        {
            ClientId = client.Id,
            FilePath = storedPath,
            OriginalFileName = fileName,
            TransactionDate = extraction.TransactionDate,
            TotalAmount = breakdown.TotalTaxCalc.TotalAmount,
            Tax10BaseAmount = breakdown.Tax10BaseAmount,
            Tax10TaxAmount = breakdown.Tax10TaxAmount,
            Tax8BaseAmount = breakdown.Tax8BaseAmount,
            Tax8TaxAmount = breakdown.Tax8TaxAmount,
            VendorName = extraction.VendorName,
            Summary = ruleMatch.GeneratedSummary,
            InvoiceNumber = extraction.InvoiceNumber ?? string.Empty,
            IsQualifiedInvoice = isQualified,
            BoundingBoxesJson = System.Text.Json.JsonSerializer.Serialize(extraction.BoundingBoxes),
            ThoughtChainJson = System.Text.Json.JsonSerializer.Serialize(thoughtSteps),
            FileHashSha256 = fileHashHex,
            NtaVerificationStatus = ntaLookup.StatusMessage,
            Items = extraction.Items.Select(item => new ReceiptItem
            {
                Description = item.Description,
                Amount = item.Amount,
                UnitPrice = item.Amount,
                Quantity = 1m,
                TaxRate = item.TaxRate,
                IsReducedTaxRate = item.IsReducedTaxRate
            }).ToList()
        };

        // 仕訳エントリを生成（複合税率2借1貸に対応）
        var journalEntry = BuildJournalEntryFromExtraction(client.Id, receipt.Id, extraction, ruleMatch, breakdown, isQualified);

        // 貸借一致検算
        var balanceResult = BalanceValidator.Validate(journalEntry);

        // OCR・一致度信頼度採点（0.0～1.0）
        var confidence = ConfidenceScorer.Evaluate(extraction.OcrConfidence, balanceResult.IsBalanced, extraction.TransactionDate.Year >= 2000, extraction.TotalAmount, extraction.InvoiceNumber, isQualified, ruleMatch.IsMatched);
        // The score is computed from the extractor's OCR confidence, the balance result, whether
        // the year is 2000 or later, the amount, the invoice number, the qualification and whether
        // a rule matched.
        receipt.ConfidenceScore = confidence.OverallScore;
        // Every newly processed receipt starts as NeedsReview, whatever its score.
        receipt.Status = ReceiptStatus.NeedsReview;

        // The entry is linked through the receipt's collection and is also added to the
        // JournalEntries repository just below.
        receipt.JournalEntries.Add(journalEntry);

        await _unitOfWork.Receipts.AddAsync(receipt, cancellationToken);
        await _unitOfWork.JournalEntries.AddAsync(journalEntry, cancellationToken);
        // This single save commits the receipt, its entry and the rule update staged earlier.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // The bundle hands the caller the saved receipt and entry together with the match,
        // confidence and balance details used to build them.
        return new ProcessedReceiptBundle(receipt, journalEntry, ruleMatch, confidence, balanceResult);
    }

    /// <summary>
    /// 既存の領収書を最新の事業設定・OCR推論エンジンで再分析する。
    /// </summary>
    public async Task<bool> ReprocessExistingReceiptAsync(ClientCompany client, Receipt receipt, CancellationToken cancellationToken = default)
    {
        // 封開（ロック）チェック：ロック済み期間の証憑と仕訳は書き換えない
        if (client.IsPeriodLocked(receipt.TransactionDate))
        {
            // The stored date is checked first, so a receipt already in a locked period is never
            // decrypted or re-extracted.
            throw new InvalidOperationException($"期间 {receipt.TransactionDate:yyyy-MM} 已处于封账锁定状态，禁止新增或修改凭证。");
        }

        // Null covers a missing path, a missing file or any decryption failure, and it is treated
        // the same as an empty file.
        var rawBytes = await LoadReceiptAttachmentBytesAsync(receipt, cancellationToken);
        if (rawBytes is null || rawBytes.Length == 0)
        {
            // With no readable attachment, the receipt is only flagged for review and saved, and
            // the method returns false without calling the extractor.
            receipt.Status = ReceiptStatus.NeedsReview;
            await _unitOfWork.Receipts.UpdateAsync(receipt, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return false;
        }

        var sysSettings = DesktopAppSystemSettings.LoadOrDefault();
        var clientAccounts = await _unitOfWork.GetAccountsByClientAsync(client.Id, cancellationToken);
        var customRules = await _unitOfWork.GetRulesByClientAsync(client.Id, cancellationToken);

        var accountWhitelist = clientAccounts.Where(a => a.IsActive && !string.IsNullOrWhiteSpace(a.Name)).Select(a => a.Name).Distinct().ToList();
        var ruleHints = BuildRuleHintsForPrompt(customRules);

        var clientContext = new ClientCompanyContext(
            client.Id,
            client.Name,
            client.TaxSystem,
            client.RoundingMode,
            accountWhitelist,
            ruleHints);

        // The decrypted bytes are wrapped in a fresh stream, and the original file name is passed
        // so the extractor sees the same name as on first upload.
        using var ms = new MemoryStream(rawBytes);
        var extraction = await _extractor.ExtractReceiptAsync(ms, receipt.OriginalFileName, clientContext, cancellationToken);

        // 封開（ロック）チェック
        if (client.IsPeriodLocked(extraction.TransactionDate))
        {
            // Re-extraction can yield a different date, so the new date is also checked against
            // the lock before anything is changed.
            throw new InvalidOperationException($"期间 {extraction.TransactionDate:yyyy-MM} 已处于封账锁定状态，禁止新增或修改凭证。");
        }

        var ntaLookup = await TaxCalculator.VerifyTNumberViaNtaWebApiAsync(extraction.InvoiceNumber, extraction.TransactionDate, sysSettings.NtaWebApiAppId, _unitOfWork, cancellationToken);
        var isQualified = ntaLookup.IsRegisteredActive;

        var breakdown = ResolveReceiptTaxBreakdown(extraction, client, isQualified);
        var hasReducedRate = breakdown.HasReducedRate;

        var fallbackCategory = client.UseCustomPolicy && !string.IsNullOrWhiteSpace(client.CustomDefaultFallbackCategory)
                               ? client.CustomDefaultFallbackCategory
                               : (!string.IsNullOrWhiteSpace(sysSettings.DefaultFallbackCategory) ? sysSettings.DefaultFallbackCategory : "消耗品費");
        
        var descriptionTemplate = client.UseCustomPolicy && !string.IsNullOrWhiteSpace(client.CustomDescriptionTemplate)
                                  ? client.CustomDescriptionTemplate
                                  : sysSettings.DescriptionTemplate;
        
        var maxSummaryLength = client.UseCustomPolicy && client.CustomMaxSummaryLength > 0
                               ? client.CustomMaxSummaryLength
                               : Math.Max(32, sysSettings.MaxSummaryLength);

        var docCategory = InferDocumentCategory(extraction, receipt.OriginalFileName);
        var ruleKeywordsJoined = string.Join(" ", extraction.Items.Select(i => i.Description).Where(s => !string.IsNullOrWhiteSpace(s)));

        var ruleMatch = _ruleMatcher.Match(
            extraction.VendorName,
            extraction.Summary,
            extraction.TotalAmount,
            extraction.TransactionDate,
            isQualified,
            hasReducedRate,
            customRules,
            docCategory,
            fallbackCategory,
            null,
            client.TaxInputMethod,
            client.TaxSystemType,
            descriptionTemplate,
            ruleKeywordsJoined,
            client.IndustryType,
            extraction.SuggestedDebitAccount,
            extraction.SuggestedCreditAccount);

        var truncated = AccountingExporter.TruncateHalfWidth(ruleMatch.GeneratedSummary, maxSummaryLength);
        ruleMatch = ruleMatch with { GeneratedSummary = truncated };

        if (ruleMatch.IsMatched && ruleMatch.MatchedRule != null)
        {
            await _unitOfWork.Rules.UpdateAsync(ruleMatch.MatchedRule, cancellationToken);
        }

        var thoughtSteps = BuildThoughtSteps(receipt.OriginalFileName, extraction, ntaLookup, isQualified, ruleMatch, breakdown, client);

        // The receipt's fields are overwritten with the new results. FilePath, FileHashSha256 and
        // Items are left as they were stored.
        receipt.TransactionDate = extraction.TransactionDate;
        receipt.TotalAmount = breakdown.TotalTaxCalc.TotalAmount;
        receipt.Tax10BaseAmount = breakdown.Tax10BaseAmount;
        receipt.Tax10TaxAmount = breakdown.Tax10TaxAmount;
        receipt.Tax8BaseAmount = breakdown.Tax8BaseAmount;
        receipt.Tax8TaxAmount = breakdown.Tax8TaxAmount;
        receipt.VendorName = extraction.VendorName;
        receipt.Summary = ruleMatch.GeneratedSummary;
        receipt.InvoiceNumber = extraction.InvoiceNumber ?? string.Empty;
        receipt.IsQualifiedInvoice = isQualified;
        receipt.BoundingBoxesJson = System.Text.Json.JsonSerializer.Serialize(extraction.BoundingBoxes);
        receipt.ThoughtChainJson = System.Text.Json.JsonSerializer.Serialize(thoughtSteps);
        receipt.NtaVerificationStatus = ntaLookup.StatusMessage;
        // A reprocessed receipt goes back to NeedsReview.
        receipt.Status = ReceiptStatus.NeedsReview;

        // All of the client's entries are loaded, and the first one pointing at this receipt is
        // taken as the entry to replace.
        var existingEntries = await _unitOfWork.GetEntriesByClientAsync(client.Id, cancellationToken);
        var oldEntry = existingEntries.FirstOrDefault(e => e.ReceiptId == receipt.Id);
        // A new entry is built and the confidence recomputed only when an old entry exists.
        // Without one, the receipt fields are still updated but ConfidenceScore keeps its previous
        // value and no entry is added.
        if (oldEntry != null)
        {
            var newEntry = BuildJournalEntryFromExtraction(client.Id, receipt.Id, extraction, ruleMatch, breakdown, isQualified);
            // The delete and the add are both staged, so the old and new entries are swapped by
            // the single save below.
            await _unitOfWork.JournalEntries.DeleteAsync(oldEntry.Id, cancellationToken);
            await _unitOfWork.JournalEntries.AddAsync(newEntry, cancellationToken);

            var balResult = BalanceValidator.Validate(newEntry);
            var conf = ConfidenceScorer.Evaluate(extraction.OcrConfidence, balResult.IsBalanced, extraction.TransactionDate.Year >= 2000, extraction.TotalAmount, extraction.InvoiceNumber, isQualified, ruleMatch.IsMatched);
            receipt.ConfidenceScore = conf.OverallScore;
        }

        // The receipt update, the entry swap and any rule update are committed together.
        await _unitOfWork.Receipts.UpdateAsync(receipt, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Works out the gross, net and tax amounts per rate. It uses the two-rate path when both a 10%
    /// and an 8% gross can be found, and otherwise puts the whole extracted total under one rate.
    /// </summary>
    private static ResolvedTaxBreakdown ResolveReceiptTaxBreakdown(ReceiptExtractionResult extraction, ClientCompany client, bool isQualified)
    {
        // Both flags compare case-insensitively. An "EXEMPT" business gets the class "対象外" and
        // zero tax throughout.
        var isTaxExemptBusiness = string.Equals(client.TaxSystemType, "EXEMPT", StringComparison.OrdinalIgnoreCase);
        var isExcl = string.Equals(client.TaxInputMethod, "TAX_EXCLUDED", StringComparison.OrdinalIgnoreCase);
        // The suffix is "内" for tax-excluded input and "込" otherwise, and it is spliced into both
        // raw class names.
        var taxSuffix = isExcl ? "内" : "込";

        var taxClass10Raw = "課対仕入" + taxSuffix + "10%適格";
        var taxClass8Raw = "課対仕入" + taxSuffix + "軽減8%適格";

        // The raw class names are converted using the qualification result and the transaction
        // date before being attached to the journal lines.
        var taxClass10 = isTaxExemptBusiness ? "対象外" : TaxCalculator.ConvertTaxClassForQualification(taxClass10Raw, isQualified, extraction.TransactionDate);
        var taxClass8 = isTaxExemptBusiness ? "対象外" : TaxCalculator.ConvertTaxClassForQualification(taxClass8Raw, isQualified, extraction.TransactionDate);

        // Gross per rate is taken as the extracted base plus tax, so a base of 1000 with tax of
        // 100 gives 1100.
        var base10 = extraction.Tax10BaseAmount + extraction.Tax10TaxAmount;
        var base8 = extraction.Tax8BaseAmount + extraction.Tax8TaxAmount;

        // Items are split by rate. An item rated within 0.0005 of 0.08, or flagged reduced, counts
        // as 8%. A non-reduced item with a positive rate outside that band counts as 10%. A
        // non-reduced zero-rate item counts in neither.
        var fallbackGross10 = extraction.Items.Where(i => !i.IsReducedTaxRate && Math.Abs(i.TaxRate - 0.08m) >= 0.0005m && i.TaxRate > 0).Sum(i => i.Amount);
        var fallbackGross8 = extraction.Items.Where(i => i.IsReducedTaxRate || Math.Abs(i.TaxRate - 0.08m) < 0.0005m).Sum(i => i.Amount);

        // Item sums are used only when both groups are positive, and they fill only the side whose
        // extracted gross was not positive.
        if (base10 <= 0 || base8 <= 0)
        {
            if (fallbackGross10 > 0 && fallbackGross8 > 0)
            {
                if (base10 <= 0) base10 = fallbackGross10;
                if (base8 <= 0) base8 = fallbackGross8;
            }
        }

        if (base10 > 0 && base8 > 0)
        {
            // When the two grosses do not add up to the extracted total, one side absorbs the
            // difference. With base10 1100, base8 540 and a total of 1650, base8 is below 1650, so
            // base10 becomes 1650 - 540 = 1110.
            if (extraction.TotalAmount > 0 && (base10 + base8) != extraction.TotalAmount)
            {
                if (base8 < extraction.TotalAmount)
                    base10 = extraction.TotalAmount - base8;
                else if (base10 < extraction.TotalAmount)
                    base8 = extraction.TotalAmount - base10;
            }

            decimal net10, tax10, net8, tax8;

            if (isTaxExemptBusiness)
            {
                net10 = base10; tax10 = 0; net8 = base8; tax8 = 0;
            }
            else
            {
                // The extracted split is kept only when its tax is positive and base plus tax
                // still equals the possibly adjusted gross. In the 1110 example, 1000 + 100 is not
                // 1110, so the 10% part is recalculated.
                if (extraction.Tax10TaxAmount > 0 && ((extraction.Tax10BaseAmount + extraction.Tax10TaxAmount) == base10))
                {
                    net10 = extraction.Tax10BaseAmount; tax10 = extraction.Tax10TaxAmount;
                }
                else
                {
                    var res10 = isExcl
                        ? TaxCalculator.CalculateExclusive(base10, 0.10m, client.RoundingMode, false)
                        : TaxCalculator.CalculateInclusive(base10, 0.10m, client.RoundingMode, false);
                    // The gross is replaced by the calculator's total, so the journal lines and
                    // the combined total use the calculator's figures.
                    net10 = res10.TaxExcludedAmount; tax10 = res10.TaxAmount; base10 = res10.TotalAmount;
                }

                if (extraction.Tax8TaxAmount > 0 && ((extraction.Tax8BaseAmount + extraction.Tax8TaxAmount) == base8))
                {
                    net8 = extraction.Tax8BaseAmount; tax8 = extraction.Tax8TaxAmount;
                }
                else
                {
                    var res8 = isExcl
                        ? TaxCalculator.CalculateExclusive(base8, 0.08m, client.RoundingMode, true)
                        : TaxCalculator.CalculateInclusive(base8, 0.08m, client.RoundingMode, true);
                    net8 = res8.TaxExcludedAmount; tax8 = res8.TaxAmount; base8 = res8.TotalAmount;
                }
            }

            // The combined result adds both rates' gross, net and tax and is labelled "10%+8%軽".
            // Its total is what the receipt stores as TotalAmount.
            var mixedTotalCalc = new TaxCalculationResult(base10 + base8, net10 + net8, tax10 + tax8, "10%+8%軽");
            return new ResolvedTaxBreakdown(true, true, base10, net10, tax10, taxClass10, base8, net8, tax8, taxClass8, mixedTotalCalc);
        }

        // With no mixed split, 8% is chosen if an 8% gross was found or any item is reduced or
        // rated about 0.08. An exempt business uses a rate of 0.
        var is8Present = base8 > 0 || extraction.Items.Any(i => i.IsReducedTaxRate || Math.Abs(i.TaxRate - 0.08m) < 0.0005m);
        var defaultTaxRate = isTaxExemptBusiness ? 0.0m : (is8Present ? 0.08m : 0.10m);

        // The whole extracted total goes through a single calculation. For an exempt business, the
        // total equals the net amount and the tax is 0.
        var totalCalc = isTaxExemptBusiness
            ? new TaxCalculationResult(extraction.TotalAmount, extraction.TotalAmount, 0.0m, "対象外")
            : isExcl
                ? TaxCalculator.CalculateExclusive(extraction.TotalAmount, defaultTaxRate, client.RoundingMode, is8Present)
                : TaxCalculator.CalculateInclusive(extraction.TotalAmount, defaultTaxRate, client.RoundingMode, is8Present);

        // The single-rate result fills either the 8% slots or the 10% slots, and the other side is
        // zero. With only an 8% part, the 10% gross, net and tax are all 0.
        return new ResolvedTaxBreakdown(false, is8Present, is8Present ? 0m : totalCalc.TotalAmount, is8Present ? 0m : totalCalc.TaxExcludedAmount, is8Present ? 0m : totalCalc.TaxAmount,
            taxClass10, is8Present ? totalCalc.TotalAmount : 0m, is8Present ? totalCalc.TaxExcludedAmount : 0m, is8Present ? totalCalc.TaxAmount : 0m,
            taxClass8, totalCalc);
    }


    /// <summary>
    /// IsMixedTax chooses the three-line journal. TotalTaxCalc supplies the receipt total and the
    /// amounts for the two-line journal.
    /// </summary>
    private sealed record ResolvedTaxBreakdown(
        bool IsMixedTax,
        bool HasReducedRate,
        decimal Gross10Amount,
        decimal Tax10BaseAmount,
        decimal Tax10TaxAmount,
        string TaxClass10,
        decimal Gross8Amount,
        decimal Tax8BaseAmount,
        decimal Tax8TaxAmount,
        string TaxClass8,
        TaxCalculationResult TotalTaxCalc
    );

    /// <summary>
    /// Builds four fixed explanation steps: extraction, registration lookup, rule match and balance
    /// check. Token counts appear only on step 1.
    /// </summary>
    private static List<AiThoughtStepDto> BuildThoughtSteps(string fileName, ReceiptExtractionResult extraction, NtaInvoiceLookupResult ntaLookup, bool isQualified, RuleMatchResult ruleMatch, ResolvedTaxBreakdown breakdown, ClientCompany client)
    {
        // Thinking tokens are reported only when prompt or completion tokens are non-zero, so
        // prompt 0, completion 0 and thinking 50 gives 0.
        var hasEngineTokens = extraction.PromptTokens > 0 || extraction.CompletionTokens > 0;
        var promptTok = hasEngineTokens ? extraction.PromptTokens : 0;
        var compTok = hasEngineTokens ? extraction.CompletionTokens : 0;
        var thinkTok = hasEngineTokens ? extraction.ThinkingTokens : 0;

        // A mixed receipt shows both gross amounts. Otherwise the label is chosen by
        // HasReducedRate alone.
        var taxTypeLabel = breakdown.IsMixedTax
            ? $"複合税率 (10%対象 ¥{breakdown.Gross10Amount:N0} + 軽減8%対象 ¥{breakdown.Gross8Amount:N0})"
            : (breakdown.HasReducedRate ? "軽減8%" : "標準10%");

        return new List<AiThoughtStepDto>
        {
            new AiThoughtStepDto
            {
                // The observation records vendor, date, total, rate label and OCR confidence as a
                // percentage.
                Step = 1,
                PhaseTitle = "視覚OCR・構造化抽出",
                ToolCalled = $"extract_receipt_vlm ({extraction.EngineUsed})",
                Thought = $"証憑ファイル「{fileName}」から取引日・取引先・品目明細・登録番号を抽出します。",
                Observation = $"取引先: {extraction.VendorName} / 日付: {extraction.TransactionDate:yyyy-MM-dd} / 合計: ¥{extraction.TotalAmount:N0} ({taxTypeLabel}) / 信頼度: {extraction.OcrConfidence:P0}",
                PromptTokens = promptTok,
                CompletionTokens = compTok,
                ThinkingTokens = thinkTok
            },
            new AiThoughtStepDto
            {
                Step = 2,
                PhaseTitle = "国税庁インボイスWeb-API 登録番号検証",
                ToolCalled = "verify_nta_invoice_webapi",
                Thought = string.IsNullOrWhiteSpace(extraction.InvoiceNumber)
                    ? "適格請求書発行事業者登録番号 (T+13桁) が検出されなかったため、経過措置判定へ移行します。"
                    : $"登録番号「{ntaLookup.CanonicalNumber}」を国税庁公表システム Web-API (v1/num) でリアルタイム照会します。",
                Observation = isQualified
                    ? $"✓ 国税庁Web-API照合有効: {ntaLookup.CanonicalNumber} 【{ntaLookup.RegisteredName}】 → 100%仕入税額控除適用"
                    : $"⚠ 非適格（{ntaLookup.StatusMessage.Replace('\n', ' ')} / 経過措置: {TaxCalculator.ResolveQualificationSuffix(extraction.TransactionDate, false)}）として処理",
                PromptTokens = 0,
                CompletionTokens = 0,
                ThinkingTokens = 0
            },
            new AiThoughtStepDto
            {
                Step = 3,
                PhaseTitle = "3階層ルールエンジン & 推薦勘定科目推論",
                ToolCalled = "match_3tier_accounting_rules",
                Thought = $"取引先「{extraction.VendorName}」・摘要「{extraction.Summary}」・金額 ¥{extraction.TotalAmount:N0} に対して強制キーワードルール (CLIENT > INDUSTRY > GLOBAL) を照合し、未命中時は推薦科目で判定します。",
                Observation = ruleMatch.MatchSource switch
                {
                    "FORCED_KEYWORD" when ruleMatch.MatchedRule != null => $"✓ 強制キーワード命中 [{ruleMatch.MatchedRule.ScopeType}] {ruleMatch.MatchedRule.DisplayName} ({ruleMatch.MatchedRule.DisplayRuleKey}) ➔ 借方:{ruleMatch.DebitAccount} / 貸方:{ruleMatch.CreditAccount}",
                    "AI_RECOMMENDED" when ruleMatch.MatchedRule != null => $"✓ キーワード未命中 ➔ 推薦科目「{ruleMatch.DebitAccount}」適用 (連携ルール: {ruleMatch.MatchedRule.DisplayRuleKey}) / 貸方:{ruleMatch.CreditAccount}",
                    "AI_RECOMMENDED" => $"✓ キーワード未命中 ➔ 推薦科目「{ruleMatch.DebitAccount}」適用 / 貸方:{ruleMatch.CreditAccount}",
                    "CATEGORY_FALLBACK" when ruleMatch.MatchedRule != null => $"証憑種別ルール適用 ({ruleMatch.MatchedRule.DisplayRuleKey}: {ruleMatch.MatchedRule.KeywordPattern}) ➔ 借方:{ruleMatch.DebitAccount} / 貸方:{ruleMatch.CreditAccount}",
                    _ => $"既定フォールバック適用 ➔ 借方:{ruleMatch.DebitAccount} / 貸方:{ruleMatch.CreditAccount}"
                },
                PromptTokens = 0,
                CompletionTokens = 0,
                ThinkingTokens = 0
            },
            new AiThoughtStepDto
            {
                Step = 4,
                PhaseTitle = "消費税端数計算・複式簿記貸借バランス検証",
                ToolCalled = "validate_journal_balance",
                Thought = $"{taxTypeLabel}・端数処理 ({client.RoundingMode}) に基づき消費税額と貸借一致を検証します。",
                Observation = breakdown.IsMixedTax 
                    ? $"✓ 2借1貸複合仕訳: 借方8% ¥{breakdown.Gross8Amount:N0}(内消¥{breakdown.Tax8TaxAmount:N0}) + 借方10% ¥{breakdown.Gross10Amount:N0}(内消¥{breakdown.Tax10TaxAmount:N0}) = 貸方合計 ¥{breakdown.TotalTaxCalc.TotalAmount:N0}"
                    : $"✓ 借方合計 ¥{breakdown.TotalTaxCalc.TotalAmount:N0} (内消費税 ¥{breakdown.TotalTaxCalc.TaxAmount:N0}) = 貸方合計 ¥{breakdown.TotalTaxCalc.TotalAmount:N0} (差額 ¥0)",
                PromptTokens = 0,
                CompletionTokens = 0,
                ThinkingTokens = 0
            }
        };
    }

    /// <summary>
    /// Builds the hint lines sent to the extractor. It keeps enabled rules, drops those with
    /// MatchField "CATEGORY" in any case, and puts the highest priority first. A rule with a blank
    /// keyword pattern is described as "推薦科目判定".
    /// </summary>
    private static List<string> BuildRuleHintsForPrompt(IReadOnlyList<AccountingRule> rules)
    {
        return rules
            .Where(r => r.IsEnabled && !string.Equals(r.MatchField, "CATEGORY", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.Priority)
            .Select(r =>
            {
                // The amount-range text is added only when the rule has a range.
                var amountDesc = r.HasAmountRange ? " (金額範囲: " + r.DisplayAmountRange + ")" : string.Empty;
                var keyDesc = string.IsNullOrWhiteSpace(r.KeywordPattern) ? "推薦科目判定" : "キーワード:" + r.KeywordPattern;
                return $"[{r.ScopeType}] {r.DisplayName}{amountDesc} ({keyDesc}) -> 借方:{r.DebitAccount} / 貸方:{r.DisplayCreditAccount}";
            })
            .ToList();
    }

    /// <summary>
    /// Checks the joined summary, vendor and file name in a fixed order, and the first hit wins, so
    /// "経費精算" beats every later keyword.
    /// </summary>
    private static string InferDocumentCategory(ReceiptExtractionResult extraction, string fileName)
    {
        var text = $"{extraction.Summary} {extraction.VendorName} {fileName}";
        if (text.Contains("経費精算", StringComparison.OrdinalIgnoreCase)) return "経費精算書";
        if (text.Contains("銀行明細", StringComparison.OrdinalIgnoreCase) || text.Contains("通帳", StringComparison.OrdinalIgnoreCase)) return "銀行明細";
        // "売上請求書" must be tested before the plain "請求書" check, or sales invoices would fall into
        // "請求書".
        if (text.Contains("売上請求書", StringComparison.OrdinalIgnoreCase)) return "売上請求書";
        // Text containing "適格請求書" skips this branch, so a file named "適格請求書.pdf" with no other
        // keyword comes back as "領収書".
        if (text.Contains("請求書", StringComparison.OrdinalIgnoreCase) && !text.Contains("適格請求書", StringComparison.OrdinalIgnoreCase)) return "請求書";
        return "領収書";
    }

    /// <summary>
    /// A mixed-rate receipt with no rate override on the matched rule gets two debit lines and one
    /// credit line. Every other case gets one debit line and one credit line, with the amounts
    /// taken from TotalTaxCalc.
    /// </summary>
    private static JournalEntry BuildJournalEntryFromExtraction(Guid clientId, Guid receiptId, ReceiptExtractionResult extraction, RuleMatchResult ruleMatch, ResolvedTaxBreakdown breakdown, bool isQualified)
    {
        List<JournalLine> lines;
        // The override is trimmed, and a null or blank override counts as none.
        var overriddenTaxRate = ruleMatch.MatchedRule?.TaxRateOverride?.Trim();
        var hasTaxRateOverride = !string.IsNullOrWhiteSpace(overriddenTaxRate);

        // An override makes even a mixed-rate receipt use the single debit line, with the
        // override's rate applied to the whole total.
        if (breakdown.IsMixedTax && !hasTaxRateOverride)
        {
            lines = new List<JournalLine>
            {
                new()
                {
                    // The 8% debit comes first and the 10% debit second, both on the rule's debit
                    // account. The credit line equals their sum, so the entry balances.
                    LineNumber = 1,
                    Side = "DEBIT",
                    AccountName = ruleMatch.DebitAccount,
                    SubAccountName = ruleMatch.DebitSubAccount,
                    Amount = breakdown.Gross8Amount,
                    TaxAmount = breakdown.Tax8TaxAmount,
                    TaxClass = breakdown.TaxClass8,
                    Description = ruleMatch.GeneratedSummary,
                    HighlightFieldKey = "TotalAmount"
                },
                new()
                {
                    LineNumber = 2,
                    Side = "DEBIT",
                    AccountName = ruleMatch.DebitAccount,
                    SubAccountName = ruleMatch.DebitSubAccount,
                    Amount = breakdown.Gross10Amount,
                    TaxAmount = breakdown.Tax10TaxAmount,
                    TaxClass = breakdown.TaxClass10,
                    Description = ruleMatch.GeneratedSummary,
                    HighlightFieldKey = "TotalAmount"
                },
                new()
                {
                    LineNumber = 3,
                    Side = "CREDIT",
                    AccountName = ruleMatch.CreditAccount,
                    SubAccountName = ruleMatch.CreditSubAccount,
                    Amount = breakdown.Gross8Amount + breakdown.Gross10Amount,
                    TaxAmount = 0m,
                    TaxClass = "対象外",
                    Description = ruleMatch.GeneratedSummary,
                    HighlightFieldKey = "VendorName"
                }
            };
        }
        else
        {
            // With no mixed split, the combined total and tax are used as the starting values.
            var finalGross = breakdown.TotalTaxCalc.TotalAmount;
            var finalTax = breakdown.TotalTaxCalc.TaxAmount;

            // A rule class of "対象外", or one containing "非課税", zeroes the tax but keeps the gross
            // amount.
            if (ruleMatch.TaxClass == "対象外" || ruleMatch.TaxClass.Contains("非課税", StringComparison.Ordinal))
            {
                finalTax = 0m;
            }
            else if (hasTaxRateOverride)
            {
                // "8%軽" and "8%" recompute the tax as inclusive 8%, and "10%" as inclusive 10%,
                // always with Floor rounding rather than the client's mode. Any other override
                // value leaves the tax as it was.
                var isReducedOverride = overriddenTaxRate == "8%軽" || overriddenTaxRate == "8%";
                if (isReducedOverride)
                {
                    finalTax = TaxCalculator.CalculateInclusive(finalGross, 0.08m, Domain.TaxRoundingMode.Floor, true).TaxAmount;
                }
                else if (overriddenTaxRate == "10%")
                {
                    finalTax = TaxCalculator.CalculateInclusive(finalGross, 0.10m, Domain.TaxRoundingMode.Floor, false).TaxAmount;
                }
            }

            lines = new List<JournalLine>
            {
                new()
                {
                    // Debit and credit both carry TotalTaxCalc.TotalAmount, so this entry
                    // balances. The debit's tax class comes from the rule rather than from the
                    // breakdown.
                    LineNumber = 1,
                    Side = "DEBIT",
                    AccountName = ruleMatch.DebitAccount,
                    SubAccountName = ruleMatch.DebitSubAccount,
                    Amount = finalGross,
                    TaxAmount = finalTax,
                    TaxClass = ruleMatch.TaxClass,
                    Description = ruleMatch.GeneratedSummary,
                    HighlightFieldKey = "TotalAmount"
                },
                new()
                {
                    LineNumber = 2,
                    Side = "CREDIT",
                    AccountName = ruleMatch.CreditAccount,
                    SubAccountName = ruleMatch.CreditSubAccount,
                    Amount = breakdown.TotalTaxCalc.TotalAmount,
                    TaxAmount = 0m,
                    TaxClass = "対象外",
                    Description = ruleMatch.GeneratedSummary,
                    HighlightFieldKey = "VendorName"
                }
            };
        }

        var entry = new JournalEntry
        {
            ClientId = clientId,
            ReceiptId = receiptId,
            Date = extraction.TransactionDate,
            Summary = ruleMatch.GeneratedSummary,
            InvoiceNumber = extraction.InvoiceNumber ?? string.Empty,
            IsQualifiedInvoice = isQualified,
            Lines = lines
        };

        // Each line gets the entry's Id, so the lines are linked before the entry is saved.
        foreach (var line in entry.Lines)
        {
            line.EntryId = entry.Id;
        }

        return entry;
    }

    /// <summary>
    /// 指定された会計ソフト形式のCSVエクスポートデータを生成する。
    /// </summary>
    public async Task<byte[]> ExportClientEntriesAsync(Guid clientId, ExportFormat format, IReadOnlyCollection<Guid>? receiptFilterIds = null, CancellationToken cancellationToken = default, bool useUtf8 = false, string? overrideYayoiEdition = null)
    {
        // The client and its receipts are loaded. The receipt map is used only by the Yayoi
        // exporter.
        var client = await _unitOfWork.Clients.GetByIdAsync(clientId, cancellationToken);
        var receipts = await _unitOfWork.GetReceiptsByClientAsync(clientId, cancellationToken);
        var receiptMap = receipts.ToDictionary(r => r.Id);

        var entries = await _unitOfWork.GetEntriesByClientAsync(clientId, cancellationToken);

        // A null or empty filter exports every entry of the client. Otherwise only entries whose
        // ReceiptId is in the set are kept.
        if (receiptFilterIds is { Count: > 0 })
        {
            var idSet = receiptFilterIds.ToHashSet();
            entries = entries.Where(e => idSet.Contains(e.ReceiptId)).ToList();
        }

        // Any format other than freee or Money Forward falls back to Yayoi. useUtf8 and the
        // edition override affect only the Yayoi output.
        return format switch
        {
            ExportFormat.YayoiShiftJis => AccountingExporter.ExportYayoiCsv(entries, client, receiptMap, useUtf8, overrideYayoiEdition),
            ExportFormat.FreeeUtf8Bom => AccountingExporter.ExportFreeeCsv(entries),
            ExportFormat.MoneyForwardUtf8Bom => AccountingExporter.ExportMoneyForwardCsv(entries),
            _ => AccountingExporter.ExportYayoiCsv(entries, client, receiptMap, useUtf8, overrideYayoiEdition)
        };
    }


    public Task<IReadOnlyList<ClientCompany>> GetClientsAsync(CancellationToken cancellationToken = default)
    {
        return _unitOfWork.Clients.GetAllAsync(cancellationToken);
    }

    /// <summary>
    /// Client edits are committed straight away.
    /// </summary>
    public async Task SaveClientAsync(ClientCompany client, CancellationToken cancellationToken = default)
    {
        await _unitOfWork.Clients.UpdateAsync(client, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    public async Task<ClientCompany> CreateClientAsync(ClientCompany newClient, CancellationToken cancellationToken = default)
    {
        // The new client's chart of accounts is replaced by the standard default accounts before
        // it is added, and the chart is saved together with the client.
        newClient.ChartOfAccounts = StandardCoaCatalog.CreateDefaultAccounts(newClient.Id);
        await _unitOfWork.Clients.AddAsync(newClient, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return newClient;
    }

    public Task<IReadOnlyList<ClientChartOfAccount>> GetAccountsAsync(Guid clientId, CancellationToken cancellationToken = default)
    {
        return _unitOfWork.GetAccountsByClientAsync(clientId, cancellationToken);
    }

    public Task<IReadOnlyList<AccountingRule>> GetRulesAsync(Guid clientId, CancellationToken cancellationToken = default)
    {
        return _unitOfWork.GetRulesByClientAsync(clientId, cancellationToken);
    }

    public Task<IReadOnlyList<Receipt>> GetReceiptsAsync(Guid clientId, CancellationToken cancellationToken = default)
    {
        return _unitOfWork.GetReceiptsByClientAsync(clientId, cancellationToken);
    }

    /// <summary>証憑ファイルを復号して生バイト列を返す（原本表示用）。</summary>
    public async Task<byte[]?> LoadReceiptAttachmentBytesAsync(Receipt receipt, CancellationToken cancellationToken = default)
    {
        // Returns null without touching storage when the receipt is null, has a blank path, or its
        // file no longer exists on disk.
        if (receipt is null || string.IsNullOrWhiteSpace(receipt.FilePath) || !File.Exists(receipt.FilePath))
        {
            return null;
        }

        // Any failure while opening, decrypting or copying gives null, and callers treat that as
        // no attachment.
        try
        {
            // The decrypted stream is copied fully into memory and then disposed asynchronously.
            await using var decrypted = await _fileStorage.OpenDecryptedAttachmentAsync(receipt.FilePath, cancellationToken);
            using var ms = new MemoryStream();
            await decrypted.CopyToAsync(ms, cancellationToken);
            return ms.ToArray();
        }
        catch
        {
            return null;
        }
    }

    public Task<IReadOnlyList<JournalEntry>> GetJournalEntriesAsync(Guid clientId, CancellationToken cancellationToken = default)
    {
        return _unitOfWork.GetEntriesByClientAsync(clientId, cancellationToken);
    }

    /// <summary>
    /// The entry is saved whether it balances or not, and the caller receives the validation result
    /// to act on.
    /// </summary>
    public async Task<BalanceValidationResult> SaveJournalEntryAsync(JournalEntry entry, CancellationToken cancellationToken = default)
    {
        var validation = BalanceValidator.Validate(entry);
        await _unitOfWork.JournalEntries.UpdateAsync(entry, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return validation;
    }

    public async Task SaveReceiptAsync(Receipt receipt, CancellationToken cancellationToken = default)
    {
        await _unitOfWork.Receipts.UpdateAsync(receipt, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    public async Task AddRuleAsync(AccountingRule rule, CancellationToken cancellationToken = default)
    {
        await _unitOfWork.Rules.AddAsync(rule, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateRuleAsync(AccountingRule rule, CancellationToken cancellationToken = default)
    {
        await _unitOfWork.Rules.UpdateAsync(rule, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteRuleAsync(Guid ruleId, CancellationToken cancellationToken = default)
    {
        await _unitOfWork.Rules.DeleteAsync(ruleId, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Deletes every rule of the client and commits, then adds the catalog rules and commits again.
    /// Because there are two separate saves, a failure in the second step leaves the client with no
    /// rules.
    /// </summary>
    public async Task RestoreDefaultRulesAsync(Guid clientId, CancellationToken cancellationToken = default)
    {
        var existing = await _unitOfWork.GetRulesByClientAsync(clientId, cancellationToken);
        foreach (var r in existing)
        {
            await _unitOfWork.Rules.DeleteAsync(r.Id, cancellationToken);
        }
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        var standardRules = StandardRulesCatalog.CreateStandardRules(clientId);
        foreach (var sr in standardRules)
        {
            await _unitOfWork.Rules.AddAsync(sr, cancellationToken);
        }
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    public async Task AddAccountAsync(ClientChartOfAccount account, CancellationToken cancellationToken = default)
    {
        await _unitOfWork.ChartOfAccounts.AddAsync(account, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateAccountAsync(ClientChartOfAccount account, CancellationToken cancellationToken = default)
    {
        await _unitOfWork.ChartOfAccounts.UpdateAsync(account, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteReceiptAsync(Guid receiptId, CancellationToken cancellationToken = default)
    {
        await _unitOfWork.Receipts.DeleteAsync(receiptId, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Uses the same lookup as the pipeline, with the app id from the current settings. The date is
    /// optional here.
    /// </summary>
    public Task<NtaInvoiceLookupResult> VerifyNtaInvoiceAsync(string? invoiceNumber, DateTime? transactionDate = null, CancellationToken cancellationToken = default)
    {
        var sysSettings = DesktopAppSystemSettings.LoadOrDefault();
        return TaxCalculator.VerifyTNumberViaNtaWebApiAsync(invoiceNumber, transactionDate, sysSettings.NtaWebApiAppId, _unitOfWork, cancellationToken);
    }

    /// <summary>
    /// Archive export and import go through file storage rather than the unit of work.
    /// </summary>
    public Task ExportClientArchiveAsync(Guid clientId, string path, CancellationToken cancellationToken = default)
    {
        return _fileStorage.ExportClientArchiveAsync(clientId, path, cancellationToken);
    }

    /// <summary>
    /// The returned Guid comes straight from the file storage import.
    /// </summary>
    public Task<Guid> ImportClientArchiveAsync(string path, CancellationToken cancellationToken = default)
    {
        return _fileStorage.ImportClientArchiveAsync(path, cancellationToken);
    }
}
