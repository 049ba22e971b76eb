/*
 * Describes one automatic journal rule: where it applies, what it matches, which debit and credit
 * accounts and tax class it sets, and an optional amount range, plus read-only display helpers for
 * lists.
 */
using System;

namespace AiAccounting.Core.Domain
{
    /// <summary>
    /// 3 階層 (GLOBAL / INDUSTRY / CLIENT) の自動仕訳ルール。
    /// </summary>
    public class AccountingRule
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ClientId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string RuleKey { get; set; } = string.Empty;
        public string ScopeType { get; set; } = "CLIENT";
        public string IndustryType { get; set; } = string.Empty;
        public string MatchField { get; set; } = "ANY";
        public string KeywordPattern { get; set; } = string.Empty;
        public string VendorPattern { get; set; } = string.Empty;
        public string DebitAccount { get; set; } = string.Empty;
        public string DebitSubAccount { get; set; } = string.Empty;
        public string CreditAccount { get; set; } = string.Empty;
        public string CreditSubAccount { get; set; } = string.Empty;
        public string TaxClass { get; set; } = string.Empty;
        public string TaxRateOverride { get; set; } = string.Empty;
        public string SummaryTemplate { get; set; } = string.Empty;
        public int Priority { get; set; } = 10;
        public bool IsEnabled { get; set; } = true;
        public decimal? MinAmount { get; set; }
        public decimal? MaxAmount { get; set; }
        public int HitCount { get; set; }

        /// <summary>
        /// These are display fallbacks only; stored values stay blank, so a rule without a credit
        /// account still shows 現金.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Name) ? DebitAccount : Name;
        public string DisplayRuleKey => string.IsNullOrWhiteSpace(RuleKey) ? "—" : RuleKey;
        public string DisplayCreditAccount => string.IsNullOrWhiteSpace(CreditAccount) ? "現金" : CreditAccount;
        public bool HasAmountRange => MinAmount.HasValue || MaxAmount.HasValue;
        /// <summary>
        /// Missing bounds are left empty and the result trimmed: only MinAmount 1000 gives "¥1,000
        /// 〜", and only MaxAmount 5000 gives "〜 ¥5,000". N0 follows the current culture.
        /// </summary>
        public string DisplayAmountRange => HasAmountRange
            ? $"{(MinAmount.HasValue ? $"¥{MinAmount.Value:N0}" : "")} 〜 {(MaxAmount.HasValue ? $"¥{MaxAmount.Value:N0}" : "")}".Trim()
            : string.Empty;
    }
}
