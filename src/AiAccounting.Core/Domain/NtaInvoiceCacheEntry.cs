/*
 * Stores one registry lookup for a number on one day. Dates are kept as yyyy-MM-dd text and parsed
 * only when judged.
 */
namespace AiAccounting.Core.Domain
{
    /// <summary>
    /// 国税庁インボイス Web-API の照会結果 (当日分のみ保持するキャッシュ行)。
    /// </summary>
    public class NtaInvoiceCacheEntry
    {
        public string CanonicalNumber { get; set; } = string.Empty;
        /// <summary>
        /// Compared with the yyyy-MM-dd string of today's date.
        /// </summary>
        public string CachedDate { get; set; } = string.Empty;
        public bool FoundInRegistry { get; set; }
        public string RegisteredName { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string RegistrationDate { get; set; } = string.Empty;
        public string DisposalDate { get; set; } = string.Empty;
        public string ExpireDate { get; set; } = string.Empty;
    }
}
