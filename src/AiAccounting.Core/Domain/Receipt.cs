/*
 * Models one receipt or invoice: where the encrypted original is stored, extracted totals with a
 * 10% and 8% split, invoice data, review status, and the child items and journal entries derived
 * from it. ReceiptStatus gives each processing state one number and lets older or list-filter
 * names parse to the same value.
 */
using System;
using System.Collections.Generic;

namespace AiAccounting.Core.Domain
{
    /// <summary>
    /// 証憑（領収書・請求書）1 件。暗号化された原本ファイルと抽出結果・税率別内訳を保持する。
    /// </summary>
    public class Receipt
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ClientId { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public string OriginalFileName { get; set; } = string.Empty;
        public DateTime TransactionDate { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal Tax10BaseAmount { get; set; }
        public decimal Tax10TaxAmount { get; set; }
        public decimal Tax8BaseAmount { get; set; }
        public decimal Tax8TaxAmount { get; set; }
        public string VendorName { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
        public string InvoiceNumber { get; set; } = string.Empty;
        public bool IsQualifiedInvoice { get; set; }
        /// <summary>
        /// Both default to the empty JSON array text "[]" rather than an empty string.
        /// </summary>
        public string BoundingBoxesJson { get; set; } = "[]";
        public string ThoughtChainJson { get; set; } = "[]";
        public string FileHashSha256 { get; set; } = string.Empty;
        public string NtaVerificationStatus { get; set; } = string.Empty;
        public decimal ConfidenceScore { get; set; }
        /// <summary>
        /// New receipts start as NeedsReview, value 0.
        /// </summary>
        public ReceiptStatus Status { get; set; } = ReceiptStatus.NeedsReview;
        public string RevisionReason { get; set; } = string.Empty;
        public string PdfHandlingMode { get; set; } = "COMBINE";
        public byte[]? RowVersion { get; set; }
        public List<ReceiptItem> Items { get; set; } = new();
        public List<JournalEntry> JournalEntries { get; set; } = new();
    }

    /// <summary>
    /// 証憑の品目明細行。
    /// </summary>
    public class ReceiptItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ReceiptId { get; set; }
        public string Description { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Quantity { get; set; } = 1m;
        public decimal TaxRate { get; set; }
        public bool IsReducedTaxRate { get; set; }
    }

    /// <summary>
    /// 証憑の処理状態。大文字の名前は同じ状態の別名 (一覧の絞込で使われる)。
    /// </summary>
    public enum ReceiptStatus
    {
        NeedsReview = 0,
        AiProcessed = 1,
        Confirmed = 2,
        ExportedLocked = 3,
        Excluded = 4,
        ReadFailed = 5,

        /// <summary>
        /// Aliases share their target's number, so parsing either name or reading the stored number
        /// gives the same state. Converting the value back to text may yield any of the names that
        /// share it.
        /// </summary>
        UNSET = NeedsReview,
        NEEDS_RETRY = NeedsReview,
        SUGGESTED = AiProcessed,
        ACCOUNTANT_APPROVED = Confirmed,
        Exported = ExportedLocked,
        EXPORTED = ExportedLocked,
        DUPLICATE = Excluded,
        OcrFailed = ReadFailed,
        FAILED = ReadFailed
    }
}
