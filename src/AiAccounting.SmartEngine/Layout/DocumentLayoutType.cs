/*
 * Defines the three document layout kinds as a plain enum.
 */
using SkiaSharp;

namespace AiAccounting.SmartEngine.Layout;

/// <summary>
/// Members take values 0, 1 and 2 in order, so reordering renumbers them.
/// </summary>
public enum DocumentLayoutType
{
    RetailReceipt,
    TaxInvoice,
    BankPassbook
}
