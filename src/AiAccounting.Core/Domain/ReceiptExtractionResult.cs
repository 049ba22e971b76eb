/*
 * Immutable result of one receipt extraction. It holds the engine name, date, vendor, summary,
 * totals split into 10 and 8 base and tax amounts, invoice number, confidence, line items and
 * field boxes.
 */
using System;
using System.Collections.Generic;

namespace AiAccounting.Core.Domain
{
    /// <summary>
    /// Token counts default to 0 and suggested accounts to null, so callers can leave them out when
    /// they are unknown.
    /// </summary>
    public record ReceiptExtractionResult(
        string EngineUsed,
        DateTime TransactionDate,
        string VendorName,
        string Summary,
        decimal TotalAmount,
        decimal Tax10BaseAmount,
        decimal Tax10TaxAmount,
        decimal Tax8BaseAmount,
        decimal Tax8TaxAmount,
        string InvoiceNumber,
        decimal OcrConfidence,
        IReadOnlyList<ExtractedLineItem> Items,
        IReadOnlyList<BoundingBoxRect> BoundingBoxes,
        int PromptTokens = 0,
        int CompletionTokens = 0,
        int ThinkingTokens = 0,
        string? SuggestedDebitAccount = null,
        string? SuggestedCreditAccount = null);
}
