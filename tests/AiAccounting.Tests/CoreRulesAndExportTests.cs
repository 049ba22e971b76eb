/*
 * Checks the accounting core piece by piece. RuleMatcher picks a rule and fills the debit, credit,
 * tax class and match source, ConfidenceScorer turns OCR and validation signals into a score and
 * level, and BalanceValidator checks journal entries. The JSON store classes keep aside files they
 * cannot read, and AccountingExporter writes Yayoi, freee and Money Forward CSV. The Rule and
 * Match helpers fix everything a matcher case does not vary, and SampleEntries gives the export
 * tests one shared set of entries. Tests that read settings or store files call
 * TestEnvironment.UseFreshDataFolder first, and the locked-period case runs through the full app
 * host.
 */
using System.Text;
using AiAccounting.Core.Accounting;
using AiAccounting.Core.Confidence;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Exports;
using AiAccounting.Core.Rules;
using AiAccounting.Core.Services;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AiAccounting.Tests;

public class CoreRulesAndExportTests
{
    private static readonly DateTime May2025 = new(2025, 5, 1);

    /// <summary>
    /// Only scope, keyword, debit account, priority, industry and amount bounds are set; every
    /// other field keeps its AccountingRule default, so a credit account asserted in a test does
    /// not come from this helper.
    /// </summary>
    private static AccountingRule Rule(string scope, string keyword, string debit, int priority = 10, string industry = "", decimal? min = null, decimal? max = null) =>
        new() { ScopeType = scope, KeywordPattern = keyword, DebitAccount = debit, Priority = priority, IndustryType = industry, MinAmount = min, MaxAmount = max };

    /// <summary>
    /// Routes each case through a new RuleMatcher with the fixed item text 品代, the fixed May2025
    /// date and false for the argument after the qualified flag; the fallback test shows 品代
    /// reaching the generated summary.
    /// </summary>
    private static RuleMatchResult Match(string vendor, decimal total, IEnumerable<AccountingRule>? rules, string category = "", string? industry = null, string? suggestedDebit = null, bool qualified = true) =>
        new RuleMatcher().Match(vendor, "品代", total, May2025, qualified, false, rules, category, clientIndustry: industry, suggestedDebitAccount: suggestedDebit);

    [Fact]
    public void ClientRuleOutranksIndustryWhichOutranksGlobalWhateverThePriority()
    {
        // Priorities run against scope, 100 for global, 50 for industry and 1 for client, so a win
        // for the client rule shows that scope is ranked before priority.
        var global = Rule("GLOBAL", "ドトール", "会議費", priority: 100);
        var industry = Rule("INDUSTRY", "ドトール", "福利厚生費", priority: 50, industry: "飲食");
        var client = Rule("CLIENT", "ドトール", "接待交際費", priority: 1);

        var r = Match("ドトール 新宿店", 500, [global, industry, client], industry: "飲食");
        Assert.Same(client, r.MatchedRule);
        // The client rule sets no credit account, yet the result carries 現金.
        Assert.Equal("現金", r.CreditAccount);
        Assert.Equal("FORCED_KEYWORD", r.MatchSource);
        // With the client rule removed, the industry rule beats the higher-priority global one,
        // and a client industry given with spaces around it still matches 飲食.
        Assert.Equal("福利厚生費", Match("ドトール 新宿店", 500, [global, industry], industry: " 飲食 ").DebitAccount);
        // An industry rule for another industry is left out.
        Assert.Equal("会議費", Match("ドトール 新宿店", 500, [global, industry], industry: "建設").DebitAccount);
    }

