/*
 * Checks that a journal entry balances: it sums the amounts of debit-side and credit-side lines,
 * collects messages for non-positive totals, an imbalance and bad lines, then stores the totals
 * and the balance flag on the entry.
 */
using AiAccounting.Core.Domain;

namespace AiAccounting.Core.Accounting;

/// <summary>
/// 借貸平均統一驗證：確保每筆會計傳票的 Debit == Credit。
/// </summary>
public static class BalanceValidator
{
    public static BalanceValidationResult Validate(JournalEntry entry)
    {
        var errors = new List<string>();

        if (entry.Lines.Count == 0)
        {
            errors.Add("分录明细行不能为空。");
            // An empty entry returns here with zero totals and leaves the entry's own totals and
            // flag untouched.
            return new BalanceValidationResult(false, 0, 0, 0, errors);
        }

        // Side is matched ignoring case, so "debit" counts; lines with any other side value fall
        // into neither total.
        decimal totalDebit = entry.Lines
            .Where(l => string.Equals(l.Side, "DEBIT", StringComparison.OrdinalIgnoreCase))
            .Sum(l => l.Amount);

        decimal totalCredit = entry.Lines
            .Where(l => string.Equals(l.Side, "CREDIT", StringComparison.OrdinalIgnoreCase))
            .Sum(l => l.Amount);

        decimal diff = totalDebit - totalCredit;

        if (totalDebit <= 0 || totalCredit <= 0)
        {
            errors.Add("借方与贷方总额必须大于 0。");
        }

        if (diff != 0)
        {
            errors.Add($"借贷不平衡：借方合计 {totalDebit:N0} 円，贷方合计 {totalCredit:N0} 円，差额 {Math.Abs(diff):N0} 円。");
        }

        // 逐行驗證
        foreach (var line in entry.Lines)
        {
            if (string.IsNullOrWhiteSpace(line.AccountName))
            {
                errors.Add($"第 {line.LineNumber} 行未指定勘定科目。");
            }
            if (line.Amount < 0)
            {
                errors.Add($"第 {line.LineNumber} 行金额不能为负数。");
            }
        }

        // Any error marks the entry unbalanced even if debits equal credits, e.g. 1000 against
        // 1000 with a blank account name.
        bool isBalanced = errors.Count == 0 && diff == 0 && totalDebit > 0;
        entry.TotalDebit = totalDebit;
        entry.TotalCredit = totalCredit;
        entry.IsBalanced = isBalanced;

        return new BalanceValidationResult(isBalanced, totalDebit, totalCredit, diff, errors);
    }
}
