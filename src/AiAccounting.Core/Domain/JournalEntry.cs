/*
 * Models a journal voucher and its lines; each line refers back to its voucher through EntryId and
 * carries side, account, amounts and tax class.
 */
using System;
using System.Collections.Generic;

namespace AiAccounting.Core.Domain
{
    /// <summary>
    /// 仕訳伝票。借方・貸方の明細行を持ち、BalanceValidator が合計と貸借一致を書き戻す。
    /// </summary>
    public class JournalEntry
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ClientId { get; set; }
        public Guid ReceiptId { get; set; }
        public DateTime Date { get; set; }
        public string Summary { get; set; } = string.Empty;
        public string InvoiceNumber { get; set; } = string.Empty;
        public bool IsQualifiedInvoice { get; set; }
        public decimal TotalDebit { get; set; }
        public decimal TotalCredit { get; set; }
        public bool IsBalanced { get; set; }
        public byte[]? RowVersion { get; set; }
        public List<JournalLine> Lines { get; set; } = new();
    }

    /// <summary>
    /// 仕訳明細行。Side は "DEBIT" / "CREDIT"。
    /// </summary>
    public class JournalLine
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid EntryId { get; set; }
        public int LineNumber { get; set; }
        /// <summary>
        /// Side is a plain string, so the model itself accepts any value.
        /// </summary>
        public string Side { get; set; } = "DEBIT";
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string SubAccountName { get; set; } = string.Empty;
        public string DepartmentName { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal TaxAmount { get; set; }
        /// <summary>
        /// Defaults to 対象外, which TaxCalculator.ConvertTaxClassForQualification returns unchanged
        /// because it is not a purchase class.
        /// </summary>
        public string TaxClass { get; set; } = "対象外";
        public string Description { get; set; } = string.Empty;
        public string HighlightFieldKey { get; set; } = string.Empty;
    }
}