    [Fact]
    public void AmountRangeChoosesTheRule()
    {
        // The ranges do not overlap: 1000 falls only under the 30000 ceiling and 50000 only above
        // the 30001 floor, so the amount alone decides between two rules with the same keyword.
        var small = Rule("CLIENT", "ドトール", "会議費", max: 30000);
        var large = Rule("CLIENT", "ドトール", "接待交際費", min: 30001);
        Assert.Equal("会議費", Match("ドトール", 1000, [small, large]).DebitAccount);
        Assert.Equal("接待交際費", Match("ドトール", 50000, [small, large]).DebitAccount);

        // The suggested debit's first rule excludes 50000, so an amount-only rule that holds it is used.
        var amountOnly = Rule("CLIENT", "", "接待交際費", min: 30001);
        // 喫茶ABC hits no keyword, so the match turns to the suggested debit 会議費; that rule caps at
        // 30000, and the empty-keyword rule with the 30001 floor takes the 50000 receipt instead.
        var r = Match("喫茶ABC", 50000, [small, amountOnly], suggestedDebit: "会議費");
        Assert.Same(amountOnly, r.MatchedRule);
        // The source stays AI_RECOMMENDED even though the matched rule's debit, 接待交際費, differs
        // from the suggested one.
        Assert.Equal("AI_RECOMMENDED", r.MatchSource);
    }

    [Fact]
    public void CategoryRuleIsUsedWhenNoKeywordRuleMatches()
    {
        var keyword = Rule("CLIENT", "ドトール", "会議費");
        // Chosen by MatchField CATEGORY, so its pattern 請求書 is tested against the category
        // argument rather than the vendor; ScopeType is left at its default.
        var category = new AccountingRule { MatchField = "CATEGORY", KeywordPattern = "請求書", DebitAccount = "仕入高", CreditAccount = "買掛金", TaxClass = "課対仕入込10%適格" };

        // The vendor misses the ドトール keyword, the category matches, and the receipt is
        // unqualified.
        var r = Match("山田商店", 22000, [keyword, category], category: "請求書", qualified: false);
        Assert.True(r.IsMatched);
        Assert.Equal(("仕入高", "買掛金", "CATEGORY_FALLBACK"), (r.DebitAccount, r.CreditAccount, r.MatchSource));
        // The rule's qualified 10% class becomes the 区分80% class because the receipt is not a
        // qualified invoice.
        Assert.Equal("課対仕入込10%区分80%", r.TaxClass);
    }

    [Fact]
    public void TaxRateOverrideChoosesTheClassOfItsOwnRate()
    {
        // Each rate string maps to its own qualified class; a fresh rule is built on each pass, so
        // one override never carries into the next.
        foreach (var (rate, taxClass) in new[] { ("8%軽", "課対仕入込軽減8%適格"), ("8%", "課対仕入込8%適格"), ("5%", "課対仕入込5%適格") })
        {
            var rule = Rule("CLIENT", "ドトール", "会議費");
            rule.TaxRateOverride = rate;
            Assert.Equal(taxClass, Match("ドトール", 1000, [rule]).TaxClass);
        }
    }

    [Fact]
    public void BuiltInRulesApplyWhenNoRulesAreGivenAndDefaultsCloseTheChain()
    {
        // A null list and an empty list both fall back to the built-in rules, where JR東日本 finds
        // the 旅費交通費 rule.
        foreach (var none in new[] { null, new List<AccountingRule>() })
        {
            var r = Match("JR東日本", 480, none);
            Assert.True(r.IsMatched);
            Assert.Equal(("旅費交通費", "現金", "課対仕入込10%適格"), (r.DebitAccount, r.CreditAccount, r.TaxClass));
        }

        // 謎の店 matches no built-in rule, and the receipt is unqualified, which shows in the
        // fallback's tax class.
        var fallback = Match("謎の店", 1000, null, qualified: false);
        Assert.False(fallback.IsMatched);
        Assert.Null(fallback.MatchedRule);
        // The last link of the chain: no rule, 消耗品費 against 現金, the 区分80% class for an unqualified
        // receipt, and source FALLBACK.
        Assert.Equal(("消耗品費", "現金", "課対仕入込10%区分80%", "FALLBACK"), (fallback.DebitAccount, fallback.CreditAccount, fallback.TaxClass, fallback.MatchSource));
        Assert.Equal("謎の店 品代", fallback.GeneratedSummary);
        // BuildSummary fills {vendor} and {items}, and its output for this template equals the
        // fallback's generated summary.
        Assert.Equal("謎の店 品代", RuleMatcher.BuildSummary("{vendor} {items}", "謎の店", "品代"));
    }

