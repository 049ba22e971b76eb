/*
 * Bundles one receipt with its journal entry, rule match, confidence assessment and balance
 * validation result.
 */
using AiAccounting.Core.Accounting;
using AiAccounting.Core.Confidence;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Rules;

namespace AiAccounting.Core.Services;

/// <summary>
/// Being a positional record, its properties are init-only and equality compares all five values.
/// </summary>
public record ProcessedReceiptBundle(
    Receipt Receipt,
    JournalEntry JournalEntry,
    RuleMatchResult RuleMatch,
    ConfidenceAssessment Confidence,
    BalanceValidationResult BalanceValidation);
