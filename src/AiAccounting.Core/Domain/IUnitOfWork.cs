/*
 * Declares a disposable unit of work that exposes repositories for clients, chart-of-account
 * entries, rules, receipts and journal entries. It also offers per-client list queries and one
 * save call. Two members read and upsert daily NTA cache entries, and both have do-nothing default
 * bodies.
 */
using AiAccounting.Core.Domain;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace AiAccounting.Core.Domain
{
    public interface IUnitOfWork : IDisposable
    {
        IRepository<ClientCompany> Clients { get; }
        IRepository<ClientChartOfAccount> ChartOfAccounts { get; }
        IRepository<AccountingRule> Rules { get; }
        IRepository<Receipt> Receipts { get; }
        IRepository<JournalEntry> JournalEntries { get; }

        Task<IReadOnlyList<ClientChartOfAccount>> GetAccountsByClientAsync(Guid clientId, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<AccountingRule>> GetRulesByClientAsync(Guid clientId, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<Receipt>> GetReceiptsByClientAsync(Guid clientId, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<JournalEntry>> GetEntriesByClientAsync(Guid clientId, CancellationToken cancellationToken = default);
        /// <summary>
        /// The returned int is whatever count the implementation reports for the save.
        /// </summary>
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// The default body always returns null, so an implementation that does not override it
        /// reports a cache miss for every number and date pair.
        /// </summary>
        Task<NtaInvoiceCacheEntry?> GetTodayNtaCacheAsync(string canonicalNumber, string todayDate, CancellationToken cancellationToken = default) => Task.FromResult<NtaInvoiceCacheEntry?>(null);
        /// <summary>
        /// The default body completes without storing anything, which matches the default lookup
        /// above that never finds an entry.
        /// </summary>
        Task UpsertTodayNtaCacheAsync(NtaInvoiceCacheEntry entry, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
