/*
 * Generic Entity Framework Core repository that reads and stages changes for any entity set of the
 * shared AccountingDbContext; none of its methods calls SaveChanges, so adds, updates and removals
 * persist only when the caller saves the context.
 */
using AiAccounting.Core.Domain;
using AiAccounting.Data.Database;
using Microsoft.EntityFrameworkCore;

namespace AiAccounting.Data.Repositories;

public class EfRepository<T> : IRepository<T> where T : class
{
    protected readonly AccountingDbContext Db;

    public EfRepository(AccountingDbContext db) => Db = db;

    public async Task<T?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        await Db.Set<T>().FindAsync([id], cancellationToken);

    public async Task<IReadOnlyList<T>> GetAllAsync(CancellationToken cancellationToken = default) =>
        await Db.Set<T>().ToListAsync(cancellationToken);

    public async Task AddAsync(T entity, CancellationToken cancellationToken = default) =>
        await Db.Set<T>().AddAsync(entity, cancellationToken);

    public Task UpdateAsync(T entity, CancellationToken cancellationToken = default)
    {
        Db.Set<T>().Update(entity);
        return Task.CompletedTask;
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Looks the entity up through FindAsync first, so an id with no matching row is ignored
        // rather than throwing.
        var entity = await GetByIdAsync(id, cancellationToken);
        if (entity is not null)
        {
            Db.Set<T>().Remove(entity);
        }
    }
}
