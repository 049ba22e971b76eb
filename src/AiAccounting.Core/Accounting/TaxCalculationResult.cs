/*
 * Holds a tax split: gross total, tax-excluded amount, tax and rate label.
 */
namespace AiAccounting.Core.Accounting;

public record TaxCalculationResult(
    decimal TotalAmount,
    decimal TaxExcludedAmount,
    decimal TaxAmount,
    string TaxRateTag
);