    [Fact]
    public void StandardUtilityRuleTakesTheStandardRate()
    {
        // Runs against the catalogue presets built for a new client id instead of hand-made rules;
        // the utility vendor must land on preset R02 at the 10% class.
        var r = Match("東京電力エナジーパートナー", 11000, StandardRulesCatalog.CreateStandardRules(Guid.NewGuid()));
        Assert.Equal(("R02", "水道光熱費", "課対仕入込10%適格"), (r.MatchedRule?.RuleKey, r.DebitAccount, r.TaxClass));
    }

    /// <summary>
    /// AvaloniaFact runs this test under the headless Avalonia platform because it starts the full
    /// app host.
    /// </summary>
    [AvaloniaFact]
    public async Task ReprocessingAReceiptOfALockedPeriodIsRefused()
    {
        var host = await TestAppHost.StartAsync();
        var rps = host.Services.GetRequiredService<ReceiptProcessingService>();
        var client = host.Main.SelectedClient!;
        // A text file with vendor, date and a total of 2,200 yen is processed and saved, and the
        // resulting receipt is taken from the result.
        var receipt = (await rps.ProcessAndSaveReceiptAsync(client, new MemoryStream(Encoding.UTF8.GetBytes("タクシー東京\n2025/05/13\n乗車料金\n合計 2,200円")), "taxi.txt")).Receipt;
        receipt.TotalAmount = 2000m; // corrected by hand, then May is closed
        await rps.SaveReceiptAsync(receipt);
        // The month of the receipt's date is locked only after the hand-corrected total has been
        // saved.
        client.LockPeriod("2025-05");

        // Reprocessing must throw InvalidOperationException while the hand-corrected 2000 stays on
        // the receipt object, so the refusal comes before any field is rewritten.
        await Assert.ThrowsAsync<InvalidOperationException>(() => rps.ReprocessExistingReceiptAsync(client, receipt));
        Assert.Equal(2000m, receipt.TotalAmount);
    }

    [Fact]
    public void AStoreFileThatCannotBeReadIsKeptAsideBeforeTheNextSave()
    {
        // Store files live in AiAccounting/Config under the data folder; the folder is created so
        // that each cut-off file can be written before its store runs.
        var config = Path.Combine(TestEnvironment.UseFreshDataFolder(), "AiAccounting", "Config");
        Directory.CreateDirectory(config);
        const string CutOff = "[{\"Id\":\"5f0c"; // a file left half-written
        // Each pair names a store file and one call that reads it; desktop_users.json is only
        // loaded, while the other five calls also save.
        var saves = new (string File, Action Save)[]
        {
            ("audit_logs.json", () => AuditLogStore.Append("RECEIPT_REVIEWED", "receipt", "r1", "{}")),
            ("desktop_users.json", () => DesktopUserStore.LoadAll()),
            ("receipt_annotations.json", () => ReceiptAnnotationStore.SaveForReceipt(Guid.NewGuid(), [])),
            ("export_jobs.json", () => ExportJobStore.AddRecord(new ExportJobRecord())),
            ("upload_batches.json", () => UploadBatchStore.SaveAll(UploadBatchStore.LoadAll())),
            ("system_settings.json", () => DesktopAppSystemSettings.LoadOrDefault().Save()),
        };
        foreach (var (file, save) in saves)
        {
            // Every store meets a file it cannot parse before its call runs.
            File.WriteAllText(Path.Combine(config, file), CutOff);
            save();
            // Some file named after the store plus a suffix must still hold the exact cut-off
            // text, so the unreadable content is kept next to the store rather than overwritten.
            Assert.Contains(Directory.GetFiles(config, file + ".*"), f => File.ReadAllText(f) == CutOff);
        }
    }

