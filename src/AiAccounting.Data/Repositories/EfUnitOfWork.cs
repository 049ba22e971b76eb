/*
 * Wraps one AccountingDbContext as a unit of work: five generic repositories and the client-scoped
 * queries share that context, so their changes are committed together by SaveChangesAsync, which
 * first stamps a fresh RowVersion on modified journal entries and receipts. The rule query merges
 * a client's own rules with GLOBAL and INDUSTRY ones, letting client rules override GLOBAL rules
 * with the same key. A day-scoped cache of NTA invoice lookups is read and upserted with every
 * error swallowed, so a cache failure is not passed to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AiAccounting.Core.Domain;
using AiAccounting.Data.Database;
using Microsoft.EntityFrameworkCore;

namespace AiAccounting.Data.Repositories;

public class EfUnitOfWork : IUnitOfWork
{
    private readonly AccountingDbContext _db;

    public EfUnitOfWork(AccountingDbContext db)
    {
        _db = db;
        // All five repositories get the same context, so work done through any of them is tracked
        // together and saved by one call.
        Clients = new EfRepository<ClientCompany>(_db);
        ChartOfAccounts = new EfRepository<ClientChartOfAccount>(_db);
        Rules = new EfRepository<AccountingRule>(_db);
        Receipts = new EfRepository<Receipt>(_db);
        JournalEntries = new EfRepository<JournalEntry>(_db);
    }

    public IRepository<ClientCompany> Clients { get; }
    public IRepository<ClientChartOfAccount> ChartOfAccounts { get; }
    public IRepository<AccountingRule> Rules { get; }
    public IRepository<Receipt> Receipts { get; }
    public IRepository<JournalEntry> JournalEntries { get; }

    public async Task<IReadOnlyList<ClientChartOfAccount>> GetAccountsByClientAsync(Guid clientId, CancellationToken cancellationToken = default)
    {
        return await _db.ChartOfAccounts
            .Where(a => a.ClientId == clientId)
            .OrderBy(a => a.SortOrder)
            .ThenBy(a => a.Code)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<AccountingRule>> GetRulesByClientAsync(Guid clientId, CancellationToken cancellationToken = default)
    {
        var raw = await _db.AccountingRules
            .Where(r => r.ClientId == clientId || r.ScopeType == "GLOBAL" || r.ScopeType == "INDUSTRY")
            .OrderByDescending(r => r.Priority)
            .ThenBy(r => r.RuleKey)
            .ThenBy(r => r.Name)
            .ToListAsync(cancellationToken);

        // Keys compare ignoring case, so "Fuel" and "FUEL" count as one key.
        var claimedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<AccountingRule>(raw.Count);

        // Client-owned rules sort first, CLIENT rules ahead of the rest, so when a client rule and
        // a GLOBAL rule share a RuleKey, the client rule claims the key and the GLOBAL one is
        // dropped. Within each group, higher Priority wins the key.
        foreach (var rule in raw.OrderByDescending(x => x.ClientId == clientId).ThenByDescending(x => string.Equals(x.ScopeType, "CLIENT", StringComparison.OrdinalIgnoreCase)).ThenByDescending(x => x.Priority).ThenBy(x => x.RuleKey))
        {
            // Non-GLOBAL rules and GLOBAL rules without a key are always kept; a keyed GLOBAL rule
            // is kept only if Add succeeds, meaning no earlier rule claimed its key. Example: a
            // CLIENT rule keyed fuel sorts first and claims it, so Add("FUEL") for a GLOBAL rule
            // returns false and that rule is dropped. INDUSTRY rules never claim keys.
            if (!string.Equals(rule.ScopeType, "GLOBAL", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(rule.RuleKey) ||
                claimedKeys.Add(rule.RuleKey))
            {
                // A CLIENT rule also records its key, so a GLOBAL rule with the same key is skipped.
                if (string.Equals(rule.ScopeType, "CLIENT", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(rule.RuleKey)) claimedKeys.Add(rule.RuleKey);
                result.Add(rule);
            }
        }

        // The result follows the in-memory order, client-owned and CLIENT rules first, not the
        // plain Priority order of the query.
        return result;
    }

    public async Task<IReadOnlyList<Receipt>> GetReceiptsByClientAsync(Guid clientId, CancellationToken cancellationToken = default)
    {
        // Items and journal entries with their lines come back in the same query, newest
        // transaction first.
        return await _db.Receipts
            .Where(r => r.ClientId == clientId)
            .Include(r => r.Items)
            .Include(r => r.JournalEntries)
            .ThenInclude(e => e.Lines)
            .OrderByDescending(r => r.TransactionDate)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<JournalEntry>> GetEntriesByClientAsync(Guid clientId, CancellationToken cancellationToken = default)
    {
        return await _db.JournalEntries
            .Include(e => e.Lines)
            .Where(e => e.ClientId == clientId)
            .OrderBy(e => e.Date)
            .ToListAsync(cancellationToken);
    }

    public async Task<NtaInvoiceCacheEntry?> GetTodayNtaCacheAsync(string canonicalNumber, string todayDate, CancellationToken cancellationToken = default)
    {
        // Any failure, cancellation included, becomes a cache miss by returning null; AsNoTracking
        // keeps the row out of the change tracker.
        try
        {
            return await _db.NtaInvoiceCaches
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.CanonicalNumber == canonicalNumber && x.CachedDate == todayDate, cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    public async Task UpsertTodayNtaCacheAsync(NtaInvoiceCacheEntry entry, CancellationToken cancellationToken = default)
    {
        try
        {
            // ExecuteDeleteAsync runs at once in the database, outside the change tracker,
            // removing every row from another day so the table holds only the current date's
            // entries.
            await _db.NtaInvoiceCaches
                .Where(x => x.CachedDate != entry.CachedDate)
                .ExecuteDeleteAsync(cancellationToken);

            // Matching on the number alone is enough: after the delete, any remaining row has the
            // same date.
            var existing = await _db.NtaInvoiceCaches
                .FirstOrDefaultAsync(x => x.CanonicalNumber == entry.CanonicalNumber, cancellationToken);

            if (existing is null)
            {
                await _db.NtaInvoiceCaches.AddAsync(entry, cancellationToken);
            }
            else
            {
                existing.CachedDate = entry.CachedDate;
                existing.FoundInRegistry = entry.FoundInRegistry;
                existing.RegisteredName = entry.RegisteredName;
                existing.Address = entry.Address;
                existing.RegistrationDate = entry.RegistrationDate;
                existing.DisposalDate = entry.DisposalDate;
                existing.ExpireDate = entry.ExpireDate;
            }

            // The context's own save runs here rather than SaveChangesAsync below, so no
            // RowVersion stamping happens and any other tracked changes are saved along with the
            // cache row.
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch
        {
            // cache is optional; the row that failed is not left tracked for the next save
            foreach (var row in _db.ChangeTracker.Entries<NtaInvoiceCacheEntry>().ToList()) row.State = EntityState.Detached;
        }
    }

    public async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        foreach (var entry in _db.ChangeTracker.Entries())
        {
            if (entry.State == EntityState.Modified)
            {
                // Only Modified journal entries and receipts get a new 16-byte value from a fresh
                // Guid; Added ones keep whatever RowVersion they were given.
                if (entry.Entity is JournalEntry journal)
                    journal.RowVersion = Guid.NewGuid().ToByteArray();
                else if (entry.Entity is Receipt receipt)
                    receipt.RowVersion = Guid.NewGuid().ToByteArray();
            }
        }

        return await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The repositories share this context, so none of them can be used after disposal.
    /// </summary>
    public void Dispose() => _db.Dispose();
}
