/*
 * Mutable chart-of-account entry tied to a client through ClientId, holding the code, name,
 * sub-account, category and the tax classes used for each accounting export.
 */
using System;

namespace AiAccounting.Core.Domain
{
    /// <summary>
    /// 顧問先ごとの勘定科目。
    /// </summary>
    public class ClientChartOfAccount
    {
        /// <summary>
        /// A new Guid is assigned at construction, so each new entry has its own key unless one is
        /// set explicitly.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ClientId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string SubAccountName { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        /// <summary>
        /// AccountType defaults to EXPENSE and each tax field defaults to 対象外, so an entry created
        /// without these settings still has non-empty values.
        /// </summary>
        public string AccountType { get; set; } = "EXPENSE";
        public string DefaultTaxRate { get; set; } = "対象外";

        public string YayoiTaxClass { get; set; } = "対象外";
        public string FreeeTaxCode { get; set; } = "対象外";
        public bool IsActive { get; set; } = true;
        public int SortOrder { get; set; } = 0;
    }
}