    /// <summary>
    /// Builds one journal line; the tax class defaults to 対象外, so a line shows a class only where a
    /// test sets one.
    /// </summary>
    private static JournalLine Line(int no, string side, string account, decimal amount, string taxClass = "対象外") =>
        new() { LineNumber = no, Side = side, AccountName = account, Amount = amount, TaxClass = taxClass };

    [Fact]
    public void BalanceValidatorChecksTotalsAndRows()
    {
        // The credit side is written in lower case and the entry still balances, so side names are
        // compared without regard to case.
        var ok = new JournalEntry { Lines = [Line(1, "DEBIT", "消耗品費", 1100), Line(2, "credit", "現金", 1100)] };
        Assert.True(BalanceValidator.Validate(ok).IsBalanced);
        // Validate also writes its verdict onto the entry's IsBalanced, as the blank-account case
        // shows with false.
        Assert.True(ok.IsBalanced);

        // Debits of 1100 against credits of 1000 give a Difference of 100, reported in an error
        // text containing 差额 100.
        var off = BalanceValidator.Validate(new JournalEntry { Lines = [Line(1, "DEBIT", "消耗品費", 1100), Line(2, "CREDIT", "現金", 1000)] });
        Assert.False(off.IsBalanced);
        Assert.Equal(100m, off.Difference);
        Assert.Contains(off.Errors, m => m.Contains("差额 100"));

        // The totals agree, but a debit account name of only whitespace is enough to fail the
        // entry.
        var blank = new JournalEntry { Lines = [Line(1, "DEBIT", " ", 1100), Line(2, "CREDIT", "現金", 1100)] };
        Assert.False(BalanceValidator.Validate(blank).IsBalanced);
        Assert.False(blank.IsBalanced);

        // With no lines and a TotalDebit of 5, one error comes back and the stored total is left
        // at 5 instead of being recomputed from the empty line list.
        var empty = new JournalEntry { TotalDebit = 5 };
        var e = BalanceValidator.Validate(empty);
        Assert.False(e.IsBalanced);
        Assert.Single(e.Errors);
        Assert.Equal(5m, empty.TotalDebit);
    }

    /// <summary>
    /// The columns are OCR confidence, balanced flag, T-number, whether the number is valid and
    /// whether a rule hit, then the expected score, level and warning count. Rows one and two
    /// differ only in OCR, 1.0 against 0.7, and the score falls from 1.00 to 0.85; rows three and
    /// four differ only in the number, with an invalid T123 scoring 0.65 and no number 0.70.
    /// </summary>
    [Theory]
    [InlineData(1.0, true, "T9011001029597", true, true, 1.00, ConfidenceLevel.High, 0)]
    [InlineData(0.7, true, "T9011001029597", true, true, 0.85, ConfidenceLevel.High, 0)]
    [InlineData(0.5, true, "T123", false, true, 0.65, ConfidenceLevel.Medium, 1)]
    [InlineData(0.5, true, null, false, true, 0.70, ConfidenceLevel.Medium, 1)]
    [InlineData(0.5, false, null, false, false, 0.33, ConfidenceLevel.Low, 4)]
    public void ConfidenceScoreSetsTheLevel(double ocr, bool balanced, string? tNumber, bool tValid, bool ruleHit, double score, ConfidenceLevel level, int warnings)
    {
        // The balanced flag fills two arguments at once and the amount is fixed at 1100; the
        // double inputs are cast because attribute arguments cannot be decimals.
        var a = ConfidenceScorer.Evaluate((decimal)ocr, balanced, balanced, 1100m, tNumber, tValid, ruleHit);
        Assert.Equal((decimal)score, a.OverallScore);
        Assert.Equal(level, a.Level);
        Assert.Equal(warnings, a.Warnings.Count);
    }

