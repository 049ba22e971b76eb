/*
 * Turns journal entries into CSV import files for three accounting layouts and returns the encoded
 * bytes. ExportYayoiCsv orders the entries and splits each into debit and credit lines. It picks a
 * row shape from the line counts and normalises tax classes, derives tax amounts and resolves
 * counterparties for each row. It then passes every row to AppendYayoiRow, which writes either a
 * 27-column or a 25-column line into one shared StringBuilder. ExportFreeeCsv and
 * ExportMoneyForwardCsv pair debit and credit lines by index on their own, and their only shared
 * helper is FirstNonEmpty. The output is Shift_JIS (code page 932) or UTF-8 with a BOM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AiAccounting.Core.Domain;

namespace AiAccounting.Core.Exports;

/// <summary>
/// Stateless static exporter; the only shared data is the read-only counterparty account set below,
/// so calls can run in any order.
/// </summary>
public static class AccountingExporter
{
    /// <summary>
    /// Account names whose rows get the receipt's vendor as counterparty in the 27-column output;
    /// matching is exact and case-sensitive, so a name with extra spaces or another spelling gets
    /// no counterparty.
    /// </summary>
    private static readonly HashSet<string> CounterpartyAccounts = new HashSet<string>
    {
        "売掛金", "買掛金", "受取手形", "支払手形", "未収入金", "未払金", "未払費用", "短期借入金", "長期借入金"
    };

    /// <summary>
    /// On .NET Core, Encoding.GetEncoding(932) throws unless the code-pages provider is registered,
    /// so this must run before the Shift_JIS branch at the end of ExportYayoiCsv.
    /// </summary>
    static AccountingExporter()
    {
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// The summary limit is the client's custom length when UseCustomPolicy is set and the length
    /// is positive, otherwise at least 32 half-width units from the desktop settings. Entries with
    /// no lines at all are dropped and consume no voucher number. Output is code page 932 unless
    /// useUtf8 is true.
    /// </summary>
    public static byte[] ExportYayoiCsv(IEnumerable<JournalEntry> entries, ClientCompany? client = null, IReadOnlyDictionary<Guid, Receipt>? receiptMap = null, bool useUtf8 = false, string? overrideTargetEdition = null)
    {
        var sb = new StringBuilder();
        // Counts only entries that produce rows, so voucher numbers have no gaps: the first
        // exported entry is "000001", the second "000002".
        int voucherCounter = 1;

        // オーバーライドを最優先し、次にクライアント設定を適用
        string targetEdition = !string.IsNullOrWhiteSpace(overrideTargetEdition) 
            ? overrideTargetEdition 
            : (client?.YayoiTargetEdition ?? "YAYOI_DESKTOP");
        // The 27-column layout is chosen only when the resolved edition equals "YAYOI_NEXT"
        // ignoring case; any other value, including an unknown one, gives the 25-column layout.
        bool isYayoiNext = string.Equals(targetEdition, "YAYOI_NEXT", StringComparison.OrdinalIgnoreCase);

        string exportDateFormat = client?.ExportDateFormat ?? "SEIREKI";
        string compositeVoucherStyle = client?.CompositeVoucherStyle ?? "BALANCED_ROWS";
        // A plain one-debit, one-credit entry uses "2000" only when the client asks for FLAG_2000;
        // every other value, null included, gives "2111".
        string singleVoucherFlag = string.Equals(client?.SingleVoucherFlag, "FLAG_2000", StringComparison.OrdinalIgnoreCase) ? "2000" : "2111";

        // Client-wide fallbacks used when a line leaves its own sub-account or department blank;
        // without a client they are empty, so the columns stay blank.
        string defaultDebitSubAccount = client?.ExportDebitSubAccount ?? string.Empty;
        string defaultDebitDepartment = client?.ExportDebitDepartment ?? string.Empty;
        string defaultCreditSubAccount = client?.ExportCreditSubAccount ?? string.Empty;
        string defaultCreditDepartment = client?.ExportCreditDepartment ?? string.Empty;
        string defaultGeneratedBy = client?.ExportGeneratedBy ?? string.Empty;
        // The tax input method defaults to TAX_INCLUDED. It decides both the 込 or 内 infix added by
        // NormalizeTaxClassCode and the formula in ComputeLineTaxAmount.
        string taxInputMethod = client?.TaxInputMethod ?? "TAX_INCLUDED";

        // 統一サマリー文字数制限を算出 (クライアントカスタム設定を最優先)
        int summaryUnitsLimit = client != null && client.UseCustomPolicy && client.CustomMaxSummaryLength > 0
            ? client.CustomMaxSummaryLength
            : Math.Max(32, DesktopAppSystemSettings.LoadOrDefault().MaxSummaryLength);

        // Rows follow receipt file names in natural order, then date, so the CSV lines up with the
        // scanned files rather than with the input order.
        var orderedEntries = OrderEntriesByFileName(entries, receiptMap);

        foreach (var entry in orderedEntries)
        {
            // 元の証憑情報の取得
            Receipt? linkedReceipt = null;
            // An empty ReceiptId or an absent map leaves linkedReceipt null, which leaves
            // counterparties blank and falls back to the entry's own qualified-invoice flag.
            if (receiptMap != null && entry.ReceiptId != Guid.Empty)
            {
                receiptMap.TryGetValue(entry.ReceiptId, out linkedReceipt);
            }
            // The receipt's qualified-invoice flag wins over the entry's flag whenever a receipt
            // is found.
            bool isQualifiedInvoiceEntry = linkedReceipt?.IsQualifiedInvoice ?? entry.IsQualifiedInvoice;

            // Side matching ignores case; a line whose Side is neither DEBIT nor CREDIT is
            // silently excluded from both lists. LineNumber decides row order within each side.
            var debitLines = entry.Lines.Where(l => l.Side.Equals("DEBIT", StringComparison.OrdinalIgnoreCase)).OrderBy(l => l.LineNumber).ToList();
            var creditLines = entry.Lines.Where(l => l.Side.Equals("CREDIT", StringComparison.OrdinalIgnoreCase)).OrderBy(l => l.LineNumber).ToList();

            // Only an entry with no lines on either side is skipped; an entry with lines on one
            // side only falls through to the fallback branch below.
            if (debitLines.Count == 0 && creditLines.Count == 0) continue;

            // Every row of one entry shares this number; the 27-column layout does not write it.
            string voucherNo = voucherCounter.ToString("D6");
            voucherCounter++;

            // The date is formatted once per entry; the fallback branch prints it only on the
            // entry's first row.
            string transactionDateStr = FormatTransactionDate(entry.Date, exportDateFormat);

            // Scenario 1: Both are simple 1:1 entries
            if (debitLines.Count == 1 && creditLines.Count == 1)
            {
                // One debit against one credit fits on a single row carrying both sides, with the
                // client's single-voucher flag and type "0".
                var debit = debitLines[0];
                var credit = creditLines[0];

                // Blank debit classes become a default 10% purchase class, while blank credit
                // classes become "対象外"; the isDebit flag drives that difference.
                string debitTaxClass = NormalizeTaxClassCode(debit.TaxClass, taxInputMethod, isQualifiedInvoiceEntry, entry.Date, isDebit: true);
                string creditTaxClass = NormalizeTaxClassCode(credit.TaxClass, taxInputMethod, isQualifiedInvoiceEntry, entry.Date, isDebit: false);

                // Amounts are rounded to whole yen away from zero, so 1234.5 becomes 1235 and -0.5
                // becomes -1.
                long debitAmount = (long)Math.Round(debit.Amount, MidpointRounding.AwayFromZero);
                long debitTaxAmount = ComputeLineTaxAmount(debit, debitTaxClass, taxInputMethod);

                long creditAmount = (long)Math.Round(credit.Amount, MidpointRounding.AwayFromZero);
                long creditTaxAmount = ComputeLineTaxAmount(credit, creditTaxClass, taxInputMethod);

                // The summary takes the first non-blank of debit description, credit description
                // and entry summary; whitespace-only text counts as blank.
                string fullSummary = FirstNonEmpty(debit.Description, credit.Description, entry.Summary);

                // A line's own sub-account and department win; the client default is used only
                // when the line's value is blank.
                string debitSubAcc = FirstNonEmpty(debit.SubAccountName, defaultDebitSubAccount);
                string debitDept = FirstNonEmpty(debit.DepartmentName, defaultDebitDepartment);
                string creditSubAcc = FirstNonEmpty(credit.SubAccountName, defaultCreditSubAccount);
                string creditDept = FirstNonEmpty(credit.DepartmentName, defaultCreditDepartment);

                // Both counterparties come from the same receipt vendor, but each is filled only
                // if its own account is in the counterparty set.
                string finalDebitCounter = ResolveCounterpartyName(debit.AccountName, linkedReceipt?.VendorName, isYayoiNext);
                string finalCreditCounter = ResolveCounterpartyName(credit.AccountName, linkedReceipt?.VendorName, isYayoiNext);

                // The "type" argument here is "0" even though the client flag may be "2000";
                // AppendYayoiRow treats both flags as single-row.
                AppendYayoiRow(
                    sb, isYayoiNext, singleVoucherFlag, voucherNo, transactionDateStr,
                    debit.AccountName, debitSubAcc, debitDept, debitTaxClass, debitAmount, debitTaxAmount,
                    credit.AccountName, creditSubAcc, creditDept, creditTaxClass, creditAmount, creditTaxAmount,
                    fullSummary, type: "0", defaultGeneratedBy, finalDebitCounter, finalCreditCounter, summaryUnitsLimit);
                // The continue stops the entry from also matching the composite or fallback
                // branches.
                continue;
            }

            // Scenario 2: Composite / Multiple lines
            if (!string.Equals(compositeVoucherStyle, "SEPARATE_ROWS", StringComparison.OrdinalIgnoreCase) && debitLines.Count > 1 && creditLines.Count == 1)
            {
                // Several debits against one credit become one row per debit, with the single
                // credit line repeated on each row. This runs unless the client chose
                // SEPARATE_ROWS, in which case such entries go to the fallback.
                var credit = creditLines[0];
                string creditTaxClass = NormalizeTaxClassCode(credit.TaxClass, taxInputMethod, isQualifiedInvoiceEntry, entry.Date, isDebit: false);
                string creditSubAcc = FirstNonEmpty(credit.SubAccountName, defaultCreditSubAccount);
                string creditDept = FirstNonEmpty(credit.DepartmentName, defaultCreditDepartment);
                string finalCreditCounter = ResolveCounterpartyName(credit.AccountName, linkedReceipt?.VendorName, isYayoiNext);

                // For three debits the flags are 2110, 2100 and 2101, marking first, middle and
                // last rows of one composite voucher.
                string[] flags = GenerateIdentifierFlags(debitLines.Count);
                for (int i = 0; i < debitLines.Count; i++)
                {
                    var dLine = debitLines[i];
                    string dTaxClass = NormalizeTaxClassCode(dLine.TaxClass, taxInputMethod, isQualifiedInvoiceEntry, entry.Date, isDebit: true);
                    long dAmount = (long)Math.Round(dLine.Amount, MidpointRounding.AwayFromZero);
                    long dTax = ComputeLineTaxAmount(dLine, dTaxClass, taxInputMethod);
                    string rowSummary = FirstNonEmpty(dLine.Description, credit.Description, entry.Summary);
                    string dSubAcc = FirstNonEmpty(dLine.SubAccountName, defaultDebitSubAccount);
                    string dDept = FirstNonEmpty(dLine.DepartmentName, defaultDebitDepartment);
                    string dCounter = ResolveCounterpartyName(dLine.AccountName, linkedReceipt?.VendorName, isYayoiNext);

                    // The credit amount on each row is that row's debit amount, so every row
                    // balances: debits 1000 and 2000 against one 3000 credit give rows 1000/1000
                    // and 2000/2000. The credit tax is written as 0 on every row.
                    AppendYayoiRow(
                        sb, isYayoiNext, flags[i], voucherNo, transactionDateStr,
                        dLine.AccountName, dSubAcc, dDept, dTaxClass, dAmount, dTax,
                        credit.AccountName, creditSubAcc, creditDept, creditTaxClass, dAmount, 0, rowSummary, 
                        type: flags[i] == "2111" ? "0" : "3", defaultGeneratedBy, dCounter, finalCreditCounter, summaryUnitsLimit);
                }
                continue;
            }

            // Mirror of the previous branch for one debit against several credits: the debit line
            // repeats and each row's debit amount equals that row's credit amount.
            if (!string.Equals(compositeVoucherStyle, "SEPARATE_ROWS", StringComparison.OrdinalIgnoreCase) && debitLines.Count == 1 && creditLines.Count > 1)
            {
                var debit = debitLines[0];
                string dTaxClass = NormalizeTaxClassCode(debit.TaxClass, taxInputMethod, isQualifiedInvoiceEntry, entry.Date, isDebit: true);
                string dSubAcc = FirstNonEmpty(debit.SubAccountName, defaultDebitSubAccount);
                string dDept = FirstNonEmpty(debit.DepartmentName, defaultDebitDepartment);
                string dCounter = ResolveCounterpartyName(debit.AccountName, linkedReceipt?.VendorName, isYayoiNext);

                // The flags come from the credit count here because credits drive the row count;
                // each row's debit tax is written as 0.
                string[] flags = GenerateIdentifierFlags(creditLines.Count);
                for (int i = 0; i < creditLines.Count; i++)
                {
                    var cLine = creditLines[i];
                    string cTaxClass = NormalizeTaxClassCode(cLine.TaxClass, taxInputMethod, isQualifiedInvoiceEntry, entry.Date, isDebit: false);
                    long cAmount = (long)Math.Round(cLine.Amount, MidpointRounding.AwayFromZero);
                    long cTax = ComputeLineTaxAmount(cLine, cTaxClass, taxInputMethod);
                    string rowSummary = FirstNonEmpty(cLine.Description, debit.Description, entry.Summary);
                    string cSubAcc = FirstNonEmpty(cLine.SubAccountName, defaultCreditSubAccount);
                    string cDept = FirstNonEmpty(cLine.DepartmentName, defaultCreditDepartment);
                    string cCounter = ResolveCounterpartyName(cLine.AccountName, linkedReceipt?.VendorName, isYayoiNext);

                    AppendYayoiRow(
                        sb, isYayoiNext, flags[i], voucherNo, transactionDateStr,
                        debit.AccountName, dSubAcc, dDept, dTaxClass, cAmount, 0,
                        cLine.AccountName, cSubAcc, cDept, cTaxClass, cAmount, cTax, rowSummary, 
                        type: flags[i] == "2111" ? "0" : "3", defaultGeneratedBy, dCounter, cCounter, summaryUnitsLimit);
                }
                continue;
            }

            // Scenario 3 / Fallback: Many-to-many or multiple debit/credit lines
            {
                // Every line becomes its own one-sided row, debits first, then credits. This
                // handles many-to-many entries, one-sided entries and any composite entry under
                // SEPARATE_ROWS.
                var combinedLines = debitLines.Concat(creditLines).ToList();
                string[] flags = GenerateIdentifierFlags(combinedLines.Count);
                for (int i = 0; i < combinedLines.Count; i++)
                {
                    var line = combinedLines[i];
                    bool isDebit = line.Side.Equals("DEBIT", StringComparison.OrdinalIgnoreCase);
                    // Only the first row carries the date; later rows in the same voucher leave it
                    // empty.
                    string rowDate = (i == 0) ? transactionDateStr : string.Empty;
                    string rowSummary = FirstNonEmpty(line.Description, entry.Summary);
                    string taxClass = NormalizeTaxClassCode(line.TaxClass, taxInputMethod, isQualifiedInvoiceEntry, entry.Date, isDebit);
                    long amt = (long)Math.Round(line.Amount, MidpointRounding.AwayFromZero);
                    long tax = ComputeLineTaxAmount(line, taxClass, taxInputMethod);
                    string counterpartyName = ResolveCounterpartyName(line.AccountName, linkedReceipt?.VendorName, isYayoiNext);

                    // The empty side gets account and sub-account blanks, "対象外" as its tax class
                    // and a null tax, which prints as an empty column rather than 0.
                    AppendYayoiRow(
                        sb, isYayoiNext, flags[i], voucherNo, rowDate,
                        debitAccountName: isDebit ? line.AccountName : string.Empty,
                        debitSubAccount: isDebit ? FirstNonEmpty(line.SubAccountName, defaultDebitSubAccount) : string.Empty,
                        debitDepartment: isDebit ? FirstNonEmpty(line.DepartmentName, defaultDebitDepartment) : string.Empty,
                        debitTaxClassCode: isDebit ? taxClass : "対象外",
                        debitAmount: isDebit ? amt : 0,
                        debitTaxAmount: isDebit ? tax : (long?)null,
                        creditAccountName: isDebit ? string.Empty : line.AccountName,
                        creditSubAccount: isDebit ? string.Empty : FirstNonEmpty(line.SubAccountName, defaultCreditSubAccount),
                        creditDepartment: isDebit ? string.Empty : FirstNonEmpty(line.DepartmentName, defaultCreditDepartment),
                        creditTaxClassCode: isDebit ? "対象外" : taxClass,
                        creditAmount: isDebit ? 0 : amt,
                        creditTaxAmount: isDebit ? (long?)null : tax,
                        summary: rowSummary,
                        type: flags[i] == "2111" ? "0" : "3", defaultGeneratedBy, isDebit ? counterpartyName : string.Empty, isDebit ? string.Empty : counterpartyName, summaryUnitsLimit);
                }
            }
        }

        // GetBytes never emits the preamble, so the BOM is copied in front by hand to produce a
        // UTF-8 file with a signature.
        if (useUtf8)
        {
            var encodingUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
            var bom = encodingUtf8.GetPreamble();
            var bytes = encodingUtf8.GetBytes(sb.ToString());
            byte[] result = new byte[bom.Length + bytes.Length];
            int off = 0;
            bom.CopyTo(result, off); off += bom.Length;
            bytes.CopyTo(result, off); off += bytes.Length;
            return result;
        }

        // Code page 932 is Shift_JIS; characters it cannot represent are replaced by the encoder's
        // fallback character instead of throwing.
        return System.Text.Encoding.GetEncoding(932).GetBytes(sb.ToString());
    }

    /// <summary>
    /// Writes one CSV line ending in CRLF. Rows in the 27-column layout have no voucher number,
    /// type or generator and end with the two counterparty columns. Rows in the 25-column layout
    /// carry the voucher number, type and generator, default blank tax classes to "対象外" and limit
    /// the summary in half-width units.
    /// </summary>
    private static void AppendYayoiRow(StringBuilder sb, bool isYayoiNext, string identifierFlag, string voucherNo, string transactionDate,
        string debitAccountName, string debitSubAccount, string debitDepartment, string debitTaxClassCode, long debitAmount, long? debitTaxAmount,
        string creditAccountName, string creditSubAccount, string creditDepartment, string creditTaxClassCode, long creditAmount, long? creditTaxAmount,
        string summary, string type, string generatedBy, string debitCounterpartyName, string creditCounterpartyName, int maxSummaryUnits = 64)
    {
        if (isYayoiNext)
        {
            // 弥生会計 next 27列 形式
            string[] cols = new string[27];
            // Column 1 stays empty in this layout, so the identifier flags alone group composite
            // rows.
            cols[0] = identifierFlag;
            cols[1] = string.Empty; // 伝票No.
            cols[2] = string.Empty; // 決算
            cols[3] = transactionDate;
            cols[4] = debitAccountName;
            cols[5] = debitSubAccount;
            cols[6] = debitDepartment;
            cols[7] = debitTaxClassCode;
            cols[8] = debitAmount.ToString();
            cols[9] = debitTaxAmount?.ToString() ?? string.Empty;
            cols[10] = creditAccountName;
            cols[11] = creditSubAccount;
            cols[12] = creditDepartment;
            cols[13] = creditTaxClassCode;
            cols[14] = creditAmount.ToString();
            cols[15] = creditTaxAmount?.ToString() ?? string.Empty;
            // The limit is never below 256 characters here, and it counts UTF-16 chars rather than
            // width, so a 300-unit client limit still allows 300 chars.
            cols[16] = TruncateChars(summary, Math.Max(maxSummaryUnits, 256)); // Yayoi Next HF は 256 文字に対応
            cols[17] = string.Empty; // 番号
            cols[18] = string.Empty; // 期日
            cols[19] = string.Empty; // タイプ
            cols[20] = string.Empty; // 生成元
            cols[21] = string.Empty; // 仕訳メモ
            cols[22] = "0"; // 付箋1
            cols[23] = string.Empty; // 付箋2
            cols[24] = "no"; // 調整フラグ
            // Filled only for accounts in the counterparty set; ResolveCounterpartyName already
            // returns empty for every other account.
            cols[25] = debitCounterpartyName;
            cols[26] = creditCounterpartyName;

            // Each field is quoted only when it contains a comma, quote or line break, so plain
            // fields stay bare.
            sb.Append(string.Join(",", cols.Select(CsvEscape))).Append("\r\n");
            return;
        }

        // 弥生会計 25列 デスクトップ形式
        bool isSingleRow = (identifierFlag == "2111" || identifierFlag == "2000");
        // Single-row flags keep the given type unless it is empty or "3", which become "0";
        // composite flags keep the given type, and an empty one becomes "3". For flag 2110 with
        // type "" the column is "3".
        string rowType = isSingleRow ? (!string.IsNullOrEmpty(type) && type != "3" ? type : "0") : (string.IsNullOrEmpty(type) ? "3" : type);

        // 25 slots, indexes 0 to 24.
        string[] cols24 = new string[25];
        cols24[0] = identifierFlag;
        cols24[1] = voucherNo;
        cols24[2] = string.Empty; // 決算
        cols24[3] = transactionDate;
        cols24[4] = debitAccountName;
        cols24[5] = debitSubAccount;
        cols24[6] = debitDepartment;
        // A blank tax class is written as "対象外" so the column is never empty.
        cols24[7] = string.IsNullOrWhiteSpace(debitTaxClassCode) ? "対象外" : debitTaxClassCode;
        cols24[8] = debitAmount.ToString();
        cols24[9] = debitTaxAmount?.ToString() ?? string.Empty;
        cols24[10] = creditAccountName;
        cols24[11] = creditSubAccount;
        cols24[12] = creditDepartment;
        cols24[13] = string.IsNullOrWhiteSpace(creditTaxClassCode) ? "対象外" : creditTaxClassCode;
        cols24[14] = creditAmount.ToString();
        cols24[15] = creditTaxAmount?.ToString() ?? string.Empty;
        // Limits the summary by display width: with a limit of 5, "あいう" becomes "あい" because each
        // full-width char counts 2.
        cols24[16] = TruncateHalfWidth(summary, maxSummaryUnits);
        cols24[17] = string.Empty; // 番号
        cols24[18] = string.Empty; // 期日
        cols24[19] = rowType; // タイプ
        cols24[20] = generatedBy;
        cols24[21] = string.Empty; // 仕訳メモ
        cols24[22] = "0"; // 付箋1
        cols24[23] = string.Empty; // 付箋2
        cols24[24] = "no"; // 調整フラグ

        // Same CRLF-terminated, minimally quoted line as the 27-column branch.
        sb.Append(string.Join(",", cols24.Select(CsvEscape))).Append("\r\n");
    }

    /// <summary>
    /// Materialises the input once. With no receipts the order is by date only; OrderBy is stable,
    /// so entries with equal dates keep their input order.
    /// </summary>
    private static IReadOnlyList<JournalEntry> OrderEntriesByFileName(IEnumerable<JournalEntry> entries, IReadOnlyDictionary<Guid, Receipt>? receiptMap)
    {
        var list = entries.ToList();
        if (receiptMap == null || receiptMap.Count == 0)
        {
            return list.OrderBy(e => e.Date).ToList();
        }

        // List.Sort is not stable, so entries with the same file name and date may swap places
        // between runs.
        list.Sort((a, b) =>
        {
            receiptMap.TryGetValue(a.ReceiptId, out var ra);
            receiptMap.TryGetValue(b.ReceiptId, out var rb);

            // Entries without a matching receipt get an empty name, which sorts before any
            // non-empty name.
            string fnA = ra?.OriginalFileName ?? string.Empty;
            string fnB = rb?.OriginalFileName ?? string.Empty;

            int cmpFile = NaturalCompare(fnA, fnB);
            if (cmpFile != 0) return cmpFile;

            return a.Date.CompareTo(b.Date);
        });

        return list;
    }

    /// <summary>
    /// Splitting on a captured digit group keeps the digits as their own parts: "img2.jpg" becomes
    /// "img", "2", ".jpg" and "img10.jpg" becomes "img", "10", ".jpg", so 2 sorts before 10.
    /// </summary>
    private static int NaturalCompare(string a, string b)
    {
        // 数値ブロックを分割して比較する自然な名前順ソート
        var ac = System.Text.RegularExpressions.Regex.Split(a ?? string.Empty, @"([0-9]+)");
        var bc = System.Text.RegularExpressions.Regex.Split(b ?? string.Empty, @"([0-9]+)");

        int minLen = Math.Min(ac.Length, bc.Length);
        for (int i = 0; i < minLen; i++)
        {
            if (ac[i] == bc[i]) continue;

            // Equal numeric values with different text, such as "02" and "2", compare equal here
            // and are then ordered by the text comparison below. Digit runs too long for a long
            // fail to parse and are compared as text.
            if (long.TryParse(ac[i], out long numA) && long.TryParse(bc[i], out long numB))
            {
                int numCmp = numA.CompareTo(numB);
                if (numCmp != 0) return numCmp;
            }

            // Non-numeric parts compare ordinally, ignoring case, so "A1" and "a1" tie at this
            // step.
            int cmp = string.Compare(ac[i], bc[i], StringComparison.OrdinalIgnoreCase);
            if (cmp != 0) return cmp;
        }
        // When all shared parts are equal, the name with fewer parts sorts first.
        return ac.Length.CompareTo(bc.Length);
    }

    /// <summary>
    /// A non-positive count gives an empty array, and one line gives the single-row flag "2111".
    /// Longer runs start with 2110, end with 2101 and use 2100 between; two lines give 2110 then
    /// 2101.
    /// </summary>
    private static string[] GenerateIdentifierFlags(int lineCount)
    {
        if (lineCount <= 0) return Array.Empty<string>();
        if (lineCount == 1) return new[] { "2111" };

        var flags = new string[lineCount];
        for (int i = 0; i < lineCount; i++)
        {
            if (i == 0) flags[i] = "2110";
            else if (i == lineCount - 1) flags[i] = "2101";
            else flags[i] = "2100";
        }
        return flags;
    }

    /// <summary>
    /// Turns a line's tax class into the form written to the CSV. Blank classes get a default.
    /// Exempt or out-of-scope classes pass through unchanged. Purchase or sales classes get the 込
    /// or 内 infix, and 8% becomes the reduced-rate form. The result then goes through
    /// TaxCalculator.ConvertTaxClassForQualification with the qualified flag and transaction date.
    /// </summary>
    private static string NormalizeTaxClassCode(string? rawTaxClass, string taxInputMethod, bool isQualifiedInvoice, DateTime transactionDate, bool isDebit)
    {
        if (string.IsNullOrWhiteSpace(rawTaxClass))
        {
            // Blank credit classes become "対象外" without the qualification step; blank debit
            // classes assume a 10% purchase class in the client's input method.
            if (!isDebit) return "対象外";
            string baseTax = taxInputMethod == "TAX_EXCLUDED" ? "課対仕入内10%適格" : "課対仕入込10%適格";
            return Accounting.TaxCalculator.ConvertTaxClassForQualification(baseTax, isQualifiedInvoice, transactionDate);
        }

        // Trimming lets padded input match the exact comparisons and prefixes below.
        string tc = rawTaxClass.Trim();
        if (tc == "対象外" || tc.Contains("非課") || tc.Contains("不課"))
        {
            return tc;
        }

        // 課対仕入/課税売上 であれば、方式(内/込)をプレフィックスに挿入
        string mode = taxInputMethod == "TAX_EXCLUDED" ? "内" : "込";
        // The infix is inserted only when neither 込 nor 内 is present, so an already marked class
        // is not changed twice.
        if (!tc.Contains('込') && !tc.Contains('内'))
        {
            if (tc.StartsWith("課対仕入", StringComparison.Ordinal))
            {
                // The prefix is four chars long, so with TAX_INCLUDED "課対仕入10%" becomes
                // "課対仕入込10%".
                tc = "課対仕入" + mode + tc.Substring(4);
            }
            else if (tc.StartsWith("課税売上", StringComparison.Ordinal))
            {
                tc = "課税売上" + mode + tc.Substring(4);
            }
        }

        // 軽減税率対応
        if (tc.Contains("8%", StringComparison.Ordinal) && !tc.Contains("軽減8%", StringComparison.Ordinal))
        {
            // Every "8%" in the text is rewritten, so "課税売上込8%" becomes "課税売上込軽減8%"; the Contains
            // check prevents a second prefix on later calls.
            tc = tc.Replace("8%", "軽減8%", StringComparison.Ordinal);
        }

        // The qualification conversion runs on every non-blank, non-exempt class.
        return Accounting.TaxCalculator.ConvertTaxClassForQualification(tc, isQualifiedInvoice, transactionDate);
    }

    /// <summary>
    /// Uses the line's own positive tax rounded to yen. Otherwise it derives tax from the rate
    /// found in the class text. Exempt, zero-amount and unrecognised classes give 0.
    /// </summary>
    private static long ComputeLineTaxAmount(JournalLine line, string resolvedTaxClass, string taxInputMethod)
    {
        // Zero or negative stored tax is ignored and recomputed from the amount.
        if (line.TaxAmount > 0)
        {
            return (long)Math.Round(line.TaxAmount, MidpointRounding.AwayFromZero);
        }

        // These are the same markers that NormalizeTaxClassCode passes through untouched.
        if (resolvedTaxClass == "対象外" || resolvedTaxClass.Contains("非課", StringComparison.Ordinal) || resolvedTaxClass.Contains("不課", StringComparison.Ordinal))
        {
            return 0;
        }

        decimal amt = line.Amount;
        if (amt == 0) return 0;

        // The amount counts as tax-inclusive when the class contains 込 or 内, or the client method
        // is TAX_INCLUDED; only with neither does the plain percentage apply.
        bool isInclusive = resolvedTaxClass.Contains('内') || resolvedTaxClass.Contains('込') || taxInputMethod == "TAX_INCLUDED";

        // The 10% check comes first. A 10% class with amount 1100 inclusive gives 1100*10/110 =
        // 100, and 1000 exclusive gives 100.
        if (resolvedTaxClass.Contains("10%", StringComparison.Ordinal))
        {
            if (!isInclusive) return (long)Math.Round(amt * 0.10m, MidpointRounding.AwayFromZero);
            return (long)Math.Round(amt * 10m / 110m, MidpointRounding.AwayFromZero);
        }
        if (resolvedTaxClass.Contains("8%", StringComparison.Ordinal))
        {
            if (!isInclusive) return (long)Math.Round(amt * 0.08m, MidpointRounding.AwayFromZero);
            return (long)Math.Round(amt * 8m / 108m, MidpointRounding.AwayFromZero);
        }
        if (resolvedTaxClass.Contains("5%", StringComparison.Ordinal))
        {
            if (!isInclusive) return (long)Math.Round(amt * 0.05m, MidpointRounding.AwayFromZero);
            return (long)Math.Round(amt * 5m / 105m, MidpointRounding.AwayFromZero);
        }

        // A class that names no 10%, 8% or 5% rate gets no tax.
        return 0;
    }

    /// <summary>
    /// Returns the receipt vendor only in the 27-column layout and only for a counterparty-set
    /// account, otherwise empty; a missing vendor also gives empty.
    /// </summary>
    private static string ResolveCounterpartyName(string? accountName, string? vendorName, bool isYayoiNext)
    {
        if (!isYayoiNext || string.IsNullOrWhiteSpace(accountName)) return string.Empty;
        if (!CounterpartyAccounts.Contains(accountName)) return string.Empty;
        return vendorName ?? string.Empty;
    }

    /// <summary>
    /// A blank format or SEIREKI gives yyyy/MM/dd. The WAREKI formats use the era's letter or name
    /// with a two-digit era year, and any other value falls back to the Western date.
    /// </summary>
    public static string FormatTransactionDate(DateTime date, string format = "SEIREKI")
    {
        string mm = date.Month.ToString("D2");
        string dd = date.Day.ToString("D2");

        // The Western branch returns before the era lookup below.
        if (string.IsNullOrWhiteSpace(format) || format.Equals("SEIREKI", StringComparison.OrdinalIgnoreCase))
        {
            return $"{date.Year:D4}/{mm}/{dd}";
        }

        (string code, string kanji, int baseYear) = date >= new DateTime(2019, 5, 1) ? ("R", "令和", 2018) :
                                                    date >= new DateTime(1989, 1, 8) ? ("H", "平成", 1988) :
                                                    date >= new DateTime(1926, 12, 25) ? ("S", "昭和", 1925) :
                                                    date >= new DateTime(1912, 7, 30) ? ("T", "大正", 1911) :
                                                    ("M", "明治", 1867);

        // Year minus the era's base year: 2024-03-05 is in the era starting 2019-05-01 with base
        // 2018, so WAREKI_ALPHA gives R06/03/05.
        var eraYear = date.Year - baseYear;
        var eraYy = eraYear.ToString("D2");

        // The format name is matched ignoring case; unknown names give the Western date.
        return format.ToUpperInvariant() switch
        {
            "WAREKI_DOT" => $"{code}.{eraYy}/{mm}/{dd}",
            "WAREKI_ALPHA" => $"{code}{eraYy}/{mm}/{dd}",
            "WAREKI_KANJI" => $"{kanji}{eraYy}/{mm}/{dd}",
            _ => $"{date.Year:D4}/{mm}/{dd}"
        };
    }

    /// <summary>
    /// Counts display width: code points below 256 count 1 and all others 2, so "ABあ" is 4 units.
    /// </summary>
    public static int CalculateHalfWidthUnits(string? s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        int units = 0;
        foreach (var rune in s.EnumerateRunes())
        {
            // Runes keep surrogate pairs together, so an emoji counts once as 2 units, not as two
            // chars.
            units += (rune.Value < 256) ? 1 : 2;
        }
        return units;
    }

    /// <summary>
    /// Keeps whole runes while they fit and stops at the first that would exceed the limit; a limit
    /// of 0 or less gives an empty string.
    /// </summary>
    public static string TruncateHalfWidth(string? s, int maxUnits)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;

        int units = 0;
        var sb = new StringBuilder();
        foreach (var rune in s.EnumerateRunes())
        {
            int w = (rune.Value < 256) ? 1 : 2;
            // The loop breaks rather than skips, so a narrow char after a wide one that failed to
            // fit is not added.
            if (units + w > maxUnits) break;
            units += w;
            sb.Append(rune.ToString());
        }
        return sb.ToString();
    }

    /// <summary>
    /// Cuts by UTF-16 length, not by width.
    /// </summary>
    private static string TruncateChars(string? s, int maxChars)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        return s.Length > maxChars ? s.Substring(0, maxChars) : s;
    }

    /// <summary>
    /// Returns the first candidate that is not null, empty or whitespace, unchanged and untrimmed,
    /// or empty if none qualify.
    /// </summary>
    private static string FirstNonEmpty(params string?[] candidates)
    {
        foreach (var c in candidates)
        {
            if (!string.IsNullOrWhiteSpace(c)) return c!;
        }
        return string.Empty;
    }

    /// <summary>
    /// Doubles embedded quotes and wraps the field only when it contains a comma, quote, CR or LF;
    /// null becomes an empty field.
    /// </summary>
    public static string CsvEscape(string? value)
    {
        var v = value ?? string.Empty;
        // A new array is built on every call; only these four chars trigger quoting.
        if (v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
        {
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        }
        return v;
    }

    /// <summary>
    /// Writes one header and then rows pairing the i-th debit with the i-th credit. The amounts and
    /// tax come straight from the lines, without NormalizeTaxClassCode or ComputeLineTaxAmount.
    /// Output is UTF-8 with a BOM.
    /// </summary>
    public static byte[] ExportFreeeCsv(IEnumerable<JournalEntry> entries)
    {
        var sb = new StringBuilder();
        sb.Append("取引日,借方勘定科目,借方補助科目,借方税区分,借方金額,借方消費税額,貸方勘定科目,貸方補助科目,貸方税区分,貸方金額,貸方消費税額,摘要,適格請求書発行事業者登録番号\r\n");

        foreach (var entry in entries.OrderBy(e => e.Date))
        {
            var debitLines = entry.Lines.Where(l => l.Side.Equals("DEBIT", StringComparison.OrdinalIgnoreCase)).OrderBy(l => l.LineNumber).ToList();
            var creditLines = entry.Lines.Where(l => l.Side.Equals("CREDIT", StringComparison.OrdinalIgnoreCase)).OrderBy(l => l.LineNumber).ToList();

            // Unlike ExportYayoiCsv, an entry missing either side is skipped entirely.
            if (debitLines.Count == 0 || creditLines.Count == 0) continue;

            int maxLines = Math.Max(debitLines.Count, creditLines.Count);
            for (int i = 0; i < maxLines; i++)
            {
                // When one side has a single line it repeats on every row; when both sides have
                // several and this side runs out, the row leaves it blank.
                var dLine = i < debitLines.Count ? debitLines[i] : (debitLines.Count == 1 ? debitLines[0] : null);
                var cLine = i < creditLines.Count ? creditLines[i] : (creditLines.Count == 1 ? creditLines[0] : null);

                // With one debit and several credits, each row's debit amount is that row's credit
                // amount: debit 3000 against credits 1000 and 2000 gives rows 1000/1000 and
                // 2000/2000.
                long dAmt = dLine != null ? (long)Math.Round(debitLines.Count == 1 && creditLines.Count > 1 && cLine != null ? cLine.Amount : dLine.Amount, MidpointRounding.AwayFromZero) : 0;
                // A repeated single line carries its tax only on its own row, so the tax is not
                // counted twice.
                long dTax = dLine != null && i < debitLines.Count ? (long)Math.Round(dLine.TaxAmount, MidpointRounding.AwayFromZero) : 0;
                long cAmt = cLine != null ? (long)Math.Round(creditLines.Count == 1 && debitLines.Count > 1 && dLine != null ? dLine.Amount : cLine.Amount, MidpointRounding.AwayFromZero) : 0;
                long cTax = cLine != null && i < creditLines.Count ? (long)Math.Round(cLine.TaxAmount, MidpointRounding.AwayFromZero) : 0;
                // The credit class defaults to "対象外" when blank, while the debit class is written
                // as stored, possibly empty.
                string cTaxClass = cLine != null && !string.IsNullOrWhiteSpace(cLine.TaxClass) ? cLine.TaxClass! : "対象外";
                string rowSummary = FirstNonEmpty(dLine?.Description, cLine?.Description, entry.Summary);

                // Every text field is always quoted through QuoteCsv; the date uses ISO dashes and
                // the final column is the entry's invoice number.
                var cols = new string[]
                {
                    entry.Date.ToString("yyyy-MM-dd"),
                    QuoteCsv(dLine?.AccountName),
                    QuoteCsv(dLine?.SubAccountName),
                    QuoteCsv(dLine?.TaxClass),
                    dAmt.ToString(),
                    dTax.ToString(),
                    QuoteCsv(cLine?.AccountName),
                    QuoteCsv(cLine?.SubAccountName),
                    QuoteCsv(cTaxClass),
                    cAmt.ToString(),
                    cTax.ToString(),
                    QuoteCsv(rowSummary),
                    QuoteCsv(entry.InvoiceNumber)
                };

                sb.Append(string.Join(",", cols)).Append("\r\n");
            }
        }

        // GetBytes omits the preamble, so the BOM is prepended by hand.
        var encoding = new UTF8Encoding(true);
        var bom = encoding.GetPreamble();
        var bytes = encoding.GetBytes(sb.ToString());
        byte[] res = new byte[bom.Length + bytes.Length];
        int offset = 0;
        bom.CopyTo(res, offset); offset += bom.Length;
        bytes.CopyTo(res, offset); offset += bytes.Length;
        return res;
    }

    /// <summary>
    /// Same index pairing and amount rules as ExportFreeeCsv, but with a leading transaction
    /// number, slash dates and a qualified-invoice label taken from the entry alone.
    /// </summary>
    public static byte[] ExportMoneyForwardCsv(IEnumerable<JournalEntry> entries)
    {
        var sb = new StringBuilder();
        sb.Append("取引No,取引日,借方勘定科目,借方補助科目,借方税区分,借方金額(円),借方税額,貸方勘定科目,貸方補助科目,貸方税区分,貸方金額(円),貸方税額,摘要,インボイス\r\n");

        // Numbers entries, not rows: every row of one entry shares a number, and skipped entries
        // do not advance it.
        int lineNo = 1;
        foreach (var entry in entries.OrderBy(e => e.Date))
        {
            var debitLines = entry.Lines.Where(l => l.Side.Equals("DEBIT", StringComparison.OrdinalIgnoreCase)).OrderBy(l => l.LineNumber).ToList();
            var creditLines = entry.Lines.Where(l => l.Side.Equals("CREDIT", StringComparison.OrdinalIgnoreCase)).OrderBy(l => l.LineNumber).ToList();

            if (debitLines.Count == 0 || creditLines.Count == 0) continue;

            int maxLines = Math.Max(debitLines.Count, creditLines.Count);
            for (int i = 0; i < maxLines; i++)
            {
                var dLine = i < debitLines.Count ? debitLines[i] : (debitLines.Count == 1 ? debitLines[0] : null);
                var cLine = i < creditLines.Count ? creditLines[i] : (creditLines.Count == 1 ? creditLines[0] : null);

                long dAmt = dLine != null ? (long)Math.Round(debitLines.Count == 1 && creditLines.Count > 1 && cLine != null ? cLine.Amount : dLine.Amount, MidpointRounding.AwayFromZero) : 0;
                long dTax = dLine != null && i < debitLines.Count ? (long)Math.Round(dLine.TaxAmount, MidpointRounding.AwayFromZero) : 0;
                long cAmt = cLine != null ? (long)Math.Round(creditLines.Count == 1 && debitLines.Count > 1 && dLine != null ? dLine.Amount : cLine.Amount, MidpointRounding.AwayFromZero) : 0;
                long cTax = cLine != null && i < creditLines.Count ? (long)Math.Round(cLine.TaxAmount, MidpointRounding.AwayFromZero) : 0;
                string cTaxClass = cLine != null && !string.IsNullOrWhiteSpace(cLine.TaxClass) ? cLine.TaxClass! : "対象外";
                string rowSummary = FirstNonEmpty(dLine?.Description, cLine?.Description, entry.Summary);

                var cols = new string[]
                {
                    lineNo.ToString(),
                    entry.Date.ToString("yyyy/MM/dd"),
                    QuoteCsv(dLine?.AccountName),
                    QuoteCsv(dLine?.SubAccountName),
                    QuoteCsv(dLine?.TaxClass),
                    dAmt.ToString(),
                    dTax.ToString(),
                    QuoteCsv(cLine?.AccountName),
                    QuoteCsv(cLine?.SubAccountName),
                    QuoteCsv(cTaxClass),
                    cAmt.ToString(),
                    cTax.ToString(),
                    QuoteCsv(rowSummary),
                    QuoteCsv(entry.IsQualifiedInvoice ? "適格" : "経過措置")
                };

                sb.Append(string.Join(",", cols)).Append("\r\n");
            }
            // Incremented after all of an entry's rows, so the next entry starts with the next
            // number.
            lineNo++;
        }

        var encoding = new UTF8Encoding(true);
        var bom = encoding.GetPreamble();
        var bytes = encoding.GetBytes(sb.ToString());
        byte[] res = new byte[bom.Length + bytes.Length];
        int offset = 0;
        bom.CopyTo(res, offset); offset += bom.Length;
        bytes.CopyTo(res, offset); offset += bytes.Length;
        return res;
    }

    /// <summary>
    /// Always wraps the value in quotes and doubles embedded quotes; null gives an empty quoted
    /// field.
    /// </summary>
    private static string QuoteCsv(string? value)
    {
        string v = (value ?? string.Empty).Replace("\"", "\"\"");
        return "\"" + v + "\"";
    }
}
