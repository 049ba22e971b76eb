/*
 * Maps the accounting domain types to tables with EF Core, setting table names, keys, column
 * defaults and lookup indexes. The one-to-many links form a cascade tree. Deleting a client
 * removes its accounts, rules and receipts. Deleting a receipt removes its items and journal
 * entries, and each entry takes its lines with it. Every relationship is declared with WithOne()
 * and no back-reference, so a child holds only its foreign key value.
 */
using AiAccounting.Core.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AiAccounting.Data.Configurations;

public class ClientCompanyConfiguration : IEntityTypeConfiguration<ClientCompany>
{
    public void Configure(EntityTypeBuilder<ClientCompany> builder)
    {
        builder.ToTable("ClientCompanies");
        builder.HasKey(c => c.Id);
        // Same NOT NULL columns and defaults as the ALTER list in AccountingDbContext, so a fresh and a
        // migrated database agree; a null setting is left out of the INSERT and takes the default.
        builder.Property(c => c.YayoiTargetEdition).IsRequired().HasDefaultValue("YAYOI_DESKTOP");
        builder.Property(c => c.Status).HasDefaultValue("ACTIVE");
        builder.Property(c => c.CustomPointHandlingMode).IsRequired().HasDefaultValue("NET_AMOUNT");
        builder.Property(c => c.CustomDescriptionTemplate).IsRequired().HasDefaultValue("{vendor} {store_name} {category}");
        builder.Property(c => c.CustomDefaultFallbackCategory).IsRequired().HasDefaultValue("諸経費");
        builder.HasMany(c => c.ChartOfAccounts).WithOne().HasForeignKey(a => a.ClientId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(c => c.AccountingRules).WithOne().HasForeignKey(r => r.ClientId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(c => c.Receipts).WithOne().HasForeignKey(r => r.ClientId).OnDelete(DeleteBehavior.Cascade);
    }
}

public class ClientChartOfAccountConfiguration : IEntityTypeConfiguration<ClientChartOfAccount>
{
    public void Configure(EntityTypeBuilder<ClientChartOfAccount> builder)
    {
        builder.ToTable("ChartOfAccounts");
        builder.HasKey(a => a.Id);
        // An account inserted with a null type is stored as EXPENSE; an explicitly set type is
        // written as given.
        builder.Property(a => a.AccountType).HasDefaultValue("EXPENSE");
        // This pair index serves lookups by client and code but is not unique, so the database
        // itself accepts two accounts with the same code for one client.
        builder.HasIndex(a => new { a.ClientId, a.Code });
    }
}

public class AccountingRuleConfiguration : IEntityTypeConfiguration<AccountingRule>
{
    public void Configure(EntityTypeBuilder<AccountingRule> builder)
    {
        builder.ToTable("AccountingRules");
        builder.HasKey(r => r.Id);
        // The empty-string default fills RuleKey when it is null at insert time; the same applies
        // to RevisionReason and FileHashSha256 on receipts.
        builder.Property(r => r.RuleKey).HasDefaultValue(string.Empty);
        builder.HasIndex(r => r.ClientId);
    }
}

public class ReceiptConfiguration : IEntityTypeConfiguration<Receipt>
{
    public void Configure(EntityTypeBuilder<Receipt> builder)
    {
        builder.ToTable("Receipts");
        builder.HasKey(r => r.Id);
        builder.Property(r => r.RevisionReason).HasDefaultValue(string.Empty);
        // A receipt inserted with a null thought chain stores an empty JSON array instead of
        // nothing.
        builder.Property(r => r.ThoughtChainJson).HasDefaultValue("[]");
        builder.Property(r => r.FileHashSha256).HasDefaultValue(string.Empty);
        builder.HasMany(r => r.Items).WithOne().HasForeignKey(i => i.ReceiptId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(r => r.JournalEntries).WithOne().HasForeignKey(e => e.ReceiptId).OnDelete(DeleteBehavior.Cascade);
        builder.HasIndex(r => r.ClientId);
    }
}

public class ReceiptItemConfiguration : IEntityTypeConfiguration<ReceiptItem>
{
    public void Configure(EntityTypeBuilder<ReceiptItem> builder)
    {
        builder.ToTable("ReceiptItems");
        builder.HasKey(i => i.Id);
    }
}

public class JournalEntryConfiguration : IEntityTypeConfiguration<JournalEntry>
{
    public void Configure(EntityTypeBuilder<JournalEntry> builder)
    {
        builder.ToTable("JournalEntries");
        builder.HasKey(e => e.Id);
        builder.HasMany(e => e.Lines).WithOne().HasForeignKey(l => l.EntryId).OnDelete(DeleteBehavior.Cascade);
        // Journal entries can be found by client directly, as well as through their receipt.
        builder.HasIndex(e => e.ClientId);
    }
}

public class JournalLineConfiguration : IEntityTypeConfiguration<JournalLine>
{
    public void Configure(EntityTypeBuilder<JournalLine> builder)
    {
        builder.ToTable("JournalLines");
        builder.HasKey(l => l.Id);
        // Lines get their Guid in code, so a new line added to a tracked entry is inserted, not updated.
        builder.Property(l => l.Id).ValueGeneratedNever();
    }
}

public class NtaInvoiceCacheConfiguration : IEntityTypeConfiguration<NtaInvoiceCacheEntry>
{
    public void Configure(EntityTypeBuilder<NtaInvoiceCacheEntry> builder)
    {
        builder.ToTable("NtaInvoiceCaches");
        // The canonical number is the primary key, so each registration number has at most one
        // cached row; the CachedDate index gets an explicit name.
        builder.HasKey(x => x.CanonicalNumber);
        builder.HasIndex(x => x.CachedDate).HasDatabaseName("IX_NtaInvoiceCaches_CachedDate");
    }
}