    /// <summary>
    /// That is 84 half-width units, beyond the 64-unit default summary limit of the desktop export.
    /// </summary>
    private static readonly string LongSummary = string.Concat(Enumerable.Repeat("事務用品購入", 7)); // 42 full-width characters

    /// <summary>
    /// Listed out of date order: the composite comes first but is dated a day after the
    /// long-summary entry, and the debit-only entry is dated last.
    /// </summary>
    private static List<JournalEntry> SampleEntries() =>
    [
        new() { Date = new DateTime(2025, 4, 2), Summary = "複合", IsQualifiedInvoice = true, Lines = [Line(1, "DEBIT", "消耗品費", 1100, "課対仕入込10%適格"), Line(2, "DEBIT", "会議費", 550, "課対仕入込10%適格"), Line(3, "CREDIT", "未払金", 1650)] },
        new() { Date = new DateTime(2025, 4, 1), Summary = LongSummary, IsQualifiedInvoice = true, Lines = [Line(1, "DEBIT", "消耗品費", 1100, "課対仕入込10%適格"), Line(2, "CREDIT", "現金", 1100)] },
        new() { Date = new DateTime(2025, 4, 3), Summary = "片側のみ", Lines = [Line(1, "DEBIT", "消耗品費", 100)] },
    ];

    [Fact]
    public void YayoiDesktopCsvHas25ColumnsInShiftJis()
    {
        TestEnvironment.UseFreshDataFolder(); // default settings: summary limit 64 half-width units
        var bytes = AccountingExporter.ExportYayoiCsv(SampleEntries());
        Assert.NotEqual(0xEF, bytes[0]); // no UTF-8 BOM
        // Decoding with Shift_JIS, code page 932, must give back the account names that a UTF-8
        // decode of the same bytes does not contain.
        var text = Encoding.GetEncoding(932).GetString(bytes);
        Assert.DoesNotContain("消耗品費", Encoding.UTF8.GetString(bytes));

        var rows = text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Select(r => r.Split(',')).ToList();
        Assert.Equal(4, rows.Count); // 1 + 2 composite rows + 1 debit-only row
        Assert.All(rows, r => Assert.Equal(25, r.Length));
        // The long-summary entry comes first although it is listed second, so rows follow the
        // entry date; its row carries 2111 and sequence 000001 ahead of the date and debit
        // account.
        Assert.Equal(new[] { "2111", "000001", "", "2025/04/01", "消耗品費" }, rows[0][..5]);
        // The value in column 9 matches the tax share inside the amount: 1100 × 10/110 = 100.
        Assert.Equal(("1100", "100", "0"), (rows[0][8], rows[0][9], rows[0][19]));
        // 32 full-width characters fill the 64-unit limit exactly, so truncation stops there.
        Assert.Equal(LongSummary[..32], rows[0][16]);
        // The composite's rows carry 2110 and then 2101, and its second row has sequence 000002,
        // one past the first entry.
        Assert.Equal(("2110", "2101", "000002"), (rows[1][0], rows[2][0], rows[2][1]));
        // Each debit line gets its own row against the single credit account 未払金, and 550 gives
        // tax of 50 by the same 10/110 share.
        Assert.Equal(("会議費", "550", "50", "未払金", "3"), (rows[2][4], rows[2][8], rows[2][9], rows[2][10], rows[2][19]));
    }

