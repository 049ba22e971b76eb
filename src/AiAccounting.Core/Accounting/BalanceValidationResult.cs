using System.Collections.Generic;

namespace AiAccounting.Core.Accounting;

/// <summary>
/// 貸借平衡検証結果
/// </summary>
public record BalanceValidationResult(
    bool IsBalanced,
    decimal TotalDebit,
    decimal TotalCredit,
    decimal Difference,
    IReadOnlyList<string> Errors);
