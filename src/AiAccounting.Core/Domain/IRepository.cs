/*
 * Declares the storage and extraction contracts the domain depends on: generic CRUD by Guid,
 * encrypted attachment and client archive file handling, and a receipt extractor fed with a
 * per-client context. Only signatures are declared, so behaviour comes from the implementers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AiAccounting.Core.Domain
{
    /// <summary>
    /// The class constraint permits the nullable single-item result of GetByIdAsync.
    /// </summary>
    public interface IRepository<T> where T : class
    {
        /// <summary>
        /// The nullable result lets an implementation report an unknown id as null.
        /// </summary>
        Task<T?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<T>> GetAllAsync(CancellationToken cancellationToken = default);
        Task AddAsync(T entity, CancellationToken cancellationToken = default);
        Task UpdateAsync(T entity, CancellationToken cancellationToken = default);
        Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// 証憑原本の暗号化保存と、顧問先単位のアーカイブ入出力。
    /// </summary>
    public interface IFileStorageService
    {
        Task<string> SaveEncryptedAttachmentAsync(Guid clientId, string originalFileName, Stream fileStream, CancellationToken cancellationToken = default);
        Task<Stream> OpenDecryptedAttachmentAsync(string storedFilePath, CancellationToken cancellationToken = default);
        Task ExportClientArchiveAsync(Guid clientId, string targetAiacctPath, CancellationToken cancellationToken = default);
        Task<Guid> ImportClientArchiveAsync(string sourceAiacctPath, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// 証憑画像・テキストから取引情報を抽出するエンジン。
    /// </summary>
    public interface IReceiptExtractor
    {
        string EngineName { get; }
        bool IsOnline { get; }
        /// <summary>
        /// The context carries the client's account names and rule hints alongside the image stream
        /// and file name.
        /// </summary>
        Task<ReceiptExtractionResult> ExtractReceiptAsync(Stream imageStream, string fileName, ClientCompanyContext context, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// 抽出エンジンに渡す顧問先の文脈 (勘定科目の白リストとルールヒント)。
    /// </summary>
    public record ClientCompanyContext(
        Guid ClientId,
        string ClientName,
        string TaxSystem,
        TaxRoundingMode RoundingMode,
        IReadOnlyList<string> AvailableAccountNames,
        IReadOnlyList<string> RuleHints);

    /// <summary>
    /// Mirrors the ReceiptItem fields apart from unit price and quantity.
    /// </summary>
    public record ExtractedLineItem(
        string Description,
        decimal Amount,
        decimal TaxRate,
        bool IsReducedTaxRate);
}