    [Fact]
    public void YayoiNextCsvHas27ColumnsAndCounterpartyForPayables()
    {
        TestEnvironment.UseFreshDataFolder();
        // The receipt is marked unqualified while the entry says qualified, which shows which of
        // the two the export follows.
        var receipt = new Receipt { VendorName = "山田商店", OriginalFileName = "r1.jpg", IsQualifiedInvoice = false };
        var entry = new JournalEntry { ReceiptId = receipt.Id, Date = new DateTime(2025, 4, 1), Summary = LongSummary, IsQualifiedInvoice = true, Lines = [Line(1, "DEBIT", "消耗品費", 1100, "課対仕入10%"), Line(2, "CREDIT", "未払金", 1100)] };

        // UTF-8 and the Next edition are chosen for this call; the dictionary lets the export find
        // the receipt through the entry's ReceiptId.
        var bytes = AccountingExporter.ExportYayoiCsv([entry], null, new Dictionary<Guid, Receipt> { [receipt.Id] = receipt }, useUtf8: true, overrideTargetEdition: "YAYOI_NEXT");
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var row = Encoding.UTF8.GetString(bytes[3..]).TrimEnd('\r', '\n').Split(',');
        Assert.Equal(27, row.Length);
        // Unlike the desktop layout, where column 1 held 000001, it is empty here.
        Assert.Equal("", row[1]);
        Assert.Equal("課対仕入込10%区分80%", row[7]); // qualification comes from the linked receipt
        // The 42-character summary is kept whole in this edition.
        Assert.Equal(LongSummary, row[16]);
        // With 未払金 as the credit, the last column names the receipt's vendor and the one before it
        // stays empty.
        Assert.Equal(("", "山田商店"), (row[25], row[26]));
    }

    [Fact]
    public void FreeeAndMoneyForwardCsvAreUtf8WithTheirColumns()
    {
        // Both exporters take the same three sample entries; freee rows have 13 columns and Money
        // Forward rows 14.
        var freee = AccountingExporter.ExportFreeeCsv(SampleEntries());
        var mf = AccountingExporter.ExportMoneyForwardCsv(SampleEntries());
        foreach (var (bytes, columns) in new[] { (freee, 13), (mf, 14) })
        {
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
            var rows = Encoding.UTF8.GetString(bytes[3..]).Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Select(r => r.Split(',')).ToList();
            Assert.Equal(4, rows.Count); // header + 1 + 2 composite rows; the one-sided entry is skipped
            Assert.All(rows, r => Assert.Equal(columns, r.Length));
        }

        var freeeRow = Encoding.UTF8.GetString(freee[3..]).Split("\r\n")[1];
        // Row 1 is the earliest entry, with a dash date and quoted account names, each side's
        // amount followed by 0, and 対象外 on the credit side from the Line default.
        Assert.StartsWith("2025-04-01,\"消耗品費\",\"\",\"課対仕入込10%適格\",1100,0,\"現金\",\"\",\"対象外\",1100,0,", freeeRow);
        var mfRows = Encoding.UTF8.GetString(mf[3..]).Split("\r\n");
        // Money Forward numbers each entry, and both rows of the composite share number 2 under a
        // slash date.
        Assert.StartsWith("1,2025/04/01,", mfRows[1]);
        Assert.StartsWith("2,2025/04/02,\"消耗品費\"", mfRows[2]);
        Assert.StartsWith("2,2025/04/02,\"会議費\"", mfRows[3]);
        // The composite is a qualified invoice, and its rows end with the quoted 適格 label.
        Assert.EndsWith("\"適格\"", mfRows[3]);
    }

    [Fact]
    public void HalfWidthTruncationCountsFullWidthAsTwo()
    {
        // あ counts 2 and A counts 1, so 3 in all.
        Assert.Equal(3, AccountingExporter.CalculateHalfWidthUnits("あA"));
        // Two あ need 4 units; with 3 allowed only the first fits, and no half of a character is
        // kept.
        Assert.Equal("あ", AccountingExporter.TruncateHalfWidth("ああ", 3));
        // a, あ and b use 1 + 2 + 1 = 4 units, the whole limit, so c is the first character cut.
        Assert.Equal("aあb", AccountingExporter.TruncateHalfWidth("aあbc", 4));
        // The pair does not fit in 1 unit, and truncation stops at the first character that does
        // not fit, so the a after it is dropped too.
        Assert.Equal("", AccountingExporter.TruncateHalfWidth("𠮷a", 1)); // a surrogate pair is never split
        // Null input gives an empty string.
        Assert.Equal("", AccountingExporter.TruncateHalfWidth(null, 10));
    }
}
